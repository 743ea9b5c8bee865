namespace RankAndFile;

/// What a spawned enemy formation fields, given how large the raid that led to it was.
public struct RetinuePlan
{
    public int EliteCount;     // guards
    public bool HasSecond;     // does a 2IC ride
    public int GearTier;       // the raid's tier

    public RetinuePlan(int eliteCount, bool hasSecond, int gearTier)
    { EliteCount = eliteCount; HasSecond = hasSecond; GearTier = gearTier; }
}

public static class RetinuePlanner
{
    /// The retinue grows with the raid's tier, between `GuardBase` and `GuardMax`.
    /// `raidTier` is `OfficerSpawn.TierFor(raidSize)`.
    public static RetinuePlan For(int raidTier, OfficerRuleset rules)
    {
        rules ??= new OfficerRuleset();
        if (raidTier < 0) raidTier = 0;
        int elite = rules.GuardBase + raidTier;
        // This guard only matters if GuardBase is negative relative to the tier. The tier itself
        // is already at least 0.
        if (elite < rules.GuardBase) elite = rules.GuardBase;
        if (elite > rules.GuardMax) elite = rules.GuardMax;
        // With SecondFromTier left at 0, every raid fields a 2IC.
        bool second = raidTier >= rules.SecondFromTier;
        return new RetinuePlan(elite, second, raidTier);
    }
}
