/*
 * Holds per-tactic cooldowns, the outcome of a cast attempt, and the Command-pool and casting
 * rules that work on a captain record. A caller advances the clock through CommandTick and
 * CooldownSet.Advance, then calls TryCast, which runs CheckCast first and changes the record and
 * cooldowns only when every check passes. The cooldown set is keyed by tactic id alone, so one
 * instance holds one officer's timers.
 */
using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>Per-officer per-tactic cooldown remaining (seconds).</summary>
    public sealed class CooldownSet
    {
        private readonly Dictionary<string, double> _remaining =
            new Dictionary<string, double>(StringComparer.Ordinal);
        public void Advance(double dt)
        {
            if (dt <= 0.0 || _remaining.Count == 0) return;
            List<string> stale = null;
            // The keys are copied first because a Dictionary cannot be changed while it is being
            // enumerated.
            var keys = new List<string>(_remaining.Keys);
            for (var i = 0; i < keys.Count; i++)
            {
                var v = _remaining[keys[i]] - dt;
                // Expired entries are gathered and removed after the loop, so a tactic with 3 s
                // left and a dt of 5 drops out and reads as ready, with no negative time left
                // behind.
                if (v <= 0.0) { (stale ?? (stale = new List<string>())).Add(keys[i]); continue; }
                _remaining[keys[i]] = v;
            }
            if (stale != null) for (var i = 0; i < stale.Count; i++) _remaining.Remove(stale[i]);
        }
        /// <summary>Starts (or clears) a cooldown directly — state restore.</summary>
        public void Set(string tacticId, double seconds)
        {
            if (string.IsNullOrEmpty(tacticId)) return;
            // Zero or negative time clears the entry, which makes the tactic ready at once.
            if (seconds <= 0.0) _remaining.Remove(tacticId);
            else _remaining[tacticId] = seconds;
        }
        /// <summary>
        /// A null or empty id counts as ready rather than blocking.
        /// </summary>
        public bool IsReady(string tacticId) =>
            string.IsNullOrEmpty(tacticId) || !_remaining.ContainsKey(tacticId);
        /// <summary>
        /// An id with no running cooldown reports 0.
        /// </summary>
        public double Remaining(string tacticId) =>
            tacticId != null && _remaining.TryGetValue(tacticId, out var v) ? v : 0.0;
    }

    public struct TacticResult
    {
        public TacticStatus Status;
        public string Reason;
        public double CommandSpent;
        public double XpGained;
        public double CooldownStarted;
        public bool Succeeded => Status == TacticStatus.Ok;
        public static TacticResult Ok(double spent, double xp, double cd) =>
            new TacticResult { Status = TacticStatus.Ok, CommandSpent = spent,
                XpGained = xp, CooldownStarted = cd };
        /// <summary>
        /// A failure carries only its status and message; the Command, XP and cooldown fields stay
        /// at zero.
        /// </summary>
        public static TacticResult Fail(TacticStatus s, string reason) =>
            new TacticResult { Status = s, Reason = reason };
    }

    /// <summary>Command-pool regen and tactic casting. Pure.</summary>
    public static class TacticEngine
    {
        /// <summary>Advance an officer's Command pool by dt seconds
        /// (no change for dt ≤ 0; caller-driven clock).</summary>
        public static void CommandTick(CaptainRecord rec, double dt,
            bool inCombat, bool hqPresent)
        {
            if (rec == null || dt <= 0.0) return;
            var max = CommandPolicy.MaxFor(rec);
            // A rank with no pool size has its stored Command reset to zero.
            if (max <= 0.0) { rec.CommandCurrent = 0.0; return; }
            var next = rec.CommandCurrent +
                       CommandPolicy.RegenPerSecond(rec, inCombat, hqPresent) * dt;
            // The pool is capped at the rank's maximum: a Corporal at 19 whose regen for this tick
            // adds 2 ends at 20, not 21.
            if (next > max) next = max;
            if (next < 0.0) next = 0.0;
            rec.CommandCurrent = next;
        }

        /// <summary>Check whether a cast would succeed (no state change):
        /// not an officer / tactic unknown / rank too low / cooldown / insufficient Command.</summary>
        public static TacticResult CheckCast(CaptainRecord rec, TacticDef def, CooldownSet cds)
        {
            if (rec == null) return TacticResult.Fail(TacticStatus.NotOfficer, "not an officer");
            if (def == null) return TacticResult.Fail(TacticStatus.UnknownTactic, "unknown tactic");
            // Checks run in a fixed order and the first failure is reported, so a tactic above the
            // officer's rank says so even while it is also cooling down.
            if (!RankInfo.AtLeast(rec.Rank, def.MinRank))
                return TacticResult.Fail(TacticStatus.RankTooLow,
                                         "requires " + RankInfo.Name(def.MinRank) + " or above");
            if (cds != null && !cds.IsReady(def.Id))
                return TacticResult.Fail(TacticStatus.OnCooldown,
                                         "on cooldown (" + Math.Ceiling(cds.Remaining(def.Id)).ToString("0") + "s)");
            if (rec.CommandCurrent < def.CommandCost)
                return TacticResult.Fail(TacticStatus.NotEnoughCommand,
                                         "needs " + def.CommandCost.ToString("0") + " Command (have " +
                                         Math.Floor(rec.CommandCurrent).ToString("0") + ")");
            return TacticResult.Ok(def.CommandCost, def.XpOnCast, def.CooldownSeconds);
        }

        /// <summary>Cast a tactic: validate, spend Command, start cooldown,
        /// and hand the xp out via <paramref name="xpToGrant"/>. The caller
        /// applies the XP.</summary>
        public static TacticResult TryCast(CaptainRecord rec, TacticDef def,
            CooldownSet cds, out double xpToGrant)
        {
            xpToGrant = 0.0;
            var check = CheckCast(rec, def, cds);
            if (!check.Succeeded) return check;
            // Reaching here means CheckCast succeeded, so rec is not null and holds at least the
            // cost; the clamp below only keeps the pool from going negative.
            rec.CommandCurrent -= def.CommandCost;
            if (rec.CommandCurrent < 0.0) rec.CommandCurrent = 0.0;
            // Without a cooldown set the cast neither checks nor starts a cooldown.
            if (cds != null) cds.Set(def.Id, def.CooldownSeconds);
            xpToGrant = def.XpOnCast;
            // The passed check already holds the spent Command, XP and cooldown, so it is returned
            // unchanged.
            return check;
        }
    }
}
