/*
 * Tests for the drill: game tests drive a Drill Master and one trainee through the console, and
 * unit tests call the drill rules, session, roster and clip reader directly. The mod's internal
 * drill driver, pawn ids, sound log and squad roster are reached by reflection, because the tests
 * only hold public types. Quiet and DisbandAllSquads are shared with the doctrine tests to clear
 * what earlier tests leave behind, and Begin and Retire bracket every drill a game test starts.
 * The game state persists between tests, so each game test undoes its ranks, drill and weather in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.Entities;
using Ascent.Worlds;
using Example;
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// Drill training, drill animations and the training rifle (Greta drills, Hale trains).
public class DrillTests
{
    /// <summary>
    /// Each test, unit or game, starts from Game.Fresh().
    /// </summary>
    public DrillTests() => Game.Fresh();

    /// <summary>
    /// The mod assembly, taken from a public type, is where the internal types below are looked up.
    /// </summary>
    static readonly Assembly Mod = typeof(DrillDriver).Assembly;
    /// <summary>
    /// Reads the non-public static Drill property of TacticalRuntime on every access, so it always
    /// returns the current driver.
    /// </summary>
    static DrillDriver Drill => (DrillDriver)Mod.GetType("RankAndFile.TacticalRuntime")!
        .GetProperty("Drill", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);
    /// <summary>
    /// Calls the mod's private IdOf to get the same pawn id the drill driver keys its data by.
    /// </summary>
    static string Id(Human h) => (string)Mod.GetType("RankAndFile.RankAndFileMod")!
        .GetMethod("IdOf", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { h })!;

    /// What earlier tests may leave behind, put away: another map shown, hostiles on the map, the dev
    /// in-combat switch, a running drill, Greta and Hale drafted, ranked or in squads.
    internal static void Quiet()
    {
        var world = World.Active;
        // Hostile checks and spawning below work on the active map, so the home map is made active
        // first.
        if (world.ActiveMap != world.HomeMap) world.SetActiveMap(world.HomeMap);
        // Removes every agent hostile to the player; the ToList snapshot is needed because DeSpawn
        // changes the entity list.
        foreach (var a in world.ActiveMap.GetSpawnedEntities<Agent>().Where(a => a.Faction != FactionDecOf.Player
            && world.FactionManager.GetRelationship(a.Faction, FactionDecOf.Player) == FactionRelationship.Hostile).ToList()) a.DeSpawn();
        // The only command is a toggle, so it is flipped once and flipped back if that turned
        // combat on, which leaves it off either way.
        if (Game.Run("dev Toggle in-combat").Contains("in-combat ON")) Game.Run("dev Toggle in-combat");
        Game.Run("dev End drill");
        foreach (var n in new[] { "Greta", "Hale" })
        {
            Pawn(n).Combat.IsDrafted = false;
            Pawn(n).Loadout.Clear();
            // Disband and demote run per colonist through the console, the same path the game
            // tests use.
            Game.Run("select " + n, "dev Disband selected's squad", "dev Demote / retire selected");
        }
        // An empty select clears the selection, and 30 ticks let the changes settle before the
        // test starts.
        Game.Run("select", "tick 30");
    }

    /// Every squad disbanded (other tests' leftovers, some with nobody left in them), so the squad
    /// panel shows only the test's own; for tests that load their save at the end.
    internal static void DisbandAllSquads()
    {
        // The mod instance is found as the target of the "List squads" dev command's delegate, so
        // this breaks if that command is renamed.
        object mod = AshForge.ModLoader.DevMenu.Commands.First(c => c.Label == "List squads").Run.Target!;
        // _squads is a private instance field of the mod; its roster type is used only through
        // reflection.
        object roster = mod.GetType().GetField("_squads", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(mod)!;
        // All is copied with ToList before disbanding, because each Disband removes an entry from
        // the collection being enumerated.
        foreach (var sq in ((IEnumerable<SquadRecord>)roster.GetType().GetProperty("All")!.GetValue(roster)!).ToList())
            roster.GetType().GetMethod("Disband")!.Invoke(roster, new object[] { sq.Id });
    }

    /// Greta made Sergeant and Drill Master, the drill begun on Hale.
    static string Begin()
    {
        Quiet();
        // The drill master is assigned before both colonists are selected, so the selection handed
        // to Begin drill holds the master and the trainee.
        return Game.Run("select Greta", "dev Promote selected: Serg", "dev Assign selected as Drill",
            "select Greta Hale", "dev Begin drill");
    }

    /// <summary>
    /// Ends the drill before demoting, then clears the selection.
    /// </summary>
    static void Retire() => Game.Run("dev End drill", "select Greta", "dev Demote / retire selected", "select");

    static string TickUntil(string text, int maxTicks)
    {
        string all = "";
        // Ticks 300 at a time until the text appears in the gathered output or maxTicks is
        // reached; a caller checks the result, since no timeout is raised here.
        for (int t = 0; t < maxTicks && !all.Contains(text); t += 300) all += Game.Run("tick 300");
        return all;
    }

    [Fact]
    public void DrillMasterFormsTheTraineeAndGraduatesHim()
    {
        try
        {
            // The captain sheet's Drill Master role.
            Assert.Contains("Greta is now Drill Master — a dedicated NCO", Game.Run("select Greta", "dev Promote selected: Serg",
                "dev Open captain sheet", "click MAKE DRILL MASTER", "tick 5", "click X"));
            // Begin calls Quiet first, which demotes, so the promotion and role from the captain
            // sheet step are redone there.
            string begin = Begin();
            Assert.Contains("drill: Combined, 1 trainee(s) under Sergeant Greta", begin);
            string before = Game.Run("select Hale", "dev Read combat");
            // Waits at most 3000 ticks, in 300-tick steps, for the trainee to get within 3.5 m.
            for (int t = 0; t < 3000 && Pawn("Hale").PositionWorld.DistanceTo(Pawn("Greta").PositionWorld) > 3.5f; t += 300) Game.Run("tick 300");
            // Formed on the Drill Master: Hale holds his front-rank slot 2.5 m from her.
            Assert.InRange(Pawn("Hale").PositionWorld.DistanceTo(Pawn("Greta").PositionWorld), 1.5f, 3.5f);
            Assert.Contains("on the Drill Master", Drill.ProgressLine());
            // Up to 24000 ticks for the 150-second program to run to its end.
            string run = TickUntil("drill ended", 24000);
            Assert.Contains("drill ended (the drill is complete) after 150/150s — 1 of 1 drilled in Combined", run);
            var hale = Pawn("Hale");
            Assert.Contains(hale.Traits.GetAllTraits(), t => t.DecName == "RankAndFile_Drilled_Combined");
            Assert.Contains(hale.Mood.TimedEffects.Keys, m => m.DecName == "RankAndFile_Mood_Drilled");
            // The Drilled mark should have between 11 and 12 hours left just after graduation.
            Assert.InRange(Drill.DrilledHoursLeft(Id(hale)), 11.0, 12.0);
            // The combat readout after the text "Hale —" must differ from the one read before the
            // drill.
            Assert.NotEqual(before.Split("Hale —")[1], Game.Run("dev Read combat").Split("Hale —")[1]);
            // Heard is the mod's private static set of sound names played so far.
            var heard = (HashSet<string>)Mod.GetType("RankAndFile.ModSound")!.GetField("Heard", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            Assert.Contains("salute_stamp", heard);
            Assert.True(heard.Contains("drill_whistle_1") || heard.Contains("drill_whistle_2"));
        }
        finally { Retire(); }
    }

    [Fact]
    public void DrillIsSuspendedUnderHostilesAndInAStorm()
    {
        try
        {
            Begin();
            Game.Run("tick 600");
            // The in-combat toggle stands in for hostiles and must suspend the drill within 30
            // ticks.
            Assert.Contains("drill suspended — hostiles on the map", Game.Run("dev Toggle in-combat", "tick 30"));
            Assert.Contains("[SUSPENDED: hostiles]", Game.Run("dev Drill status"));
            Assert.Contains("drill resumed.", Game.Run("dev Toggle in-combat", "tick 30"));
            // The game's weather, published on the capability table where the mod reads it.
            Assert.Contains("drill suspended — a storm over the training ground", Game.Run("weather storm", "tick 30"));
            Assert.Contains("drill resumed.", Game.Run("weather clear", "tick 30"));
            // A long storm: the program picks up where it stopped instead of skipping ahead.
            static int Second() => int.Parse(System.Text.RegularExpressions.Regex.Match(Drill.ProgressLine(), @" (\d+)/\d+s").Groups[1].Value);
            // 1200 ticks into the drill a storm starts, and the second it stopped at is read.
            Game.Run("tick 1200", "weather storm", "tick 30");
            int stopped = Second();
            Assert.Contains("drill resumed.", Game.Run("tick 6000", "weather clear", "tick 30"));
            // After 6000 ticks of storm the program may move on by at most two seconds, showing
            // that time under suspension is not counted.
            Assert.InRange(Second(), stopped, stopped + 2);
            Assert.Contains("drill ended (called off)", Game.Run("dev End drill"));
        }
        finally { Game.Run("weather clear"); Retire(); }
    }

    [Fact]
    public void DrillRefusesWithoutAMasterOrWithTheFocusLocked()
    {
        // The research gate delegate is kept so it can be restored even if an assertion fails.
        var done = ResearchGates.Done;
        string save = Path.Combine(Path.GetTempPath(), "raf-drill-" + Environment.ProcessId + ".xml");
        Quiet();
        try
        {
            Assert.Contains("drill refused — no Drill Master — assign the duty to a Sergeant or above first",
                Game.Run("select Greta Hale", "dev Begin drill"));
            Assert.Contains("cannot assign Drill Master — that pawn is not an officer", Game.Run("select Greta", "dev Assign selected as Drill"));
            // With every research reported missing, the focuses that need research are locked.
            ResearchGates.Done = _ => false;
            Assert.Contains("next drill: Fire & Cover", Game.Run("dev Cycle drill focus"));
            Assert.Contains("drill refused — Fire & Cover: Research Fire and Movement first (Combined needs none)",
                Game.Run("select Greta Hale", "dev Begin drill"));
            // Restored before cycling back to Combined, so the cycle does not run into locked
            // focuses.
            ResearchGates.Done = done;
            while (Drill.Focus != DrillFocus.Combined) Game.Run("dev Cycle drill focus");
            // The squad panel's DRILL NOW flashes the refusal: a squad of the Drill Master alone.
            Game.Run("save " + save);
            // Squads from other tests are cleared so the panel shows only the master's solo squad.
            DisbandAllSquads();
            Assert.Contains("DRILL REFUSED — SELECT THE COLONISTS TO DRILL", Game.Run("select Greta", "dev Promote selected: Serg",
                "dev Assign selected as Drill", "dev New squad", "select Greta", "click SQUADS", "click DRILL NOW", "ui"));
        }
        finally
        {
            ResearchGates.Done = done;
            Game.Run("click CLOSE", "select Greta", "dev Disband selected's squad", "dev Demote / retire selected");
            // The save exists only if the test got past the point where it is written, so it is
            // loaded only then.
            if (File.Exists(save)) Game.Run("load " + save);
            while (Drill.Focus != DrillFocus.Combined) Game.Run("dev Cycle drill focus");
            Game.Run("select");
        }
    }

    [Fact]
    public void DrillClipsPlayWithTheTrainingRifleInHandAndTheLineVolleysWithHisOwn()
    {
        // Both clip loading lines in the boot log must report all 16 clips.
        Assert.Contains("[drill-anim] 16 clip(s) from", Game.BootLog);
        Assert.Contains("[drill-anim] 16 clip(s) in the Humanoid tree", Game.BootLog);
        var rifle = Dec.Database<ItemDec>.Get("RankAndFile_TrainingRifle");
        Assert.Contains(rifle, Dec.Database<CraftingStationDec>.Get("SmithingBench").Craftables);
        // The same pixel is read from the training rifle icon and the hunting rifle icon.
        var dark = rifle.Icon.GetImage().GetPixel(15, 0);
        var light = Dec.Database<ItemDec>.Get("HuntingRifle").Icon.GetImage().GetPixel(15, 0);
        // The training rifle's red channel must be 0.3 times the hunting rifle's, within 0.01.
        Assert.Equal(light.R * 0.3f, dark.R, 0.01f);

        // Two training rifles are placed in stock for the drill to draw on.
        var stock = World.Active.ActiveMap.SpawnItem(rifle, new Godot.Vector3I(20, 0, 20), 2);
        try
        {
            Begin();
            string played = "";
            // The ranks' rifle drill (present arms onward) comes 96 s into the program.
            for (int i = 0; i < 1500 && !played.Contains("in hand: RaFTrainingRifle"); i++) played += Game.Run("tick 10", "pawn Hale");
            Assert.Contains("plays action RankAndFile_Drill_jumping_jacks (clip RaFDrill_jumping_jacks)", played);
            Assert.True(Drill.UsesTrainingRifle(Id(Pawn("Hale"))));
            Assert.Contains("in hand: RaFTrainingRifle", played);

            // With the stock gone he drills with his own rifle, whose volleys on the fire line flash and sound at its muzzle.
            stock.DeSpawn();
            // The list of spawned effects is cleared so the first entry must come from the
            // trainee's volley.
            var flashes = World.Active.ActiveMap.VFXSpawnManager.Spawned;
            flashes.Clear();
            // Ticks until the first effect spawns, at most 600 steps of 10 ticks.
            for (int i = 0; i < 600 && flashes.Count == 0; i++) Game.Run("tick 10");
            Assert.Contains("in hand: HuntingRifle", Game.Run("pawn Hale"));
            Assert.Equal("MuzzleFlashVFX", flashes[0].name);
            // The rifle shot sound must have played at the same point as the muzzle flash.
            Assert.Contains(SoundDec.Played, p => p.sound.DecName == "RifleShotSound" && p.at == flashes[0].at.Origin);
        }
        finally { stock.DeSpawn(); Retire(); }
    }

    [Fact]
    public void DrillRules()
    {
        // Sergeants and above may run a drill; focus traits swap on reconcile, none when expired.
        Assert.False(DrillPolicy.CanRunDrill(Rank.Corporal));
        Assert.True(DrillPolicy.CanRunDrill(Rank.Sergeant));
        // Switching to Melee drops the Combined trait, keeps the trait that is not a focus trait,
        // and adds the Melee trait.
        DrillEffects.Reconcile(DrillFocus.Melee, new[] { "Steady", DrillEffects.CombinedTrait }, out var drop, out var add);
        Assert.Equal(new[] { DrillEffects.CombinedTrait }, drop);
        Assert.Equal(DrillEffects.MeleeTrait, add);
        // A null focus means the mark expired: the focus trait is dropped and nothing is added.
        DrillEffects.Reconcile(null, new[] { DrillEffects.MeleeTrait }, out drop, out add);
        Assert.Equal(new[] { DrillEffects.MeleeTrait }, drop);
        Assert.Null(add);
        // Fire & Cover speeds suppression decay by 1.5.
        Assert.Equal(1.5, DrillEffects.SuppressionDecayMult(DrillFocus.FireAndCover));
        Assert.Null(ResearchGates.FocusLocked(DrillFocus.Combined, _ => false));
        Assert.NotNull(ResearchGates.FocusLocked(DrillFocus.Marksmanship, _ => false));
    }

    [Fact]
    public void DrillSessionAccruesOnlyWhilePresentAndGraduatesAtThirty()
    {
        // The master's id and the duplicate "a" are dropped from the trainees; the session runs 10
        // s.
        var s = new DrillSession("m", new[] { "a", "b", "m", "a" }, DrillFocus.FireAndCover, 10);
        Assert.Equal(new[] { "a", "b" }, s.Trainees);
        // 8 s at rate 4 with only "a" present gives "a" 32 accrued and "b" nothing.
        var g = s.Advance(8, 4, id => id == "a");
        Assert.Equal(16.0, g.Single().ShootingExp);   // Fire & Cover: half the exp, all shooting
        Assert.Equal(0.0, g.Single().MeleeExp);
        Assert.Equal(32.0, s.AccruedFor("a"));
        s.Suspended = true;
        // While suspended, Advance grants nothing.
        Assert.Empty(s.Advance(5, 4, null));
        s.Suspended = false;
        // 8 of the 10 s are used, so only 2 s more can accrue and the session then finishes.
        s.Advance(5, 4, null);                         // capped at the 2 s left
        Assert.True(s.Finished);
        // Only "a" passed thirty, having reached 32 in the first step.
        Assert.Equal(new[] { "a" }, s.Graduates());
    }

    [Fact]
    public void DrilledRosterExpiresAndSurvivesItsBlob()
    {
        var r = new DrilledRoster();
        // A 12-hour mark at time 0 expires at 43200 s.
        r.Mark("a", 0, 12, DrillFocus.Melee);
        // Marked again at 3600 for one hour would expire at 7200, earlier than 43200, so 43200
        // stays.
        r.Mark("a", 3600, 1, DrillFocus.Melee);        // a shorter mark keeps the later expiry
        r.Mark("b", 0, 1);
        // One second before expiry the focus is still Melee.
        Assert.Equal(DrillFocus.Melee, r.FocusOf("a", 43199));
        // "b" expired at 3600, so pruning at 3600 removes it alone.
        Assert.Equal(new[] { "b" }, r.Prune(3600, 0));
        // Ids are turned into keys by prefixing "k" and back by stripping the first character.
        var back = DrilledRoster.Deserialize(r.Serialize(id => "k" + id), k => k.Substring(1));
        // Remaining time at time 100 is 43200 − 100.
        Assert.Equal(43200 - 100, back.RemainingSeconds("a", 100));
        // A current time before the previous one counts as a clock running backwards, and every
        // entry is pruned.
        Assert.Equal(new[] { "a" }, r.Prune(50, 3600));  // the clock ran backwards (a load): all go
        // A blob with a different header is ignored and yields an empty roster.
        Assert.Equal(0, DrilledRoster.Deserialize("other.v1\na\t9\t0", null).Count);
    }

    [Fact]
    public void DrillClipFormatIsReadOrRefused()
    {
        string path = System.IO.Path.GetTempFileName();
        try
        {
            // Builds a minimal clip file with the fields the reader expects: header, then three
            // ints and a float, one named bone, three position frames and three rotation frames.
            using (var w = new System.IO.BinaryWriter(System.IO.File.Create(path)))
            {
                w.Write(System.Text.Encoding.ASCII.GetBytes("RAFANIM1"));
                // BinaryWriter writes these little-endian, so the first int starts right after the
                // eight header bytes.
                w.Write(1); w.Write(10f); w.Write(3); w.Write(1);
                var name = System.Text.Encoding.UTF8.GetBytes("DEF-Spine");
                w.Write((ushort)name.Length); w.Write(name);
                for (int f = 0; f < 3; f++) { w.Write(0f); w.Write(f * 0.1f); w.Write(0f); }
                for (int f = 0; f < 3; f++) { w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); }
            }
            // Three frames come out as a 0.2 s clip, and a file without a socket gives a null
            // socket.
            var anim = DrillAnimations.Read(path, "RaFDrill_t", out var socket);
            Assert.Equal(0.2f, anim.Length, 0.001f);
            Assert.Null(socket);
            var bytes = System.IO.File.ReadAllBytes(path);
            // Byte 8 is the low byte of that first int, so this rewrites it from 1 to 3.
            bytes[8] = 3;                                 // version 3 is refused
            System.IO.File.WriteAllBytes(path, bytes);
            Assert.Throws<System.IO.InvalidDataException>(() => DrillAnimations.Read(path, "x", out _));
        }
        finally { System.IO.File.Delete(path); }
    }
}
