/*
 * Builds the bounty board as a Godot overlay from values it pulls through a host of delegates, and
 * rebuilds it whole whenever one of its buttons changes something. Open closes any previous layer,
 * reads the book and the host callbacks, and lays out a header, an intel bar measured against the
 * reveal threshold, source lines for research, HQ, scout and interrogation, the open contracts,
 * and up to five claimed ones. The host is kept in a static field so the button handlers can call
 * back into it later and reopen the board with fresh values. An exception anywhere in construction
 * is logged and not rethrown.
 */
using System;
using System.Linq;
using Godot;
using Ascent.UI;

namespace RankAndFile
{
    /// <summary>What the board reads and the actions it can take.</summary>
    internal sealed class BountyBoardHost
    {
        /// <summary>
        /// Callbacks the board invokes while it is being built. A null member is treated as absent:
        /// a null Book stops the board from opening, and the others fall back to empty, zero or
        /// false.
        /// </summary>
        public Func<BountyBook> Book;
        public Func<double> IntelPerDay;
        public Func<bool> ResearchDone;
        public Func<bool> HqStanding;
        public Func<bool> ChainsLoaded;
        public Func<string> ScoutName;
        /// <summary>
        /// A null result means the scout is away or down. It marks the scout line inactive, as
        /// distinct from having no scout at all.
        /// </summary>
        public Func<int?> ScoutFieldcraft;
        public Func<int> Interrogated;
        /// <summary>
        /// Returns the name of the colonist that was assigned. A non-empty result is flashed on the
        /// colonist bar.
        /// </summary>
        public Func<string> SetScoutToSelected;
        public Func<string> ClearScout;
    }

    /// <summary>
    /// The bounty board: the intel ledger, open contracts and turn-ins.
    /// </summary>
    internal static class BountyBoard
    {
        /// <summary>
        /// Canvas layer order for the board. In Godot, higher layers draw over lower ones.
        /// </summary>
        private const int LayerNum = 113;

        private static CanvasLayer _canvas;
        private static BountyBoardHost _host;

        /// <summary>
        /// Checks IsInstanceValid as well as null, because the field can still point at a node that
        /// Godot has already freed.
        /// </summary>
        internal static bool IsOpen { get { return _canvas != null && GodotObject.IsInstanceValid(_canvas); } }

        internal static void Close()
        {
            // QueueFree defers deletion to the end of the frame. The field is cleared at once, so
            // IsOpen is false straight away. Errors are swallowed so that closing never throws.
            try { if (IsOpen) _canvas.QueueFree(); } catch { }
            _canvas = null;
        }

        internal static void Open(BountyBoardHost host)
        {
            try
            {
                // Closing first makes a reopen replace the layer instead of stacking a second one.
                // The button handlers depend on this to refresh the board.
                Close();
                // Stored before the null checks, so the handlers later read whatever host was last
                // passed in.
                _host = host;
                Node root = GameUI.Instance;
                // Returning here leaves no board on screen, since Close has already run.
                if (root == null || host == null || host.Book == null) return;
                MilStyle.LoadFonts();
                BountyBook book = host.Book() ?? new BountyBook();

                _canvas = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileBountyBoard" };
                root.AddChild(_canvas);

                // The full-screen container ignores the mouse so that clicks outside the panel
                // reach the game beneath. The panel itself stops them.
                var full = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                full.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                _canvas.AddChild(full);

                var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
                MilStyle.Frame(panel);
                full.AddChild(panel);

                var col = new VBoxContainer();
                col.CustomMinimumSize = new Vector2(640, 0);
                col.AddThemeConstantOverride("separation", 8);
                panel.AddChild(col);

                // Header
                var head = new HBoxContainer();
                head.AddThemeConstantOverride("separation", 12);
                col.AddChild(head);
                var titleCol = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                titleCol.AddThemeConstantOverride("separation", 0);
                head.AddChild(titleCol);
                titleCol.AddChild(MilStyle.Caps("COMMAND  ·  INTELLIGENCE", MilStyle.Dim, 12));
                titleCol.AddChild(MilStyle.Font(new Label { Text = "Bounties" },
                    MilStyle.TextBold, 26, MilStyle.Ink));
                var close = new Button { Text = "CLOSE", FocusMode = Control.FocusModeEnum.None,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
                MilStyle.Button(close);
                close.Pressed += delegate { Close(); };
                head.AddChild(close);

                col.AddChild(MilStyle.Hairline());

                // Intel ledger
                double daily = SafeD(host.IntelPerDay);
                col.AddChild(Section("INTEL"));
                var intelRow = new HBoxContainer();
                intelRow.AddThemeConstantOverride("separation", 10);
                // Intel can rise past RevealAt up to IntelPolicy.Cap, so the bar value is clamped
                // and simply shows full. The text beside it shows the unclamped amount.
                var bar = new ProgressBar
                {
                    MinValue = 0, MaxValue = IntelPolicy.RevealAt,
                    Value = Math.Min(book.Intel, IntelPolicy.RevealAt),
                    ShowPercentage = false,
                    CustomMinimumSize = new Vector2(360, 14),
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                };
                bar.AddThemeStyleboxOverride("background", MilStyle.Flat(MilStyle.Track, MilStyle.TrackEdge, 1));
                bar.AddThemeStyleboxOverride("fill", MilStyle.Flat(MilStyle.Accent, MilStyle.Accent, 1));
                intelRow.AddChild(bar);
                intelRow.AddChild(MilStyle.MonoLabel(book.Intel.ToString("0") + " / "
                    + IntelPolicy.RevealAt.ToString("0") + "   +" + daily.ToString("0.#") + " / DAY",
                    daily > 0 ? MilStyle.Ink : MilStyle.Dim, 13));
                col.AddChild(intelRow);

                // The guard skips the estimate when intel is not growing or is already enough.
                // This also avoids dividing by zero.
                if (daily > 0 && book.Intel < IntelPolicy.RevealAt)
                {
                    // Rounded up to whole days. Example: 40 intel short at 15 per day gives 2.67,
                    // which is shown as 3.
                    double days = Math.Ceiling((IntelPolicy.RevealAt - book.Intel) / daily);
                    col.AddChild(MilStyle.MonoLabel("Next bounty in about " + days.ToString() + " day(s).",
                        MilStyle.Dim, 12));
                }

                // Sources
                bool research = SafeB(host.ResearchDone);
                col.AddChild(Source("FIELD INTELLIGENCE",
                    research ? "researched" : "not researched — the HQ and scout gather nothing yet",
                    research));
                bool hqStanding = SafeB(host.HqStanding);
                // The HQ is drawn as active only when it stands and research is done, matching the
                // research line's note that nothing is gathered without research.
                col.AddChild(Source("COMMAND HQ",
                    hqStanding ? "standing  +" + IntelPolicy.HqPerDay.ToString("0") + "/day"
                               : "none built", hqStanding && research));

                // Scout assignment
                string scoutName = host.ScoutName != null ? host.ScoutName() : null;
                // The scout line has three cases: no scout, scout without a fieldcraft value, or
                // an active scout. The rate is ScoutBase plus ScoutPerLevel times fieldcraft.
                // Example: with a base of 2, 0.5 per level and fieldcraft 6, the line shows
                // +5/day.
                int? scoutCraft = host.ScoutFieldcraft != null ? host.ScoutFieldcraft() : null;
                string line;
                if (scoutName == null) line = "no scout assigned";
                else if (scoutCraft == null) line = scoutName + " · away or down — no reports";
                else line = scoutName + " · fieldcraft " + scoutCraft.Value + "  +"
                    + (IntelPolicy.ScoutBase + IntelPolicy.ScoutPerLevel * scoutCraft.Value)
                    .ToString("0") + "/day";
                // Drawn as active only when the scout reports a fieldcraft value and research is
                // done.
                var scoutRow = Source("SCOUT", line, scoutCraft != null && research);
                var assign = new Button
                {
                    Text = scoutName == null ? "ASSIGN SELECTED" : "REPLACE WITH SELECTED",
                    FocusMode = Control.FocusModeEnum.None,
                    TooltipText = "Select a colonist on the map, then press this",
                };
                MilStyle.Button(assign);
                // The handler reads _host when pressed, not the local host, and then reopens the
                // board so the new scout shows up.
                assign.Pressed += delegate
                {
                    string who = _host != null && _host.SetScoutToSelected != null
                        ? _host.SetScoutToSelected() : null;
                    if (!string.IsNullOrEmpty(who))
                        RankAndFile.ColonistBar.Flash(who);
                    // Reopening frees the canvas that owns this button. QueueFree defers the
                    // deletion, so the handler still runs to its end.
                    Open(_host);
                };
                scoutRow.AddChild(assign);
                // CLEAR is offered only when a scout is assigned.
                if (scoutName != null)
                {
                    var recall = new Button { Text = "CLEAR", FocusMode = Control.FocusModeEnum.None };
                    MilStyle.Button(recall);
                    recall.Pressed += delegate
                    {
                        if (_host != null && _host.ClearScout != null) _host.ClearScout();
                        Open(_host);
                    };
                    scoutRow.AddChild(recall);
                }
                col.AddChild(scoutRow);

                // Interrogation
                bool chains = SafeB(host.ChainsLoaded);
                // A null Interrogated callback counts as no captives.
                int captives = host.Interrogated != null ? host.Interrogated() : 0;
                string interrogationLine;
                // Missing chains takes priority in the text. The active flag below depends only on
                // the captive count, though.
                if (!chains) interrogationLine = "needs Chains of Ashes";
                else if (captives == 0) interrogationLine = "no captive under interrogation";
                else interrogationLine = captives.ToString() + " captive(s)  +"
                    + (captives * IntelPolicy.InterrogationPerDay).ToString("0") + "/day";
                col.AddChild(Source("INTERROGATION", interrogationLine, captives > 0));

                // Open bounties
                col.AddChild(Section("OPEN BOUNTIES  ·  "
                    + book.Open.Count().ToString() + " / " + IntelPolicy.MaxOpen.ToString()));
                // Shown when there are no open bounties, in place of the list of cards.
                if (!book.Open.Any())
                    col.AddChild(MilStyle.Font(new Label
                        { Text = "None. Gather intel to put a name and a price on a raider boss." },
                        MilStyle.Text, 14, MilStyle.Dim));
                foreach (var b in book.Open)
                {
                    var card = new VBoxContainer();
                    card.AddThemeConstantOverride("separation", 0);
                    card.AddChild(MilStyle.Font(new Label { Text = b.OfficerName },
                        MilStyle.TextBold, 18, MilStyle.Accent));
                    // A null label shows as "?" and a null reveal date shows as blank.
                    card.AddChild(MilStyle.MonoLabel("RAIDER BOSS · HOLDS THE " + (b.DestLabel ?? "?").ToUpperInvariant()
                        + " · REVEALED " + (b.RevealedOn ?? "").ToUpperInvariant(), MilStyle.Dim, 12));
                    card.AddChild(MilStyle.MonoLabel("Send an expedition there. Kill or capture him: "
                        + "his kit, Captaincy XP, ally standing, a supply cache.", MilStyle.Ink, 12));
                    col.AddChild(card);
                }

                // Turned in (most recent five)
                var turned = book.Bounties.Where(x => x.Status == BountyStatus.Claimed)
                    .Reverse().Take(5).ToList();
                // The claimed list reverses the Bounties list order, which is the order bounties
                // were revealed. Claiming does not move an entry, so "recent" here means recently
                // revealed. At most five are shown.
                if (turned.Count > 0)
                {
                    col.AddChild(Section("CLAIMED"));
                    foreach (var b in turned)
                        col.AddChild(MilStyle.MonoLabel(b.OfficerName + " · the " + b.DestLabel
                            + " · credit " + b.ClaimedBy, MilStyle.Dim, 12));
                }

                RankAndFile.Log.Info("[bounty] board opened — intel " + book.Intel.ToString("0")
                    + ", " + book.Open.Count().ToString() + " open.");
            }
            catch (Exception ex)
            {
                // Only the message and the first stack-trace line are logged.
                RankAndFile.Log.Warn("[bounty] board failed: " + ex.Message + " @ "
                    + (ex.StackTrace ?? "").Split('\n')[0].Trim());
            }
        }

        /// <summary>
        /// SafeD and SafeB turn a null delegate or a thrown exception into 0 or false. That way one
        /// broken host callback does not abort the whole board.
        /// </summary>
        private static double SafeD(Func<double> f) { try { return f != null ? f() : 0; } catch { return 0; } }
        private static bool SafeB(Func<bool> f) { try { return f != null && f(); } catch { return false; } }

        /// <summary>One source line for the intel ledger.</summary>
        private static HBoxContainer Source(string name, string line, bool active)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            // Active sources use the accent and ink colours, and inactive ones are dimmed. The
            // fixed label width keeps the detail text aligned from row to row.
            var label = MilStyle.Caps(name, active ? MilStyle.Accent : MilStyle.Dim, 12);
            label.CustomMinimumSize = new Vector2(170, 0);
            row.AddChild(label);
            var detail = MilStyle.MonoLabel(line, active ? MilStyle.Ink : MilStyle.Dim, 12);
            detail.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(detail);
            return row;
        }

        /// <summary>
        /// A section title with a hairline rule under it.
        /// </summary>
        private static Control Section(string text)
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 3);
            v.AddChild(MilStyle.Caps(text, MilStyle.Accent, 13));
            v.AddChild(MilStyle.Hairline());
            return v;
        }
    }
}
