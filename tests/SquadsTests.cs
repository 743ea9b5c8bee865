/*
 * Drives the running game through text commands passed to Game.Run, whose returned text holds the
 * log lines or the ui listing, and checks squads from end to end: dev commands, the squad panel,
 * the roster panel, keyboard and mouse control, formation pacing, and the pure squad rules. Most
 * tests wrap their body in try/finally, so CleanUp always runs, even after a failed assert.
 * CleanUp closes windows, disbands squads, undrafts and demotes Cora and Dov, and strips the pace
 * trait from them. Sq pulls a new squad's name out of the creation line. Nth turns a button that
 * appears many times into its '#n' index. Unwelcome runs before any click that must land on the
 * map or the colonist bar.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Example;
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// Squads, the squad panel, the squad roster panel, squad control input and formation keeping,
/// driven through the example's lines on Cora and Dov (this area's colonists); each test
/// disbands, demotes and undrafts what it set up.
public class SquadsTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Game.Fresh runs before each one; some tests
    /// still call ClearMap and CleanUp first rather than count on a bare map.
    /// </summary>
    public SquadsTests() => Game.Fresh();

    /// <summary>
    /// First throws when no colonist has that name, so a missing colonist fails the test at once.
    /// </summary>
    static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);

    /// <summary>
    /// Takes the first 'created Squad N' in the text; for example, 'created Squad 3 with 2
    /// member(s)' gives 'Squad 3', the name later commands and asserts use.
    /// </summary>
    static string Sq(string log) => Regex.Match(log, @"created (Squad \d+)").Groups[1].Value;

    // The Nth (1-based) occurrence of a button in the ui listing that falls in or before the
    // column starting with the line `column`, counting `perColumn` per column.
    static int Nth(string ui, string button, string marker)
    {
        // Ordinal search matches the marker character for character; a missing marker fails the
        // test with its name instead of counting over the whole listing.
        int at = ui.IndexOf(marker, StringComparison.Ordinal);
        Assert.True(at >= 0, "not on screen: " + marker);
        // Regex.Escape makes buttons such as [···] or [>] match literally; every match above the
        // marker is an earlier button of the same kind, so the count plus one is the index of the
        // first one at the marker, e.g. two [RENAME] above '[Lancers]' gives 3.
        return Regex.Matches(ui[..at], Regex.Escape(button)).Count + 1;
    }

    // The field manual's welcome page opens once a session, over the middle of the map; the
    // player closes it before pointing at the ground.
    static void Unwelcome()
    {
        // It comes on the tutorial's second beat (120 ticks each) and leaves a mark when seen.
        if (!System.IO.File.Exists(System.IO.Path.Combine(Godot.OS.GetUserDataDir(), "RankAndFile", "manual.state"))) Game.Run("tick 250");
        // JUMP IN is clicked only when it is listed, so calling this again does nothing.
        if (Game.Run("ui").Contains("[JUMP IN]")) Game.Run("click JUMP IN");
    }

    // Whatever other tests left on the map that is not the colony's goes, so no fight is on.
    static void ClearMap()
    {
        // ToList copies the list before anything is destroyed, so destroying does not alter the
        // sequence being looped over; the single tick then runs the game on with the map cleared.
        foreach (var a in Colony.Agents().Where(a => a.Faction != FactionDecOf.Player).ToList()) a.Destroy();
        Game.Run("tick 1");
    }

    static void CleanUp()
    {
        // Windows left open are closed; squads left empty are disbanded.
        for (int i = 0; i < 6 && Regex.IsMatch(Game.Run("ui"), @"\[(CLOSE|X)\]"); i++) Game.Run(Game.Run("ui").Contains("[CLOSE]") ? "click CLOSE" : "click X");
        // SquadControl's Roster is a non-public static property, read by reflection; the
        // null-forgiving operators make a missing type or property throw here instead of being
        // skipped.
        var roster = (SquadRoster)typeof(SquadRoster).Assembly.GetType("RankAndFile.SquadControl")!
            .GetProperty("Roster", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        // Empty squads can't be reached through a selected member, so they are disbanded straight
        // on the roster; squads with members go through the per-colonist commands below.
        foreach (var empty in roster.All.Where(q => q.MemberIds.Count == 0).ToList()) roster.Disband(empty.Id);
        foreach (var n in new[] { "Cora", "Dov" })
        {
            var h = Pawn(n);
            if (h.Combat.IsDrafted) h.Combat.IsDrafted = false;
            // The dev commands act on the selection, so each colonist is selected before the squad
            // is disbanded and the rank taken away.
            Game.Run("select " + n, "dev Disband selected's squad", "dev Demote / retire selected");
        }
        // The formation beat forgets a disbanded squad's pace; the pace trait comes off by hand.
        Game.Run("select", "tick 120");
        var pace = Dec.Database<TraitDec>.Get("RankAndFile_FormationPace");
        foreach (var n in new[] { "Cora", "Dov" }) Pawn(n).Traits.RemoveTrait(pace);
    }

    [Fact]
    public void DevCommandsFormCycleBindAndDisbandWithTheCapByCaptainRank()
    {
        try
        {
            // With nothing selected the command is refused, and this is checked before any squad
            // exists.
            Assert.Contains("select the colonists for the squad first", Game.Run("select", "dev New squad from selection"));
            // Five colonists are selected under a Corporal captain whose cap is 4, so one stays
            // out; the '4/4', 'Formed — 4' and '4 member(s)' lines all follow from that cap.
            var r = Game.Run("select Cora", "dev Promote selected: Corporal", "select Cora Dov Ada Bram Esme", "dev New squad from selection");
            string sq = Sq(r);
            Assert.Contains(sq + " is full (4/4 — Corporal): 1 selected colonist stays out.", r);
            Assert.Contains("[history] " + sq + ": Formed — 4 colonists", r);
            Assert.Contains("created " + sq + " with 4 member(s), captain Cora.", r);
            // These commands act on the selected colonist's squad, so Cora is selected first;
            // their replies come back in one text and are checked in turn below.
            r = Game.Run("select Cora", "dev Cycle stance", "dev Cycle formation", "dev Cycle doctrine", "dev Re-issue doctrine", "dev Bind selected", "dev List squads");
            Assert.Contains(sq + " stance → Advance (", r);
            Assert.Contains(sq + " formation → Column.", r);
            Assert.Contains(sq + " doctrine → Marksman", r);
            // The group number is not fixed, so any digits are accepted.
            Assert.Matches(sq + @" bound to control group (\d+) \(Ctrl\+\d selects it\)\.", r);
            Assert.Matches(sq + @" \[Advance/Column/Marksman\] \(#\d+\) — 4 member\(s\)", r);
            // The squad is already 4/4, so adding a fifth colonist is refused by the same cap.
            r = Game.Run("select Finn", "dev Add selected to nearest squad");
            Assert.Contains(sq + " is full (4/4 — Corporal): 1 not added.", r);
            // Disbanding through the captain stands all 4 members down; afterwards the same dev
            // commands find no squad.
            r = Game.Run("select Cora", "dev Disband selected's squad");
            Assert.Contains("[history] " + sq + ": Disbanded — 4 members stood down", r);
            Assert.Contains("selected pawn isn't in a squad.", Game.Run("dev Cycle stance"));
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void SquadPanelOpensFromTheBarAndItsControlsAct()
    {
        try
        {
            string a = Sq(Game.Run("select Cora", "dev Promote selected: Corporal", "select Cora Dov", "dev New squad from selection"));
            // Dov becomes a Corporal before he is made leader of a later on, and a standard is
            // planted where Cora stands so CLAIM NEAREST has something to claim.
            Game.Run("select Dov", "dev Promote selected: Corporal", "select Cora", "dev Plant a squad standard here", "select", "tick 1");
            Unwelcome();
            // The welcome page is cleared first so the colonist bar's options take the click.
            Assert.Contains("[squads] panel opened", Game.Run("mouse left Colonist bar options", "click Squad panel"));
            var r = Game.Run("click NEW SQUAD");
            // NEW SQUAD in the panel makes an empty squad, and its log line differs from the dev
            // command's, so its name is matched here instead of through Sq.
            string b = Regex.Match(r, @"created (Squad \d+) \(empty — drag colonists into it\)").Groups[1].Value;
            var ui = Game.Run("ui");
            Assert.Contains("ORDER OF BATTLE", ui);
            Assert.Contains("[" + a + "]", ui);
            Assert.Contains("[" + b + "]", ui);
            Assert.Contains("[UNASSIGNED]", ui);

            Assert.Contains("[squads] dragged", Game.Run("drag Dov to " + b));
            // A squad's detail, opened by its name, acts on that squad whoever is selected.
            Assert.Contains(b + " stance → Advance.", Game.Run("select Cora", "click " + b, "click NEXT #1", "click X", "select"));
            ui = Game.Run("ui");
            // '1/4' under b's header shows Dov as its only member against a cap of 4.
            Assert.Contains("[" + b + "]\n  1/4", ui);
            // Dov's row is the first in b's column: its menu moves him back, makes him lead, selects him.
            Game.Run("click ··· #" + Nth(ui, "[···]", "[" + b + "]"));
            Assert.Contains("[" + a + "]", Game.Run("ui"));
            Game.Run("click " + a);
            ui = Game.Run("ui");
            // Dov's row is found by his name on its own indented line; the index is counted again
            // before each click, since moving and promoting him reorders the listing.
            int dov = Nth(ui, "[···]", "\n  Dov\n");
            Assert.Contains("Dov now leads the squad.", Game.Run("click ··· #" + dov, "click Make leader"));
            Game.Run("click ··· #" + Nth(Game.Run("ui"), "[···]", "\n  Dov\n"), "click Select");
            // Select replaces the selection, leaving Dov alone.
            Assert.Equal(new[] { "Dov" }, Selection.Entities.OfType<Human>().Select(Colony.NameOf));

            ui = Game.Run("ui");
            int col = Nth(ui, "[RENAME]", "[" + a + "]");
            // The RENAME at a's header is clicked and the typed name replaces a, so from here the
            // column is found by '[Lancers]'.
            Assert.Contains("[history] Lancers: Renamed — was " + a, Game.Run("click RENAME #" + col, "type Lancers"));
            ui = Game.Run("ui");
            col = Nth(ui, "[SELECT]", "[Lancers]");
            Game.Run("click SELECT #" + col);
            // The selection order isn't fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "Cora", "Dov" }, Selection.Entities.OfType<Human>().Select(Colony.NameOf).OrderBy(n => n));

            // The index is counted on the listing read before SELECT, so the column layout is
            // taken as unchanged by selecting.
            Assert.Contains("claims the standard", Game.Run("click CLAIM NEAREST #" + Nth(ui, "[CLAIM NEAREST]", "[Lancers]")));
            Assert.Contains("released the standard", Game.Run("click RELEASE"));

            // Lancers' [>] buttons come in pairs and the first steps doctrine, the second drill
            // focus: with no [>] above the header, Nth is 1 and the buttons are #1 and #2; with
            // one above, #3 and #4.
            int step = 2 * Nth(ui, "[>]", "[Lancers]") - 1;
            Game.Run("click > #" + step);
            Assert.Contains("MARKSMAN", Game.Run("ui"));
            Game.Run("click < #" + step);
            ui = Game.Run("ui");
            // The word after DRILL's [<] is read from Lancers' header on, then compared after one
            // step to show that the focus changed; each step is undone with [<].
            string focus = Regex.Match(ui[ui.IndexOf("[Lancers]", StringComparison.Ordinal)..], @"DRILL\s+\S.*\s+\[<\]\s+(\S+)").Groups[1].Value;
            Game.Run("click > #" + (step + 1));
            Assert.DoesNotContain(focus, Regex.Match(Game.Run("ui"), @"DRILL\s+\S.*\s+\[<\]\s+(\S+)").Groups[1].Value);
            Game.Run("click < #" + (step + 1));
            var kit = Game.Run("click + #1");
            // The kit's + is disabled until the research is done, so then only the lock notice is
            // checked; otherwise - undoes the added kit.
            if (kit.Contains("is disabled")) Assert.Contains("LOCKED — RESEARCH SUPPORT WEAPONS FIRST", ui);
            else Assert.Contains("clicked [-]", Game.Run("click - #1"));
            var auto = Game.Run("click AUTO");
            Assert.True(auto.Contains("auto-maintain ON") || auto.Contains("is disabled"), auto);
            // AUTO is clicked again if it came on, so no squad setting outlives the test.
            if (auto.Contains("auto-maintain ON")) Game.Run("click AUTO");

            Assert.Contains("[history] window opened", Game.Run("click HISTORY"));
            Assert.Contains("board opened", Game.Run("click INTEL"));
            Game.Run("click FIELD MANUAL");
            Assert.Contains("YOUR FIRST SQUAD", Game.Run("ui"));
            // Up to four CLOSE clicks shut the manual and the windows opened above, after which
            // the panel's title must be gone.
            for (int i = 0; i < 4 && Game.Run("ui").Contains("[CLOSE]"); i++) Game.Run("click CLOSE");
            Assert.DoesNotContain("ORDER OF BATTLE", Game.Run("ui"));
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void RosterPanelActions()
    {
        try
        {
            string sq = Sq(Game.Run("select Cora", "dev Promote selected: Corporal", "select Cora Dov", "dev New squad from selection"));
            // The roster opens on Dov's squad; its NEXT buttons in order step stance, formation,
            // formation keeping, doctrine and drill.
            Game.Run("select Dov", "dev Open squad roster");
            Assert.Contains(sq, Game.Run("ui"));
            Assert.Contains(sq + " stance → Advance.", Game.Run("click NEXT #1"));
            Assert.Contains(sq + " formation → Column.", Game.Run("click NEXT #2"));
            Assert.Contains(sq + " breaks formation — move them by hand.", Game.Run("click NEXT #3"));
            // NEXT #3 toggles: the first click breaks formation, the second forms up again on the
            // Column chosen before.
            Assert.Contains(sq + " forms up on Column.", Game.Run("click NEXT #3"));
            Assert.Contains(sq + " doctrine → Marksman.", Game.Run("click NEXT #4"));
            Assert.Contains("[doctrine] " + sq + " — Marksman", Game.Run("click RE-ISSUE"));
            var r = Game.Run("click NEXT #5");
            Assert.Contains("next drill: ", r);
            // One drill step was taken above, so Count minus one more clicks step through every
            // drill in the catalog once.
            for (int i = 1; i < DrillCatalog.All.Count(); i++) Game.Run("click NEXT #5");
            Assert.Matches(sq + @" bound to control group \d+", Game.Run("click BIND TO NEXT"));
            // APPOINT makes the selected Dov aide to the captain Cora.
            Assert.Contains("Dov is now aide to Cora", Game.Run("click APPOINT"));
            // Without a drill master the drill is refused; with one it runs until END DRILL.
            r = Game.Run("click DRILL THIS SQUAD");
            // Whether a drill master is present is not fixed here, so only an accepted drill is
            // ended.
            if (!r.Contains("drill refused")) Assert.Contains("called off", Game.Run("click END DRILL"));
            // Clicking a member's name selects that colonist alone.
            Game.Run("click Cora");
            Assert.Equal(new[] { "Cora" }, Selection.Entities.OfType<Human>().Select(Colony.NameOf));
            Assert.Contains(sq + " disbanded.", Game.Run("click DISBAND SQUAD"));
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void ControlInputSelectsBindsDraftsAndOrders()
    {
        try
        {
            ClearMap();
            // Hostiles and leftovers are cleared first, since this test moves colonists across the
            // map and a fight would change their tasks.
            CleanUp();
            string sq = Sq(Game.Run("select Cora", "dev Promote selected: Corporal", "select Cora Dov", "dev New squad from selection"));
            // Alt+7 binds the selected colonist's squad to group 7; Ctrl+7 then replaces Ada with
            // its two members, and Ctrl+Shift+7 adds them to Ada, giving 3.
            Assert.Contains(sq + " is now Ctrl+7", Game.Run("key 7 alt"));
            Game.Run("select Ada", "key 7 ctrl");
            Assert.Equal(new[] { "Cora", "Dov" }, Selection.Entities.OfType<Human>().Select(Colony.NameOf).OrderBy(n => n));
            Game.Run("select Ada", "key 7 ctrl shift");
            Assert.Equal(3, Selection.Entities.Count());
            var focus = CameraManager.Focus;
            Game.Run("key A ctrl");
            Assert.Equal(Colony.Humans().Count(h => h.Faction == FactionDecOf.Player), Selection.Entities.Count());
            // Ctrl+A selects every player colonist without moving the camera, so the focus must be
            // unchanged.
            Assert.Equal(focus, CameraManager.Focus);
            // The mod's select_all setting turns Ctrl+A off.
            var selectAll = Game.Session.Mod.Toggles.Single(t => t.Key == "select_all");
            selectAll.Bool = false;
            Game.Run("select Ada", "key A ctrl");
            // The toggle is set back before the assert, so a failure cannot leave Ctrl+A off for
            // later tests; while it was off, Ada stayed the only selection.
            selectAll.Bool = true;
            Assert.Single(Selection.Entities);

            // Drafting the first selected colonist drafts the rest; a right-click on ground marches them.
            Game.Run("select Cora Dov", "key T");
            // Pressing T with both selected drafts both; when it fails, the message carries Dov's
            // description.
            Assert.True(Pawn("Cora").Combat.IsDrafted && Pawn("Dov").Combat.IsDrafted, Colony.Describe(Pawn("Dov")));
            Unwelcome();
            Game.Run("mouse right 44 44");
            // However far away they stood, they get there.
            for (int i = 0; i < 10 && (Pawn("Cora").ActiveTask is Ascent.AI.TaskMove || Pawn("Dov").ActiveTask is Ascent.AI.TaskMove || i == 0); i++) Game.Run("tick 300");
            var cora = Pawn("Cora").PositionWorld;
            // Cora, the first selected, ends within 0.3 of the tile centre 44.5, 44.5; Dov stands
            // between 1 and 5 units from her on the ground plane.
            Assert.True(Math.Abs(cora.X - 44.5f) < 0.3f && Math.Abs(cora.Z - 44.5f) < 0.3f, cora.ToString());
            Assert.InRange(Math.Sqrt(Math.Pow(Pawn("Dov").PositionWorld.X - cora.X, 2) + Math.Pow(Pawn("Dov").PositionWorld.Z - cora.Z, 2)), 1.0, 5.0);

            // A box over the two selects them; Shift adds.
            Unwelcome();
            var dov = Pawn("Dov").PositionWorld;
            // The box is the two positions' bounding rectangle grown by 1 on each side; Invariant
            // formatting writes decimal points whatever the culture.
            Game.Run("select Ada", FormattableString.Invariant($"drag {Math.Min(cora.X, dov.X) - 1} {Math.Min(cora.Z, dov.Z) - 1} {Math.Max(cora.X, dov.X) + 1} {Math.Max(cora.Z, dov.Z) + 1}"));
            Assert.Contains(Pawn("Cora"), Selection.Entities);
            Assert.Contains(Pawn("Dov"), Selection.Entities);
            Assert.DoesNotContain(Pawn("Ada"), Selection.Entities);
            var ada = Pawn("Ada").PositionWorld;
            // A 1 by 1 box around Ada with shift adds her to the selection.
            Game.Run(FormattableString.Invariant($"drag {ada.X - 0.5f} {ada.Z - 0.5f} {ada.X + 0.5f} {ada.Z + 0.5f} shift"));
            Assert.Contains(Pawn("Ada"), Selection.Entities);

            // A right-click on a hostile gives attack tasks; keys are ignored while typing.
            Game.Run("select Cora Dov", "dev Spawn a raid");
            var raider = Colony.Humans().First(h => h.Faction != FactionDecOf.Player);
            Game.Run(FormattableString.Invariant($"mouse right {raider.PositionWorld.X} {raider.PositionWorld.Z}"));
            // Right-clicking on the hostile's position, with Cora and Dov selected, leaves Cora
            // fighting.
            Assert.IsType<Ascent.AI.TaskFight>(Pawn("Cora").ActiveTask);
            ClearMap();
            Game.Run("select", "tick 1", "mouse left Colonist bar options", "click Squad panel");
            // RENAME opens a text field; while it is open, Ctrl+A and Ctrl+7 are ignored, so Ada
            // stays alone, and the squad's own name is typed back before closing.
            Game.Run("click RENAME #" + Nth(Game.Run("ui"), "[RENAME]", "[" + sq + "]"));
            Game.Run("select Ada", "key A ctrl", "key 7 ctrl");
            Assert.Contains(Pawn("Ada"), Selection.Entities);
            Assert.Single(Selection.Entities);
            Game.Run("type " + sq, "click CLOSE");
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void FormationKeepingPacesTheCaptainAndTheMenFaceHisWay()
    {
        try
        {
            ClearMap();
            CleanUp();
            // Cora captains Dov, and T drafts both.
            Game.Run("select Cora", "dev Promote selected: Corporal", "select Cora Dov", "dev New squad from selection", "key T");
            // The captain walks off alone; the formation tick paces him and Dov follows to his slot.
            Unwelcome();
            // Only Cora is ordered away; within 900 ticks the log must show the pacing start and
            // end.
            var r = Game.Run("select Cora", "mouse right 24 44", "tick 900");
            Assert.Contains("[form] Cora sets the pace", r);
            Assert.Contains("[form] Cora back to full pace", r);
            Human cora = Pawn("Cora"), dov = Pawn("Dov");
            Assert.InRange(Math.Sqrt(Math.Pow(dov.PositionWorld.X - cora.PositionWorld.X, 2) + Math.Pow(dov.PositionWorld.Z - cora.PositionWorld.Z, 2)), 1.0, 5.0);
            cora.Rotation = new Godot.Vector3(0, 1.0f, 0);
            Game.Run("tick 180");
            // Cora's yaw is set to 1 radian and Dov gets 180 ticks to turn; IEEERemainder wraps
            // the difference into ±π, so 1 plus a full turn also passes within 0.05.
            Assert.InRange(Math.IEEERemainder(dov.Rotation.Y - 1.0, 2 * Math.PI), -0.05, 0.05);
            // His squad disbanded while he sets the pace, he gets his full pace back.
            string again = Game.Run("select Cora", "mouse right 44 24");
            // The log is polled in 10-tick steps, up to 600 ticks, until pacing starts, so the
            // disband below lands while Cora is being paced.
            for (int i = 0; i < 60 && !again.Contains("[form] Cora sets the pace"); i++) again += Game.Run("tick 10");
            Assert.Contains("[form] Cora sets the pace", again);
            Assert.Contains("[form] Cora back to full pace", Game.Run("dev Disband selected's squad", "tick 120"));
            // The trait must be gone once the full pace is back.
            Assert.DoesNotContain(cora.Traits.GetAllTraits(), t => t.DecName == "RankAndFile_FormationPace");
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void PaceTraitSlowsThroughTheCarriedMassStat()
    {
        var h = Pawn("Dov");
        var pace = Dec.Database<TraitDec>.Get("RankAndFile_FormationPace");
        float full = StatDecOf.MoveSpeed.CalculateValueFor(h);
        h.Traits.AddTrait(pace);
        // The trait takes move speed to 0.85 of full, e.g. 4 becomes 3.4, compared to three
        // decimal places; finally removes it even when the assert fails.
        try { Assert.Equal(full * 0.85f, StatDecOf.MoveSpeed.CalculateValueFor(h), 3); }
        finally { h.Traits.RemoveTrait(pace); }
    }

    [Fact]
    public void CapsCyclesSlotsAndControlGroups()
    {
        // The squad cap rises with captain rank: 4 with no rank or at Corporal, 8 at
        // StaffSergeant, 16 at Commander.
        Assert.Equal(4, SquadLimits.MaxFor(Rank.None));
        Assert.Equal(4, SquadLimits.MaxFor(Rank.Corporal));
        Assert.Equal(8, SquadLimits.MaxFor(Rank.StaffSergeant));
        Assert.Equal(16, SquadLimits.MaxFor(Rank.Commander));

        Assert.Equal(Stance.Advance, StanceCatalog.Next(Stance.Hold));
        // Stance cycling wraps from Ambush back to Hold.
        Assert.Equal(Stance.Hold, StanceCatalog.Next(Stance.Ambush));
        Assert.Equal("Bounding Overwatch", StanceCatalog.Get(Stance.Bounding).Name);

        Assert.Empty(FormationLayout.Offsets(FormationShape.Line, 0));
        var line = FormationLayout.Offsets(FormationShape.Line, 7);
        // The first two line slots mirror each other across the centre at x -3 and +3.
        Assert.Equal(new Pos(-3, 0, 0), line[0]);
        Assert.Equal(new Pos(3, 0, 0), line[1]);
        Assert.Equal(3, line[6].Z);
        Assert.Equal(new Pos(0, 0, 6), FormationLayout.Offsets(FormationShape.Column, 2)[1]);
        Assert.Equal(new Pos(6, 0, 6), FormationLayout.Offsets(FormationShape.Wedge, 4)[3]);
        // The Column's single slot, turned a quarter turn about (10, 0, 10), lands at x 7 and z
        // 10, three units along x from the anchor.
        var turned = FormationField.WorldSlots(new Pos(10, 0, 10), Math.PI / 2, FormationShape.Column, 1)[0];
        Assert.Equal(7, turned.X, 6);
        Assert.Equal(10, turned.Z, 6);
        // Facing from the origin toward +x gives a yaw of π/2.
        Assert.Equal(Math.PI / 2, FormationField.FacingYaw(new Pos(0, 0, 0), new Pos(5, 0, 0)), 6);

        // A separate SquadRoster, apart from the game's, checks the rules alone: with a cap of 1 a
        // second member is refused.
        var roster = new SquadRoster();
        var s1 = roster.Create("A");
        var s2 = roster.Create("B");
        Assert.True(roster.AddMember(s1.Id, "p1", 1));
        Assert.False(roster.AddMember(s1.Id, "p2", 1));
        // Making p1 captain of B moves p1 out of A, and A is left with no captain.
        roster.SetCaptain(s2.Id, "p1");
        Assert.Null(s1.CaptainId);
        Assert.Same(s2, roster.SquadOf("p1"));
        // A hotkey belongs to one squad: binding 3 to B takes it from A, whose Hotkey then reads
        // 0; 11 is refused, and 0 finds no squad.
        Assert.True(roster.BindHotkey(s1.Id, 3));
        Assert.True(roster.BindHotkey(s2.Id, 3));
        Assert.Equal(0, s1.Hotkey);
        Assert.Same(s2, roster.ByHotkey(3));
        Assert.False(roster.BindHotkey(s1.Id, 11));
        Assert.Null(roster.ByHotkey(0));
    }
}
