using System;
using System.Collections.Generic;
using System.Linq;

namespace RankAndFile
{
    /// <summary>
    /// The kit issue planner. Greedy and holdings-bounded: a member is issued the first fitting
    /// piece the clerks still carry, stock is spent as it is promised, and whatever cannot be met
    /// is reported rather than silently dressed.
    /// </summary>
    public static class KitPlanner
    {
        /// <summary>
        /// What one squad's page asks of the fitting: slot counts per kind (−1 = every member),
        /// the members, and the clerks' stock (kind missing or Available 0 = that clerk carries
        /// none of it). Returns the issue list; the stock passed in is not adjusted here.
        /// </summary>
        public static List<KitIssue> Plan(IList<KitMember> members, IDictionary<string, int> slots,
            IList<KitStock> stock, out Dictionary<string, int> shortfall)
        {
            shortfall = new Dictionary<string, int>(StringComparer.Ordinal);
            var issues = new List<KitIssue>();
            if (members == null || slots == null) return issues;
            // Copied so that decrementing Available only touches the planner's list; KitStock is
            // copied back after each change, which its reassignment here requires.
            var pool = new List<KitStock>(stock ?? new List<KitStock>());

            // A man who carries a piece carries it; neither doubles.
            var order = members.OrderBy(m => m.IsLeader ? 1 : 0).ToList();
            var armed = new HashSet<string>(StringComparer.Ordinal);
            var armored = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in order)
            {
                if (m.Carries == null) continue;
                foreach (var c in m.Carries)
                {
                    // Unknown carried ids are ignored. A carried weapon or apparel piece blocks
                    // issuing another of the same category.
                    var k = System.Linq.Enumerable.FirstOrDefault(KitKinds.All, x => x.Id == c);
                    if (k == null) continue;
                    if (k.Weapons) armed.Add(m.Id);
                    if (k.Apparel) armored.Add(m.Id);
                }
            }

            foreach (var kind in KitKinds.All)
            {
                if (kind.Reserved) continue;
                if (!slots.TryGetValue(kind.Id, out int want) || want == 0) continue;
                // -1 means every member; any other positive number is capped at the squad size.
                int target = want == -1 ? order.Count : Math.Min(want, order.Count);
                // Members who already carry the kind count toward the target. Example: a target of
                // 3 with 1 already carried needs 2 issued.
                int had = order.Count(m => m.Carries != null && m.Carries.Contains(kind.Id));
                int need = Math.Max(0, target - had);
                foreach (var m in order)
                {
                    if (need <= 0) break;
                    if (m.Carries != null && m.Carries.Contains(kind.Id)) continue;
                    if (kind.Weapons && armed.Contains(m.Id)) continue;       // one weapon a man
                    if (kind.Apparel && armored.Contains(m.Id)) continue;
                    // The deepest-stocked clerk first; ties keep the earlier one.
                    int best = -1, bestAvail = 0;
                    // The strict > skips clerks with zero stock and keeps the earliest clerk on a
                    // tie.
                    for (int i = 0; i < pool.Count; i++)
                        if (pool[i].KindId == kind.Id && pool[i].Available > bestAvail)
                        { bestAvail = pool[i].Available; best = i; }
                    // With no stock left, the rest of this kind goes to the shortfall. Members
                    // skipped for already holding a weapon or apparel are not counted as a
                    // shortfall.
                    if (best < 0) break;                                      // nobody carries it
                    var take = pool[best];
                    take.Available--; pool[best] = take;
                    issues.Add(new KitIssue { PawnId = m.Id, KindId = kind.Id, DecName = take.DecName });
                    if (kind.Weapons) armed.Add(m.Id);
                    if (kind.Apparel) armored.Add(m.Id);
                    need--;
                }
                // need is left above zero when the stock runs out, or when too few members are
                // eligible.
                if (need > 0) shortfall[kind.Id] = need;
            }
            return issues;
        }
    }
}
