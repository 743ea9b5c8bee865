/*
 * Mutable tunables read by OfficerSpawn, RetinuePlanner and BreakCheck, each of which substitutes
 * a default instance when passed null.
 */
namespace RankAndFile;

/// The tunables for enemy officers, their retinues and the break checks.
public sealed class OfficerRuleset
{
    /// <summary>
    /// Left at 0, every raid tier, tier 0 included, gets a 2IC.
    /// </summary>
    public int SecondFromTier;
    public double BreakBase;
    public int MinRaidSizeForOfficer = 8;
    public double SpawnChancePerPawn = 0.03;
    public double SpawnChanceCap = 0.6;
    /// <summary>
    /// With the defaults, a raid of 20 reaches tier (20-8)/6 = 2.
    /// </summary>
    public int RaidPawnsPerTier = 6;
    public int MaxTier = 4;
    public int StandardFromTier = 4;
    public int GuardBase = 2;
    public int GuardMax = 6;
    public double CasualtyWeight = 0.5;
    public double MoraleWeight = 0.45;
    public double VeterancyResist = 0.4;
    public double GuardResist = 0.15;
    public double MaxBreakChance = 0.95;
    public double BerserkShare = 0.15;
    public double OfficerHpMult = 3.0;
    public double OfficerArmorMult = 1.6;
    public double GuardHpMult = 1.6;
}
