using System;
using System.Collections.Generic;
using System.Linq;

namespace RankAndFile;

/// Decides, each raid, whether the invasion gets an officer and a guard retinue, and tracks the resulting
/// `HostileForce` entities as they fall, so the morale tick can ask `HostileMorale` whether the loss of a
/// hostile officer or the colours has shaken the rest.
public sealed class EnemyOfficerDriver
{
    private readonly List<HostileForce> _forces = new();
    /// <summary>
    /// This RNG is unseeded, so raid outcomes differ from run to run.
    /// </summary>
    private readonly Random _rng = new();

    public IReadOnlyList<HostileForce> Forces => _forces;
    public OfficerRuleset Rules = new();

    /// <summary>Roll whether the next invasion fields an officer and, if so, what tier and what escort.
    /// Returns null when no officer comes. The caller registers the result via <see cref="Register"/>.</summary>
    public RetinuePlan? PlanRaid(int raidSize)
    {
        // Always advance the RNG by one roll, even when the raid is too small.
        var roll = _rng.NextDouble();
        if (!OfficerSpawn.ShouldSpawn(raidSize, roll, Rules)) return null;

        int tier = OfficerSpawn.TierFor(raidSize, Rules);
        return RetinuePlanner.For(tier, Rules);
    }

    /// <summary>Track the spawned hostiles. Call with whatever ids resolved; a guard that did not spawn
    /// is simply omitted by the caller — the force just numbers fewer than planned.</summary>
    public HostileForce Register(string officerId, string secondId,
        IEnumerable<string> guardIds, IEnumerable<string> rankAndFileIds)
    {
        var f = new HostileForce { Rules = Rules };
        // The officer gets the highest veterancy and the second slightly less. Guards sit between
        // them and the rank and file is low, so break chances fall by role.
        if (!string.IsNullOrEmpty(officerId)) f.SetOfficer(officerId, veterancy01: 0.95);
        if (!string.IsNullOrEmpty(secondId)) f.SetSecond(secondId, veterancy01: 0.8);
        foreach (var id in guardIds ?? Enumerable.Empty<string>()) f.Add(id, veterancy01: 0.85, isGuard: true);
        foreach (var id in rankAndFileIds ?? Enumerable.Empty<string>()) f.Add(id, veterancy01: 0.15, isGuard: false);
        _forces.Add(f);
        Log.Info($"[officer] registered a hostile force: officer={officerId} 2IC={secondId} " +
                 $"guards={(guardIds == null ? 0 : Enumerable.Count(guardIds))} total={f.Total}.");
        return f;
    }

    /// <summary>A hostile died — mark it in the force that holds it. Unknown ids are ignored, so the caller
    /// can feed every death without first asking which faction the dead were.</summary>
    public void OnHostileDied(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        foreach (var f in _forces)
        {
            // An id belongs to at most one force here. Only the first matching force is marked,
            // then the method returns.
            if (!f.Members.Any(m => m.Id == agentId)) continue;
            bool wasOfficer = agentId == f.OfficerId;
            bool wasSecond = agentId == f.SecondId;
            f.MarkDead(agentId);
            if (wasOfficer)
                Log.Info("[officer] the enemy officer has fallen — " +
                         (f.SecondAlive ? "the 2IC steps up (shock blunted)." : "no 2IC — full morale shock."));
            else if (wasSecond && !f.OfficerAlive)
                Log.Info("[officer] the 2IC is down too — the retinue is breaking.");
            return;
        }
    }

    /// <summary>When each member was last routed, so a member is asked again only after 10 seconds.</summary>
    private readonly Dictionary<string, DateTime> _askedAt = new();

    /// <summary>Resolve and apply each hostile force's morale checks, then drop forces with nobody left alive.</summary>
    public void BreakTick()
    {
        try
        {
            foreach (var f in _forces)
            {
                var ctx = f.Context();
                if (!HostileMorale.NeedsChecks(ctx)) continue;   // officer alive and colours not lost — the retinue holds
                // The AliveCount guard sits after NeedsChecks, so empty forces still reach the
                // RemoveAll below.
                if (f.AliveCount == 0) continue;

                // Each member draws from the shared RNG, so the order of members affects the
                // outcomes.
                var sweep = f.ResolveBreakChecks(id => _rng.NextDouble());
                if (sweep.Fled == 0 && sweep.Berserked == 0) continue;
                ApplyOutcomes(f);
                Log.Info($"[officer] morale sweep: {sweep.Fled} fled, {sweep.Berserked} berserk, {sweep.Held} held (of {sweep.Checked} checked).");
            }
            // This removal runs after the loop, not inside it, because removing from _forces while
            // enumerating it would throw.
            _forces.RemoveAll(f => f.AliveCount == 0);
        }
        catch (Exception e) { Log.Warn($"[officer] break tick failed: {e.Message}"); }
    }

    /// <summary>Turn each member's recorded verdict into an actual behavioural change, on the agent.</summary>
    private void ApplyOutcomes(HostileForce force)
    {
        try
        {
            var byId = HostileHumansById();
            foreach (var m in force.Members)
            {
                if (m.Dead || !byId.TryGetValue(m.Id, out var h) || h.IsDeadOrDowned) continue;
                if (_askedAt.TryGetValue(m.Id, out var at) && (DateTime.UtcNow - at).TotalSeconds < 10) continue;
                // The timestamp is taken before the verdict is applied. A refused or failed
                // attempt still waits out the 10 seconds.
                _askedAt[m.Id] = DateTime.UtcNow;
                if (m.Fleeing)       TryFlee(h);
                else if (m.Berserk)  TryBerserk(h);
            }
        }
        catch (Exception e) { Log.Warn($"[officer] apply outcomes skipped: {e.Message}"); }
    }

    private static void TryFlee(Ascent.Entities.Human h)
    {
        try
        {
            // Through Mental States when it is plugged in; null means it is absent, so the direct path runs.
            var routed = MindLink.TryEnter(h, "Panicked", "morale broke");
            if (routed != null)
            {
                Log.Info($"[officer] {RankAndFileMod.IdOf(h)}" +
                    (routed.Value ? " breaks and runs (Mental States: Panicked)."
                                  : " would break and run, but Mental States refused (a stronger state, or a cooldown)."));
                return;
            }

            var threat = NearestPlayerAgent(h);
            if (threat == null)
            {
                Log.Info($"[officer] flee skipped for {RankAndFileMod.IdOf(h)} — no player agent to flee from.");
                return;
            }

            // The mental state can be refused, so the result is read back instead of assumed — the flee task
            // is queued either way.
            bool inMood = false;
            try
            {
                // A pawn already in any mental state is left in it. Only the flee task is queued.
                if (h.Mental != null && !h.Mental.InMentalState)
                {
                    h.Mental.StartMentalState(Ascent.AI.MentalStateDecOf.Fleeing);
                    inMood = h.Mental.InMentalState;
                }
            }
            catch (Exception me) { Log.Warn($"[officer] mental state refused: {me.Message}"); }

            var flee = new Ascent.AI.TaskFlee(h, threat, 10);
            // The task goes to the front so it pre-empts the current job. It is skipped entirely
            // if it cannot complete.
            if (flee.CanComplete()) h.Tasks.Enqueue(flee, toFront: true);

            Log.Info($"[officer] {RankAndFileMod.IdOf(h)} breaks and runs" +
                     (inMood ? " (mental state — it will hold)" : " (task only — the tree may outvote it)") + ".");
        }
        catch (Exception e) { Log.Warn($"[officer] flee not applied: {e.Message}"); }
    }

    /// <summary>The closest living player-faction human on the pawn's map — what a flee task is fleeing FROM.</summary>
    private static Ascent.Entities.Agent? NearestPlayerAgent(Ascent.Entities.Human h)
    {
        try
        {
            var map = h?.Map;
            if (map == null) return null;
            Ascent.Entities.Agent? best = null; float bestD = float.MaxValue;
            foreach (var a in map.GetSpawnedEntities<Ascent.Entities.Human>())
            {
                if (a.Faction != Ascent.Worlds.FactionDecOf.Player || a.IsDeadOrDowned) continue;
                // Squared distance is enough for a nearest comparison and avoids a square root.
                float d = (a.PositionWorld - h!.PositionWorld).LengthSquared();
                if (d < bestD) { bestD = d; best = a; }
            }
            return best;
        }
        catch { return null; }
    }

    private static void TryBerserk(Ascent.Entities.Human h)
    {
        try
        {
            if (h?.Mental == null) return;
            // Through Mental States when it is plugged in: `true` means the state was entered, `false` is its
            // refusal, `null` is absent → fall through to the direct dec below.
            var routed = MindLink.TryEnter(h, "Berserk", "morale broke");
            if (routed != null)
            {
                Log.Info($"[officer] {RankAndFileMod.IdOf(h)}" + (routed.Value
                    ? " loses it — berserk (Mental States)." : " would go berserk, but Mental States refused (a stronger state, or a cooldown)."));
                return;
            }
            // Berserk does not override an existing mental state on the direct path.
            if (h.Mental.InMentalState) return;
            var dec = Dec.Database<Ascent.AI.MentalStateDec>.Get("RankAndFile_StandaloneBerserk");
            if (dec == null)
            {
                Log.Warn("[officer] berserk dec 'RankAndFile_StandaloneBerserk' did not resolve — is the mod's MentalStates Decs file being loaded?");
                return;
            }
            h.Mental.StartMentalState(dec);
            Log.Info($"[officer] {RankAndFileMod.IdOf(h)} loses it — berserk" + (h.Mental.InMentalState ? "." : " REFUSED by the tracker."));
        }
        catch (Exception e) { Log.Warn($"[officer] berserk not applied: {e.Message}"); }
    }

    private static Dictionary<string, Ascent.Entities.Human> HostileHumansById()
    {
        var byId = new Dictionary<string, Ascent.Entities.Human>(StringComparer.Ordinal);
        try
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return byId;
            foreach (var h in map.GetSpawnedEntities<Ascent.Entities.Human>().Where(h => h.Faction != Ascent.Worlds.FactionDecOf.Player))
            {
                string? id = RankAndFileMod.IdOf(h);
                // Later duplicates of an id overwrite earlier ones. Pawns with no id cannot
                // receive outcomes.
                if (id != null) byId[id] = h;
            }
        }
        catch { /* best effort — a pawn we cannot resolve just gets no reaction this beat */ }
        return byId;
    }

    /// <summary>Is this agent a living, non-fleeing guard whose officer still lives? Read-only.</summary>
    public bool IsScreeningGuard(string agentId, out string? officerId)
    {
        officerId = null;
        if (string.IsNullOrEmpty(agentId)) return false;
        foreach (var f in _forces)
        {
            // Forces whose officer has fallen have no screen, even if guards live.
            if (!f.OfficerAlive) continue;
            var m = f.Members.FirstOrDefault(x => x.Id == agentId);
            if (m != null && m.IsGuard && !m.Dead && !m.Fleeing)
            {
                officerId = f.OfficerId;
                return true;
            }
        }
        return false;
    }

    public void Clear() => _forces.Clear();
}
