/*
 * Turns a rank or an enlisted grade into the numbers and text the rest of the mod compares or
 * shows. Rank facts hang off Order: ladder position 1 to 6, with 0 for any rank not listed, drives
 * AtLeast, the drill master rule and the bar count, so reordering its cases changes every
 * comparison. A man's enlisted grade comes only from his count of combat actions, measured against
 * two thresholds. TrainingTiers combines rank, grade, that count and two flags into one of four
 * card labels. Everything here is static and holds no state.
 */
using Godot;
using AshForge.ModLoader;
using Ascent.Worlds;
using Ascent.Entities;

namespace RankAndFile
{
    // Facts about each rank: its place on the ladder, steadiness, tier, names and tags.
    public static class RankInfo
    {
        /// <summary>
        /// Matches the top of Order (6) and the last entry of Ladder.
        /// </summary>
        public const Rank Highest = Rank.Commander;

        /// <summary>
        /// Any rank not listed gets 0, so it sits below Corporal and AtLeast(r, Rank.Corporal) is
        /// false for it.
        /// </summary>
        public static int Order(Rank r)
        {
            switch (r)
            {
                case Rank.Corporal:      return 1;
                case Rank.Sergeant:      return 2;
                case Rank.StaffSergeant: return 3;
                case Rank.Lieutenant:      return 4;
                case Rank.Captain:         return 5;
                case Rank.Commander:       return 6;
                default:                   return 0;
            }
        }

        /// <summary>
        /// Compares ladder positions, e.g. StaffSergeant (3) against Sergeant (2) is true, and an
        /// unlisted rank (0) against anything listed is false.
        /// </summary>
        public static bool AtLeast(Rank r, Rank floor) { return Order(r) >= Order(floor); }

        /// <summary>
        /// Rises with rank but in uneven steps; an unlisted rank gives 0.0.
        /// </summary>
        public static double Steadiness(Rank r)
        {
            switch (r)
            {
                case Rank.Corporal:      return 1.0;
                case Rank.Sergeant:      return 2.0;
                case Rank.StaffSergeant: return 2.4;
                case Rank.Lieutenant:      return 2.7;
                case Rank.Captain:         return 3.0;
                case Rank.Commander:       return 4.0;
                default:                   return 0.0;
            }
        }

        // Non-commissioned ranks
        public static bool IsLowerTier(Rank r) { return r == Rank.Corporal || r == Rank.Sergeant || r == Rank.StaffSergeant; }

        // Commissioned officers
        public static bool IsLieutenant(Rank r) { return r == Rank.Lieutenant; }
        public static bool IsCaptainTier(Rank r) { return r == Rank.Captain || r == Rank.Commander; }
        public static bool IsCommissioned(Rank r) { return IsLieutenant(r) || IsCaptainTier(r); }

        // BAR = 0 lower tier, 1 Lieutenant, 2 Captain, 3 Commander.
        public static int BarPips(Rank r)
        {
            // Without this check the subtraction below would give Staff Sergeant 0 and Corporal
            // -2.
            if (!IsCommissioned(r)) return 0;
            // Subtracting Staff Sergeant's position 3 gives Lieutenant 4-3=1, Captain 2 and
            // Commander 3.
            return Order(r) - Order(Rank.StaffSergeant);
        }

        // A drill master must be a Sergeant or above.
        public static bool CanHoldDrillMaster(Rank r) { return AtLeast(r, Rank.Sergeant); }

        public static string Name(Rank r)
        {
            switch (r)
            {
                case Rank.Corporal:      return "Corporal";
                case Rank.Sergeant:      return "Sergeant";
                case Rank.StaffSergeant: return "Staff Sergeant";
                case Rank.Lieutenant:      return "Lieutenant";
                case Rank.Captain:         return "Captain";
                case Rank.Commander:       return "Commander";
                default:                   return "Unranked";
            }
        }

        /// <summary>
        /// An unlisted rank shares the tag PVT with the Private grade.
        /// </summary>
        public static string Tag(Rank r)
        {
            switch (r)
            {
                case Rank.Corporal:      return "CPL";
                case Rank.Sergeant:      return "SGT";
                case Rank.StaffSergeant: return "SSG";
                case Rank.Lieutenant:      return "LT";
                case Rank.Captain:         return "CPT";
                case Rank.Commander:       return "CDR";
                default:                   return "PVT";
            }
        }

        // Every rank, lowest first.
        public static readonly Rank[] Ladder =
        {
            Rank.Corporal, Rank.Sergeant, Rank.StaffSergeant,
            Rank.Lieutenant, Rank.Captain, Rank.Commander
        };
    }

    // The training tier a card shows for a man: Recruit, Trained, Veteran or Elite.
    public static class TrainingTiers
    {
        // Captains and Commanders are Elite; Sergeants, Staff Sergeants and Lieutenants
        // are Veterans. Below that, the grade, the unit and combat experience decide.
        public static string For(Rank rank, EnlistedGrade grade, int combatActions, bool veteranUnit, bool drilled)
        {
            // Rank is checked before grade, so a commissioned or senior man's label never depends
            // on experience.
            if (rank == Rank.Captain || rank == Rank.Commander) return "Elite";
            if (rank == Rank.Sergeant || rank == Rank.Lieutenant || rank == Rank.StaffSergeant) return "Veteran";

            // Comes before the Trained test, so a Corporal in a veteran unit reads Veteran, not
            // Trained.
            if (veteranUnit || grade == EnlistedGrade.LanceCorporal) return "Veteran";
            // A Corporal is Trained on rank alone; an unranked Private with one combat action or
            // any drill is Trained too, and only zero actions with no drill leaves Recruit.
            if (rank == Rank.Corporal || grade == EnlistedGrade.PrivateFirstClass || combatActions > 0 || drilled) return "Trained";
            return "Recruit";
        }
    }

    // ENLISTED GRADE. A ranker's grade follows how many engagements he has fought.

    public static class EnlistedGrades
    {
        /// <summary>
        /// Both thresholds are inclusive: 0-1 actions is Private, 2-5 Private First Class, 6 or
        /// more Lance Corporal.
        /// </summary>
        public const int PfcEngagements = 2;
        public const int LanceCorporalEngagements = 6;
        // Discipline each grade adds.
        public const double PfcDiscipline = 0.02;
        public const double LanceCorporalDiscipline = 0.04;

        /// <summary>
        /// The higher threshold is tested first; a negative count falls through to Private.
        /// </summary>
        public static EnlistedGrade For(int combatActions)
        {
            if (combatActions >= LanceCorporalEngagements) return EnlistedGrade.LanceCorporal;
            return combatActions >= PfcEngagements ? EnlistedGrade.PrivateFirstClass : EnlistedGrade.Private;
        }

        public static string Tag(EnlistedGrade g)
        {
            switch (g)
            {
                case EnlistedGrade.LanceCorporal:     return "LCPL";
                case EnlistedGrade.PrivateFirstClass: return "PFC";
                default:                              return "PVT";
            }
        }

        public static string Name(EnlistedGrade g)
        {
            switch (g)
            {
                case EnlistedGrade.LanceCorporal:     return "Lance Corporal";
                case EnlistedGrade.PrivateFirstClass: return "Private First Class";
                default:                              return "Private";
            }
        }

        /// <summary>
        /// Returns the grade constants above, so a Private adds nothing.
        /// </summary>
        public static double Discipline(EnlistedGrade g)
        {
            switch (g)
            {
                case EnlistedGrade.LanceCorporal:     return LanceCorporalDiscipline;
                case EnlistedGrade.PrivateFirstClass: return PfcDiscipline;
                default:                              return 0;
            }
        }

        /// <summary>
        /// Counts to the next threshold only, e.g. 1 action gives 1 to Private First Class, 4 gives
        /// 2 to Lance Corporal, and 6 or more gives 0.
        /// </summary>
        public static int ToNext(int combatActions)
        {
            if (combatActions < PfcEngagements) return PfcEngagements - combatActions;
            if (combatActions < LanceCorporalEngagements) return LanceCorporalEngagements - combatActions;
            return 0;
        }
    }
}
