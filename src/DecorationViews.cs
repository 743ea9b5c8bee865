/*
 * Builds Godot controls for a decoration: Ribbon lays the catalog's stripes out as ColorRects,
 * frames them with a translucent one-pixel border and centres the count's star devices on top.
 * Medal draws the same stripes as polygons cut to a point, then a metal link and a pendant chosen
 * by the decoration's Pendant value. Both put a Tip tooltip on a root that stops the mouse, while
 * their children ignore it. P, Circle, Leaf and Star produce the polygon points; Star reuses the
 * outline from SquadPatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace RankAndFile;

/// <summary>How a decoration is drawn: ColorRect stripes on a 1px border, star devices,
/// a suspended ribbon with a pendant — the mockup's geometry.</summary>
internal static class DecorationViews
{
    private static Color Hex(string h) => new(h);

    /// <summary>The worn ribbon.</summary>
    internal static Control Ribbon(DecorationDef d, int count, int drillFocus, float w = 60, float h = 18)
    {
        // The drill centre is only looked up for the "drill" decoration with a non-negative focus;
        // every other case hands Stripes a null.
        string drill = d.Id == "drill" && drillFocus >= 0 ? DecorationCatalog.DrillCentre(drillFocus) : null;
        var row = new Control { CustomMinimumSize = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Stop,
                                TooltipText = Tip(d, count, drillFocus) };
        // Each stripe is widened by half a pixel so it overlaps its neighbour rather than leaving
        // a seam at fractional positions.
        foreach (var (x, ww, c) in DecorationCatalog.Stripes(d, w, drill))
            row.AddChild(new ColorRect { Color = Hex(c), Position = new Vector2((float)x, 0), Size = new Vector2((float)ww + 0.5f, h),
                                         MouseFilter = Control.MouseFilterEnum.Ignore });
        // The border is added after the stripes so it draws over them; its fill is fully
        // transparent and its edge is 60% black.
        var border = new Panel { Size = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Ignore };
        var fr = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0), BorderColor = new Color(0, 0, 0, 0.6f) };
        fr.SetBorderWidthAll(1);
        fr.SetCornerRadiusAll(0);
        border.AddThemeStyleboxOverride("panel", fr);
        row.AddChild(border);
        // The count's devices, centred on the ribbon.
        var (stars, bars) = DecorationCatalog.Devices(count);
        // Silver stars come first, then bronze. With h = 18, pr = 5.76 and stride = 13.248; for
        // three devices on w = 60, px0 = 30 − 13.248 = 16.752, giving centres at 16.752, 30 and
        // 43.248. A total of zero draws nothing.
        int total = stars + bars;
        float pr = h * 0.32f, stride = pr * 2.3f;
        float px0 = w / 2f - (total - 1) * stride / 2f;
        for (int k = 0; k < total; k++)
            row.AddChild(Star(new Vector2(px0 + k * stride, h / 2f), pr, k < stars ? Hex(DecorationCatalog.Silver) : Hex(DecorationCatalog.Bronze)));
        return row;
    }

    /// <summary>The suspended medal: a ribbon drop cut to a point, a metal link and the pendant below.</summary>
    internal static Control Medal(DecorationDef d, float w = 40, float h = 56)
    {
        var medal = new Control { CustomMinimumSize = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Stop,
                                  TooltipText = Tip(d, 1, -1) };
        // Yb gives the ribbon's lower edge at x, running linearly from dh at both sides to dh +
        // tip at the centre. With w = 40 and h = 56: dh = 23.52, tip = 5.6, so Yb(0) = 23.52,
        // Yb(20) = 29.12 and Yb(40) = 23.52.
        float dh = h * 0.42f, tip = h * 0.1f;
        float Yb(float x) => dh + (x <= w / 2f ? x / (w / 2f) : (w - x) / (w / 2f)) * tip;
        foreach (var (x, ww, c) in DecorationCatalog.Stripes(d, w, null))
        {
            // The right edge overlaps the next stripe by 0.3; Math.Min keeps its Yb inside the
            // ribbon, because past w the formula would climb above dh.
            float x2 = (float)x, w2 = (float)(x + ww) + 0.3f;
            var pts = new List<Vector2> { new(x2, 0), new(w2, 0), new(w2, Yb(Math.Min(w2, w))) };
            // A stripe that straddles the centre gets the point as an extra vertex, so the cut
            // stays a V rather than a flat chord.
            if (x2 < w / 2f && w2 > w / 2f) pts.Add(new Vector2(w / 2f, dh + tip));
            pts.Add(new Vector2(x2, Yb(x2)));
            medal.AddChild(new Polygon2D { Color = Hex(c), Polygon = pts.ToArray(), Antialiased = true });
        }
        // page is a near-black colour painted over the metal to cut holes and detail into the
        // pendant.
        Color metal = Hex(d.Metal), page = new(0.08f, 0.085f, 0.09f);
        float cx = w / 2f, cy0 = h * 0.76f, r = w * 0.36f;
        // The link runs from one pixel above the ribbon's point down to two pixels below the
        // pendant's top edge (cy0 − r + 2), so it overlaps both shapes.
        medal.AddChild(new ColorRect { Color = metal, Position = new Vector2(cx - 2, dh + tip - 1),
                                       Size = new Vector2(4, cy0 - r - dh - tip + 3), MouseFilter = Control.MouseFilterEnum.Ignore });
        // Any Pendant value other than the three named, including null, falls to the laurel.
        switch (d.Pendant)
        {
            case "cross":
                // Unit offsets scaled by r around the centre trace a twelve-vertex cross outline.
                medal.AddChild(Poly(metal, P(cx, cy0, r, (-0.3f, -1), (0.3f, -1), (0.22f, -0.22f), (1, -0.3f), (1, 0.3f),
                                             (0.22f, 0.22f), (0.3f, 1), (-0.3f, 1), (-0.22f, 0.22f), (-1, 0.3f), (-1, -0.3f), (-0.22f, -0.22f))));
                medal.AddChild(Poly(page, Circle(cx, cy0, r * 0.26f)));
                break;
            case "bar":
                medal.AddChild(Poly(metal, P(cx, cy0, r, (-1, -0.75f), (1, -0.75f), (1, 0.75f), (-1, 0.75f))));
                medal.AddChild(Poly(page, P(cx, cy0, r, (-0.75f, -0.3f), (0.75f, -0.3f), (0.75f, -0.12f), (-0.75f, -0.12f))));
                medal.AddChild(Poly(page, P(cx, cy0, r, (-0.75f, 0.12f), (0.75f, 0.12f), (0.75f, 0.3f), (-0.75f, 0.3f))));
                break;
            case "roundel":
                medal.AddChild(Poly(metal, Circle(cx, cy0, r)));
                medal.AddChild(Poly(page, Circle(cx, cy0, r * 0.7f)));
                medal.AddChild(Poly(metal, Circle(cx, cy0, r * 0.56f)));
                medal.AddChild(Poly(page, P(cx, cy0, r * 0.45f, (0, -1), (0.25f, -0.25f), (1, 0), (0.25f, 0.25f), (0, 1), (-0.25f, 0.25f), (-1, 0), (-0.25f, -0.25f))));
                break;
            default: // laurel: twelve leaves in an open arc about a star
                for (int k = 0; k < 12; k++)
                {
                    // Twelve angles run from 0.62π to 2.38π in 11 steps, leaving a 0.24π gap
                    // centred on π/2, which is straight down in Godot's y-down space. The added
                    // π/2 turns each leaf's long axis along the radius.
                    double a = Math.PI * 0.62 + k * Math.PI * 1.76 / 11;
                    float lx = cx + (float)Math.Cos(a) * r, ly = cy0 + (float)Math.Sin(a) * r;
                    medal.AddChild(Poly(metal, Leaf(lx, ly, r * 0.2f, (float)a + (float)Math.PI / 2)));
                }
                medal.AddChild(Star(new Vector2(cx, cy0), r * 0.62f, metal));
                break;
        }
        return medal;
    }

    private static string Tip(DecorationDef d, int count, int drillFocus)
    {
        // The count line appears only for medals awarded more than once, and the drill line shows
        // the focus as its DrillFocus enum name.
        string t = d.Name.ToUpperInvariant() + "\n" + d.Criterion;
        if (d.Kind == AwardKind.Medal && count > 1) t += "\nAwarded " + count + " times";
        if (d.Id == "drill" && drillFocus >= 0) t += "\nLast drill: " + (DrillFocus)drillFocus;
        return t + "\n" + d.Effect;
    }

    private static Polygon2D Poly(Color c, Vector2[] pts) => new() { Color = c, Polygon = pts, Antialiased = true };

    /// <summary>
    /// Maps unit-space offsets to cx + x·s, cy + y·s.
    /// </summary>
    private static Vector2[] P(float cx, float cy, float s, params (float x, float y)[] u)
    {
        var o = new Vector2[u.Length];
        for (int k = 0; k < u.Length; k++) o[k] = new Vector2(cx + u[k].x * s, cy + u[k].y * s);
        return o;
    }

    /// <summary>
    /// An n-gon (24 points by default) starting at angle 0 on the right.
    /// </summary>
    private static Vector2[] Circle(float cx, float cy, float r, int n = 24)
    {
        var o = new Vector2[n];
        for (int k = 0; k < n; k++)
        {
            double a = k * Math.PI * 2 / n;
            o[k] = new Vector2(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
        }
        return o;
    }

    /// <summary>A laurel leaf: an ellipse, thickest at the middle, drawn about its own axis then rotated.</summary>
    private static Vector2[] Leaf(float cx, float cy, float r, float rot)
    {
        // Eight points with a half-width of 0.45·r across and a half-length of r along the axis
        // before rotation.
        var o = new Vector2[8];
        for (int k = 0; k < 8; k++)
        {
            double a = k * Math.PI * 2 / 8;
            float lx = r * 0.45f * (float)Math.Cos(a), ly = r * (float)Math.Sin(a);
            o[k] = new Vector2(cx + lx * (float)Math.Cos(rot) - ly * (float)Math.Sin(rot),
                               cy + lx * (float)Math.Sin(rot) + ly * (float)Math.Cos(rot));
        }
        return o;
    }

    /// <summary>
    /// Converts the shared star outline, with an inner radius of 0.42·r, from double pairs to
    /// Vector2.
    /// </summary>
    internal static Polygon2D Star(Vector2 c, float r, Color col)
        => new() { Color = col, Antialiased = true,
                   Polygon = SquadPatches.Star(c.X, c.Y, r, r * 0.42).Select(p => new Vector2((float)p.Item1, (float)p.Item2)).ToArray() };
}
