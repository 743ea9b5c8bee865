namespace RankAndFile
{
    // Faction intel & bounty boards: intel gain per day, bounty records,
    // reward table and officer name generator.

    /// <summary>Intel point policy.</summary>
    public static class IntelPolicy
    {
        /// <summary>Points needed to reveal.</summary>
        public const double RevealAt = 100.0;
        /// <summary>Simultaneous open bounties cap.</summary>
        public const int MaxOpen = 2;
        /// <summary>Daily gain while the HQ is standing.</summary>
        public const double HqPerDay = 10.0;
        /// <summary>Daily gain from a scout.</summary>
        public const double ScoutBase = 10.0;
        /// <summary>…plus this per Fieldcraft level.</summary>
        public const double ScoutPerLevel = 2.0;
        /// <summary>Per interrogated captive per day.</summary>
        public const double InterrogationPerDay = 35.0;
        /// <summary>The points cap.</summary>
        public const double Cap = 200.0;

        /// <summary>The daily rate for a dossier's situation (pure).
        /// <paramref name="scoutFieldcraft"/> is the scout's Fieldcraft level
        /// (null = no scout present).</summary>
        public static double DailyGain(bool researchDone, bool hqStanding,
            int? scoutFieldcraft, int captivesInterrogated)
        {
            // Scout and HQ gain need the research, but interrogation counts without it. HQ + scout
            // at Fieldcraft 5 + 2 captives = 10 + 20 + 70 = 100.
            double gain = 0.0;
            if (researchDone)
            {
                if (hqStanding) gain += HqPerDay;
                if (scoutFieldcraft != null)
                    gain += ScoutBase + ScoutPerLevel * System.Math.Max(0, scoutFieldcraft.Value);
            }
            // Negative counts are clamped to zero, so a bad count never drains intel.
            gain += InterrogationPerDay * System.Math.Max(0, captivesInterrogated);
            return gain;
        }
    }

    /// <summary>One bounty record.</summary>
    public sealed class Bounty
    {
        public int Id;
        public string DestKey;
        public string DestLabel;
        public string OfficerName;
        public string RevealedOn;
        public string ClaimedBy;
        public BountyStatus Status;
    }

    /// <summary>The fixed reward table.</summary>
    public static class BountyRewards
    {
        /// <summary>Captaincy credit on completion.</summary>
        public const double CaptaincyXp = 400.0;
        /// <summary>Ally standing on completion.</summary>
        public const int AllyStanding = 5;
        /// <summary>Gear cache contents.</summary>
        public static readonly (string Dec, int Count)[] Cache =
        {
            ("Components", 10),
            ("Steel", 15),
            ("Cloth", 10),
        };
    }

    /// <summary>Officer names: fixed 12×10 pools, pure function of the bounty id.</summary>
    public static class BountyNames
    {
        private static readonly string[] Given =
        {
            "Vasko", "Mara", "Dren", "Kessler", "Odile", "Bram",
            "Ilsa", "Garrow", "Teodor", "Rusk", "Selin", "Haldor",
        };

        private static readonly string[] Epithet =
        {
            "the Knife", "Ironjaw", "Ashborn", "the Quiet", "Blackhand",
            "Three-Fingers", "the Butcher", "Longshot", "Red Mara", "the Saint",
        };

        /// <summary>"Given Epithet" for a bounty id; the "Red Mara" epithet reads "the Red".</summary>
        public static string For(int seed)
        {
            // The names cycle every 120 ids. Seed 13 gives index 13 % 12 = 1 for the given name
            // and 13 / 12 = 1 for the epithet, so "Mara Ironjaw".
            int s = System.Math.Abs(seed);
            string epithet = Epithet[(s / Given.Length) % Epithet.Length];
            // Swapped so a pawn given "Mara" does not carry "Red Mara" as well.
            if (epithet == "Red Mara") epithet = "the Red";
            string given = Given[s % Given.Length];
            return given + " " + epithet;
        }
    }
}
