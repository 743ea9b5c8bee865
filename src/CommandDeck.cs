/*
 * Builds and redraws a strip above the action bar that shows the selected officer's rank, name,
 * level, command meter, buttons for sheet, roster, squads and manual, a row of tactic buttons with
 * hotkeys, and an optional row of service ribbons. Install and InstallRibbons store the delegates
 * that supply selection and data. Build creates the fixed container tree under GameUI.Instance,
 * Refresh empties and refills the content box, and Drop forgets the nodes. Many labels read the
 * same data through lambdas, so sheet data and ribbon lists are memoized per process frame, keyed
 * by pawn reference. Delegate failures are caught and turned into empty or null results, so the
 * deck shrinks or hides rather than throwing.
 */
using System;
using System.Collections.Generic;
using Godot;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.UI;

namespace RankAndFile
{
    internal static class CommandDeck
    {
        const float SelectionPanelGap = 105f;
        /// <summary>
        /// Used as the left offset and, negated, as the right offset, so the strip is inset 425 px
        /// from both sides of its parent.
        /// </summary>
        const float InsetX = 425f;
        /// <summary>
        /// With the bottom anchor at 1 the offset is -(1080 - 895) = -185, so the strip's bottom
        /// edge sits 185 px above the parent's bottom, which is y 895 on a 1080-tall parent.
        /// </summary>
        const float ActionBarTopY = 895f;

        /// <summary>
        /// Top offset from the parent's top edge, with the top anchor at 0.
        /// </summary>
        static float DeckTopY => 725f;

        /// <summary>
        /// Set by Build and nulled by Drop; Refresh does nothing while _content is null or its node
        /// has been freed.
        /// </summary>
        static BoxContainer _root;
        static PanelContainer _shell;
        static PanelContainer _panel;
        static BoxContainer _content;

        /// <summary>
        /// Supplied by Install and null until then; every use checks for null first.
        /// </summary>
        static Func<Human> _selected;
        static Func<Human, bool> _isOfficer;
        static Func<Human, CaptainSheetData> _build;
        static Action<Human> _openSheet;
        static Action<Human> _openRoster;
        /// <summary>
        /// Settable from outside; the SQUADS and FIELD MANUAL buttons invoke them only if set.
        /// </summary>
        internal static Action OpenSquads;
        internal static Action OpenManual;
        static Action<Human, string> _cast;
        static Func<Human, List<RibbonView>> _ribbons;
        static Func<Human, int> _ribbonOverflow;

        /// <summary>
        /// Memo for DataFor. ulong.MaxValue serves as a "no frame yet" marker so the first lookup
        /// misses.
        /// </summary>
        static Human _memoPawn;
        static CaptainSheetData _memoData;
        static ulong _memoFrame = ulong.MaxValue;

        /// <summary>
        /// Memo for RibbonsFor. Unlike the sheet memo, a null result is cached here too, so a
        /// failed or absent list is reused for the rest of that frame.
        /// </summary>
        static Human _memoRibbonPawn;
        static List<RibbonView> _memoRibbons;
        static ulong _memoRibbonFrame = ulong.MaxValue;

        /// <summary>
        /// Stores the data and action delegates; calling it again replaces all six.
        /// </summary>
        internal static void Install(
            Func<Human> selected,
            Func<Human, bool> isOfficer,
            Func<Human, CaptainSheetData> build,
            Action<Human> openSheet,
            Action<Human, string> cast,
            Action<Human> openRoster)
        {
            _selected = selected;
            _isOfficer = isOfficer;
            _build = build;
            _openSheet = openSheet;
            _cast = cast;
            _openRoster = openRoster;
            Log.Info("[deck] command deck wired (appears when a player officer is selected).");
        }

        /// <summary>
        /// Stores the ribbon list and overflow-count delegates; until this runs, no ribbon row is
        /// drawn.
        /// </summary>
        internal static void InstallRibbons(Func<Human, List<RibbonView>> ribbons, Func<Human, int> overflow)
        {
            _ribbons = ribbons;
            _ribbonOverflow = overflow;
            Log.Info("[deck] foreign-service ribbon row wired.");
        }

        /// <summary>
        /// Returns the cached list when both the frame and the pawn reference match; otherwise it
        /// calls the delegate once, caches the result even if null, and returns it. An exception is
        /// logged once under the key "ribbons" and cached as null.
        /// </summary>
        static List<RibbonView> RibbonsFor(Human pawn)
        {
            if (_ribbons == null || pawn == null) return null;
            ulong frame = Godot.Engine.GetProcessFrames();
            if (frame == _memoRibbonFrame && ReferenceEquals(pawn, _memoRibbonPawn))
                return _memoRibbons;
            try
            {
                _memoRibbons = _ribbons(pawn);
            }
            catch (Exception ex)
            {
                OnceWarn("ribbons", "ribbon build failed: " + ex.Message);
                _memoRibbons = null;
            }
            _memoRibbonPawn = pawn;
            _memoRibbonFrame = frame;
            return _memoRibbons;
        }

        /// <summary>
        /// Only nulls the node references and clears the sheet memo; it frees no nodes. Refresh
        /// then does nothing until Build runs again.
        /// </summary>
        internal static void Drop()
        {
            _root = null; _shell = null; _panel = null; _content = null;
            Invalidate();
        }

        /// <summary>
        /// Clears only the sheet-data memo; the ribbon memo keeps its own frame check.
        /// </summary>
        static void Invalidate()
        {
            _memoPawn = null;
            _memoData = null;
            _memoFrame = ulong.MaxValue;
        }

        /// <summary>
        /// Calls _build at most once per frame per pawn. If three label lambdas ask for the same
        /// pawn in one frame, the first calls _build and the next two get _memoData. A null result
        /// is not cached, so _build is retried on the next call. Any exception yields null.
        /// </summary>
        static CaptainSheetData DataFor(Human pawn)
        {
            if (pawn == null || _build == null) return null;
            try
            {
                ulong frame = Godot.Engine.GetProcessFrames();
                if (frame == _memoFrame && _memoData != null && ReferenceEquals(pawn, _memoPawn))
                    return _memoData;
                _memoData = _build(pawn);
                _memoPawn = pawn;
                _memoFrame = frame;
                return _memoData;
            }
            catch { return null; }
        }

        /// <summary>
        /// Does nothing if GameUI.Instance is null. Otherwise it builds root, shell, 2-px pad,
        /// panel, accent line, margin and content box, attaches the visibility rule, and calls
        /// Refresh to fill the content. Any failure is logged and leaves the deck out.
        /// </summary>
        internal static void Build()
        {
            try
            {
                if (GameUI.Instance == null) return;

                _root = WidgetMaker.MakeBoxContainer("Rank and File Command Deck", GameUI.Instance, WidgetMaker.Orientation.Horizontal);
                _root.Alignment = BoxContainer.AlignmentMode.Begin;
                _root.SetAnchorAndOffset(Side.Left, 0f, InsetX, false);
                _root.SetAnchorAndOffset(Side.Right, 1f, -InsetX, false);
                _root.SetAnchorAndOffset(Side.Top, 0f, DeckTopY, false);
                _root.SetAnchorAndOffset(Side.Bottom, 1f, -(1080f - ActionBarTopY), false);
                // The full-width root ignores the mouse so clicks on its empty area reach the
                // game; the shell below stops them only over the drawn panel.
                _root.MouseFilter = Control.MouseFilterEnum.Ignore;

                _shell = WidgetMaker.MakePanelContainer("Deck Shell", _root, 1f, 1f);
                _shell.AddThemeStyleboxOverride("panel", DeckChrome.Shell());
                _shell.MouseFilter = Control.MouseFilterEnum.Stop;
                // ShrinkBegin on both axes makes the shell fit its content at the top-left of the
                // strip instead of stretching to fill it.
                _shell.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
                _shell.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;

                MarginContainer shellPad = WidgetMaker.MakeMargins("Deck Shell Pad", _shell, 2, 2, 2, 2);

                _panel = WidgetMaker.MakePanelContainer("Deck Panel", shellPad, 1f, 1f);
                _panel.AddThemeStyleboxOverride("panel", DeckChrome.Body());

                BoxContainer body = WidgetMaker.MakeBoxContainer("Deck Column", _panel, WidgetMaker.Orientation.Vertical);
                body.AddThemeConstantOverride("separation", 0);

                ColorRect accent = WidgetMaker.MakeColor("Deck Accent", body, DeckChrome.Accent);
                // A zero width lets the column set the width; the height gives a 2-px accent line
                // across the top of the panel.
                accent.CustomMinimumSize = new Vector2(0f, 2f);

                MarginContainer margin = WidgetMaker.MakeMargins("Deck Margin", body, 10, 14, 11, 14);

                _content = WidgetMaker.MakeBoxContainer("Deck Content", margin, WidgetMaker.Orientation.Vertical);
                _content.AddThemeConstantOverride("separation", 8);

                // The root is shown only while a pawn that passes the officer check is selected
                // and no menu is open.
                WidgetMaker.AddVisibilityControl(_root, () => HasOfficerSelected() && !Ascent.UI.MenuBar.AnyMenuOpen());

                Refresh();
            }
            catch (Exception ex) { Log.Warn("[deck] build failed (non-fatal, deck simply absent): " + ex.Message); }
        }

        /// <summary>
        /// Frees all previous children, clears the sheet memo and, when an officer with data is
        /// selected, rebuilds header, tactics and ribbons. With no officer or no data the content
        /// stays empty. Errors are logged and the rebuild stops partway.
        /// </summary>
        internal static void Refresh()
        {
            try
            {
                if (_content == null || !GodotObject.IsInstanceValid(_content)) return;

                _content.QueueFreeAllChildren();
                // Forces DataFor to call _build again rather than reuse data memoized earlier in
                // the same frame.
                Invalidate();

                Human pawn = SelectedOfficer();
                if (pawn == null) return;

                CaptainSheetData data = DataFor(pawn);
                if (data == null) return;
                // Reached only when an officer with data is selected.
                Tutorials.Show("RankAndFile_Command");

                BoxContainer head = WidgetMaker.MakeBoxContainer("Deck Header", _content, WidgetMaker.Orientation.Horizontal);
                head.AddThemeConstantOverride("separation", 12);

                PanelContainer chipPanel = WidgetMaker.MakePanelContainer("Deck Rank Chip", head, 1f, 1f);
                chipPanel.AddThemeStyleboxOverride("panel", DeckChrome.Chip());
                chipPanel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                MarginContainer chipPad = WidgetMaker.MakeMargins("Deck Chip Pad", chipPanel, 2, 8, 3, 8);
                // The header text lambdas capture the pawn from this refresh, while the buttons
                // below look up the selection again when clicked.
                DeckChrome.Eyebrow(WidgetMaker.MakeText("Deck Rank", () => RankLabel(pawn), chipPad));

                BoxContainer nameStack = WidgetMaker.MakeBoxContainer("Deck Names", head, WidgetMaker.Orientation.Vertical);
                nameStack.AddThemeConstantOverride("separation", 0);
                nameStack.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                DeckChrome.Title(WidgetMaker.MakeText("Deck Name", () => NameLabel(pawn), nameStack));
                DeckChrome.Muted(WidgetMaker.MakeText("Deck Sub", () => SubLabel(pawn), nameStack));

                BoxContainer meter = WidgetMaker.MakeBoxContainer("Deck Meter", head, WidgetMaker.Orientation.Vertical);
                meter.AddThemeConstantOverride("separation", 2);
                meter.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                DeckChrome.Eyebrow(WidgetMaker.MakeText("Deck Meter Label", "COMMAND", meter));
                DeckChrome.Meter(WidgetMaker.MakeProgressBar("Command", meter, () => CommandFraction(pawn), () => CommandCaption(pawn)));

                Button open = WidgetMaker.MakeButton("Open Sheet", "CAPTAIN SHEET", head, () =>
                {
                    // Re-reads the selection at click time, so the sheet opens for whoever is the
                    // selected officer then, or not at all.
                    Human p = SelectedOfficer();
                    if (p != null) _openSheet?.Invoke(p);
                });
                DeckChrome.Button(open, primary: true);
                if (open != null) open.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

                Button roster = WidgetMaker.MakeButton(
                    "Squad Roster",
                    "SQUAD ROSTER",
                    head,
                    () =>
                    {
                        Human p = SelectedOfficer();
                        if (p != null) _openRoster?.Invoke(p);
                    });
                DeckChrome.Button(roster, false);
                if (roster != null) roster.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

                Button squads = WidgetMaker.MakeButton(
                    "Squads Panel",
                    "SQUADS",
                    head,
                    () => OpenSquads?.Invoke());
                DeckChrome.Button(squads, false);
                if (squads != null) squads.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

                Button guide = WidgetMaker.MakeButton(
                    "Field Manual",
                    "FIELD MANUAL",
                    head,
                    () => OpenManual?.Invoke());
                DeckChrome.Button(guide, false);
                if (guide != null) guide.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

                DeckChrome.Rule(WidgetMaker.MakeColor("Deck Rule", _content, DeckChrome.Hairline));

                BoxContainer tactics = WidgetMaker.MakeBoxContainer("Deck Tactics", _content, WidgetMaker.Orientation.Horizontal);
                tactics.AddThemeConstantOverride("separation", 5);

                // Shows the officer's Deck if it has any entries; otherwise it falls back to the
                // full Tactics list.
                IReadOnlyList<TacticView> deck = data.Deck.Count > 0 ? data.Deck : data.Tactics;
                foreach (TacticView tv in deck)
                {
                    // keep is captured by the click and disabled lambdas below.
                    TacticView keep = tv;
                    // The tactic's own Key string picks the slot key; any value outside the six
                    // letters gives Key.None, which means no hotkey and an empty key caption.
                    Key slotKey = KeyForSlot(keep.Key);
                    string cap = KeyCap(slotKey);
                    // For a tactic named "Rally" with Key "H" and CommandCost 3 the caption is
                    // "RALLY   H   3"; the key part shows the layout's key for that physical key.
                    Button b = WidgetMaker.MakeButton(
                        "Tactic " + keep.Id,
                        keep.Name.ToUpperInvariant() + cap + "   " + keep.CommandCost.ToString("0"),
                        tactics,
                        () =>
                        {
                            Human p = SelectedOfficer();
                            if (p != null) _cast?.Invoke(p, keep.Id);
                        },
                        () => !Castable(keep.Id));
                    DeckChrome.Button(b, false);
                    AttachHotkey(b, slotKey);
                    // Built once from Enabled as it stood at refresh. Enabled gives, for example,
                    // "Rally [H] — 3 Command"; disabled shows Reason, or Name when Reason is
                    // empty.
                    if (b != null) b.TooltipText = keep.Enabled
                        ? keep.Name + (cap.Length > 0 ? " [" + cap.Trim() + "]" : "") + " — " + keep.CommandCost.ToString("0") + " Command"
                        : (string.IsNullOrEmpty(keep.Reason) ? keep.Name : keep.Reason);
                }

                List<RibbonView> ribbons = RibbonsFor(pawn);
                // The whole ribbon row is left out when there is no list or it is empty.
                if (ribbons != null && ribbons.Count > 0)
                {
                    BoxContainer ribRow = WidgetMaker.MakeBoxContainer("Deck Ribbons", _content, WidgetMaker.Orientation.Horizontal);
                    // The row lets clicks through; each chip stops the mouse so its tooltip can
                    // show.
                    if (ribRow != null) ribRow.MouseFilter = Control.MouseFilterEnum.Ignore;
                    DeckChrome.Eyebrow(WidgetMaker.MakeText("Deck Ribbons Label", () => "SERVICE", ribRow));

                    for (int i = 0; i < ribbons.Count; i++)
                    {
                        // ri is captured by the caption lambda for this chip.
                        int ri = i;
                        PanelContainer chip = WidgetMaker.MakePanelContainer("Deck Ribbon " + ri, ribRow, 1f, 1f);
                        if (chip != null) chip.MouseFilter = Control.MouseFilterEnum.Stop;
                        MarginContainer pad = WidgetMaker.MakeMargins("Deck Ribbon Pad " + ri, chip, 2, 6, 3, 6);
                        // The caption looks the ribbon up again by index from the currently
                        // selected officer, not from this refresh's pawn.
                        Label text = WidgetMaker.MakeText("Deck Ribbon Text " + ri, () => RibbonCaption(ri), pad);
                        // The colour is chosen once here and does not follow later changes to
                        // Active.
                        if (text != null)
                            text.AddThemeColorOverride("font_color",
                                RibbonActive(ri)
                                    ? CaptainSheet.Palette.TextPrimary
                                    : CaptainSheet.Palette.TextMuted);
                        if (chip != null) chip.TooltipText = RibbonTooltip(ri);
                    }

                    int over = 0;
                    // A failing or missing overflow delegate counts as 0; with over = 4 a muted
                    // "+4" is added after the chips.
                    try { over = _ribbonOverflow != null ? _ribbonOverflow(pawn) : 0; } catch { over = 0; }
                    if (over > 0)
                        DeckChrome.Muted(WidgetMaker.MakeText("Deck Ribbon More", () => "+" + over.ToString(), ribRow));
                }
            }
            catch (Exception ex) { Log.Warn("[deck] refresh failed (non-fatal): " + ex.Message); }
        }

        /// <summary>
        /// Returns null for a missing list or an out-of-range index, for example when the list
        /// shrinks after a refresh.
        /// </summary>
        static RibbonView? RibbonAt(int index)
        {
            List<RibbonView> row = RibbonsFor(SelectedOfficer());
            if (row == null || index < 0 || index >= row.Count) return null;
            return row[index];
        }

        /// <summary>
        /// A null Label becomes empty, inherited ribbons get " ·", and the result is upper-cased.
        /// </summary>
        static string RibbonCaption(int index)
        {
            RibbonView? rv = RibbonAt(index);
            if (rv == null) return "";
            string s = rv.Value.Label ?? "";
            if (rv.Value.Inherited) s += " ·";
            return s.ToUpperInvariant();
        }

        static bool RibbonActive(int index)
        {
            RibbonView? rv = RibbonAt(index);
            return rv != null && rv.Value.Active;
        }

        static string RibbonTooltip(int index)
        {
            RibbonView? rv = RibbonAt(index);
            if (rv == null) return "";
            // A Tier of 3 or more is "Cross", exactly 2 is "Commendation", and anything lower,
            // including 0 or negative, is "Citation".
            string tier = rv.Value.Tier >= 3 ? "Cross" : rv.Value.Tier == 2 ? "Commendation" : "Citation";
            string text = rv.Value.Label + " — " + tier;
            if (rv.Value.Inherited) text += ", inherited";
            if (!rv.Value.Active) text += ". Inactive: this faction has no units on the map.";
            return text;
        }

        /// <summary>
        /// Keys already logged; the static set is never cleared, so each key warns at most once
        /// while it lives.
        /// </summary>
        static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);
        static void OnceWarn(string key, string message)
        {
            try { if (_warned.Add(key)) Log.Warn("[deck] " + message + ". (logged once per session)"); }
            catch { }
        }

        /// <summary>
        /// Maps the six slot letters to keys; anything else, null included, gives Key.None.
        /// </summary>
        static Key KeyForSlot(string slotKey)
        {
            switch (slotKey)
            {
                case "F": return Key.F;
                case "Z": return Key.Z;
                case "H": return Key.H;
                case "J": return Key.J;
                case "K": return Key.K;
                case "L": return Key.L;
                default: return Key.None;
            }
        }

        static Key HotkeyFor(string tacticId)
        {
            switch (tacticId)
            {
                case "focus_fire": return Key.F;
                case "fall_back": return Key.Z;
                case "rally": return Key.H;
                case "suppressing_volley": return Key.J;
                case "set_ambush": return Key.K;
                case "charge": return Key.L;
                default:
                    OnceWarn("hotkey.unmapped." + tacticId,
                        "tactic '" + tacticId + "' has no hotkey — it will work by click only");
                    return Key.None;
            }
        }

        /// <summary>
        /// The three leading spaces separate the key from the tactic name in the caption. If the
        /// layout lookup throws, the key's own name is used.
        /// </summary>
        static string KeyCap(Key key)
        {
            if (key == Key.None) return "";
            try
            {
                Key physical = DisplayServer.KeyboardGetKeycodeFromPhysical(key);
                return "   " + physical.ToString();
            }
            catch { return "   " + key.ToString(); }
        }

        static void AttachHotkey(Button b, Key key)
        {
            // Nothing is attached for a missing button or Key.None.
            if (b == null || key == Key.None) return;
            try
            {
                Hotkey hk = new Hotkey { Name = "Hotkey", Key = key };
                b.AddChild(hk);
                // A Nil script variant means the Hotkey node has no script bound; that is logged,
                // but the node stays on the button.
                if (hk.GetScript().VariantType == Variant.Type.Nil)
                    Log.Warn("[deck] the Hotkey script did not bind for " + key.ToString() + " — tactic keys will not fire. The node was built without its script, so its input virtuals never dispatch.");
            }
            catch (Exception ex)
            {
                Log.Warn("[deck] hotkey attach failed for " + key.ToString() + " (non-fatal): " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when no selector is installed, nothing is selected, the officer check is
        /// missing or false, or either delegate throws.
        /// </summary>
        static Human SelectedOfficer()
        {
            try
            {
                Human pawn = _selected != null ? _selected() : null;
                if (pawn == null) return null;
                return (_isOfficer != null && _isOfficer(pawn)) ? pawn : null;
            }
            catch { return null; }
        }

        static bool HasOfficerSelected() => SelectedOfficer() != null;

        static string RankLabel(Human pawn)
        {
            try
            {
                CaptainSheetData data = DataFor(pawn);
                // The rank name is upper-cased; missing data or an error gives an empty string.
                return data == null ? "" : CaptainSheetLayout.RankName(data.Rank).ToUpperInvariant();
            }
            catch { return ""; }
        }

        static string NameLabel(Human pawn)
        {
            try
            {
                CaptainSheetData data = DataFor(pawn);
                return data == null ? "" : data.DisplayName;
            }
            catch { return ""; }
        }

        static string SubLabel(Human pawn)
        {
            try
            {
                CaptainSheetData data = DataFor(pawn);
                if (data == null) return "";
                string s = "LVL " + data.Level.ToString();
                // Level 5 with 2 perk points as a drill master reads "LVL 5   ·   2 PERK PTS   ·
                // DRILL MASTER"; with 1 point it reads "1 PERK PT".
                if (data.PerkPoints > 0) s += "   ·   " + data.PerkPoints.ToString() + " PERK PT" + (data.PerkPoints == 1 ? "" : "S");
                if (data.IsDrillMaster) s += "   ·   DRILL MASTER";
                return s;
            }
            catch { return ""; }
        }

        static double CommandFraction(Human pawn)
        {
            try
            {
                CaptainSheetData data = DataFor(pawn);
                // Missing data or an error leaves the meter at 0.
                return data != null ? data.CommandFraction : 0d;
            }
            catch { return 0d; }
        }

        static string CommandCaption(Human pawn)
        {
            try
            {
                CaptainSheetData data = DataFor(pawn);
                return data != null ? data.CommandCaption : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Checks the live selection each time it is asked. It returns the Enabled flag of the
        /// first Tactics entry with a matching id, and false when there is no officer or no data,
        /// the id is absent, or an error occurs.
        /// </summary>
        static bool Castable(string tacticId)
        {
            try
            {
                Human pawn = SelectedOfficer();
                if (pawn == null) return false;
                CaptainSheetData data = DataFor(pawn);
                if (data == null) return false;
                foreach (TacticView tv in data.Tactics)
                    if (tv.Id == tacticId) return tv.Enabled;
                return false;
            }
            catch { return false; }
        }
    }
}
