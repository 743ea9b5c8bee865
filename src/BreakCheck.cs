namespace RankAndFile;

/// The veterancy x morale break test. A veteran holds longer; the same pawn with a worse roll still breaks,
/// which is why the weight is a tunable on `OfficerRuleset`, never a flag.
///
/// Deterministic: all rolls are passed in.
public static class BreakCheck
{
    /// The chance this pawn breaks. `veterancy01` is clamped to 0..1; `isGuard` subtracts the guard resist.
    public static double Chance(MoraleContext ctx, double veterancy01, bool isGuard, OfficerRuleset rules)
    {
        rules ??= new OfficerRuleset();
        double v = veterancy01 < 0 ? 0 : veterancy01 > 1 ? 1 : veterancy01;
        double c = rules.BreakBase
                 + rules.CasualtyWeight * ctx.CasualtyFraction
                 + rules.MoraleWeight * HostileMorale.Penalty(ctx)
                 - rules.VeterancyResist * v;
        if (isGuard) c -= rules.GuardResist;
        if (c < 0) c = 0;
        // Clamping happens after the guard resist, so the cap binds on the final value.
        if (c > rules.MaxBreakChance) c = rules.MaxBreakChance;   // the staunchest still isn't immune
        return c;
    }

    /// At or past `chance` the pawn holds. Below it, the lower part of the band flees and the top
    /// `BerserkShare` of it goes berserk. Pure.
    public static BreakOutcome Resolve(double chance, double roll01, OfficerRuleset rules)
    {
        rules ??= new OfficerRuleset();
        if (roll01 >= chance) return BreakOutcome.Hold;
        // Example: with chance=0.4 and BerserkShare=0.15, cut=0.34. Rolls below 0.34 flee, rolls
        // in 0.34..0.4 go berserk, and the rest hold.
        double cut = chance * (1.0 - rules.BerserkShare);
        return roll01 < cut ? BreakOutcome.Flee : BreakOutcome.Berserk;
    }

    public static BreakOutcome Resolve(MoraleContext ctx, double veterancy01, bool isGuard,
        double roll01, OfficerRuleset rules) =>
        Resolve(Chance(ctx, veterancy01, isGuard, rules), roll01, rules);
}
