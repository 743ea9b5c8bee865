/*
 * Pays out deferred rewards and runs the enemy-standard ("colours") loop, along with a set of
 * developer console commands for bounties, intel, scouts, expeditions, captives and saves. Rewards
 * work through counters: QueueMaterielCache and CaptureEnemyStandard only raise
 * _bounties.PendingCaches or Standards.PendingTrophies. DeliverCaches and DeliverTrophies later
 * spawn the items next to a living colonist and zero the counters, but only once the home map is
 * up. ColoursTick runs once per active map and calls, in order, the steps that adopt saved
 * standards, plant new ones, watch for destruction or capture, and deliver trophies. The dev
 * commands mostly log state, and several reach a separately loaded AshChains assembly through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AshForge.ModLoader;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace RankAndFile
{
    public sealed partial class RankAndFileMod
    {
        /// <summary>Cache stacks the bounties asked for, spawned near the colony once it's home again.</summary>
        private void DeliverCaches()
        {
            // Returning early leaves the counter untouched, so caches keep piling up while the
            // colony is away and are all paid out on the first tick back home.
            if (_bounties.PendingCaches <= 0 || !StructureAdapter.OnHomeMap) return;
            // The first living, non-downed player colonist on the home map anchors where the
            // caches are placed; if there is none, everything stays pending.
            var someone = PlayerHumans().FirstOrDefault(h => h != null && !IsDeadOrDowned(h) && h.Map == World.Active.HomeMap);
            if (someone == null) return;
            // `placed` counts only the stacks that actually spawned, across every cache, and it
            // drives the layout grid, so a skipped or failed item leaves no gap.
            int caches = _bounties.PendingCaches, placed = 0;
            // Each pending cache spawns the whole BountyRewards.Cache list once; two caches and a
            // three-entry list try six stacks.
            for (int c = 0; c < caches; c++)
                foreach (var item in BountyRewards.Cache)
                    try
                    {
                        var dec = Database<EntityDec>.Get(item.Dec);
                        // An entry whose dec doesn't resolve, or doesn't build an Item, is skipped
                        // without advancing `placed`.
                        if (dec?.MakeEntity() is not Item it) continue;
                        it.StackCount = item.Count;
                        // Stacks go three to a row, offset from the colonist: placed 0–2 land at
                        // x+2..x+4, z+2; placed 3 at x+2, z+3; placed 7 at x+3, z+4.
                        it.Spawn(World.Active.HomeMap,
                            someone.PositionWorld + new Vector3(2 + placed % 3, 0f, 2 + placed / 3),
                            Vector3.Zero, true);
                        placed++;
                    }
                    catch (Exception ex) { Log.Warn("[bounty] cache item " + item.Dec + " failed: " + ex.Message); }
            // The counter is cleared even when some stacks failed, so failed items are not
            // retried.
            _bounties.PendingCaches = 0;
            Info("[bounty] delivered " + caches + " cache(s) (" + placed + " stack(s)) near " + NameOf(someone) + ".");
            // The notification is best-effort; swallowing its exception keeps a UI failure from
            // breaking a delivery that has already happened.
            try { ColonistBar.Dispatch("SUPPLY CACHE", "Cache delivered",
                caches + " supply cache(s) delivered near " + NameOf(someone) + "."); } catch { }
        }

        /// <summary>
        /// Builds a new host on every call. It wires the board's UI to this mod through delegates,
        /// so each value is read at the moment the board asks for it, and Book returns the live
        /// _bounties object, so changes made through the board stick.
        /// </summary>
        internal BountyBoardHost BountyBoardHostFor() => new()
        {
            Book = () => _bounties,
            IntelPerDay = IntelPerDay,
            ResearchDone = () => ResearchGates.IsOpen(GatedFeature.FieldIntelligence),
            HqStanding = StructureAdapter.CommandPostPresent,
            ScoutName = () => { var s = ScoutPawn(); return s == null ? null : NameOf(s); },
            ScoutFieldcraft = ScoutFieldcraft,
            ChainsLoaded = () => ChainsLoaded,
            Interrogated = CaptivesUnderInterrogation,
            SetScoutToSelected = () =>
            {
                // Works on the current selection and returns a message for the board to show
                // instead of throwing.
                var h = SelectedPlayerHuman();
                if (h == null) return "Select a colonist first, then press this.";
                // The scout is kept as an id, not an object reference.
                _bounties.ScoutId = IdOf(h);
                Info("[bounty] scout: " + NameOf(h) + ".");
                return NameOf(h) + " is now the colony's scout.";
            },
            ClearScout = () => { _bounties.ScoutId = null; return "No scout."; },
        };

        /// <summary>A faction repaid in materiel — delivered the next time the colony's
        /// home map is up, like any other cache.</summary>
        private void QueueMaterielCache(string fromFaction)
        {
            // Only counts the cache; DeliverCaches spawns it later, when the home map is up.
            _bounties.PendingCaches++;
            Info("[fs] materiel cache from " + fromFaction + " — delivered at the colony.");
        }

        private void DevDestinations()
        {
            // The index printed here is the destIndex that the `expedition` command takes, since
            // both commands build their list with KnownDestinations.
            var dests = KnownDestinations();
            if (dests.Count == 0) { Info("[dev] dests: the colony knows no destinations."); return; }
            int i = 0;
            foreach (var (dest, key, name, raider) in dests)
            {
                // OpenFor returns the open bounty for this destination key, or null; null leaves
                // the BOUNTY suffix off the line.
                var b = _bounties.OpenFor(key);
                Info("[dev] dest " + (i++) + ": " + name + " (" + key + ")"
                    + (raider ? " — raider camp" : "") + (b != null ? " — BOUNTY: " + b.OfficerName : ""));
            }
        }

        private void DevIntel(string[] a)
        {
            // a[1] is an optional intel amount, parsed with the invariant culture so "2.5" reads
            // the same in every locale; input that can't be parsed is ignored and only the report
            // prints.
            if (a.Length > 1 && double.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double g))
                _bounties.AddIntel(g);
            Info("[dev] intel " + _bounties.Intel.ToString("0") + "/" + IntelPolicy.RevealAt + ", +"
                + IntelPerDay().ToString("0.0") + "/day (research " + ResearchGates.IsOpen(GatedFeature.FieldIntelligence)
                + ", HQ " + StructureAdapter.CommandPostPresent() + ", scout fieldcraft " + (ScoutFieldcraft()?.ToString() ?? "-")
                + ", interrogated " + CaptivesUnderInterrogation() + ", chains " + ChainsLoaded + ").");
            // The reveal check runs after any intel has been added, so a dev grant that crosses
            // the threshold can reveal a bounty right away.
            TryRevealBounty(false);
        }

        private void DevScout(string nick)
        {
            // An empty nick or the word "none" clears the scout.
            if (string.IsNullOrEmpty(nick) || nick == "none") { _bounties.ScoutId = null; Info("[dev] no scout."); return; }
            var id = FindIdByNick(nick);
            if (id == null) { Warn("[dev] scout: no colonist '" + nick + "'."); return; }
            _bounties.ScoutId = id;
            // A null fieldcraft is printed as "not at home".
            Info("[dev] scout: " + nick + " (fieldcraft " + (ScoutFieldcraft()?.ToString() ?? "- (not at home)") + ").");
        }

        private void DevExpedition(string[] a)
        {
            var dests = KnownDestinations();
            // a[0] is the command, a[1] the destination index and a[2..] the nicks, so at least
            // one member is required.
            if (a.Length < 3 || !int.TryParse(a[1], out int di) || di < 0 || di >= dests.Count)
            { Warn("[dev] expedition <destIndex> <nick> [nick...] — see `dests`."); return; }
            var mgr = World.Active.ExpeditionManager;
            // Only one expedition can run at a time; the current one's state is shown instead.
            if (mgr.Current != null) { Warn("[dev] an expedition is already under way (" + mgr.Current.State + ")."); return; }
            var members = new Dictionary<Human, Expedition.MemberState>();
            // Any unknown nick aborts the whole command before anything starts, and a nick given
            // twice collapses into one dictionary entry.
            foreach (var nick in a.Skip(2))
            {
                var h = PlayerHumans().FirstOrDefault(x => x != null && string.Equals(NickOf(x), nick, StringComparison.OrdinalIgnoreCase));
                if (h == null) { Warn("[dev] no colonist '" + nick + "'."); return; }
                members[h] = Expedition.MemberState.Waiting;
            }
            var exp = new Expedition { MemberStates = members, Destination = dests[di].Dest };
            // StartExpedition can decline, so success is judged by whether mgr.Current is now this
            // exact object.
            mgr.StartExpedition(exp);
            Info("[dev] expedition to " + dests[di].Label + " with " + members.Count + " member(s): "
                + (mgr.Current == exp ? "started (" + exp.State + ")." : "REFUSED by the game."));
        }

        private void DevBountyKill(string nick)
        {
            var h = PlayerHumans().FirstOrDefault(x => x != null && string.Equals(NickOf(x), nick, StringComparison.OrdinalIgnoreCase));
            // Picks the first hostile whose id is a planted bounty officer; a null id is looked up
            // as an empty string.
            var officer = HostileHumans().FirstOrDefault(x => _bountyOfficers.ContainsKey(IdOf(x) ?? ""));
            if (h == null || officer == null) { Warn("[dev] bountykill <nick>: need a colonist and a planted bounty officer on this map."); return; }
            // The distance is planar (X and Z only) and is recorded with the colonist as attacker
            // before LethalHit, so the kill counts as theirs at that range.
            double dx = (h.PositionWorld.X - officer.PositionWorld.X), dz = (h.PositionWorld.Z - officer.PositionWorld.Z);
            CombatLog.Ledger.MarkAttacker(IdOf(h), true, CombatLog.KeyOf(officer), Math.Sqrt(dx * dx + dz * dz));
            LethalHit(officer, NickOf(officer));
        }

        private void DevChainsTest()
        {
            // Resolves the chains hooks first, then searches every loaded assembly for
            // CaptiveState and takes PrisonerMode from the same assembly.
            ResolveChains();
            var chains = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType("AshChains.CaptiveState", false))
                .FirstOrDefault(x => x != null);
            var mode = chains?.Assembly.GetType("AshChains.PrisonerMode");
            if (chains == null || mode == null) { Warn("[dev] chainstest: Chains of Ashes is not loaded."); return; }
            var captureM = chains.GetMethod("Capture");
            var setMode = chains.GetMethod("SetMode");
            var modeOf = chains.GetMethod("ModeOf");
            var unrec = chains.GetMethod("IsUnrecruitable");
            object recruit = Enum.Parse(mode, "Recruit");

            var officerDec = Database<TraitDec>.Get("RankAndFile_EnemyOfficer");
            var living = HostileHumans().Where(x => x != null && !x.Health.IsDead).ToList();
            // `officer` is the first living hostile with the officer trait. `normal` is a
            // different living hostile with neither the officer nor the elite-guard trait, used as
            // a control.
            var officer = living.FirstOrDefault(x => officerDec != null && x.Traits != null && x.Traits.HasTrait(officerDec));
            var normal = living.FirstOrDefault(x => x != officer && (officerDec == null || x.Traits == null || !x.Traits.HasTrait(officerDec))
                && !(x.Traits?.HasTrait(Database<TraitDec>.Get("RankAndFile_EliteGuard")) ?? false));

            var blunt = Database<DamageTypeDec>.Get("Blunt");
            foreach (var (label, target) in new[] { ("OFFICER", officer), ("RAIDER (control)", normal) })
            {
                if (target == null) { Warn("[dev] chainstest: no " + label + " on the map (`raid` then `officer`)."); continue; }
                // Lands 2-point blunt hits, up to 60 of them (120 damage), and stops as soon as
                // the target is downed or dead, so capture is tried on a downed body when
                // possible.
                for (int i = 0; i < 60 && !target.Health.IsDowned && !target.Health.IsDead; i++)
                    target.Health.Damage(new DamageData { Amount = 2.0f, Type = blunt, ReportLabel = "RaF dev" });
                // All the AshChains calls are static. The log then shows whether the Recruit
                // request actually changed the target's mode.
                bool captured = (bool)captureM.Invoke(null, new object[] { target });
                setMode.Invoke(null, new object[] { target, recruit });
                Info("[dev] chainstest " + label + " " + NameOf(target) + ": downed=" + target.Health.IsDowned
                    + " dead=" + target.Health.IsDead + " captured=" + captured
                    + " unrecruitable=" + unrec.Invoke(null, new object[] { target }) + " → mode after asking for Recruit: "
                    + modeOf.Invoke(null, new object[] { target }));
            }
        }

        private void DevInterrogate()
        {
            ResolveChains();
            var chains = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType("AshChains.CaptiveState", false))
                .FirstOrDefault(x => x != null);
            var mode = chains?.Assembly.GetType("AshChains.PrisonerMode");
            // Also needs _chainsAll, the static member that holds every captive.
            if (chains == null || mode == null || _chainsAll == null)
            {
                Warn("[dev] interrogate: Chains of Ashes is not loaded.");
                return;
            }

            int set = 0;
            // GetValue(null) reads a static member; if it isn't enumerable, nothing is set and the
            // count stays 0.
            if (_chainsAll.GetValue(null) is System.Collections.IEnumerable all)
                foreach (var c in all)
                {
                    chains.GetMethod("SetMode").Invoke(null, new[] { c, Enum.Parse(mode, "Interrogate") });
                    set++;
                }
            Info("[dev] interrogate: " + set + " captive(s) set; " + CaptivesUnderInterrogation()
                + " now under interrogation.");
            // An empty argument array prints the intel report and runs the reveal check without
            // adding any intel.
            DevIntel(new string[0]);
        }

        private void DevSaveTest()
        {
            var exp = World.Active?.ExpeditionManager?.Current;
            var dm = exp?.Destination?.ExpeditionMap;

            // Is the destination map's Grid reachable? (It's private in-game; we only care
            // whether it's null.)
            object grid = null;
            // With no destination map this call throws and is caught, so `grid` stays null; it is
            // only reported when a map exists.
            try { grid = typeof(Map).GetField("grid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(dm); }
            catch { /* reflection unavailable */ }

            Info("[dev] savetest: expedition " + (exp == null ? "none" : exp.State.ToString())
                + ", destination map " + (dm == null ? "none" : "present")
                + (dm != null ? ", its grid " + (grid == null ? "NULL" : "ok") + ", active="
                    + (ReferenceEquals(dm, World.Active.ActiveMap)) : "") + ".");

            // Attempt the serialization and catch the real error and its frame.
            try
            {
                // Serializes the whole active world into a string the way a save record would, to
                // bring any failure to the surface; only the length of the result is used.
                var data = new SaveData { World = World.Active };
                string xml = Dec.Recorder.Write<SaveData>(data, false, null);
                Info("[dev] savetest: serialization OK (" + xml.Length + " chars).");
            }
            catch (Exception e)
            {
                // Keeps just the first stack frame, trimmed, to point at where the failure came
                // from.
                var where = (e.StackTrace ?? "").Split('\n').FirstOrDefault()?.Trim();
                Info("[dev] savetest: serialization FAILED — " + e.GetType().Name + ": " + e.Message + " @ " + where);
            }
        }

        private void DevSaveFix()
        {
            var dm = World.Active?.ExpeditionManager?.Current?.Destination?.ExpeditionMap;
            // Acts only on a detached destination map, one that is neither the active map nor the
            // home map.
            if (dm == null || ReferenceEquals(dm, World.Active.ActiveMap) || ReferenceEquals(dm, World.Active.HomeMap))
                { Info("[dev] savefix: nothing to do (no detached expedition map)."); return; }
            // Runs the map's post-read processing, then reruns the save test so the log shows
            // whether that made a difference.
            dm.RecordReadPostProcess();
            Info("[dev] savefix: post-processed the detached expedition map.");
            DevSaveTest();
        }

        private void DevBountyTargets()
        {
            // _bountyOfficers maps an officer id to its bounty number, which is printed after "#".
            if (_bountyOfficers.Count == 0) { Info("[dev] no bounty officer planted on this map."); return; }
            foreach (var kv in _bountyOfficers)
            {
                var o = HostileHumans().FirstOrDefault(x => IdOf(x) == kv.Key);
                Info("[dev] bounty #" + kv.Value + " officer " + (o != null ? NickOf(o) + " alive, at " + o.PositionWorld : "(not found)") + ".");
            }
        }

        private void MaybeMakeBoss(HostileForce force, Human officer, string name = null)
        {
            // Only forces whose tier fields a standard under the officer rules get a boss name;
            // every other force is left alone.
            if (force == null || !OfficerSpawn.FieldsStandard(force.Tier, _officers.Rules)) return;
            // Without a given name, one is chosen from the hash of the officer's id, or from 1
            // when the id is null.
            force.BossName = name ?? BountyNames.For(IdOf(officer)?.GetHashCode() ?? 1);
            // Renaming the officer is cosmetic, so a failure here is ignored.
            try { if (officer?.Name != null) officer.Name.Nick = force.BossName; } catch { /* display only */ }
            Info("[colours] " + force.BossName + " (tier " + force.Tier + ") fields a standard.");
        }

        /// <summary>Once per active map: put his standard down, and end it when a colonist holds it.</summary>
        private void ColoursTick()
        {
            // The whole tick is wrapped, so a failure only logs a warning and the next tick tries
            // again.
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return;
                // Saved standards are adopted before planting and watching, so they are tracked
                // first. Watching runs before delivery, so a standard captured at home is
                // delivered in the same tick.
                AdoptLoadedEnemyStandards(map);
                PlantEnemyStandards(map);
                WatchEnemyStandards(map);
                DeliverTrophies();
            }
            catch (Exception ex) { Log.Warn("[colours] tick failed (non-fatal): " + ex.Message); }
        }

        /// <summary>Standards he left on a saved or persisted map come back to us.</summary>
        private void AdoptLoadedEnemyStandards(Map map)
        {
            foreach (var e in map.GetSpawnedEntities<StaticEntity>())
            {
                // Standards are matched by dec name; one already tracked, compared by reference,
                // is skipped.
                if (e?.Dec?.DecName != EnemyStandardDec) continue;
                if (_enemyStandards.Any(s => s.Ent == e)) continue;
                // An adopted standard has no Force, so destroying or capturing it changes no
                // force's colours.
                _enemyStandards.Add(new EnemyStandard { Ent = e, Map = map, Name = "an enemy" });
                Info("[colours] tracking an enemy standard from the save at " + e.PositionWorld + ".");
            }
        }

        private void PlantEnemyStandards(Map map)
        {
            // A map with destination data counts as the enemy's camp; any other map is the colony,
            // where the edge rule applies.
            bool atCamp = map.Data?.Destination != null;   // his camp vs our colony
            foreach (var force in _officers.Forces)
            {
                // Only a named force whose colours are still None and whose officer lives
                // plants; Standing afterwards keeps each force to one standard.
                if (force.BossName == null || force.Colours != ColoursState.None || !force.OfficerAlive) continue;
                var officer = HostileHumans().FirstOrDefault(h => IdOf(h) == force.OfficerId);
                // The officer must be on this map and on his feet.
                if (officer == null || officer.Map != map || IsDeadOrDowned(officer)) continue;
                var t = officer.PositionWorld.ToMapSpace();
                if (!atCamp)
                {
                    var b = map.Data.Bounds;
                    // Measures the tile distance to the nearest map edge. With bounds 100 and
                    // t=(5,50) it is min(5,50,94,49)=5; if that is below RaidPlantMinFromEdge,
                    // planting waits for a later tick.
                    if (Math.Min(Math.Min(t.X, t.Z), Math.Min(b.X - 1 - t.X, b.Z - 1 - t.Z)) < RaidPlantMinFromEdge) continue;
                }
                var dec = Database<StaticEntityDec>.Get(EnemyStandardDec);
                // A missing dec stops planting for every force this tick, not just this one.
                if (dec == null) { Warn("[colours] dec " + EnemyStandardDec + " did not resolve."); return; }
                var ent = new StaticEntity(dec);
                ent.Spawn(map, new Vector3(t.X, officer.PositionWorld.Y, t.Z), Vector3.Zero, false);
                force.Colours = ColoursState.Standing;
                _enemyStandards.Add(new EnemyStandard { Force = force, Ent = ent, Map = map, Name = force.BossName });
                Info("[colours] " + force.BossName + " planted his standard at " + t.X + "," + t.Z
                    + (atCamp ? " (his camp)." : " (" + RaidPlantMinFromEdge + "+ tiles in from the edge)."));
                try { ColonistBar.Dispatch("ENEMY COLOURS", force.BossName + " has planted his standard",
                    "While it stands his men hold. Take it — stand at it with no enemy close — or bring it down."); } catch { }
            }
        }

        private void WatchEnemyStandards(Map map)
        {
            double now = GameClockSeconds();
            // Iterates over a copy because entries are removed inside the loop, both here and in
            // CaptureEnemyStandard.
            foreach (var s in _enemyStandards.ToList())
            {
                // A gone standard is dropped whatever map it was on. Only a force still marked
                // Standing becomes Lost and is announced; adopted standards are dropped silently.
                if (s.Ent == null || s.Ent.IsDestroyed || !s.Ent.IsSpawned)   // destroyed (or its map unloaded)
                {
                    _enemyStandards.Remove(s);
                    if (s.Force != null && s.Force.Colours == ColoursState.Standing)
                    {
                        s.Force.Colours = ColoursState.Lost;
                        Info("[colours] " + s.Name + "'s standard was DESTROYED — his men waver (morale −"
                            + HostileMorale.StandardLostShock.ToString("0.00") + ").");
                        try { ColonistBar.Dispatch("ENEMY COLOURS", s.Name + "'s standard is down", "His men waver."); } catch { }
                    }
                    continue;
                }
                // Capture is only checked on the active map.
                if (s.Map != map) continue;
                var at = s.Ent.PositionWorld;
                // Finds the nearest living colonist within CaptureReach. The sort uses 3D squared
                // distance while the reach test is planar.
                var near = PlayerHumans().Where(h => h != null && !IsDeadOrDowned(h))
                    .OrderBy(h => h.PositionWorld.DistanceSquaredTo(at)).FirstOrDefault(h => Planar(h.PositionWorld, at) <= CaptureReach);
                // Any living hostile within CaptureClearRadius blocks the capture.
                bool safe = !HostileHumans().Any(h => h != null && !IsDeadOrDowned(h) && Planar(h.PositionWorld, at) <= CaptureClearRadius);
                // Any break in the hold, or a NaN clock, resets the timer and the holder.
                if (near == null || !safe || double.IsNaN(now)) { s.HoldSince = double.NaN; s.HolderId = null; continue; }
                var holder = IdOf(near);
                // The first tick of a hold, or a change of holder, restarts the clock. If the hold
                // started at 100 s, capture fires on the first tick where now − 100 ≥
                // CaptureSeconds.
                if (double.IsNaN(s.HoldSince) || s.HolderId != holder) { s.HoldSince = now; s.HolderId = holder; continue; }
                if (now - s.HoldSince >= CaptureSeconds)
                    CaptureEnemyStandard(s, near);
            }
        }

        private static double Planar(Vector3 a, Vector3 b) { double dx = a.X - b.X, dz = a.Z - b.Z; return Math.Sqrt(dx * dx + dz * dz); }

        private void CaptureEnemyStandard(EnemyStandard s, Human holder)
        {
            // Untracking before the deferred destroy stops WatchEnemyStandards from later treating
            // the standard as destroyed and announcing a loss.
            _enemyStandards.Remove(s);
            try { EntitySpawner.DestroyDeferred(s.Ent); } catch { }
            if (s.Force != null) s.Force.Colours = ColoursState.Lost;
            // `contested` is true when the force still has men alive; it only adds the morale line
            // to the messages.
            bool contested = s.Force != null && s.Force.AliveCount > 0;
            string id = IdOf(holder), nick = NameOf(holder);
            // Queues one trophy, which DeliverTrophies spawns once the colony is home.
            Standards.PendingTrophies++;

            var awards = new List<Award>();
            // AfterColoursTaken may give no award, in which case nothing is announced.
            var a = DecorationRules.AfterColoursTaken(_decor.Person(id), id, nick);
            if (a.HasValue) awards.Add(a.Value);
            var squad = _squads.SquadOf(id);
            RecordHistory(squad, HistoryKind.ColoursTaken, nick + " took " + s.Name + "'s standard");
            Info("[colours] CAPTURED: " + nick + " took " + s.Name + "'s standard"
                + (contested ? " — his men waver (morale −" + HostileMorale.StandardLostShock.ToString("0.00") + ")" : "")
                + "; Colours Taken ribbon; a trophy standard goes home.");
            try { ColonistBar.Dispatch("COLOURS TAKEN", nick + " took " + s.Name + "'s standard",
                (contested ? "His men waver.\n" : "") + "It goes home as a squad standard for you to claim."); } catch { }
            if (awards.Count > 0)
                AnnounceDecorations(squad?.Name ?? "Unassigned", awards, squad);
        }

        /// <summary>Captured standards travel home as meshes to be claimed — the colours are a squad's.</summary>
        private void DeliverTrophies()
        {
            // Like caches, trophies wait for the home map, a living colonist there, and a dec that
            // resolves.
            if (Standards.PendingTrophies <= 0 || !StructureAdapter.OnHomeMap) return;
            var someone = PlayerHumans().FirstOrDefault(h => h != null && !IsDeadOrDowned(h) && h.Map == World.Active.HomeMap);
            var dec = Database<StaticEntityDec>.Get("RankAndFile_SquadStandard");
            if (someone == null || dec == null) return;
            int n = Standards.PendingTrophies;
            var t = someone.PositionWorld.ToMapSpace();
            // Trophies stand in a row along X, starting 3 tiles from the colonist at z+3: i=0 at
            // x+3, i=2 at x+5. They use map-space X/Z and the colonist's world Y.
            for (int i = 0; i < n; i++)
                try { new StaticEntity(dec).Spawn(World.Active.HomeMap,
                        new Vector3(t.X + 3 + i, someone.PositionWorld.Y, t.Z + 3), Vector3.Zero, false); }
                catch (Exception ex) { Log.Warn("[colours] trophy spawn failed: " + ex.Message); }
            // Cleared even when some spawns failed, so those trophies are not retried.
            Standards.PendingTrophies = 0;
            // Cached structure state is invalidated after the new standards appear.
            StructureAdapter.Invalidate();
            Info("[colours] " + n + " trophy standard(s) set up near " + NameOf(someone) + " — unclaimed.");
            try { ColonistBar.Dispatch("TROPHY", "Captured colours brought home",
                n + " captured standard(s) stand near " + NameOf(someone) + ". Claim one from the squad panel."); } catch { }
        }
    }
}
