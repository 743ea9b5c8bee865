namespace RankAndFile
{
    /// <summary>
    /// Command pool tuning: per-rank max, regen per second (out of combat), regen
    /// halved (×0.5) in combat, the Quartermaster perk's +50% regen, and HQ's
    /// regen factor. Pure (static, no instances).
    /// </summary>
    public static class CommandPolicy
    {
        public const string QuartermasterPerk = "quartermaster";
        private const double QuartermasterRegenMult = 1.5;
        private const double InCombatRegenMult = 0.5;

        /// <summary>
        /// Ranks outside the six listed, and a null record, get a zero pool; CommandTick then holds
        /// such an officer's Command at 0.
        /// </summary>
        public static double MaxFor(CaptainRecord rec) =>
            rec == null ? 0.0
            : rec.Rank == Rank.Corporal ? 20.0
            : rec.Rank == Rank.Sergeant ? 30.0
            : rec.Rank == Rank.StaffSergeant ? 38.0
            : rec.Rank == Rank.Lieutenant ? 45.0
            : rec.Rank == Rank.Captain ? 60.0
            : rec.Rank == Rank.Commander ? 90.0 : 0.0;

        private static double BaseRegenPerSecond(Rank r) =>
            r == Rank.Corporal ? 2.0
            : r == Rank.Sergeant ? 2.5
            : r == Rank.StaffSergeant ? 2.8
            : r == Rank.Lieutenant ? 3.0
            : r == Rank.Captain ? 3.5
            : r == Rank.Commander ? 4.5 : 0.0;

        /// <summary>Command/sec for a captain: rank base, ×1.5 with the
        /// Quartermaster perk, ×0.5 in combat, scaled by the HQ regen factor
        /// while their side holds HQ.</summary>
        public static double RegenPerSecond(CaptainRecord rec, bool inCombat, bool hqPresent)
        {
            // The multipliers stack: a Captain with the perk, in combat, gets 3.5 × 1.5 × 0.5 =
            // 2.625 per second before the HQ factor.
            if (rec == null) return 0.0;
            var r = BaseRegenPerSecond(rec.Rank);
            // An unlisted rank has no base rate, so the perk and HQ factor are never applied to
            // it.
            if (r <= 0.0) return 0.0;
            if (HasQuartermaster(rec)) r *= QuartermasterRegenMult;
            if (inCombat) r *= InCombatRegenMult;
            return r * StructurePolicy.HqRegenFactor(hqPresent);
        }

        public static bool HasQuartermaster(CaptainRecord rec)
        {
            if (rec == null) return false;
            // Perk ids match by exact ordinal string equality, so a differently cased id does not
            // count.
            for (var i = 0; i < rec.PerkIds.Count; i++)
                if (rec.PerkIds[i] == QuartermasterPerk) return true;
            return false;
        }
    }
}
