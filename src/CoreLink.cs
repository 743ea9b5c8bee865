using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Godot;

namespace RankAndFile;

/// <summary>
/// Reads the <b>Combat Core</b> mod's surface across assemblies, so Rank and File takes no
/// compile dependency on it. While the core is linked it runs the tactical orders (and the
/// nodes it takes); while it is absent, <see cref="Linked"/> is false and every caller's own
/// path runs (the mod's decision nodes, its own suppression store, "needs the Combat Core").
///
/// <para>The contract is a table of <b>delegates</b>, read from
/// <c>ashforge.native.capabilities</c> on AppDomain data (a
/// <c>Dictionary&lt;string, Func&lt;object&gt;&gt;</c>) under <c>ashforge.combat/core@1</c>,
/// whose getter answers a <c>Dictionary&lt;string, object&gt;</c>. Pawns cross as
/// <c>object</c>, points as <c>double[] { x, y, z }</c>; nothing of Rank and File's type is
/// referenced by the publisher. The entries, each read only in exactly this shape:</para>
/// <code>
///   "Advance" "Press" "Charge" "Guard"  Func&lt;IReadOnlyList&lt;object&gt;, string&gt;              pawns → error or null
///   "Flank"                             Func&lt;IReadOnlyList&lt;object&gt;, object, string&gt;      pawns, target (null = nearest enemy)
///   "Suppress"                          Func&lt;IReadOnlyList&lt;object&gt;, object, double, string&gt; pawns, target, seconds
///   "HoldFire"                          Func&lt;IReadOnlyList&lt;object&gt;, double, string&gt;      pawns, kill-zone metres
///   "Patrol"                            Func&lt;IReadOnlyList&lt;object&gt;, IReadOnlyList&lt;double[]&gt;, string&gt;
///   "Withdraw"                          Func&lt;IReadOnlyList&lt;object&gt;, double[], string&gt;    pawns, point (null = away from the enemy)
///   "StandDown"                         Action&lt;IReadOnlyList&lt;object&gt;&gt;
///   "CoreJob"                           Func&lt;object, string&gt;   the core's job on a pawn ("advance", "withdraw", …) or null
///   "Guarding" "Patrolling" "HoldingFire" Func&lt;object, bool&gt;
///   "ColonyStance"                      Func&lt;string&gt;          null = none
///   "SetColonyStance"                   Func&lt;string, string&gt;  stance (null clears) → error or null
///   "SetStance"                         Action&lt;object, string&gt; pawn, stance (null clears)
///   "OwnStanceOf"                       Func&lt;object, string&gt;
///   "NoteHit"                           Action&lt;object, object, double&gt; victim, attacker, damage dealt
///   "SuppressionOf"                     Func&lt;string, double&gt;   pawn id → suppression (the mod's own scale)
///   "AddSuppression"                    Action&lt;string, double&gt; pawn id, near-miss intensity
///   "ClearSuppression"                  Action&lt;string&gt;
///   "RegisterNodes"                     Func&lt;bool&gt;            true = the core runs the tactical nodes
///   "Hook"                              Action&lt;IDictionary&lt;string, object&gt;&gt; the mod's callbacks:
///                                         "CombatActions" Func&lt;string, int&gt;, "RallyBonusOf" Func&lt;string, double&gt;,
///                                         "NoRun" Func&lt;string, bool&gt; (dev: the core must not run this pawn)
///   "LeanSurvey"                        Func&lt;object, double, string&gt;  (dev) pawn, lean offset → readout
///   "CoverTiles"                        Func&lt;object, int, IEnumerable&lt;IDictionary&lt;string, object&gt;&gt;&gt; keys usable, x, y, z
///   "SeenStandingAt"                    Func&lt;object, float, float, float, bool&gt;
///   "CoverDebug"                        Action&lt;bool&gt;
/// </code>
/// </summary>
internal static class CoreLink
{
    private const string CapabilitiesKey = "ashforge.native.capabilities";
    private const string SurfaceKey = "ashforge.combat/core@1";

    private const string NotLinked = "needs the Combat Core";

    /// <summary>The surface read at the last <see cref="TryLink"/>; null while the core is absent.</summary>
    private static Dictionary<string, object> _core;
    private static SuppressionTracker _suppression;
    private static bool _warned;

    /// <summary>True while the Combat Core publishes its surface this session.</summary>
    internal static bool Linked { get; private set; }

    /// <summary>True while the linked core offers stance control.</summary>
    internal static bool StanceAvailable => Linked && _core.ContainsKey("SetColonyStance");

    /// <summary>Pawn ids the core must leave alone (dev "norun").</summary>
    internal static readonly HashSet<string> NoRun = new(StringComparer.Ordinal);

    // The mod's callbacks, handed to the core at link time.
    internal static Func<string, int> CombatActions;
    internal static Func<string, double> RallyBonusOf;

    // The core's own readers, null while it is absent.
    internal static Func<Human, double, string> LeanSurvey;
    internal static Func<Human, int, IEnumerable<IDictionary<string, object>>> CoverTiles;
    internal static Func<Human, float, float, float, bool> SeenStandingAt;

    private static Dictionary<string, object> Surface()
    {
        // Any table stored under the key with a different type reads as absent, the same as no
        // table at all.
        var table = AppDomain.CurrentDomain.GetData(CapabilitiesKey) as Dictionary<string, Func<object>>;
        if (table is null) return null;
        Func<object> getter;
        lock (table) if (!table.TryGetValue(SurfaceKey, out getter)) return null;
        try { return getter?.Invoke() as Dictionary<string, object>; }
        catch { return null; }
    }

    /// <summary>
    /// Reads the surface again and, on a change, links or unlinks: the readers, the suppression
    /// store and the mod's callbacks follow. Cheap enough to run on the suppression clock.
    /// </summary>
    internal static void TryLink()
    {
        var d = Surface();
        // A surface without the core job reader is not the core.
        if (d != null && !(d.TryGetValue("CoreJob", out var job) && job is Func<object, string>)) d = null;
        bool was = Linked;
        _core = d;
        Linked = d != null;
        LeanSurvey = Get<Func<object, double, string>>("LeanSurvey") is { } lean ? (h, off) => lean(h, off) : null;
        CoverTiles = Get<Func<object, int, IEnumerable<IDictionary<string, object>>>>("CoverTiles") is { } tiles ? (h, r) => tiles(h, r) : null;
        SeenStandingAt = Get<Func<object, float, float, float, bool>>("SeenStandingAt") is { } seen ? (h, x, y, z) => seen(h, x, y, z) : null;
        if (was == Linked) return;
        if (Linked)
        {
            Call<Action<IDictionary<string, object>>>("Hook", f => f(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["CombatActions"] = (Func<string, int>)(id => CombatActions != null ? CombatActions(id) : 0),
                ["RallyBonusOf"] = (Func<string, double>)(id => RallyBonusOf != null ? RallyBonusOf(id) : 0d),
                ["NoRun"] = (Func<string, bool>)(id => id != null && NoRun.Contains(id)),
            }));
            Log.Info("[core] the Combat Core is linked: it runs the tactical orders.");
        }
        else Log.Info("[core] the Combat Core is not linked: Rank and File's own tactical nodes run.");
        Rewire(_suppression);
    }

    /// <summary>
    /// The core takes the tactical nodes. True when it is linked and has taken them; the caller
    /// then removes its own.
    /// </summary>
    internal static bool TryRegisterNodes()
        => Linked && Call<Func<bool>, bool>("RegisterNodes", f => f(), false);

    /// <summary>
    /// Points the suppression store at the core's while linked, and back at its own store when
    /// the core goes away.
    /// </summary>
    internal static void Rewire(SuppressionTracker suppression)
    {
        _suppression = suppression;
        if (suppression == null) return;
        suppression.ReadThrough = Get<Func<string, double>>("SuppressionOf");
        suppression.AddThrough = Get<Action<string, double>>("AddSuppression");
        suppression.ClearThrough = Get<Action<string>>("ClearSuppression");
    }

    internal static void NoteHit(Human victim, Agent attacker, double dealt)
        => Call<Action<object, object, double>>("NoteHit", f => f(victim, attacker, dealt));

    /// <summary>The core's job on this pawn ("advance", "withdraw", …), or null for none.</summary>
    internal static string CoreJob(Human h)
        => Linked ? Call<Func<object, string>, string>("CoreJob", f => f(h), null) : null;

    internal static bool Guarding(Human h) => Ask("Guarding", h);
    internal static bool Patrolling(Human h) => Ask("Patrolling", h);
    internal static bool HoldingFire(Human h) => Ask("HoldingFire", h);

    internal static string ColonyStance()
        => Call<Func<string>, string>("ColonyStance", f => f(), null);

    /// <summary>Sets the colony stance (null clears it). Returns an error, or null when it took.</summary>
    internal static string SetColonyStance(string stance)
        => Order<Func<string, string>>("SetColonyStance", f => f(stance));

    internal static void SetStance(Human h, string stance)
        => Call<Action<object, string>>("SetStance", f => f(h, stance));

    internal static string OwnStanceOf(Human h)
        => Call<Func<object, string>, string>("OwnStanceOf", f => f(h), null);

    internal static void SetCoverDebug(bool on) => Call<Action<bool>>("CoverDebug", f => f(on));

    internal static void StandDown(List<Human> pawns)
        => Call<Action<IReadOnlyList<object>>>("StandDown", f => f(pawns));

    // ---- the tactics: each returns an error for the order's line, or null when it took ----

    internal static string Advance(List<Human> pawns) => Party("Advance", pawns);
    internal static string Press(List<Human> pawns) => Party("Press", pawns);
    internal static string Charge(List<Human> pawns) => Party("Charge", pawns);
    internal static string Guard(List<Human> pawns) => Party("Guard", pawns);

    internal static string Flank(List<Human> pawns, Agent target)
        => Order<Func<IReadOnlyList<object>, object, string>>("Flank", f => f(pawns, target));

    internal static string Suppress(List<Human> pawns, Agent target, double seconds)
        => Order<Func<IReadOnlyList<object>, object, double, string>>("Suppress", f => f(pawns, target, seconds));

    internal static string HoldFire(List<Human> pawns, double killZoneM)
        => Order<Func<IReadOnlyList<object>, double, string>>("HoldFire", f => f(pawns, killZoneM));

    internal static string Patrol(List<Human> pawns, List<Vector3> points)
        => Order<Func<IReadOnlyList<object>, IReadOnlyList<double[]>, string>>("Patrol",
            f => f(pawns, points.Select(Point).ToList()));

    internal static string Withdraw(List<Human> pawns, Vector3? to)
        => Order<Func<IReadOnlyList<object>, double[], string>>("Withdraw",
            f => f(pawns, to.HasValue ? Point(to.Value) : null));

    // ---- plumbing ----

    private static double[] Point(Vector3 v) => new double[] { v.X, v.Y, v.Z };

    private static string Party(string name, List<Human> pawns)
        => Order<Func<IReadOnlyList<object>, string>>(name, f => f(pawns));

    /// <summary>The entry of that name in exactly that shape, or null.</summary>
    private static T Get<T>(string name) where T : class
        => _core != null && _core.TryGetValue(name, out var v) ? v as T : null;

    private static bool Ask(string name, Human h)
        => Linked && Call<Func<object, bool>, bool>(name, f => f(h), false);

    /// <summary>An order: "needs the Combat Core" while absent, the core's answer otherwise.</summary>
    private static string Order<T>(string name, Func<T, string> run) where T : class
    {
        if (!Linked) return NotLinked;
        if (Get<T>(name) is null) return "the Combat Core has no " + name + " order";
        return Call(name, run, "the Combat Core could not carry it out");
    }

    private static void Call<T>(string name, Action<T> run) where T : class
        => Call<T, bool>(name, f => { run(f); return true; }, false);

    /// <summary>
    /// Runs an entry; absent, or the wrong shape, gives <paramref name="absent"/>. A throw is
    /// logged once a session and gives <paramref name="absent"/> too.
    /// </summary>
    private static R Call<T, R>(string name, Func<T, R> run, R absent) where T : class
    {
        var f = Get<T>(name);
        if (f is null) return absent;
        try { return run(f); }
        catch (Exception e)
        {
            if (!_warned) { _warned = true; Log.Warn("[core] the Combat Core's " + name + " threw; carrying on without it: " + e.Message); }
            return absent;
        }
    }
}
