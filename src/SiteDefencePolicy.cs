using System.Collections.Generic;

namespace RankAndFile
{
    // WHICH FACTION DEFENDS A SITE.
    //
    // THE RULE: a faction defends the area its combatants are physically standing in.
    // The faction with the most combatants inside is the defender; a tie means none.

    public static class SiteDefencePolicy
    {
        // Men of the faction actually inside the area. Zero is not standing in it.
        public const int MinCombatantsInside = 1;

        // Null when nobody is home, nobody defends.
        public static string DefendedFactionId(IEnumerable<GuardedAreaPresence> areas)
        {
            if (areas == null) return null;

            string best = null;
            int bestCount = 0;
            bool contested = false;

            foreach (GuardedAreaPresence a in areas)
            {
                if (string.IsNullOrEmpty(a.FactionId)) continue;
                if (a.OurCombatantsInside < MinCombatantsInside) continue;

                // A strictly larger count takes the lead and clears any earlier tie. For example,
                // 3 and 3 gives no defender, but 3, 3 and 5 gives the faction with 5.
                if (a.OurCombatantsInside > bestCount) { best = a.FactionId; bestCount = a.OurCombatantsInside; contested = false; }
                else if (a.OurCombatantsInside == bestCount && a.FactionId != best) contested = true;
            }

            // A tie is not a lead.
            return contested ? null : best;
        }
    }
}
