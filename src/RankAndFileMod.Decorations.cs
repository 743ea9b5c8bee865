/*
 * Records combat facts about the player's colonists during an engagement and turns them into
 * decorations afterwards, alongside helpers that find, name, move, select and re-trait colonists
 * by a string key. InstallDecorationHooks assigns callbacks on CombatLog, Raf_TendLifesaver,
 * DrillDriver and TacticalRuntime; during an active engagement these fill the shared _fight* latch
 * collections and _engagedSquads. AwardDecorations later joins those latches with each committed
 * squad's current members to build SquadFacts and MemberFacts for DecorationRules, announces the
 * results, then clears the latches. Colonist keys come from IdOf, which registers each key with
 * IdentityBridge so SaveDecorations and LoadDecorations can remap them through persisted keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ascent;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Ascent.Entities;
using AshForge.ModLoader;
using Dec;
using Godot;

namespace RankAndFile;

public sealed partial class RankAndFileMod : IAshForgeModContext
{
    /// <summary>Pushes a squad on at contact, once, per fight.</summary>
    // Each tick, every in-CONTACT squad in Bounding Overwatch or Advance whose drafted members are all
    // settled is ordered forward: Bounding Overwatch calls the game's own Advance, Advance calls its Press.
    // Once per contact — a squad that leaves contact or takes another stance is pruned.
    private void BoundingStanceTick()
    {
        // Nothing is ordered until CoreLink is linked, and _boundedThisContact is not touched
        // then, so a squad already marked stays marked.
        if (!CoreLink.Linked) return;
        foreach (var sq in _squads.All)
        {
            // Leaving both forward stances or losing contact clears the squad's mark, and that is
            // what lets the next contact order it again.
            if ((sq.Stance != Stance.Bounding && sq.Stance != Stance.Advance) || !TacticalRuntime.InContact(sq))
            {
                _boundedThisContact.Remove(sq.Id);
                continue;
            }
            if (_boundedThisContact.Contains(sq.Id)) continue;
            // Keys that no longer resolve, and dead, downed, unspawned or undrafted pawns are
            // dropped; only this filtered list receives the order.
            var members = sq.MemberIds.Select(PawnById).Where(h =>
                h != null && !h.IsDeadOrDowned && h.IsSpawned && h.Combat != null && h.Combat.IsDrafted).ToList();
            // A squad with fewer than two usable members is neither ordered nor marked, so it is
            // checked again on the next tick.
            if (members.Count < 2) continue;
            // Settled = nobody guarding, patrolling or withdrawing under an order that would be overridden.
            if (members.Any(h => CoreLink.Guarding(h) || CoreLink.Patrolling(h)
                                 || CoreLink.CoreJob(h) == "withdraw")) continue;
            // The mark is set before the call, so a refused order still uses up this contact's one
            // attempt; the squad is not retried until it leaves contact.
            _boundedThisContact.Add(sq.Id);
            bool press = sq.Stance == Stance.Advance;
            // A null result is logged as success; any other string is logged as the reason the
            // order was refused.
            string refusal = press ? CoreLink.Press(members) : CoreLink.Advance(members);
            Log.Info("[tac] " + sq.Name + (press ? " (Advance) in contact: "
                : " (Bounding Overwatch) in contact: ")
                + (refusal == null ? (press ? "pushes forward on the enemy together"
                                       : "advance by bounds on the enemy")
                              + " (" + members.Count + ")" : "no " + (press ? "push" : "advance") + " — " + refusal));
        }
    }

    /// <summary>
    /// Invariant culture with integer style: "12" gives 12, while "1,200", an empty string or null
    /// give the fallback.
    /// </summary>
    private static int ParseIntOr(string v, int or)
        => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : or;

    /// <summary>
    /// Linear scan comparing IdOf keys, so every colonist scanned before the match is also tracked
    /// by IdentityBridge. An exception during enumeration is swallowed and reads the same as no
    /// match.
    /// </summary>
    private static Human PawnById(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return null;
        try
        {
            foreach (var h in PlayerHumans())
                if (IdOf(h) == agentId) return h;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Moves a colonist to another squad, or out of every squad when targetSquadId is null or
    /// empty. Captaincy is read before the move because the leaderless note about the old squad
    /// depends on it.
    /// </summary>
    private void ReassignPawn(string agentId, string targetSquadId)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        try
        {
            var from = _squads.SquadOf(agentId);
            bool wasCaptain = from != null && from.CaptainId == agentId;
            if (string.IsNullOrEmpty(targetSquadId))
            {
                if (_squads.RemoveMember(agentId))
                    Info(NameOf(PawnById(agentId)) + " left " + (from?.Name ?? "their squad")
                         + (wasCaptain ? " — it is now leaderless." : "."));
                return;
            }
            // Moving a colonist to the squad they are already in does nothing.
            if (from != null && from.Id == targetSquadId) return;
            var target = _squads.Get(targetSquadId);
            // When the target exists, the capped AddMember is tried first and a refusal ends with
            // the cap note; the plain AddMember below then decides between the joined message and
            // the unknown-squad warning.
            if (target != null && !_squads.AddMember(targetSquadId, agentId, CapOf(target)))
            {
                Warn(NameOf(PawnById(agentId)) + " can't join: " + CapNote(target) + ".");
                return;
            }
            if (_squads.AddMember(targetSquadId, agentId))
            {
                var to = _squads.SquadOf(agentId);
                Info(NameOf(PawnById(agentId)) + " joined " + (to?.Name ?? targetSquadId)
                     + (wasCaptain ? " — " + (from?.Name ?? "their old squad") + " is now leaderless." : "."));
            }
            else Warn("could not move that colonist — no squad '" + targetSquadId + "'.");
        }
        catch (Exception x) { Log.Warn("[bar] reassign failed: " + x.Message); }
    }

    /// <summary>
    /// With additive false the current selection is cleared first, so the pawn becomes the only
    /// selection; an unknown key changes nothing.
    /// </summary>
    private static void SelectPawnById(string agentId, bool additive)
    {
        try
        {
            var pawn = PawnById(agentId);
            if (pawn == null) return;
            if (!additive) Selection.Clear();
            Selection.Select(pawn);
        }
        catch (Exception x) { Log.Warn("[bar] select failed: " + x.Message); }
    }

    private static void FocusPawnById(string agentId)
    {
        // Selects the pawn alone, then moves the camera to its world position; the pawn is looked
        // up a second time for the camera.
        SelectPawnById(agentId, false);
        try
        {
            var pawn = PawnById(agentId);
            if (pawn != null) CameraManager.OverridePositionAndRotation(pawn.PositionWorld, null, null, false);
        }
        catch (Exception x) { Log.Warn("[bar] camera focus failed: " + x.Message); }
    }

    private static int ColonistCount()
    {
        // Any failure while enumerating counts as zero colonists.
        try { return PlayerHumans().Count(); }
        catch { return 0; }
    }

    /// <summary>
    /// The pawn's key: a runtime-only handle, not an engine id (this build exposes none). The identity bridge
    /// tracks every handle minted here so the key can survive a load.
    /// </summary>
    internal static string IdOf(Human pawn)
    {
        if (pawn == null) return null;
        try
        {
            // The key comes from RuntimeHelpers.GetHashCode, which stays fixed for one object
            // while it lives but not across a reload, so each key is passed to
            // IdentityBridge.Track on every call.
            string id = "rt:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(pawn);
            IdentityBridge.Track(id, pawn);
            return id;
        }
        catch { return null; }
    }

    internal static string NameOf(Human pawn)
    {
        try { return pawn?.Name?.ShortName ?? "pawn"; }
        catch { return "pawn"; }
    }

    /// <summary>
    /// Falls back in order from nickname to first name to short name to the literal "pawn"; a blank
    /// or whitespace nick or first name counts as absent.
    /// </summary>
    internal static string NickOf(Human pawn)
    {
        try
        {
            var n = pawn?.Name;
            if (n == null) return "pawn";
            if (!string.IsNullOrWhiteSpace(n.Nick)) return n.Nick;
            if (!string.IsNullOrWhiteSpace(n.First)) return n.First;
            return n.ShortName ?? "pawn";
        }
        catch { return "pawn"; }
    }

    internal static string FullNameOf(Human pawn)
    {
        // Falls back to NameOf when there is no full name, so the result is never null.
        try { return pawn?.Name?.FullName ?? NameOf(pawn); }
        catch { return "pawn"; }
    }

    /// <summary>
    /// Answers a failed assembly load with an already-loaded assembly of the same simple name,
    /// ignoring version and culture; returning null lets the load fail as usual.
    /// </summary>
    private static void ResolveAgainstLoadedAssemblies()
    {
        ResolveEventHandler h = (s, e) =>
        {
            var name = new System.Reflection.AssemblyName(e.Name).Name;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == name) return a;
            return null;
        };
        AppDomain.CurrentDomain.AssemblyResolve += h;
        // The load context does not fire AppDomain.AssemblyResolve, so its own Resolving is hooked too and
        // answered with whichever assembly of that name has actually loaded.
        try
        {
            // If the load context lookup throws, only the AppDomain handler stays installed.
            var alc = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(
                System.Reflection.Assembly.GetExecutingAssembly());
            if (alc != null)
                alc.Resolving += (ctx, name) =>
                {
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                        if (a.GetName().Name == name.Name) return a;
                    return null;
                };
        }
        catch { }
    }

    private static void ApplySignaturePerk(Human pawn) => ApplyTrait(pawn, SignaturePerkDecName);

    /// <summary>
    /// Seats a trait DEC on a colonist, if it isn't already there. CALLER's job to gate "only the player's
    /// colonists"; this just skips what's already seated.
    /// </summary>
    internal static void ApplyTrait(Human pawn, string? traitDecName)
    {
        if (pawn == null || string.IsNullOrEmpty(traitDecName)) return;
        try
        {
            // If this DEC isn't in the database the trait simply isn't applied — there is no fallback.
            var dec = Database<TraitDec>.Get(traitDecName!);
            if (dec == null) { Log.Info("trait dec '" + traitDecName + "' not authored yet — skipping."); return; }
            var tt = pawn.Traits;
            if (tt == null) return;
            // Stats are recalculated only when a trait is actually added; a colonist who already
            // has it is left untouched.
            if (!tt.HasTrait(dec)) { tt.AddTrait(dec); pawn.Stats?.Recalculate(); }
        }
        catch (Exception x) { Log.Warn("trait apply skipped: " + x.GetType().Name + ": " + x.Message); }
    }

    /// <summary>Expires a trait — the other half of <see cref="ApplyTrait"/>.</summary>
    internal static void RemoveTrait(Human pawn, string? traitDecName)
    {
        if (pawn == null || string.IsNullOrEmpty(traitDecName)) return;
        try
        {
            var dec = Database<TraitDec>.Get(traitDecName!);
            var tt = pawn.Traits;
            // A missing dec, a missing trait set or a trait the pawn lacks all return quietly, so
            // a second call does nothing.
            if (dec == null || tt == null || !tt.HasTrait(dec)) return;
            tt.RemoveTrait(dec); pawn.Stats?.Recalculate();
        }
        catch (Exception x) { Log.Warn("trait remove skipped: " + x.GetType().Name + ": " + x.Message); }
    }

    /// <summary>One pawn's trait dec NAMES — dec names only, no resolution; empty when there are none.</summary>
    internal static System.Collections.Generic.List<string> TraitNames(Human? pawn)
    {
        try
        {
            // Null trait entries are skipped; a null pawn, a null trait set or any exception all
            // give a new empty list.
            return pawn?.Traits is { } tt
                ? tt.GetAllTraits().Where(t => t != null).Select(t => t.DecName).ToList()
                : new System.Collections.Generic.List<string>();
        }
        catch { return new System.Collections.Generic.List<string>(); }
    }

    private void Info(string msg) { Log.Info(msg); }

    private void Warn(string msg) { Log.Warn(msg); }

    /// <summary>How many 'combat_action' ribbons a person's record holds.</summary>
    internal int CombatActionsOf(string? id)
        => id != null && _decor.People.TryGetValue(id, out var r) ? r.RibbonCount("combat_action") : 0;

    /// <summary>
    /// The caller, AwardDecorations, runs this in its finally block so each engagement's latches
    /// start empty.
    /// </summary>
    private void ClearFightLatches()
    {
        _fightSquads.Clear();
        _fightDowned.Clear();
        _fightDied.Clear();
        _fightBroke.Clear();
        _fightPinned.Clear();
        _fightOfficerKillers.Clear();
        _fightCommitted.Clear();
        _fightLongestKill.Clear();
        _fightAtStandard.Clear();
    }

    private void InstallDecorationHooks()
    {
        // CombatLog calls this with the killer's key, the victim and the distance in tiles, NaN
        // when unknown. The bounty handler runs for every kill, before the engagement check.
        CombatLog.ColonistKill = (killer, victim, tiles) =>
        {
            OnBountyKill(killer, victim);
            // Only a human victim inside a live engagement is our fight.
            if (!_engagement.Active || !(victim is Human vh)) return;

            _fightCommitted.Add(killer);
            // The engagement receives the committed count after every kill that passes the check
            // above.
            _engagement.NoteCommitted(_fightCommitted.Count);
            var killerSquad = _squads.SquadOf(killer);
            if (killerSquad != null)
            {
                // The squad's facts and the standard check are latched at kill time, while members
                // and names still resolve.
                _engagedSquads.Add(killerSquad.Id);
                LatchFightFacts(killerSquad);
                LatchAtStandard(PawnById(killer), killerSquad);
            }
            // The longest kill of the fight per killer; 40 tiles and up is worth a log line.
            if (!double.IsNaN(tiles))
            {
                // Only a longer shot replaces the stored distance: kills at 12, then 45, then 30
                // tiles leave 45, and the log line fires at 45 if it reaches
                // DecorationRules.SharpshooterTiles.
                if (!_fightLongestKill.TryGetValue(killer, out var prev) || tiles > prev)
                {
                    _fightLongestKill[killer] = tiles;
                    if (tiles >= DecorationRules.SharpshooterTiles) Info("[decor] latch: " + NameOf(PawnById(killer)) + " killed at " + tiles.ToString("0") + " tiles.");
                }
            }
            // The victim's key is compared with each force's officer and second; a match marks the
            // killer for the officer-kill decoration.
            string vid = IdOf(vh);
            if (_officers.Forces.Any(f => f.OfficerId == vid || f.SecondId == vid))
            {
                _fightOfficerKillers.Add(killer);
                Info("[decor] " + killer + " killed an enemy officer.");
            }
        };

        Raf_TendLifesaver.Treated = OnTreated;

        DrillDriver.Graduated = (id, focus) =>
        {
            // The individual drill award is checked first. Then the whole squad is checked for the
            // Drilled Unit patch against the records of its current members.
            var decision = DecorationRules.AfterDrill(_decor.Person(id), id, NameOf(PawnById(id)), (int)focus);
            if (decision is { } award) Info("[decor] " + award);
            var squad = _squads.SquadOf(id);
            if (squad != null
                && DecorationRules.CheckDrilledUnit(_decor.Squad(squad.Id),
                    squad.MemberIds.Select(_decor.Person)))
                AnnounceDecorations(squad.Name, new List<Award>
                {
                    new Award { Kind = AwardKind.Patch, Id = "drilled_unit",
                        Name = "Drilled Unit", HolderId = squad.Id, HolderName = squad.Name, Count = 1 },
                }, squad);
        };

        TacticalRuntime.Pinned = (id) =>
        {
            // A pawn is latched and logged at most once per fight, because Add returns false for
            // one already present; nothing is latched outside an engagement.
            if (_engagement.Active && _fightPinned.Add(id)) Info("[decor] latch: " + NameOf(PawnById(id)) + " pinned in the open.");
        };

        TacticalRuntime.DecorationDiscipline = (id, sq) =>
        {
            // Adds up to three parts: medal discipline, the enlisted-grade bonus for non-officers,
            // and the Unbroken bonus. A null id looks up the empty key and so finds no record.
            double d = 0;
            if (_decor.People.TryGetValue(id ?? "", out var r)) d += r.MedalDiscipline();
            // Enlisted men draw on their combat-action ribbons; officers do not.
            if (!_registry.IsOfficer(id)) d += EnlistedGrades.Discipline(EnlistedGrades.For(CombatActionsOf(id)));
            // The unit half, worn by his squad only.
            if (sq != null && _decor.Squads.TryGetValue(sq.Id, out var sr) && sr.Patches.Contains("unbroken")) d += DecorationRules.UnbrokenDiscipline;
            return d;
        };
    }

    /// <summary>
    /// Save = one decorations blob, each key remapped through the identity bridge at serialize time. Fenced
    /// when the bridge isn't installed; skipped when no pawn order is staged.
    /// </summary>
    private string SaveDecorations()
    {
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        if (!IdentityBridge.HasStagedOrder)
        {
            Log.Warn("[identity] no pawn order staged — skipping the decorations blob.");
            return null;
        }
        // The serialized book is passed through WithNonce before it is returned.
        return WithNonce(_decor.Serialize(IdentityBridge.ToPersistedKey));
    }

    private void LoadDecorations(ModSaveLoad info)
    {
        // When LoadRoster returns null a fresh empty book is used; Decor is then pointed at the
        // same instance as _decor.
        _decor = LoadRoster<DecorationBook>(info, blob => DecorationBook.Deserialize(blob, IdentityBridge.FromPersistedKey))
                 ?? new DecorationBook();
        Decor = _decor;
        Info("decorations loaded: " + _decor.People.Count + " people, " + _decor.Squads.Count
             + " squads (existed=" + (info != null && info.Existed) + ").");
    }

    /// <summary>
    /// Latches the squad once per fight, the first time one of its killers stands within radius of
    /// the squad's own standard.
    /// </summary>
    private void LatchAtStandard(Human h, SquadRecord sq)
    {
        if (h == null || sq == null || _fightAtStandard.Contains(sq.Id)) return;
        if (!Standards.OwnStandard(sq.Id, StructureAdapter.Standards(), out var standard)) return;
        var standards = new List<Pos> { standard };
        CaptainRecord captain = null;
        if (!string.IsNullOrEmpty(sq.CaptainId)) _registry.TryGet(sq.CaptainId, out captain);
        double aura = AuraSpecs.For(captain).Radius;
        // A squad with no captain, or a captain whose aura has no radius, falls back to a
        // corporal's aura radius.
        if (aura <= 0) aura = AuraSpecs.For(new CaptainRecord { Rank = Rank.Corporal }).Radius;
        double r = StructurePolicy.StandardRadius(aura, StructureAdapter.IsMast(standard));
        var p = h.PositionWorld;
        var at = new Pos(p.X, p.Y, p.Z);
        // Squared planar distances are compared, so no square root is needed: with r = 6, a killer
        // 5 tiles away gives 25 ≤ 36 and latches.
        if (standards.Any(s => s.PlanarDistanceSq(at) <= r * r))
        {
            _fightAtStandard.Add(sq.Id);
            Info("[decor] latch: " + sq.Name + " fought at a standard (" + NameOf(h) + ", within " + r.ToString("0.0") + " tiles).");
        }
    }

    // Writes down the squad's name and members while they are still resolvable, and who has broken.
    private void LatchFightFacts(SquadRecord sq)
    {
        if (sq == null) return;
        // The first latch stores the squad's name; later latches only add members not yet recorded
        // and keep each first-seen name.
        if (!_fightSquads.TryGetValue(sq.Id, out var entry))
        {
            entry = (sq.Name, new Dictionary<string, string>(StringComparer.Ordinal));
            _fightSquads[sq.Id] = entry;
        }
        foreach (var id in sq.MemberIds)
        {
            var pawn = PawnById(id);
            if (!entry.Item2.ContainsKey(id)) entry.Item2[id] = NameOf(pawn);
            try
            {
                // A member in a mental state at any kill by the squad is latched as broken for the
                // rest of the fight; errors reading that state are ignored.
                if (pawn != null && pawn.Mental != null && pawn.Mental.InMentalState) _fightBroke.Add(id);
            }
            catch { }
        }
    }

    private static int HostileCount()
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return 0;
            // Counts spawned agents that are not dead or downed, do not belong to the player
            // faction and are hostile to it; any failure gives 0.
            return map.GetSpawnedEntities<Agent>().Count(a =>
                !a.IsDeadOrDowned && a.Faction != FactionDecOf.Player
                && World.Active.FactionManager.GetRelationship(a.Faction, FactionDecOf.Player) == FactionRelationship.Hostile);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Judges each committed squad from its current members plus those latched during the fight, so
    /// colonists who died or left still count.
    /// </summary>
    private void AwardDecorations(EngagementReport report, List<string> committed, bool won)
    {
        try
        {
            foreach (var squadId in committed)
            {
                // A squad is judged if it still exists or was latched during the fight; a
                // dissolved squad keeps its latched name.
                if (!(_squads.TryGet(squadId, out var sq) && sq != null || _fightSquads.ContainsKey(squadId))) continue;
                var names = _fightSquads.TryGetValue(squadId, out var latched)
                    ? latched.Item2
                    : new Dictionary<string, string>(StringComparer.Ordinal);
                if (sq != null)
                    foreach (var m in sq.MemberIds)
                        if (!names.ContainsKey(m)) names[m] = NameOf(PawnById(m));
                // The name comes from the current squad first, then the latched name, then the raw
                // id.
                string squadName = sq?.Name ?? latched.Item1 ?? squadId;
                var facts = new SquadFacts
                {
                    SquadId = squadId,
                    SquadName = squadName,
                    When = GameDateNow(),
                    Won = won,
                    Major = report.MajorFight,
                    Friendly = report.FriendlyStrength,
                    Hostile = report.HostileStrength,
                    AnyBreak = names.Keys.Any(_fightBroke.Contains),
                    AtOwnStandard = report.StandardHeld && _fightAtStandard.Contains(squadId),
                    SquadCasualties = names.Keys.Count(_fightDied.Contains),
                };
                foreach (var kv in names)
                {
                    var pawn = PawnById(kv.Key);
                    // A colonist counts as dead if latched as dead this fight or if the key no
                    // longer resolves to a player pawn.
                    bool dead = _fightDied.Contains(kv.Key) || pawn == null || pawn.Health.IsDead;
                    facts.Members.Add(new MemberFacts
                    {
                        Id = kv.Key,
                        Name = kv.Value,
                        Alive = !dead,
                        Standing = !dead && !IsDeadOrDowned(pawn),
                        DownedThisFight = _fightDowned.Contains(kv.Key),
                        IsCaptain = sq != null && sq.CaptainId == kv.Key,
                        KilledEnemyOfficer = _fightOfficerKillers.Contains(kv.Key),
                        TotalKills = CombatLog.Ledger.Get(kv.Key)?.Kills ?? 0,
                        LongestKillTiles = _fightLongestKill.TryGetValue(kv.Key, out var longest) ? longest : 0,
                    });
                }
                // Engagement awards come first, and the pinned-held award is appended per member
                // afterwards.
                var awards = DecorationRules.AfterEngagement(facts, _decor.Person, _decor.Squad(squadId));
                // Held while pinned: alive at the end and never broke.
                foreach (var m in facts.Members)
                {
                    if (m.Alive && _fightPinned.Contains(m.Id) && !_fightBroke.Contains(m.Id))
                    {
                        var held = DecorationRules.AfterPinnedHeld(_decor.Person(m.Id), m.Id, m.Name);
                        if (held.HasValue) awards.Add(held.Value);
                    }
                }
                Info("[decor] " + squadName + ": " + (awards.Count == 0 ? "nothing new." : string.Join("; ", awards)));
                AnnounceDecorations(squadName, awards, sq);
            }

            // Fighters who were in no squad at all are judged on their own.
            var unassigned = new List<Award>();
            foreach (var id in _fightCommitted)
            {
                // A committed killer now in a squad, or latched under one, is skipped here so
                // nobody is judged twice.
                if (_squads.SquadOf(id) != null || _fightSquads.Values.Any(v => v.Item2.ContainsKey(id))) continue;
                var pawn = PawnById(id);
                bool dead = _fightDied.Contains(id) || pawn == null || pawn.Health.IsDead;
                var solo = new MemberFacts
                {
                    Id = id,
                    Name = NameOf(pawn),
                    Alive = !dead,
                    Standing = !dead && !IsDeadOrDowned(pawn),
                    DownedThisFight = _fightDowned.Contains(id),
                    KilledEnemyOfficer = _fightOfficerKillers.Contains(id),
                    TotalKills = CombatLog.Ledger.Get(id)?.Kills ?? 0,
                    LongestKillTiles = _fightLongestKill.TryGetValue(id, out var longest) ? longest : 0,
                };
                unassigned.AddRange(DecorationRules.AfterSoloEngagement(solo, won, _decor.Person(id)));
                if (solo.Alive && _fightPinned.Contains(id) && !_fightBroke.Contains(id))
                {
                    var held = DecorationRules.AfterPinnedHeld(_decor.Person(id), id, solo.Name);
                    if (held.HasValue) unassigned.Add(held.Value);
                }
            }
            if (unassigned.Count > 0)
            {
                Info("[decor] unassigned: " + string.Join("; ", unassigned));
                AnnounceDecorations("Unassigned", unassigned, null);
            }
            // Field commissions run after all decorations and inside the try, so a failure there
            // is logged as well.
            FieldCommissions(won, committed);
        }
        catch (Exception x)
        {
            // Only the first stack frame is logged next to the message.
            Log.Warn("[decor] award failed (non-fatal): " + x.Message + " @ "
                     + (x.StackTrace ?? "").Split('\n', StringSplitOptions.None)[0].Trim());
        }
        finally
        {
            // Runs even when awarding throws, so no latch carries into the next fight.
            ClearFightLatches();
        }
    }
}
