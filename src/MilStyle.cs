using System;
using System.IO;
using Godot;

namespace RankAndFile;

/// <summary>
/// The house style for the drawn UI — a company terminal, not a game menu.
/// Stencil sans for words (Barlow Condensed, OFL), mono for every number, one cold
/// accent, sharp corners, hairline rules in place of panel chrome. Fonts are
/// dynamic resources: they scale cleanly from 10px to 18px. All loading is guarded —
/// a missing font pair leaves Godot's default in place.
/// </summary>
internal static class MilStyle
{
    // Palette: ink off-white on near-black, steel hairlines, one accent
    // and three threshold states (never rely on colour alone). The threshold states are
    // gated by the colourblind option.
    internal static readonly Color Ink = new(0.86f, 0.87f, 0.85f);
    internal static readonly Color Dim = new(0.50f, 0.53f, 0.55f);
    internal static readonly Color Steel = new(0.30f, 0.33f, 0.35f);
    internal static readonly Color Track = new(0.055f, 0.06f, 0.065f); // pyramid cells
    internal static readonly Color TrackEdge = new(0.20f, 0.22f, 0.24f); // hairline edge
    internal static Color Accent => new(0.82f, 0.74f, 0.52f); // straps/insignia only, ≤10% area

    /// <summary>
    /// Good, Warn and Bad are properties, so each read checks the colourblind option again and a
    /// toggle shows on the next draw. The palette fields above are fixed at load.
    /// </summary>
    internal static Color Good => ColonistBar.Opts.Colourblind ? new Color(0.34f, 0.71f, 0.91f) : new Color(0.55f, 0.70f, 0.50f);
    internal static Color Warn => ColonistBar.Opts.Colourblind ? new Color(0.94f, 0.89f, 0.26f) : new Color(0.92f, 0.66f, 0.24f);
    internal static Color Bad => ColonistBar.Opts.Colourblind ? new Color(0.84f, 0.37f, 0.0f) : new Color(0.88f, 0.30f, 0.24f);

    private static bool _fontsTried;

    internal static Font? Text;       // body, rows, numbers
    internal static Font? TextBold;   // CAPS tags, emphasis
    internal static Font? Mono;       // verbatim lines (death text)
    internal static Font? MonoBold;   // read-outs, captions: colonists, risk, hit score, clocks, ranks
    internal static Font? CapsFont;   // column headers, section tags, the word CAPTAIN
    internal static Font? ButtonFont; // button labels

    internal static void LoadFonts()
    {
        // Fonts are tried at most once per process, even if the attempt finds nothing or throws.
        // Fonts added after that first attempt are never picked up.
        if (_fontsTried)
        {
            return;
        }
        _fontsTried = true;
        try
        {
            // Load is only called after the search below has set dir. The null-forgiving use
            // inside Load depends on that order.
            string? dir = null;
            // FontFile.LoadDynamicFont takes an absolute filesystem path.
            Font? Load(string file)
            {
                var f = new FontFile();
                return f.LoadDynamicFont(Path.GetFullPath(Path.Combine(dir!, file))) == Error.Ok ? f : null;
            }
            // If the assembly location has no directory, the candidates fall back to paths
            // relative to the working directory.
            string? asm = Path.GetDirectoryName(typeof(MilStyle).Assembly.Location);
            // Candidates are checked in order, and the first folder holding the Medium face wins.
            // The other faces are not checked, so any that are missing or fail to load stay null.
            foreach (var c in new[]
            {
                Path.Combine(asm ?? "", "..", "Fonts"),
                Path.Combine(asm ?? "", "Fonts"),
                Path.Combine(asm ?? "", "..", "..", "Fonts"),
            })
            {
                if (File.Exists(Path.Combine(c, "BarlowCondensed-Medium.ttf")))
                {
                    dir = c;
                    break;
                }
            }
            if (dir == null)
            {
                Log.Warn("[style] RaF fonts not found beside the mod — using the game font");
                return;
            }
            // Medium for body shapes; bold is only for genuine emphasis and caps tags.
            Text = Load("BarlowCondensed-Medium.ttf");
            // If SemiBold is missing, bold falls back to the body face. Text itself can still be
            // null when the Medium file exists but fails to load.
            TextBold = Load("BarlowCondensed-SemiBold.ttf") ?? Text;
            Mono = Load("IBMPlexMono-Regular.ttf");
            MonoBold = Load("IBMPlexMono-Medium.ttf") ?? Mono;
            // Caps and button fonts are only built on a bold or body face. When neither loaded,
            // both stay null and callers keep the default font.
            if (TextBold != null)
            {
                // +2px spacing lives WITH the caps style:
                // column heads, section tags, the CAPTAIN word.
                CapsFont = new FontVariation { BaseFont = TextBold, SpacingGlyph = 2 };
            }
            if (TextBold != null)
            {
                // Button labels: bold caps, +1px tracked.
                ButtonFont = new FontVariation { BaseFont = TextBold, SpacingGlyph = 1 };
            }
            Log.Info($"[style] RaF fonts loaded from {dir} (text={Text != null} mono={Mono != null})");
        }
        catch (Exception e)
        {
            // Fonts loaded before the exception stay set and the rest stay null. No retry follows,
            // because the tried flag is already set.
            Log.Warn($"[style] RaF fonts failed: {e.Message}");
        }
    }

    /// <summary>A themed label. Mouse-ignore keeps it out of the picking model.</summary>
    internal static Label Font(Label l, Font? f, int size, Color c)
    {
        // With no font, the theme font stays, but size and colour are still applied.
        if (f != null)
        {
            l.AddThemeFontOverride("font", f);
        }
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", c);
        // Text labels must ignore the mouse, or they swallow the stock bar's orders.
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        return l;
    }

    /// <summary>CAPS tag with the +2px spacing the style mandates (section labels,
    /// wordmark, CAPTAIN word).</summary>
    internal static Label Caps(string text, Color c, int size = 13)
    {
        LoadFonts();
        // A null text gives an empty label. Invariant upper-casing keeps the tag the same whatever
        // the player's culture.
        return Font(new Label { Text = (text ?? "").ToUpperInvariant() }, CapsFont ?? TextBold, size, c);
    }

    /// <summary>A value / read-out (every number mono). Headers stay proportional.</summary>
    internal static Label MonoLabel(string text, Color c, int size = 15, bool bold = false)
    {
        LoadFonts();
        return Font(new Label { Text = text }, bold ? MonoBold : Mono, size, c);
    }

    internal static StyleBoxFlat Flat(Color bg, Color edge, int border = 1)
    {
        var sb = new StyleBoxFlat { BgColor = bg, BorderColor = edge };
        sb.SetBorderWidthAll(border);
        sb.SetCornerRadiusAll(0); // sharp corners everywhere
        return sb;
    }

    /// <summary>Corner brackets instead of a box: short L-marks at the four outer
    /// corners — cards, tooltips, dialogs. Non-interactive decoration, outside any picking model.</summary>
    internal static Control Brackets(Color c, float ml, float mt, float mr, float mb, float len = 12f, float w = 2f)
    {
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        void Bar(Control.LayoutPreset at, float ox, float oy, float bw, float bh)
        {
            var r = new ColorRect { Color = c, MouseFilter = Control.MouseFilterEnum.Ignore };
            root.AddChild(r);
            r.SetAnchorsPreset(at);
            r.OffsetLeft = ox;
            r.OffsetTop = oy;
            r.OffsetRight = ox + bw;
            r.OffsetBottom = oy + bh;
        }
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The root fills the parent's content area, so offsetting by the margin plus one pixel
        // puts the marks just outside the panel. With margin 16 (top margin 12), L = -17 and T =
        // -13, which lands one pixel beyond the border.
        float L = -ml - 1f, T = -mt - 1f, R = mr + 1f, B = mb + 1f;
        // Each corner is two bars, len×w across and w×len down, meeting at the corner point. Right
        // and bottom bars start len or w back so they end exactly at R or B.
        Bar(Control.LayoutPreset.TopLeft, L, T, len, w); Bar(Control.LayoutPreset.TopLeft, L, T, w, len);
        Bar(Control.LayoutPreset.TopRight, R - len, T, len, w); Bar(Control.LayoutPreset.TopRight, R - w, T, w, len);
        Bar(Control.LayoutPreset.BottomLeft, L, B - w, len, w); Bar(Control.LayoutPreset.BottomLeft, L, B - len, w, len);
        Bar(Control.LayoutPreset.BottomRight, R - len, B - w, len, w); Bar(Control.LayoutPreset.BottomRight, R - w, B - len, w, len);
        return root;
    }

    /// <summary>Flat text button with mil styling: no fill at rest, hairline border, hover lifts to ink.
    /// Text is forced caps; labels stay ASCII so the font can't tofu them.</summary>
    internal static void Button(Button b, bool outlined = false, bool hover = false)
    {
        outlined |= hover; // hover: true is the outlined action button
        LoadFonts();
        // All three boxes keep a 1px border, transparent where unwanted, and the same content
        // margins. That way the label does not shift between rest, hover and disabled.
        var normal = Flat(new Color(0, 0, 0, 0), outlined ? Steel : new Color(0, 0, 0, 0), 1);
        var lift = Flat(new Color(Ink, 0.07f), Dim, 1);
        var disabled = Flat(new Color(0, 0, 0, 0), outlined ? new Color(TrackEdge, 0.6f) : new Color(0, 0, 0, 0), 1);
        foreach (var sb in new[] { normal, lift, disabled })
        {
            sb.ContentMarginLeft = sb.ContentMarginRight = 10;
            sb.ContentMarginTop = sb.ContentMarginBottom = 4;
        }
        b.AddThemeStyleboxOverride("normal", normal);
        b.AddThemeStyleboxOverride("hover", lift);
        b.AddThemeStyleboxOverride("pressed", lift);
        // Focus reuses the resting box, so keyboard focus draws no extra frame.
        b.AddThemeStyleboxOverride("focus", normal);
        b.AddThemeStyleboxOverride("disabled", disabled);
        // Button labels are CAPS with +1px tracking; ButtonFont adds the tracking,
        // CapsFont is the fallback.
        if ((ButtonFont ?? CapsFont) != null)
        {
            b.AddThemeFontOverride("font", (ButtonFont ?? CapsFont)!);
        }
        b.AddThemeFontSizeOverride("font_size", 14); // ≥12px floor
        b.ClipText = false;                          // never clip
        b.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        // Idle labels of plain buttons are DIM; hover and press lift them to ink.
        b.AddThemeColorOverride("font_color", outlined ? Ink : Dim);
        b.AddThemeColorOverride("font_hover_color", Ink);
        b.AddThemeColorOverride("font_pressed_color", Ink);
        b.AddThemeColorOverride("font_disabled_color", new Color(Dim, 0.55f));
        // Text is upper-cased once, here. Text set after styling keeps its case.
        if (b.Text != null)
        {
            b.Text = b.Text.ToUpperInvariant();
        }
    }

    /// <summary>Gauge bar: track + mono status text ON the bar (the number lives
    /// on the meter being read), styled per instance. Callers set Value/text.</summary>
    internal static void Bar(ProgressBar bar, Color fill)
    {
        bar.AddThemeStyleboxOverride("background", Flat(Track, TrackEdge, 1));
        bar.AddThemeStyleboxOverride("fill", Flat(fill, fill, 0));
        LoadFonts();
        if (Mono != null)
        {
            bar.AddThemeFontOverride("font", Mono);
        }
        bar.AddThemeFontSizeOverride("font_size", 13);
        bar.AddThemeColorOverride("font_color", Ink);
        // The dark outline keeps the ink read-out legible over any fill colour.
        bar.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        bar.AddThemeConstantOverride("outline_size", 4);
    }

    /// <summary>One-pixel steel separator: the only structural chrome.</summary>
    internal static ColorRect Hairline()
    {
        return new ColorRect { Color = TrackEdge, CustomMinimumSize = new Vector2(0, 1), MouseFilter = Control.MouseFilterEnum.Ignore };
    }

    /// <summary>Dark plate panel with a steel hairline and a drop shadow.</summary>
    internal static StyleBoxFlat Panel(int margin = 16)
    {
        var sb = Flat(new Color(0.035f, 0.04f, 0.045f, 0.96f), Steel, 1);
        sb.ContentMarginLeft = sb.ContentMarginRight = margin;
        sb.ContentMarginTop = margin - 4; // CAPS tags carry descender-free caps
        sb.ContentMarginBottom = margin;
        sb.ShadowColor = new Color(0f, 0f, 0f, 0.5f);
        sb.ShadowSize = 8;
        return sb;
    }

    /// <summary>A theme for the drawn UI surfaces: the game's default widget look
    /// with the house kit applied — ink scrollbars, and flat checkbox/radio icons for
    /// popup menus. Scene overrides still win; this is the floor everything else inherits.</summary>
    private static Theme? _theme;
    internal static Theme SharedTheme
    {
        get
        {
            // Built lazily once and shared by every framed panel, so a change to it shows
            // everywhere.
            if (_theme != null) { return _theme; }
            var th = new Theme();
            foreach (var bar in new[] { "VScrollBar", "HScrollBar" })
            {
                th.SetStylebox("scroll", bar, Flat(Track, TrackEdge, 1));
                th.SetStylebox("scroll_focus", bar, Flat(Track, TrackEdge, 1));
                th.SetStylebox("grabber", bar, Flat(Steel, Steel, 0));
                th.SetStylebox("grabber_highlight", bar, Flat(Dim, Dim, 0));
                th.SetStylebox("grabber_pressed", bar, Flat(Ink, Ink, 0));
            }
            // 14px flat marks: the accent mark when checked, a dim frame always.
            Texture2D Box(bool filled, bool radio)
            {
                // Square icon: the frame is the outer 1px ring and the mark covers pixels 4..9, a
                // 6×6 centre. Radio icon: with s = 14 the frame is the diamond |cx|+|cy| = 6 and
                // the mark is |cx|+|cy| ≤ 2.
                var s = 14;
                var img = Image.CreateEmpty(s, s, false, Image.Format.Rgba8);
                img.Fill(new Color(0, 0, 0, 0));
                for (int y = 0; y < s; y++)
                {
                    for (int x = 0; x < s; x++)
                    {
                        bool frame = x == 0 || y == 0 || x == s - 1 || y == s - 1;
                        bool mark = x >= 4 && x <= s - 5 && y >= 4 && y <= s - 5;
                        if (radio)
                        {
                            int cx = x - s / 2, cy = y - s / 2;
                            frame = Math.Abs(cx) + Math.Abs(cy) == s / 2 - 1;
                            mark = Math.Abs(cx) + Math.Abs(cy) <= s / 2 - 5;
                        }
                        // The frame wins over the mark on any pixel that is both.
                        if (frame) { img.SetPixel(x, y, Dim); }
                        else if (filled && mark) { img.SetPixel(x, y, Accent); }
                    }
                }
                return ImageTexture.CreateFromImage(img);
            }
            th.SetIcon("checked", "PopupMenu", Box(true, false));
            th.SetIcon("unchecked", "PopupMenu", Box(false, false));
            th.SetIcon("radio_checked", "PopupMenu", Box(true, true));
            th.SetIcon("radio_unchecked", "PopupMenu", Box(false, true));
            // Disabled states reuse the enabled images, so disabled entries look the same as
            // enabled ones.
            th.SetIcon("checked_disabled", "PopupMenu", Box(true, false));
            th.SetIcon("unchecked_disabled", "PopupMenu", Box(false, false));
            th.SetIcon("radio_checked_disabled", "PopupMenu", Box(true, true));
            th.SetIcon("radio_unchecked_disabled", "PopupMenu", Box(false, true));
            _theme = th;
            return th;
        }
    }

    internal static void Frame(PanelContainer p, int margin = 16)
    {
        var sb = Panel(margin);
        p.Theme = SharedTheme; // native-looking checkboxes/scrollbars inside, ink colours
        // Scrollable surfaces must not shove the whole map when the wheel runs out of range
        // (the ScrollContainer passes the event on; the surface itself swallows it).
        p.GuiInput += (ev) => { if (ev is InputEventMouseButton mb && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.WheelLeft or MouseButton.WheelRight) { p.AcceptEvent(); } };
        p.AddThemeStyleboxOverride("panel", sb);
        // The brackets get the panel's real margins, so they sit on its outer edge whatever margin
        // is passed in.
        p.AddChild(Brackets(new Color(Ink, 0.85f), sb.ContentMarginLeft, sb.ContentMarginTop, sb.ContentMarginRight, sb.ContentMarginBottom));
    }
}
