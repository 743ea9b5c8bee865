/*
 * Holds the fixed table of eleven foreign medals and answers three questions over it: which medal
 * a faction type grants for a deed, which medal has a given id, and which medals a faction type
 * can offer given the loaded mods. MedalFor hard-codes its deed mapping as medal ids and resolves
 * each one through ById, so the mapping and the table must agree on ids or the lookup yields null.
 * Every query scans the same static list in declaration order and none changes it.
 */
using System;
using System.Collections.Generic;

namespace RankAndFile
{
    public static class ForeignMedalCatalog
    {
        /// <summary>
        /// These ids are set as RequiresModId on medals and handed to the caller's isModLoaded
        /// check; a medal naming one is offered only when that check reports the mod as loaded.
        /// </summary>
        public const string WealthAndTradeModId = "renrimex.wealth";
        public const string ChainsOfAshesModId = "renrimex.chains";

        // Eleven medals, three tracks. Names are the player-facing labels.
        private static readonly List<ForeignMedal> _all = new List<ForeignMedal>
        {
            // FormalMilitary — mirror their own decoration culture, to their own people.
            new ForeignMedal("raf.fs.campaign_ribbon", "Campaign Ribbon", FactionArchetype.FormalMilitary)
                { Ceiling = AwardTier.Commendation, PresenceGated = true, TraitDecName = "RafFsCampaignRibbon" },
            new ForeignMedal("raf.fs.meritorious_service", "Meritorious Service", FactionArchetype.FormalMilitary)
                { Ceiling = AwardTier.Commendation, PresenceGated = true, TraitDecName = "RafFsMeritoriousService" },
            new ForeignMedal("raf.fs.officers_commendation", "Officer's Commendation", FactionArchetype.FormalMilitary)
                { Ceiling = AwardTier.Commendation, StandingFloor = 1, RequiresModId = ChainsOfAshesModId },
            new ForeignMedal("raf.fs.cross_of_cooperation", "Cross of Cooperation", FactionArchetype.FormalMilitary)
                { Ceiling = AwardTier.Cross, PresenceGated = true, StandingFloor = 2,
                  TraitDecName = "RafFsCrossOfCooperation" },
            // Pragmatic — goods, training, purchased favour.
            new ForeignMedal("raf.fs.survivors_debt", "Survivor's Debt", FactionArchetype.Pragmatic)
                { Ceiling = AwardTier.Commendation, SurgeValue = 8, SurgeDays = 7.0, MaterielCache = true },
            new ForeignMedal("raf.fs.shared_instructors", "Shared Instructors", FactionArchetype.Pragmatic)
                { Ceiling = AwardTier.Citation, TraitDecName = "RafFsSharedInstructors" },
            new ForeignMedal("raf.fs.reliable_ally", "Reliable Ally", FactionArchetype.Pragmatic)
                { Ceiling = AwardTier.Commendation, RequiresModId = WealthAndTradeModId },
            new ForeignMedal("raf.fs.iron_bargain", "Iron Bargain", FactionArchetype.Pragmatic)
                { Ceiling = AwardTier.Commendation, RequiresModId = ChainsOfAshesModId },
            // Ideological — rules, not rank.
            new ForeignMedal("raf.fs.clean_capture", "Writ of Clean Conduct", FactionArchetype.Ideological)
                { Ceiling = AwardTier.Commendation },
            new ForeignMedal("raf.fs.by_the_code", "By the Code", FactionArchetype.Ideological)
                { Ceiling = AwardTier.Citation, TraitDecName = "RafFsByTheCode" },
            new ForeignMedal("raf.fs.shared_volley", "Shared Volley", FactionArchetype.Ideological)
                { Ceiling = AwardTier.Commendation, PresenceGated = true,
                  TraitDecName = "RafFsSharedVolley" },
        };

        /// <summary>The medal a deed of a given faction type grants, or null when that type has
        /// no standing measure of that deed. Military decorates warfighting, pragmatic rewards
        /// what it benefits from, ideological judges conduct and doctrine.</summary>
        public static ForeignMedal MedalFor(FactionArchetype archetype, ForeignDeed deed)
        {
            switch (archetype)
            {
                case FactionArchetype.FormalMilitary:
                    switch (deed)
                    {
                        case ForeignDeed.DefendedAlliedSite: return ById("raf.fs.campaign_ribbon");
                        case ForeignDeed.JointOperation: return ById("raf.fs.meritorious_service");
                        case ForeignDeed.SharedGlory: return ById("raf.fs.cross_of_cooperation");
                        case ForeignDeed.ReleasedOfficer: return ById("raf.fs.officers_commendation");
                    }
                    break;
                case FactionArchetype.Pragmatic:
                    switch (deed)
                    {
                        case ForeignDeed.DefendedAlliedSite: return ById("raf.fs.survivors_debt");
                        case ForeignDeed.SustainedCooperation: return ById("raf.fs.shared_instructors");
                        // JointOperation is the one deed all three archetypes decorate, each with
                        // its own medal; Reliable Ally carries a mod requirement that this lookup
                        // does not check.
                        case ForeignDeed.JointOperation: return ById("raf.fs.reliable_ally");
                        case ForeignDeed.ReleasedOfficer: return ById("raf.fs.iron_bargain");
                    }
                    break;
                case FactionArchetype.Ideological:
                    switch (deed)
                    {
                        case ForeignDeed.CleanConduct: return ById("raf.fs.clean_capture");
                        case ForeignDeed.SustainedCooperation: return ById("raf.fs.by_the_code");
                        case ForeignDeed.JointOperation: return ById("raf.fs.shared_volley");
                    }
                    break;
            }
            // Also reached for an archetype value outside the three cases.
            return null;
        }

        public static IReadOnlyList<ForeignMedal> All => _all;

        public static ForeignMedal ById(string medalId)
        {
            // Linear scan with case-sensitive ordinal equality; a null or empty id and an id not
            // in the table both give null, which MedalFor passes through unchanged.
            if (string.IsNullOrEmpty(medalId)) return null;
            foreach (var medal in _all)
                if (medal.MedalId == medalId) return medal;
            return null;
        }

        /// <summary>Which medals exist for this archetype and whose optional mod is loaded.</summary>
        public static List<ForeignMedal> Available(FactionArchetype archetype, Func<string, bool> isModLoaded)
        {
            // A new list on each call, so callers may change it without touching the table; its
            // order follows the table.
            var list = new List<ForeignMedal>();
            foreach (var medal in _all)
            {
                if (medal.Archetype != archetype) continue;
                if (!string.IsNullOrEmpty(medal.RequiresModId) &&
                    (isModLoaded == null || !isModLoaded(medal.RequiresModId))) continue;
                list.Add(medal);
            }
            return list;
        }
    }
}
