using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// Per-officer short-lived morale boost from the Rally tactic: a +25%
    /// bonus for 20 s after the cast.
    /// </summary>
    public sealed class RallyBoost
    {
        public const double Seconds = 20.0;
        public const double Bonus = 0.25;
        private readonly Dictionary<string, double> _left =
            new Dictionary<string, double>(StringComparer.Ordinal);

        public void Cast(string officerId)
        {
            // Recasting resets the timer to the full 20 s; timers do not stack.
            if (!string.IsNullOrEmpty(officerId)) _left[officerId] = Seconds;
        }
        public void Tick(double dtSeconds)
        {
            if (dtSeconds <= 0.0 || _left.Count == 0) return;
            var keys = new List<string>(_left.Keys);
            for (var i = 0; i < keys.Count; i++)
            {
                var v = _left[keys[i]] - dtSeconds;
                // An entry expires on the tick that brings it to zero, so the bonus lasts at most
                // 20 s of accumulated ticks.
                if (v <= 0.0) _left.Remove(keys[i]); else _left[keys[i]] = v;
            }
        }
        /// <summary>The officer's bonus while their rally lasts; 0 otherwise.</summary>
        public double BonusOf(string officerId) =>
            officerId != null && _left.ContainsKey(officerId) ? Bonus : 0.0;
    }
}
