/*
 * Builds a one-time text report of the running game's UI styling and writes it as theme_dump.txt
 * in the log directory. Dump fills a single StringBuilder in order: a viewport header, then half A
 * (FindTheme picks a Theme, and DumpThemeType and Section list every declared type), then half B
 * (SceneRoot finds a root, and a recursive Walk writes one Describe line per Control), then the
 * fixed half C notes, and finally Write puts the text on disk. Each stage catches its own
 * exceptions and records them as a line in the report, so a failure in one half still leaves the
 * others in the file. Two counters pass by ref through Walk and end up in both the file and the
 * log line.
 */
using System;
using System.IO;
using System.Text;
using Ascent.UI;
using Godot;

namespace RankAndFile;

/// <summary>
/// One-shot diagnostic: writes the theme's TYPE TABLE and walks every live
/// control's THEME-RESOLVED METRICS to &lt;c&gt;theme_dump.txt&lt;/c&gt; in the log directory.
/// READS GAME STATE ONLY — it changes nothing.
/// <para>
/// Read both halves and decide the visual language of every panel we add
/// from MEASURED values, never guessed ones:
/// </para>
/// <list type="bullet">
/// <item>&lt;b&gt;A — the theme table&lt;/b&gt;: every Theme TYPE, with every
/// metric it declares. What the game meant.</item>
/// <item>&lt;b&gt;B — resolved on live controls&lt;/b&gt;: what a control
/// ACTUALLY shows, because the game applies &lt;c&gt;AddTheme*Override&lt;/c&gt; on
/// top of the theme.</item>
/// </list>
/// </summary>
internal static class ThemeProbe
{
    // Name or type fragments worth measuring in full, styleboxes included.
    // Matched anywhere in Node.Name or GetType().Name.
    private static readonly string[] Landmarks =
        { "ActionBar", "SelectionInfo", "ProgressBar", "Button", "NamePlate",
          "CharacterInfo", "MenuBar", "Alert", "Tooltip", "InventoryRow" };

    /// <summary>Builds the whole dump and writes it.</summary>
    public static void Dump()
    {
        // Nothing reaches disk until Write at the end. The counters start at zero and only Walk
        // raises them.
        var sb = new StringBuilder();
        int controls = 0, ours = 0;
        // The stamp uses the local clock, not UTC.
        sb.AppendLine($"Rank and File — UI theme probe, "
                      + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("Read from the RUNNING game. Where the declared table (A) and the resolved walk (B)");
        sb.AppendLine("disagree, B is what the player sees — the game applies AddTheme*Override on top of the theme.");
        sb.AppendLine();

        try
        {
            // When GameUI.Instance is null, vp stays null and the viewport header is left out
            // without any error line.
            var vp = GameUI.Instance?.GetViewport();
            if (vp != null)
            {
                sb.AppendLine($"viewport size ......... {vp.GetVisibleRect().Size}");
                // Content scale is reported only when the viewport is a Window. Any other viewport
                // gets just the size line.
                if (vp is Window w)
                    sb.AppendLine($"content scale ......... size={w.ContentScaleSize} "
                                  + $"mode={w.ContentScaleMode} factor={w.ContentScaleFactor}");
            }
        }
        catch (Exception ex) { sb.AppendLine($"viewport ............... unavailable — {Describe(ex)}"); }

        sb.AppendLine();
        sb.AppendLine("=== A — DECLARED THEME TABLE ===");

        // FindTheme writes its own source and fallback lines into sb, so the report says where
        // half A's theme came from.
        Theme? theme = FindTheme(sb);
        if (theme == null)
        {
            sb.AppendLine("no Theme resource reachable — half A unavailable, half B still valid.");
        }
        else
        {
            try
            {
                string[] types = theme.GetTypeList();
                // Sorting case-insensitively in place makes the listing independent of the order
                // the theme returns, so two dumps can be compared line by line.
                System.Array.Sort(types, StringComparer.OrdinalIgnoreCase);
                sb.AppendLine($"{types.Length} theme types / variations:");
                sb.AppendLine();

                // DumpThemeType guards each list and value itself. Only an error outside those
                // guards reaches this catch, and it stops the remaining types.
                foreach (string type in types)
                    DumpThemeType(sb, theme, type);
            }
            catch (Exception ex) { sb.AppendLine($"  theme walk failed — {Describe(ex)}"); }
        }

        sb.AppendLine();
        sb.AppendLine("=== B — RESOLVED, ON LIVE CONTROLS ===");
        sb.AppendLine("[o] = local override on this node (the game's own, or ours).  RaF = our node.");
        sb.AppendLine();

        Node? root = SceneRoot(sb);
        if (root == null) sb.AppendLine("no scene tree — run this from inside a running game.");
        else
        {
            // The counts accumulate into Dump's locals through ref. If the walk throws partway,
            // the counts reached so far are still reported below.
            try { Walk(sb, root, 0, ref controls, ref ours); }
            catch (Exception ex) { sb.AppendLine($"  tree walk failed — {Describe(ex)}"); }

            sb.AppendLine();
            sb.AppendLine($"walked {controls} control(s), {ours} of them ours.");
            // Only vanilla controls are compared with the threshold. For example, 30 controls with
            // 25 of them ours gives 5, which is below 8, so the warning is printed.
            if (controls - ours < 8)
                sb.AppendLine("⚠ almost nothing vanilla was present. SELECT A COLONIST AND RUN THIS AGAIN — "
                              + "SelectionInfo and CharacterInfo only build their content around a selection, "
                              + "and they are half the comparison this dump exists for.");
        }

        sb.AppendLine();
        // Half C is fixed text, not measured. It records the values the deck is meant to use, so a
        // reader can check them against A and B above.
        sb.AppendLine("=== C — WHAT THE DECK USES (CommandDeck.DeckChrome) ===");
        sb.AppendLine("  Title   variation LabelMedium  (== SelectionInfo's own name label)");
        sb.AppendLine("  Eyebrow variation LabelSmall");
        sb.AppendLine("  Muted   variation LabelSmall   (separated from the eyebrow by colour and case, not size)");
        sb.AppendLine("  Meter   inherits the project default, min size 150x25  (== the vanilla ammo bar's height)");
        sb.AppendLine("  Button  inherits the project default, content margins 11/11/4/4");
        sb.AppendLine("★ These were SETTLED against this dump on 2026-08-13 — the first cut guessed");
        sb.AppendLine("  18/11/12/11/12, three of which sat below the game's smallest rung (LabelSmall 14).");
        sb.AppendLine("  Sizes are named by VARIATION, not by number, so a game retheme carries the deck with it.");
        sb.AppendLine("  Re-check against A and B whenever the game updates.");

        // The counts are passed separately so Write's log line can summarise the run without
        // parsing the text.
        Write(sb.ToString(), controls, ours);
    }

    // ── tree ──────────────────────────────────────────────────────────

    /// <summary>
    /// The scene ROOT from the main loop; GameUI's tree is only a fallback.
    /// </summary>
    private static Node? SceneRoot(StringBuilder sb)
    {
        try
        {
            // The main loop's Root is the whole window, so half B also covers controls that sit
            // outside GameUI.
            if (Engine.GetMainLoop() is SceneTree loop && loop.Root != null) return loop.Root;
        }
        catch (Exception ex) { sb.AppendLine($"main loop unavailable — {Describe(ex)}"); }

        try
        {
            if (GameUI.Instance != null)
                return GameUI.Instance.GetTree().Root ?? (Node)GameUI.Instance;
        }
        catch (Exception ex) { sb.AppendLine($"GameUI fallback failed — {Describe(ex)}"); }

        return null;
    }

    // ── theme resource ────────────────────────────────────────────────

    /// <summary>
    /// The theme for half A: the ThemeDB project theme, otherwise the first
    /// &lt;c&gt;Theme&lt;/c&gt; set on a live control under GameUI, otherwise null.
    /// Also notes the engine default theme's font size, so engine fallbacks can
    /// be told apart from the game's own choices.
    /// </summary>
    private static Theme? FindTheme(StringBuilder sb)
    {
        try
        {
            // The engine default theme is only reported, never returned. A resolved font_size in B
            // that matches this value points to an engine fallback.
            Theme? engine = ThemeDB.Singleton?.GetDefaultTheme();
            if (engine != null)
                sb.AppendLine(
                    $"godot default theme ... default_font_size={engine.DefaultFontSize} "
                    + "(anything matching this is an engine fallback, not an AoA decision)");
        }
        catch { /* purely informational */ }

        try
        {
            // The project theme wins over any per-control theme, so the tree search below runs
            // only when ThemeDB has none or throws.
            Theme? project = ThemeDB.Singleton?.GetProjectTheme();
            if (project != null)
            {
                sb.AppendLine($"source: ThemeDB project theme, default_font_size={project.DefaultFontSize}");
                return project;
            }

            sb.AppendLine("ThemeDB has no project theme (it can be assigned per-control) — trying the tree.");
        }
        catch (Exception ex) { sb.AppendLine($"ThemeDB unavailable ({Describe(ex)}) — falling back to the tree."); }

        try
        {
            // The tree search covers only GameUI's subtree and returns the first Theme in
            // depth-first order. When several controls carry themes, the earliest one on the
            // top-down, first-child path wins.
            Theme? live = FirstThemeInTree(GameUI.Instance);
            if (live != null)
            {
                sb.AppendLine("source: first Theme found on a live control");
                return live;
            }
        }
        catch (Exception ex) { sb.AppendLine($"tree theme search failed — {Describe(ex)}"); }

        // Null only skips half A. Half B resolves through live controls and does not need this
        // theme.
        return null;
    }

    /// <summary>Depth-first &lt;c&gt;Theme&lt;/c&gt; search over LIVE controls.</summary>
    private static Theme? FirstThemeInTree(Node? n)
    {
        if (n == null) return null;
        // The search stops at the first themed control, so its descendants are never checked for a
        // different Theme.
        if (n is Control c && c.Theme != null) return c.Theme;

        foreach (Node child in n.GetChildren())
        {
            Theme? t = FirstThemeInTree(child);
            if (t != null) return t;
        }

        return null;
    }

    // ── A: declared types ─────────────────────────────────────────────

    private static void DumpThemeType(StringBuilder sb, Theme theme, string type)
    {
        // Entries go into a separate builder so a type that declares nothing produces no header
        // line at all.
        var body = new StringBuilder();

        // Safe turns a throwing list call into null, which Section treats as empty. Each value
        // lambda then runs per key inside Section's own try.
        Section(body, "font_size", Safe(() => theme.GetFontSizeList(type)),
            k => theme.GetFontSize(k, type).ToString());
        Section(body, "color", Safe(() => theme.GetColorList(type)),
            k => Hex(theme.GetColor(k, type)));
        Section(body, "constant", Safe(() => theme.GetConstantList(type)),
            k => theme.GetConstant(k, type).ToString());
        Section(body, "stylebox", Safe(() => theme.GetStyleboxList(type)),
            k => DescribeStyleBox(theme.GetStylebox(k, type)));
        Section(body, "font", Safe(() => theme.GetFontList(type)),
            k => { Font? f = theme.GetFont(k, type); return f == null ? "null" : f.ResourcePath ?? f.GetType().Name; });

        if (body.Length == 0) return;
        sb.AppendLine($"[{type}]");
        sb.Append(body);
        sb.AppendLine();
    }

    /// <summary>Writes every entry, sorted, one line each.</summary>
    private static void Section(StringBuilder sb, string label, string[]? keys, Func<string, string> value)
    {
        if (keys == null || keys.Length == 0) return;

        // The sort happens in place on the array the list lambda returned.
        System.Array.Sort(keys, StringComparer.OrdinalIgnoreCase);

        foreach (string k in keys)
        {
            string v;
            // One unreadable value becomes a placeholder of the form <ExceptionType: message>, so
            // the rest of the section still prints.
            try { v = value(k); } catch (Exception ex) { v = $"<{Describe(ex)}>"; }
            // The label is padded to 9 characters and the key to 24 so values line up. A longer
            // key simply pushes its value to the right.
            sb.AppendLine($"    {label.PadRight(9)} {k.PadRight(24)} = {v}");
        }
    }

    // ── B: resolved on live controls ──────────────────────────────────

    /// <summary>
    /// Depth-capped (24). Counts controls, and those of them that are ours.
    /// </summary>
    private static void Walk(StringBuilder sb, Node n, int depth, ref int controls, ref int ours)
    {
        // The root is depth 0, so at most 25 levels are walked. Nodes below that are neither
        // listed nor counted.
        if (n == null || depth > 24) return;

        // Non-Control nodes print nothing, but their children are still walked at depth+1.
        // Indentation therefore follows tree depth, not Control nesting.
        if (n is Control c)
        {
            controls++;
            bool mine = IsOurs(c);
            if (mine) ours++;

            sb.AppendLine(Describe(c, depth, mine));
        }

        foreach (Node child in n.GetChildren())
            Walk(sb, child, depth + 1, ref controls, ref ours);
    }

    /// <summary>One line per control: name, theme variation, and RESOLVED metrics.</summary>
    private static string Describe(Control c, int depth, bool mine)
    {
        var sb = new StringBuilder();
        // Two spaces per level. The Math.Min matches Walk's cap, so the indent never exceeds 48
        // spaces.
        sb.Append(new string(' ', Math.Min(depth, 24) * 2));
        sb.Append(mine ? "RaF " : "    ");
        sb.Append(c.GetType().Name).Append(" \"").Append(c.Name).Append('"');

        try
        {
            // An empty variation means the control resolves through its class's default theme
            // type, so the field is left out.
            string? tv = c.ThemeTypeVariation?.ToString();
            if (!string.IsNullOrEmpty(tv)) sb.Append("  variation=").Append(tv);
        }
        catch { /* reported only when present */ }

        // Every control is probed for only these two items. When a lookup throws, Metric leaves
        // the field out instead of writing an error.
        Metric(sb, c, "font_size", () => c.GetThemeFontSize("font_size").ToString(),
            () => c.HasThemeFontSizeOverride("font_size"));
        Metric(sb, c, "font_color", () => Hex(c.GetThemeColor("font_color")),
            () => c.HasThemeColorOverride("font_color"));

        try { sb.Append("  size=").Append(c.Size); } catch { }

        try
        {
            // minSize is printed only when it has been set, which keeps the default zero off every
            // line.
            if (c.CustomMinimumSize != Vector2.Zero)
                sb.Append("  minSize=").Append(c.CustomMinimumSize);
        }
        catch { }

        // Label and Button are separate classes, so at most one of these two lines appends text.
        if (c is Label lbl) sb.Append("  text=\"").Append(Trim(lbl.Text)).Append('"');
        if (c is Godot.Button btn) sb.Append("  text=\"").Append(Trim(btn.Text)).Append('"');

        // Stylebox descriptions are long, so they are added only for controls whose name or type
        // matches an entry in Landmarks.
        if (IsLandmark(c)) AppendStyleBoxes(sb, c);

        return sb.ToString();
    }

    private static void Metric(StringBuilder line, Control c, string label,
        Func<string> read, Func<bool> overridden)
    {
        try
        {
            // The value is read before the override flag. A missing item drops the whole field,
            // while a failing override check drops only the [o] marker.
            string v = read();
            bool ov = false;
            try { ov = overridden(); } catch { }
            line.Append("  ").Append(label).Append('=').Append(v).Append(ov ? "[o]" : "");
        }
        catch { /* no such theme item on this control — not an error */ }
    }

    /// <summary>The panel, normal, background and fill styleboxes, where they resolve.</summary>
    private static void AppendStyleBoxes(StringBuilder line, Control c)
    {
        // Different control classes draw with different item names, so all four names are tried
        // and each one that resolves is appended. A ProgressBar, for example, can show background
        // and fill.
        foreach (string item in new[] { "panel", "normal", "background", "fill" })
        {
            try
            {
                StyleBox? sb = c.GetThemeStylebox(item);
                if (sb != null) line.Append("  ").Append(item).Append('{').Append(DescribeStyleBox(sb)).Append('}');
            }
            catch { }
        }
    }

    private static string DescribeStyleBox(StyleBox? sb)
    {
        if (sb == null) return "null";

        // The class name comes first, so a box with no flat or texture fields still says what kind
        // it is.
        var line = new StringBuilder(sb.GetType().Name);

        if (sb is StyleBoxFlat f)
        {
            line.Append(" bg=").Append(Hex(f.BgColor));
            line.Append(" border=").Append(Hex(f.BorderColor));
            line.Append(" bw=").Append(f.BorderWidthLeft).Append('/').Append(f.BorderWidthTop).Append('/')
                .Append(f.BorderWidthRight).Append('/').Append(f.BorderWidthBottom);
            // Only the top-left corner radius is printed, as a single number.
            line.Append(" radius=").Append(f.CornerRadiusTopLeft);
        }

        if (sb is StyleBoxTexture t)
        {
            line.Append(" texture=").Append(t.Texture == null ? "null" : t.Texture.ResourcePath ?? "<embedded>");
            line.Append(" texMargin=").Append(t.TextureMarginLeft).Append('/').Append(t.TextureMarginTop).Append('/')
                .Append(t.TextureMarginRight).Append('/').Append(t.TextureMarginBottom);
        }

        try
        {
            // The content margins go through GetMargin, which any StyleBox supports, in
            // left/top/right/bottom order. So 11/11/4/4 means 11 on the left and top and 4 on the
            // right and bottom.
            line.Append(" content=").Append(sb.GetMargin(Side.Left)).Append('/')
                .Append(sb.GetMargin(Side.Top)).Append('/')
                .Append(sb.GetMargin(Side.Right)).Append('/')
                .Append(sb.GetMargin(Side.Bottom));
        }
        catch { }

        return line.ToString();
    }

    // ── plumbing ──────────────────────────────────────────────────────

    private static bool IsOurs(Control c)
    {
        try
        {
            string name = c.Name.ToString();
            // A control counts as ours when its name starts with Deck or contains Rank and File,
            // ignoring case. Class names are not checked, so a node we add under another name
            // counts as vanilla.
            return name.StartsWith("Deck", StringComparison.OrdinalIgnoreCase)
                   || name.IndexOf("Rank and File", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    private static bool IsLandmark(Control c)
    {
        try
        {
            string name = c.Name.ToString();
            string type = c.GetType().Name;
            // This is a substring match, so Button also matches CheckButton or TextureButton, and
            // a node qualifies on its name alone even when its type does not match.
            foreach (string want in Landmarks)
                if (name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0
                    || type.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Null stands for unreadable, and Section skips it just as it skips an empty list.
    /// </summary>
    private static string[]? Safe(Func<string[]> f) { try { return f(); } catch { return null; } }

    /// <summary>
    /// ToHtml(true) includes the alpha channel, so opaque white prints as #ffffffff.
    /// </summary>
    private static string Hex(Color c) => "#" + c.ToHtml(true);

    private static string Trim(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Newlines are escaped first so each control stays on one report line. The 32-character
        // cut then counts each escape as two characters; a 40-character text keeps its first 32
        // plus an ellipsis.
        s = s.Replace("\n", "\\n");
        return s.Length > 32 ? s.Substring(0, 32) + "…" : s;
    }

    private static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    private static void Write(string text, int controls, int ours)
    {
        string path;
        // If Log.Dir throws, nothing is written and the warning is the only trace of the run.
        try { path = Path.Combine(Log.Dir(), "theme_dump.txt"); }
        catch (Exception ex)
        { Log.Warn("[theme] could not resolve an output directory — " + Describe(ex)); return; }

        try
        {
            // UTF-8 without a byte-order mark. The report contains non-ASCII characters such as
            // dashes, arrows and the warning sign.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            Log.Info($"[theme] dumped {controls} control(s) ({ours} ours) → {path}");
        }
        catch (Exception ex)
        { Log.Warn($"[theme] could not write {path} — " + Describe(ex)); }
    }
}
