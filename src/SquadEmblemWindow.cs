/*
 * Builds the squad flag editor on its own canvas layer under the game UI, reading every shown
 * value from the SquadEmblemHost callbacks and writing each pick back through them. The window,
 * host and squad id are held in static fields, so only one editor exists at a time. Each committed
 * change goes through Rebuild, which fires Changed and then calls Open again, and Open closes the
 * old canvas and draws the whole window afresh from the host. Controls never keep the values they
 * show, so what is drawn is whatever the host reports after the last change.
 */
using System;
using Godot;

namespace RankAndFile
{
    /// <summary>
    /// The squad's flag editor. It sets the cloth and trim colours, the trim style, and the
    /// emblem with its size, position and colour. It opens over the Squad panel and closes
    /// on CLOSE.
    /// </summary>
    internal static class SquadEmblemWindow
    {
        /// <summary>
        /// Canvas layer index: a CanvasLayer with a higher number draws over lower ones, so the
        /// editor sits above any layer numbered below this.
        /// </summary>
        private const int LayerNum = 113;
        /// <summary>
        /// The one live editor; it is set to null by Close, but the node can also be freed from
        /// elsewhere, which is why IsOpen checks validity as well.
        /// </summary>
        private static CanvasLayer _canvas;
        /// <summary>
        /// Host and squad id of the last successful Open; Close does not clear them, and Rebuild
        /// and every control handler read them rather than the arguments Open was given.
        /// </summary>
        private static SquadEmblemHost _host;
        private static string _sid;
        /// <summary>
        /// Fired by Rebuild before the window is redrawn; any exception it throws is swallowed.
        /// </summary>
        internal static Action Changed;

        /// <summary>
        /// A freed node can still be referenced here, so the null check alone is not enough.
        /// </summary>
        internal static bool IsOpen => _canvas != null && GodotObject.IsInstanceValid(_canvas);


        internal static void Close()
        {
            // QueueFree deletes the node at the end of the frame, so when Open runs right after
            // this, the old and new canvases exist together until then; the field is cleared at
            // once so IsOpen reports false straight away.
            try { if (IsOpen) _canvas.QueueFree(); } catch { }
            _canvas = null;
        }

        /// <summary>
        /// Closes any current editor first, so a call that then fails its checks leaves nothing
        /// open, and in that case the stored host and squad id keep their earlier values.
        /// </summary>
        internal static void Open(SquadEmblemHost host, string squadId)
        {
            try
            {
                Close();
                Node parent = Ascent.UI.GameUI.Instance;
                if (parent == null || host == null || string.IsNullOrEmpty(squadId)) return;
                _host = host; _sid = squadId;
                MilStyle.LoadFonts();

                _canvas = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileSquadEmblem" };
                parent.AddChild(_canvas);

                // The full-screen centring container ignores the mouse so clicks outside the panel
                // reach what lies beneath; the frame below stops them over the panel itself.
                var wrap = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                wrap.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                _canvas.AddChild(wrap);

                var frame = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
                MilStyle.Frame(frame, 16);
                wrap.AddChild(frame);

                var root = new VBoxContainer();
                root.AddThemeConstantOverride("separation", 8);
                frame.AddChild(root);

                // --- Header ---
                var head = new HBoxContainer();
                head.AddThemeConstantOverride("separation", 12);
                root.AddChild(head);
                var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                titles.AddThemeConstantOverride("separation", 0);
                head.AddChild(titles);
                titles.AddChild(MilStyle.Caps("COMMAND  ·  INSIGNIA", MilStyle.Dim, 12));
                // The title falls back to "Squad" when the host has no SquadName callback or it
                // returns null.
                titles.AddChild(MilStyle.Font(new Label
                    { Text = (host.SquadName?.Invoke(squadId) ?? "Squad") + " — Emblem" },
                    MilStyle.TextBold, 26, MilStyle.Ink));

                var close = new Button { Text = "CLOSE", FocusMode = Control.FocusModeEnum.None,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
                MilStyle.Button(close, true);
                // CLOSE only frees the canvas; it does not fire Changed.
                close.Pressed += Close;
                head.AddChild(close);

                root.AddChild(MilStyle.Hairline());

                var body = new HBoxContainer();
                body.AddThemeConstantOverride("separation", 18);
                root.AddChild(body);

                // --- Left: the flag, live ---
                var left = new VBoxContainer { CustomMinimumSize = new Vector2(270, 0) };
                left.AddThemeConstantOverride("separation", 6);
                body.AddChild(left);
                left.AddChild(Section("ON THE STANDARD"));
                // The flag preview is added only when the host returns a texture, and nothing
                // takes its place otherwise.
                var flag = host.FlagPreview?.Invoke(squadId);
                if (flag != null)
                    left.AddChild(new TextureRect { Texture = flag, CustomMinimumSize = new Vector2(260, 202),
                        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                        MouseFilter = Control.MouseFilterEnum.Ignore });
                left.AddChild(Section("THE EMBLEM"));
                var icon = host.EmblemIcon?.Invoke(squadId);
                // A null current key means the squad has no emblem: the label turns dim and the
                // NONE tile is highlighted.
                var current = host.Current?.Invoke(squadId);
                var now = new HBoxContainer();
                now.AddThemeConstantOverride("separation", 10);
                left.AddChild(now);
                now.AddChild(new TextureRect { Texture = icon, CustomMinimumSize = new Vector2(96, 96),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    MouseFilter = Control.MouseFilterEnum.Ignore });
                var nowText = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
                nowText.AddChild(MilStyle.Font(new Label { Text = EmblemRules.Label(current) },
                    MilStyle.TextBold, 18, current != null ? MilStyle.Accent : MilStyle.Dim));
                nowText.AddChild(MilStyle.Font(new Label
                    { Text = "Flies on the squad's standard\nand shows beside its name.",
                      AutowrapMode = TextServer.AutowrapMode.Off },
                    MilStyle.Text, 13, MilStyle.Dim));
                now.AddChild(nowText);

                // How the emblem sits on the cloth.
                var sty = host.EmblemStyle?.Invoke(squadId) ?? ("border", 100, 0, null);
                // The size slider moves in steps of 5 and reads out as a percentage, so 120 shows
                // "120%". Each style setter passes null in the slots its control does not own.
                left.AddChild(Slider("SIZE", EmblemRules.MinScale, EmblemRules.MaxScale, 5, sty.size,
                    v => v + "%",
                    v => _host?.SetEmblemStyle?.Invoke(_sid, null, v, null, null)));
                // The shift readout reads 0 as "CENTRE", 3 as "DOWN 3" and -4 as "UP 4"; the range
                // runs the same distance either side of zero.
                left.AddChild(Slider("POSITION", -EmblemRules.MaxShift, EmblemRules.MaxShift, 1, sty.down,
                    v => v == 0 ? "CENTRE" : v > 0 ? "DOWN " + v : "UP " + (-v),
                    v => _host?.SetEmblemStyle?.Invoke(_sid, null, null, v, null)));

                var flatPatch = new Button { Text = "OWN COLOURS", FocusMode = Control.FocusModeEnum.None,
                    ToggleMode = false, TooltipText = "The emblem as it was drawn" };
                // Its second styling argument is true only while the style holds a patch colour.
                MilStyle.Button(flatPatch, sty.patch != null);
                // Sends an empty string as the patch, which is distinct from the null that other
                // setters use to leave the patch alone, and is the same value DEFAULT sends.
                flatPatch.Pressed += () => { _host?.SetEmblemStyle?.Invoke(_sid, null, null, null, ""); Rebuild(); };
                // Built at 270 wide to fit the left column, where the right column's rows use 470.
                var patchRow = ColourRow("EMBLEM COLOUR", sty.patch,
                    hex => _host?.SetEmblemStyle?.Invoke(_sid, null, null, null, hex), 270);
                left.AddChild(patchRow);
                left.AddChild(flatPatch);

                // --- Right: the library ---
                var right = new VBoxContainer { CustomMinimumSize = new Vector2(470, 0) };
                right.AddThemeConstantOverride("separation", 6);
                body.AddChild(right);
                right.AddChild(Section("EMBLEMS"));

                var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(470, 220),
                    HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
                right.AddChild(scroll);
                var grid = new GridContainer { Columns = 7 };
                grid.AddThemeConstantOverride("h_separation", 4);
                grid.AddThemeConstantOverride("v_separation", 4);
                scroll.AddChild(grid);
                // NONE comes first with a null key, and picking it passes null to SetEmblem.
                grid.AddChild(Tile(null, "NONE", null, current == null));
                // A missing Library callback, or one that returns null, leaves only the NONE tile.
                // The current emblem is matched with case-sensitive string equality.
                foreach (var (key, label, tex) in host.Library?.Invoke() ?? [])
                    grid.AddChild(Tile(key, label, tex, key == current));

                var import = new HBoxContainer();
                import.AddThemeConstantOverride("separation", 6);
                right.AddChild(import);
                var importBtn = new Button { Text = "IMPORT YOUR OWN", FocusMode = Control.FocusModeEnum.None,
                    TooltipText = "Open your emblem folder: drop square PNGs there (transparent background), then RESCAN" };
                MilStyle.Button(importBtn, true);
                // Opening the folder does not rebuild; new files show up only after RESCAN.
                importBtn.Pressed += () => _host?.OpenFolder?.Invoke();
                import.AddChild(importBtn);
                var rescan = new Button { Text = "RESCAN", FocusMode = Control.FocusModeEnum.None,
                    TooltipText = "Pick up emblems added to the folder" };
                MilStyle.Button(rescan, true);
                // Rebuild redraws the grid from Library after the host has rescanned.
                rescan.Pressed += () => { _host?.Rescan?.Invoke(); Rebuild(); };
                import.AddChild(rescan);

                // The folder path is shown only when it is non-empty; arbitrary autowrap lets a
                // long path break anywhere within the 470 width.
                var path = host.FolderPath?.Invoke();
                if (!string.IsNullOrEmpty(path))
                    right.AddChild(MilStyle.Font(new Label { Text = path,
                        AutowrapMode = TextServer.AutowrapMode.Arbitrary, CustomMinimumSize = new Vector2(470, 0) },
                        MilStyle.Mono, 11, MilStyle.Dim));

                // These fallback hex strings are used only to highlight swatches and seed the
                // pickers; nothing is written to the host unless a colour is picked.
                var (cloth, trim) = host.FlagColours?.Invoke(squadId) ?? ("333A36", "171A1A");
                right.AddChild(Section("COLOURS"));
                // The cloth row passes null for trim and the trim row passes null for cloth, so
                // each changes only its own colour.
                right.AddChild(ColourRow("CLOTH", cloth, hex =>
                    _host?.SetFlagColours?.Invoke(_sid, hex, null), 470));
                right.AddChild(ColourRow("TRIM", trim, hex =>
                    _host?.SetFlagColours?.Invoke(_sid, null, hex), 470));

                right.AddChild(MilStyle.MonoLabel("TRIM STYLE", MilStyle.Dim, 11, false));
                var styles = new HFlowContainer();
                styles.AddThemeConstantOverride("h_separation", 4);
                styles.AddThemeConstantOverride("v_separation", 4);
                foreach (var (key, label) in EmblemRules.TrimStyles)
                {
                    var b = new Button { Text = label, FocusMode = Control.FocusModeEnum.None };
                    // The current style gets the other styling flag plus the accent font colour.
                    var on = key == sty.trim;
                    MilStyle.Button(b, !on);
                    if (on) b.AddThemeColorOverride("font_color", MilStyle.Accent);
                    // Each button's handler keeps its own key.
                    var pickStyle = key;
                    b.Pressed += () =>
                    {
                        // "border" is sent as an empty string, the same trim value DEFAULT writes;
                        // every other key is sent as it stands.
                        _host?.SetEmblemStyle?.Invoke(_sid, pickStyle == "border" ? "" : pickStyle, null, null, null);
                        Rebuild();
                    };
                    styles.AddChild(b);
                }
                right.AddChild(styles);

                var def = new Button { Text = "DEFAULT FLAG", FocusMode = Control.FocusModeEnum.None,
                    TooltipText = "Dark olive cloth, black border, the emblem in its own colours at its standard size" };
                MilStyle.Button(def, true);
                // Resets both colours with empty strings, then trim, size 100, no shift and no
                // patch in one call, before a single rebuild.
                def.Pressed += () =>
                {
                    _host?.SetFlagColours?.Invoke(_sid, "", "");
                    _host?.SetEmblemStyle?.Invoke(_sid, "", 100, 0, "");
                    Rebuild();
                };
                right.AddChild(def);

                // Logged only once the whole window has been built.
                Log.Info("[emblems] editor opened for "
                    + (host.SquadName?.Invoke(squadId) ?? squadId) + ".");
            }
            catch (Exception e) { Log.Warn("[emblems] editor open failed: " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim()); }
        }

        /// <summary>Rebuild the whole panel over itself, so a pick shows up at once.</summary>
        private static void Rebuild()
        {
            // Changed runs before Open, so whatever its listeners update on the host is already in
            // place when the previews and styles are read again; nothing is redrawn before the
            // first successful Open has stored a host and squad.
            try { Changed?.Invoke(); } catch { }
            if (_host != null && _sid != null) Open(_host, _sid);
        }

        // One emblem on the grid, or NONE (key null). Shows its label as text where there is no icon.
        private static Control Tile(string key, string label, Texture2D tex, bool on)
        {
            // Text is shown only when there is no icon, so a tile with a texture carries its label
            // only as a tooltip.
            var b = new Button { CustomMinimumSize = new Vector2(62, 62),
                FocusMode = Control.FocusModeEnum.None, TooltipText = label,
                Icon = tex, ExpandIcon = true, IconAlignment = HorizontalAlignment.Center,
                Text = tex == null ? label : "" };
            // All three states share one look apart from a lighter hover background; a selected
            // tile gets a 2-pixel accent border against a faint 1-pixel white one.
            foreach (var state in new[] { "normal", "hover", "pressed" })
            {
                var s = new StyleBoxFlat
                {
                    BgColor = state == "hover" ? new Color(0.16f, 0.17f, 0.16f) : new Color(0.10f, 0.11f, 0.10f),
                    BorderColor = on ? MilStyle.Accent : new Color(1, 1, 1, 0.10f),
                };
                s.SetBorderWidthAll(on ? 2 : 1);
                s.SetContentMarginAll(4);
                b.AddThemeStyleboxOverride(state, s);
            }
            // Font overrides matter only for text tiles, using the bold font when it has been
            // loaded.
            if (tex == null)
            {
                if (MilStyle.TextBold != null) b.AddThemeFontOverride("font", MilStyle.TextBold);
                b.AddThemeFontSizeOverride("font_size", 13);
                b.AddThemeColorOverride("font_color", on ? MilStyle.Accent : MilStyle.Dim);
            }
            // key is captured per tile, so NONE passes null.
            b.Pressed += () => { _host?.SetEmblem?.Invoke(_sid, key); Rebuild(); };
            return b;
        }

        // A labelled slider with its own live readout. Dragging only moves the number;
        // releasing after a change commits to the host and rebuilds the editor.
        private static Control Slider(string label, int min, int max, int step, int value,
            Func<int, string> show, Action<int> set)
        {
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 0);
            var head = new HBoxContainer();
            head.AddChild(MilStyle.MonoLabel(label, MilStyle.Dim, 11, false));
            var val = MilStyle.MonoLabel(show(value), MilStyle.Accent, 11, false);
            val.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            val.HorizontalAlignment = HorizontalAlignment.Right;
            head.AddChild(val);
            box.AddChild(head);
            // Values are doubles on the slider and are cast to int for the readout and the setter.
            var sl = new HSlider { MinValue = min, MaxValue = max, Step = step, Value = value,
                CustomMinimumSize = new Vector2(260, 18), FocusMode = Control.FocusModeEnum.None };
            // While dragging, only the readout changes; the host is not touched.
            sl.ValueChanged += v => val.Text = show((int)v);
            sl.DragEnded += changed =>
            {
                // DragEnded reports whether the value moved during the drag; a drag that ends
                // where it began commits nothing.
                if (!changed) return;
                set((int)sl.Value);
                Rebuild();
            };
            box.AddChild(sl);
            return box;
        }

        // One row of palette swatches, then a picker for any other colour.
        private static Control ColourRow(string label, string currentHex,
            Action<string> set, int width = 470)
        {
            // Turns a hex string into a Color through EmblemRules.Rgb, for swatch fills and the
            // picker's starting colour.
            Color C(string hex)
            {
                var (r, g, b) = EmblemRules.Rgb(hex);
                return new Color((float)r, (float)g, (float)b);
            }
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 2);
            box.AddChild(MilStyle.MonoLabel(label, MilStyle.Dim, 11, false));
            var row = new HFlowContainer { CustomMinimumSize = new Vector2(width, 0) };
            row.AddThemeConstantOverride("h_separation", 4);
            row.AddThemeConstantOverride("v_separation", 4);
            foreach (var (name, hex) in EmblemRules.Palette)
            {
                var b = new Button { CustomMinimumSize = new Vector2(24, 24),
                    FocusMode = Control.FocusModeEnum.None, TooltipText = name };
                // Matching ignores case, so "333a36" highlights the "333A36" swatch; a null
                // current colour highlights none.
                var on = string.Equals(hex, currentHex, StringComparison.OrdinalIgnoreCase);
                foreach (var state in new[] { "normal", "hover", "pressed" })
                {
                    var s = new StyleBoxFlat { BgColor = C(hex),
                        BorderColor = on ? MilStyle.Accent : new Color(0f, 0f, 0f, 0.6f) };
                    s.SetBorderWidthAll(on ? 2 : 1);
                    b.AddThemeStyleboxOverride(state, s);
                }
                // Each swatch keeps its own hex for the handler.
                var pick = hex;
                // A palette swatch commits at once, unlike the picker below.
                b.Pressed += () => { set(pick); Rebuild(); };
                row.AddChild(b);
            }
            // The picker starts from the current colour, or "171A1A" when there is none, and
            // offers no alpha, so only RGB is ever written.
            var custom = new ColorPickerButton { Color = C(currentHex ?? "171A1A"),
                CustomMinimumSize = new Vector2(60, 26),
                FocusMode = Control.FocusModeEnum.None, EditAlpha = false,
                TooltipText = "Any colour" };
            // The colour when the picker was built, compared against when its popup closes.
            var start = custom.Color;
            // It commits once when the popup closes, only if the colour was changed, and then
            // rebuilds the window.
            custom.PopupClosed += () =>
            {
                if (custom.Color == start) return;
                set(EmblemRules.Hex(custom.Color.R, custom.Color.G, custom.Color.B));
                Rebuild();
            };
            row.AddChild(custom);
            box.AddChild(row);
            return box;
        }

        /// <summary>
        /// A section heading in caps with a hairline under it, used to separate each group in both
        /// columns.
        /// </summary>
        private static Control Section(string text)
        {
            var col = new VBoxContainer();
            col.AddThemeConstantOverride("separation", 3);
            col.AddChild(MilStyle.Caps(text, MilStyle.Ink, 13));
            col.AddChild(MilStyle.Hairline());
            return col;
        }
    }
}
