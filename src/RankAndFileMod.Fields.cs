/*
 * Holds the mod's shared state: research names, reflection handles into game types, and the
 * per-instance trackers for squads, fights, bounties, emblems and history. It also holds the
 * static books that other code reads, and label helpers that fall back to the raw dec name. A
 * Harmony postfix on the tend toil hands each finished treatment's medic and patient to a static
 * Treated callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using AshForge.ModLoader;
using Ascent.Entities;
using Ascent.Maps;

namespace RankAndFile;

/// <summary>
/// AoA mod: recruitable ranked ally NPCs that bring squads with them.
/// </summary>
public sealed partial class RankAndFileMod : IAshForgeModContext
{
    static readonly System.Collections.Generic.Dictionary<string, Ascent.Entities.ResearchItemDec> _researchDecs = new();
    /// <summary>
    /// Ten research names: five plain and five with the RankAndFile_ prefix.
    /// </summary>
    static readonly string[] AllResearch = {
        "OfficerCommission", "FieldCommand", "ForeignServiceProtocols", "AllianceDoctrine", "DiplomaticCorps",
        "RankAndFile_DrillRegimen", "RankAndFile_FireAndMovement", "RankAndFile_QuartermasterCorps",
        "RankAndFile_SupportWeapons", "RankAndFile_FieldIntelligence", };
    // The weapon's private loaded-round count.
    static readonly FieldInfo LoadedRounds = typeof(Weapon).GetField("curAmmo", BindingFlags.Instance | BindingFlags.NonPublic);

    static readonly HashSet<string> _moodProbed = new();

    public RankAndFileMod()
    {
    }

    BountyBook _bounties = new();

    /// <summary>Every enemy standard we know of.</summary>
    readonly List<EnemyStandard> _enemyStandards = new();
    /// <summary>
    /// A known enemy standard, with its force, entity, map, name and current holder id.
    /// </summary>
    private sealed class EnemyStandard
    {
        public HostileForce Force;
        public StaticEntity Ent;
        public Map Map;
        public string Name;
        public string HolderId;
        /// <summary>
        /// Starts as NaN, so every ordered comparison against it is false until a time is assigned.
        /// </summary>
        public double HoldSince = double.NaN;
    }
    CaptainRegistry _registry = new();
    SquadRoster _squads = new();
    SuppressionTracker _suppression = new();
    EnemyOfficerDriver _officers = new();
    ForeignServiceRegistry _foreign = new();
    readonly EngagementTracker _engagement = new();
    /// <summary>
    /// These clocks start as NaN; any less-than or greater-than test against NaN is false.
    /// </summary>
    double _lastIntelAt = double.NaN;
    /// <summary>
    /// Ordinal comparison matches ids exactly and case-sensitively.
    /// </summary>
    readonly HashSet<string> _alliesPresent = new(StringComparer.Ordinal);
    readonly HashSet<string> _engagedSquads = new(StringComparer.Ordinal);
    double _lastFormationClock = double.NaN;
    double _lastSuppressionClock = double.NaN;
    double _lastCommandClock = double.NaN;
    double _lastDrillClock = double.NaN;
    readonly Dictionary<string, double> _autoMaintainAt = new(StringComparer.Ordinal);
    readonly Dictionary<string, PerkPlan> _perkPlans = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _bountyOfficers = new(StringComparer.Ordinal);
    // Deaths turned into a bounty, by officer id, with the bounty, the officer and his killer.
    readonly Dictionary<string, (int Bounty, Human H, string Killer)> _bountyDeaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts empty, and holds a map without keeping it alive.
    /// </summary>
    readonly WeakReference<Map> _bountyMapDone = new(null);

    // ---- Combat system -------------------------------------------------------

    readonly ConditionalWeakTable<Human, object> _deathHandled = new();
    // Rounds each soldier has actually put on a target.
    readonly Dictionary<string, int> _hitsLandedBy = new(StringComparer.Ordinal);
    readonly HashSet<string> _boundedThisContact = new(StringComparer.Ordinal);
    /// <summary>
    /// The chained assignment gives the instance field and the static Decor the same new
    /// DecorationBook, and each new instance replaces the static one.
    /// </summary>
    DecorationBook _decor = Decor = new();  // the book the card reads (Decor) from the start
    /// <summary>
    /// Keyed by string, each entry pairs a map name with a string-to-string dictionary.
    /// </summary>
    readonly Dictionary<string, (string map, Dictionary<string, string> hold)> _fightSquads = new(StringComparer.Ordinal);
    readonly HashSet<string> _fightDowned = new(StringComparer.Ordinal);
    readonly HashSet<string> _fightDied = new(StringComparer.Ordinal);
    readonly HashSet<string> _fightBroke = new(StringComparer.Ordinal);
    readonly HashSet<string> _fightPinned = new(StringComparer.Ordinal);
    readonly HashSet<string> _fightOfficerKillers = new(StringComparer.Ordinal);
    readonly HashSet<string> _fightCommitted = new(StringComparer.Ordinal);
    readonly Dictionary<string, double> _fightLongestKill = new(StringComparer.Ordinal);
    readonly HashSet<string> _fightAtStandard = new(StringComparer.Ordinal);
    readonly LifesaverLedger _lifesaves = new();
    readonly Dictionary<string, double> _downedAt = new(StringComparer.Ordinal);

    readonly Dictionary<ulong, string> _emblemApplied = new();          // slot.DecID -> emblem name last drawn
    readonly Dictionary<ulong, Godot.Texture2D> _emblemPlain = new();   // slot.DecID -> the slot's OWN texture
    readonly Dictionary<string, Godot.ImageTexture> _emblemTextures = new();  // emblem name -> built texture
    readonly Dictionary<string, Godot.Image> _emblemImages = new();     // emblem name -> raw image, for cropping
    List<(string name, string path)> _emblemLibrary = new();
    /// <summary>
    /// DateTime.MinValue is earlier than any real timestamp.
    /// </summary>
    DateTime _emblemScannedAt = DateTime.MinValue;

    readonly Dictionary<string, Godot.Texture2D> _emblemThumbs = new();         // path -> thumbnail
    UnitHistory _history = new();
    readonly Dictionary<string, Godot.Texture2D> _manualPictures = new(StringComparer.Ordinal);

    /// <summary>
    /// Private setters mean only this class can replace these books; the instance field _bounties
    /// is initialised as a separate BountyBook object from this one.
    /// </summary>
    internal static BountyBook Bounties { get; private set; } = new();
    internal static DecorationBook Decor { get; private set; } = new();
    internal static StandardBook Standards { get; private set; } = new();

    /// <summary>
    /// GetField returns null if MeshRenderer has no non-public instance field with this name.
    /// </summary>
    static readonly FieldInfo RenderNodeField = typeof(MeshRenderer).GetField("RenderNode", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Runs the reader and writes a "=== key" line, then its body. If the reader throws, the body
    /// becomes "!! " plus the exception message, so one failing section does not stop the rest; for
    /// example key "squads" reading "3" appends "=== squads\n3\n".
    /// </summary>
    static void AppendSection(string key, Func<string> read, StringBuilder sb)
    {
        string body;
        try { body = read(); }
        catch (Exception e) { body = "!! " + e.Message; }
        sb.Append("=== ").Append(key).Append('\n').Append(body).Append('\n');
    }

    /// <summary>
    /// Looks the human up in the captain registry by the id from IdOf.
    /// </summary>
    bool IsRegisteredOfficer(Human o) => _registry.IsOfficer(IdOf(o));

    /// <summary>
    /// Returns the weapon's label, or the raw dec name when the lookup yields null or throws; an
    /// unknown "x" gives back "x".
    /// </summary>
    internal static string WeaponLabel(string dec)
    {
        try { return Dec.Database<WeaponDec>.Get(dec)?.Label ?? dec; }
        catch { return dec; }
    }

    internal static string WeaponLabelOf(string dec)
    {
        try { return Dec.Database<WeaponDec>.Get(dec)?.Label ?? dec; }
        catch { return dec; }
    }

    internal static string ApparelLabel(string dec)
    {
        try { return Dec.Database<ApparelDec>.Get(dec)?.Label ?? dec; }
        catch { return dec; }
    }
}

/// <summary>
/// The postfix runs after the game's CompleteWork on each tend toil.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Ascent.AI.ToilTend), "CompleteWork")]
internal static class Raf_TendLifesaver
{
    /// <summary>
    /// Direct accessor to the toil's private "patient" field.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Ascent.AI.ToilTend, Ascent.Entities.Entity> PatientOf =
        HarmonyLib.AccessTools.FieldRefAccess<Ascent.AI.ToilTend, Ascent.Entities.Entity>("patient");
    /// <summary>
    /// Agent is declared on the base Toil type, so the instance is cast to Toil before reading it.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Ascent.AI.Toil, Ascent.Entities.Agent> MedicOf =
        HarmonyLib.AccessTools.FieldRefAccess<Ascent.AI.Toil, Ascent.Entities.Agent>("Agent");

    /// <summary>
    /// Stays null until something subscribes, and the null-conditional invoke then does nothing.
    /// </summary>
    internal static System.Action<Ascent.Entities.Agent, Ascent.Entities.Entity> Treated;
    static void Postfix(Ascent.AI.ToilTend __instance)
    {
        // Failures are logged as warnings and not rethrown, so an error in the hook does not
        // propagate into the game's tending code.
        try
        {
            var medic = MedicOf((Ascent.AI.Toil)__instance);
            var pat = PatientOf(__instance);
            Treated?.Invoke(medic, pat);
        }
        catch (Exception e) { Log.Warn("[decor] tend hook: " + e.Message); }
    }
}
