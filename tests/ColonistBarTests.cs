/*
 * Exercises the mod's colonist bar in two ways: live, through example command lines run against a
 * game session and read back from the ui dump, the log and the save, and directly, through the
 * pure ordering, danger, layout and tutorial-plan helpers. RecordsDev finds the loaded
 * RankAndFileMod instance by reflection and fires its dev trigger with console output captured.
 * CloseUi builds on that trigger to clear windows before a ui dump is read. Each test starts from
 * Game.Fresh(). Tests that spawn colonists or change the mod's static state (custom bar order,
 * tutorial queues, the tutorial setting) undo it in finally blocks, so later tests in the same
 * process see the default bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Example;
using Godot;
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// The mod's own dev trigger (its log/dev_trigger.txt, read by RunDevTrigger), run at once in this
/// process, and the mod instance the loader made.
internal static class RecordsDev
{
    /// <summary>
    /// Reads the private Schedules field of the session's mod context by reflection and treats it
    /// as (int, Action) pairs. It returns the target of the first action that belongs to a
    /// RankAndFileMod. First throws when no scheduled action belongs to the mod, and the
    /// null-forgiving operators turn a missing field into an exception right away.
    /// </summary>
    internal static RankAndFileMod Mod
    {
        get
        {
            var ctx = Game.Session.Mod;
            var schedules = (System.Collections.IEnumerable)ctx.GetType().GetField("Schedules", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ctx)!;
            return schedules.Cast<(int, Action)>().Select(s => s.Item2.Target).OfType<RankAndFileMod>().First();
        }
    }

    /// <summary>
    /// Writes one command line to the trigger file, invokes the mod's private RunDevTrigger
    /// directly and returns what it printed. One game tick's output is appended, so effects that
    /// apply on the next frame show in the returned text.
    /// </summary>
    internal static string Trigger(string line)
    {
        var mod = Mod;
        // The trigger file's folder may not exist yet, and WriteAllText throws if the directory is
        // missing.
        Directory.CreateDirectory(Path.GetDirectoryName(Example.Trigger.FilePath)!);
        // Console output goes to a StringWriter so the '[dev] trigger: ' echo can be detected. The
        // finally puts the old writer back even if the reflected call throws.
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try
        {
            // The file lies in the shared temp folder: another process's mod may take it first.
            for (int i = 0; i < 5 && !sw.ToString().Contains("[dev] trigger: "); i++)
            {
                // The line is rewritten on every attempt because another process may have consumed
                // the file. There are up to five attempts, stopping once the echo appears. If all
                // five miss, nothing throws and the caller just gets output without the echo.
                File.WriteAllText(Example.Trigger.FilePath, line + "\n");
                typeof(RankAndFileMod).GetMethod("RunDevTrigger", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(mod, null);
            }
        }
        finally { Console.SetOut(old); }
        // Tick output comes after the captured trigger text, so callers can search both in one
        // string.
        return sw.ToString() + Game.Run("tick 1");
    }

    /// Closes the mod's windows (the welcome page may have opened on its own) and the bounty board.
    internal static void CloseUi()
    {
        // closeui goes through the mod's own trigger first.
        Trigger("closeui");
        // The board is only clicked shut when its header shows in the ui dump.
        if (Game.Run("ui").Contains("COMMAND  ·  INTELLIGENCE")) Game.Run("click CLOSE");
        // Escape and two ticks dismiss anything still open and let the game process the key before
        // the next ui read.
        Game.Run("key Escape", "tick 2");
    }
}

/// The colonist bar and its card, the field manual, tutorials and the chargen guard, through the
/// example's lines. Colonists this area adds are spawned here and despawned after.
public class ColonistBarTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test begins from a fresh game.
    /// </summary>
    public ColonistBarTests() => Game.Fresh();

    /// <summary>
    /// Finds a colonist by display name. First throws when no one matches, so a missing named
    /// colonist fails the test at once.
    /// </summary>
    internal static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);
    /// <summary>
    /// The label a tile carries in the ui dump and in mouse commands: Tile("Ada") gives Ada 'Ada'.
    /// </summary>
    static string Tile(string name) => name + " '" + name + "'";
    /// <summary>
    /// The mod's settings files live in a RankAndFile folder under the Godot user data directory.
    /// </summary>
    static string UserFile(string name) => Path.Combine(OS.GetUserDataDir(), "RankAndFile", name);
    /// <summary>
    /// Spawns a player-faction human at (x, 0, 44) on the home map. Game.Session is read before
    /// World.Active is touched, and the spawned colonists share the z = 44 row, spaced along x.
    /// </summary>
    static Human Spawn(string name, int x) => (Game.Session != null ? World.Active : null)!.HomeMap.SpawnHuman(name, FactionDecOf.Player, new Vector3I(x, 0, 44));

    /// <summary>
    /// Runs one session through the bar: tiles for the spawned Barney and Bernie, click and
    /// shift-click selection, double-click focus, right-click sheet, a drag reorder carried into
    /// the save, an options toggle kept in colonistbar.cfg, then the Tab danger walk and ghost
    /// tiles.
    /// </summary>
    [Fact]
    public void BarTilesSelectFocusOpenTheSheetReorderSaveTheirOrderKeepOptionsAndWalkTheDanger()
    {
        var bar0 = Spawn("Barney", 12);
        var bar1 = Spawn("Bernie", 14);
        try
        {
            RecordsDev.CloseUi();
            // Plain select clears the selection; the tiles, each on a line opened by '{', are read
            // after the 121 ticks.
            string ui = Game.Run("select", "tick 121", "ui");
            Assert.Contains("{" + Tile("Ada"), ui);
            Assert.Contains("{" + Tile("Barney"), ui);

            // Shift on the second click extends the selection to Dov instead of replacing Cora.
            Game.Run("mouse left " + Tile("Cora"), "mouse left " + Tile("Dov") + " shift");
            Assert.True(Selection.IsSelected(Pawn("Cora")) && Selection.IsSelected(Pawn("Dov")));
            // A selected colonist's tile line carries a +Selected marker in the dump.
            Assert.Contains("+Selected", Game.Run("ui").Split('\n').First(l => l.Contains("{" + Tile("Cora"))));

            Game.Run("mouse double " + Tile("Esme"));
            // Focus is compared to Esme's world position to two decimal places, on X and Z only.
            Assert.Equal(Pawn("Esme").PositionWorld.X, CameraManager.Focus.X, 2);
            Assert.Equal(Pawn("Esme").PositionWorld.Z, CameraManager.Focus.Z, 2);

            Game.Run("mouse right " + Tile("Greta"), "tick 2");
            Assert.Contains("CAPTAIN SHEET", Game.Run("ui"));
            Game.Run("key Escape", "tick 2");
            Assert.DoesNotContain("CAPTAIN SHEET", Game.Run("ui"));

            // Hale, last, dragged onto Cora: the bar puts him beside her and the save carries the order.
            Assert.Contains("(reordered)", Game.Run("drag " + Tile("Hale") + " to " + Tile("Cora")));
            // Tile lines are the trimmed lines that start with '{' and contain a quoted name, kept
            // in bar order, so Hale's index being Cora's plus one means he sits right after her.
            var tiles = Game.Run("ui").Split('\n').Where(l => l.TrimStart().StartsWith("{") && l.Contains(" '")).ToList();
            Assert.Equal(tiles.FindIndex(l => l.Contains(Tile("Cora"))) + 1, tiles.FindIndex(l => l.Contains(Tile("Hale"))));
            Game.Run("save recbar.sav");
            // The save is XML. The bar order sits in the Slot element keyed rankandfile.barorder,
            // as Base64 of UTF-8 text.
            var slot = XDocument.Load(SaveMenu.LastSavedPath).Descendants("Slot").First(s => (string)s.Attribute("key") == "rankandfile.barorder");
            // The decoded text is split on \x1f, the separator DeserializeOrder is also fed in the
            // pure order test below.
            var order = Encoding.UTF8.GetString(Convert.FromBase64String(slot.Value)).Split('\x1f');
            // A header entry ending in ColonistBarOrder.OrderHeader must exist.
            int head = Array.FindIndex(order, l => l.EndsWith(ColonistBarOrder.OrderHeader));
            Assert.True(head >= 0);
            // At least two entries must follow the header: with the header at index 0 of three
            // entries, 3 - 1 - 0 = 2 passes.
            Assert.True(order.Length - 1 - head >= 2);

            // Options: Rank pips off and back on, kept in the user data folder.
            Game.Run("mouse left Colonist bar options", "click Rank pips", "tick 2");
            // Each toggle rewrites colonistbar.cfg right away, so the file reads rank=0 after the
            // first click and rank=1 after the second.
            Assert.Contains("rank=0", File.ReadAllText(UserFile("colonistbar.cfg")));
            Game.Run("mouse left Colonist bar options", "click Rank pips", "tick 2");
            Assert.Contains("rank=1", File.ReadAllText(UserFile("colonistbar.cfg")));

            // Tab goes to the colonist in danger; once he dies his tile stays as a ghost: a click finds the body,
            // a right-click dismisses it; another's goes after 30 s.
            var blunt = Dec.Database<DamageTypeDec>.Get("Blunt");
            // Alternating 2-point blunt hits on each leg, up to 80 of them (160 damage), until
            // Barney is downed. The loop also stops on death, and the next assert accepts only
            // downed.
            for (int i = 0; i < 80 && !bar0.Health.IsDowned && !bar0.Health.IsDead; i++)
                bar0.Health.Damage(new DamageData { Amount = 2f, Type = blunt, HitPart = i % 2 == 0 ? "LeftLeg" : "RightLeg", ReportLabel = "test" });
            Assert.True(bar0.Health.IsDowned);
            // Others in danger (the bleeding go first) are walked past until it is his turn.
            string id = "rt:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(bar0), tab = "";
            // Up to 12 presses are allowed, because other colonists in danger may come before
            // Barney.
            for (int i = 0; i < 12 && !tab.Contains("[bar] Tab -> " + id); i++) tab = Game.Run("key Tab");
            Assert.Contains("[bar] Tab -> " + id, tab);
            Assert.Equal(bar0.PositionWorld.X, CameraManager.Focus.X, 2);
            // Both die: Barney's ghost is dismissed by hand, and Bernie's is left to expire on its
            // own.
            bar0.Health.Kill();
            bar1.Health.Kill();
            Assert.Contains("[bar] Barney died — ghost tile for 30 s", Game.Run("tick 121"));
            Assert.Contains("— died}", Game.Run("ui").Split('\n').First(l => l.Contains(Tile("Barney"))));
            // Double-clicking Esme first moves the camera away, so the next focus check proves
            // that the click on Barney's ghost moved it to his corpse.
            Game.Run("mouse double " + Tile("Esme"), "mouse left " + Tile("Barney"));
            Assert.Equal(bar0.Corpse.PositionWorld.X, CameraManager.Focus.X, 2);
            Game.Run("mouse right " + Tile("Barney"), "tick 2");
            // A right-click removes the ghost tile at once, without waiting for the 30 s.
            Assert.DoesNotContain(Tile("Barney"), Game.Run("ui"));
            // Counting from the 121 ticks after the kills, Bernie's tile is still there at 1721
            // ticks and gone by 2171.
            Assert.Contains(Tile("Bernie"), Game.Run("tick 1600", "ui"));
            Assert.DoesNotContain(Tile("Bernie"), Game.Run("tick 450", "ui"));
        }
        finally
        {
            // Despawned in finally, so later tests never see the two extra tiles, even after a
            // failed assert.
            bar0.DeSpawn();
            bar1.DeSpawn();
            // Back to the bar's own order (squads, then rank and name) for whatever runs next.
            typeof(RankAndFileMod).Assembly.GetType("RankAndFile.ColonistBar")!.GetField("CustomOrder", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new List<string>());
            // Clearing the selection and ticking lets the bar rebuild in its default order.
            Game.Run("select", "tick 121");
        }
    }

    /// <summary>
    /// Opens the card with nothing selected and checks that its sections appear. CardOpen is read
    /// by reflection so the mod's own flag, not just the window, is shown to follow Escape.
    /// </summary>
    [Fact]
    public void TheCardUnderATileShowsThePawnsFactsAndEscapeClosesIt()
    {
        RecordsDev.CloseUi();
        Game.Run("select", "tick 121");
        string ui = Game.Run("mouse left Kit and tactical overview", "tick 2", "ui");
        foreach (var s in new[] { "window Pawn Card", "EST. DPS", "WEAPON", "loaded", "THREAT", "Suppression", "ORDERS" })
            Assert.Contains(s, ui);
        Assert.True(ColonistBarCardOpen());
        Game.Run("key Escape", "tick 2");
        Assert.False(ColonistBarCardOpen());
        Assert.DoesNotContain("window Pawn Card", Game.Run("ui"));
    }

    /// <summary>
    /// Reads the private static CardOpen property of RankAndFile.ColonistBar. The unboxing cast
    /// throws if the property is missing.
    /// </summary>
    static bool ColonistBarCardOpen()
        => (bool)typeof(RankAndFileMod).Assembly.GetType("RankAndFile.ColonistBar")!.GetProperty("CardOpen", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Covers the welcome page and both its buttons, then the FIELD MANUAL buttons on a Sergeant's
    /// deck and in the squad panel.
    /// </summary>
    [Fact]
    public void FieldManualWelcomesOnceOpensAtTheDeckAndPanelChaptersAndClosesOnEscape()
    {
        // The welcome shows after two tutorial ticks; the dev trigger lets it show again.
        Game.Run("tick 240");
        // Shuts any welcome page the 240 ticks already opened, so the page checked next is the one
        // unwelcome brings back.
        RecordsDev.CloseUi();
        // unwelcome clears the flag; after 121 more ticks the page shows again and manual.state
        // records the welcome once more.
        string r = RecordsDev.Trigger("unwelcome") + Game.Run("tick 121");
        Assert.Contains("welcomed", File.ReadAllText(UserFile("manual.state")));
        Assert.Contains("[manual] welcome page shown", r);
        string ui = Game.Run("ui");
        Assert.Contains("RANK AND FILE", ui);
        Assert.Contains("[JUMP IN]", ui);
        // JUMP IN dismisses the page outright.
        Game.Run("click JUMP IN");
        Assert.DoesNotContain("[JUMP IN]", Game.Run("ui"));

        // The page is brought back a second time so its other button can be tried.
        RecordsDev.Trigger("unwelcome");
        Game.Run("tick 121", "click READ THE FIELD MANUAL");
        ui = Game.Run("ui");
        Assert.Contains("FIELD MANUAL  ·  CHAPTER 1", ui);
        Assert.Contains("Your first squad", ui);
        Game.Run("click CLOSE");
        Assert.DoesNotContain("FIELD MANUAL  ·", Game.Run("ui"));

        // The deck's button opens the command chapter, the panel's the first squad; Escape closes.
        var spare = Spawn("Manny", 14);
        try
        {
            RecordsDev.CloseUi();
            // Manny is promoted, then the selection is cleared and set again, so the deck reflects
            // the new rank before its FIELD MANUAL button is clicked.
            Game.Run("select Manny", "dev Promote selected: Sergeant", "select", "select Manny", "tick 2");
            Assert.Contains("FIELD MANUAL  ·  CHAPTER 2", Game.Run("click FIELD MANUAL", "ui"));
            // With the selection cleared, the panel is opened from the bar options menu; the 5
            // ticks let it open before its button is clicked.
            Game.Run("key Escape", "tick 2", "select", "mouse left Colonist bar options", "click Squad panel", "tick 5", "click FIELD MANUAL");
            Assert.Contains("Your first squad", Game.Run("ui"));
            Game.Run("key Escape", "tick 2");
            Assert.DoesNotContain("FIELD MANUAL  ·", Game.Run("ui"));
        }
        finally
        {
            // Demotion undoes the promotion. Escape is pressed up to three times while ORDER OF
            // BATTLE still shows in the dump.
            Game.Run("select Manny", "dev Demote / retire selected", "select");
            for (int i = 0; i < 3 && Game.Run("ui").Contains("ORDER OF BATTLE"); i++) Game.Run("key Escape", "tick 2");
            // Despawned last, after its windows are closed.
            spare.DeSpawn();
        }
    }

    /// <summary>
    /// Drives the mod's static Tutorials class through reflection: Busy is read as a
    /// Func&lt;bool&gt;, Shown and Queued are its live collections, and Show is invoked by card
    /// name.
    /// </summary>
    [Fact]
    public void TutorialCardsShowOneAtATimeHeldWhileTheManualIsOpenAndOnlyWithTheSetting()
    {
        var busy = (Func<bool>)TutorialsField("Busy").GetValue(null)!;
        Game.Run("tick 121");
        RecordsDev.CloseUi();
        // The queue is only checked once CloseUi has left nothing that makes Busy true.
        Assert.False(busy());
        var shown = (HashSet<string>)TutorialsField("Shown").GetValue(null)!;
        var queued = (List<string>)TutorialsField("Queued").GetValue(null)!;
        var show = typeof(RankAndFileMod).Assembly.GetType("RankAndFile.Tutorials")!.GetMethod("Show", BindingFlags.Public | BindingFlags.Static)!;
        // The Squads card starts unseen, whatever opened the squad panel before this test.
        shown.Remove("RankAndFile_Squads"); queued.Remove("RankAndFile_Squads");
        ((List<TutorialDec>)typeof(TutorialManager).GetField("unlocked", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            .RemoveAll(t => t.DecName == "RankAndFile_Squads");
        // The count is taken after the Squads card is taken out of the game's private unlocked
        // list, so a later unlock shows as exactly one more.
        var before = TutorialManager.UnlockedTutorials.Count();
        try
        {
            // With the setting off nothing unlocks; with the manual open the card waits in the queue.
            Settings.Active.GeneralSettings.EnableTutorial = false;
            // _last is cleared before each Show and each tick below, so only the setting and Busy
            // decide what happens to the card.
            TutorialsField("_last").SetValue(null, null);
            show.Invoke(null, new object[] { "RankAndFile_Squads" });
            // With EnableTutorial off, Show leaves the game's unlocked list unchanged.
            Assert.Equal(before, TutorialManager.UnlockedTutorials.Count());
            Settings.Active.GeneralSettings.EnableTutorial = true;
            RecordsDev.Trigger("manual command");
            // The manual opened by the trigger makes Busy true.
            Assert.True(busy());
            show.Invoke(null, new object[] { "RankAndFile_Squads" });
            // While Busy, Show puts the card in Queued instead of unlocking it.
            Assert.Contains("RankAndFile_Squads", queued);
            Assert.Equal(before, TutorialManager.UnlockedTutorials.Count());
            Game.Run("key Escape", "tick 2");
            // Once the manual is shut each tutorial tick past the floor surfaces one queued card, in
            // queue order, until this one's turn.
            string r = "";
            // Up to ten 120-tick steps are allowed for the queued cards ahead of this one to
            // surface.
            for (int i = 0; i < 10 && !r.Contains("[tutorial] showed RankAndFile_Squads."); i++)
            {
                TutorialsField("_last").SetValue(null, null);
                string t = Game.Run("tick 120");
                // Splitting on the marker gives at most two parts, so each step showed no more
                // than one card. The step's log is the assert message.
                Assert.True(t.Split("[tutorial] showed").Length <= 2, t);
                r += t;
            }
            Assert.Contains("[tutorial] showed RankAndFile_Squads.", r);
            Assert.Contains(TutorialManager.UnlockedTutorials, t => t.DecName == "RankAndFile_Squads");
            // Exactly one unlock: the queued card never went into the game's list twice.
            Assert.Equal(1, TutorialManager.UnlockedTutorials.Count(t => t.DecName == "RankAndFile_Squads"));
        }
        finally { Settings.Active.GeneralSettings.EnableTutorial = true; }
    }

    /// <summary>
    /// Looks up a static field of RankAndFile.Tutorials, public or not. It throws if the field is
    /// missing.
    /// </summary>
    static FieldInfo TutorialsField(string name)
        => typeof(RankAndFileMod).Assembly.GetType("RankAndFile.Tutorials")!.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!;

    /// <summary>
    /// Spawns six unnamed player humans, so the game's character generation picks their traits.
    /// None may keep a RankAndFile_ trait, and each must still have at least one trait.
    /// </summary>
    [Fact]
    public void NewPawnsNeverKeepRankAndFileTraitsFromChargen()
    {
        // Reading Game.Session makes sure a session, and so World.Active, exists before spawning.
        _ = Game.Session;
        // The six are placed at x 4 to 9 on the z = 60 row.
        var made = Enumerable.Range(0, 6).Select(i => World.Active.HomeMap.SpawnHuman(null, FactionDecOf.Player, new Vector3I(4 + i, 0, 60))).ToList();
        try
        {
            foreach (var h in made)
            {
                var traits = h.Traits.GetAllTraits().ToList();
                Assert.DoesNotContain(traits, t => t.DecName.StartsWith("RankAndFile_", StringComparison.Ordinal));
                Assert.NotEmpty(traits);
            }
        }
        finally { foreach (var h in made) h.DeSpawn(); }
    }

    [Fact]
    public void BarOrderKeepsSquadsTogetherDropsWithinTheBlockAndRoundTrips()
    {
        var pawns = new List<BarPawn>
        {
            new() { Id = "a", Name = "Ann", SquadId = null, RankOrder = 0 },
            new() { Id = "b", Name = "Bo", SquadId = "s1", RankOrder = 0 },
            new() { Id = "c", Name = "Cy", SquadId = "s2", RankOrder = 0 },
            new() { Id = "d", Name = "Di", SquadId = "s1", RankOrder = 3 },
        };
        // The s1 squad comes first, since it leads the given squad order. Inside it, the higher
        // RankOrder leads: Di (3) before Bo (0).
        var arranged = ColonistBarOrder.Arrange(pawns, null, new List<string> { "s1", "s2" });
        Assert.Equal(new[] { "d", "b" }, arranged.Take(2));   // the squad first, its officer leading
        Assert.Equal(4, arranged.Count);

        // Inside its squad a pawn moves within the block; a lone pawn dropped into a squad snaps to its edge.
        Func<string, string> sq = id => pawns.First(p => p.Id == id).SquadId;
        // Drop takes the order, a squad lookup, the dragged id and the target index. Bo dropped at
        // 0 stays inside s1 and moves ahead of Di.
        var inside = ColonistBarOrder.Drop(new[] { "d", "b", "c", "a" }, sq, "b", 0);
        Assert.Equal(new[] { "b", "d", "c", "a" }, inside);
        // Ann has no squad. Dropped at index 1, inside s1's block, she lands at the block's edge
        // instead.
        var snapped = ColonistBarOrder.Drop(new[] { "d", "b", "c", "a" }, sq, "a", 1);
        Assert.Equal(new[] { "a", "d", "b", "c" }, snapped);
        // An id not in the order leaves it unchanged.
        Assert.Equal(new[] { "d", "b", "c", "a" }, ColonistBarOrder.Drop(new[] { "d", "b", "c", "a" }, sq, "zz", 0));

        // A custom order leads inside its block and survives the save text; a foreign blob reads as none.
        var custom = ColonistBarOrder.Arrange(pawns, new List<string> { "b", "d" }, new List<string> { "s1", "s2" });
        // The custom order b, d beats rank inside the s1 block.
        Assert.Equal(new[] { "b", "d" }, custom.Take(2));
        // SerializeOrder maps each id through the key function ('k' + id), and DeserializeOrder
        // maps keys back (Substring(1)); the round trip must return the same list.
        string blob = ColonistBarOrder.SerializeOrder(custom, id => "k" + id);
        Assert.Equal(custom, ColonistBarOrder.DeserializeOrder(blob, k => k.Substring(1)));
        // A blob under another header, other.v1, reads as an empty order.
        Assert.Empty(ColonistBarOrder.DeserializeOrder("other.v1\x1fka", k => k));
    }

    [Fact]
    public void DangerWalkGoesBleedingDownedBrokenBreakingAndWraps()
    {
        // Bleeding comes first, with lower BloodLeft ahead (0.2 before 0.9, even though bleedLow
        // is also downed), then downed, broken and breaking. The pawn with no flag is left out of
        // the walk.
        var order = ColonistBarOrder.DangerOrder(new List<ColonistBarOrder.DangerPawn>
        {
            new() { Id = "fine" },
            new() { Id = "breaking", Breaking = true },
            new() { Id = "downed", Downed = true },
            new() { Id = "bleedHigh", Bleeding = true, BloodLeft = 0.9 },
            new() { Id = "broken", Broken = true },
            new() { Id = "bleedLow", Bleeding = true, BloodLeft = 0.2, Downed = true },
        });
        Assert.Equal(new[] { "bleedLow", "bleedHigh", "downed", "broken", "breaking" }, order);
        // With no current id, NextInDanger gives the first entry, or the last when its flag is
        // true.
        Assert.Equal("bleedLow", ColonistBarOrder.NextInDanger(order, null, false));
        Assert.Equal("breaking", ColonistBarOrder.NextInDanger(order, null, true));
        // The walk wraps: after the last comes the first, and before the first comes the last.
        Assert.Equal("bleedLow", ColonistBarOrder.NextInDanger(order, "breaking", false));
        Assert.Equal("breaking", ColonistBarOrder.NextInDanger(order, "bleedLow", true));
        // A current id that is not in danger starts the walk from the top.
        Assert.Equal("bleedLow", ColonistBarOrder.NextInDanger(order, "fine", false));
        // An empty list gives null.
        Assert.Null(ColonistBarOrder.NextInDanger(new List<string>(), null, false));
    }

    [Fact]
    public void LayoutFitsTilesInTheBandAndScrollsPastTheRowCap()
    {
        // ChipsPerRow gives 3 for width 150, and still 1 when the width fits none, so a row never
        // holds zero tiles.
        Assert.Equal(3, ColonistBarLayout.ChipsPerRow(150, 48, 3));
        Assert.Equal(1, ColonistBarLayout.ChipsPerRow(10, 48, 3));
        // Seven tiles at four a row need two rows. Scrolling starts only when rows exceed the cap:
        // 4 over 3 scrolls, 3 does not.
        Assert.Equal(2, ColonistBarLayout.RowsNeeded(7, 4));
        Assert.True(ColonistBarLayout.NeedsScroll(4, 3));
        Assert.False(ColonistBarLayout.NeedsScroll(3, 3));
        // Ten tiles where eight fit a row give 5 per row.
        Assert.Equal(5, ColonistBarOrder.BalancedPerRow(10, 8, 3));
        Assert.True(ColonistBarLayout.BandWidthFor(1920) > ColonistBarLayout.BandWidthFor(1280));
    }

    [Fact]
    public void TutorialPlanQueuedFirstThenWorldCardsInOrderOutsideTheFloor()
    {
        // TutorialPlan.Next is public static and is invoked by reflection. Its arguments are a due
        // predicate, the shown set, the queue and a since value (null for none).
        var plan = typeof(RankAndFileMod).Assembly.GetType("RankAndFile.TutorialPlan")!;
        var next = plan.GetMethod("Next")!;
        string? Next(Func<string, bool> due, ICollection<string> shown, IList<string> queued, double? since)
            => (string?)next.Invoke(null, new object?[] { due, shown, queued, since });
        var none = new HashSet<string>();
        Func<string, bool> all = _ => true;
        // A queued card goes first once since is past the floor: 11 passes, 5 does not.
        Assert.Equal("RankAndFile_Ranks", Next(all, none, new List<string> { "RankAndFile_Ranks" }, 11));
        Assert.Null(Next(all, none, new List<string> { "RankAndFile_Ranks" }, 5));      // inside the floor
        // With nothing queued, 20 is still too soon for a world card.
        Assert.Null(Next(all, none, new List<string>(), 20));                              // world cooldown
        // A null since lets the first due world card, Combat, through.
        Assert.Equal("RankAndFile_Combat", Next(all, none, new List<string>(), null));
        // With Combat not due and EnemyOfficers already shown, Overview is next at 30.
        Assert.Equal("RankAndFile_Overview", Next(n => n != "RankAndFile_Combat", new HashSet<string> { "RankAndFile_EnemyOfficers" }, new List<string>(), 30));
        // Nothing due and nothing queued gives null.
        Assert.Null(Next(_ => false, none, new List<string>(), 30));
    }
}
