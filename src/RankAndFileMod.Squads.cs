using System;
using System.Collections.Generic;
using System.Linq;
using Dec;
using Godot;
using AshForge.ModLoader;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;

namespace RankAndFile
{
    public sealed partial class RankAndFileMod : IAshForgeModContext
    {
        // ----------------------------------------------------------------- selection

        private static List<Human> SelectedPlayerHumans()
        {
            try
            {
                // Any failure while reading the selection gives an empty list, which the callers
                // treat as nothing selected.
                return Selection.Entities.OfType<Human>()
                    .Where(h => h.Faction == FactionDecOf.Player).ToList();
            }
            catch { return new List<Human>(); }
        }

        /// <summary>
        /// A squad's hard cap — a function of its captain's RANK, not a fixed 4. No
        /// captain (leaderless) falls back to the original 4; an unresolvable captain
        /// also falls back to 4 rather than granting an invented allowance.
        /// </summary>
        internal int CapOf(SquadRecord s)
        {
            // With no captain, or a captain who can't be resolved, the cap is a flat 4; otherwise
            // the captain's rank sets it.
            if (s == null || string.IsNullOrEmpty(s.CaptainId)) return SquadLimits.Leaderless;
            if (!_registry.TryGet(s.CaptainId, out var captain)) return SquadLimits.Leaderless;
            return SquadLimits.MaxFor(captain.Rank);
        }

        /// <summary>The short reason line shown when Add-selected skips members for a full squad.</summary>
        private string CapNote(SquadRecord s)
            => s.Name + " is full (" + s.MemberIds.Count + "/" + CapOf(s) + " — "
               + (string.IsNullOrEmpty(s.CaptainId) ? "no leader" : RankNameOfLeader(s)) + ")";

        private string RankNameOfLeader(SquadRecord s)
            => _registry.TryGet(s.CaptainId, out var c) ? c.Rank.ToString() : "no rank";

        private void NewSquadFromSelection()
        {
            var pawns = SelectedPlayerHumans();
            if (pawns.Count == 0) { Warn("select the colonists for the squad first."); return; }

            // Naming from Count + 1 can repeat a name once squads have been disbanded.
            var squad = _squads.Create("Squad " + (_squads.Count + 1));

            // The highest-ranked officer among the selection leads the squad; with no
            // officer selected it stays leaderless and says so.
            var officer = pawns.Where(h => _registry.IsOfficer(IdOf(h)))
                               .OrderByDescending(h => _registry.TryGet(IdOf(h), out var c)
                                                       ? SquadLimits.MaxFor(c.Rank) : 0)
                               .ToList();
            // The captain is set before members are added, so CapOf already reflects the captain's
            // rank when the first AddMember runs.
            if (officer.Count >= 1) _squads.SetCaptain(squad.Id, IdOf(officer[0]));

            int over = 0;
            foreach (var h in pawns)
            {
                var id = IdOf(h);
                if (string.IsNullOrEmpty(id)) continue;
                // Members past the cap are counted rather than added; the selection's own order
                // decides who gets in.
                if (!_squads.AddMember(squad.Id, id, CapOf(squad))) over++;
            }
            if (over > 0) Warn(CapNote(squad) + ": " + over + " selected colonist"
                               + (over == 1 ? " stays" : "s stay") + " out.");
            RecordHistory(squad, HistoryKind.Formed, squad.MemberIds.Count + " colonist"
                          + (squad.MemberIds.Count == 1 ? "" : "s"));
            Info("created " + squad.Name + " with " + squad.MemberIds.Count + " member(s)"
                 + (squad.CaptainId != null ? ", captain " + NameOf(officer[0]) : " (no officer selected — leaderless)") + ".");
        }

        private void AddSelectedToSquad()
        {
            var pawns = SelectedPlayerHumans();
            if (pawns.Count == 0) { Warn("select colonists to add first."); return; }

            // Add to the squad of the first selected pawn that has one; otherwise the
            // first squad that exists; otherwise say create one first.
            var target = pawns.Select(h => _squads.SquadOf(IdOf(h))).FirstOrDefault(s => s != null)
                ?? _squads.All.FirstOrDefault();
            if (target == null) { Warn("no squad exists yet — use 'New squad from selection'."); return; }

            int added = 0, over = 0;
            foreach (var h in pawns)
            {
                var id = IdOf(h);
                if (string.IsNullOrEmpty(id)) continue;
                // Empty ids are skipped and counted in neither total.
                if (_squads.AddMember(target.Id, id, CapOf(target))) added++; else over++;
            }
            Info("added " + added + " to " + target.Name + " (" + target.MemberIds.Count + "/" + CapOf(target) + ").");
            if (over > 0) Warn(CapNote(target) + ": " + over + " not added.");
        }

        private SquadRecord SelectedSquad()
        {
            var h = SelectedPlayerHuman();
            return h == null ? null : _squads.SquadOf(IdOf(h));
        }

        // ---------------------------------------------------------- the roster surface --

        /// The member-roster panel for the squad that owns the selected colonist.
        private void OpenSquadRoster()
        {
            var anchor = SelectedPlayerHuman();
            if (anchor == null) { Warn("select a colonist first."); return; }
            string anchorId = IdOf(anchor);
            // The anchor's id is captured rather than the squad, so every rebuild resolves the
            // squad afresh and shows "not in a squad" once the colonist leaves it.
            SquadRosterPanel.Open(() => BuildRosterData(anchorId), RosterAction);
        }

        SquadRosterData BuildRosterData(string anchorPawnId)
        {
            var squad = _squads.SquadOf(anchorPawnId);
            if (squad == null) return SquadRosterData.None("That colonist is not in a squad.");
            var data = SquadRosterData.Build(squad, _registry,
                id => { var p = PawnById(id); return p == null ? null : NameOf(p); },
                id => { var p = PawnById(id); return p == null ? 0 : TacticalRuntime.DisciplineOf(p, squad); },
                id => _drill != null && _drill.IsDrilled(id),
                id => { var rank = Rank.None; int level = 0;
                        if (_registry.TryGet(id, out var c)) { rank = c.Rank; level = c.Level; }
                        // Pawns with no officer record are given Rank.None and level 0 for the
                        // suppression lookup.
                        return _suppression.LevelOf(id, rank, level); },
                _drill != null ? _drill.Focus : DrillFocus.Combined,
                _drill != null && _drill.Running, _drill != null && _drill.ChainOfCommand,
                // The enlisted grade, from combat actions only.
                id => EnlistedGrades.For(CombatActionsOf(id)));
            // The squad's custom doctrine name, when one is live.
            var eff = DoctrineAdapter.EffectiveOf(squad);
            if (eff.IsCustom) data.CustomDoctrineName = eff.Name;
            return data;
        }

        bool RosterAction(string actionId) => RosterAction(actionId, null);

        // With an anchor id (a detail opened from the squad panel) the squad is that pawn's, as
        // the roster shows it; without one it is the selected colonist's.
        bool RosterAction(string actionId, string? anchorId)
        {
            var anchor = SelectedPlayerHuman();
            var squad = anchorId != null ? _squads.SquadOf(anchorId) : anchor != null ? _squads.SquadOf(IdOf(anchor)) : null;

            // Member selection is handled before the squad check, so clicking a name still works
            // after the anchor colonist has been deselected or left the squad.
            if (actionId != null && actionId.StartsWith("member.select:", StringComparison.Ordinal))
            {   SelectPawnById(actionId.Substring("member.select:".Length), false); return true; }

            // A null action id falls through to here and then to the unknown-action branch.
            if (squad == null) { Warn("that squad is gone."); return false; }
            switch (actionId)
            {
                case "stance.cycle":
                    _squads.SetStance(squad.Id, StanceCatalog.Next(squad.Stance));
                    Info(squad.Name + " stance → " + StanceCatalog.Get(squad.Stance).Name + ".");
                    return true;
                case "formation.cycle":
                    _squads.SetFormation(squad.Id, NextFormation(squad.Formation));
                    Info(squad.Name + " formation → " + squad.Formation + ".");
                    return true;
                case "formation.hold":
                    // Opt-in formation release: the squad stops trying to hold
                    // its shape. Toggles; says so plainly either way.
                    _squads.SetFormationOff(squad.Id, !squad.FormationOff);
                    Info(squad.Name + (squad.FormationOff
                        ? " breaks formation — move them by hand."
                        : " forms up on " + squad.Formation + "."));
                    return true;
                case "doctrine.cycle":
                    DoctrineResolver.Apply(_squads, squad.Id, DoctrineResolver.Step(
                        DoctrineAdapter.EffectiveOf(squad).Key, +1, DoctrineAdapter.Book));
                    Info(squad.Name + " doctrine → " + DoctrineAdapter.EffectiveOf(squad).Name + ".");
                    ApplyDoctrine(squad);
                    return true;
                case "doctrine.reissue":
                    ApplyDoctrine(squad);
                    return true;
                case "drill.focus":
                    if (_drill == null) return false;
                    _drill.Focus = DrillCatalog.Next(_drill.Focus);
                    Info("next drill: " + DrillCatalog.Get(_drill.Focus).Name + ".");
                    return true;
                case "drill.begin":
                {
                    if (_drill == null) return false;
                    if (_drill.TryBegin(squad.MemberIds, out var why) != DrillStatus.Ok)
                    { Warn("drill refused — " + why); return false; }
                    Info(why);
                    return true;
                }
                case "drill.end":
                    if (_drill == null || !_drill.Running) return false;
                    _drill.End("called off");
                    return true;
                case "hotkey.bind":
                    return BindSquadToNextFreeHotkey(squad);
                case "aide.appoint":
                    // The successor-designate: the named member inherits the command
                    // if the officer falls.
                    return AppointAide(squad, anchor);
                case "squad.disband":
                    DisbandSquad(squad.Id);
                    Info(squad.Name + " disbanded.");
                    SquadRosterPanel.Close();
                    // This returns false after closing the panel, which sets it apart from the
                    // successful actions that return true.
                    return false;
                default:
                    Log.Warn("[roster] unknown action id '" + actionId + "'.");
                    return false;
            }
        }

        /// <summary>
        /// This cycles through four formation shapes and wraps 3 back to 0. It assumes
        /// FormationShape has exactly four values numbered from 0.
        /// </summary>
        private static FormationShape NextFormation(FormationShape f)
            => (FormationShape)(((int)f + 1) % 4);

        private void CycleDoctrineSelected()
        {
            var squad = SelectedSquad();
            if (squad == null) { Warn("select a squadded colonist first."); return; }
            DoctrineResolver.Apply(_squads, squad.Id, DoctrineResolver.Step(
                DoctrineAdapter.EffectiveOf(squad).Key, +1, DoctrineAdapter.Book));
            var eff = DoctrineAdapter.EffectiveOf(squad);
            Info(squad.Name + " doctrine → " + eff.Name + " (" + eff.Blurb + ")");
            ApplyDoctrine(squad);
        }

        private void ApplyDoctrineSelected()
        {
            var squad = SelectedSquad();
            if (squad == null) { Warn("select a squadded colonist first."); return; }
            ApplyDoctrine(squad);
        }

        /// <summary>
        /// Apply the squad's standing doctrine now — its stock and its apparel. The members
        /// fetch and equip on their own; the result of each is reported.
        /// </summary>
        private void ApplyDoctrine(SquadRecord s)
        {
            var stock = DoctrineAdapter.ApplyToSquad(s, PawnById, out var why);
            Info("[doctrine] " + s.Name + " — " + why);

            var wear = DoctrineAdapter.ApplyApparelToSquad(s, PawnById, out var outfitWhy);
            Info("[doctrine] " + s.Name + " — " + outfitWhy);

            // The closing note only appears when at least one stock or apparel item was assigned.
            if (stock > 0 || wear > 0)
                Info("[doctrine] the squad will fetch and equip on its own; nothing was teleported into a hand.");
        }

        private void CycleStanceSelected()
        {
            var s = SelectedSquad();
            if (s == null) { Warn("selected pawn isn't in a squad."); return; }
            _squads.SetStance(s.Id, StanceCatalog.Next(s.Stance));
            Info(s.Name + " stance → " + StanceCatalog.Get(s.Stance).Name + " (" + StanceCatalog.Get(s.Stance).Blurb + ")");
        }

        private void CycleFormationSelected()
        {
            var s = SelectedSquad();
            if (s == null) { Warn("selected pawn isn't in a squad."); return; }
            // This sets the field directly rather than going through SetFormation as the roster
            // action does.
            s.Formation = (FormationShape)(((int)s.Formation + 1) % 4);
            Info(s.Name + " formation → " + s.Formation + ".");
        }

        private void BindSelectedSquadHotkey()
        {
            var s = SelectedSquad();
            if (s == null) { Warn("selected pawn isn't in a squad."); return; }
            BindSquadToNextFreeHotkey(s);
        }

        private bool BindSquadToNextFreeHotkey(SquadRecord s)
        {
            if (s == null) return false;
            // The lowest unbound group from 1 to 10 is used. Group 10 shows as Ctrl+0, and 0 means
            // none is free.
            int free = 0;
            for (int hotkey = 1; hotkey <= 10; hotkey++)
                if (_squads.ByHotkey(hotkey) == null) { free = hotkey; break; }
            if (free == 0) { Warn("all control groups 1–10 are bound."); return false; }
            _squads.BindHotkey(s.Id, free);
            Info(s.Name + " bound to control group " + free + " (Ctrl+" + (free == 10 ? 0 : free) + " selects it).");
            return true;
        }

        private void DisbandSelectedSquad()
        {
            var s = SelectedSquad();
            if (s == null) { Warn("selected pawn isn't in a squad."); return; }
            var gone = DisbandSquad(s.Id);
            Info(gone != null ? "disbanded " + gone.Name + " — members freed." : "nothing disbanded.");
        }

        private void ListSquads()
        {
            if (_squads.Count == 0) { Info("no squads yet."); return; }
            foreach (var s in _squads.All)
                Info("  " + s.Name + " [" + StanceCatalog.Get(s.Stance).Name + "/" + s.Formation
                     + "/" + DoctrineAdapter.EffectiveOf(s).Name + "]"
                     + (s.Hotkey > 0 ? " (#" + s.Hotkey + ")" : "")
                     + " — " + s.MemberIds.Count + " member(s)"
                     + (s.CaptainId != null ? ", captain id=" + s.CaptainId : ", leaderless"));
        }

        private void SuppressSelected()
        {
            var pawns = SelectedPlayerHumans();
            if (pawns.Count == 0) { Warn("select colonists to suppress first."); return; }
            foreach (var h in pawns)
                _suppression.AddNearMiss(IdOf(h), 2.0);
            Info("added near-miss suppression to " + pawns.Count + " pawn(s) [dev].");
        }

        // --------------------------------------------- the enemy's officers

        /// <summary>Every hostile colonist spawned on the live map — the raid's companies, by faction stance.</summary>
        private static List<Human> HostileHumans()
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return new List<Human>();
                // Every hostile Human spawned on the map is included, not only the group that just
                // arrived.
                return map.GetSpawnedEntities<Human>()
                    .Where(h => h != null && h.Faction != FactionDecOf.Player && IsHostileToPlayer(h.Faction))
                    .ToList();
            }
            catch { return new List<Human>(); }
        }

        /// <summary>
        /// Non-player humans spawned on the live map — not only the hostile ones.
        /// </summary>
        private static List<Human> NonPlayerHumans()
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return new List<Human>();
                return map.GetSpawnedEntities<Human>()
                          .Where(h => h != null && h.Faction != FactionDecOf.Player)
                          .ToList();
            }
            catch { return new List<Human>(); }
        }

        /// <summary>
        /// Hand the spawned hostiles an officer + retinue, its tier weighed off the number
        /// of hostiles on the map.
        /// </summary>
        private void FormHostileForce() => FormHostileForce(boss: false);

        private void FormHostileForce(bool boss)
        {
            var raiders = HostileHumans();
            // A boss force always takes the top tier. Otherwise the tier is derived from the head
            // count and clamped so it never goes past MaxTier.
            if (raiders.Count < 2)
            { Warn("need at least 2 hostiles on the map to form an officer force."); return; }
            // Wave-scaled retinue; a boss force always takes the top tier.
            var plan = RetinuePlanner.For(boss ? _officers.Rules.MaxTier
                                               : Math.Min(OfficerSpawn.TierFor(raiders.Count, _officers.Rules), _officers.Rules.MaxTier),
                                          _officers.Rules);
            if (FormForce(raiders, plan) == null) { Warn("could not form a force."); return; }
            Info("hostile officer force formed. Kill the officer to trigger the morale swing.");
        }

        /// <summary>
        /// Form one force from SPECIFIC hostiles under the given <paramref name="plan"/>: the
        /// first member is the officer, the next a second when the plan has one, then up to the
        /// plan's elite guards; the rest are rank-and-file. Returns the force, or null if there
        /// were fewer than two.
        /// </summary>
        private HostileForce FormForce(List<Human> raiders, RetinuePlan plan)
        {
            var ids = raiders.Select(IdOf).Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (ids.Count < 2) return null;
            var officer = ids[0];
            // The ids.Count > 1 check always holds after the guard above; the second is taken
            // whenever the plan asks for one.
            var second = plan.HasSecond && ids.Count > 1 ? ids[1] : null;
            int front = (second != null) ? 2 : 1;
            var elites = ids.Skip(front).Take(plan.EliteCount).ToList();
            var rank = ids.Skip(front + elites.Count).ToList();
            var force = _officers.Register(officer, second, elites, rank);
            // The plan's gear tier lands on the force; the armour lands on the officer,
            // the second and the guards.
            force.Tier = plan.GearTier;
            MaybeMakeBoss(force, raiders.FirstOrDefault(r => IdOf(r) == officer), null);
            try
            {
                var kit = BossKit.BestArmour();
                var byId = new Dictionary<string, Human>(StringComparer.Ordinal);
                // Raiders whose id is null are left out of the lookup. A repeated id keeps the
                // last raider seen.
                foreach (var r in raiders) { var rid = IdOf(r); if (rid != null) byId[rid] = r; }
                if (byId.TryGetValue(officer, out var offHost)) BossKit.Equip(offHost, "RankAndFile_EnemyOfficer", kit);
                if (second != null && byId.TryGetValue(second, out var secHost)) BossKit.Equip(secHost, "RankAndFile_EliteGuard", kit);
                foreach (var eliteId in elites)
                    if (byId.TryGetValue(eliteId, out var elHost)) BossKit.Equip(elHost, "RankAndFile_EliteGuard", kit);
                Info("[officer] kitted the retinue — officer + " + (second != null ? "2IC + " : "")
                     + elites.Count + " guard(s), " + kit.Count + " garment(s) each.");
            }
            catch (Exception e) { Log.Warn("[officer] retinue kit failed (non-fatal): " + e.Message); }
            return force;
        }

        /// <summary>
        /// Drop a structure beside the selected pawn — a debug-panel spawn.
        /// </summary>
        private void PlaceStructure(string decName)
            => PlaceStructure(decName, SelectedPlayerHuman(), 0f);

        /// <summary>
        /// Drop a structure at a pawn's position plus a metre offset along X, snapped to
        /// whole metres.
        /// </summary>
        private void PlaceStructure(string decName, Human at, float offsetX)
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) { Warn("no active map."); return; }
                if (at == null) { Warn("select a colonist to mark the spot."); return; }

                var dec = Dec.Database<StaticEntityDec>.Get(decName);
                if (dec == null) { Warn("dec '" + decName + "' did not resolve — is the Decs file being loaded?"); return; }

                var e = new StaticEntity(dec);
                var pos = at.PositionWorld + new Vector3(offsetX, 0f, 0f);
                // X and Z are rounded to whole metres while Y keeps the pawn's height. For
                // example, 3.6 becomes 4 and -2.5 becomes -2, since Godot's Round rounds halves
                // away from zero.
                pos = new Vector3(Mathf.Round(pos.X), pos.Y, Mathf.Round(pos.Z));
                e.Spawn(map, pos, Vector3.Zero, false);
                // The structure cache is invalidated after the spawn so that later queries can see
                // the new structure.
                StructureAdapter.Invalidate();
                Info("[structures] placed " + dec.Label + " at the selected pawn's position.");
            }
            catch (Exception e) { Warn("could not place " + decName + ": " + e.GetType().Name + ": " + e.Message); }
        }

        // ------------------------------------------------------------- succession

        /// <summary>
        /// Appoint the selected pawn the squad AIDE — the standing successor-designate.
        /// </summary>
        private bool AppointAide(SquadRecord squad, Human selected)
        {
            if (squad == null || selected == null) { Warn("select the member you want to appoint."); return false; }
            if (string.IsNullOrEmpty(squad.CaptainId))
            { Warn(squad.Name + " has no captain to appoint an aide to."); return false; }
            string sid = IdOf(selected);
            if (string.IsNullOrEmpty(sid)) { Warn("could not identify that pawn."); return false; }
            // The checks run in order: a captain must exist, the pawn must be identifiable and not
            // the captain, it must be a member of the squad, and the captain must have an officer
            // record.
            if (sid == squad.CaptainId) { Warn("a captain cannot be their own aide."); return false; }
            if (!squad.MemberIds.Contains(sid)) { Warn(NameOf(selected) + " is not in " + squad.Name + "."); return false; }
            CaptainRecord? c = _registry.TryGet(squad.CaptainId, out var rec) ? rec : null;
            if (c == null) { Warn("that squad's captain has no officer record."); return false; }
            // A new appointment replaces any earlier aide; there is only one successor-designate
            // at a time.
            c.AideId = sid;
            Info("[succession] " + NameOf(selected) + " is now aide to " + NameOf(PawnById(squad.CaptainId))
                 + " — they take " + squad.Name + " if the captain falls.");
            return true;
        }

        /// <summary>
        /// An officer's death: the aura's loss, the named succession line, the successor's
        /// rank, and the decoration bequest.
        /// </summary>
        private void HandleCaptainLoss(string captainId, Human fallen)
        {
            SquadRecord? squad = null;
            foreach (var cand in _squads.All)
                if (cand != null && cand.CaptainId == captainId) { squad = cand; break; }

            // Snapshot the captain's CURRENT designation before anything else runs.
            CaptainRecord? cap = _registry.TryGet(captainId, out var rec) ? rec : null;
            string? designated = cap != null ? cap.AideId : null;
            Human? heir = null;
            bool heirAlive = false, heirInSquad = false;
            if (!string.IsNullOrEmpty(designated))
            {
                heir = PawnById(designated!);
                heirAlive = heir != null && !IsDeadOrDowned(heir);
                heirInSquad = squad != null && squad.MemberIds.Contains(designated!);
            }
            string? successor = SuccessionPolicy.Successor(designated, heirAlive, heirInSquad);
            Rank fallenRank = cap != null ? cap.Rank : Rank.None;
            bool veteranUnit = squad != null && squad.IsVeteran;
            // A veteran unit mourns the captain as bonded, unless Ties is loaded and carries
            // the personal grief. `served` is snapshotted HERE, before the roster changes.
            HashSet<string> served = new HashSet<string>(StringComparer.Ordinal);
            if (squad != null) foreach (var sid in squad.MemberIds) served.Add(sid);
            bool tiesOwnsGrief = TiesLink.Present;
            if (tiesOwnsGrief && veteranUnit)
                Info("[grief] Ties is loaded: " + NameOf(fallen)
                     + "'s veterans get the plain loss; Ties carries the personal grief");
            // The aura is told of the loss even when no squad was found; only the command event,
            // history and rank transfer below need a squad.
            _aura?.OnCaptainLost(captainId, successor != null,
                mournerId => VeterancyPolicy.UseBondedGrief(
                    VeterancyPolicy.IsBonded(served.Contains(mournerId), veteranUnit), tiesOwnsGrief));

            // From here on a squad exists. A lost captain with no successor leaves the squad with
            // a null captain, and CapOf then falls back to 4.
            if (squad == null) return;                     // a lost leaderless officer owes no command event
            RecordHistory(squad, HistoryKind.CaptainLost, NameOf(fallen)
                          + (successor != null ? "; " + NameOf(heir) + " takes command" : "; no aide to succeed"));
            if (successor == null)
            {
                Info("[succession] " + SuccessionPolicy.NoSuccessorLine(NameOf(fallen), squad.Name));
                squad.CaptainId = null;                    // leaderless
                return;
            }
            squad.CaptainId = successor;
            Info("[succession] " + SuccessionPolicy.SuccessionLine(NameOf(fallen), NameOf(heir), squad.Name));

            // The heir takes the fallen captain's rank only if the promotion rules allow it;
            // otherwise they lead the squad without it.
            if (fallenRank != Rank.None)
            {
                var g = _registry.TryPromote(successor, fallenRank, ColonistCount(), CaptainResearchDone);
                if (g.Succeeded)
                    Info("[succession] " + NameOf(heir) + " is confirmed " + fallenRank + ".");
                else
                    Info("[succession] " + NameOf(heir) + " leads " + squad.Name
                         + " but is not confirmed in the rank — " + g.Reason + ".");
            }

            // The fallen captain's decorations pass to the successor at reduced grade.
            try
            {
                int back = _foreign.Bequeath(captainId, successor, NameOf(heir),
                                             ForeignServiceAdapter.NowTicks());
                if (back > 0)
                    Info("[fs] " + back + " decoration(s) pass to " + NameOf(heir) + " at reduced grade (§9.4).");
            }
            catch (Exception e) { Log.Warn("[fs] bequest failed (non-fatal): " + e.Message); }
        }

        // ------------------------------------------------------------- bus events

        /// <summary>
        /// A pawn dying, handled once per pawn: a player officer's loss runs the succession,
        /// a hostile's death reaches the enemy officers, and any other death is an ally's.
        /// </summary>
        private void OnPawnDied(BusEvent e)
        {
            var pawn = (e.Data as PawnDiedEvent)?.Pawn as Human;
            if (pawn == null) return;
            if (_deathHandled.TryGetValue(pawn, out _)) return;
            _deathHandled.Add(pawn, null);
            var id = IdOf(pawn);
            if (string.IsNullOrEmpty(id)) return;

            // The three branches are exclusive: a player pawn returns after its own handling, a
            // hostile one after the officer handling, and only a non-player, non-hostile death
            // counts as an allied officer loss.
            if (pawn.Faction == FactionDecOf.Player)
            {
                bool wasOfficer = _registry.IsOfficer(id);
                // The succession runs while the fallen officer is still on the roster, because
                // HandleCaptainLoss snapshots the squad's members before RemoveMember below drops
                // this pawn.
                if (wasOfficer) HandleCaptainLoss(id, pawn);
                var squad = _squads.SquadOf(id);
                if (_engagement.Active)
                {
                    _fightDied.Add(id);
                    Info("[decor] latch: " + NameOf(pawn) + " died in the fight.");
                }
                _squads.RemoveMember(id);
                // The squad is looked up before the member is removed; afterwards the pawn would
                // no longer map to it, and an emptied squad could not be reported wiped out.
                if (squad != null && squad.MemberIds.Count == 0) OnWipedOut(squad, NameOf(pawn));
                _engagement.OnFriendlyDied(wasOfficer);
                return;
            }
            if (IsHostileToPlayer(pawn.Faction))
            {
                _officers.OnHostileDied(id);
                OnBountyOfficerDied(id, pawn);
                return;
            }
            _engagement.OnAlliedOfficerDied();
        }

        /// <summary>
        /// A pawn downed: a player pawn's downed time is kept on the game clock, and latched
        /// when a fight is on; a downed enemy officer or second is reported capturable.
        /// </summary>
        private void OnPawnDowned(BusEvent e)
        {
            var pawn = (e.Data as PawnDownedEvent)?.Pawn as Human;
            // The downed time goes on the game clock whether or not a fight is active; only the
            // fight latch depends on the engagement.
            if (pawn != null && pawn.Faction == FactionDecOf.Player)
                _downedAt[IdOf(pawn)] = GameClockSeconds();
            if (pawn != null && pawn.Faction == FactionDecOf.Player && _engagement.Active)
            {
                _fightDowned.Add(IdOf(pawn));
                Info("[decor] latch: " + NameOf(pawn) + " downed in the fight.");
            }
            if (pawn == null || pawn.Faction == FactionDecOf.Player) return;
            // Only the officer or the second of a registered force is reported; downed guards and
            // rank-and-file are not.
            if (_officers.Forces.Any(f => f.OfficerId == IdOf(pawn) || f.SecondId == IdOf(pawn)))
                Log.Info("[officer] an enemy officer is down and capturable (Chains of Ashes, if loaded, can take him but never recruit him).");
        }

        /// <summary>Counts the hits each attacker lands on a human; a weapon credits its wielder.</summary>
        private void OnDamageDealt(BusEvent e)
        {
            var dealt = e.Data as DamageDealtEvent;
            var target = (dealt != null ? dealt.Target : null) as Human;
            if (target == null) return;
            if (string.IsNullOrEmpty(IdOf(target))) return;
            try
            {
                // The Source field is read by reflection. A missing field gives null, and then
                // nothing is credited.
                object source = dealt.GetType().GetField("Source")?.GetValue(dealt);
                var weapon = source as Weapon;
                // A weapon credits its wielder; any other source counts only if it is itself a
                // Human.
                var attacker = (weapon != null ? (object)weapon.Wielder : source as Entity) as Human;
                string attackerId = attacker != null ? IdOf(attacker) : null;
                if (attackerId != null)
                {
                    _hitsLandedBy.TryGetValue(attackerId, out int hits);
                    _hitsLandedBy[attackerId] = hits + 1;
                }
            }
            catch { }
        }

        /// <summary>A hostile group arriving may field an officer + retinue, per the raid plan.</summary>
        private void OnAgentGroupSpawned(BusEvent e)
        {
            var spawned = e.Data as AgentGroupSpawnedEvent;
            if (spawned == null) return;
            try
            {
                // Hostiles already serving in a force are left out of the new one.
                var raiders = HostileHumans().Where(h => !_officers.Forces.Any(f => f.Members.Any(m => m.Id == IdOf(h)))).ToList();
                // A group spawn only forms a force when the raid plan allows one and at least two
                // hostiles not yet in a force are on the map.
                if (raiders.Count < 2) return;
                var plan = _officers.PlanRaid(raiders.Count);
                if (!plan.HasValue) return;
                var force = FormForce(raiders, plan.Value);
                if (force != null)
                    Info("[officer] " + (spawned.FactionId ?? "a hostile group") + " arrived " + raiders.Count
                         + " strong and fields an officer + retinue (" + force.Total + ").");
            }
            catch (Exception ex) { Log.Warn("[officer] group-spawn handling failed (non-fatal): " + ex.Message); }
        }

        private void OnCombatState(BusEvent e)
        {
            var state = e.Data as CombatStateEvent;
            if (state == null) return;
            Info("[combat] " + (state.InCombat ? "contact — " + state.HostileCount + " hostile(s) on the map." : "the map is clear."));
        }

        /// <summary>
        /// A raid arriving opens the engagement, and a large enough raid fields an officer
        /// + retinue from the hostiles on the map.
        /// </summary>
        private void OnRaidSpawned(BusEvent e)
        {
            if (!RaidPayload.TryCount(e.Data, out int count))
            {
                Log.Warn("[raid] RaidSpawned arrived with no readable Count (" + (e.Data?.GetType().Name ?? "null") + ") — no engagement opened.");
                return;
            }
            // The engagement opens before any force is formed, so a raid too small for an officer,
            // or with fewer than two hostiles on the map, is still tracked for decorations.
            _engagement.Begin(PlayerCombatants(), count, AlliedUnitsOnMap(),
                              ForeignServiceAdapter.DefendedAlliedSite() != null, StructureAdapter.AnyStandardPlanted());
            var plan = _officers.PlanRaid(count);
            if (!plan.HasValue) return;
            var raiders = HostileHumans();
            if (raiders.Count < 2) return;
            var force = FormForce(raiders, plan.Value);
            if (force != null)
                Log.Info("[officer] a " + count + "-raider attack fields an officer + retinue (" + force.Total + " strong).");
        }
    }
}
