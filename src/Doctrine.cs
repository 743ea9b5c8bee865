using System;
using System.Collections.Generic;

namespace RankAndFile;

// ====================================================================
// CAPTAIN'S STANDING ORDERS — stance + formation.
//
// A Stance is the squad's intent (how it fights: anchored, pushing,
// dispersed...). A FormationShape is how that intent is laid out in
// space. Both are pure data + pure helpers.
// ====================================================================

/// <summary>How the squad intends to fight.</summary>
public enum Stance
{
    Hold,       // anchored defence — fire when the enemy comes
    Advance,    // push forward in a wedge
    Skirmish,   // hold cover, stay mobile / dispersed
    Bounding,   // bounding overwatch — leapfrog cell by cell
    Turtle,     // max cover, tight, low spacing
    Ambush      // hold fire until the enemy closes, then strike
}

/// <summary>Spatial layout the squad holds to.</summary>
public enum FormationShape
{
    Line,   // broad front
    Column, // deep file, in single file
    /// <summary>
    /// Each wing slot steps out and back by the same tier.
    /// </summary>
    Wedge,  // wings stepping back and out
    Loose   // grid cells
}

/// <summary>Immutable description of a stance, looked up by <see cref="Stance"/>.</summary>
public sealed class StanceDef
{
    public readonly Stance Stance;
    public readonly string Name;
    public readonly FormationShape DefaultFormation;
    public readonly double CoverWeight;
    public readonly double EngageRange;
    public readonly bool HoldFire;
    public readonly string AuraVariant;
    public readonly string Blurb;

    public StanceDef(Stance stance, string name, FormationShape formation,
        double coverWeight, double engageRange, bool holdFire,
        string auraVariant, string blurb)
    {
        this.Stance = stance;
        this.Name = name;
        this.DefaultFormation = formation;
        this.CoverWeight = coverWeight;
        this.EngageRange = engageRange;
        this.HoldFire = holdFire;
        this.AuraVariant = auraVariant;
        this.Blurb = blurb;
    }
}

/// <summary>
/// The data-driven catalogue of <see cref="StanceDef"/>s, in the enum's order.
/// </summary>
public static class StanceCatalog
{
    public static readonly StanceDef Hold = new StanceDef(
        Stance.Hold, "Hold", FormationShape.Line,
        coverWeight: 1.0, engageRange: 18.0, holdFire: false,
        auraVariant: "hold",
        blurb: "Dig in and hold ground — fire when the enemy comes into range.");

    public static readonly StanceDef Advance = new StanceDef(
        Stance.Advance, "Advance", FormationShape.Wedge,
        coverWeight: 0.4, engageRange: 26.0, holdFire: false,
        auraVariant: "advance",
        blurb: "Push forward in a wedge, pressing the enemy.");

    public static readonly StanceDef Skirmish = new StanceDef(
        Stance.Skirmish, "Skirmish", FormationShape.Loose,
        coverWeight: 0.8, engageRange: 22.0, holdFire: false,
        auraVariant: "skirmish",
        blurb: "Stay dispersed and mobile — hard to pin, hard to shell.");

    public static readonly StanceDef Bounding = new StanceDef(
        Stance.Bounding, "Bounding Overwatch", FormationShape.Column,
        coverWeight: 0.9, engageRange: 20.0, holdFire: false,
        auraVariant: "bounding",
        blurb: "Half the squad moves while half covers, leapfrogging forward.");

    public static readonly StanceDef Turtle = new StanceDef(
        Stance.Turtle, "Turtle", FormationShape.Line,
        coverWeight: 1.5, engageRange: 14.0, holdFire: false,
        auraVariant: "turtle",
        blurb: "Maximum cover, tight and dug in — short reach but hard to break.");

    public static readonly StanceDef Ambush = new StanceDef(
        Stance.Ambush, "Ambush", FormationShape.Loose,
        coverWeight: 1.2, engageRange: 10.0, holdFire: true,
        auraVariant: "ambush",
        blurb: "Hold fire in cover until the enemy is close, then strike together.");

    public static readonly IReadOnlyList<StanceDef> All = new[]
    {
        Hold, Advance, Skirmish, Bounding, Turtle, Ambush
    };

    /// <summary>Look up a def; unknown ids degrade to <see cref="Hold"/>.</summary>
    public static StanceDef Get(Stance s)
    {
        for (int i = 0; i < All.Count; i++)
            if (All[i].Stance == s) return All[i];
        // A cast value outside the enum falls back to Hold instead of throwing.
        return Hold;
    }

    /// <summary>The stance after <paramref name="s"/>, in catalogue order, wrapping.</summary>
    public static Stance Next(Stance s)
    {
        int n = All.Count;
        // This relies on the enum values being 0..5 in the same order as All. Ambush wraps to
        // Hold. Adding a stance means keeping both lists aligned.
        return (Stance)(((int)s + 1) % n);
    }
}

/// <summary>
/// PURE layout helpers — no pawns, no rendering. Everything here takes plain
/// counts and gaps and returns planar offsets.
///
/// +Z is "forward", +X is "right".
/// </summary>
public static class FormationLayout
{
    /// <summary>Default spacing between slots, in cells.</summary>
    public const double DefaultSpacing = 3.0;

    /// <summary>The largest slot tolerance, as a share of the spacing.</summary>
    public const double MaxToleranceShare = 0.45;

    /// <summary>
    /// How far a pawn may stand from its OWN slot and still be treated as
    /// standing on it.
    /// </summary>
    public const double CoverReachFromSlot = 5.0;

    /// <summary>Widest single rank of a line.</summary>
    public const int LineMaxFront = 7;

    /// <summary>
    /// Effective slot tolerance for a pawn of a given discipline: the discipline
    /// tolerance, capped at <see cref="MaxToleranceShare"/> of
    /// <paramref name="spacing"/> and never below 0.6 cells.
    /// </summary>
    public static double SlotTolerance(double disciplineTolerance,
        double spacing = DefaultSpacing)
        =>
        Math.Max(0.6, Math.Min(disciplineTolerance, MaxToleranceShare * spacing));

    /// <summary>Offsets at <see cref="DefaultSpacing"/>.</summary>
    public static Pos[] Offsets(FormationShape shape, int count)
        => Offsets(shape, count, DefaultSpacing);

    /// <summary>
    /// Offsets for <paramref name="count"/> slots, in ORDINAL order.
    /// </summary>
    /// <param name="spacing">
    /// Gap between slots, in cells. Non-positive values fall back to
    /// <see cref="DefaultSpacing"/>.
    /// </param>
    public static Pos[] Offsets(FormationShape shape, int count, double spacing)
    {
        // Zero or negative counts give an empty array, never null.
        if (count <= 0) return new Pos[0];
        if (spacing <= 0) spacing = DefaultSpacing;
        switch (shape)
        {
            case FormationShape.Line:   return Line(count, spacing);
            case FormationShape.Column: return Column(count, spacing);
            case FormationShape.Wedge:  return Wedge(count, spacing);
            case FormationShape.Loose:  return Loose(count, spacing);
            default:                    return Line(count, spacing);
        }
    }

    /// <summary>
    /// One rank: beyond <see cref="LineMaxFront"/> wide a line deepens into
    /// further ranks rather than widening.
    /// </summary>
    private static Pos[] Line(int n, double sp)
    {
        var o = new Pos[n];
        double files = sp;

        // One extra unit stands for the origin, which the front rank flanks but does not occupy.
        // For n=10 at spacing 3: units=11, rows=2, perRow=6, baseCount=5.
        int units = n + 1;
        int rows = (units + LineMaxFront - 1) / LineMaxFront;
        int perRow = (units + rows - 1) / rows;
        // The front rank grows outward from the origin, alternating left and right. n=10 gives x =
        // -3, 3, -6, 6, -9 at z=0.
        int baseCount = Math.Min(n, perRow - 1);
        for (int k = 0; k < baseCount; k++)
        {
            int tiers = k / 2 + 1;
            double side = k % 2 == 0 ? -1 : 1;
            o[k] = new Pos(side * tiers * files, 0, 0);
        }
        int placed = baseCount;
        bool round = false;
        // Each rear rank is centred, and alternate ranks take a half-gap shift so they stagger.
        // For n=10, row 1 has c=5 and is shifted 1.5: x = -4.5, -1.5, 1.5, 4.5, 7.5 at z=3.
        for (int row = 1; placed < n; row++)
        {
            int c = Math.Min(perRow, n - placed);
            // Which parity gets the half-gap flips every row, so consecutive ranks do not line up
            // file-on-file.
            bool bump = (c % 2 == 0) == round;
            double bumpx = bump ? files / 2.0 : 0.0;
            for (int i = 0; i < c; i++, placed++)
            {
                double x = (i - (c - 1) / 2.0) * files + bumpx;
                o[placed] = new Pos(x, 0, row * sp);
            }
            round = !round;
        }
        return o;
    }

    private static Pos[] Column(int n, double sp)
    {
        var o = new Pos[n];
        // Slots start one gap ahead of the origin: (0, 3), (0, 6), ... at spacing 3.
        for (int i = 0; i < n; i++)
            o[i] = new Pos(0, 0, (i + 1) * sp);
        return o;
    }

    private static Pos[] Wedge(int n, double sp)
    {
        var o = new Pos[n];
        for (int i = 0; i < n; i++)
        {
            int tier = i / 2 + 1;                 // wings first, then outward
            double side = i % 2 == 0 ? -1 : 1;    // alternate left/right
            // At spacing 3: i=0 → (-3, 3), i=1 → (3, 3), i=2 → (-6, 6). There is no slot at the
            // point itself.
            o[i] = new Pos(side * tier * sp, 0, tier * sp);
        }
        return o;
    }

    /// <summary>Loose grid: cells on a square <paramref name="cols"/>-wide grid.</summary>
    private static Pos[] Loose(int n, int cols, double sp)
    {
        var o = new Pos[n];
        for (int i = 0; i < n; i++)
        {
            int c = i % cols;
            int r = i / cols;
            // Columns are centred on x=0, and rows start one gap forward. A 12-man squad at
            // spacing 3 uses a 5.25 gap, so x = ±2.625 or ±7.875 and z = 5.25, 10.5, 15.75.
            double x = (c - (cols - 1) / 2.0) * sp;
            double z = (r + 1) * sp;
            o[i] = new Pos(x, 0, z);
        }
        return o;
    }

    /// <summary>
    /// Grid shape for the Loose (skirmish) formation with no explicit column
    /// count: columns round up to the nearest square, and the gap widens to
    /// 1.75 times the spacing, so a 12-man squad fans out as a 4×3 group.
    /// </summary>
    private static Pos[] Loose(int n, double sp)
    {
        // Skirmish scatters wider than the parade gap.
        double spacing = sp * 1.75;
        // cols = ceil(sqrt(n)): n=9→3, 12→4, 16→4, 25→5, 36→6.
        int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n)));
        return Loose(n, cols, spacing);
    }
}
