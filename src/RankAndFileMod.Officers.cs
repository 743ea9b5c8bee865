/*
 * Player and debug commands for a colony's military layer: spawning a raid and opening an
 * engagement, promoting officers, running the per-colonist CaptainSheet with staged perk picks and
 * respecs, assigning the Drill Master, starting and inspecting drills, plus console helpers that
 * find pawns by nickname. Most commands follow one path: resolve the selected or named pawn, turn
 * it into a string id with IdOf, ask _registry, _drill or _engagement to act, then report through
 * Info or Warn. The sheet keeps its per-open state in _perkPlans, _perkDetailFor, _perkDetailId
 * and _respecAsking, and every sheet callback rebuilds the sheet so it shows the changed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Graphics;
using Ascent.Gui;
using Ascent.Maps;
using Ascent.Worlds;
using AshForge.ModLoader;
using Dec;
using Godot;

namespace RankAndFile
{
    public sealed partial class RankAndFileMod : IAshForgeModContext
    {
        /// <summary>
        /// Builds a hostile group at a map edge, gives it an objective centred on the colony and
        /// opens an engagement for it. Any bearing other than n, s or w falls through to east, and
        /// a null group name falls back to RaidersLow. The whole body sits in a try so a failing
        /// engine call is logged rather than thrown into the caller.
        /// </summary>
        private void SpawnRaid(string bearing = "e", int distance = 0, string groupDec = "RaidersLow", bool hold = false, bool visit = false)
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) { Warn("no active map."); return; }

                AgentGroupDec? gdec = null;
                // The lookup is wrapped on its own so a throwing Get ends in the null check below,
                // giving one warning path for both a missing and a failing dec.
                try { gdec = Database<AgentGroupDec>.Get(groupDec ?? "RaidersLow"); }
                catch (Exception e) { Log.Warn("[fight] group dec lookup failed: " + e.Message); }
                if (gdec == null) { Warn((groupDec ?? "RaidersLow") + " group dec did not resolve."); return; }

                // Only standing colonists count, so the centroid below follows the part of the
                // colony that can still fight.
                var humans = PlayerHumans().Where(x => !IsDeadOrDowned(x)).ToList();
                if (humans.Count == 0) { Warn("no living colonist to spawn a raid toward."); return; }

                // Target = centroid of the colony; spawn a point on the map EDGE in the
                // requested direction (default east), so the raid visibly approaches.
                double cx = humans.Average(h => h.PositionWorld.X), cz = humans.Average(h => h.PositionWorld.Z);
                // The centroid uses the first colonist's height, so cmap.Y is that pawn's level
                // and not an average.
                var cmap = new Vector3((float)cx, humans[0].PositionWorld.Y, (float)cz).ToMapSpace();
                var bnd = map.Data.Bounds; // map extent in map-space (X = width, Z = depth)
                // Real deployment + operations: the compass bearing picks the
                // edge, `distance` (tiles, 0 = the edge) moves the landing point
                // INWARD toward the colony.
                int dx = 0, dz = 0;
                // Exactly one of dx and dz becomes nonzero, which picks which edge is used and
                // which axis the spread below runs along.
                switch ((bearing ?? "e").ToLowerInvariant()) {
                    case "n": dz = -1; break; case "s": dz = 1; break;
                    case "w": dx = -1; break; default: dx = 1; break;
                }
                // Edges keep a 5-tile margin. On a 200-wide map a bearing of e gives sx = 194 and
                // w gives 5, while the axis with no bearing starts at the colony coordinate.
                int sx = dx > 0 ? bnd.X - 1 - 5 : dx < 0 ? 5 : cmap.X;
                int sz = dz > 0 ? bnd.Z - 1 - 5 : dz < 0 ? 5 : cmap.Z;
                // With distance set, the point lies that many tiles from the colony along the
                // bearing, clamped into the margin: colony X 80, bearing e, distance 30 gives sx =
                // 110, and distance 200 clamps to 194.
                if (distance > 0) {
                    if (dx != 0) sx = Math.Max(5, Math.Min(bnd.X - 1 - 5, cmap.X + dx * distance));
                    if (dz != 0) sz = Math.Max(5, Math.Min(bnd.Z - 1 - 5, cmap.Z + dz * distance));
                }
                // Nudge each raid off the exact spot so successive raids don't stack.
                int off = (_raidsSpawned++ % 5 - 2) * 6;
                // The offset always lands on the axis perpendicular to the bearing, replacing the
                // colony coordinate set above, and it is clamped to the same 5-tile margin.
                if (dx != 0) sz = Math.Max(5, Math.Min(bnd.Z - 1 - 5, cmap.Z + off));
                else         sx = Math.Max(5, Math.Min(bnd.X - 1 - 5, cmap.X + off));
                var spawn = new Vector3I(sx, cmap.Y, sz);
                // The group object is created first, and agents are only added to it by
                // SpawnAgents further down.
                var grp = map.AgentGroupManager.SpawnGroup(gdec, map);
                if (grp == null) { Warn("the group spawned as null."); return; }

                // The raid's area is a 30x30 square centred on the colony.
                int maxX = cmap.X + 15, minX = cmap.X - 15, maxZ = cmap.Z + 15, minZ = cmap.Z - 15;
                // Hold replaces only the horizontal bounds with a 10 by 10 square around the
                // landing tile. The vertical span still follows the colony height.
                if (hold) { // GROUPED_ASSAULT: a tight knot around the
                            // landing point only.
                            minX = spawn.X - 5; minZ = spawn.Z - 5;
                            maxX = spawn.X + 5; maxZ = spawn.Z + 5; }
                var area = new Ascent.Engine.AabbI(
                    new Vector3I(minX, cmap.Y - 24, minZ),
                    new Vector3I(maxX - minX, 48, maxZ - minZ));

                // The two objectives share the same area. Visit adds a deadline and sets Walk,
                // while guard holds the area without a time limit.
                if (visit)
                {
                    // VISIT: an ARRIVAL, not a blockade — they come to the
                    // area, stay for one in-game hour, and leave.
                    var end = World.Active.Time.CurrentTime;
                    // The deadline is taken from the current world time at the moment of spawning,
                    // not from when the group reaches the area.
                    end.AddTime(0, 1.0, 0, 0);                     // +1 in-game hour
                    grp.Objective = new Ascent.AI.Objective_VisitBase(area, end) { Walk = true };
                }
                else
                {
                    // A raid is the COLONY'S to fight: the group guards the area
                    // around the colony.
                    grp.Objective = new Ascent.AI.Objective_GuardArea { Bounds = area };
                }

                // Spawns are SPACED two tiles apart along the edge so a squad
                // arrives as a squad, not one pile on one tile.
                var spots = new List<(Vector3I pos, Direction dir)>();
                // The offsets i*2-3 give -3, -1, 1 and 3 along the edge, so four tiles centred on
                // the landing point. The axis of the bearing itself stays unchanged.
                for (int i = 0; i < 4; i++)
                    spots.Add((new Vector3I(spawn.X + (dx == 0 ? i * 2 - 3 : 0), spawn.Y,
                                            spawn.Z + (dz == 0 ? i * 2 - 3 : 0)), default(Direction)));
                // Only non-null agents are counted. If SpawnAgents throws partway, the count keeps
                // whatever was tallied before the exception.
                int spawned = 0;
                try
                {
                    // The string passed here is a fixed label used for every raid this command
                    // spawns.
                    foreach (var ag in grp.SpawnAgents(gdec, map, spots, "dev raid"))
                        if (ag != null) spawned++;
                }
                catch (Exception e) { Log.Warn("[fight] SpawnAgents threw: " + e.GetType().Name + ": " + e.Message); }

                // Hostiles are counted across the whole map, so raiders that were already present
                // are included in the engagement's opening numbers.
                var hostiles = HostileHumans();
                var nonPlayer = NonPlayerHumans();
                // The distance printed is the planar Euclidean distance in tiles between landing
                // point and colony centroid, rounded to a whole number.
                Info("[fight] placed " + spawned + " agent(s) at the map edge, tile " + spawn + " (" + bearing + " of the colony at " + cmap + ", " + Math.Sqrt((spawn.X - cmap.X) * (spawn.X - cmap.X) + (spawn.Z - cmap.Z) * (spawn.Z - cmap.Z)).ToString("0") + " m out) — group faction '" + (grp.Faction != null ? grp.Faction!.DecName : "?") + "', hostile-to-player=" + IsHostileToPlayer(grp.Faction) + ".");
                Info("[fight] map now holds " + hostiles.Count + " hostile human(s) of " + nonPlayer.Count + " non-player human(s); AnyHostilePresent=" + AnyHostilePresent() + ".");
                Info("[fight] spawned " + gdec.DecName + " — " + hostiles.Count + " hostile human(s) on the map now.");

                // Completion is on US: open the engagement now and let the
                // upkeep poll resolve it.
                _engagement.Begin(PlayerCombatants(), hostiles.Count,
                                  AlliedUnitsOnMap(),
                                  ForeignServiceAdapter.DefendedAlliedSite() != null,
                                  StructureAdapter.AnyStandardPlanted());
                // Per-engagement tracking is reset here, after Begin, so no squad from an earlier
                // fight is credited. The engagement is opened even when no agent was counted.
                _sawHostiles = false; _engagedSquads.Clear(); // a fresh engagement — no squads credited yet
                Info("[fight] engagement opened. Draft a squad — the END is now up to the poll, not to us.");
            }
            catch (Exception e) { Log.Error("[fight] raid spawn failed", e); }
        }

        // ----------------------------------------------------------- promote / sheet
        /// <summary>
        /// Dev helper: open an engagement for the selected colonist's squad and
        /// end it at once, so the end-of-fight pipeline can be checked without a
        /// real fight.
        /// </summary>
        private void StageEngagement(bool won)
        {
            // IdOf is only called when a pawn is selected, so squad lookup never sees a null pawn.
            var pawn = SelectedPlayerHuman();
            var squad = pawn != null ? _squads.SquadOf(IdOf(pawn)) : null;
            if (squad == null) { Warn("select a squadded colonist first — the engagement needs a squad to credit."); return; }
            // Max(1, ...) keeps an empty squad counted as one combatant, and the hostile side is a
            // fixed 6 for the staged fight.
            _engagement.Begin(Math.Max(1, squad.MemberIds.Count), 6, AlliedUnitsOnMap(),
                              ForeignServiceAdapter.DefendedAlliedSite() != null,
                              StructureAdapter.AnyStandardPlanted());
            // The staged squad is the only one credited, and _sawHostiles is set directly because
            // no real hostiles are ever observed.
            _engagedSquads.Clear(); _engagedSquads.Add(squad.Id);
            _sawHostiles = true;
            Info("[fight] staged engagement for " + squad.Name + " (dev).");
            // The fight is ended immediately in the same call, so the end-of-fight handling runs
            // on the state set just above.
            EndEngagement(won);
        }


        /// <summary>
        /// True as soon as one non-null colonist is standing. An exception while listing is treated
        /// as alive, which is the opposite fallback to AnyHostilePresent.
        /// </summary>
        private static bool AnyPlayerHumanAlive()
        {
            try
            {
                foreach (var h in PlayerHumans()) { if (h != null && !IsDeadOrDowned(h)) return true; }
            }
            catch { return true; }
            // Reached both when there are no colonists at all and when every one is dead or
            // downed.
            return false;
        }

        /// <summary>
        /// A member id that no longer resolves to a pawn is skipped rather than counted as alive.
        /// </summary>
        private bool AnyMemberAlive(SquadRecord squad)
        {
            if (squad == null) return false;
            foreach (var id in squad.MemberIds)
            {
                var h = PawnById(id);
                if (h != null && !IsDeadOrDowned(h)) return true;
            }
            return false;
        }

        /// <summary>
        /// A throwing property read counts as standing. Callers above therefore keep a pawn whose
        /// state cannot be read.
        /// </summary>
        private static bool IsDeadOrDowned(Human h)
        {
            try { return h.IsDeadOrDowned; } catch { return false; }
        }

        /// <summary>
        /// Counts an agent only if it is standing, not in the player faction, and in a hostile
        /// relationship with the player. A missing map or any exception reports no hostiles.
        /// </summary>
        private static bool AnyHostilePresent()
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return false;
                return map.GetSpawnedEntities<Agent>().Any(a =>
                    !a.IsDeadOrDowned &&
                    a.Faction != FactionDecOf.Player &&
                    (World.Active.FactionManager.GetRelationship(a.Faction, FactionDecOf.Player) == FactionRelationship.Hostile));
            }
            catch { return false; }
        }

        /// <summary>
        /// Promotes the selected colonist through the registry, which applies the rank caps and the
        /// research requirement.
        /// </summary>
        private void PromoteSelected(Rank rank)
        {
            var pawn = SelectedPlayerHuman();
            if (pawn == null) { Warn("select one of your colonists first."); return; }
            var id = IdOf(pawn);
            // Registry records are keyed by this id, so an empty one cannot be promoted.
            if (string.IsNullOrEmpty(id)) { Warn("could not read a stable id for that pawn."); return; }
            // Research-driven rules are reapplied first so the cap check in TryPromote sees the
            // current research state.
            ApplyResearchTunables();
            var result = _registry.TryPromote(id, rank, ColonistCount(), CaptainResearchDone);
            if (!result.Succeeded) { Warn("promotion refused — " + result.Reason); return; }
            // The signature perk is granted only after the registry accepts the promotion.
            ApplySignaturePerk(pawn);
            // For captain-tier ranks the message adds the captains now held out of the cap, e.g.
            // 2/3.
            Info(NameOf(pawn) + " promoted to " + rank + "." + (RankInfo.IsCaptainTier(rank) ? " (" + _registry.CountCaptainTier() + "/" + _registry.Rules.MaxCaptains(ColonistCount(), CaptainResearchDone) + " captains)" : ""));
        }

        private void OpenSheetForSelected()
        {
            var pawn = SelectedPlayerHuman();
            if (pawn == null) { Warn("select a colonist first."); return; }
            ShowSheet(pawn);
        }

        /// <summary>
        /// A null id maps to the empty-string key. A missing plan is created and stored, so later
        /// calls for the same id return that same object until the sheet closes.
        /// </summary>
        private PerkPlan PlanFor(string id)
            => _perkPlans.TryGetValue(id ?? "", out var p) ? p : (_perkPlans[id ?? ""] = new PerkPlan());

        /// <summary>
        /// The CaptainSheet management screen for one colonist. The sheet is
        /// rebuilt after every action so the screen reflects the new state.
        /// </summary>
        private void ShowSheet(Human pawn)
        {
            // The tutorial call runs on every rebuild of the sheet, not only the first open.
            Tutorials.Show("RankAndFile_Ranks");
            // Each callback below captures this id and pawn, and after acting calls ShowSheet
            // again so the sheet is rebuilt with fresh data.
            var id = IdOf(pawn);
            // The tree picks and the detail card are per-open: a closed sheet
            // reopens fresh, not mid-tree or mid-comparison.
            CaptainSheet.OnClosed = () => { _perkPlans.Clear(); _perkDetailFor = _perkDetailId = _respecAsking = null; };
            // Escape backs out of the comparison card first.
            CaptainSheet.EscapePopup = () =>
            {
                // Returns false when no detail card is open, so Escape is left to its default
                // handling.
                if (_perkDetailFor == null) return false;
                _perkDetailFor = _perkDetailId = _respecAsking = null; ShowSheet(pawn); return true;
            };
            // The detail card id is passed only when it belongs to this colonist, so a card opened
            // for another pawn does not appear here.
            var data = CaptainSheetData.Build(_registry, id, NameOf(pawn), ColonistCount(),
                                              CaptainResearchDone, _command?.CooldownsFor(id), PlanFor(id),
                                              _perkDetailFor == id ? _perkDetailId : null,
                                              new RespecContext { Now = GameClockSeconds(), InFight = _engagement.Active, AskingId = _respecAsking });
            CaptainSheet.Open(data,
                onPromote: rank =>
                {
                    // Takes the same promotion path as PromoteSelected but without reapplying
                    // research tunables first.
                    var r = _registry.TryPromote(id, rank, ColonistCount(), CaptainResearchDone);
                    if (r.Succeeded) { ApplySignaturePerk(pawn); Info(NameOf(pawn) + " → " + rank + "."); }
                    else Warn("promotion refused — " + r.Reason);
                    ShowSheet(pawn);
                },
                onTakePerk: perkId =>
                {
                    // The trait is applied only when the registry both accepts the pick and
                    // returns the node. Otherwise the refusal reason is shown.
                    var r = _registry.TryTakePerk(id, perkId, out var node);
                    if (r.Succeeded && node != null) { ApplyTrait(pawn, node.TraitDecName); Info(NameOf(pawn) + " took " + node.Name + "."); }
                    else Warn("perk refused — " + r.Reason);
                    ShowSheet(pawn);
                },
                onCast: tacticId =>
                {
                    // A true result from BeforeCast ends the cast here. The sheet is rebuilt and
                    // no Command is spent.
                    if (BeforeCast(pawn, tacticId)) { ShowSheet(pawn); return; }
                    // Without a command driver the result is a NotOfficer failure, so the warning
                    // branch below reports it.
                    var r = _command?.TryCast(id, tacticId) ?? TacticResult.Fail(TacticStatus.NotOfficer, "no driver");
                    // The catalogue entry is used only for its display name. An unknown id is
                    // shown as the raw tactic id.
                    var def = TacticCatalog.Get(tacticId);
                    // Command spent and XP gained are both rounded to whole numbers in the
                    // message.
                    if (r.Succeeded) Info(NameOf(pawn) + " ordered " + (def != null ? def.Name : tacticId) + " (−" + r.CommandSpent.ToString("0") + " Command, +" + r.XpGained.ToString("0") + " XP).");
                    else Warn("tactic refused — " + r.Reason);
                    ShowSheet(pawn);
                },
                onAction: actionId =>
                {
                    // Every perk.* action is sent to PerkAction, and that handler never rebuilds
                    // the sheet itself, so the rebuild happens here.
                    if (actionId != null && actionId.StartsWith("perk.", StringComparison.Ordinal)) { PerkAction(pawn, id, actionId); ShowSheet(pawn); return; }
                    // The two Drill Master actions refresh the command deck as well as the sheet.
                    if (actionId == "role.drillmaster" || actionId == "role.drillmaster.clear")
                    {
                        // Standing down is announced only if the registry reports that it actually
                        // cleared the role.
                        if (actionId == "role.drillmaster.clear") { if (_registry.ClearDrillMaster(id)) Info(NameOf(pawn) + " stands down as Drill Master."); }
                        else
                        {
                            // The previous holder is read before the assignment so the message can
                            // say where the duty moved from.
                            var prior = _registry.DrillMaster()?.AgentId;
                            if (!_registry.TryAssignDrillMaster(id, out var why)) Warn("cannot assign Drill Master — " + why);
                            else Info(NameOf(pawn) + " is now Drill Master" + (prior != null && prior != id ? " (the duty moves from " + (PawnById(prior) != null ? NickOf(PawnById(prior)!) : "the last one") + ")" : "")
                                       + (_registry.HasDedicatedDrillMaster() ? " — a dedicated NCO: drills ×1.25 and the Chain of Command bonus." : " — an officer with a command too: no dedicated-NCO bonus."));
                        }
                        // A refresh failure is swallowed so it cannot block the rebuild of the
                        // sheet.
                        try { CommandDeck.Refresh(); } catch { }
                        ShowSheet(pawn);
                        return;
                    }
                    // Any remaining action is tried as a loadout key assignment. The rebuild still
                    // happens when parsing, lookup or assignment fails, but with no message.
                    if (TacticLoadout.TryParseAction(actionId, out var tacId, out var slot)
                        && _registry.TryGet(id, out var rec) && TacticLoadout.Assign(rec, tacId, slot))
                    {
                        // The slot index from the parsed action picks the key label to show.
                        Info(NameOf(pawn) + ": " + (TacticCatalog.Get(tacId)?.Name ?? tacId) + " → deck key " + TacticLoadout.SlotKeys[slot] + ".");
                        try { CommandDeck.Refresh(); } catch (Exception e) { Log.Warn("[deck] refresh after a key swap failed: " + e.Message); }
                    }
                    ShowSheet(pawn);
                });
        }

        /// <summary>Staging verbs: stage/unstage/accept/reset a perk pick, and
        /// open/close the detail card.
        /// `perk.open:ID` opens the card; `perk.close` closes it. Validation
        /// happens HERE, at staging time, so an infeasible pick never becomes a
        /// live checkbox.</summary>
        private void PerkAction(Human pawn, string id, string actionId)
        {
            // Arg drops the matched prefix: for perk.stage:X it returns X.
            string Arg(string prefix) => actionId.Substring(prefix.Length);
            var plan = PlanFor(id);
            // The record is looked up once and passed to Stage as the TryGet call leaves it.
            _registry.TryGet(id, out var rec);
            // Any action other than a respec request clears a pending confirmation. perk.respecok:
            // and perk.respecno also clear it, because neither contains the colon straight after
            // respec.
            if (!actionId.StartsWith("perk.respec:", StringComparison.Ordinal))
                _respecAsking = null;
            // Opening a card only records which pawn and perk it is for. The sheet build reads
            // these fields.
            if (actionId.StartsWith("perk.open:", StringComparison.Ordinal))
            {
                _perkDetailFor = id; _perkDetailId = Arg("perk.open:"); return;
            }
            if (actionId == "perk.close") { _perkDetailFor = _perkDetailId = null; return; }
            // This is the first of two clicks. The respec is committed only by perk.respecok:.
            if (actionId.StartsWith("perk.respec:", StringComparison.Ordinal))
            {
                // First click asks; the panel shows the confirm row.
                _respecAsking = Arg("perk.respec:");
                return;
            }
            // No work is needed here, because the pending confirmation was already cleared above.
            if (actionId == "perk.respecno") return;
            if (actionId.StartsWith("perk.respecok:", StringComparison.Ordinal))
            {
                // The detail card is closed after the respec attempt whether or not the registry
                // accepted it.
                RespecPerk(pawn, id, Arg("perk.respecok:"));
                _perkDetailFor = _perkDetailId = null; return;
            }
            if (actionId.StartsWith("perk.stage:", StringComparison.Ordinal))
            {
                // Stage checks the pick against the record now, so a refused pick is reported and
                // never enters the plan.
                var r = plan.Stage(rec, Arg("perk.stage:"));
                if (!r.Succeeded) Warn("can't select that perk — " + r.Reason);
                _perkDetailFor = _perkDetailId = null; return;
            }
            if (actionId.StartsWith("perk.unstage:", StringComparison.Ordinal))
            {
                plan.Unstage(Arg("perk.unstage:")); _perkDetailFor = _perkDetailId = null; return;
            }
            // Reset empties the staged picks but leaves any open detail card as it is.
            if (actionId == "perk.reset") { plan.Reset(); return; }
            // Commit returns only the nodes the registry accepted. Each gets its trait and a
            // message, and refused picks come back as text in warnings.
            if (actionId == "perk.accept")
            {
                var warnings = new List<string>();
                foreach (var node in plan.Commit(_registry, id, warnings))
                {
                    ApplyTrait(pawn, node.TraitDecName);
                    Info(NameOf(pawn) + " took " + node.Name + ".");
                }
                foreach (var w in warnings) Warn("perk not taken — " + w);
            }
        }

        /// <summary>
        /// Commit a respec: remove the trait line, give the perk back.
        /// </summary>
        private void RespecPerk(Human pawn, string id, string perkId)
        {
            // The registry checks cooldown and fight state using the game clock and whether an
            // engagement is active. It returns the perks removed and the XP owed.
            var quote = _registry.TryRespec(id, perkId, GameClockSeconds(), _engagement.Active);
            if (!quote.Succeeded) { Warn("respec refused — " + quote.Reason); return; }
            // Every returned perk loses its trait line, so a respec that takes out several linked
            // perks removes all of their traits.
            foreach (var gone in quote.Removed)
                RemoveTrait(pawn, PerkCatalog.Get(gone)?.TraitDecName);
            // Staged picks are dropped because they were validated against the record before the
            // respec.
            PlanFor(id).Reset();
            Info("[respec] " + NameOf(pawn) + " gave up " + string.Join(", ", quote.Removed.Select(o => PerkCatalog.Get(o)?.Name ?? o))
                 + " — " + quote.Removed.Count + " point(s) back, owes " + quote.XpDebt.ToString("0")
                 + " Captaincy XP, retraining " + PerkRespec.RetrainingDays + " days, next respec in " + PerkRespec.CooldownDays + " days.");
        }

        private void AssignDrillMasterSelected()
        {
            var pawn = SelectedPlayerHuman();
            if (pawn == null) { Warn("select one of your officers first."); return; }
            var id = IdOf(pawn);
            if (!_registry.TryAssignDrillMaster(id, out var why)) { Warn("cannot assign Drill Master — " + why); return; }
            // The suffix depends on whether the registry counts the new holder as a dedicated NCO
            // or as someone who also holds a captain rank.
            Info(NameOf(pawn) + " is now Drill Master." + (_registry.HasDedicatedDrillMaster()
                ? " Dedicated NCO — Chain of Command bonus ACTIVE."
                : " ⚠ Also a Captain — redundancy bonus FORFEIT (see §3.8)."));
        }

        // ------------------------------------------------------------ drill

        private void BeginDrillSelected()
        {
            if (_drill == null) { Warn("no drill driver."); return; }
            // A SQUAD goes on the drill square together.
            var selected = SelectedPlayerHumans();
            var ids = new List<string>();
            // Pawns without an id are dropped silently. The driver decides what an empty list
            // means.
            foreach (var h in selected) { var id = IdOf(h); if (!string.IsNullOrEmpty(id)) ids.Add(id); }
            // Only DrillStatus.Ok counts as success, and msg holds either the refusal reason or
            // the start message.
            var st = _drill.TryBegin(ids, out var msg);
            if (st != DrillStatus.Ok)
            {
                Warn("drill refused — " + msg);
                return;
            }
            Info(msg);
        }

        // ------------------------------------------------------ dev

        private Human? DevPawn(string nick)
        {
            // Matches nicknames ignoring case, trying colonists before hostiles, so a shared nick
            // resolves to the colonist.
            return string.IsNullOrEmpty(nick) ? null
                : (PlayerHumans().FirstOrDefault(x => x != null && string.Equals(NickOf(x), nick, StringComparison.OrdinalIgnoreCase))
                   ?? HostileHumans().FirstOrDefault(x => x != null && string.Equals(NickOf(x), nick, StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// Takes the same path as AssignDrillMasterSelected but for a pawn named on the console.
        /// </summary>
        private void DevDrillMaster(string nick) { var p = DevPawn(nick); if (p == null || _registry == null) { Warn("[dev] drillmaster: no pawn '" + nick + "'"); return; } Info(_registry.TryAssignDrillMaster(IdOf(p), out var why) ? "[dev] Drill Master: " + nick : "[dev] drillmaster refused — " + why); }
        private void DevPromote(string nick, string rankName)
        {
            var p = DevPawn(nick);
            // The rank name is parsed ignoring case, so captain and Captain both match.
            if (p == null || !Enum.TryParse<Rank>(rankName, true, out var r)) { Warn("[dev] promote: need <pawn> <rank>"); return; }
            // Research tunables are reapplied first so the promotion uses the current caps.
            ApplyResearchTunables(); var res = _registry.TryPromote(IdOf(p), r, ColonistCount(), CaptainResearchDone);
            Info("[dev] promote " + nick + " → " + r + ": " + (res.Succeeded ? "ok" : res.Reason));
        }
        private void DevDrill(int focus, string nicks)
        {
            if (_drill == null) { Warn("no drill driver."); return; }
            // The focus is changed only while no drill is running, which matches the lock in
            // CycleDrillFocus.
            if (!_drill.Running) _drill.Focus = DrillCatalog.Parse(focus);
            // Names that match no pawn are dropped, so a,b,typo starts a drill for the two matches
            // only.
            var ids = nicks.Split(',').Select(DevPawn).Where(h => h != null).Select(IdOf).ToList();
            var st = _drill.TryBegin(ids, out var msg);
            Info("[dev] drill " + st + ": " + msg);
        }
        private void DevDrillStat()
        {
            if (_drill == null) return;
            // One line for the driver's state, then one line per colonist.
            Info("[dev] " + _drill.Status());
            // toStandard is the square root of the smallest planar squared distance to any planted
            // standard, or a dash when there is none. A missing stat reads as 0.
            foreach (var p in PlayerHumans()) { var id = IdOf(p); var f = _drill.FocusOf(id); Info("[dev]   " + NickOf(p) + " drilled=" + (f.HasValue ? DrillCatalog.Get(f.Value).Name + " " + _drill.DrilledHoursLeft(id).ToString("0.00") + "h" : "no") + " traits=[" + string.Join(", ", TraitNames(p).Where(t => t.StartsWith("RankAndFile_Drilled"))) + "] acc=" + ((p.Stats?.GetValue(StatDecOf.ShootingAccuracy) ?? 0f)).ToString("0.000") + " sup=" + (_suppression?.ValueOf(id) ?? 0).ToString("0.0") + " toStandard=" + (StructureAdapter.Standards().Count == 0 ? "-" : Math.Sqrt(StructureAdapter.Standards().Min(s => s.PlanarDistanceSq(new Pos(p.PositionWorld.X, p.PositionWorld.Y, p.PositionWorld.Z)))).ToString("0.0"))); }
        }
        /// <summary>
        /// Dev: credit a pawn's drilled time directly.
        /// </summary>
        private void DevDrillMark(string nick, int focus, double hours)
        {
            // Credits drilled hours to a named pawn without running a drill.
            var p = DevPawn(nick);
            if (p == null || _drill == null) { Warn("[dev] drillmark: no pawn '" + nick + "'"); return; }
            // The integer focus is parsed the same way as in DevDrill.
            _drill.DevMark(IdOf(p), DrillCatalog.Parse(focus), hours);
            Info("[dev] drillmark " + nick + " " + DrillCatalog.Get(DrillCatalog.Parse(focus)).Name + " " + hours + "h");
        }
        /// <summary>
        /// Ends only a running drill. Otherwise it warns and does nothing.
        /// </summary>
        private void EndDrill()
        {
            if (_drill == null || !_drill.Running) { Warn("no drill is running."); return; }
            _drill.End("called off");
        }
        /// <summary>
        /// Steps to the next focus in the catalogue, but only while no drill is running.
        /// </summary>
        private void CycleDrillFocus()
        {
            if (_drill == null) { Warn("no drill driver."); return; }
            if (_drill.Running) { Warn("a drill is running — its focus is fixed until it ends."); return; }
            _drill.Focus = DrillCatalog.Next(_drill.Focus);
            var f = DrillCatalog.Get(_drill.Focus);
            Info("next drill: " + f.Name + " — " + f.Blurb);
        }
        /// <summary>
        /// Prints the drill driver's own status line.
        /// </summary>
        private void DrillStatusReadout()
        {
            if (_drill == null) { Warn("no drill driver."); return; }
            Info(_drill.Status());
        }
        /// <summary>
        /// Dev/telemetry: read a pawn's Melee + Shooting skills and whether the
        /// pawn is currently drilled.
        /// </summary>
        private void ReadSkillsSelected()
        {
            var p = SelectedPlayerHuman();
            if (p == null) { Warn("select a colonist first."); return; }
            float melee, shoot; int meleeLvl, shootLvl, meleeCap, shootCap;
            // Each skill is read on its own. The command refuses only when both reads fail, and if
            // one fails its values are printed as the read left them.
            bool haveMelee = DrillDriver.ReadSkill(p, SkillDecOf.Melee, out melee, out meleeLvl, out meleeCap);
            bool haveShoot = DrillDriver.ReadSkill(p, SkillDecOf.Shooting, out shoot, out shootLvl, out shootCap);
            if (!haveMelee && !haveShoot) { Warn("could not read " + NameOf(p) + "'s skills."); return; }
            Info(NameOf(p) + " — Melee lvl " + meleeLvl + " exp " + melee.ToString("0.##") + "/" + meleeCap
                + " · Shooting lvl " + shootLvl + " exp " + shoot.ToString("0.##") + "/" + shootCap
                + (_drill != null && _drill.IsDrilled(IdOf(p)) ? " · DRILLED" : ""));
        }

        // ------------------------------------------------------------------ dev
        private void GrantXpSelected()
        {
            var pawn = SelectedPlayerHuman();
            if (pawn == null) { Warn("select an officer first."); return; }
            var id = IdOf(pawn);
            if (!_registry.IsOfficer(id)) { Warn("promote them to an officer first."); return; }
            // A fixed 500 XP grant. The message reports the new level and points gained only when
            // it caused a level-up.
            var r = _registry.GrantXp(id, 500);
            Info(NameOf(pawn) + " +500 Captaincy XP" + (r.LeveledUp ? " → level " + r.NewLevel + " (+" + r.PointsGained + " perk point(s))" : "") + ".");
        }

        private void SimulateLossSelected()
        {
            var pawn = SelectedPlayerHuman();
            if (pawn == null) { Warn("select an officer first."); return; }
            var id = IdOf(pawn);
            if (!_registry.IsOfficer(id)) { Warn("that pawn isn't an officer."); return; }
            // Runs the same loss handling as a real captain death while the pawn stays alive.
            HandleCaptainLoss(id, pawn);
            Info("simulated loss of " + NameOf(pawn) + " — colony debuff applied, record retired.");
        }

        private void RetireSelected()
        {
            var pawn = SelectedPlayerHuman();
            if (pawn == null) { Warn("select an officer first."); return; }
            // Remove returns the removed record, or null when the pawn held no officer record, and
            // the message branches on that.
            var removed = _registry.Remove(IdOf(pawn));
            Info(removed == null ? "that pawn was not an officer." : NameOf(pawn) + " (" + removed.Rank + ") retired — slot freed.");
        }

        private void ListOfficers()
        {
            if (_registry.Count == 0) { Info("no officers yet."); return; }
            // Prints one line per record, marking the Drill Master role.
            foreach (var r in _registry.All)
                Info("  " + r.Rank + (r.Role == Role.DrillMaster ? " [Drill Master]" : "") + " — id=" + r.AgentId + " lvl " + r.Level + " xp " + r.CaptaincyXp.ToString("0"));
            ApplyResearchTunables(); // the cap is a CONSEQUENCE of rule+colonists, not a memorised number.
            // NCO count is shown without a cap, unlike captains.
            Info("caps: captains " + _registry.CountCaptainTier() + "/" + _registry.Rules.MaxCaptains(ColonistCount(), CaptainResearchDone) + ", NCOs " + _registry.CountLowerTier() + "  (research=" + CaptainResearchDone + ", colonists=" + ColonistCount() + ")");
        }

        private void CompleteResearch(string decName)
        {
            // The named research must resolve to a loaded dec before anything else runs.
            var rd = ResearchDec(decName);
            if (rd == null) { Warn("no ResearchItemDec named " + decName + " — is the mod's Decs folder deployed?"); return; }
            var mgr = World.Active?.ResearchManager;
            if (mgr == null) { Warn("no world / research manager — load a colony first."); return; }
            try
            {
                // The completion method is found by reflection across public and non-public
                // instance members, so a build without it gives a warning instead of a failure at
                // load.
                var m = typeof(ResearchManager).GetMethod("DevModeCompleteTechAndPrereqs",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m == null) { Warn("ResearchManager.DevModeCompleteTechAndPrereqs not found on this build."); return; }
                // Exceptions from the invoked method are caught below and shown as a warning with
                // their message.
                m.Invoke(mgr, new object[] { rd });
                // Tunables are reapplied right after completion so the cap in the message reflects
                // the new research.
                ApplyResearchTunables();
                Info(decName + " completed via the game's ResearchManager (IsTechUnlocked=" + mgr.IsTechUnlocked(rd) + ", captains now " + _registry.Rules.MaxCaptains(ColonistCount(), CaptainResearchDone) + " max).");
            }
            catch (Exception e) { Warn("completing " + decName + " failed: " + e.Message); }
        }

        /// <summary>
        /// Flips the debug research flag and reports its new state.
        /// </summary>
        private void ToggleResearch() { _captainResearchDone = !_captainResearchDone; Info("Officer Commission research " + (_captainResearchDone ? "COMPLETE (captains unlockable)" : "not done (captains locked)") + " [dev]."); }
        /// <summary>
        /// Flips the debug in-combat flag, which the message ties to halved Command regeneration.
        /// </summary>
        private void ToggleCombat() { _inCombatDev = !_inCombatDev; Info("in-combat " + (_inCombatDev ? "ON — Command regen halved (§3.4)" : "OFF — Command regen at full rate") + " [dev]."); }
    }
}
