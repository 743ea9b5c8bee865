/*
 * Turns a SquadRosterData snapshot into calls on an IPanelBuilder, either stacked on one builder
 * or split across a header and three column builders. Every section method only reads the snapshot
 * and emits widgets; player choices come back as the string action ids declared below, which the
 * host passes to its action handler. Head always runs first, and the remaining sections run only
 * when the snapshot reports a squad. The header and the sections check nothing but HasSquad and
 * lean on the entry points to have rejected a null builder or snapshot.
 */
namespace RankAndFile;

// ====================================================================
// SquadRosterLayout — the Squad Roster sheet on the shared panel,
// in the Captain's Sheet's idiom.
//
// This touches nothing in the world: a FIGURE (pure data → IPanelBuilder), so
// any panel host can render it.
// ====================================================================
/// <summary>
/// Widget-ID lexicon and the figure itself.
/// </summary>
public static class SquadRosterLayout
{
    /// <summary>
    /// These ids are the contract with whatever handles panel actions, so renaming one silently
    /// detaches its button or choice from the handler.
    /// </summary>
    public const string ActionCycleStance        = "stance.cycle";
    public const string ActionCycleFormation     = "formation.cycle";
    public const string ActionToggleFormationHold = "formation.hold";
    public const string ActionCycleDoctrine      = "doctrine.cycle";
    public const string ActionReissueDoctrine    = "doctrine.reissue";
    public const string ActionCycleDrillFocus    = "drill.focus";
    public const string ActionBeginDrill         = "drill.begin";
    public const string ActionEndDrill           = "drill.end";
    public const string ActionBindHotkey         = "hotkey.bind";
    public const string ActionDisband            = "squad.disband";
    public const string ActionAppointAide        = "aide.appoint";

    /// <summary>Member pick: <c>member.select:&lt;agentId&gt;</c>.</summary>
    public const string ActionSelectPrefix = "member.select:";

    /// <summary>
    /// Single-column sheet: the sections run in a fixed order on one builder, so their widgets
    /// appear in that order.
    /// </summary>
    public static void Build(IPanelBuilder ui, SquadRosterData d)
    {
        // A null builder or snapshot draws nothing at all, not even the header.
        if (ui == null || d == null) return;
        Head(ui, d);
        // Without a squad the header carries the whole sheet.
        if (!d.HasSquad) return;
        Command(ui, d);
        Orders(ui, d);
        Doctrine(ui, d);
        Drill(ui, d);
        Members(ui, d);
        Admin(ui, d);
    }

    /// <summary>Wide sheet: header full width, body in three columns.</summary>
    public static void BuildColumns(IPanelBuilder top, IPanelBuilder left,
        IPanelBuilder middle, IPanelBuilder right, SquadRosterData d)
    {
        // If any of the four builders is null the sheet stays empty, so a host can't end up with a
        // partial layout.
        if (top == null || left == null || middle == null || right == null
            || d == null) return;
        Head(top, d);
        if (!d.HasSquad) return;
        // Split: Command and Orders on the left, Doctrine, Drill and Admin in the middle, and the
        // member list alone on the right.
        Command(left, d);     Orders(left, d);
        Doctrine(middle, d);  Drill(middle, d); Admin(middle, d);
        Members(right, d);
    }

    public static void Head(IPanelBuilder ui, SquadRosterData d)
    {
        // The reason falls back to a fixed text when the snapshot leaves it null.
        if (!d.HasSquad)
        {
            ui.Banner("Squad roster", "Squad");
            ui.Note(d.NoSquadReason ?? "No squad.");
            return;
        }
        // Title reads, for example, "Squad roster · veteran unit · Hold · Line". The third
        // argument is passed only when a control group is bound (Hotkey above 0), otherwise null.
        ui.Banner("Squad roster" + (d.IsVeteran ? " · veteran unit" : "")
                  + " · " + d.StanceName + " · " + d.Formation,
            d.SquadName, d.Hotkey > 0 ? "CG " + d.HotkeyCaption : null);
        // The three arrays line up by index: label, value and caption. The Engagements caption
        // shows progress such as "2 of N" until the squad is a veteran.
        ui.Readouts(
            new[] { "Members", "Engagements", "Readiness", "Control group" },
            new[] { d.Members.Count.ToString(), d.Battles.ToString(),
                d.AverageDiscipline.ToString("0.00"), d.HotkeyCaption },
            new[] { null,
                    d.IsVeteran ? "veteran" : d.Battles + " of " + VeterancyPolicy.BattlesToGraduate,
                    "discipline", null });
    }

    public static void Command(IPanelBuilder ui, SquadRosterData d)
    {
        ui.SubHeader("Command");
        // A leaderless squad shows a dash instead of a rank and name.
        ui.Row("Captain",
            d.Leaderless ? "— leaderless" : RankInfo.Name(d.CaptainRank) + " " + d.CaptainName);
        // Readiness is the mean discipline across the squad.
        ui.Meter("Readiness", d.AverageDiscipline, d.AverageDiscipline.ToString("0.00"));
        // The cases are checked in order: leaderless; an aide who is still a member; an aide who
        // has left; no aide but a highest-ranked other officer; nobody. Only the
        // aide-still-a-member case is marked Good, and every other case is a warning.
        ui.Note(
            d.Leaderless
                ? "No captain. The squad runs on the raw discipline floor — promote someone and set them as captain."
                : d.AideName != null && d.AideInSquad
                    ? d.AideName + " is " + d.CaptainName + "'s appointed aide. If the captain falls, "
                      + d.AideName + " takes the squad, the colony takes the news one rank easier, and any "
                      + "foreign decorations pass down at reduced grade."
                    : d.AideName != null
                        ? d.AideName + " was appointed aide but is no longer in this squad, so nobody would "
                          + "take over. Appoint someone who is in it."
                        : d.SuccessorName != null
                            ? "No aide appointed. If " + d.CaptainName + " falls, "
                              + RankInfo.Name(d.SuccessorRank) + " " + d.SuccessorName + " is the highest-ranked "
                              + "left standing — but that is an observation, not a succession. Select them and "
                              + "appoint them to make it one."
                            : "No other officer in this squad — losing the captain leaves nobody ranked in it.",
            !d.Leaderless && d.AideName != null && d.AideInSquad ? NoteKind.Good : NoteKind.Warn);
        // Appointing needs at least one member besides the captain, so a squad of one gets a
        // disabled button with a reason.
        if (!d.Leaderless)
            ui.ActionButton(ActionAppointAide, "Appoint selected member as aide",
                d.Members.Count > 1, "there is nobody in this squad but the captain");
        // A veteran gets the praise note, a squad with some battles gets a progress note, and one
        // with zero battles gets neither.
        if (d.IsVeteran)
            ui.Note("A named veteran unit. They have come through " + d.Battles
                    + " engagement(s) together, and it shows.", NoteKind.Good);
        else if (d.Battles > 0)
            ui.Note(d.Battles + " of " + VeterancyPolicy.BattlesToGraduate
                    + " engagements toward becoming a veteran unit.");
        if (d.ChainOfCommand)
            ui.Note("Chain of Command active — a dedicated Drill Master is steadying the whole colony.",
                NoteKind.Good);
    }

    public static void Orders(IPanelBuilder ui, SquadRosterData d)
    {
        ui.SubHeader("Orders");
        ui.Choice("Stance", d.StanceName, ActionCycleStance);
        // With formation holding off, the formation name gains an " (off)" suffix so the two
        // choices agree.
        ui.Choice("Formation", d.Formation + (d.FormationOff ? " (off)" : ""), ActionCycleFormation);
        ui.Choice("Hold formation", d.FormationOff ? "Off — move them by hand" : "On",
            ActionToggleFormationHold);
        ui.Note(d.StanceBlurb);
    }

    public static void Doctrine(IPanelBuilder ui, SquadRosterData d)
    {
        ui.SubHeader("Loadout doctrine");
        ui.Choice("Doctrine", d.DoctrineName, ActionCycleDoctrine);
        ui.Note(d.DoctrineBlurb);
        ui.ActionButton(ActionReissueDoctrine, "Re-issue from stockpile");
    }

    public static void Drill(IPanelBuilder ui, SquadRosterData d)
    {
        ui.SubHeader("Drill");
        // The focus can't be cycled while a drill runs, and the disabled reason tells the player
        // why.
        ui.Choice("Focus", d.DrillFocusName, ActionCycleDrillFocus,
            enabled: !d.DrillRunning, disabledReason: "a drill is running — its focus is fixed until it ends");
        // Exactly one of End drill or Drill this squad is shown, depending on whether a drill is
        // running.
        if (d.DrillRunning)
        {
            ui.Note("A drill is running.", NoteKind.Good);
            ui.ActionButton(ActionEndDrill, "End drill");
            return;
        }
        ui.ActionButton(ActionBeginDrill, "Drill this squad");
    }

    public static void Members(IPanelBuilder ui, SquadRosterData d)
    {
        ui.SubHeader("Members");
        for (int i = 0; i < d.Members.Count; i++)
        {
            SquadMemberView m = d.Members[i];
            // Each row's action id is ActionSelectPrefix plus the agent id, for example
            // "member.select:" followed by the id, so the handler can split the id back off.
            ui.Member(ActionSelectPrefix + m.AgentId, m.Tag, m.Name, m.Duties, m.Discipline,
                isCaptain: m.IsCaptain);
        }
        // The header still appears above this note when the list is empty.
        if (d.Members.Count == 0)
            ui.Note("Nobody in this squad.", NoteKind.Warn);
    }

    public static void Admin(IPanelBuilder ui, SquadRosterData d)
    {
        ui.SubHeader("Squad");
        // Binding is offered only while no control group is set (Hotkey 0); otherwise the reason
        // names the current group.
        ui.ActionButton(ActionBindHotkey, "Bind to next free control group",
            enabled: d.Hotkey == 0, disabledReason: "already bound to " + d.HotkeyCaption);
        ui.ActionButton(ActionDisband, "Disband squad");
    }
}
