/*
 * Builds the Unit History overlay as a Godot node tree and tears it down again. Open first calls
 * Close, pulls its data through the UnitHistoryHost delegates, adds a CanvasLayer under
 * GameUI.Instance and fills one scrolling column: a Roll of Honour from UnitHistory.Fallen, then
 * one section per squad id, with live squads ahead of those known only from the history. The
 * static _canvas field is the only state that Open, Close and IsOpen share, and the CLOSE button
 * is wired straight to Close. The whole of Open runs inside one try/catch, so a failure logs a
 * warning instead of throwing into the caller.
 */
namespace RankAndFile
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Godot;
    using Ascent.UI;

    /// <summary>Data providers for the window.</summary>
    internal sealed class UnitHistoryHost
    {
        /// <summary>
        /// Required: Open builds nothing when this delegate or the host is null, and a null result
        /// is swapped for an empty UnitHistory.
        /// </summary>
        public Func<UnitHistory> History;
        /// <summary>
        /// Optional: a null delegate or a null result becomes an empty list, and then every squad
        /// is drawn from its history alone and marked stood down or lost.
        /// </summary>
        public Func<List<SquadRecord>> Squads;
        /// <summary>
        /// Called only for squads that have a live record and are not lost; when null, Open falls
        /// back to SquadPatches.For.
        /// </summary>
        public Func<SquadRecord, List<PatchView>> Patches;
        /// <summary>
        /// Follows the same live-only rule as Patches; when the delegate is null or returns null,
        /// no honour lines are drawn.
        /// </summary>
        public Func<SquadRecord, List<string>> Honours;
    }
    /// <summary>
    /// The Unit History window: a roll call of every squad that has a
    /// history in this save, and the Roll of Honour of veteran units
    /// wiped out. Read-model only — it RENDERS `UnitHistory`, never
    /// mutates it.
    /// </summary>
    internal static class UnitHistoryWindow
    {
        private const int LayerNum = 113;
        /// <summary>
        /// Holds the one open window, if any. Because Open always calls Close first, at most one
        /// canvas is tracked at a time.
        /// </summary>
        private static CanvasLayer _canvas;

        internal static bool IsOpen
        {
            // IsInstanceValid makes a canvas that was freed elsewhere read as closed, even while
            // the field still holds the stale reference.
            get { return _canvas != null && GodotObject.IsInstanceValid(_canvas); }
        }

        internal static void Close()
        {
            // QueueFree defers the free to the end of the frame. Any exception is swallowed so the
            // field below is always reset and the next Open starts clean.
            try { if (IsOpen) _canvas.QueueFree(); } catch { }
            _canvas = null;
        }

        internal static void Open(UnitHistoryHost host)
        {
            try
            {
                Close();
                var root = GameUI.Instance;
                // These guards run after Close, so a failed precondition still removes any earlier
                // window but builds no replacement.
                if (root == null || host == null || host.History == null) return;

                MilStyle.LoadFonts();

                var hist = host.History() ?? new UnitHistory();
                var squads = host.Squads?.Invoke() ?? new List<SquadRecord>();

                _canvas = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileUnitHistory" };
                root.AddChild(_canvas);
                // The full-screen container ignores the mouse so clicks outside the card fall
                // through, while the card itself stops them.
                var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                _canvas.AddChild(center);
                var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
                MilStyle.Frame(card, 16);
                center.AddChild(card);
                var outer = new VBoxContainer();
                outer.AddThemeConstantOverride("separation", 8);
                card.AddChild(outer);

                var head = new HBoxContainer();
                head.AddThemeConstantOverride("separation", 12);
                outer.AddChild(head);
                var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                titles.AddThemeConstantOverride("separation", 0);
                head.AddChild(titles);
                titles.AddChild(MilStyle.Caps("COMMAND  ·  RECORDS", MilStyle.Dim, 12));
                titles.AddChild(MilStyle.Font(
                    new Label { Text = "Unit History" },
                    MilStyle.TextBold, 26, MilStyle.Ink));
                // Counts every stored entry across all squads, not only the rows shown, which are
                // capped at 30 per squad further down.
                int total = hist.Count;
                var count = MilStyle.MonoLabel(total + " ENTRIES", MilStyle.Dim,
                    13, false);
                count.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                head.AddChild(count);
                var close = new Button { Text = "CLOSE", FocusMode = Control.FocusModeEnum.None,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
                MilStyle.Button(close, true);
                // The button lives inside the canvas that Close frees, so pressing it removes the
                // whole window, the button included.
                close.Pressed += Close;
                head.AddChild(close);
                outer.AddChild(MilStyle.Hairline());

                // The whole read model scrolls as one column; line text wraps
                // at the content width.
                var scroll = new ScrollContainer
                {
                    CustomMinimumSize = new Vector2(720f, 560f),
                    HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                };
                outer.AddChild(scroll);
                var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                body.AddThemeConstantOverride("separation", 10);
                scroll.AddChild(body);

                if (hist.Count == 0)
                    body.AddChild(MilStyle.Font(
                        new Label { Text = "No history yet. Form a squad and it starts here." },
                        MilStyle.Text, 15, MilStyle.Dim));

                // ---- Roll of Honour — Veterans declared wiped out ---------
                var fallen = hist.Fallen();
                // Fallen lists only WipedOut entries flagged Veteran, newest first. When there are
                // none, the section and its heading are skipped.
                if (fallen.Count > 0)
                {
                    body.AddChild(Section("ROLL OF HONOUR", MilStyle.Accent));
                    foreach (var e in fallen)
                    {
                        var row = new HBoxContainer();
                        row.AddThemeConstantOverride("separation", 10);
                        // The KIA badge is built from the entry itself, not from host.Patches, so
                        // it appears even for squads with no live record.
                        row.AddChild(PatchBadges.Badge(new PatchView { Kind = PatchKind.Veteran,
                            Name = "VETERAN UNIT", Earned = true, Mark = "KIA",
                            Detail = "Lost " + e.When }, 30f, 35f));
                        var v = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                        v.AddThemeConstantOverride("separation", 0);
                        v.AddChild(MilStyle.Font(new Label { Text = e.SquadName },
                            MilStyle.TextBold, 17, MilStyle.Ink));
                        v.AddChild(MilStyle.Font(new Label { Text = e.When + "  ·  " + UnitHistory.Line(e) },
                            MilStyle.Text, 14, MilStyle.Dim));
                        row.AddChild(v);
                        body.AddChild(row);
                    }
                }

                // ---- Every squad with a history in the save ---------------
                // Order: standing squads alphabetical, then squads that only
                // survive in the history, most recent first. Ids seen in the
                // history but not standing now are 'stood down / wiped'.
                var standingIds = new HashSet<string>(
                    squads.Select(delegate(SquadRecord s) { return s.Id; }),
                    StringComparer.Ordinal);
                var order = new List<string>();
                foreach (var s in squads.OrderBy(delegate(SquadRecord s) { return s.Name; },
                        StringComparer.OrdinalIgnoreCase))
                {
                    // ForSquad with a max of 1 stops at the newest match, so it works as a cheap
                    // check for whether the squad has any entry. Standing squads with no history
                    // are left out.
                    if (hist.ForSquad(s.Id, 1).Count > 0) order.Add(s.Id);
                }
                // Recent runs newest to oldest, so each history-only id is appended at its most
                // recent entry. Ids of standing squads are skipped because they were already
                // ordered alphabetically above.
                foreach (var e in hist.Recent())
                {
                    if (standingIds.Contains(e.SquadId)) continue;
                    if (!order.Contains(e.SquadId)) order.Add(e.SquadId);
                }

                foreach (string sid in order)
                {
                    // The list is newest first and never empty: every id in order came either from
                    // a ForSquad hit or from an entry, so entries[0] below always exists.
                    var entries = hist.ForSquad(sid);
                    SquadRecord rec = squads.FirstOrDefault(delegate(SquadRecord s) { return s.Id == sid; });
                    // A live record's name wins; otherwise the name stored on the newest entry is
                    // used.
                    string displayName = rec?.Name ?? entries[0].SquadName;
                    // Lost needs the newest entry to be WipedOut and no live members. A squad
                    // whose record still has two members after a WipedOut entry is shown as
                    // neither lost nor stood down.
                    bool lost = entries[0].Kind == HistoryKind.WipedOut
                        && (rec == null || rec.MemberIds.Count == 0);
                    // Lost implies stood down, so the ternaries below test lost first to pick the
                    // LOST label and the Bad colour over STOOD DOWN and Dim.
                    bool stoodDown = rec == null || lost;
                    string section = displayName.ToUpperInvariant() +
                        (lost ? "  ·  LOST" : stoodDown ? "  ·  STOOD DOWN" : "");
                    body.AddChild(Section(section,
                        lost ? MilStyle.Bad : stoodDown ? MilStyle.Dim : MilStyle.Ink));

                    // Clearing rec makes the patch strip and honours below skip a lost squad, even
                    // when a member-less record still exists.
                    if (lost) rec = null; // its patches are history, not live
                    if (rec != null)
                    {
                        Control strip = PatchBadges.Strip(
                            host.Patches != null ? host.Patches(rec) : SquadPatches.For(rec),
                            26f, 30f);
                        body.AddChild(strip);
                        // Battlefield honours — live squads only, same rule
                        // as the patches.
                        var honours = host.Honours != null ? host.Honours(rec) : null;
                        if (honours != null)
                            foreach (var hn in honours)
                                body.AddChild(MilStyle.MonoLabel(
                                    "HONOUR  ·  " + hn.ToUpperInvariant(),
                                    MilStyle.Accent, 12, false));
                    }

                    // Only the 30 newest entries are drawn. With 45 entries this gives 30 rows,
                    // and the check below adds "+ 15 EARLIER".
                    foreach (var e in entries.Take(30))
                    {
                        var row = new HBoxContainer();
                        row.AddThemeConstantOverride("separation", 12);
                        row.AddChild(MilStyle.MonoLabel(e.When ?? "", MilStyle.Dim,
                            12, false));
                        // WipedOut milestones use Bad, other milestones use Accent, and every
                        // non-milestone entry uses Ink.
                        Color lineCol = !e.IsMilestone ? MilStyle.Ink
                            : (e.Kind == HistoryKind.WipedOut ? MilStyle.Bad : MilStyle.Accent);
                        // Entries written under a different name get an "(as …)" suffix, compared
                        // against the display name chosen above.
                        var line = new Label
                        {
                            Text = UnitHistory.Line(e) +
                                (e.SquadName != displayName ? "  (as " + e.SquadName + ")" : ""),
                            AutowrapMode = TextServer.AutowrapMode.WordSmart,
                            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                        };
                        row.AddChild(MilStyle.Font(line, MilStyle.Text,
                            15, lineCol));
                        body.AddChild(row);
                    }
                    if (entries.Count > 30)
                        body.AddChild(MilStyle.Caps("+ " + (entries.Count - 30) + " EARLIER",
                            MilStyle.Dim, 11));
                }

                Log.Info("[history] window opened — " + hist.Count + " entries, "
                    + (fallen.Count) + " on the roll of honour.");
            }
            catch (Exception ex)
            {
                Log.Warn("[history] open failed: " + ex.Message + " @ "
                    + (ex.StackTrace ?? "").Split('\n')[0].Trim());
            }
        }

        /// <summary>
        /// Builds a section heading: capitalised text in the given colour above a hairline, with 3
        /// pixels of separation.
        /// </summary>
        private static Control Section(string text, Color c)
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 3);
            v.AddChild(MilStyle.Caps(text, c, 13));
            v.AddChild(MilStyle.Hairline());
            return v;
        }
    }
}
