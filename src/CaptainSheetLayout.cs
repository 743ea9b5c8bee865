using System;
using System.Globalization;

namespace RankAndFile
{
    /// <summary>
    /// The single source of truth for <i>what goes on the officer panel and in what order</i>. Every
    /// surface that draws the sheet reads this, so they can't fork. How a perk is drawn lives here too:
    /// a live "what does this give the squad" readout driven by the shared aura envelope.
    /// </summary>
    public static class CaptainSheetLayout
    {
        public const string PerkOpen = "perk.open:";
        public const string PerkStage = "perk.stage:";
        public const string PerkUnstage = "perk.unstage:";
        public const string PerkClose = "perk.close";
        public const string PerkAccept = "perk.accept";
        public const string PerkReset = "perk.reset";
        public const string PerkRespecAsk = "perk.respec:";
        public const string PerkRespecConfirm = "perk.respecok:";
        public const string PerkRespecCancel = "perk.respecno";
        public const string DrillMasterAssign = "role.drillmaster";
        public const string DrillMasterClear = "role.drillmaster.clear";

        /// <summary>
        /// Single-column order: header, service, tactics, perks, colony. A null builder or null
        /// data draws nothing.
        /// </summary>
        public static void Build(IPanelBuilder ui, CaptainSheetData d)
        {
            if (ui == null || d == null) return;
            Head(ui, d);
            Service(ui, d);
            Tactics(ui, d);
            Perks(ui, d);
            Colony(ui, d);
            // No footer here: taking a selection is the Accept button inside the perks panel.
        }

        /// <summary>
        /// The column layout: header across the top; service, progression and colony command down the
        /// left; the combat tactics in the middle column and the perk tree on the right. Built entirely
        /// from existing <see cref="IPanelBuilder"/> blocks. Readability rule: the perk's label
        /// names the exact trait it grants on the officer AND on the squad.
        /// </summary>
        public static void BuildColumns(IPanelBuilder top, IPanelBuilder left, IPanelBuilder middle,
            IPanelBuilder right, CaptainSheetData d)
        {
            // Any one null column aborts the whole draw, so a half-built sheet is never shown.
            if (top == null || left == null || middle == null || right == null || d == null) return;
            Head(top, d);

            Service(left, d);
            Colony(left, d);

            Tactics(middle, d);    // combat at a glance in the middle column…
            Perks(right, d);       // …perk rows on the right of it

            // No footer: taking perks is in the perk detail's own Accept button.
        }

        // ---------------- header ----------------
        public static void Head(IPanelBuilder ui, CaptainSheetData d)
        {
            if (!d.IsOfficer)
            {
                // The early return skips the status strip, because every figure in it belongs to
                // an officer only.
                ui.Banner("Captain sheet · not an officer", d.DisplayName, null, 0, Rank.None);
                ui.Note("Not an officer yet — promote to give command.", NoteKind.Info);
                return;
            }

            string sub = "Captain sheet · " + RankName(d.Rank) + (d.IsDrillMaster ? " · Drill Master" : "");
            ui.Banner(sub, d.DisplayName, RankInfo.Tag(d.Rank), RankInfo.BarPips(d.Rank), d.Rank);

            // Full-width status strip: the read-out the player wants at a glance.
            ui.Readouts(new[] { "Level", "Perk points", "Command", "Aura" },
                new[]
                {
                    d.Level.ToString(CultureInfo.InvariantCulture),
                    d.PerkPointsLeft.ToString(CultureInfo.InvariantCulture),
                    d.CommandMax > 0 ? d.CommandCaption : "—",
                    d.AuraRadius > 0 ? d.AuraRadius.ToString("0.#", CultureInfo.InvariantCulture) + " m" : "—",
                },
                new[] { PctToNext(d.XpFraction),
                        d.StagedCount > 0 ? d.StagedCount + " selected"
                            : d.PerkPointsLeft > 0 ? "to spend" : null,
                        d.CommandMax > 0 ? "pool" : null,
                        d.AuraRadius > 0 ? "radius" : null });
        }

        static string PctToNext(double f) =>
            (int)Math.Round((1.0 - Math.Max(0, Math.Min(1, f))) * 100.0) + "% to next";

        // ---------------- service (rank + role, XP / command) ----------------
        public static void Service(IPanelBuilder ui, CaptainSheetData d)
        {
            if (!d.IsOfficer) return;
            ui.SubHeader("Service");
            ui.Row("Role", d.Role == Role.DrillMaster ? "Drill Master" : "—");
            // The assign button stays visible but greyed when the rank can't hold the role, and
            // shows the reason.
            if (d.IsDrillMaster) ui.ActionButton(DrillMasterClear, "Stand down as Drill Master", true, null);
            else ui.ActionButton(DrillMasterAssign, "Make Drill Master",
                RankInfo.CanHoldDrillMaster(d.Rank), "Drill Master must be a Sergeant or above");

            ui.Meter("Captaincy", d.XpFraction, d.XpCaption);
            if (d.CommandMax > 0) ui.Meter("Command", d.CommandFraction, d.CommandCaption);
            if (d.RetrainingFor != null)
                ui.Note("Retraining after a respec — no aura for " + d.RetrainingFor + ".", NoteKind.Warn);
            if (d.RespecDebt > 0)
                ui.Note("Owes " + Math.Ceiling(d.RespecDebt).ToString("0",
                    System.Globalization.CultureInfo.InvariantCulture)
                    + " Captaincy XP for a respec — earned XP pays it before any levelling.", NoteKind.Warn);
            if (d.IsDrillMaster)
            {
                bool lower = RankInfo.IsLowerTier(d.Rank);
                ui.Note(lower ? "Dedicated Drill Master — Chain of Command bonus active."
                              : "Also a commissioned officer — split-roles redundancy bonus forfeit (§3.8).",
                    lower ? NoteKind.Good : NoteKind.Warn);
            }
        }

        // ---------------- tactics ----------------
        // Display-only now — the deck lives with the keys, not alongside the officer sheet.
        public static void Tactics(IPanelBuilder ui, CaptainSheetData d)
        {
            // Officers with no command pool get no tactics block at all, not even a greyed one.
            if (!d.IsOfficer || d.CommandMax <= 0) return;
            ui.SubHeader("Tactics · deck keys");
            ui.Note("Pick a key to put a tactic on the Command Deck there.", NoteKind.Info);
            foreach (TacticView t in d.Tactics)
                ui.TacticButton(t.Id, t.Name, t.Enabled, t.Reason, t.Slot, t.CommandCost);
        }

        // ---------------- perks ----------------
        /// <summary>Each perk is a <i>selected</i> panel (not a locked flag): sticky, Take-gated, with an
        /// in-panel why-not when it can't be taken yet.</summary>
        public static void Perks(IPanelBuilder ui, CaptainSheetData d)
        {
            if (!d.IsOfficer) return;

            // The tree, stacked: a heading per tree, its perks in catalogue order underneath.
            string lastTree = null;
            foreach (PerkView p in d.Perks)
            {
                // A heading is emitted each time TreeName changes, so this relies on Perks being
                // grouped by tree. An interleaved list would repeat headings.
                if (p.TreeName != lastTree)
                {
                    lastTree = p.TreeName;
                    ui.SubHeader(lastTree);
                }
                ui.Perk(p.Id, p.Name, p.Taken, p.Staged, p.Takeable, p.Reason);
            }
        }

        /// <summary>
        /// Both buttons are enabled only while something is staged; the final argument is passed as
        /// 1 in the same slot where the other ActionBar calls use 0 or 1.
        /// </summary>
        public static void PerkFooter(IPanelBuilder ui, CaptainSheetData d)
        {
            if (!d.IsOfficer) return;
            string status = d.StagedCount > 0
                ? d.StagedCount + " perk" + (d.StagedCount == 1 ? "" : "s") + " selected · "
                  + d.PerkPointsLeft + " point" + (d.PerkPointsLeft == 1 ? "" : "s")
                  + " left — accept to take them (a respec later costs heavily)"
                : d.PerkPointsLeft > 0
                    ? d.PerkPointsLeft + " perk point" + (d.PerkPointsLeft == 1 ? "" : "s")
                      + " to spend — click a perk to read it and select it"
                    : "Click a perk to read what it does";
            // "Reset" drops the selection; "Accept" stops being a preview.
            ui.ActionBar(status,
                new[] { PerkReset, PerkAccept },
                new[] { "Reset", "Accept" },
                new[] { d.StagedCount > 0, d.StagedCount > 0 }, 1);
        }

        /// <summary>
        /// One perk, open: what it does to the <i>officer</i> and what it gives the <i>squad</i>.
        /// The readability rule gives each row exactly two lines, so the requirements and the tree fact never become a
        /// sentence the player has to read to find out what the perk <i>is</i>.
        /// </summary>
        public static void PerkDetail(IPanelBuilder ui, PerkDetailView v)
        {
            if (v == null) return;
            ui.Banner(v.TreeName + " · " + v.TierLabel, v.Name, null, 0, Rank.None);
            ui.Note(v.Summary, NoteKind.Info);

            ui.SubHeader("On the officer");
            // A null Effects array is treated as empty, not as an error.
            foreach (var e in v.Effects ?? new (string, string)[0])
                ui.Row(e.Label, e.Value);

            // What it gives the squad — the cross-tree payoff. Empty for a perk that's about the officer
            // alone.
            if (v.AuraEffects != null && v.AuraEffects.Length > 0)
            {
                ui.SubHeader("Squad in the aura · " + v.AuraRank + " " + v.AuraSharePct + "%");
                foreach (var e in v.AuraEffects)
                    ui.Row(e.Label, e.Value);
            }
            else ui.Row("Squad in the aura", "None — officer only");

            ui.SubHeader("Needs");
            ui.Row("Requires", v.Requires);
            ui.Note(v.TreeName + ": " + v.TreeBlurb, NoteKind.Info);

            // ---- click to open → Respec… asks → the price comes off verbatim → Respec / Keep it.
            if (v.Taken)
            {
                if (v.RespecAsking)
                {
                    ui.SubHeader("Respec — the price");
                    // The list can include dependents' names, not just this perk.
                    ui.Row("Comes off", string.Join(", ", v.RespecRemoves));   // includes a dependent's
                    // One point per removed perk, so a removal that takes a dependent with it
                    // refunds two.
                    ui.Row("Points back", v.RespecRemoves.Length + " — to spend now");
                    ui.Row("XP debt", Math.Ceiling(v.RespecDebt).ToString("0", CultureInfo.InvariantCulture)
                                      + " Captaincy XP");
                    ui.Row("Retraining", PerkRespec.RetrainingDays.ToString("0", CultureInfo.InvariantCulture)
                                         + " days with no aura");
                    ui.Row("Next respec", "in "
                        + PerkRespec.CooldownDays.ToString("0", CultureInfo.InvariantCulture) + " days");
                    ui.Note("Every Captaincy XP this officer earns pays the debt first: no levelling until "
                            + "it is paid. For the retraining days they command nobody — no Under Command, "
                            + "no perk shares.", NoteKind.Warn);
                    // The confirm action carries the perk id; Cancel carries none. Both stay
                    // enabled because CanRespec was already required to reach asking mode.
                    ui.ActionBar("", new[] { PerkRespecCancel, PerkRespecConfirm + v.Id },
                        new[] { "Keep it", "Respec" }, new[] { true, true }, 0);
                }
                else
                {
                    ui.Note("Taken.", NoteKind.Good);
                    if (!v.CanRespec && !string.IsNullOrEmpty(v.RespecReason))
                        ui.Note("Respec: " + v.RespecReason + ".", NoteKind.Info);
                    // Respec asks; it never does it in one click — Close is the safe button.
                    ui.ActionBar("", new[] { PerkRespecAsk + v.Id, PerkClose },
                        new[] { "Respec…", "Close" }, new[] { v.CanRespec, true }, 1);
                }
            }
            else if (v.Staged)
            {
                ui.Note("Selected — press Accept on the sheet to take it, or unselect it here.",
                    NoteKind.Good);
                ui.ActionBar("", new[] { PerkUnstage + v.Id, PerkClose },
                    new[] { "Unselect", "Close" }, new[] { true, true }, 1);
            }
            else
            {
                if (!v.Selectable)
                    ui.Note("Can't select yet: " + v.Reason + ".", NoteKind.Warn);
                // Select is greyed with the reason noted above it, while Cancel stays enabled.
                ui.ActionBar("", new[] { PerkStage + v.Id, PerkClose },
                    new[] { "Select", "Cancel" }, new[] { v.Selectable, true }, 0);
            }
        }

        // ---------------- colony command ----------------
        public static void Colony(IPanelBuilder ui, CaptainSheetData d)
        {
            ui.SubHeader("Colony command");
            ui.Row("Captains", d.CaptainsUsed + " / " + d.CaptainsMax + (d.ResearchDone ? "" : "   (research locked)"));
            ui.Row("Lieutenants", d.LieutenantsUsed + " / " + d.LieutenantsMax + (d.ResearchDone ? "" : "   (research locked)"));
            // A max of int.MaxValue means no cap and is shown as ∞.
            ui.Row("NCOs", d.NcoUsed + " / " + (d.NcoMax == int.MaxValue ? "∞" : d.NcoMax.ToString(CultureInfo.InvariantCulture)));
            ui.SubHeader(d.IsOfficer ? "Change rank" : "Promote");
            foreach (PromoteOption po in d.Promotions) ui.PromoteButton(po.Rank, po.Enabled, po.Reason);
        }

        public static string RankName(Rank r)
        {
            if (r == Rank.None) return "—";
            return RankInfo.Name(r);
        }
    }
}
