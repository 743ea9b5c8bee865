/*
 * Builds and manages one full-screen overlay, a Godot CanvasLayer that shows a captain's sheet for
 * one agent: a single narrow column for an NCO, or a head, three framed columns, a footer and an
 * optional perk popup for an officer. Open builds a WideFrame and fills its containers through
 * GodotPanelHost instances, which CaptainSheetLayout drives through the IPanelBuilder calls. Every
 * button press goes back to the caller's handlers, each wrapped so that an exception is only
 * logged. The plate starts transparent. FitLater sizes the scroll viewport over a deferred call
 * and a short timer, restores the scroll offset, then reveals the plate and only then frees the
 * sheet it replaces, so a rebuild swaps in place. The static fields _open, _scroll and _openFor
 * track the one open sheet; Close frees it and calls OnClosed.
 */
using System;
using Godot;

namespace RankAndFile
{
    /// <summary>Captain sheet in the game's own skin: a dense, graphite,
    /// hairline-framed document printed in the MilStyle faces — one narrow column
    /// for an NCO, three columns and a footer for the officer console.</summary>
    public static class CaptainSheet
    {
        /// <summary>The sheet's canvas layer.</summary>
        private const int LayerNum = 180;

        /// <summary>
        /// The layer of the sheet currently shown, or null. It is set as soon as Open queues the
        /// layer for addition, and cleared by Close and at the start of each Open. IsOpen also
        /// checks instance validity, because a queued free can leave a dead reference here.
        /// </summary>
        private static CanvasLayer _open;
        /// <summary>
        /// The open sheet's scroll viewport. The next Open reads its offset and its fitted height
        /// to carry them into the rebuild.
        /// </summary>
        private static ScrollContainer _scroll;
        /// <summary>
        /// AgentId of the data the open sheet was built from. Scroll state is carried over only
        /// when the next Open has the same id; two nulls also count as the same.
        /// </summary>
        private static string _openFor;

        /// <summary>The sheet's instrument palette: graphite, hairlines, one streak
        /// of brass, flat area controls.</summary>
        internal static class Palette
        {
            /// <summary>
            /// Opaque RGBA colours in the 0–1 range. StreakBright and TextPrimary hold the same
            /// steel value, and ButtonEdge repeats PanelEdge.
            /// </summary>
            public static readonly Color PanelBg = new Color(0.035f, 0.04f, 0.045f, 1f);       // graphite document
            public static readonly Color PanelEdge = new Color(0.2f, 0.22f, 0.24f, 1f);        // hairline frame
            public static readonly Color Streak = new Color(0.82f, 0.74f, 0.52f, 1f);          // brass — the one hue
            public static readonly Color StreakBright = new Color(0.86f, 0.87f, 0.85f, 1f);    // steel highlights
            public static readonly Color TextPrimary = new Color(0.86f, 0.87f, 0.85f, 1f);     // steel
            public static readonly Color TextMuted = new Color(0.5f, 0.53f, 0.55f, 1f);        // caption grey
            public static readonly Color ButtonBg = new Color(0.055f, 0.06f, 0.065f, 1f);      // flat graphite area control
            public static readonly Color ButtonHover = new Color(0.1f, 0.11f, 0.12f, 1f);      // lift
            public static readonly Color ButtonEdge = new Color(0.2f, 0.22f, 0.24f, 1f);       // hairline
            public static readonly Color Disabled = new Color(0.35f, 0.37f, 0.4f, 1f);         // worn out, still legible
            public static readonly Color Good = new Color(0.55f, 0.7f, 0.5f, 1f);
            public static readonly Color Warn = new Color(0.92f, 0.66f, 0.24f, 1f);
        }

        /// <summary>The big sheet's frame in the game's own skin: a screen-centred
        /// plate. Owns the close button, the scroll viewport, and the fit-to-content
        /// sizing — shared by the NCO sheet and the officer console.</summary>
        internal sealed class WideFrame
        {
            /// <summary>
            /// Root of every node Build and Popup create, so freeing this layer removes the whole
            /// sheet, popup included.
            /// </summary>
            public CanvasLayer Canvas;
            /// <summary>The head column beside the close button: the masthead.</summary>
            public VBoxContainer Top;
            /// <summary>Empty body columns, left to right, for the caller to fill.</summary>
            public VBoxContainer[] Cols;
            /// <summary>
            /// Vertical-only scroller. Fit writes its CustomMinimumSize height, and that height
            /// alone decides whether the body scrolls or shows in full.
            /// </summary>
            public ScrollContainer Scroll;
            /// <summary>The plate's always-visible foot below the scroll viewport.</summary>
            public VBoxContainer Footer;

            /// <summary>
            /// _body is the padded wrapper whose minimum height Fit measures as the document, _head
            /// is the masthead row whose height Fit reserves, and _popup is the most recent Popup
            /// overlay, which Show reveals.
            /// </summary>
            private Control _body, _head, _popup;
            private Button _close;
            /// <summary>
            /// The plate itself. It is built fully transparent and becomes opaque only in Show.
            /// </summary>
            private Control _panel;

            /// <summary>Build the frame.</summary>
            /// <param name="colMins">Body columns' minimum widths; null for the NCO
            /// sheet's single narrow column.</param>
            /// <param name="narrowWidth">The narrow column's minimum width.</param>
            internal static WideFrame Build(string name, int layer, float[] colMins, float narrowWidth, Action onClose)
            {
                // Nodes are built as CanvasLayer > CenterContainer > PanelContainer > VBox, with
                // the VBox holding the head row, the scroll and the footer in that order. Fit
                // depends on this order, because it takes the scroll's parent's third child as the
                // footer.
                MilStyle.LoadFonts();
                var f = new WideFrame();
                f.Canvas = new CanvasLayer { Layer = layer, Name = name };

                // A screen-filling CenterContainer keeps the plate centred at any window size.
                // Ignore keeps the empty area around the plate from catching mouse input.
                var center = new CenterContainer();
                center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                center.MouseFilter = Control.MouseFilterEnum.Ignore;
                f.Canvas.AddChild(center);

                var panel = new PanelContainer();
                // Alpha 0 hides the plate until FitLater has sized it, so its first layout, before
                // it is fitted, is never seen. Stop makes the plate itself absorb clicks.
                panel.Modulate = new Color(1, 1, 1, 0);
                panel.MouseFilter = Control.MouseFilterEnum.Stop;
                MilStyle.Frame(panel, 18);
                center.AddChild(panel);
                f._panel = panel;

                var vbox = new VBoxContainer();
                vbox.AddThemeConstantOverride("separation", 12);
                panel.AddChild(vbox);

                // Head: the head column with the close button at the plate's right edge.
                var head = new HBoxContainer();
                head.AddThemeConstantOverride("separation", 12);
                vbox.AddChild(head);
                f.Top = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                f.Top.AddThemeConstantOverride("separation", 10);
                head.AddChild(f.Top);
                // Created enabled. Pressing it calls onClose, which Open passes as
                // CaptainSheet.Close. DockClose may later move this button into the masthead's
                // first row.
                var close = CaptainSheet.MakeButton("X", true);
                close.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
                close.TooltipText = "Close (Esc)";
                close.Pressed += () => onClose?.Invoke();
                head.AddChild(close);
                f._close = close;
                f._head = head;

                // Body: columns on a scroll viewport. The viewport grows with the
                // document (FitLater) up to the screen's budget, then scrolls.
                f.Scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
                f.Scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
                vbox.AddChild(f.Scroll);
                // Right gutter clear of the scroll bar's track so columns' right
                // hairlines aren't drawn over by it.
                var bodyPad = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                // Six pixels of right margin keep the scroll bar's track off the columns' right
                // hairlines.
                bodyPad.AddThemeConstantOverride("margin_right", 6);
                f.Scroll.AddChild(bodyPad);
                f._body = bodyPad;
                // The footer is a sibling of the scroll, not inside it, so it stays in view
                // however far the body is scrolled.
                f.Footer = new VBoxContainer();
                f.Footer.AddThemeConstantOverride("separation", 6);
                vbox.AddChild(f.Footer);

                // A null colMins means one unframed column whose minimum width is narrowWidth;
                // Open passes 430 for the NCO sheet.
                if (colMins == null)
                {
                    // One narrow column for a service sheet.
                    var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(narrowWidth, 0f) };
                    col.AddThemeConstantOverride("separation", 7);
                    bodyPad.AddChild(col);
                    f.Cols = new[] { col };
                }
                else
                {
                    // One framed cell per entry in colMins. For the officer widths {300, 420, 260}
                    // plus two 10px gaps, the row is at least 1000px wide.
                    var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                    row.AddThemeConstantOverride("separation", 10);
                    bodyPad.AddChild(row);
                    f.Cols = new VBoxContainer[colMins.Length];
                    for (int i = 0; i < colMins.Length; i++)
                    {
                        // Each column cell gets a hairline frame and flat margins,
                        // so columns read as instruments side by side rather than
                        // one run-on wall of text.
                        var cell = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(colMins[i], 0f) };
                        // A near-graphite fill at 90% alpha with a 1px TrackEdge border. Margins
                        // are 14px left, right and bottom and 8px at the top, so text sits off the
                        // hairline.
                        var cstyle = MilStyle.Flat(new Color(0.05f, 0.055f, 0.06f, 0.9f), MilStyle.TrackEdge, 1);
                        cstyle.ContentMarginLeft = cstyle.ContentMarginRight = 14f;
                        cstyle.ContentMarginTop = 8f;
                        cstyle.ContentMarginBottom = 14f;
                        cell.AddThemeStyleboxOverride("panel", cstyle);
                        row.AddChild(cell);
                        var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                        col.AddThemeConstantOverride("separation", 7);
                        cell.AddChild(col);
                        f.Cols[i] = col;
                    }
                }
                // The columns are still empty here; the caller fills Top, Cols and Footer before
                // calling FitLater.
                return f;
            }

            /// <summary>A centred plate of a given width on a dimmed backdrop, layered
            /// over the frame without a second CanvasLayer.</summary>
            internal VBoxContainer Popup(float width)
            {
                // Stop on this full-rect root, and on the dim rect below, keeps clicks from
                // reaching the plate underneath while the popup is up. Alpha 0 hides it until
                // Show.
                var popup = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
                popup.Modulate = new Color(1, 1, 1, 0);
                popup.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                // 45% black over the whole screen dims the sheet behind the popup.
                var dim = new ColorRect { Color = new Color(0, 0, 0, 0.45f), MouseFilter = Control.MouseFilterEnum.Stop };
                dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                popup.AddChild(dim);
                var cc = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                cc.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                popup.AddChild(cc);
                // Only the minimum width is fixed; the height follows whatever the caller adds to
                // the returned box.
                var outer = new PanelContainer { CustomMinimumSize = new Vector2(width, 0f), MouseFilter = Control.MouseFilterEnum.Stop };
                MilStyle.Frame(outer, 18);
                cc.AddChild(outer);
                var box = new VBoxContainer();
                box.AddThemeConstantOverride("separation", 8);
                outer.AddChild(box);
                // Added after the CenterContainer, so it is the canvas's last child and draws
                // above the plate. Only the latest overlay is remembered in _popup.
                Canvas.AddChild(popup);
                _popup = popup;
                return box;
            }

            /// <summary>Size the scroll viewport to the document (up to the screen's budget)
            /// once it has a layout: fit on the next idle frame, fit again after a short
            /// timer, restore the scroll offset, then reveal the plate and free the layer
            /// it replaces.</summary>
            /// <param name="keepScroll">Restore this scroll offset (a rebuild after an
            /// action keeps its place).</param>
            internal void FitLater(int keepScroll, CanvasLayer replaces = null, float seedHeight = 0f)
            {
                // Docks the close button first, so that the head measured by Fit already has its
                // final layout.
                DockClose();
                // The closures below capture these locals, not the fields, at the time of this
                // call.
                var scroll = Scroll;
                var body = _body;
                var head = _head;
                var panel = _panel;
                var popup = _popup;
                // Seeding with the replaced sheet's viewport height keeps the first layout of a
                // rebuild the same size as the sheet it replaces.
                if (seedHeight > 0f)
                    scroll.CustomMinimumSize = new Vector2(0f, seedHeight);

                // Last step: restore a positive scroll offset, if the scroll still exists, then
                // reveal the plate. Zero means there is nothing to restore.
                Action settle = () =>
                {
                    if (keepScroll > 0 && GodotObject.IsInstanceValid(scroll))
                        scroll.ScrollVertical = keepScroll;
                    Show(panel, popup, replaces);
                };
                // Second pass, run when the timer fires. It fits again once the containers have
                // settled, then queues settle for the next idle point.
                Action refit = () =>
                {
                    Fit(scroll, body, head);
                    Callable.From(settle).CallDeferred();
                };
                // This runs at idle time. Open queues the AddChild of the canvas with CallDeferred
                // before calling FitLater, and deferred calls run in the order they were queued,
                // so the canvas is normally in the tree when this fits.
                Callable.From(() =>
                {
                    Fit(scroll, body, head);
                    var tree = GodotObject.IsInstanceValid(scroll) && scroll.IsInsideTree() ? scroll.GetTree() : null;
                    // Without a tree no timer can be made, so the plate is shown at once after a
                    // single fit rather than staying invisible.
                    if (tree == null)
                    {
                        Show(panel, popup, replaces);
                        return;
                    }
                    // A 50ms timer. processAlways=true lets it fire even while the tree is paused;
                    // the two false flags mean idle-frame processing and honouring the time scale.
                    tree.CreateTimer(0.05, true, false, false).Timeout += refit;
                }).CallDeferred();
            }

            /// <summary>
            /// Makes the plate and popup opaque and frees the replaced layer. The old sheet is
            /// freed only here, so it stays on screen until the new one is ready. It is never freed
            /// when it is this frame's own canvas.
            /// </summary>
            private void Show(Control panel, Control popup, CanvasLayer replaces)
            {
                try
                {
                    if (GodotObject.IsInstanceValid(panel)) panel.Modulate = new Color(1, 1, 1, 1);
                    if (popup != null && GodotObject.IsInstanceValid(popup)) popup.Modulate = new Color(1, 1, 1, 1);
                    if (replaces != null && replaces != Canvas && GodotObject.IsInstanceValid(replaces)) replaces.QueueFree();
                }
                catch (Exception ex)
                {
                    // A failed reveal is logged and swallowed, so FitLater's queued callbacks
                    // never raise an error.
                    Log.Warn("[frame] show failed: " + ex.Message);
                }
            }

            /// <summary>Sheets own one close control: keep it with the masthead's title
            /// row when there is one, where a separate header beside the panel reads
            /// like a second frame.</summary>
            private void DockClose()
            {
                try
                {
                    // The button moves only when the masthead's first child is an HBoxContainer.
                    // Otherwise it stays in the head row beside Top.
                    if (_close == null || Top == null || Top.GetChildCount() == 0) return;
                    if (!(Top.GetChild(0) is HBoxContainer header)) return;
                    // The button is detached from its current parent and appended at the end of
                    // the header row, so it lands at the row's right end.
                    _close.GetParent()?.RemoveChild(_close);
                    header.AddChild(_close);
                }
                catch (Exception ex) { Log.Warn("[frame] could not dock the close button: " + ex.Message); }
            }

            /// <summary>Size the scroll viewport to the document, leaving room for the
            /// head and the footer; shorter than the document means it scrolls.</summary>
            private static void Fit(ScrollContainer scroll, Control body, Control head)
            {
                try
                {
                    // Either node may have been freed by a close or a rebuild before this deferred
                    // call runs, and then there is nothing to size.
                    if (!GodotObject.IsInstanceValid(scroll) || !GodotObject.IsInstanceValid(body)) return;

                    // The body's combined minimum height is the full, unscrolled height of the
                    // document.
                    float docH = body.GetCombinedMinimumSize().Y;
                    // A height of zero or less means there is no layout yet; the viewport keeps
                    // its seed height until the timer pass.
                    if (docH <= 0f) return;
                    // The visible height of the viewport is the screen budget. A missing viewport
                    // gives 0, which the 300px check below treats as no cap.
                    float winH = scroll.GetViewport()?.GetVisibleRect().Size.Y ?? 0f;
                    float headH = GodotObject.IsInstanceValid(head) ? head.GetCombinedMinimumSize().Y : 0f;
                    // The footer is taken as the scroll's parent's third child (head, scroll,
                    // footer). Its height plus the 12px VBox gap is reserved along with the head.
                    if (scroll.GetParent() is VBoxContainer parentVbox && parentVbox.GetChildCount() > 2
                        && parentVbox.GetChild(2) is Control foot)
                        headH += foot.GetCombinedMinimumSize().Y + 12f;
                    // Example: window 800, head 60, footer 40 gives reserved 60 + 40 + 12 = 112
                    // and budget 800 − 112 − 90 = 598. A 1200px document gets 598 and scrolls; a
                    // 400px document gets 400. At 300px or less the document is never capped.
                    float budget = winH > 300f ? winH - headH - 90f : docH;
                    scroll.CustomMinimumSize = new Vector2(0f, Math.Min(docH, budget));
                }
                catch (Exception ex)
                {
                    Log.Warn("[frame] fit failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Implements IPanelBuilder by appending one group of controls to a single VBox per call.
        /// Pressed buttons call the stored handlers. Consecutive PromoteButton calls share one
        /// two-column grid.
        /// </summary>
        internal sealed class GodotPanelHost : IPanelBuilder
        {
            private readonly VBoxContainer _root;
            private readonly Action<Rank> _onPromote;
            private readonly Action<string> _onTakePerk;
            private readonly Action<string> _onCast;
            private readonly Action<string> _onAction;
            /// <summary>
            /// The grid that the current run of PromoteButton calls fills, or null once any other
            /// group has been added.
            /// </summary>
            private GridContainer _rankGrid;

            public GodotPanelHost(VBoxContainer root, Action<Rank> onPromote, Action<string> onTakePerk, Action<string> onCast, Action<string> onAction)
            {
                _root = root;
                _onPromote = onPromote;
                _onTakePerk = onTakePerk;
                _onCast = onCast;
                _onAction = onAction;
            }

            /// <summary>
            /// Every method except PromoteButton appends through here. That resets the grid, so
            /// rank buttons after any other group start a fresh grid.
            /// </summary>
            private void Add(Control c)
            {
                // Anything after the rank grid starts a new group.
                _rankGrid = null;
                _root.AddChild(c);
            }

            /// <summary>
            /// A 24pt bold title; a null title becomes empty text. A 1px steel streak is added
            /// beneath it as a separate group.
            /// </summary>
            public void Header(string text)
            {
                MilStyle.LoadFonts();
                Add(MilStyle.Font(new Label { Text = text ?? "" }, MilStyle.TextBold, 24, MilStyle.Ink));
                // A steel hairline under the header.
                Streak(MilStyle.Steel, 1);
            }

            /// <summary>
            /// A row with the eyebrow (skipped when empty) over a 30pt title, then the insignia,
            /// then the badge box, each part only when present.
            /// </summary>
            public void Banner(string eyebrow, string title, string badge, int pips, Rank insignia)
            {
                MilStyle.LoadFonts();
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 14);

                var texts = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                texts.AddThemeConstantOverride("separation", 0);
                if (!string.IsNullOrEmpty(eyebrow)) texts.AddChild(MilStyle.Caps(eyebrow, MilStyle.Dim, 12));
                texts.AddChild(MilStyle.Font(new Label { Text = title ?? "" }, MilStyle.TextBold, 30, MilStyle.Ink));
                row.AddChild(texts);

                // The insignia, drawn in brass — the metal device the glyph font can't
                // reproduce, so a promotion is something you can see.
                var devices = Insignia.For(insignia);
                if (devices.Count > 0)
                {
                    const float side = 54f;
                    const float scale = 1.5f;
                    var holder = new Control { CustomMinimumSize = new Vector2(side, side), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                        MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = CaptainSheetLayout.RankName(insignia) };
                    foreach (var device in devices)
                    {
                        var pts = new Vector2[device.Length];
                        for (int i = 0; i < device.Length; i++)
                            pts[i] = new Vector2((float)device[i].Item1 * scale, (float)device[i].Item2 * scale);
                        holder.AddChild(new Polygon2D { Color = MilStyle.Accent, Polygon = pts, Antialiased = true });
                    }
                    row.AddChild(holder);
                }

                // The badge is drawn as mono accent text in a transparent box with a 1px accent
                // border. An empty badge omits the box and its pips.
                if (!string.IsNullOrEmpty(badge))
                {
                    var badgeBox = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
                    var badgeStyle = MilStyle.Flat(new Color(0, 0, 0, 0), MilStyle.Accent, 1);
                    badgeStyle.ContentMarginLeft = badgeStyle.ContentMarginRight = 12f;
                    badgeStyle.ContentMarginTop = 5f;
                    badgeStyle.ContentMarginBottom = 6f;
                    badgeBox.AddThemeStyleboxOverride("panel", badgeStyle);
                    var pipCol = new VBoxContainer();
                    pipCol.AddThemeConstantOverride("separation", 4);
                    var badgeLbl = MilStyle.MonoLabel(badge, MilStyle.Accent, 20, true);
                    badgeLbl.HorizontalAlignment = HorizontalAlignment.Center;
                    pipCol.AddChild(badgeLbl);
                    // Each pip is a 10×3 accent bar, 3px apart; 3 pips make a row 10·3 + 3·2 =
                    // 36px wide. Zero or fewer pips add no row.
                    if (pips > 0)
                    {
                        var pipRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
                        pipRow.AddThemeConstantOverride("separation", 3);
                        for (int i = 0; i < pips; i++)
                            pipRow.AddChild(new ColorRect { Color = MilStyle.Accent, CustomMinimumSize = new Vector2(10f, 3f) });
                        pipCol.AddChild(pipRow);
                    }
                    badgeBox.AddChild(pipCol);
                    row.AddChild(badgeBox);
                }
                Add(row);
            }

            /// <summary>
            /// One readout per caption, with 1px dividers between them. A null captions array
            /// yields an empty framed strip.
            /// </summary>
            public void Readouts(string[] captions, string[] values, string[] notes)
            {
                MilStyle.LoadFonts();
                var rect = new PanelContainer();
                var rectStyle = MilStyle.Flat(MilStyle.Track, MilStyle.TrackEdge, 1);
                rectStyle.ContentMarginLeft = rectStyle.ContentMarginRight = 14f;
                rectStyle.ContentMarginTop = rectStyle.ContentMarginBottom = 8f;
                rect.AddThemeStyleboxOverride("panel", rectStyle);
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 16);
                rect.AddChild(row);
                for (int i = 0; i < (captions?.Length ?? 0); i++)
                {
                    // Faint dividers between readouts, not card borders.
                    if (i > 0)
                        row.AddChild(new ColorRect { Color = MilStyle.TrackEdge, CustomMinimumSize = new Vector2(1f, 0f) });
                    var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                    box.AddThemeConstantOverride("separation", 0);
                    box.AddChild(MilStyle.Caps(captions[i], MilStyle.Dim, 11));
                    // A missing or null value shows an em dash.
                    box.AddChild(MilStyle.MonoLabel(values != null && i < values.Length ? (values[i] ?? "—") : "—", MilStyle.Ink, 22, true));
                    string note = notes != null && i < notes.Length ? notes[i] : null;
                    // A missing note becomes a single space, not empty text, so every readout
                    // keeps its three lines and the cells stay the same height.
                    box.AddChild(MilStyle.Font(new Label { Text = note ?? " " }, MilStyle.Text, 13, MilStyle.Dim));
                    row.AddChild(box);
                }
                Add(rect);
            }

            /// <summary>
            /// A 2px accent tick, the caption, then a hairline filling the rest of the row. The 6px
            /// spacer is added as its own group before the row.
            /// </summary>
            public void SubHeader(string text)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                row.AddChild(new ColorRect { Color = MilStyle.Accent, CustomMinimumSize = new Vector2(2f, 10f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
                row.AddChild(MilStyle.Caps(text, MilStyle.Ink, 12));
                var cHairline = MilStyle.Hairline();
                cHairline.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                cHairline.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                row.AddChild(cHairline);
                Add(new Control { CustomMinimumSize = new Vector2(0f, 6f) });
                Add(row);
            }

            /// <summary>
            /// Label and value both expand, so they split the width; the value is right-aligned and
            /// set bolder and larger.
            /// </summary>
            public void Row(string label, string value)
            {
                MilStyle.LoadFonts();
                var row = new HBoxContainer();
                var lab = MilStyle.Font(new Label { Text = label }, MilStyle.Text, 14, MilStyle.Dim);
                lab.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                var val = MilStyle.Font(new Label { Text = (value), HorizontalAlignment = HorizontalAlignment.Right }, MilStyle.TextBold, 15, MilStyle.Ink);
                val.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                row.AddChild(lab);
                row.AddChild(val);
                Add(row);
            }

            public void Meter(string label, double fraction01, string caption)
            {
                MilStyle.LoadFonts();
                // NaN becomes 0 and the value is clamped to 0–1, so the bar never overflows its
                // well or goes negative.
                double f = double.IsNaN(fraction01) ? 0 : Math.Max(0, Math.Min(1, fraction01));
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 10);
                row.AddChild(MilStyle.Font(new Label { Text = label, CustomMinimumSize = new Vector2(92f, 0f) }, MilStyle.Text, 14, MilStyle.Dim));
                // The rating as a metal well with a ruled-off bar and ten detent ticks.
                var track = new Panel { CustomMinimumSize = new Vector2(150f, 8f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
                track.AddThemeStyleboxOverride("panel", MilStyle.Flat(MilStyle.Track, MilStyle.TrackEdge, 1));
                // The fill starts inside the 1px border and is at most 148px wide; a fraction of
                // 0.37 fills 148 × 0.37 ≈ 54.8px.
                track.AddChild(new ColorRect { Color = MilStyle.Accent, Position = new Vector2(1f, 1f),
                    Size = new Vector2((float)(148.0 * f), 6f), MouseFilter = Control.MouseFilterEnum.Ignore });
                // k runs from 1 to 9, giving nine dark ticks at 15, 30 … 135px, which split the
                // 150px well into tenths.
                for (int k = 1; k < 10; k++)
                    track.AddChild(new ColorRect { Color = new Color(0f, 0f, 0f, 0.55f), Position = new Vector2(150f * k / 10f, 1f),
                        Size = new Vector2(1f, 6f), MouseFilter = Control.MouseFilterEnum.Ignore });
                row.AddChild(track);
                var cap = MilStyle.MonoLabel(caption ?? "", MilStyle.Ink, 13, false);
                cap.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                cap.HorizontalAlignment = HorizontalAlignment.Right;
                row.AddChild(cap);
                Add(row);
            }

            /// <summary>
            /// Warn and Good get their own colours; any other kind falls back to Dim for the strip.
            /// </summary>
            public void Note(string text, NoteKind kind)
            {
                MilStyle.LoadFonts();
                var col = kind == NoteKind.Warn ? MilStyle.Warn : kind == NoteKind.Good ? MilStyle.Good : MilStyle.Dim;
                var t = MilStyle.Font(new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }, MilStyle.Text, 14, kind == NoteKind.Info ? MilStyle.Dim : MilStyle.Ink);
                // Info notes are a plain dim label with no strip; every other kind is an Ink label
                // beside a 2px colour strip.
                if (kind == NoteKind.Info) { Add(t); return; }
                // A colour strip beside a strong note — instrument callouts,
                // not underlined lines floating over their column.
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                row.AddChild(new ColorRect { Color = col, CustomMinimumSize = new Vector2(2f, 0f) });
                row.AddChild(t);
                Add(row);
            }

            /// <summary>
            /// The grid goes straight onto _root rather than through Add, so creating it does not
            /// clear _rankGrid; later calls append to the same grid until another group is added.
            /// </summary>
            public void PromoteButton(Rank rank, bool enabled, string disabledReason)
            {
                if (_rankGrid == null)
                {
                    _rankGrid = new GridContainer { Columns = 2 };
                    _rankGrid.AddThemeConstantOverride("h_separation", 4);
                    _rankGrid.AddThemeConstantOverride("v_separation", 4);
                    _root.AddChild(_rankGrid);
                }
                // The text is the rank tag, a middle dot, then the rank name. A disabled button
                // gets disabledReason as its tooltip and no press handler.
                var btn = CaptainSheet.MakeButton(RankInfo.Tag(rank) + "  ·  " + CaptainSheetLayout.RankName(rank), enabled);
                btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                btn.TooltipText = enabled ? "Make them " + CaptainSheetLayout.RankName(rank) : disabledReason;
                if (enabled)
                {
                    // The rank is copied to a local that the press lambda captures.
                    Rank captured = rank;
                    btn.Pressed += () => _onPromote?.Invoke(captured);
                }
                _rankGrid.AddChild(btn);
            }

            /// <summary>
            /// The press handler is attached in every state, including taken or not takeable. It
            /// raises the action whose id is PerkOpen with perkId appended, so the perk page opens
            /// rather than the perk being taken here.
            /// </summary>
            public void Perk(string perkId, string label, bool taken, bool staged, bool takeable, string disabledReason)
            {
                // An instrument stamp, not a rank ribbon: type on a bordered square
                // and a square tick-box up front — filled once taken. A staged
                // (selected) perk wears the accent and a small square in its tick.
                var btn = new Button
                {
                    Text = (label ?? "").ToUpperInvariant(),
                    FocusMode = Control.FocusModeEnum.None,
                    Alignment = HorizontalAlignment.Left
                };
                btn.CustomMinimumSize = new Vector2(0f, 26f);
                MilStyle.Button(btn, takeable || staged);
                // Each state's StyleBoxFlat is duplicated before editing, so the theme's shared
                // boxes stay unchanged. A state whose box is not a StyleBoxFlat keeps the style as
                // it is.
                foreach (string state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
                {
                    if (btn.GetThemeStylebox(state) is StyleBoxFlat sb)
                    {
                        var style = (StyleBoxFlat)sb.Duplicate();
                        // The tick-box spans x 9–19, so a 26px left margin leaves 7px before the
                        // text.
                        style.ContentMarginLeft = 26f;          // clear of the tick-box
                        // A staged stamp wears the accent until it's struck in for real.
                        if (staged && state != "hover")
                        {
                            style.BorderColor = MilStyle.Accent;
                            style.BgColor = new Color(MilStyle.Accent, 0.1f);
                        }
                        btn.AddThemeStyleboxOverride(state, style);
                    }
                }
                // Colour order: taken or staged gives accent, otherwise takeable gives ink,
                // otherwise dim at 75% alpha.
                Color font = taken || staged ? MilStyle.Accent
                    : takeable ? MilStyle.Ink : new Color(MilStyle.Dim, 0.75f);
                btn.AddThemeColorOverride("font_color", font);
                // The tick-box itself.
                var tick = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(9f, 8f), Size = new Vector2(10f, 10f) };
                // The box is filled only when taken. Its border follows the same order as the
                // text, with steel in place of dim.
                tick.AddThemeStyleboxOverride("panel", MilStyle.Flat(taken ? MilStyle.Accent : new Color(0, 0, 0, 0), taken || staged ? MilStyle.Accent : takeable ? MilStyle.Ink : MilStyle.Steel, 1));
                // A staged perk gets a 4px accent square in the middle of the 10px box.
                if (staged) tick.AddChild(new ColorRect { Color = MilStyle.Accent, Position = new Vector2(3f, 3f), Size = new Vector2(4f, 4f), MouseFilter = Control.MouseFilterEnum.Ignore });
                btn.AddChild(tick);
                btn.TooltipText = taken ? label + " — taken"
                    : staged ? label + " — selected, press Accept to take it"
                    : takeable ? "Read " + label + " and select it"
                    : label + " — " + disabledReason;
                string open = CaptainSheetLayout.PerkOpen + perkId;
                btn.Pressed += () => _onAction?.Invoke(open);
                Add(btn);
            }

            /// <summary>
            /// Buttons are indexed by actionIds, so labels must be at least as long. A missing or
            /// short enabled array disables the extra buttons.
            /// </summary>
            public void ActionBar(string caption, string[] actionIds, string[] labels, bool[] enabled, int primary)
            {
                MilStyle.LoadFonts();
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                var lab = MilStyle.Font(new Label { Text = caption ?? "", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, AutowrapMode = TextServer.AutowrapMode.WordSmart }, MilStyle.Text, 14, MilStyle.Dim);
                row.AddChild(lab);
                for (int i = 0; i < (actionIds?.Length ?? 0); i++)
                {
                    bool on = enabled != null && i < enabled.Length && enabled[i];
                    var btn = CaptainSheet.MakeButton(labels[i], on);
                    btn.CustomMinimumSize = new Vector2(110f, 30f);
                    // The primary button is highlighted only when it is enabled; a primary index
                    // outside the range highlights none.
                    if (i == primary && on)
                    {
                        var accent = MilStyle.Flat(new Color(MilStyle.Accent, 0.2f), MilStyle.Accent, 1);
                        accent.ContentMarginLeft = accent.ContentMarginRight = 14f;
                        accent.ContentMarginTop = accent.ContentMarginBottom = 4f;
                        btn.AddThemeStyleboxOverride("normal", accent);
                        btn.AddThemeColorOverride("font_color", MilStyle.Accent);
                    }
                    // The id is copied per iteration, and a handler is attached only to enabled
                    // buttons.
                    string id = actionIds[i];
                    if (on) btn.Pressed += () => _onAction?.Invoke(id);
                    row.AddChild(btn);
                }
                Add(row);
            }

            /// <summary>
            /// A row with the tactic button, its command cost, and a strip of deck slots. The
            /// tactic button calls onCast; the slot pips call onAction.
            /// </summary>
            public void TacticButton(string tacticId, string label, bool enabled, string disabledReason, int slot, double commandCost)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                var btn = CaptainSheet.MakeButton(label, enabled);
                btn.Alignment = HorizontalAlignment.Left;
                btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                btn.TooltipText = enabled ? "Order " + label + " now" : disabledReason;
                if (enabled)
                {
                    string captured = tacticId;
                    btn.Pressed += () => _onCast?.Invoke(captured);
                }
                row.AddChild(btn);

                // The command cost of calling it: bright when it can be called,
                // dim when it can't.
                var cost = MilStyle.MonoLabel(commandCost.ToString("0"),
                    enabled ? MilStyle.Ink : MilStyle.Dim, 13, false);
                cost.CustomMinimumSize = new Vector2(24f, 0f);
                cost.HorizontalAlignment = HorizontalAlignment.Right;
                cost.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                cost.TooltipText = "Command cost";
                cost.MouseFilter = Control.MouseFilterEnum.Pass;
                row.AddChild(cost);

                // Staging: where this call sits on the officer's deck.
                var strip = new HBoxContainer();
                strip.AddThemeConstantOverride("separation", 0);
                // One pip per deck slot. The pip at index slot wears the accent and has no
                // handler; a slot outside 0 … SlotCount−1 leaves every pip plain.
                for (int i = 0; i < TacticLoadout.SlotCount; i++)
                {
                    bool wear = i == slot;
                    var pip = new Button
                    {
                        Text = TacticLoadout.SlotKeys[i],
                        FocusMode = Control.FocusModeEnum.None,
                        CustomMinimumSize = new Vector2(26f, 0f)
                    };
                    MilStyle.Button(pip, true);
                    if (wear)
                    {
                        var on = MilStyle.Flat(new Color(MilStyle.Accent, 0.18f), MilStyle.Accent, 1);
                        on.ContentMarginLeft = on.ContentMarginRight = 6f;
                        on.ContentMarginTop = on.ContentMarginBottom = 4f;
                        pip.AddThemeStyleboxOverride("normal", on);
                        pip.AddThemeStyleboxOverride("hover", on);
                        pip.AddThemeColorOverride("font_color", MilStyle.Accent);
                        pip.AddThemeColorOverride("font_hover_color", MilStyle.Accent);
                    }
                    else
                    {
                        pip.AddThemeColorOverride("font_color", MilStyle.Dim);
                    }
                    pip.TooltipText = wear
                        ? label + " is on the deck at " + TacticLoadout.SlotKeys[i]
                        : "Put " + label + " on the deck at " + TacticLoadout.SlotKeys[i];
                    // The action id comes from TacticLoadout for this tactic and slot index, and
                    // pressing a plain pip raises it through onAction.
                    string action = TacticLoadout.ActionId(tacticId, i);
                    if (!wear) pip.Pressed += () => _onAction?.Invoke(action);
                    strip.AddChild(pip);
                }
                row.AddChild(strip);
                Add(row);
            }

            /// <summary>
            /// Label, an accent value (an em dash when null), and a Next button that raises
            /// actionId only when enabled.
            /// </summary>
            public void Choice(string label, string value, string actionId, bool enabled, string disabledReason)
            {
                MilStyle.LoadFonts();
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 10);
                row.AddChild(MilStyle.Font(new Label { Text = label, CustomMinimumSize = new Vector2(92f, 0f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter }, MilStyle.Text, 14, MilStyle.Dim));
                var val = MilStyle.Font(new Label { Text = (value ?? "—"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter }, MilStyle.TextBold, 16, MilStyle.Accent);
                row.AddChild(val);
                var btn = CaptainSheet.MakeButton("Next  ›", enabled);
                // A disabled button shows disabledReason as its tooltip.
                btn.TooltipText = enabled ? "Next " + (label ?? "").ToLowerInvariant() : disabledReason;
                if (enabled)
                {
                    string captured = actionId;
                    btn.Pressed += () => _onAction?.Invoke(captured);
                }
                row.AddChild(btn);
                Add(row);
            }

            /// <summary>
            /// The whole member row is one button, so any click on it raises actionId.
            /// </summary>
            public void Member(string actionId, string tag, string name, string summary, double discipline01, bool lead)
            {
                MilStyle.LoadFonts();
                // One instrument row: tag, name, how they're doing, and a discipline
                // sliver with its reading. The lead carries the accent.
                var btn = new Button { FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(0f, 30f), TooltipText = "Select " + name };
                MilStyle.Button(btn, false);
                // The lead replaces only the normal box, so hover and pressed still use the plain
                // button style.
                if (lead)
                {
                    var on = MilStyle.Flat(new Color(MilStyle.Accent, 0.07f), new Color(MilStyle.Accent, 0.5f), 1);
                    btn.AddThemeStyleboxOverride("normal", on);
                }
                // The row is laid over the button with 10px side insets. It and every child ignore
                // the mouse, so clicks fall through to the button.
                var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                row.AddThemeConstantOverride("separation", 10);
                row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                row.OffsetLeft = 10f;
                row.OffsetRight = -10f;

                var tagLbl = MilStyle.MonoLabel(tag ?? "", lead ? MilStyle.Accent : MilStyle.Dim, 12, true);
                tagLbl.CustomMinimumSize = new Vector2(38f, 0f);
                tagLbl.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                tagLbl.MouseFilter = Control.MouseFilterEnum.Ignore;
                row.AddChild(tagLbl);
                var nameLbl = MilStyle.Font(new Label { Text = name ?? "", SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore }, MilStyle.TextBold, 15, MilStyle.Ink);
                nameLbl.CustomMinimumSize = new Vector2(96f, 0f);
                row.AddChild(nameLbl);
                var stateLbl = MilStyle.Font(new Label { Text = summary ?? "", ClipText = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore }, MilStyle.Text, 13, MilStyle.Dim);
                row.AddChild(stateLbl);

                // Same clamp as Meter: 0.5 gives a 21px sliver in the 42px well and the reading
                // "0.50"; NaN reads "0.00".
                double d = double.IsNaN(discipline01) ? 0 : Math.Max(0, Math.Min(1, discipline01));
                var wellOut = new Panel { CustomMinimumSize = new Vector2(44f, 6f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
                wellOut.AddThemeStyleboxOverride("panel", MilStyle.Flat(MilStyle.Track, MilStyle.TrackEdge, 1));
                wellOut.AddChild(new ColorRect { Color = MilStyle.Ink, Position = new Vector2(1f, 1f),
                    Size = new Vector2((float)(42.0 * d), 4f), MouseFilter = Control.MouseFilterEnum.Ignore });
                row.AddChild(wellOut);
                var disc = MilStyle.MonoLabel(d.ToString("0.00"), MilStyle.Ink, 12, false);
                disc.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                disc.MouseFilter = Control.MouseFilterEnum.Ignore;
                row.AddChild(disc);
                btn.AddChild(row);

                string captured = actionId;
                btn.Pressed += () => _onAction?.Invoke(captured);
                Add(btn);
            }

            /// <summary>
            /// The tooltip is set only for a disabled button with a reason; enabled buttons have
            /// none.
            /// </summary>
            public void ActionButton(string actionId, string label, bool enabled, string disabledReason)
            {
                var btn = CaptainSheet.MakeButton(label, enabled);
                if (!enabled && !string.IsNullOrEmpty(disabledReason)) btn.TooltipText = disabledReason;
                if (enabled)
                {
                    string captured = actionId;
                    btn.Pressed += () => _onAction?.Invoke(captured);
                }
                Add(btn);
            }

            /// <summary>
            /// A 2px empty spacer. Going through Add, it also ends any rank grid.
            /// </summary>
            public void Separator()
            {
                Add(new Control { CustomMinimumSize = new Vector2(0f, 2f) });
            }

            /// <summary>
            /// A full-width colour bar of the given height in pixels; Rule draws exactly the same
            /// thing.
            /// </summary>
            public void Streak(Color color, int height)
            {
                var s = new ColorRect { Color = color };
                s.CustomMinimumSize = new Vector2(0f, height);
                s.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                Add(s);
            }

            public void Rule(Color color, int height) => Streak(color, height);
        }

        /// <summary>
        /// False both after Close and when the layer was freed by other means.
        /// </summary>
        internal static bool IsOpen => _open != null && GodotObject.IsInstanceValid(_open);

        /// <summary>Open the sheet for one NCO, replacing any open sheet. Failures are
        /// logged, not thrown.</summary>
        /// <param name="onPromote">Called with the chosen rank.</param>
        /// <param name="onTakePerk">Called with a perk id.</param>
        /// <param name="onCast">Called with a tactic id to call in as the plan.</param>
        /// <param name="onAction">Called with a command action id (tactic staging,
        /// perk pages, choices, member selection).</param>
        public static void Open(CaptainSheetData data, Action<Rank> onPromote,
            Action<string> onTakePerk, Action<string> onCast,
            Action<string> onAction)
        {
            // Every host guards the caller's handlers so a throwing one only logs.
            GodotPanelHost HostFor(VBoxContainer box) => new GodotPanelHost(box,
                rank =>
                {
                    // Each handler is wrapped in a try/catch, so a handler that throws only logs a
                    // warning.
                    try { onPromote?.Invoke(rank); }
                    catch (Exception ex) { Log.Warn("[sheet] promote handler threw: " + ex.Message); }
                },
                perkId =>
                {
                    try { onTakePerk?.Invoke(perkId); }
                    catch (Exception ex) { Log.Warn("[sheet] perk handler threw: " + ex.Message); }
                },
                tacticId =>
                {
                    try { onCast?.Invoke(tacticId); }
                    catch (Exception ex) { Log.Warn("[sheet] cast handler threw: " + ex.Message); }
                },
                actionId =>
                {
                    try { onAction?.Invoke(actionId); }
                    catch (Exception ex) { Log.Warn("[sheet] action handler threw: " + ex.Message); }
                });

            // The previous sheet's layer. It is freed once the new sheet is revealed, or at once
            // if the build fails.
            CanvasLayer replaces = null;
            try
            {
                // Both stay 0 unless the open sheet belongs to the same agent, so a different
                // agent's sheet opens at the top with no seed height.
                int keepScroll = 0;
                float replacedViewportHeight = 0f;
                try
                {
                    if (IsOpen && _scroll != null && GodotObject.IsInstanceValid(_scroll)
                        && _openFor == (data is null ? null : data.AgentId))
                    {
                        keepScroll = _scroll.ScrollVertical;
                        replacedViewportHeight = _scroll.CustomMinimumSize.Y;
                    }
                }
                catch { keepScroll = 0; replacedViewportHeight = 0f; }
                // _open is cleared before building, so IsOpen is false during the rebuild and a
                // failed build leaves no stale reference.
                replaces = IsOpen ? _open : null;
                _open = null;
                var tree = Engine.GetMainLoop() as SceneTree;
                var root = tree?.Root;
                // With no scene tree root, nothing new can be shown; the old sheet is freed
                // anyway, so no stale sheet stays up.
                if (root == null)
                {
                    Log.Warn("[sheet] no scene tree — cannot open.");
                    if (replaces != null && GodotObject.IsInstanceValid(replaces))
                        replaces.QueueFree();
                    return;
                }

                // Null data is not an officer and takes the NCO branch, which passes the null data
                // on to the layout calls.
                bool officerMode = data is { IsOfficer: true };
                var frame = WideFrame.Build("RankAndFileCaptainSheet", LayerNum,
                    officerMode ? new[] { 300f, 420f, 260f } : null, 430f, Close);
                if (officerMode)
                {
                    // The officer console: a head and three body columns.
                    CaptainSheetLayout.BuildColumns(
                        HostFor(frame.Top),
                        HostFor(frame.Cols[0]), HostFor(frame.Cols[1]), HostFor(frame.Cols[2]),
                        data);
                    // The plate's always-visible foot.
                    CaptainSheetLayout.PerkFooter(HostFor(frame.Footer), data);
                    // The perk popup, when there is one, hangs over the whole plate.
                    if (data.Detail != null)
                        CaptainSheetLayout.PerkDetail(HostFor(frame.Popup(440f)), data.Detail);
                }
                else
                {
                    // A service sheet: one narrow column — masthead, service, tactics,
                    // perks, and colony.
                    var host = HostFor(frame.Top);
                    // Masthead in the head; service, tactics, perks and colony in that order in
                    // the single column.
                    var col = HostFor(frame.Cols[0]);
                    CaptainSheetLayout.Head(host, data);
                    CaptainSheetLayout.Service(col, data);
                    CaptainSheetLayout.Tactics(col, data);
                    CaptainSheetLayout.Perks(col, data);
                    CaptainSheetLayout.Colony(col, data);
                }

                // The frame carries its own full-rect CenterContainer; the layer is
                // added deferred and revealed once the fit settles.
                root.CallDeferred(Node.MethodName.AddChild, frame.Canvas);
                // These are set at once, not at reveal, so an Open made before the reveal treats
                // this sheet as the one being replaced.
                _open = frame.Canvas;
                _scroll = frame.Scroll;
                _openFor = data is null ? null : data.AgentId;
                frame.FitLater(keepScroll, replaces, replacedViewportHeight);
            }
            catch (Exception ex)
            {
                // Any failure while building is logged and the previous sheet is freed, so no
                // half-built or stale sheet stays up.
                Log.Error("[sheet] open failed (non-fatal)", ex);
                try { if (replaces != null && GodotObject.IsInstanceValid(replaces)) replaces.QueueFree(); }
                catch { }
            }
        }

        /// <summary>
        /// A second call returns early with _open already null, so OnClosed fires once per open
        /// sheet.
        /// </summary>
        public static void Close()
        {
            try
            {
                if (_open == null) return;
                // A layer that is already invalid is not freed again, but OnClosed still runs.
                if (GodotObject.IsInstanceValid(_open)) _open.QueueFree();
                _open = null;
                // Bounce all the way back to where the captain opened the
                // sheet — the pause menu, or the game — not partway.
                try { OnClosed?.Invoke(); }
                catch (Exception ex) { Log.Warn("[sheet] close handler threw: " + ex.Message); }
            }
            catch { }
        }

        /// <summary>Called after the sheet closes — the caller's seam to return to
        /// whatever it was doing.</summary>
        internal static Action OnClosed;

        /// <summary>Called first when the host reports an Escape/dismiss.
        /// Returning true means the sheet consumed it (e.g. closed an open
        /// popup) and should not close itself.</summary>
        internal static Func<bool> EscapePopup;

        /// <summary>
        /// A panel style with 16 as its argument, taken from MilStyle.
        /// </summary>
        internal static StyleBoxFlat PanelStyle() => MilStyle.Panel(16);

        /// <summary>A flat instrument control in the MilStyle skin, out of the
        /// focus chain.</summary>
        internal static Button MakeButton(string text, bool enabled)
        {
            // Disabled follows the flag, and FocusMode None keeps the button out of keyboard
            // focus. MilStyle.Button is always given true here, whatever the flag.
            var btn = new Button { Text = text };
            btn.Disabled = !enabled;
            btn.FocusMode = Control.FocusModeEnum.None;
            MilStyle.Button(btn, true);
            return btn;
        }

        /// <summary>
        /// A flat box with a 1px border, 2px corners, and 10px side and 5px vertical content
        /// margins.
        /// </summary>
        private static StyleBoxFlat ButtonStyle(Color bg, Color border)
        {
            var s = new StyleBoxFlat { BgColor = bg, BorderColor = border };
            s.SetBorderWidthAll(1);
            s.SetCornerRadiusAll(2);
            s.ContentMarginLeft = 10f;
            s.ContentMarginRight = 10f;
            s.ContentMarginTop = 5f;
            s.ContentMarginBottom = 5f;
            return s;
        }
    }
}
