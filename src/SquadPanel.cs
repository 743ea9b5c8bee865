/*
 * Builds and runs one Order-of-Battle window on its own canvas layer. Open builds the header, a
 * scrolling row of squad columns and a refresh timer. Refresh tears down every column and rebuilds
 * it from the PanelColumn list that the host's Columns delegate returns. All game reads and writes
 * go through delegates on the SquadPanelHost kept in _host. The static fields hold only
 * short-lived UI state: an open rename, honour or doctrine editor, a pending confirmation, or a
 * drag. Member rows and the panel pass mouse events to DragMotion and EndDrag, which hit-test
 * against _colBoxes and ask the host to move the colonist.
 */
namespace RankAndFile;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ascent.UI;
using Ascent.Services;
using Days;

// The Order-of-Battle panel: every squad as a column, every colonist as a row you can drag
// between columns — the "drag my piloting team to one column" interface from the rebuttal.
// Native Godot on the styleguide, single instance. Dragging reparents nobody: rows are
// rebuilt from authoritative game state on drop, so the panel can never lie about who is
// where.
internal static class SquadPanel
{
    /// <summary>
    /// Canvas layer order for the panel. Godot draws higher layers over lower ones, so this value
    /// decides what the panel covers and what can cover it.
    /// </summary>
    private const int LayerNum = 112;
    /// <summary>
    /// Minimum width of every column. Open also uses it to size the scroll viewport (236 × 6 + 84 =
    /// 1500, capped at 1004), and column text wraps at ColW - 24 = 212 px.
    /// </summary>
    private const float ColW = 236f;
    /// <summary>
    /// Distance in pixels the pointer must travel from the press point before a press becomes a
    /// drag. If it is released sooner, the press counts as a click and nobody moves.
    /// </summary>
    private const float DragSlop = 6f;
    /// <summary>
    /// The squad id and column control of each column, in the order BuildColumn added them to
    /// _columns. ColumnAt returns an index into this list, so the two orders must match. EndDrag's
    /// log treats a null squad id as the unassigned column.
    /// </summary>
    private static readonly List<(string squadId, Control box)> _colBoxes = new();

    /// <summary>
    /// The root of everything the panel builds. IsOpen and Close both key off it, and freeing it
    /// frees the whole panel, timer included.
    /// </summary>
    private static CanvasLayer _canvas;
    private static PanelContainer _panel;
    private static HBoxContainer _columns;
    private static Label _summary;

    /// <summary>
    /// The delegates used for every read and write. Open replaces it, and every handler reads it at
    /// click time, so a control built earlier still talks to the current host.
    /// </summary>
    private static SquadPanelHost _host;
    /// <summary>
    /// _dragPawn is the colonist id armed by a left press on a row; it is null when no drag is
    /// pending. _dragFrom is the column the press started in, so dropping back onto that column is
    /// refused.
    /// </summary>
    private static string _dragPawn, _dragFrom;
    /// <summary>
    /// The press position that DragSlop is measured from.
    /// </summary>
    private static Vector2 _dragStart;
    /// <summary>
    /// Turns true only after the pointer passes DragSlop. While it is true the timer skips
    /// refreshes and rows don't show the hover highlight.
    /// </summary>
    private static bool _dragging;
    /// <summary>
    /// The text label inside the floating drag box. The box itself is its parent, which is what
    /// gets moved and freed.
    /// </summary>
    private static Label _ghost;
    /// <summary>
    /// Squad id whose name bar shows a text field instead of a button. Only one squad can be
    /// renamed at a time.
    /// </summary>
    private static string _renaming;
    /// <summary>
    /// Key of the honour plate being edited: the squad id, a '|' and the plate index. For example,
    /// plate 2 of squad s1 is "s1|2".
    /// </summary>
    private static string _renamingHonour;
    /// <summary>
    /// Squad id whose DISBAND button currently reads CONFIRM. Refresh clears it once 3000 ms have
    /// passed since _confirmAt.
    /// </summary>
    private static string _confirmDisband;
    private static string _editDoctrine;              // the custom doctrine open for editing
    /// <summary>
    /// One flag for the whole panel, not per squad. The first DELETE click in the doctrine editor
    /// sets it. It is reset when an editor is opened or when the delete goes through.
    /// </summary>
    private static bool _confirmDeleteDoctrine;
    /// <summary>
    /// Engine tick, in milliseconds, at which the current disband confirmation was armed.
    /// </summary>
    private static ulong _confirmAt;
    // Opens the field manual; supplied by the caller.
    internal static Action OpenManual;

    /// <summary>
    /// Also reads false if Godot has freed the canvas without Close running, because
    /// IsInstanceValid checks the native object.
    /// </summary>
    internal static bool IsOpen => _canvas != null && GodotObject.IsInstanceValid(_canvas);

    // Dev harness: the panel's NEW CUSTOM path minus its research gate, so the custom
    // doctrine editor can be exercised on a build where doctrines are still locked.
    internal static void DevNewCustom(string squadId)
    {
        // The editor opens only when the host's NewCustom returns a doctrine. A null result or a
        // missing delegate leaves it closed, and the panel is refreshed either way.
        if (_host?.NewCustom?.Invoke(squadId) != null)
        {
            _editDoctrine = squadId;
            _confirmDeleteDoctrine = false;
        }
        Refresh();
    }

    // The monospace face, size and ink colour used on the honour plates.
    private static void MonoStyle(Control c)
    {
        // Fonts are loaded first so Mono is ready. If Mono is still null, the control keeps its
        // theme font and only the size and colour are overridden.
        MilStyle.LoadFonts();
        if (MilStyle.Mono != null) c.AddThemeFontOverride("font", MilStyle.Mono);
        c.AddThemeFontSizeOverride("font_size", 12);
        c.AddThemeColorOverride("font_color", MilStyle.Ink);
    }

    // Returns a highlighted tab bound to its own honour slot, or an editor line when that slot is
    // being rewritten — the same little surface squads use to rename themselves, applied to the
    // thing that tells the next generation what a veteran did.
    private static Control HonourTab(string sid, int index, string text)
    {
        // Identifies this plate so the field matches its editing key; the format is described at
        // _renamingHonour.
        var key = sid + "|" + index;
        if (_renamingHonour == key)
        {
            // Edit mode: a text field holding the current honour, limited to the length
            // DecorationRules allows.
            var edit = new LineEdit { Text = text, MaxLength = DecorationRules.MaxHonourName, SelectAllOnFocus = true,
                                      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                      PlaceholderText = "empty = automatic name" };
            MonoStyle(edit);
            edit.AddThemeStyleboxOverride("normal", MilStyle.Flat(MilStyle.Track, MilStyle.Accent));
            edit.AddThemeStyleboxOverride("focus", MilStyle.Flat(MilStyle.Track, MilStyle.Accent));
            // done stops a second commit. Enter fires TextSubmitted, and the Refresh that follows
            // frees this field, which can fire FocusExited for the same edit. escArmed requires
            // the Escape press to reach this field before its release cancels, so a release left
            // over from elsewhere does nothing.
            bool done = false, escArmed = false;
            // The editing key is cleared before the host is called, so the next rebuild draws a
            // plate again. Null text is sent as an empty string, which the hint says restores the
            // automatic name.
            void Submit(string txt) { if (done) return; done = true; _renamingHonour = null;
                _host?.RenameHonour?.Invoke(sid, index, txt ?? ""); Refresh(); }
            edit.TextSubmitted += Submit;
            // Commits only while this plate is still the one being edited. After Escape, or after
            // another plate is opened, losing focus changes nothing.
            edit.FocusExited += () => { if (_renamingHonour == key) Submit(edit.Text); };
            edit.GuiInput += ev =>
            {
                // Handles only Escape, and ignores key repeats. AcceptEvent stops both the press
                // and the release from reaching any other handler.
                if (ev is not InputEventKey ek || ek.Keycode != Key.Escape || ek.Echo) return;
                edit.AcceptEvent();
                // The cancel happens on release after a press this field saw. It sets done so the
                // FocusExited caused by the rebuild cannot commit the text, and it never calls the
                // host.
                if (ek.Pressed) escArmed = true;
                else if (escArmed) { done = true; _renamingHonour = null; Refresh(); }
            };
            // Focus is taken once construction has settled, and is skipped if a refresh has
            // already freed the field.
            Callable.From(() => { if (GodotObject.IsInstanceValid(edit)) edit.GrabFocus(); }).CallDeferred();
            // Wraps the field and a one-line key hint. Ignoring the mouse lets clicks fall through
            // to the field.
            var ed = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            ed.AddThemeConstantOverride("separation", 2);
            ed.AddChild(edit);
            ed.AddChild(MilStyle.Caps("Enter to keep · Esc to cancel · empty = automatic", MilStyle.Dim, 10));
            return ed;
        }
        // Clicking the plate puts it in its editing state.
        var tab = new Button { Text = (text ?? "").ToUpperInvariant(), Flat = false,
                               FocusMode = Control.FocusModeEnum.None,
                               Alignment = HorizontalAlignment.Center,
                               SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                               TooltipText = "Battle honour. Click to rename." };
        // A plate shows its honour in upper case. A null honour shows as an empty plate.
        MonoStyle(tab);
        tab.AddThemeStyleboxOverride("normal", MilStyle.Flat(MilStyle.Track, MilStyle.Accent));
        tab.AddThemeStyleboxOverride("hover", MilStyle.Flat(MilStyle.Track, MilStyle.Ink));
        tab.AddThemeStyleboxOverride("pressed", MilStyle.Flat(MilStyle.Track, MilStyle.Ink));
        // A click only records the key and rebuilds. The next BuildColumn calls HonourTab with the
        // same squad and index and gets the editor back.
        tab.Pressed += () => { _renamingHonour = key; Refresh(); };
        return tab;
    }

    /// <summary>
    /// The same host is bound either way when opening.
    /// </summary>
    internal static void Toggle(SquadPanelHost host)
    {
        if (IsOpen) Close(); else Open(host);
}

    /// <summary>
    /// Always builds from scratch. Close runs first, so calling Open while the panel is showing
    /// replaces it with a fresh one bound to the given host.
    /// </summary>
    internal static void Open(SquadPanelHost host)
    {
        // First visit explains the command chain and lands on the Squads section (fires once; no-op after).
        Tutorials.Show("RankAndFile_Squads");
        // Any exception while building is logged with the first line of its stack trace and is not
        // rethrown to the caller.
        try
        {
            Close();
            // The host is stored before the GameUI check, so it stays set even when nothing gets
            // built.
            _host = host;
            var gui = GameUI.Instance;
            // Without the game's UI root nothing is built, and IsOpen stays false because Close
            // already cleared the canvas.
            if (gui == null) return;
            MilStyle.LoadFonts();

            // The canvas is a child of the game UI, so freeing it in Close removes every control
            // below it.
            _canvas = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileSquadPanel" };
            gui.AddChild(_canvas);

            // No dimmer this time: the panel is a side-by-side tool (drag between columns
            // while watching the map), not a modal.
            var backdrop = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            // Fills the screen so the CenterContainer can centre the panel. Because it ignores the
            // mouse, the map around the panel still gets clicks.
            backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _canvas.AddChild(backdrop);

            // Stop keeps clicks on the panel body from reaching the game underneath, and sends
            // them to OnPanelInput.
            _panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
            MilStyle.Frame(_panel, 16);
            backdrop.AddChild(_panel);

            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 8);
            _panel.AddChild(box);

            // ---- header: title + the actions ----
            var header = new HBoxContainer();
            header.AddThemeConstantOverride("separation", 12);
            box.AddChild(header);

            var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            titles.AddThemeConstantOverride("separation", 0);
            header.AddChild(titles);
            titles.AddChild(MilStyle.Caps("COMMAND  ·  ORDER OF BATTLE", MilStyle.Dim, 12));
            titles.AddChild(MilStyle.Font(new Label { Text = "Squads" }, MilStyle.TextBold, 26, MilStyle.Ink));

            // Starts empty; every Refresh rewrites it with the squad, colonist and unassigned
            // counts.
            _summary = MilStyle.MonoLabel("", MilStyle.Dim, 13, false);
            header.AddChild(_summary);
            _summary.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

            var newB = new Button { Text = "NEW SQUAD", FocusMode = Control.FocusModeEnum.None,
                                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                                    TooltipText = "Form a squad from the selected colonists (or an empty one)" };
            MilStyle.Button(newB, hover: true);
            newB.AddThemeColorOverride("font_color", MilStyle.Accent);
            // Calls the host passed into this Open, then refreshes so the new squad's column
            // appears.
            newB.Pressed += () => { host?.Create?.Invoke(); Refresh(); };
            header.AddChild(newB);

            // Unit history: the outfits' narrative (the rebuttal's request) and the fallen.
            var histB = new Button { Text = "HISTORY", FocusMode = Control.FocusModeEnum.None,
                                     SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                                     TooltipText = "Unit history and the roll of honour" };
            MilStyle.Button(histB, hover: true);
            // Reads _host at click time and does not refresh the panel.
            histB.Pressed += () => _host?.OpenHistory?.Invoke();
            header.AddChild(histB);
            // What raiders are worth, and who paid out (BOUNTIES).
            var bountyB = new Button { Text = "INTEL", FocusMode = Control.FocusModeEnum.None,
                                       SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                                       TooltipText = "Intelligence and bounties on raider bosses" };
            MilStyle.Button(bountyB, hover: true);
            bountyB.Pressed += () => _host?.OpenBounties?.Invoke();
            header.AddChild(bountyB);

            // The field manual — how squads, officers and command work.
            var manualB = new Button { Text = "FIELD MANUAL", FocusMode = Control.FocusModeEnum.None,
                                       SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                                       TooltipText = "How squads, officers and command work, with pictures" };
            MilStyle.Button(manualB, hover: true);
            // Calls the static hook, which the caller sets separately from the host. When it is
            // unset, the button does nothing.
            manualB.Pressed += () => OpenManual?.Invoke();
            header.AddChild(manualB);

            var close = new Button { Text = "CLOSE", FocusMode = Control.FocusModeEnum.None,
                                     SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            MilStyle.Button(close, hover: true);
            // Close frees the canvas, so this button goes with it.
            close.Pressed += Close;
            header.AddChild(close);

            box.AddChild(MilStyle.Hairline());

            // ---- the columns, horizontally scrollable when there are many squads ----
            var scroll = new ScrollContainer
            {
                CustomMinimumSize = new Vector2(Math.Min(ColW * 6f + 84f, 1004f), 560f),
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            };
            // The minimum width is 236 × 6 + 84 = 1500, capped at 1004, so about four 236-px
            // columns with 10-px gaps fit before it scrolls sideways. The height is fixed at 560.
            box.AddChild(scroll);

            // The scroll container's only child. Refresh finds the ScrollContainer back through
            // GetParent to keep the scroll position.
            _columns = new HBoxContainer();
            _columns.AddThemeConstantOverride("separation", 10);
            scroll.AddChild(_columns);

            box.AddChild(MilStyle.Font(new Label { Text = "Drag a colonist between columns, or use  ···  on their row.  A squad's name opens its detail.",
                                                   HorizontalAlignment = HorizontalAlignment.Center },
                                       MilStyle.Text, 14, MilStyle.Dim));

            // keep the numbers roughly live while open (casualties, healing) without redraw churn
            var tick = new Timer { WaitTime = 2.0f, Autostart = true };
            // A child of the panel, so it stops and is freed together with the canvas.
            _panel.AddChild(tick);
            // Skips the rebuild while anything short-lived is in use: a drag, an open name or
            // honour field, the doctrine editor, the emblem window, or a hovered tooltip. A
            // rebuild frees the controls these depend on.
            tick.Timeout += () => { if (!_dragging && _renaming == null && _renamingHonour == null && _editDoctrine == null && !SquadEmblemWindow.IsOpen
                                       && !HoveringTooltip()) Refresh(); };

            // Catches clicks and motion that land on the panel itself rather than on a row. See
            // OnPanelInput.
            _panel.GuiInput += OnPanelInput;
            // Fills the columns and summary for the first time. After this, only handlers and the
            // timer refresh the panel.
            Refresh();
            Log.Info("[squads] panel opened");
        }
        catch (Exception e) { Log.Warn("[squads] open failed: " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim()); }
    }

    // Whether the pointer is over one of our tooltips. The refresh timer rebuilds the rows
    // every 2s, which frees the control a tooltip is attached to — and without this the
    // balloon vanished on every rebuild.
    private static bool HoveringTooltip()
    {
        try
        {
            // Returns false at once when the pointer is outside the panel, so a tooltip elsewhere
            // never holds back the refresh.
            if (_panel == null || !_panel.GetGlobalRect().HasPoint(_panel.GetGlobalMousePosition()))
                return false;
            // Godot reports the control directly under the mouse. It can be a child label rather
            // than the control that owns the tooltip.
            var c = _panel.GetViewport()?.GuiGetHoveredControl();
            // Checks the hovered control and up to three of its ancestors, so a label inside a row
            // with a tooltip still counts. Any exception counts as not hovering.
            for (int i = 0; c != null && i < 4; i++, c = c.GetParent() as Control)
                if (!string.IsNullOrEmpty(c.TooltipText)) return true;
        }
        catch { }
        return false;
    }

    internal static void Close()
    {
        // The canvas is freed at the end of the frame. Errors are ignored so that Close always
        // goes on to reset the state.
        try { if (IsOpen) _canvas.QueueFree(); } catch { }
        // Resets every field even if the canvas was already gone, so ids left from the previous
        // session can't reopen an editor or a drag on the next Open.
        _canvas = null; _panel = null; _columns = null; _ghost = null;
        _dragPawn = null; _dragging = false; _renaming = null; _renamingHonour = null; _confirmDisband = null;
        _editDoctrine = null;
        // Emptied here so ColumnAt finds no columns until the next Refresh fills the list again.
        _colBoxes.Clear();
    }

    /// <summary>
    /// Rebuilds every column from host state. Handlers change state through the host and then call
    /// this, which is why almost every button handler ends with Refresh.
    /// </summary>
    internal static void Refresh()
    {
        try
        {
            // Does nothing while the panel is closed or the host has no Columns delegate.
            if (!IsOpen || _host?.Columns == null) return;
            // Drops a confirmation that is more than 3000 ms old: one armed at tick 10000 is
            // cleared by a refresh at 13001. The time is only checked when something triggers a
            // refresh, such as the timer.
            if (_confirmDisband != null && Time.GetTicksMsec() - _confirmAt > 3000) _confirmDisband = null;
            // Columns are fetched before the teardown, so an exception here leaves the old columns
            // in place.
            var cols = _host.Columns();
            var scroll = _columns.GetParent() as ScrollContainer;
            // Saves both scroll offsets before the children change size.
            int keepV = scroll?.ScrollVertical ?? 0, keepH = scroll?.ScrollHorizontal ?? 0;
            // RemoveChild detaches each old column at once so the new ones lay out alone.
            // QueueFree deletes it at the end of the frame, so an old control whose handler is
            // still running stays valid until then.
            foreach (var c in _columns.GetChildren()) { _columns.RemoveChild(c); c.QueueFree(); }
            // BuildColumn adds each column back in the same order it goes into _columns, which
            // keeps ColumnAt's index aligned.
            _colBoxes.Clear();
            foreach (var c in cols)
                _columns.AddChild(BuildColumn(c));
            // The rebuild is deferred to end of frame; restore the scroll a frame later so a
            // rename's focus loss or a drop can't snap both squads back to the top.
            if (scroll != null && (keepV > 0 || keepH > 0))
                Callable.From(() => { if (GodotObject.IsInstanceValid(scroll)) { scroll.ScrollVertical = keepV; scroll.ScrollHorizontal = keepH; } }).CallDeferred();

            // The colonist count includes the unassigned column. For example, squads of 3 and 4
            // plus 2 unassigned read "2 SQUADS · 9 COLONISTS · 2 UNASSIGNED".
            int squads = cols.Count(c => !c.IsUnassigned);
            int people = cols.Sum(c => c.Members.Count);
            int free = cols.Where(c => c.IsUnassigned).Sum(c => c.Members.Count);
            _summary.Text = squads + " SQUAD" + (squads == 1 ? "" : "S") + "  ·  " + people + " COLONISTS  ·  " + free + " UNASSIGNED";
        }
        catch (Exception e) { Log.Warn("[squads] refresh failed: " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim()); }
    }

    /// <summary>
    /// Builds one column from top to bottom. It starts with the name bar, status lines, honours and
    /// warnings, then the member rows. For real squads it then adds the standard, emblem, doctrine,
    /// drill, kit and command sections. Handlers store the squad id in a local variable, never the
    /// column.
    /// </summary>
    private static Control BuildColumn(PanelColumn c)
    {
        var col = new PanelContainer
        {
            CustomMinimumSize = new Vector2(ColW, 0),
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        // Each column gets its own StyleBoxFlat. DragMotion reads it back with a cast and changes
        // its border, so it must stay a separate flat box for each column.
        var style = MilStyle.Flat(new Color(0.05f, 0.055f, 0.06f, 0.90f), MilStyle.TrackEdge);
        style.ContentMarginLeft = style.ContentMarginRight = 10;
        style.ContentMarginTop = 8; style.ContentMarginBottom = 10;
        col.AddThemeStyleboxOverride("panel", style);
        // Registered before the children are built, keeping _colBoxes in the same order as
        // _columns.
        _colBoxes.Add((c.SquadId, col));

        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 4);
        col.AddChild(box);

        // Squad name: a button; click to rename (LineEdit, Enter/focus-out commits).
        var nameBar = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddChild(nameBar);
        // Only a real squad can be renamed. The unassigned column always shows a button.
        if (!c.IsUnassigned && _renaming == c.SquadId)
        {
            var edit = new LineEdit { Text = c.Name, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SelectAllOnFocus = true };
            if (MilStyle.TextBold != null) edit.AddThemeFontOverride("font", MilStyle.TextBold);
            edit.AddThemeFontSizeOverride("font_size", 17);
            edit.AddThemeStyleboxOverride("normal", MilStyle.Flat(MilStyle.Track, MilStyle.Accent));
            edit.AddThemeStyleboxOverride("focus", MilStyle.Flat(MilStyle.Track, MilStyle.Accent));
            string sid = c.SquadId;
            // The text is trimmed and blank names are ignored, so clearing the field keeps the old
            // name. _renaming is cleared before the host call so the rebuild shows the button
            // again.
            void Submit(string txt) { var nm = (txt ?? "").Trim(); _renaming = null; if (nm.Length > 0) _host?.Rename?.Invoke(sid, nm); Refresh(); }
            edit.TextSubmitted += Submit;
            // Commits on losing focus only if this squad is still the one being renamed. This
            // stops a second commit after Enter has already run Submit.
            edit.FocusExited += () => { if (_renaming == sid) Submit(edit.Text); };
            nameBar.AddChild(edit);
            // Callable.From + deferred: GrabFocus at construction time silently fails because
            // focus and control visibility aren't settled yet.
            var focusIt = Callable.From(() => { if (GodotObject.IsInstanceValid(edit)) edit.GrabFocus(); });
            focusIt.CallDeferred();
        }
        else
        {
            var nameB = new Button { Text = c.IsUnassigned ? "UNASSIGNED" : c.Name,
                                     FocusMode = Control.FocusModeEnum.None, Flat = true,
                                     SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                     Alignment = HorizontalAlignment.Left,
                                     TooltipText = c.IsUnassigned ? "Colonists in no squad"
                                                 : "Open " + c.Name + "'s detail (stance, formation, doctrine, aide)" };
            MilStyle.Button(nameB);
            if (MilStyle.TextBold != null) nameB.AddThemeFontOverride("font", MilStyle.TextBold);
            nameB.AddThemeFontSizeOverride("font_size", 18);
            nameB.AddThemeColorOverride("font_color", c.IsUnassigned ? MilStyle.Dim : MilStyle.Ink);
            nameB.Text = c.IsUnassigned ? "UNASSIGNED" : c.Name;
            if (!c.IsUnassigned)
            {
                string sid = c.SquadId;
                // A squad with no members gets a disabled name button. The handler also checks the
                // stored flag.
                bool hasMembers = c.Members.Count > 0;
                nameB.Disabled = !hasMembers;
                nameB.Pressed += () => { if (hasMembers) _host?.OpenDetail?.Invoke(sid); };
                // The squad's emblem as a small picture before the name, when it has one.
                var em = _host?.EmblemOf?.Invoke(sid);
                if (em?.tex != null)
                {
                    nameBar.AddChild(new TextureRect
                    {
                        Texture = em.Value.tex, CustomMinimumSize = new Vector2(28, 28),
                        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                        MouseFilter = Control.MouseFilterEnum.Ignore,
                        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                    });
                }
            }
            nameBar.AddChild(nameB);
        }
        // A strength line is shown only when the host supplies one, in warning colour when the
        // squad is over strength. Next comes the hotkey for real squads: hotkey 10 shows as
        // CTRL+0, and zero or less shows as a dash.
        if (c.Strength != null)
        {
            var stl = MilStyle.MonoLabel(c.Strength, c.OverStrength ? MilStyle.Warn : MilStyle.Dim, 13);
            stl.TooltipText = "Strength / command span: how many the leader's rank can lead "
                + "(Corporal 4, Sergeant 8, Lieutenant 10, Captain 12, Commander 16; no leader 4)";
            stl.MouseFilter = Control.MouseFilterEnum.Stop;   // needed for the tooltip to show
            nameBar.AddChild(stl);
        }
        // The squad's select hotkey, or a dash when it has none.
        if (!c.IsUnassigned)
            nameBar.AddChild(MilStyle.MonoLabel(c.Hotkey <= 0 ? "—" : "CTRL+" + (c.Hotkey == 10 ? 0 : c.Hotkey),
                             c.Hotkey > 0 ? MilStyle.Accent : MilStyle.Dim, 13));

        if (!c.IsUnassigned)
        {
            // For example, "hold", "line" and "rifle" read HOLD · LINE · RIFLE.
            box.AddChild(MilStyle.MonoLabel((c.Stance + " · " + c.Formation + " · " + c.Doctrine).ToUpperInvariant(),
                                            MilStyle.Dim, 12));
            // Service honours worn by the whole force: the rebuttal's request that longevity
            // be visibly represented on equipment as well as lineage.
            if (c.Veteran || c.Battles > 0)
                box.AddChild(MilStyle.Caps(c.Battles + " BATTLE" + (c.Battles == 1 ? "" : "S")
                    + (c.Veteran ? "  ·  VETERAN UNIT" : ""), c.Veteran ? MilStyle.Accent : MilStyle.Dim, 11));
            // What the squad has chosen to wear, right on the panel rather than only on each member.
            if (c.Patches.Count > 0)
                box.AddChild(PatchBadges.Strip(c.Patches));
            // One plate per battle honour the squad has earned. They are BUTTONS — clicking a
            // plate turns it into an inline editor (blank puts the automatic name back).
            for (int hi = 0; hi < c.Honours.Count; hi++)
                box.AddChild(HonourTab(c.SquadId, hi, c.Honours[hi]));
            // Standing advisories: gaps and warnings the buttons already exist to fix, surfaced
            // on the panel rather than only in the combat log.
            foreach (var w in c.Warnings)
            {
                // Each warning string becomes a row with a small warning-coloured square and the
                // text in caps.
                var warn = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                warn.AddThemeConstantOverride("separation", 6);
                warn.AddChild(new ColorRect { Color = MilStyle.Warn, CustomMinimumSize = new Vector2(6, 6),
                                              SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                                              MouseFilter = Control.MouseFilterEnum.Ignore });
                warn.AddChild(MilStyle.Caps(w, MilStyle.Warn, 11));
                box.AddChild(warn);
            }
        }
        // Separates the squad's status block from its member rows.
        box.AddChild(MilStyle.Hairline());

        // ---- member rows ----
        if (c.Members.Count == 0)
            box.AddChild(MilStyle.Font(new Label { Text = c.IsUnassigned ? "Everyone is in a squad." : "Drop colonists here." },
                                       MilStyle.Text, 14, MilStyle.Dim));
        // One row per member, in the order the host lists them. An empty column shows a drop hint
        // instead.
        foreach (var p in c.Members)
            box.AddChild(MemberRow(c, p));

        if (!c.IsUnassigned)
        {
            // ---- the theatre standard ----
            // Claim the nearest unclaimed standard for this squad, or release the one it holds.
            box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore });
            // If the delegate is missing or returns null, the whole STANDARD section is left out.
            var status = _host?.StandardStatus?.Invoke(c.SquadId);
            if (status != null)
            {
                string ssid = c.SquadId;
                // Decides whether the button releases or claims, and whether the text is accent or
                // dim.
                bool owned = status.Value.owned;
                box.AddChild(Section("STANDARD"));
                var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                row.AddThemeConstantOverride("separation", 6);
                var standardLabel = MilStyle.MonoLabel(status.Value.text, owned ? MilStyle.Accent : MilStyle.Dim, 12);
                standardLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                row.AddChild(standardLabel);
                // Disabled only when the squad holds no standard and none is free. RELEASE is
                // always clickable while the squad holds one.
                var claim = new Button
                {
                    Text = owned ? "RELEASE" : "CLAIM NEAREST",
                    FocusMode = Control.FocusModeEnum.None,
                    Disabled = !owned && !status.Value.available,
                    TooltipText = owned ? "Strike this squad's colours — the standard becomes unclaimed"
                                 : status.Value.available ? "Fly this squad's colours at the nearest unclaimed standard"
                                 : "Build a squad standard first (Architect) — every planted one is claimed",
                };
                MilStyle.Button(claim, hover: true);
                claim.Pressed += () =>
                {
                    // Either call may return a message, which is flashed on the colonist bar. A
                    // null or empty message flashes nothing.
                    string msg = owned ? _host?.ReleaseStandard?.Invoke(ssid) : _host?.ClaimStandard?.Invoke(ssid);
                    if (!string.IsNullOrEmpty(msg)) ColonistBar.Flash(msg);
                    Refresh();
                };
                row.AddChild(claim);
                box.AddChild(row);
            }

            // ---- the emblem ----
            // The squad's mark and colours, shown with a button that opens the full editor.
            if (_host?.EmblemOf != null)
            {
                // The section appears only when the host supplies both the emblem reader and the
                // editor opener.
                if (_host?.OpenEmblemEditor != null)
                {
                    string esid = c.SquadId;
                    // The label is drawn in the accent colour when the emblem has a texture, and
                    // dimmed when it does not.
                    var currentEmblem = _host.EmblemOf.Invoke(esid);
                    box.AddChild(Section("EMBLEM"));
                    var er = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                    er.AddThemeConstantOverride("separation", 8);
                    er.AddChild(new TextureRect { Texture = currentEmblem.tex, CustomMinimumSize = new Vector2(40, 40),
                                                  ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                                                  StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                                                  MouseFilter = Control.MouseFilterEnum.Ignore });
                    er.AddChild(MilStyle.Font(new Label { Text = currentEmblem.label, VerticalAlignment = VerticalAlignment.Center,
                                                          SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                                          MouseFilter = Control.MouseFilterEnum.Ignore },
                                              MilStyle.TextBold, 15, currentEmblem.tex != null ? MilStyle.Accent : MilStyle.Dim));
                    var eb = new Button { Text = "EDIT EMBLEM", FocusMode = Control.FocusModeEnum.None,
                                          TooltipText = "The squad's emblem and colours — on its standard and beside its name" };
                    MilStyle.Button(eb, hover: true);
                    eb.Pressed += () => _host?.OpenEmblemEditor?.Invoke(esid);
                    er.AddChild(eb);
                    box.AddChild(er);
                }
            }

            // ---- the doctrine ----
            // Stance and formation answer HOW; this answers WHAT GEAR. Cycle to preview; ISSUE
            // writes the preview into the loadouts, which is then how anyone fetches it.
            box.AddChild(Section("DOCTRINE"));
            // The editor replaces the preview only when this squad is the one marked for editing
            // and the host still returns its custom doctrine. If CustomOf gives null, the preview
            // shows even though _editDoctrine is set.
            if (_editDoctrine == c.SquadId && _host?.CustomOf?.Invoke(c.SquadId) is { } editing)
            {
                box.AddChild(DoctrineEditor(c.SquadId, editing));
            }
            else
            {
            // Without a preview from the host, this shows "?" with empty texts. Item1 is the name,
            // Item2 the name's tooltip, Item3 the main description and Item4 an optional second
            // line.
            var dp = _host?.DoctrinePreview?.Invoke(c.SquadId) ?? ("?", "", "", "");
            string sidD = c.SquadId;
            var dRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            dRow.AddThemeConstantOverride("separation", 4);
            var dPrev = new Button { Text = "<", FocusMode = Control.FocusModeEnum.None,
                                     TooltipText = "Previous doctrine (preview only — nothing is issued)" };
            MilStyle.Button(dPrev, hover: true);
            // The host steps the preview by -1 or +1. The rebuilt column reads the new preview
            // back from DoctrinePreview.
            dPrev.Pressed += () => { _host?.CycleDoctrine?.Invoke(sidD, -1); Refresh(); };
            dRow.AddChild(dPrev);
            var dName = MilStyle.Font(new Label { Text = dp.Item1.ToUpperInvariant(),
                                                  HorizontalAlignment = HorizontalAlignment.Center,
                                                  SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                                  TooltipText = dp.Item2, MouseFilter = Control.MouseFilterEnum.Pass },
                                      MilStyle.TextBold, 16, MilStyle.Accent);
            dName.MouseFilter = Control.MouseFilterEnum.Pass;   // tooltip needs it
            dRow.AddChild(dName);
            var dNext = new Button { Text = ">", FocusMode = Control.FocusModeEnum.None,
                                     TooltipText = "Next doctrine (preview only — nothing is issued)" };
            MilStyle.Button(dNext, hover: true);
            dNext.Pressed += () => { _host?.CycleDoctrine?.Invoke(sidD, 1); Refresh(); };
            dRow.AddChild(dNext);
            box.AddChild(dRow);
            box.AddChild(MilStyle.Font(new Label { Text = dp.Item3, AutowrapMode = TextServer.AutowrapMode.WordSmart,
                                                   CustomMinimumSize = new Vector2(ColW - 24, 0) },
                                       MilStyle.Mono, 12, MilStyle.Ink));
            // The dimmer second line appears only when the host gives one.
            if (!string.IsNullOrEmpty(dp.Item4))
                box.AddChild(MilStyle.Font(new Label { Text = dp.Item4, AutowrapMode = TextServer.AutowrapMode.WordSmart,
                                                       CustomMinimumSize = new Vector2(ColW - 24, 0) },
                                           MilStyle.Mono, 12, MilStyle.Dim));
            var issue = new Button { Text = "ISSUE DOCTRINE", FocusMode = Control.FocusModeEnum.None,
                                     TooltipText = "Write the preview into the members' loadouts — they fetch it themselves" };
            MilStyle.Button(issue, hover: true);
            issue.AddThemeColorOverride("font_color", MilStyle.Accent);
            // The host's reply is flashed when not empty, and the column is redrawn either way.
            issue.Pressed += () => { var msg = _host?.IssueDoctrine?.Invoke(sidD); if (!string.IsNullOrEmpty(msg)) ColonistBar.Flash(msg); Refresh(); };
            // ISSUE and the auto-maintain toggle share a row; the custom doctrine buttons go on the next.
            var customRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            customRow.AddThemeConstantOverride("separation", 6);
            issue.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            customRow.AddChild(issue);
            // True only when the host reports auto-maintain on. A missing delegate reads as off.
            bool auto = _host?.AutoMaintainOf?.Invoke(sidD) == true;
            // The research gate is checked only while auto-maintain is off, so a squad that has it
            // on can always turn it off. Locked returns a reason or null, and that reason becomes
            // the tooltip.
            string autoLock = auto ? null : ResearchGates.Locked(GatedFeature.AutoMaintain);
            var autoBtn = new Button { Text = auto ? "AUTO: ON" : "AUTO: OFF", FocusMode = Control.FocusModeEnum.None,
                     Disabled = autoLock != null,
                     TooltipText = autoLock ?? "Auto-maintain: top the doctrine up from the stockpile on its own (hourly, never mid-fight)" };
            MilStyle.Button(autoBtn, hover: true);
            autoBtn.AddThemeColorOverride("font_color", auto ? MilStyle.Good : MilStyle.Dim);
            autoBtn.Pressed += () => { _host?.ToggleAutoMaintain?.Invoke(sidD); Refresh(); };
            customRow.AddChild(autoBtn);
            box.AddChild(customRow);
            var customEditRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            customEditRow.AddThemeConstantOverride("separation", 6);
            // A non-null value is the reason custom doctrines are locked. It changes the button's
            // text, disables it and becomes its tooltip.
            string writeLocked = ResearchGates.Locked(GatedFeature.CustomDoctrines);
            var newCustom = new Button { Text = writeLocked != null ? "CUSTOM: LOCKED" : "NEW CUSTOM",
                     FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                     Disabled = writeLocked != null,
                     TooltipText = writeLocked ?? "Write your own doctrine: exact weapon, exact armour, spare mags. Starts from this squad's current plan." };
            MilStyle.Button(newCustom, hover: true);
            // Same as DevNewCustom, except the disabled button keeps it behind the research gate.
            // The editor opens only when the host returns a new doctrine.
            newCustom.Pressed += () => { if (_host?.NewCustom?.Invoke(sidD) != null) { _editDoctrine = sidD; _confirmDeleteDoctrine = false; } Refresh(); };
            customEditRow.AddChild(newCustom);
            // EDIT is offered only when this squad already has a custom doctrine.
            if (_host?.CustomOf?.Invoke(sidD) != null)
            {
                var edit = new Button { Text = "EDIT", FocusMode = Control.FocusModeEnum.None, TooltipText = "Edit this custom doctrine" };
                MilStyle.Button(edit, hover: true);
                edit.Pressed += () => { _editDoctrine = sidD; _confirmDeleteDoctrine = false; Refresh(); };
                customEditRow.AddChild(edit);
            }
            box.AddChild(customEditRow);
            } // end: the preview is showing (editing replaces it wholesale)
            box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore });

            // ---- drill: a slow-burn training session, never usage-EXP ----
            box.AddChild(DrillSection(c));

            // ---- the kit slots ----
            // How many in the squad carry each kind of kit; the stock figures show what the
            // stockpile can cover. ISSUE KIT orders it, and the members fetch it themselves.
            box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore });
            // Opens the kit block, which lists one row per kit kind followed by an optional note
            // and the ISSUE KIT button.
            box.AddChild(Section("KIT"));
            // The host's count of matching heavy items. When it is zero, a note below the rows
            // explains that no heavy gear exists yet.
            int kitHeavy = _host?.KitMatches?.Invoke() ?? 0;
            string sidK = c.SquadId;
            string kitLock = ResearchGates.Locked(GatedFeature.KitSlots);
            // A locked kit block still lists every row. Only raising a slot and issuing kit are
            // blocked.
            if (kitLock != null)
                box.AddChild(MilStyle.MonoLabel("LOCKED — " + kitLock.ToUpperInvariant(), MilStyle.Warn, 11));
            // Set by any kind with a non-zero slot count, including ALL. It decides whether ISSUE
            // KIT appears.
            bool kitAny = false;
            foreach (var k in KitKinds.All)
            {
                // Reserved kinds skip the host lookup and show RESERVED instead of a stepper.
                int heavy = k.Reserved ? 0 : (_host?.KitMatchesFor?.Invoke(k.Id) ?? 0);
                // Without a host answer every figure is zero, so the row reads as unrequested.
                var st = _host?.KitStatus?.Invoke(sidK, k.Id) ?? (Want: 0, Have: 0, Need: 0, Stock: 0);
                if (st.Want != 0) kitAny = true;
                var krow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                krow.AddThemeConstantOverride("separation", 4);
                krow.AddChild(MilStyle.Font(new Label { Text = k.Label, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill },
                                            MilStyle.Text, 14, st.Want != 0 ? MilStyle.Ink : MilStyle.Dim));
                if (k.Reserved)
                {
                    krow.AddChild(MilStyle.MonoLabel("RESERVED", new Color(MilStyle.Dim, 0.7f), 11));
                }
                else
                {
                    string kid = k.Id;
                    // Passed to Step as the highest number before ALL.
                    int members = c.Members.Count;
                    var minus = new Button { Text = "-", FocusMode = Control.FocusModeEnum.None, Flat = true,
                                             TooltipText = "Fewer " + k.Label.ToLowerInvariant() + " slots" };
                    MilStyle.Button(minus, hover: true);
                    // The new count is worked out from st.Want as it was drawn, not read again
                    // from the host. The refresh then shows whatever the host stored.
                    minus.Pressed += () => { _host?.SetKit?.Invoke(sidK, kid, Step(st.Want, members, -1)); Refresh(); };
                    krow.AddChild(minus);
                    // A slot count equal to KitAll shows ALL. Other counts are padded with spaces
                    // so single digits line up.
                    krow.AddChild(MilStyle.MonoLabel(st.Want == SquadRecord.KitAll ? "ALL" : st.Want == 0 ? " 0 " : " " + st.Want + " ",
                                                     st.Want != 0 ? MilStyle.Accent : MilStyle.Dim, 13));
                    // The plus button is disabled while kit slots are locked, but minus is not, so
                    // a slot can still be lowered.
                    var plus = new Button { Text = "+", FocusMode = Control.FocusModeEnum.None, Flat = true,
                                            Disabled = kitLock != null,
                                            TooltipText = kitLock ?? "More " + k.Label.ToLowerInvariant() + " slots" };
                    MilStyle.Button(plus, hover: true);
                    plus.Pressed += () => { _host?.SetKit?.Invoke(sidK, kid, Step(st.Want, members, 1)); Refresh(); };
                    krow.AddChild(plus);
                    // What is left of this kit in particular.
                    var ks = MilStyle.MonoLabel(
                        (st.Want == 0 ? (heavy == 0 ? "none in game" : st.Stock + " in stock")
                         : st.Have + "/" + st.Need + " · " + st.Stock + " stock").ToUpperInvariant(),
                        st.Want != 0 && st.Have < st.Need ? (st.Stock > 0 ? MilStyle.Accent : MilStyle.Warn)
                        : st.Want != 0 ? MilStyle.Good : new Color(MilStyle.Dim, 0.7f), 11);
                    // With no slots asked for, the text shows the stock, or "none in game" when no
                    // heavy item matches. Otherwise it shows have/need and stock, e.g. "2/4 · 1
                    // STOCK": accent when short with stock left, warning when stock is 0, good
                    // when covered. The fixed right-aligned width lines the figures up across
                    // rows.
                    ks.CustomMinimumSize = new Vector2(78, 0);
                    ks.HorizontalAlignment = HorizontalAlignment.Right;
                    krow.AddChild(ks);
                }
                box.AddChild(krow);
            }
            // Shown once per column when the host finds no heavy items at all.
            if (kitHeavy == 0)
                box.AddChild(MilStyle.Font(new Label { Text = "No heavy gear exists yet. A weapon or armour pack that tags items (e.g. RaF_HeavyWeapon) fills these.",
                                                       AutowrapMode = TextServer.AutowrapMode.WordSmart,
                                                       CustomMinimumSize = new Vector2(ColW - 24, 0) },
                                           MilStyle.Text, 13, new Color(MilStyle.Dim, 0.85f)));
            // Only offer the issue when some slot is asked for and kit slots are unlocked.
            if (kitAny && kitLock == null)
            {
                // Appears only when some slot is asked for and kit slots are unlocked. The host's
                // reply is flashed.
                var issueKit = new Button { Text = "ISSUE KIT", FocusMode = Control.FocusModeEnum.None,
                                            TooltipText = "Order the kit from the stockpile — members fetch it themselves" };
                MilStyle.Button(issueKit, hover: true);
                issueKit.AddThemeColorOverride("font_color", MilStyle.Accent);
                issueKit.Pressed += () => { var m = _host?.IssueKit?.Invoke(sidK); if (!string.IsNullOrEmpty(m)) ColonistBar.Flash(m); Refresh(); };
                box.AddChild(issueKit);
            }
            box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore });

            // ---- commands ----
            var arow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            arow.AddThemeConstantOverride("separation", 6);
            box.AddChild(arow);

            // Shared by the SELECT, RENAME and DISBAND handlers below.
            string sid = c.SquadId;
            var sel = new Button { Text = "SELECT", FocusMode = Control.FocusModeEnum.None, TooltipText = "Select the whole squad" };
            MilStyle.Button(sel, hover: true);
            // Selection only. The panel is not refreshed.
            sel.Pressed += () => _host?.SelectSquad?.Invoke(sid);
            arow.AddChild(sel);

            var ren = new Button { Text = "RENAME", FocusMode = Control.FocusModeEnum.None };
            MilStyle.Button(ren, hover: true);
            // Opens the rename field on the next rebuild. Another squad's open rename is replaced.
            ren.Pressed += () => { _renaming = sid; Refresh(); };
            arow.AddChild(ren);

            // This squad's button reads CONFIRM while the disband is armed for it.
            bool confirming = _confirmDisband == sid;
            var dis = new Button { Text = confirming ? "CONFIRM" : "DISBAND", FocusMode = Control.FocusModeEnum.None,
                                   TooltipText = confirming ? "Click again to disband — members become unassigned" : "Disband this squad (asks to confirm)" };
            MilStyle.Button(dis, hover: true);
            dis.AddThemeColorOverride("font_color", confirming ? MilStyle.Bad : MilStyle.Dim);
            dis.Pressed += () =>
            {
                // The first click arms the disband and records the time. A second click before
                // Refresh expires the arm, 3000 ms later, disbands the squad. Clicking another
                // squad's DISBAND moves the arm to that squad.
                if (_confirmDisband == sid) { _confirmDisband = null; _host?.Disband?.Invoke(sid); }
                else { _confirmDisband = sid; _confirmAt = Time.GetTicksMsec(); }
                Refresh();
            };
            arow.AddChild(dis);
        }

        return col;
    }

    // Steps a kit slot count: 0 → 1 → … → members → ALL (-1), and back down.
    private static int Step(int want, int members, int dir)
    {
        // max is at least 1, so even an empty squad steps 0 → 1 → ALL. With 3 members, going up
        // from 2 gives 3, from 3 gives ALL, and ALL stays ALL. Going down, ALL gives 3 and 0 stays
        // 0. A count above max goes up to ALL and down by one.
        int max = Math.Max(1, members);
        if (dir > 0) return want == SquadRecord.KitAll ? SquadRecord.KitAll : want < max ? want + 1 : SquadRecord.KitAll;    // 0→1→…→max→ALL
        return want == SquadRecord.KitAll ? max : Math.Max(0, want - 1);                     // ALL→max→…→0
    }

    // Group divider used throughout the column: a small left tick, the title and a hairline,
    // so every section reads the same.
    private static Control Section(string title)
    {
        // The tick, title and hairline share one row, and the hairline stretches to fill whatever
        // width is left.
        var b = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        b.AddThemeConstantOverride("separation", 6);
        b.AddChild(new ColorRect { Color = MilStyle.Dim, CustomMinimumSize = new Vector2(2, 9),
                                   SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                                   MouseFilter = Control.MouseFilterEnum.Ignore });
        b.AddChild(MilStyle.Caps(title, MilStyle.Dim, 11));
        var h = MilStyle.Hairline();
        h.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        h.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        b.AddChild(h);
        return b;
    }

    // A member row: rank tag, name (with an officer accent), hover highlight, and a "..." menu
    // for moving; dragging it between columns is the rebuttal's "drag my piloting team to one
    // column" interface. A double-click selects the colonist.
    private static Control MemberRow(PanelColumn c, PanelPawn p)
    {
        // The leader tag only applies in a real squad, and is matched on the column's CaptainId.
        bool leader = !c.IsUnassigned && p.Id == c.CaptainId;
        var row = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            TooltipText = p.Name + (p.RankName != null ? " — " + p.RankName : "") + "\nDrag to another squad · double-click to select",
        };
        // The leader's row gets a faint accent fill and border. Other rows are fully transparent
        // until hovered.
        var rstyle = MilStyle.Flat(leader ? new Color(MilStyle.Accent, 0.08f) : new Color(0, 0, 0, 0),
                                   leader ? new Color(MilStyle.Accent, 0.55f) : new Color(0, 0, 0, 0));
        rstyle.ContentMarginLeft = rstyle.ContentMarginRight = 6;
        rstyle.ContentMarginTop = rstyle.ContentMarginBottom = 2;
        row.AddThemeStyleboxOverride("panel", rstyle);
        var h = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", 8);
        row.AddChild(h);
        // The rank tag is accent for officers and dim for everyone else. See RankTag for how it is
        // made.
        h.AddChild(MilStyle.MonoLabel(RankTag(p), p.IsOfficer ? MilStyle.Accent : MilStyle.Dim, 12));
        var nameL = MilStyle.Font(new Label { Text = p.Name, ClipText = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill },
                                  MilStyle.TextBold, 16, MilStyle.Ink);
        h.AddChild(nameL);
        if (leader) h.AddChild(MilStyle.Caps("LEAD", MilStyle.Accent, 11));
        // A drilled colonist gets a DRL tag. Its tooltip names the drill focus, the hours left to
        // one decimal (12.04 shows as 12.0) and the effect.
        if (p.Drilled)
        {
            var def = DrillCatalog.Get(p.DrillFocus);
            var dl = MilStyle.MonoLabel("DRL", MilStyle.Good, 11);
            dl.TooltipText = "Drilled — " + def.Name + ", " + p.DrillHours.ToString("0.0") + " h left\n" + def.Effect;
            // Pass lets the tag show its tooltip while clicks and drags still reach the row
            // underneath.
            dl.MouseFilter = Control.MouseFilterEnum.Pass;
            h.AddChild(dl);
        }
        var more = new Button { Text = "···", FocusMode = Control.FocusModeEnum.None, Flat = true,
                                TooltipText = "Move / lead / select" };
        MilStyle.Button(more);
        // The menu opens just below the ··· button's screen rect.
        more.Pressed += () => RowMenu(c, p, more.GetGlobalRect());
        h.AddChild(more);

        // Hover highlight (the row is a control too: motion over its gaps reaches us).
        row.MouseEntered += () => { if (!_dragging) rstyle.BgColor = new Color(MilStyle.Ink, 0.06f); };
        // Restores the leader tint or full transparency, matching how the row was built.
        row.MouseExited += () => rstyle.BgColor = leader ? new Color(MilStyle.Accent, 0.08f) : new Color(0, 0, 0, 0);

        // Captured so each row's handler keeps its own column and label after the loop moves on.
        string fromSquad = c.SquadId, selfName = p.Name;
        row.GuiInput += ev =>
        {
            // Handles only the left button. A double-click selects the colonist and clears
            // _dragPawn, so its release ends no drag. A plain press arms a drag from its position.
            // A release goes to EndDrag, which moves someone only if the drag passed the slop.
            if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed && mb.DoubleClick)
                {
                    _host?.SelectPawn?.Invoke(p.Id);
                    _dragPawn = null;
                }
                else if (mb.Pressed)
                {
                    // The row passes its name on mouse motion, and the name becomes the drag
                    // label. Motion that only the panel sees passes null, which gives an empty
                    // label.
                    _dragPawn = p.Id; _dragFrom = fromSquad; _dragStart = mb.GlobalPosition; _dragging = false;
                }
                else
                    EndDrag(mb.GlobalPosition);
            }
            else if (ev is InputEventMouseMotion mm)
                DragMotion(mm.GlobalPosition, selfName);
        };
        return row;
    }

    // The custom doctrine editor: a name, a weapon cycler and armour ticks built from the
    // colony's choices, and a spare-mags stepper, written through as you go — no save button.
    private static Control DoctrineEditor(string squadId, CustomDoctrine cd)
    {
        // Every control here writes straight into cd and then calls Changed. The whole editor is
        // rebuilt after each change.
        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 4);

        box.AddChild(MilStyle.Caps("NAME", MilStyle.Dim, 11));
        // The name is limited to DoctrineBook's maximum length and committed on Enter or on losing
        // focus.
        var name = new LineEdit { Text = cd.Name, MaxLength = DoctrineBook.MaxNameLength, SelectAllOnFocus = true };
        if (MilStyle.TextBold != null) name.AddThemeFontOverride("font", MilStyle.TextBold);
        name.AddThemeFontSizeOverride("font_size", 16);
        name.AddThemeStyleboxOverride("normal", MilStyle.Flat(MilStyle.Track, MilStyle.TrackEdge));
        name.AddThemeStyleboxOverride("focus", MilStyle.Flat(MilStyle.Track, MilStyle.Accent));
        // Saves changes as they are made: cd is changed in place first, then the host is told by
        // doctrine id and the column is rebuilt. That rebuild builds this editor again from the
        // updated cd.
        void Changed() { _host?.CustomChanged?.Invoke(cd.Id); Refresh(); }
        void CommitName(string t)
        {
            // CleanName falls back to the old name. Nothing happens unless the name actually
            // changes, so when a rebuild frees this field and fires FocusExited, it doesn't start
            // another refresh.
            var nm = DoctrineBook.CleanName(t, cd.Name);
            if (nm != cd.Name) { cd.Name = nm; Changed(); }
        }
        name.TextSubmitted += t => CommitName(t);
        name.FocusExited += () => CommitName(name.Text);
        box.AddChild(name);

        box.AddChild(MilStyle.Caps("WEAPON", MilStyle.Dim, 11));
        // Without a host this is an empty list, leaving just None and any weapon the doctrine
        // already names.
        var weapons = _host?.WeaponChoices?.Invoke() ?? new List<(string, string, int)>();
        // A weapon that has fallen out of the colony's reach is still the doctrine's — offer it
        // rather than silently rewriting the player's choice for them.
        if (!string.IsNullOrEmpty(cd.Weapon) && !weapons.Any(w => w.id == cd.Weapon))
            weapons.Add((cd.Weapon, _host?.ItemLabel?.Invoke(cd.Weapon) ?? cd.Weapon, 0));
        // None always sits at index 0, and the weapons follow sorted by label, ignoring case.
        var opts = new List<(string id, string label, int stock)> { (null, "None", 0) };
        opts.AddRange(weapons.OrderBy(w => w.label, StringComparer.OrdinalIgnoreCase));
        // A non-empty weapon was added to the list above, so only an empty weapon misses. Its -1
        // from FindIndex is clamped to 0, which is None.
        int wi = Math.Max(0, opts.FindIndex(o => o.id == cd.Weapon));
        var wRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        wRow.AddThemeConstantOverride("separation", 4);
        var wPrev = new Button { Text = "<", FocusMode = Control.FocusModeEnum.None };
        MilStyle.Button(wPrev, hover: true);
        // Wraps around. From None at index 0 with 3 options, (0 - 1 + 3) % 3 = 2 picks the last
        // weapon.
        wPrev.Pressed += () => { cd.Weapon = opts[(wi - 1 + opts.Count) % opts.Count].id; Changed(); };
        wRow.AddChild(wPrev);
        var wName = MilStyle.Font(new Label { Text = opts[wi].label, HorizontalAlignment = HorizontalAlignment.Center,
                                              ClipText = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill },
                                  MilStyle.TextBold, 15, opts[wi].id == null ? MilStyle.Dim : MilStyle.Accent);
        wRow.AddChild(wName);
        var wNext = new Button { Text = ">", FocusMode = Control.FocusModeEnum.None };
        MilStyle.Button(wNext, hover: true);
        // From the last weapon, (wi + 1) % count wraps back to None.
        wNext.Pressed += () => { cd.Weapon = opts[(wi + 1) % opts.Count].id; Changed(); };
        wRow.AddChild(wNext);
        box.AddChild(wRow);
        // The stock line is shown only for a real weapon: green with the count, or a warning that
        // members keep what they carry.
        if (opts[wi].id != null)
            box.AddChild(MilStyle.MonoLabel(opts[wi].stock > 0 ? opts[wi].stock + " IN STOCK" : "NONE IN STOCK — MEMBERS KEEP WHAT THEY CARRY",
                opts[wi].stock > 0 ? MilStyle.Good : MilStyle.Warn, 11));

        box.AddChild(MilStyle.Caps("ARMOUR", MilStyle.Dim, 11));
        // Armour already in the outfit but missing from the colony's choices is added with 0
        // stock, so it can still be unticked.
        var pool = _host?.ApparelChoices?.Invoke() ?? new List<(string, string, int)>();
        foreach (var ins in cd.Outfit)
            if (!pool.Any(a => a.id == ins)) pool.Add((ins, _host?.ItemLabel?.Invoke(ins) ?? ins, 0));
        // The list can be empty only when the host offers no armour and the outfit is empty too.
        if (pool.Count == 0)
            box.AddChild(MilStyle.MonoLabel("NO ARMOUR IN STOCK", new Color(MilStyle.Dim, 0.8f), 11));
        foreach (var a in pool.OrderBy(x => x.label, StringComparer.OrdinalIgnoreCase))
        {
            // Each armour choice gets a checkbox-style button that adds the item to the outfit or
            // removes it.
            var p = a;
            bool on = cd.Outfit.Contains(p.id);
            var tick = new Button { Text = (on ? "[X] " : "[ ] ") + p.label, FocusMode = Control.FocusModeEnum.None,
                                    Flat = true, Alignment = HorizontalAlignment.Left, ClipText = true,
                                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                    TooltipText = p.stock + " in stock" };
            MilStyle.Button(tick);
            tick.AddThemeColorOverride("font_color", on ? MilStyle.Accent : MilStyle.Ink);
            // Remove returns false when the item was not in the outfit, and then it is added, so
            // each click flips it.
            tick.Pressed += () => { if (!cd.Outfit.Remove(p.id)) cd.Outfit.Add(p.id); Changed(); };
            var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            line.AddChild(tick);
            line.AddChild(MilStyle.MonoLabel(p.stock.ToString(), p.stock > 0 ? MilStyle.Dim : MilStyle.Warn, 11));
            box.AddChild(line);
        }

        var spRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        spRow.AddThemeConstantOverride("separation", 4);
        spRow.AddChild(MilStyle.Font(new Label { Text = "Spare mags", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill },
                                     MilStyle.Text, 14, MilStyle.Ink));
        var minus = new Button { Text = "-", FocusMode = Control.FocusModeEnum.None, Flat = true };
        MilStyle.Button(minus, hover: true);
        // ClampMags keeps the count in DoctrineBook's range, both here and on the plus button.
        minus.Pressed += () => { cd.SpareMagazines = DoctrineBook.ClampMags(cd.SpareMagazines - 1); Changed(); };
        spRow.AddChild(minus);
        spRow.AddChild(MilStyle.MonoLabel(" " + cd.SpareMagazines + " ", MilStyle.Accent, 13));
        var plus = new Button { Text = "+", FocusMode = Control.FocusModeEnum.None, Flat = true };
        MilStyle.Button(plus, hover: true);
        plus.Pressed += () => { cd.SpareMagazines = DoctrineBook.ClampMags(cd.SpareMagazines + 1); Changed(); };
        spRow.AddChild(plus);
        box.AddChild(spRow);

        var closeRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        closeRow.AddThemeConstantOverride("separation", 6);
        var done = new Button { Text = "DONE", FocusMode = Control.FocusModeEnum.None,
                     SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                     TooltipText = "Close the editor (changes are already saved). ISSUE DOCTRINE sends it to the squad." };
        MilStyle.Button(done, hover: true);
        done.AddThemeColorOverride("font_color", MilStyle.Accent);
        // The name is committed before the editor closes, because the refresh frees the field and
        // typed text may not have been submitted yet.
        done.Pressed += () => { CommitName(name.Text); _editDoctrine = null; Refresh(); };
        closeRow.AddChild(done);
        var del = new Button { Text = _confirmDeleteDoctrine ? "CONFIRM" : "DELETE", FocusMode = Control.FocusModeEnum.None,
                     TooltipText = _confirmDeleteDoctrine ? "Click again — squads on it go back to their built-in doctrine" : "Delete this custom doctrine" };
        MilStyle.Button(del, hover: true);
        del.AddThemeColorOverride("font_color", _confirmDeleteDoctrine ? MilStyle.Warn : MilStyle.Dim);
        del.Pressed += () =>
        {
            // The first click only arms the delete and redraws with CONFIRM.
            if (!_confirmDeleteDoctrine) { _confirmDeleteDoctrine = true; Refresh(); return; }
            // Both flags are cleared before the host deletes, so the refresh shows the preview
            // again.
            _confirmDeleteDoctrine = false; _editDoctrine = null; _host?.DeleteCustom?.Invoke(cd.Id); Refresh();
        };
        closeRow.AddChild(del);
        box.AddChild(closeRow);
        return box;
    }

    // The drill control, one per column: the squad's readiness, then either a focus selector
    // with a DRILL NOW request or, while a drill is running, its summary and END DRILL.
    private static Control DrillSection(PanelColumn c)
    {
        // Starts with the section divider. What follows depends on whether a drill is running.
        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 3);
        box.AddChild(Section("DRILL"));

        // The readiness line is dim when nobody is drilled, good when everyone is, and accent when
        // some are.
        var rdns = SquadPanelData.Readiness(c);
        box.AddChild(MilStyle.MonoLabel(rdns.Line,
            rdns.Drilled == 0 ? MilStyle.Dim : rdns.Drilled == rdns.Total ? MilStyle.Good : MilStyle.Accent, 12));

        // DrillState takes no squad id, so it is colony-wide: while a drill runs, every column
        // shows the same summary and END DRILL. Without a host the panel shows no drill running,
        // Combined focus and not eligible.
        var ds = _host?.DrillState?.Invoke() ?? (false, "", DrillFocus.Combined, "", false);
        string sid = c.SquadId;
        if (ds.Active)
        {
            box.AddChild(MilStyle.MonoLabel(ds.Summary.ToUpperInvariant(), MilStyle.Accent, 12));
            var end = new Button { Text = "END DRILL", FocusMode = Control.FocusModeEnum.None,
                                   TooltipText = "Call the drill off — anyone past the minimum still graduates" };
            MilStyle.Button(end, hover: true);
            end.Pressed += () => { var m = _host?.EndDrill?.Invoke(); if (!string.IsNullOrEmpty(m)) ColonistBar.Flash(m); Refresh(); };
            box.AddChild(end);
            return box;
        }

        // The chosen focus is also colony-wide, and cycling it changes what every column shows.
        var def = DrillCatalog.Get(ds.Focus);
        var pick = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        pick.AddThemeConstantOverride("separation", 4);
        var prev = new Button { Text = "<", FocusMode = Control.FocusModeEnum.None, TooltipText = "Previous drill focus" };
        MilStyle.Button(prev, hover: true);
        // The host steps the focus by -1 or +1, and the refresh reads it back through DrillState.
        prev.Pressed += () => { _host?.CycleDrillFocus?.Invoke(-1); Refresh(); };
        pick.AddChild(prev);
        var name = MilStyle.Font(new Label { Text = def.Name.ToUpperInvariant(), HorizontalAlignment = HorizontalAlignment.Center,
                                             SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, TooltipText = def.Blurb },
                                 MilStyle.TextBold, 16, MilStyle.Accent);
        name.MouseFilter = Control.MouseFilterEnum.Pass;
        pick.AddChild(name);
        var next = new Button { Text = ">", FocusMode = Control.FocusModeEnum.None, TooltipText = "Next drill focus" };
        MilStyle.Button(next, hover: true);
        next.Pressed += () => { _host?.CycleDrillFocus?.Invoke(1); Refresh(); };
        pick.AddChild(next);
        box.AddChild(pick);

        // Returns the reason this focus is locked, or null. A locked focus dims the name and
        // replaces the effect text with the reason.
        string focusLocked = ResearchGates.FocusLocked(ds.Focus, ResearchGates.Done);
        if (focusLocked != null) name.AddThemeColorOverride("font_color", MilStyle.Dim);
        box.AddChild(MilStyle.Font(new Label { Text = focusLocked != null ? ("LOCKED — " + focusLocked.ToUpperInvariant()) : def.Effect,
                                               AutowrapMode = TextServer.AutowrapMode.WordSmart,
                                               CustomMinimumSize = new Vector2(ColW - 24, 0) },
                                   MilStyle.Mono, 12, focusLocked != null ? MilStyle.Warn : MilStyle.Dim));

        // DRILL NOW needs the host to say a drill is allowed, an unlocked focus, and at least one
        // member.
        bool can = ds.Eligible && focusLocked == null && c.Members.Count > 0;
        // The tooltip gives the lock reason when the focus is locked, and otherwise the host's
        // explanation in ds.Why.
        var go = new Button { Text = "DRILL NOW", FocusMode = Control.FocusModeEnum.None, Disabled = !can,
                              TooltipText = focusLocked != null ? (focusLocked + " — " + def.Name + " is locked; Combined is always available") : ds.Why };
        MilStyle.Button(go, hover: true);
        go.AddThemeColorOverride("font_color", can ? MilStyle.Accent : MilStyle.Dim);
        go.Pressed += () => { var m = _host?.DrillNow?.Invoke(sid); if (!string.IsNullOrEmpty(m)) ColonistBar.Flash(m); Refresh(); };
        box.AddChild(go);
        return box;
    }

    /// <summary>
    /// Enlisted colonists, and officers with no rank name, get the grade tag. Otherwise the rank
    /// name is matched by prefix, ignoring case: "Staff Sergeant" gives SSG. Anything else uses its
    /// first three letters, such as "Major" → MAJ.
    /// </summary>
    private static string RankTag(PanelPawn p)
    {
        if (!p.IsOfficer || string.IsNullOrEmpty(p.RankName)) return EnlistedGrades.Tag(p.Grade);
        var up = p.RankName.ToUpperInvariant();
        if (up.StartsWith("COMM")) return "CDR";
        if (up.StartsWith("CAPT")) return "CPT";
        if (up.StartsWith("LIEU")) return "LT";
        if (up.StartsWith("STAFF")) return "SSG";
        if (up.StartsWith("SERG")) return "SGT";
        if (up.StartsWith("CORP")) return "CPL";
        return up.Substring(0, Math.Min(3, up.Length));
    }

    // ---------------- member menu ----------------

    private static void RowMenu(PanelColumn c, PanelPawn p, Rect2 at)
    {
        // Any failure is logged, and no menu is shown.
        try
        {
            var gui = GameUI.Instance;
            if (gui == null || _host?.Columns == null) return;
            // The menu is parented to the game UI root, not to the panel's canvas, and frees
            // itself when hidden.
            var m = new PopupMenu() { Name = "RankAndFile Squad Row" };
            gui.AddChild(m);
            m.Theme = MilStyle.SharedTheme;
            m.AddThemeStyleboxOverride("panel", MilStyle.Panel());
            m.AddThemeStyleboxOverride("hover", MilStyle.Flat(new Color(MilStyle.Ink, 0.08f), new Color(0, 0, 0, 0), 0));
            if (MilStyle.Text != null) m.AddThemeFontOverride("font", MilStyle.Text);
            if (MilStyle.CapsFont != null) m.AddThemeFontOverride("font_separator", MilStyle.CapsFont);
            m.AddThemeFontSizeOverride("font_size", 15);
            m.AddThemeFontSizeOverride("font_separator_size", 12);
            m.AddThemeColorOverride("font_color", MilStyle.Ink);
            m.AddThemeColorOverride("font_separator_color", MilStyle.Dim);

            // A move item's id is its index in this list, so the handler maps an id straight back
            // to a squad.
            var targets = new List<string>();
            m.AddSeparator("MOVE " + p.Name.ToUpperInvariant() + " TO");
            foreach (var t in _host.Columns())
                if (SquadPanelData.IsMove(c.SquadId, t.SquadId))
                {
                    targets.Add(t.SquadId);
                    // Move ids run from 0 upward. 1000 and 1001 are kept for the fixed items
                    // below.
                    m.AddItem(t.IsUnassigned ? "Unassigned" : t.Name, targets.Count - 1);
                }
            m.AddSeparator();
            // Offered only to an officer who is not already the leader of a real squad.
            if (!c.IsUnassigned && p.IsOfficer && p.Id != c.CaptainId) m.AddItem("Make leader of " + c.Name, 1000);
            m.AddItem("Select", 1001);

            string sid = c.SquadId, pid = p.Id;
            m.IdPressed += idv =>
            {
                int i = (int)idv;
                // Runs the chosen action and then redraws the panel.
                void Apply()
                {
                    if (i == 1000) _host?.MakeLeader?.Invoke(sid, pid);
                    else if (i == 1001) _host?.SelectPawn?.Invoke(pid);
                    else if (i >= 0 && i < targets.Count) _host?.Move?.Invoke(pid, targets[i]);
                    Refresh();
                }
                // Apply is delayed by a 0.01 s timer that also runs while the tree is paused, so
                // the menu finishes closing before the host changes state and the panel is
                // rebuilt. If the timer can't be created, Apply runs at once.
                try { GameUI.Instance.GetTree().CreateTimer(0.01, true, false, false).Timeout += Apply; }
                catch { Apply(); }
            };
            // The menu is freed once it hides, whether or not an item was picked.
            m.PopupHide += () => { if (GodotObject.IsInstanceValid(m)) m.QueueFree(); };
            // Sits 2 px below the ··· button.
            m.Position = new Vector2I((int)at.Position.X, (int)(at.Position.Y + at.Size.Y + 2));
            m.Popup();
        }
        catch (Exception e) { Log.Warn("[squads] row menu failed: " + e.Message); }
    }

    // ---------------- drag & drop ----------------

    // Events that arrive on the panel but missed every row (gaps between rows) route here;
    // over the row area the row's own handler already ran — this only adds motion detection
    // through the padding and scroll wheel handling.
    private static void OnPanelInput(InputEvent ev)
    {
        // Every left release on the panel goes to EndDrag. With nothing armed, EndDrag returns at
        // once.
        if (ev is InputEventMouseButton mb)
        {
            // Wheel events are consumed here so scrolling over the panel's padding doesn't reach
            // the game.
            if (mb.ButtonIndex == MouseButton.WheelUp || mb.ButtonIndex == MouseButton.WheelDown)
                _panel?.AcceptEvent();                                  // never click the canvas through
            else if (mb.ButtonIndex == MouseButton.Left && !mb.Pressed)
                EndDrag(mb.GlobalPosition);
        }
        else if (ev is InputEventMouseMotion mm && _dragPawn != null)
            DragMotion(mm.GlobalPosition, null);
    }

    private static void DragMotion(Vector2 at, string label)
    {
        // Does nothing without an armed press.
        if (_dragPawn == null) return;
        // The label box is created once, on the first motion past the slop. Later motion only
        // moves it.
        if (!_dragging && at.DistanceTo(_dragStart) >= DragSlop)
        {
            _dragging = true;
            _ghost = MilStyle.Caps(label ?? "", MilStyle.Accent, 14);
            var box = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Name = "Drag Ghost" };
            var ghostStyle = MilStyle.Flat(new Color(0.035f, 0.04f, 0.045f, 0.95f), MilStyle.Accent);
            ghostStyle.ContentMarginLeft = ghostStyle.ContentMarginRight = 8; ghostStyle.ContentMarginTop = ghostStyle.ContentMarginBottom = 2;
            box.AddThemeStyleboxOverride("panel", ghostStyle);
            box.AddChild(_ghost);
            // Added to the panel's canvas so it draws above the columns. Its position is set by
            // hand on each motion.
            _canvas?.AddChild(box);
        }
        if (!_dragging) return;
        // The box is placed 14 px right and 6 px below the pointer, so it sits beside the cursor
        // instead of under it.
        if (_ghost?.GetParent() is Control g) g.Position = at + new Vector2(14, 6);

        // Highlights the column under the pointer with an accent border 2 px wide, and sets every
        // other column back to 1 px.
        int idx = ColumnAt(at);
        for (int i = 0; i < _colBoxes.Count; i++)
        {
            var box = _colBoxes[i].box;
            if (!GodotObject.IsInstanceValid(box)) continue;
            // The cast relies on BuildColumn giving each column a StyleBoxFlat.
            var st = (StyleBoxFlat)box.GetThemeStylebox("panel");
            // The column a drag started in is never highlighted, and nor is any other column
            // IsMove rejects, using the same test EndDrag uses.
            bool hot = i == idx && SquadPanelData.IsMove(_dragFrom, _colBoxes[i].squadId);
            st.BorderColor = hot ? MilStyle.Accent : MilStyle.TrackEdge;
            st.SetBorderWidthAll(hot ? 2 : 1);
        }
    }

    private static void EndDrag(Vector2 at)
    {
        // The drag state is copied before being cleared, so the state is reset even if the rest of
        // the method fails.
        string pid = _dragPawn, from = _dragFrom;
        bool wasDrag = _dragging;
        _dragPawn = null; _dragging = false;
        // Frees the label's parent box, which takes the label with it.
        try { if (_ghost?.GetParent() is Node gn && GodotObject.IsInstanceValid(gn)) gn.QueueFree(); } catch { }
        _ghost = null;
        // A plain click, or a release with nothing armed, ends here without refreshing.
        if (pid == null || !wasDrag) return;

        int idx = ColumnAt(at);
        // A drop outside every column just redraws, with no move.
        if (idx < 0) { Refresh(); return; }                     // dropped on nothing: snap back
        var target = _colBoxes[idx].squadId;
        // Uses the same IsMove test as the highlight, so a drop onto the starting column changes
        // nothing.
        if (SquadPanelData.IsMove(from, target))
        {
            _host?.Move?.Invoke(pid, target);
            Log.Info("[squads] dragged " + pid + " → " + (target ?? "unassigned"));
        }
        // Redraws whether or not a move happened, so the panel shows the host's state after the
        // drop.
        Refresh();
    }

    private static int ColumnAt(Vector2 at)
    {
        // One hit rectangle per entry in _colBoxes, in the same order, so the returned index maps
        // straight back to a squad id.
        var rects = new List<ColonistBarOrder.TileRect>(_colBoxes.Count);
        foreach (var (_, box) in _colBoxes)
        {
            // A column that has already been freed gives a default rect instead of raising an
            // error.
            var r = GodotObject.IsInstanceValid(box) ? box.GetGlobalRect() : default;
            // a column is a drop target for its whole height, not just the controls laid out in it
            rects.Add(new ColonistBarOrder.TileRect { X = r.Position.X, Y = r.Position.Y, W = r.Size.X, H = Math.Max(r.Size.Y, 600) });
        }
        // EndDrag treats a negative result as no column under the point.
        return ColonistBarOrder.TileIndexAt(rects, at.X, at.Y);
    }
}
