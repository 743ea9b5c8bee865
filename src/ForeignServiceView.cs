/*
 * Turns a holder's award records into ribbons for display and counts how many do not fit. Both
 * methods skip null records, records with a tier of zero or less, and medals in the hidden set.
 * Only BuildRibbons consults the medal catalog and whether each faction is present.
 */
using System;
using System.Collections.Generic;

namespace RankAndFile
{
    public static class ForeignServiceView
    {
        /// <summary>
        /// Returns at most maxShown ribbons, and none when maxShown is zero or less, taken after
        /// sorting all visible awards.
        /// </summary>
        public static List<RibbonView> BuildRibbons(
            IEnumerable<AwardRecord> awards,
            Func<string, bool> factionPresent,
            ICollection<string> hiddenMedalIds,
            int maxShown)
        {
            var ribbons = new List<RibbonView>();
            if (awards == null || maxShown <= 0)
            {
                return ribbons;
            }

            var visible = new List<RibbonView>();
            foreach (var a in awards)
            {
                if (a == null || a.Tier <= 0)
                {
                    continue;
                }
                if (hiddenMedalIds != null && hiddenMedalIds.Contains(a.MedalId))
                {
                    continue;
                }
                var medal = ForeignMedalCatalog.ById(a.MedalId);
                // Faction presence is checked only when a callback is given; without one, the
                // alliance doctrine is never applied.
                var present = factionPresent != null && factionPresent(a.FactionId);
                // A medal missing from the catalog shows its id as the label and always counts as
                // active.
                visible.Add(new RibbonView
                {
                    MedalId = a.MedalId,
                    Label = medal != null ? medal.Label : a.MedalId,
                    FactionId = a.FactionId,
                    Tier = a.Tier,
                    Inherited = a.Inherited,
                    Active = medal == null || ForeignServicePolicy.EffectiveStrength(
                        a, medal, present && ForeignServiceAdapter.AllianceDoctrineResearched) > 0
                });
            }

            // Higher tiers come first, then earned before inherited, because false sorts before
            // true, then medal ids in ordinal order so the result is stable.
            visible.Sort(delegate(RibbonView x, RibbonView y)
            {
                var c = y.Tier.CompareTo(x.Tier);
                if (c != 0) return c;
                c = x.Inherited.CompareTo(y.Inherited);
                if (c != 0) return c;
                return string.CompareOrdinal(x.MedalId ?? string.Empty, y.MedalId ?? string.Empty);
            });

            for (var i = 0; i < visible.Count && i < maxShown; i++)
            {
                ribbons.Add(visible[i]);
            }
            return ribbons;
        }

        /// <summary>
        /// Uses the same filter as BuildRibbons except faction presence; for example, 7 counted
        /// awards with maxShown 5 give 2. A negative maxShown counts as 0, so every counted award
        /// overflows.
        /// </summary>
        public static int OverflowCount(IEnumerable<AwardRecord> awards, ICollection<string> hiddenMedalIds, int maxShown)
        {
            if (awards == null)
            {
                return 0;
            }
            var n = 0;
            foreach (var a in awards)
            {
                if (a != null && a.Tier > 0 && (hiddenMedalIds == null || !hiddenMedalIds.Contains(a.MedalId)))
                {
                    n++;
                }
            }
            var extra = n - (maxShown < 0 ? 0 : maxShown);
            return extra > 0 ? extra : 0;
        }
    }
}
