namespace RankAndFile;

/// Officer presence and retinue scale to the size of the raid — never a flat rate.
public static class OfficerSpawn
{
    /// How deep this raid reached: 0 in a raid too small to field an officer, else 0..MaxTier, one step
    /// per `RaidPawnsPerTier` pawns above the minimum.
    public static int TierFor(int raidSize, OfficerRuleset rules)
    {
        rules ??= new OfficerRuleset();
        if (raidSize < rules.MinRaidSizeForOfficer || rules.RaidPawnsPerTier <= 0) return 0;
        // Example with the defaults: a raid of 20 pawns gives (20-8)/6 = 2, and 32 or more pawns
        // reaches MaxTier 4.
        int tier = (raidSize - rules.MinRaidSizeForOfficer) / rules.RaidPawnsPerTier;
        if (tier < 0) tier = 0;
        if (tier > rules.MaxTier) tier = rules.MaxTier;
        return tier;
    }

    /// The per-raid chance: linear in raid size, capped. 0 below the minimum — no officer in a skirmish.
    public static double Chance(int raidSize, OfficerRuleset rules)
    {
        rules ??= new OfficerRuleset();
        if (raidSize < rules.MinRaidSizeForOfficer) return 0;
        // The chance is linear in the full raid size, not the size above the minimum. 8 pawns give
        // 0.24, and 20 or more hit the 0.6 cap.
        double c = rules.SpawnChancePerPawn * raidSize;
        return c > rules.SpawnChanceCap ? rules.SpawnChanceCap : c;
    }

    /// A raid below `StandardFromTier` fields no standard.
    public static bool FieldsStandard(int tier, OfficerRuleset rules)
    {
        rules ??= new OfficerRuleset();
        return tier >= rules.StandardFromTier;
    }

    /// The roll half, split out so it can be tested without a world. `roll01` is uniform in [0,1).
    public static bool ShouldSpawn(int raidSize, double roll01, OfficerRuleset rules) =>
        roll01 < Chance(raidSize, rules);
}
