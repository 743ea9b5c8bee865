using System;

namespace RankAndFile;

/// <summary>Result of feeding XP into a squad's (or captain's) meter.</summary>
public struct XpGrant
{
    public int OldLevel;
    public int NewLevel;
    public int PointsGained;     // perk points awarded by this grant
    public double DebtPaid;

    /// <summary>
    /// This is false both for an unchanged level and for a grant that lowers it.
    /// </summary>
    public bool LeveledUp => NewLevel > OldLevel;
}

/// <summary>
/// The shared leveling curve. Pure maths: levels, thresholds, progress
/// fraction, perk-point entitlement.
/// </summary>
public static class Leveling
{
    public const int MaxLevel = 20;

    // Block n (level n→n+1) costs Base + Step·n XP.
    public const double Base = 300.0;
    public const double Step = 150.0;

    // One perk point per LevelsPerPoint levels.
    public const int LevelsPerPoint = 2;

    /// <summary>Total XP at which a level is reached. L(0) = 0.</summary>
    public static double XpForLevel(int level)
    {
        if (level <= 0) return 0.0;
        // Levels above the cap are clamped, so XpForLevel(25) equals XpForLevel(20).
        if (level > MaxLevel) level = MaxLevel;
        double t = 0.0;
        // This is the sum of a linear series, Base·L + Step·L(L−1)/2. For example L(1)=300,
        // L(2)=750, L(3)=1350.
        for (int n = 0; n < level; n++) t += Base + Step * n;
        return t;
    }

    /// <summary>Highest level a total reaches, capped at MaxLevel.</summary>
    public static int LevelFor(double totalXp)
    {
        if (totalXp <= 0.0) return 0;
        // Each pass recomputes the full sum; with a cap of 20 that is at most about 210 additions.
        for (int n = 0; n < MaxLevel; n++)
            if (totalXp < XpForLevel(n + 1)) return n;
        return MaxLevel;
    }

    /// <summary>Progress inside the current level, 0..1 (1 at the cap).
    /// `intoLevel`/`span` are the raw deltas for a "built/needed XP" readout.</summary>
    public static double FractionIntoLevel(double totalXp, out int level, out double intoLevel, out double span)
    {
        level = LevelFor(totalXp);
        double floor = XpForLevel(level);
        // At the cap, the raw deltas are zeroed so a readout never shows a span toward level 21.
        if (level >= MaxLevel)
        {
            intoLevel = 0.0;
            span = 0.0;
            return 1.0;
        }
        double next = XpForLevel(level + 1);
        span = next - floor;
        intoLevel = Math.Max(0.0, totalXp - floor);
        return span > 0.0 ? Math.Max(0.0, Math.Min(1.0, intoLevel / span)) : 0.0;
    }

    /// <summary>Total perk points earned by `level`, with the level capped
    /// at MaxLevel.</summary>
    public static int PerkPointsAt(int level)
    {
        if (level <= 0) return 0;
        if (level > MaxLevel) level = MaxLevel;
        // Integer division rounds down: level 5 gives 2 points, and level 20 gives the most, 10.
        return level / LevelsPerPoint;
    }
}
