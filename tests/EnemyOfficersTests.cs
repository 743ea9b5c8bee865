using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Example;
using Xunit;

namespace RankAndFile.Tests;

/// Enemy officers, their retinues and morale breaks, and the links to the other mods (the example
/// loads their stand-ins from stubs/: mental states, ties, captives). Each test raises its own
/// raid and takes it off the map again.
public class EnemyOfficersTests
{
    public EnemyOfficersTests() => Game.Fresh();

    const string Capabilities = "ashforge.native.capabilities", MindSurface = "ashforge.mind/mental-state@1";

    static List<Human> Hostiles() => Colony.Humans().Where(h => h.Faction != FactionDecOf.Player).ToList();
    static bool Has(Human h, string trait) => h.Traits.GetAllTraits().Any(t => t.DecName == trait);

    // The raiders die (so the mod's forces see them fall) and leave the map.
    static void ClearRaid()
    {
        foreach (var h in Hostiles()) { if (!h.Health.IsDead) h.Health.Kill(); h.Destroy(); }
        Game.Run("tick 130");
    }

    // Three raids on the map, formed into one force; its officer killed, sweeps until some break.
    static string RaidOfficerKilledAndSwept() => RaidOfficerKilledAndSwept(out _);
    static string RaidOfficerKilledAndSwept(out Human officer)
    {
        ClearRaid();
        var r = Game.Run("dev Spawn a raid", "dev Spawn a raid", "dev Spawn a raid", "dev Form hostile officer force");
        Assert.Contains("total=12.", r);
        Assert.Contains("kitted the retinue — officer + 2IC + 2 guard(s)", r);
        // He falls in the fight.
        officer = Hostiles().Single(h => Has(h, "RankAndFile_EnemyOfficer"));
        officer.Health.Kill();
        r = "";
        for (int i = 0; i < 30 && !r.Contains("[officer] morale sweep:"); i++) r += Game.Run("dev Run hostile morale sweep now");
        Assert.Matches(@"\[officer\] morale sweep: \d+ fled, \d+ berserk, \d+ held \(of \d+ checked\)\.", r);
        return r;
    }

    [Fact]
    public void ALargeRaidFieldsAKittedOfficerWhoseDeathBreaksHisMenThroughMentalStates()
    {
        try
        {
            var r = RaidOfficerKilledAndSwept(out var officer);
            var hostiles = Hostiles();
            Assert.Equal(3, hostiles.Count(h => Has(h, "RankAndFile_EliteGuard")));
            // Kitted with the best armour the game has (plate, and the helmet), which he and his guards wear.
            foreach (var h in hostiles.Where(h => Has(h, "RankAndFile_EliteGuard")).Append(officer))
                Assert.Equal(new[] { "LeatherHelmet", "PlateArmor" }, h.Inventory.EquippedApparel.Select(a => a.ApparelDec.DecName).Intersect(new[] { "PlateArmor", "LeatherHelmet", "FlakVest" }).OrderBy(x => x));
            // The mental-states mod takes the breaks: panicked or berserk by its own states.
            Assert.Matches(@"breaks and runs \(Mental States: Panicked\)\.|loses it — berserk \(Mental States\)\.", r);
            Assert.Contains(hostiles, h => h.Mental.State?.DecName is "Mind_Panicked" or "Mind_Berserk");
        }
        finally { ClearRaid(); }
    }

    [Fact]
    public void ALaterRaidFormsItsForceOnlyOfTheNewcomers()
    {
        try
        {
            ClearRaid();
            var officers = (EnemyOfficerDriver)typeof(RankAndFileMod).GetField("_officers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(RecordsDev.Mod)!;
            int before = officers.Forces.Count;
            for (int i = 0; i < 20 && officers.Forces.Count < before + 2; i++) Game.Run("dev Spawn a raid");
            var ids = officers.Forces.Skip(before).SelectMany(f => f.Members.Select(m => m.Id)).ToList();
            Assert.True(ids.Count > 0 && ids.Count == ids.Distinct().Count(), string.Join(",", ids));
        }
        finally { ClearRaid(); }
    }

    [Fact]
    public void WithoutTheMentalStatesModTheBreaksUseTheGamesOwnStates()
    {
        var table = (Dictionary<string, Func<object>>)AppDomain.CurrentDomain.GetData(Capabilities)!;
        var mind = table[MindSurface];
        try
        {
            table.Remove(MindSurface);
            var r = RaidOfficerKilledAndSwept();
            Assert.True(Regex.IsMatch(r, @"breaks and runs \((mental state — it will hold|task only — the tree may outvote it)\)\.|loses it — berserk\."), r);
            Assert.DoesNotContain("Mental States", r);

            // The standalone berserk state: its worker sends the man at the nearest living human.
            var dec = Dec.Database<MentalStateDec>.Get("RankAndFile_StandaloneBerserk");
            Assert.Equal(typeof(MentalStateWorker_Berserk), dec.Worker);
            var man = Hostiles().First(h => !h.IsDeadOrDowned && !h.Mental.InMentalState);
            man.Mental.StartMentalState(dec);
            Game.Run("tick 1");
            var target = Assert.IsType<TaskFight>(man.ActiveTask).Target;
            Assert.Equal(Colony.Humans().Where(h => h != man && !h.IsDeadOrDowned).Min(h => (h.PositionWorld - man.PositionWorld).Length()),
                (target.PositionWorld - man.PositionWorld).Length(), 3);
        }
        finally { table[MindSurface] = mind; ClearRaid(); }
    }

    [Fact]
    public void CaptivesOfTheCaptivesModCountAsCapturedAndInterrogated()
    {
        try
        {
            ClearRaid();
            Assert.Contains("hostile officer force formed", Game.Run("dev Spawn a raid", "dev Spawn a raid", "dev Form hostile officer force"));
            // Beaten down before the test's ticks run, so they hurt no one meanwhile.
            var blunt = Dec.Database<DamageTypeDec>.Get("Blunt");
            foreach (var h in Hostiles())
                for (int i = 0; i < 60 && !h.IsDeadOrDowned; i++) h.Health.Damage(new DamageData { Amount = 2f, Type = blunt });
            var r = Game.Run("trigger chainstest");
            Assert.Matches(@"chainstest OFFICER \S+: downed=True dead=False captured=True unrecruitable=True → mode after asking for Recruit: Hold", r);
            // A raider is recruited unless he too led a raid.
            Assert.Matches(@"chainstest RAIDER \(control\) \S+: downed=True dead=False captured=True (unrecruitable=False → mode after asking for Recruit: Recruit|unrecruitable=True → mode after asking for Recruit: Hold)", r);
            Assert.Contains("[dev] interrogate: 2 captive(s) set; 2 now under interrogation.", Game.Run("trigger interrogate"));
        }
        finally { ClearRaid(); }
    }

    [Fact]
    public void ForceSizesRetinuesAndBreakOddsFollowTheRules()
    {
        var rules = new OfficerRuleset();
        Assert.Equal(0, OfficerSpawn.TierFor(7, rules));
        Assert.Equal(2, OfficerSpawn.TierFor(20, rules));
        Assert.Equal(4, OfficerSpawn.TierFor(100, rules));
        Assert.Equal(0, OfficerSpawn.Chance(7, rules));
        Assert.Equal(0.24, OfficerSpawn.Chance(8, rules), 6);
        Assert.Equal(0.6, OfficerSpawn.Chance(40, rules));
        Assert.True(OfficerSpawn.ShouldSpawn(8, 0.2, rules));
        Assert.False(OfficerSpawn.ShouldSpawn(8, 0.3, rules));
        Assert.False(OfficerSpawn.FieldsStandard(3, rules));
        Assert.True(OfficerSpawn.FieldsStandard(4, rules));

        var plan = RetinuePlanner.For(2, rules);
        Assert.Equal((4, true, 2), (plan.EliteCount, plan.HasSecond, plan.GearTier));
        Assert.Equal(6, RetinuePlanner.For(9, rules).EliteCount);
        Assert.Equal(2, RetinuePlanner.For(-3, rules).EliteCount);
        Assert.False(RetinuePlanner.For(1, new OfficerRuleset { SecondFromTier = 2 }).HasSecond);

        // Who commands and what the colours did decide the penalty.
        Assert.Equal(0, HostileMorale.Penalty(new MoraleContext(true, true, 0, ColoursState.Standing)));
        Assert.Equal(0.25, HostileMorale.Penalty(new MoraleContext(false, true, 0, ColoursState.Standing)));
        Assert.Equal(0.85, HostileMorale.Penalty(new MoraleContext(false, true, 0, ColoursState.Lost)), 6);
        Assert.Equal(1, HostileMorale.Penalty(new MoraleContext(false, false, 0, ColoursState.Lost)));
        Assert.False(HostileMorale.NeedsChecks(new MoraleContext(true, true, 0.9)));
        Assert.True(HostileMorale.NeedsChecks(new MoraleContext(true, true, 0, ColoursState.Lost)));
        Assert.True(HostileMorale.RunningOnSecond(new MoraleContext(false, true, 0)));
        Assert.Equal(1, new MoraleContext(false, false, 3).CasualtyFraction);

        // A green man breaks more easily than a veteran guard; the cap binds; the top of the band goes berserk.
        var lost = new MoraleContext(false, false, 0.5);
        Assert.Equal(0.5 * 0.5 + 0.45 - 0.4 * 0.15, BreakCheck.Chance(lost, 0.15, false, rules), 6);
        Assert.Equal(0.5 * 0.5 + 0.45 - 0.4 * 0.85 - 0.15, BreakCheck.Chance(lost, 0.85, true, rules), 6);
        Assert.Equal(0, BreakCheck.Chance(new MoraleContext(true, true, 0), 2, true, rules));
        Assert.Equal(0.95, BreakCheck.Chance(lost, -1, false, new OfficerRuleset { BreakBase = 1 }));
        Assert.Equal(BreakOutcome.Flee, BreakCheck.Resolve(0.4, 0.33, rules));
        Assert.Equal(BreakOutcome.Berserk, BreakCheck.Resolve(0.4, 0.35, rules));
        Assert.Equal(BreakOutcome.Hold, BreakCheck.Resolve(0.4, 0.4, rules));
    }
}
