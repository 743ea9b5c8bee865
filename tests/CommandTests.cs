using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Example;
using Godot;
using RankAndFile;
using Xunit;
using static RankAndFile.Tests.OfficersTests;

namespace RankAndFile.Tests;

/// Command: the aura and presence moods, Command points and cooldowns, the command deck and its
/// tactics, with the combat-core stand-in linked (the example's default) and without it — on an
/// officer Una and a soldier Tam spawned fresh for each test (unhurt by other areas' fights), and a
/// hostile; all taken away after.
public class CommandTests
{
    public CommandTests() => Game.Fresh();

    const string Capabilities = "ashforge.native.capabilities", CoreKey = "ashforge.combat/core@1";

    static IEnumerable<string> Moods(Human h) => h.Mood.TimedEffects.Keys.Select(m => m.DecName);

    // Una a drafted Sergeant at full Command mid-map, Tam drafted two metres from her, no hostile on the map.
    static void Officer(string rank = "Sergeant")
    {
        // A clear field: hostiles left on the map would spring the ambush and draw the patrol.
        ClearField();
        Gone();
        var map = World.Active.ActiveMap;
        foreach (var (n, x) in new[] { ("Una", 30), ("Tam", 32) })
        {
            var h = map.SpawnHuman(n, FactionDecOf.Player, new Vector3I(x, 0, 30));
            h.GiveWeapon(Dec.Database<WeaponDec>.Get("HuntingRifle"), 2);
            h.Combat.IsDrafted = true;
        }
        Game.Run("select Una", "dev Promote selected: " + rank, "dev Max out selected officer", "tick 30");
    }

    // Una retired, both taken off the map.
    static void Gone()
    {
        foreach (var h in Colony.Humans().Where(h => Colony.NameOf(h) is "Una" or "Tam").ToList())
        {
            if (Colony.NameOf(h) == "Una") Game.Run("select Una", "dev Demote / retire selected");
            h.DeSpawn();
        }
        Game.Run("select", "tick 1");
    }

    static Human Hostile(float dx)
    {
        var una = Pawn("Una");
        var at = new Vector3I((int)(una.PositionWorld.X + dx), 0, (int)una.PositionWorld.Z);
        return World.Active.ActiveMap.SpawnHuman("Zed", Dec.Database<FactionDec>.Get("Raiders"), at);
    }

    [Fact]
    public void AuraSeatsUnderCommandPerkSharesAndPresenceAndLeavesWithTheOfficer()
    {
        try
        {
            Officer();
            Registry.TryTakePerk(Rec("Una")!.AgentId, "steady_hand", out _);
            // A dedicated NCO Drill Master brings the chain-of-command mood.
            Assert.Contains("Dedicated NCO", Game.Run("dev Assign selected as Drill Master"));
            // The presence moods are refreshed every 400 clock seconds; the aura scans every 15 ticks.
            Game.Run("tick 420");
            var tam = Pawn("Tam");
            Assert.Contains(AuraSpecs.UnderCommandDec, Traits(tam));
            Assert.Contains(Traits(tam), t => t.StartsWith("RankAndFile_PerkAura_", StringComparison.Ordinal));
            Assert.Contains("RankAndFile_Mood_CaptainPresent_Sergeant", Moods(tam));
            Assert.Contains("RankAndFile_Mood_ChainOfCommand", Moods(tam));
            // Undrafted, the officer projects nothing: the trait and the share leave on the next scan.
            Pawn("Una").Combat.IsDrafted = false;
            Game.Run("tick 30");
            Assert.DoesNotContain(AuraSpecs.UnderCommandDec, Traits(tam));
            Assert.DoesNotContain(Traits(tam), t => t.StartsWith("RankAndFile_PerkAura_", StringComparison.Ordinal));
        }
        finally { Gone(); Game.Run("tick 30"); }
    }

    [Fact]
    public void CommandRegeneratesByRankHalvedInCombatAndTheRallyCooldownRunsOut()
    {
        try
        {
            Officer();
            var r = Game.Run("key H");
            Assert.Contains("Una ordered Rally (−15 Command, +20 XP).", r);
            // On cooldown the deck's button is shut and the key does nothing.
            Assert.Contains("[RALLY   H   15] (disabled)", Game.Run("ui"));
            Assert.DoesNotContain("ordered Rally", Game.Run("key H"));
            // 600 ticks are 600 clock seconds: 6 of the mod's tuned seconds (100 clock seconds each).
            Rec("Una")!.CommandCurrent = 0;
            Game.Run("tick 600");
            double outOfCombat = Rec("Una")!.CommandCurrent;
            Assert.Contains("in-combat", Game.Run("dev Toggle in-combat"));
            Rec("Una")!.CommandCurrent = 0;
            Game.Run("tick 600");
            double inCombat = Rec("Una")!.CommandCurrent;
            Game.Run("dev Toggle in-combat");
            Assert.InRange(outOfCombat, 14, 16);
            Assert.InRange(inCombat, 6.5, 8.5);
            Game.Run("tick 1800");
            Assert.Contains("ordered Rally", Game.Run("key H"));
        }
        finally { Gone(); }
    }

    [Fact]
    public void TheDeckCastsTacticsThatReachTheSoldiersThroughTheCore()
    {
        Human? zed = null;
        try
        {
            Officer();
            string ui = Game.Run("ui");
            foreach (var s in new[] { "SERGEANT", "COMMAND", "[CAPTAIN SHEET]", "[SQUAD ROSTER]", "[SQUADS]", "[FIELD MANUAL]", "[FOCUS FIRE   F   8]", "[SET AMBUSH   K   18]" })
                Assert.Contains(s, ui);
            zed = Hostile(25);
            var tam = Pawn("Tam");

            var r = Game.Run("key F", "tick 1");
            Assert.Contains("focus fire on Zed", r);
            Assert.Contains("Una ordered Focus Fire (−8 Command, +8 XP).", r);
            Assert.True(tam.ActiveTask is TaskFight f && f.Target == zed);
            r = Game.Run("dev Max out selected officer", "key J", "tick 2");
            Assert.Contains("put a suppressing volley on Zed (10 s)", r);
            Assert.True(tam.ActiveTask is TaskFight v && v.Target == zed);

            // Set Ambush: the core holds their fire.
            r = Game.Run("dev Max out selected officer", "key K", "tick 2");
            Assert.Contains("Una's men hold fire (2)", r);
            Assert.IsType<TaskCombatIdle>(tam.ActiveTask);
            // The enemy inside the 10 m kill zone springs it.
            zed.PositionWorld = new Vector3(tam.PositionWorld.X + 8, 0, tam.PositionWorld.Z);
            Game.Run("tick 2");
            Assert.True(tam.ActiveTask is TaskFight sprung && sprung.Target == zed);

            // Fall Back to a marked point: they withdraw by bounds.
            var mark = new Vector3(10, 0, 30);
            float from = tam.PositionWorld.DistanceTo(mark);
            r = Game.Run("dev Max out selected officer", "key Z", "mouse left 10 30", "tick 300");
            Assert.Contains("fall back by bounds (2", r);
            Assert.True(tam.PositionWorld.DistanceTo(mark) < from - 2, "Tam fell back: " + tam.PositionWorld);

            // Guard Post on key K, pressed, then pressed again once off cooldown: it toggles.
            Game.Run("dev Open captain sheet", "tick 5", "click K #8", "tick 5", "key Escape", "tick 5", "select Una");
            r = Game.Run("dev Max out selected officer", "key K");
            Assert.Contains("Una's men hold their post (2)", r);
            r = Game.Run("tick 600", "key K");
            Assert.True(r.Contains("stand down from their post (2)"), r);

            // Without the core the orders that need it answer so, and nothing is spent.
            var table = (Dictionary<string, Func<object>>)AppDomain.CurrentDomain.GetData(Capabilities)!;
            var core = table[CoreKey];
            table.Remove(CoreKey);
            try
            {
                // Flank cast from the captain sheet's tactic list.
                r = Game.Run("tick 30", "dev Open captain sheet", "tick 5", "click FLANK", "tick 5", "key Escape", "tick 5");
                Assert.Contains("the Combat Core is not linked", r);
                Assert.Contains("Flank needs the AshForge Combat Core.", r);
            }
            finally { table[CoreKey] = core; }
            Assert.Contains("the Combat Core is linked", Game.Run("tick 30"));
        }
        finally
        {
            if (zed != null && zed.IsSpawned) zed.DeSpawn();
            Gone();
        }
    }

    [Fact]
    public void PatrolTakesTheMarkedRoundAndTheKeyAgainCallsItOff()
    {
        try
        {
            Officer();
            Game.Run("dev Open captain sheet", "tick 5", "click H #9", "tick 5", "key Escape", "tick 5", "select Una");
            Assert.Contains("Patrol: click at least two points", Game.Run("key H", "key H"));
            var r = Game.Run("mouse left 20 20", "mouse left 20 40", "key H");
            Assert.True(r.Contains("set out on a 2-point round (2)"), r + Game.Run("dev List squads"));
            var first = new Vector3(20, 0, 20);
            float before = Pawn("Tam").PositionWorld.DistanceTo(first);
            Game.Run("tick 300");
            Assert.True(Pawn("Tam").PositionWorld.DistanceTo(first) < before - 3, "Tam walks the round: " + Pawn("Tam").PositionWorld);
            Assert.Contains("come off patrol (2)", Game.Run("tick 300", "key H"));
        }
        finally { Gone(); }
    }

    // ---- the rules the jobs rest on ----

    [Fact]
    public void RegenStacksRankQuartermasterCombatAndTheCommandPost()
    {
        var sgt = new CaptainRecord("a", Rank.Sergeant);
        var cpt = new CaptainRecord("b", Rank.Captain);
        Assert.Equal(2.5, CommandPolicy.RegenPerSecond(sgt, false, false), 6);
        Assert.Equal(1.25, CommandPolicy.RegenPerSecond(sgt, true, false), 6);
        cpt.PerkIds.Add(CommandPolicy.QuartermasterPerk);
        Assert.Equal(3.5 * 1.5 * 0.5, CommandPolicy.RegenPerSecond(cpt, true, false), 6);
        Assert.Equal(3.5 * 1.5 * StructurePolicy.HqRegenFactor(true), CommandPolicy.RegenPerSecond(cpt, false, true), 6);
        Assert.Equal(0.0, CommandPolicy.RegenPerSecond(new CaptainRecord("c", Rank.None), false, true));
        Assert.Equal(30.0, CommandPolicy.MaxFor(sgt));
        Assert.Equal(0.0, CommandPolicy.MaxFor(null!));
    }

    [Fact]
    public void CastsAreRefusedShortOfCommandOnCooldownAndBelowRankAndCooldownsRunOut()
    {
        var rec = new CaptainRecord("a", Rank.Sergeant) { CommandCurrent = 30 };
        var cds = new CooldownSet();
        Assert.True(TacticEngine.TryCast(rec, TacticCatalog.Rally, cds, out _).Succeeded);
        Assert.Equal(15.0, rec.CommandCurrent);
        Assert.False(TacticEngine.CheckCast(rec, TacticCatalog.Rally, cds).Succeeded);
        cds.Advance(TacticCatalog.Rally.CooldownSeconds);
        Assert.True(TacticEngine.CheckCast(rec, TacticCatalog.Rally, cds).Succeeded);
        rec.CommandCurrent = 10;
        Assert.False(TacticEngine.CheckCast(rec, TacticCatalog.SuppressingVolley, cds).Succeeded);
        rec.CommandCurrent = 30;
        Assert.False(TacticEngine.CheckCast(rec, TacticCatalog.Charge, cds).Succeeded);

        var rally = new RallyBoost();
        rally.Cast("a");
        Assert.Equal(RallyBoost.Bonus, rally.BonusOf("a"));
        rally.Tick(RallyBoost.Seconds - 1);
        Assert.Equal(RallyBoost.Bonus, rally.BonusOf("a"));
        rally.Tick(2);
        Assert.Equal(0.0, rally.BonusOf("a"));
    }

    [Fact]
    public void TheAuraRadiusGrowsWithRankAndItsDiffEntersAndLeaves()
    {
        var cpl = AuraSpecs.For(new CaptainRecord("a", Rank.Corporal)).Radius;
        var cpt = AuraSpecs.For(new CaptainRecord("b", Rank.Captain)).Radius;
        Assert.True(cpl > 0 && cpt > cpl);
        Assert.Equal(0.0, AuraSpecs.For(new CaptainRecord("c", Rank.None)).Radius);
        var d = AuraField.Diff(new HashSet<string> { "x", "y" }, new HashSet<string> { "y", "z" });
        Assert.Equal(new[] { "x" }, d.Enter);
        Assert.Equal(new[] { "z" }, d.Leave);
    }
}
