using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>Pure grant policy for the foreign faction service track. No engine types — the
    /// relationship/standing values come from the adapter, the award records are plain rows.</summary>
    public static class ForeignServicePolicy
    {
        /// <summary>Grade bracket over the relationship bands: below `minNeutral` nothing,
        /// the neutral band grants a Citation, the friendly band a Commendation, and its upper
        /// part a Cross.</summary>
        public static AwardTier HighestTierAllowed(double relationship,
                                                   double minNeutral, double minFriendly,
                                                   double maxRelationship)
        {
            if (relationship < minNeutral) return AwardTier.None;     // below the track: they won't
            if (relationship < minFriendly) return AwardTier.Citation; // neutral band: thanks and paperwork
            double friendlyWidth = maxRelationship - minFriendly;
            // With a zero or inverted friendly band, any friendly standing grants a Cross.
            if (friendlyWidth <= 0) return AwardTier.Cross;
            // Friendly band: the upper 40% of it is the Cross band.
            double crossCut = minFriendly + friendlyWidth * CrossBandFraction;
            return relationship >= crossCut ? AwardTier.Cross : AwardTier.Commendation;
        }

        /// <summary>Share of the friendly band that lies below the Cross cut.</summary>
        public const double CrossBandFraction = 0.6;

        /// <summary>The anti-farming floor: the eligibility cooldown grows linearly with the
        /// awards already received from the same faction (base x (1 + count)).</summary>
        public static long CooldownTicks(int awardsAlreadyFromThisFaction, long baseCooldownTicks)
        {
            if (baseCooldownTicks < 0L) baseCooldownTicks = 0L;
            int prior = awardsAlreadyFromThisFaction < 0 ? 0 : awardsAlreadyFromThisFaction;
            // Example: two prior awards from the faction with the six-day base give 3 x 518400 =
            // 1555200 seconds.
            return baseCooldownTicks * (1 + prior);
        }

        public static string RefuseGrant(ForeignMedal medal, AwardTier requestedTier,
                                         double relationship,
                                         double minNeutral, double minFriendly, double maxRelationship,
                                         IReadOnlyCollection<AwardRecord> existingAwards,
                                         string factionId, long nowTick, long baseCooldownTicks,
                                         Func<string, bool> isModLoaded)
        {
            if (medal == null) return "no such medal";
            if (string.IsNullOrEmpty(factionId)) return "no awarding faction";
            if (requestedTier == AwardTier.None) return "no grade requested";

            if (!string.IsNullOrEmpty(medal.RequiresModId) &&
                !(isModLoaded != null && isModLoaded(medal.RequiresModId)))
                return "requires " + medal.RequiresModId;

            var allowed = HighestTierAllowed(relationship, minNeutral, minFriendly, maxRelationship);
            // Checks run cheapest-first and return the first reason; the order fixes which message
            // the player sees.
            if (allowed == AwardTier.None) return "not at least neutral with this faction";
            if (requestedTier > allowed) return "standing too low for this grade";
            if (requestedTier > medal.Ceiling) return "this award is not given at that grade";

            int priorTierSameMedal = 0;         // already holds this medal at that grade or higher?
            int priorFromSameFaction = 0;       // awards already from THIS faction lengthen the cooldown
            long mostRecentWhenRepeatFromSameFaction = long.MinValue;
            if (existingAwards != null)
                foreach (var a in existingAwards)
                {
                    if (a == null) continue;
                    // The faction id must match exactly, including case, for a record to count
                    // toward the cooldown.
                    if (a.FactionId == factionId)
                    {
                        ++priorFromSameFaction;
                        if (a.GrantedTick > mostRecentWhenRepeatFromSameFaction)
                            mostRecentWhenRepeatFromSameFaction = a.GrantedTick;
                    }
                    if (a.MedalId == medal.MedalId && a.FactionId == factionId)
                        priorTierSameMedal = a.Tier > priorTierSameMedal ? a.Tier : priorTierSameMedal;
                }
            // Repeating the same medal is allowed only at a strictly higher grade than any held
            // from this faction.
            if (priorTierSameMedal >= (int)requestedTier)
                return "already holds this award at that grade or higher";
            // With no prior award from this faction there is no cooldown at all.
            if (mostRecentWhenRepeatFromSameFaction != long.MinValue)
            {
                long cooldown = CooldownTicks(priorFromSameFaction, baseCooldownTicks);
                // Cooldown is measured from the faction's most recent award of any medal, not only
                // of this one.
                if (nowTick - mostRecentWhenRepeatFromSameFaction < cooldown)
                    return "this faction has decorated us too recently";
            }
            return null;
        }

        /// <summary>Enemy ripple scaling — anchored to the width of the neutral band and FIXED
        /// per grade: Citation = 0, Commendation = -0.1 x band width, Cross = -0.2 x band
        /// width.</summary>
        public static double EnemyRipple(AwardTier tier, double minNeutral, double minFriendly)
        {
            if (tier <= AwardTier.Citation) return 0;
            double bandWidth = minFriendly - minNeutral;
            if (bandWidth <= 0) return 0;
            // Returns a negative value, or zero for Citation or an empty band; callers apply it as
            // a relationship change.
            return tier == AwardTier.Cross ? -bandWidth * 0.2 : -bandWidth * 0.1;
        }

        /// <summary>The grade an heir inherits: one step down; a Citation inherits nothing.</summary>
        public static AwardTier InheritedTier(AwardTier held)
        {
            if (held == AwardTier.Commendation) return AwardTier.Citation;
            if (held == AwardTier.Cross) return AwardTier.Commendation;
            return AwardTier.None;
        }

        /// <summary>How strongly a held award counts: nothing for presence-gated medals while the
        /// awarding faction is absent, half for inherited awards, full otherwise.</summary>
        public static double EffectiveStrength(AwardRecord award, ForeignMedal medal, bool awardingFactionPresent)
        {
            if (award == null || medal == null) return 0;
            // Stored tier 0 or below means no grade and always has zero strength.
            if (award.Tier <= 0) return 0;
            if (medal.PresenceGated && !awardingFactionPresent) return 0;
            return award.Inherited ? 0.5 : 1.0;
        }

        /// <summary>Relations gain multiplier by distinct citations from one faction: +5% per
        /// citation beyond the first, capped at 1.25.</summary>
        public static double RelationsGainMultiplier(int distinctCitationsFromFaction)
        {
            int count = distinctCitationsFromFaction < 0 ? 0 : distinctCitationsFromFaction;
            if (count < 2) return 1.0;
            // Example: three distinct citations give 1.10; six or more reach the 1.25 cap.
            double multiplier = 1.0 + 0.05 * (count - 1);
            return multiplier > 1.25 ? 1.25 : multiplier;
        }
    }
}
