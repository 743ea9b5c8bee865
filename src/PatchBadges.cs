/*
 * Builds unit patch badges as Godot controls. Badge picks its accent or steel colours from Earned,
 * lays down cloth through AddCloth (a fill, a rim and a stitch line traced on a second outline),
 * then adds what the Kind calls for: chevrons and a mark, a star and a mark, or an Emblem. Emblem
 * is keyed by the enum name, or by "tree:" plus the mark for service trees. Strip lines the badges
 * up with earned ones first, and an unearned badge is faded as a whole through Modulate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace RankAndFile;

/// <summary>Unit heraldry: a cloth shield or tab with a rim and stitch, and inside it the device drawn over
/// the outline SquadPatches designs. Pure Controls and Polygon2Ds, so every badge stays crisp at any scale.</summary>
internal static class PatchBadges
{
    private static readonly Color Cloth = new(0.085f, 0.095f, 0.085f);

    /// <param name="h">Height; 34×40 by default.</param>
    internal static Control Badge(PatchView p, float w = 34, float h = 40)
    {
        var box = new Control
        {
            CustomMinimumSize = new Vector2(w, h),
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = Tooltip(p)
        };
        // Earned patches use the accent colour for the device, rim and stitch; unearned ones use
        // steel. The stitch is made translucent in both cases.
        Color device = p.Earned ? MilStyle.Accent : MilStyle.Steel;
        Color stitch = p.Earned ? MilStyle.Accent with { A = 0.45f } : MilStyle.Steel with { A = 0.6f };
        Color rim = p.Earned ? MilStyle.Accent : MilStyle.Steel;

        switch (p.Kind)
        {
            case PatchKind.Veteran: // the shield with three chevrons.
                // The outline built with 3.5 in place of 0 is the one traced as stitching inside
                // the rim.
                AddCloth(box, SquadPatches.Shield(w, h, 0), SquadPatches.Shield(w, h, 3.5), p.Earned, rim, stitch);
                for (int k = 0; k < 3; k++)
                    box.AddChild(Line(SquadPatches.Chevron(w / 2f, h * (0.42 + 0.11 * k), w * 0.25, h * 0.095), device, 2.4f, false));
                // The mark label spans y = 1 to 0.36·h, above the chevrons.
                box.AddChild(Mark(p.Mark, w, 1, h * 0.36f, device, 10));
                break;
            case PatchKind.ForeignService: // the tab with a star.
                AddCloth(box, SquadPatches.Tab(w, h, 7, 0), SquadPatches.Tab(w, h, 7, 3.5), p.Earned, rim, stitch);
                var star = new Polygon2D
                {
                    Color = device,
                    Antialiased = true,
                    Polygon = Pts(SquadPatches.Star(w / 2f, h * 0.36, w * 0.22, w * 0.09))
                };
                box.AddChild(star);
                // A null or empty mark shows a dash. Earned text is drawn in ink; unearned text is
                // drawn in steel.
                box.AddChild(Mark(string.IsNullOrEmpty(p.Mark) ? "—" : p.Mark, w, h * 0.58f, h * 0.34f,
                              p.Earned ? MilStyle.Ink : MilStyle.Steel, 11));
                break;
            default: // Holdfast and the service trees share the shield; other honours wear a tab.
                if (p.Kind == PatchKind.Holdfast || p.Kind == PatchKind.Tree)
                    AddCloth(box, SquadPatches.Shield(w, h, 0), SquadPatches.Shield(w, h, 3.5), p.Earned, rim, stitch);
                else
                    AddCloth(box, SquadPatches.Tab(w, h, 7, 0), SquadPatches.Tab(w, h, 7, 3.5), p.Earned, rim, stitch);
                // The emblem, not the lettering, is the patch. Tree badges draw their trade's device;
                // the other honours draw their own.
                Emblem(box, p.Kind == PatchKind.Tree ? "tree:" + p.Mark : p.Kind.ToString(), w, h, device);
                break;
        }
        // Modulate multiplies every child's colour, so an unearned badge is drawn at 60% opacity
        // on top of its steel colouring.
        if (!p.Earned) box.Modulate = new Color(1, 1, 1, 0.6f);
        return box;
    }

    /// <summary>An emblem drawn on a patch, in control space within a w×h box. Geometry is laid out on the mockup's
    /// 100×112 patch, scaled to the box.</summary>
    private static void Emblem(Control box, string key, float w, float h, Color c)
    {
        // Coordinates are authored on a 100×112 grid. For the default 34×40 badge, sx = 0.34 and
        // sy ≈ 0.357, so P(50, 56) lands at (17, 20).
        float sx = w / 100f, sy = h / 112f;
        Vector2 P(float x, float y) => new(x * sx, y * sy);
        void Rect(float x, float y, float rw, float rh)
        {
            box.AddChild(new Polygon2D { Color = c, Polygon = new[] { P(x, y), P(x + rw, y), P(x + rw, y + rh), P(x, y + rh) } });
        }
        void Ring(float cx, float cy, float r, float t)
        {
            // Ring thickness scales with sx alone, so a ring's stroke follows the badge width but
            // not its height.
            var rim = new Line2D { Width = t * sx, DefaultColor = c, Antialiased = true, Closed = true };
            var pts = new Vector2[28];
            for (int k = 0; k < 28; k++)
            {
                double a = k * Math.PI * 2 / 28;
                pts[k] = P(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
            }
            rim.Points = pts;
            box.AddChild(rim);
        }
        void Blob(float cx, float cy, float r)
        {
            var pts = new Vector2[16];
            for (int k = 0; k < 16; k++)
            {
                double a = k * Math.PI * 2 / 16;
                pts[k] = P(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
            }
            box.AddChild(new Polygon2D { Color = c, Polygon = pts, Antialiased = true });
        }
        // Takes grid-space pairs and fills them as a single polygon in the emblem colour.
        void Poly(params (float, float)[] p) => box.AddChild(new Polygon2D { Color = c, Antialiased = true, Polygon = p.Select(q => P(q.Item1, q.Item2)).ToArray() });

        // Matching is exact and case-sensitive; any key without a case gets the star fallback.
        switch (key)
        {
            case "Unbroken":
                Ring(50, 54, 15.5f, 7);
                Rect(47, 27, 6, 9);
                break;
            case "NoOneLeftBehind":
                // Three figures, each a head blob over a body rectangle, stand at x = 32, 50 and
                // 68, with a base bar beneath them.
                foreach (float ox in new[] { 32f, 50f, 68f }) { Blob(ox, 38, 6); Rect(ox - 6, 47, 12, 26); }
                Rect(22, 78, 56, 4);
                break;
            case "Holdfast":
                Rect(34, 26, 4, 52);
                Poly((38, 28), (70, 34), (38, 48));
                Rect(28, 76, 16, 4);
                break;
            case "DrilledUnit":
                Ring(50, 50, 18, 4);
                Ring(50, 50, 9, 4);
                Blob(50, 50, 3.5f);
                Rect(26, 78, 48, 4);
                break;
            case "tree:marksman":   // crosshairs
                Ring(50, 52, 15.5f, 5);
                Blob(50, 52, 3.5f);
                Rect(47.5f, 26, 5, 13);
                Rect(47.5f, 65, 5, 13);
                Rect(24, 49.5f, 13, 5);
                Rect(63, 49.5f, 13, 5);
                break;
            case "tree:warblade":   // crossed blades
                Poly((30, 28), (35, 26), (70, 70), (66, 74));
                Poly((70, 28), (65, 26), (30, 70), (34, 74));
                Rect(25, 70, 16, 5);
                Rect(59, 70, 16, 5);
                break;
            case "tree:warden":     // a battlement
                // A single sixteen-point outline traces three merlons with two gaps between them.
                Poly((30, 76), (30, 44), (36, 44), (36, 36), (43, 36), (43, 44), (47, 44), (47, 36), (53, 36), (53, 44), (57, 44), (57, 36), (64, 36), (64, 44), (70, 44), (70, 76));
                break;
            default:                // a blank star, for a code the client doesn't know yet
                Ring(50, 52, 20.5f, 3);
                Poly((50, 33), (55.3f, 46.7f), (69, 52), (55.3f, 57.3f), (50, 71), (44.7f, 57.3f), (31, 52), (44.7f, 46.7f));
                break;
        }
    }

    /// <summary>The formed squad's chest view: badges in a row, earned ones first.</summary>
    internal static Control Strip(IEnumerable<PatchView> patches, float w = 30, float h = 35)
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 5);
        // A null sequence yields an empty row. OrderBy is stable, so earned and unearned badges
        // each keep their input order.
        foreach (var p in (patches ?? Enumerable.Empty<PatchView>()).OrderBy(x => x.Earned ? 0 : 1))
            row.AddChild(Badge(p, w, h));
        return row;
    }

    internal static string Tooltip(PatchView p)
        => p.Earned ? p.Name + "\n" + p.Detail
                    : p.Name + " — NOT YET EARNED\n" + p.Reason + "\n" + p.Detail;

    private static void AddCloth(Control box, List<(double, double)> outer, List<(double, double)> inner, bool earned, Color rim, Color stitch)
    {
        // Children draw in the order they are added, so the fill goes first, then the rim, then
        // the stitch on top. The rim is thicker when earned.
        box.AddChild(new Polygon2D { Color = Cloth, Polygon = Pts(outer), Antialiased = true });
        box.AddChild(Line(outer, rim, earned ? 2f : 1.4f, true));
        box.AddChild(Line(inner, stitch, 1f, true));
    }

    /// <summary>
    /// Sharp joints keep the corners of shield and tab outlines pointed.
    /// </summary>
    private static Line2D Line(List<(double, double)> pts, Color c, float width, bool closed)
        => new() { Width = width, DefaultColor = c, Antialiased = true, Closed = closed,
                   JointMode = Line2D.LineJointMode.Sharp, Points = Pts(pts) };

    private static Label Mark(string text, float w, float y, float hgt, Color c, int size)
    {
        // A null mark becomes an empty label rather than being passed on.
        var lbl = MilStyle.MonoLabel(text ?? "", c, size, true);
        lbl.HorizontalAlignment = HorizontalAlignment.Center;
        lbl.VerticalAlignment = VerticalAlignment.Center;
        lbl.Position = new Vector2(0, y);
        lbl.Size = new Vector2(w, hgt);
        lbl.MouseFilter = Control.MouseFilterEnum.Ignore;
        return lbl;
    }

    /// <summary>
    /// Narrows the SquadPatches double pairs to the float vectors Godot draws with.
    /// </summary>
    private static Vector2[] Pts(List<(double, double)> pts)
        => pts.Select(p => new Vector2((float)p.Item1, (float)p.Item2)).ToArray();
}
