namespace RankAndFile;

/// Morale for enemy formations: the officer's death shocks the retinue, a 2IC softens it, and the
/// colours steady or shake them further.
public static class HostileMorale
{
    /// Colours still standing steady the retinue.
    public const double StandardSteady = 0.25;

    /// Lost colours shock it.
    public const double StandardLostShock = 0.35;

    /// Officer alive: 0. Officer dead, 2IC alive: 0.5. Both dead: 1.0. Standing colours subtract the
    /// steady bonus, lost colours add the shock; the result is clamped to 0..1.
    public static double Penalty(MoraleContext ctx)
    {
        // The Standing bonus can cancel the whole penalty while the officer lives. For example, 0
        // - 0.25 clamps to 0.
        double p = ctx.OfficerAlive ? 0.0 : ctx.SecondAlive ? 0.5 : 1.0;
        if (ctx.Colours == ColoursState.Standing) p -= StandardSteady;
        else if (ctx.Colours == ColoursState.Lost) p += StandardLostShock;
        return p < 0 ? 0 : p > 1 ? 1 : p;
    }

    /// Checks are needed once the officer is down or the colours are lost.
    public static bool NeedsChecks(MoraleContext ctx) => !ctx.OfficerAlive || ctx.Colours == ColoursState.Lost;

    /// The officer is down and the 2IC is carrying the command.
    public static bool RunningOnSecond(MoraleContext ctx) => !ctx.OfficerAlive && ctx.SecondAlive;
}
