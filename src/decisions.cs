using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Ascent.Mathematics;
using Ascent.Worlds;
using Godot;

namespace RankAndFile;

// ---- Formation and cover, as decisions ----------------------------------------------------
// A decision node is Ascent's priority system: nodes are tried in order, the first one to
// hand back a task wins, and a node that returns false lets the next one have a turn.

/// <summary>
/// A drafted soldier in a firefight goes to ground — hides behind cover if there is
/// any to have, drops prone if there isn't.
/// </summary>
//
// The choice of cover is made in CoverScorer; this node acts on it.
internal sealed class DecisionNode_SeekCover : DecisionNode
{
    private static readonly HashSet<string> _lowered = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, ulong> _traceAt = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, ulong> _noCoverUntil = new(System.StringComparer.Ordinal);

    // Trace of the decision itself. Flip on, it logs at most once per two seconds for each
    // soldier and kind of message.
    internal static bool Debug;
    private static void Trace(string id, string msg)
    {
        ulong now = Time.GetTicksMsec();
        // The throttle key is the soldier id plus the first six characters of the message, so each
        // kind of message has its own two-second window. The "threats=" and "candidates=" lines,
        // for example, never silence each other.
        if (_traceAt.TryGetValue(id + msg.Substring(0, System.Math.Min(6, msg.Length)), out ulong prev) && now - prev < 2_000) return;
        _traceAt[id + msg.Substring(0, System.Math.Min(6, msg.Length))] = now;
        Log.Info("[tac] cover? " + id + " " + msg);
    }

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        // While CoreLink.Linked is set, this node never hands out a task and leaves the choice to
        // later nodes.
        if (CoreLink.Linked) return false;
        try
        {
            if (!TacticalRuntime.IsOurDraftedMember(agent, out var human, out var squad)) return false;

            var idSelf = RankAndFileMod.IdOf(human);

            var stanceDef = StanceCatalog.Get(squad.Stance);
            double coverWeight = stanceDef.CoverWeight;
            var threats = TacticalRuntime.ThreatsNear(human, 3, 80);
            // With no threats in range, only soldiers this node recorded as lowered are stood up.
            // Remove runs first, so a soldier put down by anything else keeps his posture.
            if (threats.Count == 0)
            {
                // Nothing in sight any more: a soldier we lowered stands back up.
                if (_lowered.Remove(idSelf) && human.Combat != null)
                {
                    human.Combat.DesiredPosture = PostureTypeOf.Standing;
                    Log.Info($"[tac] SeekCover: clear — {idSelf} stands");
                }
                return false;
            }

            var nearest = threats[0];
            var dist = System.Math.Sqrt(nearest.PositionWorld.DistanceSquaredTo(human.PositionWorld));
            bool exposedFire = TacticalRuntime.SeenNow(human, threats);
            if (Debug) Trace(idSelf, $"threats={threats.Count} nearest={dist:0}m seen={exposedFire} seenSwap={TacticalRuntime.SeenAt(human, threats, human.PositionWorld, human.Posture?.GetCurrentPosture() ?? PostureTypeOf.Standing)} cw={coverWeight:0.0} posture={human.Posture?.GetCurrentPosture()?.DecName ?? "?"}");
            // A soldier nobody sees, or a stance whose cover weight is zero or less, is not this
            // node's business.
            if (!exposedFire || coverWeight <= 0) return false;

            // ---- LOW ONLY AS FAR AS NEEDED -------------------------------------------------
            // Crouch when a crouched body is hidden where it stands; otherwise look for cover
            // or go prone.
            var exposedCrouching = TacticalRuntime.SeenAt(human, threats, human.PositionWorld, PostureTypeOf.Crouching);
            // If a crouched body is hidden where it stands, crouching is enough. A soldier already
            // crouching or prone is left as he is, so this never raises a prone one. Returning
            // false lets later nodes still give him a task.
            if (!exposedCrouching)
            {
                if (human.Combat.DesiredPosture != PostureTypeOf.Crouching && human.Combat.DesiredPosture != PostureTypeOf.Prone)
                {
                    human.Combat.DesiredPosture = PostureTypeOf.Crouching;
                    _lowered.Add(idSelf);
                }
                return false;
            }
            // This is true when a prone body here would not be seen, i.e. going prone in place
            // would hide him.
            var proneHides = !TacticalRuntime.SeenAt(human, threats, human.PositionWorld, PostureTypeOf.Prone);

            // ---- Find cover within the drill's run of here ------------------------------------
            var now = Time.GetTicksMsec();
            var drillFocus = TacticalRuntime.DrillFocusOf(idSelf);
            double maxRun = DrillEffects.MaxRunTiles(drillFocus);
            List<CoverCandidate> raw;
            // While the back-off time set below is running, the search is skipped and an empty
            // list stands in. The decision then falls through to going prone or doing nothing.
            if (_noCoverUntil.TryGetValue(idSelf, out var backoffUntil) && now < backoffUntil) { raw = new(); }
            else { raw = TacticalRuntime.CoverCandidatesNear(human, threats, (int)System.Math.Ceiling(maxRun)); }

            // In formation, only cover near the soldier's own slot counts.
            var formPos = TacticalRuntime.PosOf(human);
            bool formOn = TacticalRuntime.SlotFor(human, squad, out var slot, false);
            // Without a formation slot, the slot is the soldier's own position, so the scorer's
            // slot term measures from where he stands.
            if (!formOn) slot = formPos;
            if (formOn)
            {
                // This is a squared distance: 25 keeps cover within 5 tiles of the slot.
                double reachSq = FormationLayout.CoverReachFromSlot * FormationLayout.CoverReachFromSlot;
                raw = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(raw, c => c.At.PlanarDistanceSq(slot) <= reachSq));
            }

            // Rank the candidates and take the first reachable one of the best six.
            var ranked = System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(raw, c => CoverScorer.Score(c, formPos, slot, coverWeight)), 6);
            CoverCandidate best = default;
            bool haveBest = false;
            foreach (var c in ranked)
            {
                if (human.PathFinder.IsPathReachable(TacticalRuntime.Vec(c.At), PathEndBehavior.ExactPosition)) { best = c; haveBest = true; break; }
            }

            if (!haveBest && now >= backoffUntil) _noCoverUntil[idSelf] = now + 1_500; // the reachability probe already failed; retrying it now would burn it every tick

            // -1 marks "no cover" for Decide. A real distance is measured from the current
            // position, not from the slot.
            double bestDist = haveBest ? System.Math.Sqrt(best.At.PlanarDistanceSq(formPos)) : -1;
            if (Debug) Trace(idSelf, $"candidates={raw.Count} hiding={System.Linq.Enumerable.Count(raw, c => c.BreaksLos)} reachableBest={haveBest} dist={bestDist:0.0} proneHere={proneHides}");

            bool underFire = false;
            // Either suppression on this soldier or an enemy with guns on him counts. Any error in
            // these probes is swallowed and leaves underFire false.
            try { underFire = (TacticalRuntime.Suppression != null && TacticalRuntime.Suppression.ValueOf(idSelf) > 0) || System.Linq.Enumerable.Any(threats, e => TacticalRuntime.HasPawnUnderGuns(e, human)); } catch { }
            var act = CoverScorer.Decide(exposedFire, coverWeight, proneHides, haveBest, bestDist, underFire, maxRun);
            if (Debug) Trace(idSelf, $"underFire={underFire} maxRun={maxRun:0}");
            if (act == CoverAction.Move)
            {
                // The posture to hold at the cover tile.
                if (human.Combat != null)
                {
                    var post = CoverScorer.PostureFor(best);
                    human.Combat.DesiredPosture = post == CoverPosture.Prone ? PostureTypeOf.Prone
                                                : post == CoverPosture.Crouch ? PostureTypeOf.Crouching
                                                : PostureTypeOf.Standing;
                    // Only lowered postures are recorded, so the all-clear later stands up just
                    // those.
                    if (post != CoverPosture.Stand) _lowered.Add(idSelf);
                }
                task = new TaskMove(human, TacticalRuntime.Vec(best.At), false, false);
                // The posture was already set above, so a soldier whose move cannot complete still
                // keeps the lowered posture.
                if (task == null || !task.CanComplete()) { task = null; return false; }
                Log.Info($"[tac] SeekCover: {idSelf} exposed to {threats.Count} → cover {bestDist:0.0} tiles away ({CoverScorer.PostureFor(best)})");
                return TacticalRuntime.Fired("SeekCover");
            }

            if (act == CoverAction.GoProneHere)
            {
                // No cover in reach — get the body down where it stands.
                if (human.Combat != null && human.Combat.DesiredPosture != PostureTypeOf.Prone)
                {
                    // The effects of dropping prone fire once, on the change, not every tick the
                    // soldier stays prone. The node still returns false, so no task is taken and
                    // later nodes can act.
                    human.Combat.DesiredPosture = PostureTypeOf.Prone;
                    _lowered.Add(idSelf);
                    TacticalRuntime.Fired("SeekCover");
                    TacticalRuntime.CaughtInOpen(human, squad);
                    Log.Info($"[tac] SeekCover: {idSelf} exposed, no cover in reach → drops prone in place{(underFire ? " (under fire)" : "")}");
                }
                return false;
            }

            return false;
        }
        catch (System.Exception e) { Log.Warn("[tac] SeekCover passed on error: " + e.Message); return false; }
    }
}

/// <summary>
/// An undrafted player soldier with a drill spot walks to it, or watches from it facing the
/// way the drill wants.
/// </summary>
internal sealed class DecisionNode_DrillHold : DecisionNode
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        try
        {
            var human = agent as Human;
            // Only undrafted player humans who can take orders are handled here. Drafted soldiers
            // belong to the formation nodes.
            if (human == null || human.Faction != FactionDecOf.Player || human.Combat == null || human.Combat.IsDrafted || !human.CanAcceptOrders) return false;

            var drill = TacticalRuntime.Drill;
            if (drill == null || !drill.TrySpot(RankAndFileMod.IdOf(human), out var spot)) return false;

            // Within 0.8 of the spot he counts as there and just watches.
            if (FormationField.NeedsReposition(TacticalRuntime.PosOf(human), spot, 0.8))
            {
                if (!TacticalRuntime.ReachableNear(human, spot, out var near)) return false;
                task = new TaskMove(human, TacticalRuntime.Vec(near), false, false);
                // If the move to the nearest reachable point cannot complete, the node passes
                // instead of holding a dead task.
                return task.CanComplete() && TacticalRuntime.Fired("DrillHold");
            }

            task = new TaskWatch(human);
            // The watch task is returned even when the drill gives no facing.
            if (drill.TryFacing(RankAndFileMod.IdOf(human), out float facing)) Facer.Want(human, facing);
            return true;
        }
        catch (System.Exception e) { Log.Warn("[tac] DrillHold passed on error: " + e.Message); return false; }
    }
}

/// <summary>
/// A drafted member out of contact keeps his slot in the formation; in place, he faces
/// the way his captain does.
/// </summary>
internal sealed class DecisionNode_HoldFormation : DecisionNode
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        try
        {
            if (!TacticalRuntime.IsOurDraftedMember(agent, out var human, out var squad)) return false;
            // The captain is skipped; the others take their facing from him.
            if (RankAndFileMod.IdOf(human) == squad.CaptainId) return false;
            if (CoreLink.CoreJob(human) != null) return false;

            double discipline = TacticalRuntime.DisciplineOf(human, squad);
            // A suppressed soldier keeps formation only if his discipline holds under fire.
            // Otherwise the cover nodes get him.
            if (TacticalRuntime.SuppressionOf(human) != SuppressionLevel.Calm && !DisciplinePolicy.HoldsUnderFire(discipline)) return false;
            if (TacticalRuntime.InContact(squad)) return false;
            if (!TacticalRuntime.SlotFor(human, squad, out var slot)) return false;

            double tolerance = TacticalRuntime.FormationToleranceFor(human, squad, discipline);
            if (!FormationField.NeedsReposition(TacticalRuntime.PosOf(human), slot, tolerance))
            {
                var captain = TacticalRuntime.CaptainOf(squad);
                string capId = squad.CaptainId;
                if (captain != null)
                {
                    // Facing follows the captain only while all of these stay true: formation on,
                    // the same captain as now, no core job, still a member. capId is captured
                    // here, so a new captain ends the follow.
                    Facer.Follow(human, captain, () => !squad.FormationOff && squad.CaptainId == capId && CoreLink.CoreJob(human) == null && squad.MemberIds.Contains(RankAndFileMod.IdOf(human)));
                }
                return false;
            }

            if (!TacticalRuntime.ReachableNear(human, slot, out var target)) return false;
            // The reachable point near the slot may lie within tolerance of where he already is. A
            // move there would be pointless, so none is issued.
            if (!FormationField.NeedsReposition(TacticalRuntime.PosOf(human), target, tolerance)) return false;

            task = new TaskMove(human, TacticalRuntime.Vec(target), false, false);
            FormationMotion.Issued(human, task, target);
            return task != null && task.CanComplete() && TacticalRuntime.Fired("HoldFormation");
        }
        catch (System.Exception e) { Log.Warn("[tac] HoldFormation passed on error: " + e.Message); return false; }
    }
}

/// <summary>
/// When pinned: a pinned soldier takes cover if there is any, and otherwise stops where
/// he is.
/// </summary>
internal sealed class DecisionNode_Suppressed : DecisionNode
{
    private readonly DecisionNode_SeekCover _cover = new DecisionNode_SeekCover();

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        try
        {
            if (!TacticalRuntime.IsOurDraftedMember(agent, out var human, out var squad)) return false;
            var sup = TacticalRuntime.SuppressionOf(human);
            if (sup != SuppressionLevel.Pinned) return false;
            if (CoreLink.CoreJob(human) != null) return false;

            // The cover logic is reused as is. When it yields no task (it may still crouch or drop
            // him prone), the fallback below applies.
            if (_cover.TryGetTaskFor(agent, out task)) return true;

            // A move to his own position gives the pinned soldier a task that keeps him where he
            // is.
            task = new Ascent.AI.TaskMove(human, human.PositionWorld, false, false);
            return task != null && task.CanComplete() && TacticalRuntime.Fired("Suppressed");
        }
        catch (System.Exception e) { Log.Warn("[tac] Suppressed passed on error: " + e.Message); return false; }
    }
}

/// <summary>
/// At the ambush stance: a hostile is in the kill zone. Hold fire and keep to the
/// slot.
/// </summary>
internal sealed class DecisionNode_Ambush : DecisionNode
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        try
        {
            if (!TacticalRuntime.IsOurDraftedMember(agent, out var human, out var squad)) return false;
            if (squad.Stance != Stance.Ambush) return false;
            if (CoreLink.CoreJob(human) != null) return false;

            var threats = BuildThreatViews(human);
            double killRange = AmbushGate.KillRangeFor(squad.Stance);
            if (!AmbushGate.ShouldHoldFire(squad.Stance, TacticalRuntime.PosOf(human), threats, killRange)) return false;

            // Hold fire by giving the body a task: walk to its slot, or stay where it is.
            task = new Ascent.AI.TaskMove(human, TacticalRuntime.SlotFor(human, squad, out var slot) ? TacticalRuntime.Vec(slot) : agent.PositionWorld, false, false);
            return task != null && task.CanComplete() && TacticalRuntime.Fired("Ambush");
        }
        catch (System.Exception e) { Log.Warn("[tac] Ambush passed on error: " + e.Message); return false; }
    }

    private static List<ThreatView> BuildThreatViews(Human h)
    {
        var res = new List<ThreatView>();
        try
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return res;
            // Every living, undowned agent of a faction hostile to the player counts, anywhere on
            // the active map.
            foreach (var a in map.GetSpawnedEntities<Agent>().Where(a => !a.IsDeadOrDowned && a.Faction != FactionDecOf.Player && Ascent.Worlds.World.Active.FactionManager.GetRelationship(a.Faction, FactionDecOf.Player) == FactionRelationship.Hostile))
            {
                var p = a.PositionWorld;
                // Every such hostile is passed as seen, so the kill-zone test does not depend on
                // line of sight.
                bool seen = true; // ambush test: ANY hostile in the kill zone counts (eyes open, sighted or not)
                res.Add(new ThreatView(new Pos(p.X, p.Y, p.Z), seen));
            }
        }
        catch { }
        return res;
    }
}

/// <summary>
/// A hostile screening guard steps between his officer and the nearest player soldier, up to
/// two metres out from the officer.
/// </summary>
internal sealed class DecisionNode_ScreenCaptain : DecisionNode
{
    internal const float InPlaceMetres = 1f;

    // Per guard: (times stepped in, times already in place).
    internal static readonly Dictionary<string, (int, int)> Stats = new(System.StringComparer.Ordinal);
    // How often each outcome of the decision came up.
    internal static readonly Dictionary<string, int> Why = new(System.StringComparer.Ordinal);

    private static void Because(string reason)
    {
        Why.TryGetValue(reason, out int n);
        Why[reason] = n + 1;
    }

    private static void Tally(string id, bool held)
    {
        if (id == null) return;
        Stats.TryGetValue(id, out var s);
        // Item1 counts step-ins and Item2 counts already-in-place; a missing entry starts at (0,
        // 0).
        Stats[id] = held ? (s.Item1, s.Item2 + 1) : (s.Item1 + 1, s.Item2);
    }

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        try
        {
            var hostiles = TacticalRuntime.Hostiles;
            var guard = agent as Human;
            if (hostiles == null || guard == null || guard.Faction == FactionDecOf.Player) return false;
            // This outcome is counted for every non-player human asked, before the order and guard
            // checks.
            Because("asked (any hostile)");
            if (!guard.CanAcceptOrders) return false;
            if (!hostiles.IsScreeningGuard(RankAndFileMod.IdOf(guard), out var officerId)) return false;

            var officer = TacticalRuntime.HostileById(officerId);
            if (officer == null) { Because("officer not found"); return false; }
            var threat = TacticalRuntime.NearestPlayerTo(officer.PositionWorld);
            if (threat == null) { Because("no threat"); return false; }

            Vector3 from = officer.PositionWorld;
            Vector3 toward = threat.PositionWorld - from;
            float len = toward.Length();
            // The post lies on the line from officer to threat, half the distance out, capped at 2
            // m. A threat 10 m away gives a post 2 m out; one 3 m away gives 1.5 m. Under 0.001 m
            // the post is the officer's own position, which avoids dividing by zero.
            Vector3 post = len > 0.001f ? from + toward / len * System.Math.Min(2f, len * 0.5f) : from;

            string id = RankAndFileMod.IdOf(guard);
            // Within 1 m of the post he counts as in place, and no task is issued.
            if (guard.PositionWorld.DistanceTo(post) <= InPlaceMetres)
            {
                Tally(id, true);
                Because("in place");
                return false;
            }

            var move = new TaskMove(guard, post, false, false);
            // An unreachable post is tallied only in Why, not in Stats.
            if (!move.CanComplete()) { Because("move can't complete"); return false; }
            task = move;
            Tally(id, false);
            Because("step in");
            return TacticalRuntime.Fired("ScreenCaptain");
        }
        catch (System.Exception e) { Log.Warn("[tac] ScreenCaptain passed on error: " + e.Message); return false; }
    }
}
