/*
 * Checks the pure rule helpers with fixed inputs: level thresholds and the level cap, the
 * near-miss test on a closest approach, and how the retinue grows with tier.
 */
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// The pure rules the officer, combat and retinue jobs rest on.
public class RulesTests
{
    [Fact]
    public void LevelingThresholdsAndCap()
    {
        Assert.Equal(750.0, Leveling.XpForLevel(2));
        Assert.Equal(1, Leveling.LevelFor(749.9));
        Assert.Equal(2, Leveling.LevelFor(750.0));
        Assert.Equal(Leveling.MaxLevel, Leveling.LevelFor(1e9));
        // Past the cap the fraction reads as full, and both the progress into the level and its
        // span come back as zero, so their sum is zero.
        Assert.Equal(1.0, Leveling.FractionIntoLevel(1e9, out _, out double into, out double span));
        Assert.Equal(0.0, into + span);
        Assert.Equal(2, Leveling.PerkPointsAt(5));
        Assert.Equal(10, Leveling.PerkPointsAt(25));
    }

    [Fact]
    public void NearMissNeedsAPassWithinTheRingButOutsideTheBody()
    {
        // Each later case changes one argument of this first call, either 1.0 to 0.2 or 10 to -5,
        // and either change alone turns the near miss off.
        var (dist, t) = NearMissPolicy.Closest(0, 1, -10, 0, 1, 10, 1.0, 1, 0);
        Assert.True(NearMissPolicy.IsNearMiss(dist, t));
        (dist, t) = NearMissPolicy.Closest(0, 1, -10, 0, 1, 10, 0.2, 1, 0);
        Assert.False(NearMissPolicy.IsNearMiss(dist, t));
        (dist, t) = NearMissPolicy.Closest(0, 1, -10, 0, 1, -5, 1.0, 1, 0);
        Assert.False(NearMissPolicy.IsNearMiss(dist, t));
    }

    [Fact]
    public void RetinueGrowsWithTierUpToTheGuardMax()
    {
        var rules = new OfficerRuleset { SecondFromTier = 2 };
        Assert.Equal(new RetinuePlan(2, false, 0), RetinuePlanner.For(-3, rules));
        Assert.Equal(new RetinuePlan(5, true, 3), RetinuePlanner.For(3, rules));
        Assert.Equal(6, RetinuePlanner.For(9, rules).EliteCount);
    }
}
