/*
 * Reads the outcome of one engagement and returns the deeds it earns with allied factions; a lost
 * engagement earns none. Each deed has its own test, so a single win can earn up to four, added in
 * a fixed order. A separate test checks whether a count of cooperations has reached the sustained
 * level.
 */
using System.Collections.Generic;

namespace RankAndFile
{
    public static class ForeignServiceTriggers
    {
        public const double MaxCasualtyRatioForJointOp = 0.25;
        public const int SustainedCooperationCount = 5;

        /// <summary>
        /// The result stays in the 0 to 1 range: negative casualties count as 0, casualties above
        /// strength are capped at strength, and a strength of zero or less gives 0.
        /// </summary>
        public static double CasualtyRatio(int casualties, int strength)
        {
            if (strength <= 0)
            {
                return 0;
            }
            var c = casualties < 0 ? 0 : casualties;
            if (c > strength)
            {
                c = strength;
            }
            return (double)c / strength;
        }

        public static List<ForeignDeed> Evaluate(EngagementReport r)
        {
            var deeds = new List<ForeignDeed>();
            if (!r.Won)
            {
                return deeds;
            }
            if (r.DefendedAlliedSite)
            {
                deeds.Add(ForeignDeed.DefendedAlliedSite);
            }
            // Out of 10 men, 2 casualties give 0.2 and the deed qualifies; 3 casualties give 0.3
            // and it does not.
            if (r.AlliedUnitsPresent
                && r.FriendlyStrength > 0
                && CasualtyRatio(r.FriendlyCasualties, r.FriendlyStrength) <= MaxCasualtyRatioForJointOp)
            {
                deeds.Add(ForeignDeed.JointOperation);
            }
            // Requires at least one enemy officer taken alive and none executed.
            if (r.StandardHeld && r.EnemyOfficersExecuted == 0 && r.EnemyOfficersCaptured > 0)
            {
                deeds.Add(ForeignDeed.CleanConduct);
            }
            if (r.MajorFight && r.PlayerCaptainSurvived && r.AlliedOfficerSurvived)
            {
                deeds.Add(ForeignDeed.SharedGlory);
            }
            return deeds;
        }

        public static bool IsSustainedCooperation(int cooperationsWithThisFaction)
        {
            // True at five or more.
            return cooperationsWithThisFaction >= SustainedCooperationCount;
        }
    }
}
