namespace RankAndFile;

/// <summary>
/// The pure core of squad-mode rules (disciplined soldiers). A managed squad
/// member's discipline is computed each tick from scene facts — his Captaincy, his
/// rank, whether the squad captain is within his aura radius, how suppressed he is —
/// and decides whether he holds under fire and how tightly he keeps his formation
/// point. No Ascent type: the port takes scene values as parameters and unit-tests
/// the math.
/// </summary>
public static class DisciplinePolicy
{
    /// <summary>Drilled soldiers get a flat bonus toward the ceiling.</summary>
    public const double DrilledBonus = 0.1;

    /// <summary>
    /// A chain of command: a flat bonus while the squad has one; also the
    /// per-point weight of the rank's steadiness.
    /// </summary>
    public const double ChainOfCommandBonus = 0.05;

    /// <summary>The discipline at or above which a soldier holds under fire.</summary>
    public const double HoldsUnderFireCutoff = 0.5;

    /// <summary>
    /// Veterancy: a flat bonus for a soldier whose squad has been through
    /// it. Tunable (the wizard's squad-editor slider).
    /// </summary>
    public static double VeteranBonus = 0.05;

    /// <summary>
    /// A soldier's discipline 0..1. Linear from 0.25 at Captaincy 0 to 0.75 at
    /// Captaincy 20, plus <see cref="ChainOfCommandBonus"/> × the rank's steadiness,
    /// plus 0.15 while the captain is within the aura radius, plus the drill,
    /// chain-of-command and veteran bonuses, minus 0.4 × the soldier's suppression
    /// (0 calm, 1 fully suppressed) and minus any morale shock. Clamped to [0, 1].
    /// </summary>
    public static double Compute(int captaincyLevel, Rank rank, bool inAura, double suppression01,
        bool drilled = false, bool chainOfCommand = false, bool veteran = false,
        double moraleShock = 0.0)
        => ComputeAll(captaincyLevel, rank, inAura, suppression01, drilled, chainOfCommand,
            veteran, moraleShock, 0.0);

    /// <summary>
    /// ComputeAll with the proud band: decorations lift the ceiling like drill
    /// does. Positive only — a non-positive band adds nothing. Compute passes 0, so
    /// every existing caller keeps its value.
    /// </summary>
    public static double ComputeAll(int captaincyLevel, Rank rank, bool inAura,
        double suppression01, bool drilled, bool chainOfCommand, bool veteran,
        double moraleShock, double decorations)
    {
        int lvl = captaincyLevel < 0 ? 0 : captaincyLevel > Leveling.MaxLevel ? Leveling.MaxLevel : captaincyLevel;
        double supp = suppression01 < 0 ? 0 : suppression01 > 1 ? 1 : suppression01;
        // The base runs from 0.25 to 0.75; for example, Captaincy 10 gives 0.25 + 0.5 × 0.5 = 0.5.
        double d = 0.25 + 0.5 * (lvl / (double)Leveling.MaxLevel);
        // the rank's steadiness
        d += ChainOfCommandBonus * RankInfo.Steadiness(rank);
        if (inAura) d += 0.15;
        if (drilled) d += DrilledBonus;
        if (chainOfCommand) d += ChainOfCommandBonus;
        if (veteran) d += VeteranBonus;
        // A zero or negative decorations value is ignored, so passing 0 from Compute changes
        // nothing.
        if (decorations > 0) d += decorations;
        // Full suppression costs 0.4; a soldier at 0.5 with suppression 1 falls to 0.1 before the
        // clamp.
        d -= 0.4 * supp;
        // surprise: a fresh casualty in the squad drops discipline
        // DURING the morale-shock window, so the squad visibly shakes even in
        // the same frame the hurt-aura notices — then the value reverts when
        // the shock ends (discipline is a per-tick transient in squad mode, so
        // no stickiness to unwind).
        if (moraleShock > 0) d -= moraleShock;
        // Clamping happens only once at the end, so bonuses can offset penalties before the range
        // is applied.
        return d < 0 ? 0 : d > 1 ? 1 : d;
    }

    /// <summary>
    /// The cut-off half of the discipline curve: true when the soldier's
    /// discipline is at least 0.5 — he holds under fire rather than breaking. The
    /// caller gates on the capability itself (PlayingSquad.IsManaged).
    /// </summary>
    public static bool HoldsUnderFire(double discipline) => discipline >= HoldsUnderFireCutoff;

    /// <summary>
    /// Formation tolerance: how far (m, center-to-center) a soldier holds
    /// from his assignment point before his CHOICES defer to keeping the ring.
    /// Discipline 1 holds the ring at 1.0 m; a mediocre 0.45 about
    /// 2.4 m; the floor (0) 3.5 m.
    /// </summary>
    public static double FormationTolerance(double discipline)
    {
        double d = discipline < 0 ? 0 : discipline > 1 ? 1 : discipline;
        // For example, discipline 0.45 gives 3.5 − 1.125 = 2.375 m, and discipline 1 gives 1.0 m.
        return 3.5 - 2.5 * d;
    }
}
