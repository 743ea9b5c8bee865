using System;
using System.Collections.Generic;

namespace RankAndFile;

public static class EmblemRules
{
    /// <summary>
    /// Keys with this prefix name shipped emblems and keys with the next prefix name user emblems.
    /// Label strips either prefix.
    /// </summary>
    public const string Builtin = "builtin:";
    public const string User = "user:";
    public const string DefaultCloth = "333A36";
    public const string DefaultTrim = "171A1A";
    public const string DefaultTrimStyle = "border";

    /// <summary>Emblem scale range in percent. 100% is "the standard size" for this slot.</summary>
    public const int MinScale = 50;
    public const int MaxScale = 120;
    public const int MaxShift = 25;     // nudge range, percent of the standard's height

    /// <summary>A display label for a "builtin:" or "user:" key: the prefix and any extension are dropped,
    /// '_' and '-' become spaces, and the result is upper-cased.</summary>
    public static string Label(string key)
    {
        // A null or empty key means no emblem is chosen.
        if (string.IsNullOrEmpty(key)) return "NONE";
        string s = key.StartsWith(Builtin) ? key[Builtin.Length..]
                 : key.StartsWith(User) ? key[User.Length..]
                 : key;
        int dot = s.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name such as ".hidden" whole, and drops only a real
        // extension.
        if (dot > 0) s = s[..dot];
        return s.Replace('_', ' ').Replace('-', ' ').Trim().ToUpperInvariant();
    }

    /// <summary>The next key along a ring, -1 meaning "none". Wraps both ways.</summary>
    public static string? Cycle(IReadOnlyList<string> keys, string? current, int step)
    {
        int n = keys?.Count ?? 0;
        if (n == 0) return null;
        // A current key that is not in the list counts as the empty stop. The next step forward
        // then lands on keys[0].
        int at = -1;
        for (int i = 0; i < n; i++) if (keys![i] == current) { at = i; break; }
        // The ring has n+1 stops, with slot 0 as "none". For example, with n=3, at=2 and step=+1,
        // (4 % 4) - 1 = -1, so it wraps to none. The double modulo keeps a negative step positive.
        int next = ((at + 1 + step) % (n + 1) + (n + 1)) % (n + 1) - 1;   // -1 is the empty stop
        return next < 0 ? null : keys![next];
    }

    /// <summary>"#AABBCC", "aabbcc" or whitespace-padded → "AABBCC", or null if it isn't a hex colour.</summary>
    public static string? CleanHex(string? hex)
    {
        if (string.IsNullOrEmpty(hex)) return null;
        string s = hex.Trim().TrimStart('#');
        if (s.Length != 6) return null;
        // Only characters 0-9, a-f and A-F pass, so the Convert below cannot throw.
        foreach (char c in s) if (!Uri.IsHexDigit(c)) return null;
        return s.ToUpperInvariant();
    }

    /// <summary>Hex → 0..1 channels. A bad or missing value falls back rather than blackening a standard.</summary>
    public static (double r, double g, double b) Rgb(string? hex, string? fallback = null)
    {
        // If neither value is a valid hex colour, the result is black.
        string? c = CleanHex(hex) ?? CleanHex(fallback) ?? "000000";
        int v = Convert.ToInt32(c, 16);
        return (((v >> 16) & 0xFF) / 255d, ((v >> 8) & 0xFF) / 255d, (v & 0xFF) / 255d);
    }

    /// <summary>Clamped 0..1 channels back to an uppercase hex string — what a colour box shows and parses.</summary>
    public static string Hex(double r, double g, double b)
    {
        // Channels are clamped before rounding, so values above 1 or below 0 cannot produce
        // three-digit or negative hex.
        int C(double x) => (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 255);
        return C(r).ToString("X2") + C(g).ToString("X2") + C(b).ToString("X2");
    }

    /// <summary>Name → one of the TrimStyles ids, defaulting to the border.</summary>
    public static string CleanTrimStyle(string? id)
    {
        // The match is exact and case-sensitive. "Border" falls back to the default.
        foreach (var (trimId, _) in TrimStyles) if (trimId == id) return id!;
        return DefaultTrimStyle;
    }

    /// <summary>Is this normalised point (0..1 across, 0..1 down) inside the standard's trim?</summary>
    public static bool InTrim(string? style, double u, double v)
    {
        switch (CleanTrimStyle(style))
        {
            case "none":    return false;
            case "frame":   return v < 0.06 || v > 0.94 || u < 0.05 || u > 0.95;
            case "double":
            {
                // The double trim has an outer edge, a gap, then an inner ring from 0.07 to 0.93.
                // The inner ring's bars are about 0.02 tall and 0.015 wide.
                if (v < 0.04 || u < 0.03 || u > 0.97 || v > 0.96) return true;          // outer edge
                if (((v >= 0.08 && v < 0.10) || (v > 0.90 && v <= 0.92)) && u >= 0.07 && u <= 0.93) return true;
                if ((u >= 0.07 && u < 0.085) || (u > 0.915 && u <= 0.93))               // inner sides
                    return v >= 0.08 && v <= 0.92;
                return false;
            }
            case "top":     return v < 0.14;                                            // the whole top bar
            case "sides":   return u < 0.12 || u > 0.88;                                // the two side bars
            case "band":    return v > 0.80 && v < 0.92;                                // the lower band
            case "sash":    return Math.Abs((u - v) / Math.Sqrt(2)) < 0.07;             // a corner-to-corner diagonal
            // The V's lowest point is 0.62 at u=0.5 and it rises 0.35 at each edge. The band is
            // 0.12 thick, so near the edges it runs off the standard.
            case "chevron": { double dip = 0.62 + Math.Abs(u - 0.5) * 0.7; return v > dip && v < dip + 0.12; }   // a V
            default:        return v < 0.06 || u < 0.05 || u > 0.95;                    // border
        }
    }

    /// <summary>Tint a greyscale device in the given colour. Luma is kept so a grey gradient survives the tint
    /// instead of turning flat.</summary>
    public static (double r, double g, double b) Tinted(double r, double g, double b, (double r, double g, double b) tint)
    {
        double luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        // With full-white luma the factor is 1.25. Bright greys therefore saturate the tint and
        // clip at 1 through the Min below.
        double k = 0.30 + 0.95 * luma;         // 0.30..1.25, so black stays dark rather than going flat
        return (Math.Min(1, tint.r * k), Math.Min(1, tint.g * k), Math.Min(1, tint.b * k));
    }

    /// <summary>
    /// Zero or a negative value means "unset" and gives 100, not MinScale.
    /// </summary>
    public static int CleanScale(int pct) => pct <= 0 ? 100 : Math.Max(MinScale, Math.Min(MaxScale, pct));

    public static int CleanShift(int pct) => Math.Max(-MaxShift, Math.Min(MaxShift, pct));

    /// <summary>The bands reserved for the trim in a region's own pixel space: 6% of the height at the top,
    /// 5% of the width at the sides.</summary>
    public static (int topBand, int sideBand) Hems(int regionW, int regionH)
        => ((int)(regionH * 0.06), (int)(regionW * 0.05));

    /// <summary>The area the emblem should sit in, as a fraction of the standard, for the Decs we grow heraldry on.
    /// Returns null for any other dec, so the caller leaves it alone.</summary>
    public static (double w, double h)? PanelOf(string decName)
    {
        // These fractions must match the Dec art. 1.16 is greater than 1, so the mast panel is
        // taller than the standard's height unit.
        if (decName == "RankAndFile_SquadStandard") return (0.72, 0.56);
        if (decName == "RankAndFile_RallyMast") return (0.35, 1.16);
        return null;
    }

    /// <summary>Where an emblem sits inside a heraldry region, given the panel it should fill. Pure.</summary>
    public static (int x, int y, int w, int h) Placement(double panelW, double panelH, int regionW, int regionH, double emblemAspect = 1.0,
        int scalePct = 100, int shiftPct = 0)
    {
        // Any non-positive size gives an empty rectangle rather than dividing by zero.
        if (panelW <= 0 || panelH <= 0 || regionW <= 0 || regionH <= 0) return (0, 0, 0, 0);
        // A tall panel limits by its width; wide ones keep the small side as the limit.
        // The user's scale is applied on top, capped by the panel's smaller side.
        double capByPanel = panelH / panelW > 1.8 ? 0.85 * panelW : 0.82 * Math.Min(panelW, panelH);
        // Even at 120% the emblem is never wider than the panel's smaller side.
        double emblemW = Math.Min(capByPanel * (CleanScale(scalePct) / 100.0), Math.Min(panelW, panelH));
        double emblemH = emblemW / (emblemAspect <= 0 ? 1 : emblemAspect);
        int w = (int)Math.Round(regionW * emblemW / panelW);
        int h = (int)Math.Round(regionH * emblemH / panelH);
        w = Math.Min(w, regionW);
        h = Math.Min(h, regionH);
        // Example: with regionH=100, shift=+10 and h=40, y = round(55) - 20 = 35. The clamp on the
        // next line keeps the emblem inside the region.
        int x = (regionW - w) / 2, y = (int)Math.Round(regionH * (0.45 + CleanShift(shiftPct) / 100.0)) - h / 2;   // base 0.45 of the standard, the nudge moves it
        y = Math.Max(0, Math.Min(regionH - h, y));
        return (x, y, w, h);
    }

    /// <summary>The picker list — name + hex.</summary>
    public static readonly (string Name, string Hex)[] Palette = new[]
    {
        ("OLIVE",        "333A36"),
        ("FIELD GREEN",  "3F4A2E"),
        ("MOSS",         "56643A"),
        ("TEAL",         "1E4A48"),
        ("SLATE",        "2E3640"),
        ("NAVY",         "1E2A44"),
        ("STEEL BLUE",   "3E5A78"),
        ("SKY",          "7A98B0"),
        ("RUST",         "6A2A1A"),
        ("OXBLOOD",      "4A1414"),
        ("CRIMSON",      "8E1C1C"),
        ("BRICK",        "9A4A30"),
        ("SAND",         "8A7A5A"),
        ("KHAKI",        "A39668"),
        ("OCHRE",        "B08A2E"),
        ("AMBER",        "B8741E"),
        ("BONE",         "C8BEA6"),
        ("WHITE",        "E8E4DA"),
        ("ASH",          "6A6A66"),
        ("GUNMETAL",     "44474A"),
        ("PLUM",         "4A2A44"),
        ("BROWN",        "4E3626"),
        ("CHARCOAL",     "222222"),
        ("BLACK",        "0E0E0E"),
    };

    /// <summary>Trim patterns, in the order the picker cycles them.</summary>
    public static readonly (string Id, string Label)[] TrimStyles = new[]
    {
        ("border",  "BORDER"),
        ("frame",   "FRAME"),
        ("double",  "DOUBLE"),
        ("top",     "TOP BAR"),
        ("sides",   "SIDE BARS"),
        ("band",    "BAND"),
        ("sash",    "SASH"),
        ("chevron", "CHEVRON"),
        ("none",    "NONE"),
    };
}
