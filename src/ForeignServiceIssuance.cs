using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>A decision the engine adapter can act on. Pure: no engine types, no I/O — the
    /// adapter applies what this names.</summary>
    public sealed class PlannedAward
    {
        public string FactionId;
        public string MedalId;
        public AwardTier Tier;
        public ForeignDeed Deed;
        public PlannedAward(string factionId, string medalId, AwardTier tier, ForeignDeed deed)
        { FactionId = factionId; MedalId = medalId; Tier = tier; Deed = deed; }
    }

    public sealed class IssuancePlan
    {
        public readonly List<PlannedAward> Awards = new List<PlannedAward>();
        public readonly List<string> Refusals = new List<string>();
    }

    /// <summary>The deed → medal → faction → tier pipeline, as one testable function over plain
    /// data. The engine adapter builds the inputs (candidate standings, allied guard zones, what
    /// is already held) and applies what this plans; no engine type appears here.</summary>
    public static class ForeignServiceIssuance
    {
        /// <summary>Deeds that count only while the awarding faction has units on the active
        /// map.</summary>
        public static bool RequiresPresence(ForeignDeed deed) =>
            deed == ForeignDeed.JointOperation
            || deed == ForeignDeed.SustainedCooperation
            || deed == ForeignDeed.SharedGlory;

        /// <param name="deeds">The deed kinds that arrived this accrual pass.</param>
        /// <param name="candidates">Candidate factions with standing (to us) and archetype
        /// already read.</param>
        /// <param name="defendedSiteFactionId">The allied faction whose guard zone holds ours —
        /// a defended-site deed is awarded only by that faction.</param>
        /// <param name="isModLoaded">Gates requires-mod rows; null reads as "not loaded".</param>
        public static IssuancePlan Plan(IEnumerable<ForeignDeed> deeds,
                                        IReadOnlyList<AwardingFaction> candidates,
                                        string defendedSiteFactionId,
                                        IReadOnlyCollection<AwardRecord> existingAwards,
                                        double minNeutral, double minFriendly,
                                        double maxRelationship, long nowTick,
                                        long baseCooldownTicks, Func<string, bool> isModLoaded)
        {
            var plan = new IssuancePlan();
            // A null deed list yields an empty plan with no refusals.
            if (deeds == null) return plan;
            // Copy of the existing awards so grants planned this pass can be added without
            // changing the caller's collection.
            var granted = new List<AwardRecord>();
            if (existingAwards != null)
                foreach (var a in existingAwards) if (a != null) granted.Add(a);

            foreach (var deed in deeds)
            {
                if (deed == ForeignDeed.None) continue;
                // One winner per deed: highest grade, then highest standing, faction id
                // breaking ties — deterministic.
                PlannedAward winner = null;
                // Starting at int.MinValue means any standing beats it, though the null check on
                // winner decides the first pick anyway.
                int winnerStanding = int.MinValue;
                string blameFaction = null;
                bool anyMedalForThisDeed = false;
                if (candidates != null)
                foreach (var c in candidates)
                {
                    if (string.IsNullOrEmpty(c.FactionId) || !c.AcceptsRelationshipChange) continue;
                    if (RequiresPresence(deed) && !c.PresentOnMap) continue;
                    if (deed == ForeignDeed.DefendedAlliedSite &&
                        (string.IsNullOrEmpty(defendedSiteFactionId) ||
                         !string.Equals(c.FactionId, defendedSiteFactionId, StringComparison.Ordinal)))
                        continue;
                    var medal = ForeignMedalCatalog.MedalFor(c.Archetype, deed);
                    if (medal == null) continue;          // that faction type has no measure of it
                    anyMedalForThisDeed = true;
                    var standingCap = ForeignServicePolicy.HighestTierAllowed(
                        c.Standing, minNeutral, minFriendly, maxRelationship);
                    // The grade is the lower of what standing allows and the medal's ceiling,
                    // since tiers compare as enum values.
                    var tier = standingCap > medal.Ceiling ? medal.Ceiling : standingCap;
                    if (tier == AwardTier.None)
                    {
                        // Only the first refusal reason for a deed is kept for the refusal
                        // message.
                        if (blameFaction == null)
                            blameFaction = c.FactionId + ": not at least neutral with this faction";
                        continue;
                    }
                    var refusal = ForeignServicePolicy.RefuseGrant(medal, tier, c.Standing,
                        minNeutral, minFriendly, maxRelationship, granted, c.FactionId,
                        nowTick, baseCooldownTicks, isModLoaded);
                    if (refusal != null)
                    {
                        if (blameFaction == null) blameFaction = c.FactionId + ": " + refusal;
                        continue;
                    }
                    // Ties are settled by grade, then standing, then the ordinally smaller id, so
                    // the outcome does not depend on candidate order.
                    bool better = winner == null || tier > winner.Tier
                        || (tier == winner.Tier && (c.Standing > winnerStanding
                            || (c.Standing == winnerStanding &&
                                string.CompareOrdinal(c.FactionId, winner.FactionId) < 0)));
                    if (better)
                    {
                        winner = new PlannedAward(c.FactionId, medal.MedalId, tier, deed);
                        winnerStanding = c.Standing;
                    }
                }
                if (winner != null)
                {
                    plan.Awards.Add(winner);
                    // Later deeds this pass see the cooldown the earlier grant started.
                    granted.Add(new AwardRecord(winner.FactionId, winner.MedalId,
                                                (int)winner.Tier, nowTick, false));
                }
                else
                {
                    // The reason falls back from the first faction's refusal, to "could not award"
                    // when some medal matched, to "none present" when none did.
                    plan.Refusals.Add(deed + " — " +
                        (blameFaction ??
                            (anyMedalForThisDeed ? "no faction could award it"
                                                 : "no eligible faction present")));
                }
            }
            return plan;
        }
    }
}
