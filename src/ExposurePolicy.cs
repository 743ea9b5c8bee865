using System;

namespace RankAndFile;

/// Shock for a fired-upon pawn. The squad's resilience divides the base shock, and the result is bounded
/// both ways.
public static class ExposurePolicy
{
    public const double BaseShock = 0.25;
    public const double MinShock = 0.05;
    public const double MaxShock = 0.35;

    /// A veteran squad's relief, and a drilled one's.
    public const double VeteranRelief = 0.05;
    public const double DrilledRelief = 0.03;

    /// The suppression one volleying cause applies before the resilience division.
    public const double SuppressionIntensity = 2.0;

    public const double CooldownSeconds = 20.0;

    /// Shock for one volleying cause at a pawn. `mood01` is how the victim is already feeling (0..1);
    /// NaN (no mind) neutralises the multiplier.
    public static double ShockFor(Rank rank, int captaincyLevel, bool veteranSquad, bool drilled,
        double mood01, bool fireAndCover = false)
    {
        // The squad's resilience divides the shock before the flat reliefs are subtracted. Reliefs
        // therefore matter more for resilient squads.
        double shock = BaseShock / SuppressionPolicy.Resilience(rank, captaincyLevel);
        if (veteranSquad) shock -= VeteranRelief;
        // Fire and cover gives stronger relief than the drill bonus, and excludes it.
        if (fireAndCover) shock -= DrillEffects.FireAndCoverRelief;
        else if (drilled) shock -= DrilledRelief;
        if (!double.IsNaN(mood01))
        {
            if (mood01 < 0.4) shock *= 1.3;       // already shaken — shot at again hurts more
            else if (mood01 > 0.7) shock *= 0.8;  // steady pawn shrugs a bit
        }
        // The clamp runs last, so a heavily relieved pawn still takes at least MinShock.
        return Math.Max(MinShock, Math.Min(MaxShock, shock));
    }

    /// The suppression one volleying cause puts on a pawn, divided by the squad's resilience.
    public static double SuppressionFor(Rank rank, int captaincyLevel) =>
        SuppressionIntensity / SuppressionPolicy.Resilience(rank, captaincyLevel);
}
