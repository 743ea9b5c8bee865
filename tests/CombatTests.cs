using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Example;
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// Combat: the tactical nodes in the game's behaviour trees, suppression, the combat record,
/// engagements and veterancy, decorations and field commissions, driven through the example's
/// lines on Esme and Finn (this area's colonists). Fights run with the game's no-damage switch
/// on, so the shared colony survives them; each test ends its fight and undoes what it set up.
public class CombatTests
{
    const string CoreKey = "ashforge.combat/core@1";

    static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);

    static IEnumerable<Human> Hostiles() => Colony.Humans().Where(h => h.Faction != FactionDecOf.Player && !h.Health.IsDead);

    static string Sq(string log) => Regex.Match(log, @"created (Squad \d+)").Groups[1].Value;

    /// How often each tactical node has fired this session, from the dev report.
    static Dictionary<string, int> Fired()
        => Regex.Matches(Game.Run("dev Tactical nodes"), @"(\w+)=(\d+)").ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));

    /// Runs <paramref name="act"/> with the combat-core mod's capability withdrawn (the mod's
    /// own nodes and suppression store run), then puts it back.
    static void WithoutCore(Action act)
    {
        _ = Game.Session;
        var table = AppDomain.CurrentDomain.GetData("ashforge.native.capabilities") as Dictionary<string, Func<object>>;
        Func<object>? getter = null;
        if (table != null && table.TryGetValue(CoreKey, out getter)) table.Remove(CoreKey);
        try { Game.Run("tick 30"); act(); }
        finally
        {
            if (getter != null) table![CoreKey] = getter;
            Game.Run("tick 30");
        }
    }

    /// Ends any fight: every hostile on the map dies and the engagement check closes it.
    static string EndFight()
    {
        HealthTracker.debug_noDamage = false;
        foreach (var h in Hostiles().ToList()) h.Health.Kill();
        return Game.Run("tick 250");
    }

    static void CleanUp()
    {
        HealthTracker.debug_noDamage = false;
        foreach (var n in new[] { "Esme", "Finn" })
        {
            var h = Pawn(n);
            if (h.Combat.IsDrafted) h.Combat.IsDrafted = false;
            Game.Run("select " + n, "dev Disband selected's squad", "dev Demote / retire selected");
        }
        Game.Run("select", "tick 1");
    }

    [Fact]
    public void TheSixNodesAnswerTheGameAiInARealFight()
    {
        try
        {
            WithoutCore(() =>
            {
                var before = Fired();
                int Gain(string node) => Fired().GetValueOrDefault(node) - before.GetValueOrDefault(node);
                HealthTracker.debug_noDamage = true;
                Game.Run("select Esme", "dev Promote selected: Corporal", "select Esme Finn", "dev New squad from selection", "key T");
                Assert.True(Pawn("Finn").Combat.IsDrafted);
                var r = Game.Run("dev Spawn a raid", "dev Form hostile officer force", "tick 900");
                Assert.Contains("hostile officer force formed", r);
                Assert.Matches(@"SeekCover: rt:\d+ exposed to \d → cover [\d.]+ tiles away", r);
                Assert.True(Gain("SeekCover") > 0);
                Assert.True(Gain("ScreenCaptain") > 0);
                Assert.True(Gain("HoldFormation") > 0);
                Assert.Contains("instrumented 2 tree(s): Humanlike [squad nodes], HostileHumanlike [screen]", Game.Run("dev Tactical nodes"));

                Game.Run("select Esme", "dev Cycle stance", "dev Cycle stance", "dev Cycle stance", "dev Cycle stance", "dev Cycle stance");
                Game.Run("select Finn", "dev Suppress selected", "dev Suppress selected", "tick 60");
                Assert.True(Gain("Ambush") > 0);
                Assert.True(Gain("Suppressed") > 0);
                r = EndFight();
                Assert.Contains("[fight] engagement over — won", r);

                Game.Run("key T", "select Esme", "dev Promote selected: Sergeant", "dev Assign selected as Drill Master", "select Finn", "dev Begin drill", "tick 120", "dev End drill");
                Assert.True(Gain("DrillHold") > 0);
            });
        }
        finally { EndFight(); CleanUp(); }
    }
}
