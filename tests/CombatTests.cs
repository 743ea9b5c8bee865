/*
 * Checks the mod's combat features in two ways: live fights driven by example command lines on
 * Esme and Finn, read back from the log, the ui dump and dev reports, and direct calls on the pure
 * rule classes for suppression, engagements, veterancy, decorations and commissions. The live
 * tests share helpers. WithoutCore lifts a capability out of an AppDomain-wide table for the
 * length of an action. Hit lands damage through the game even with no-damage on. EndFight then
 * CleanUp return the colony to its start, and that order matters: EndFight kills and removes
 * hostiles first, then CleanUp undrafts, disbands, demotes and moves the pair back.
 */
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
    /// <summary>
    /// xUnit creates one instance per test, so every test starts from a fresh game.
    /// </summary>
    public CombatTests() => Game.Fresh();

    /// <summary>
    /// The table key that WithoutCore removes and restores.
    /// </summary>
    const string CoreKey = "ashforge.combat/core@1";

    static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);

    /// <summary>
    /// Any living human outside the player faction counts as hostile.
    /// </summary>
    static IEnumerable<Human> Hostiles() => Colony.Humans().Where(h => h.Faction != FactionDecOf.Player && !h.Health.IsDead);

    /// Puts Esme at (x, z) and Finn two metres east of her.
    static void Place(float x, float z)
    {
        // Setting PositionWorld moves them at once; no path is walked.
        Pawn("Esme").PositionWorld = new Godot.Vector3(x, 0, z);
        Pawn("Finn").PositionWorld = new Godot.Vector3(x + 2, 0, z);
    }

    /// <summary>
    /// Returns the 'Squad N' name from a 'created Squad N' log line, or an empty string when no
    /// line matches.
    /// </summary>
    static string Sq(string log) => Regex.Match(log, @"created (Squad \d+)").Groups[1].Value;

    /// How often each tactical node has fired this session, from the dev report.
    static Dictionary<string, int> Fired()
        => Regex.Matches(Game.Run("dev Tactical nodes"), @"(\w+)=(\d+)").ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));

    /// Near misses the projectile patches have credited this session, from the dev trigger.
    static int NearMisses() => int.Parse(Regex.Match(Game.Run("trigger nearmiss"), @"near misses: credited=(\d+)").Groups[1].Value);

    /// Runs <paramref name="act"/> with the combat-core mod's capability withdrawn (the mod's
    /// own nodes and suppression store run), then puts it back.
    static void WithoutCore(Action act)
    {
        // Reading Game.Session makes sure a session exists before the table is read.
        _ = Game.Session;
        // If the table or the key is absent, nothing is removed and nothing is restored
        // afterwards.
        var table = AppDomain.CurrentDomain.GetData("ashforge.native.capabilities") as Dictionary<string, Func<object>>;
        Func<object>? getter = null;
        if (table != null && table.TryGetValue(CoreKey, out getter)) table.Remove(CoreKey);
        // The 30 ticks before act let the game run with the capability gone before the action
        // relies on it.
        try { Game.Run("tick 30"); act(); }
        finally
        {
            // Only a getter that was actually removed is put back; the later 30 ticks let the game
            // run with it restored.
            if (getter != null) table![CoreKey] = getter;
            Game.Run("tick 30");
        }
    }

    /// Ends any fight: every hostile on the map dies, the engagement check closes it, and the
    /// bodies are cleared off the map.
    static string EndFight()
    {
        // Every live fight test turns no-damage on, so it is cleared before the hostiles are
        // killed.
        HealthTracker.debug_noDamage = false;
        // ToList takes a snapshot first, because each Kill changes what Hostiles() returns.
        foreach (var h in Hostiles().ToList()) h.Health.Kill();
        // 250 ticks let the engagement check close the fight. Its log is returned for checks such
        // as 'engagement over — won'.
        var r = Game.Run("tick 250");
        // This filter has no IsDead check, unlike Hostiles(), so the bodies are despawned as well.
        foreach (var h in Colony.Humans().Where(h => h.Faction != FactionDecOf.Player).ToList()) h.DeSpawn();
        return r;
    }

    /// <summary>
    /// Puts Esme and Finn back as they started: undrafted, out of any squad, without rank, and at
    /// their spot.
    /// </summary>
    static void CleanUp()
    {
        HealthTracker.debug_noDamage = false;
        foreach (var n in new[] { "Esme", "Finn" })
        {
            var h = Pawn(n);
            // Drafting is only switched when it is on, so an undrafted pawn is left alone.
            if (h.Combat.IsDrafted) h.Combat.IsDrafted = false;
            Game.Run("select " + n, "dev Disband selected's squad", "dev Demote / retire selected");
        }
        // Esme goes back to (28.5, 32.5) and Finn to (30.5, 32.5).
        Place(28.5f, 32.5f);
        Game.Run("select", "tick 1300"); // suppression wears off, the caught-in-the-open window passes

    }

    /// <summary>
    /// Needs a real raid. Each node's counter must rise above the session baseline taken at the
    /// start.
    /// </summary>
    [Fact]
    public void TheSixNodesAnswerTheGameAiInARealFight()
    {
        try
        {
            WithoutCore(() =>
            {
                var before = Fired();
                // A node missing from the report counts as 0, and counts from earlier tests in the
                // session are subtracted out.
                int Gain(string node) => Fired().GetValueOrDefault(node) - before.GetValueOrDefault(node);
                HealthTracker.debug_noDamage = true;
                // Esme becomes Corporal, the pair forms a squad and T drafts it, which the Finn
                // check confirms.
                Game.Run("select Esme", "dev Promote selected: Corporal", "select Esme Finn", "dev New squad from selection", "key T");
                Assert.True(Pawn("Finn").Combat.IsDrafted);
                Place(37.5f, 34.5f); // by the end of the ruined wall, in the open
                // Finn is moved 8 metres along z (42.5 − 34.5) from Esme, so HoldFormation has a
                // gap to act on.
                Pawn("Finn").PositionWorld = new Godot.Vector3(37.5f, 0, 42.5f);
                Game.Run("tick 60");
                Assert.True(Gain("HoldFormation") > 0);
                // 900 ticks let the raid arrive and the pair react. The log must show an officer
                // force and a SeekCover line.
                var r = Game.Run("dev Spawn a raid", "dev Form hostile officer force", "tick 900");
                Assert.Contains("hostile officer force formed", r);
                Assert.Matches(@"SeekCover: rt:\d+ exposed to \d → cover [\d.]+ tiles away", r);
                Assert.True(Gain("SeekCover") > 0);
                Assert.True(Gain("ScreenCaptain") > 0);
                Assert.Contains("instrumented 2 tree(s): Humanlike [squad nodes], HostileHumanlike [screen]", Game.Run("dev Tactical nodes"));

                // Esme goes 20 metres short of the last hostile along x, with Finn 2 metres past
                // her.
                var at = Hostiles().Last().PositionWorld;
                Place(at.X - 20, at.Z); // out in the open, short of the kill zone
                // Five stance cycles from Esme's starting stance come before the Ambush counter is
                // checked.
                Game.Run("select Esme", "dev Cycle stance", "dev Cycle stance", "dev Cycle stance", "dev Cycle stance", "dev Cycle stance");
                // Three suppress calls on Finn; in the readout test, two calls already reach
                // Pinned.
                Game.Run("select Finn", "dev Suppress selected", "dev Suppress selected", "dev Suppress selected", "tick 60");
                Assert.True(Gain("Ambush") > 0);
                Assert.True(Gain("Suppressed") > 0);
                r = EndFight();
                Assert.Contains("[fight] engagement over — won", r);

                // T undrafts. Esme, made Sergeant and Drill Master, leads Finn's drill for 120
                // ticks before it is ended.
                Game.Run("key T", "select Esme", "dev Promote selected: Sergeant", "dev Assign selected as Drill Master", "select Finn", "dev Begin drill", "tick 120", "dev End drill");
                Assert.True(Gain("DrillHold") > 0);
            });
        }
        finally { EndFight(); CleanUp(); }
    }

    /// <summary>
    /// Suppression rises 36 points per suppress call and decays over ticks. Then a raid catches
    /// Esme with no cover in reach, and the pinned-in-the-open latch, mood and shock must all show.
    /// </summary>
    [Fact]
    public void NearMissesPinAndDecayAndPinnedInTheOpenSeatsTheMoodAndShock()
    {
        try
        {
            WithoutCore(() =>
            {
                HealthTracker.debug_noDamage = true;
                Game.Run("select Esme Finn", "dev New squad from selection", "key T", "select Esme");
                Assert.Contains("Esme — squad Squad", Game.Run("dev Tactics readout"));
                Assert.Matches(@"suppression Shaken \(36%\)", Game.Run("dev Suppress selected", "dev Tactics readout"));
                Assert.Matches(@"suppression Pinned \(72%\)", Game.Run("dev Suppress selected", "dev Tactics readout"));
                // After 90 ticks the value has decayed from 72 but not to zero, so it must lie
                // from 1 to 71.
                int pct = int.Parse(Regex.Match(Game.Run("tick 90", "dev Tactics readout"), @"suppression \w+ \((\d+)%\)").Groups[1].Value);
                Assert.InRange(pct, 1, 71);

                // Out in the open, far from the wall, when a raid comes into sight: no cover in reach.
                int credited = NearMisses();
                var r = Game.Run("dev Spawn a raid");
                var at = Hostiles().Last().PositionWorld;
                // 14 metres short of the last hostile along x, away from the wall.
                Place(at.X - 14, at.Z);
                r += Game.Run("tick 120");
                Assert.Contains("no cover in reach → drops prone in place", r);
                Assert.Matches(@"caught in the open: rt:\d+ \(.*\) — discipline −0\.\d+ \(shock now 0\.\d+\)", r);
                Assert.Contains("[decor] latch: Esme pinned in the open.", r);
                // The latch also puts a timed mood effect on Esme.
                Assert.Contains(Pawn("Esme").Mood.TimedEffects.Keys, m => m.DecName == "RankAndFile_Mood_PinnedInOpen");
                Assert.True(NearMisses() > credited);
            });
        }
        finally { EndFight(); CleanUp(); }
    }

    /// <summary>
    /// Rank shifts the thresholds. With no rank, below 35 is calm, 35 is shaken and 70 is pinned,
    /// but a Corporal at 70 is only shaken.
    /// </summary>
    [Fact]
    public void SuppressionLevelsScaleWithRankAndDrilledMenShakeItOffFaster()
    {
        Assert.Equal(SuppressionLevel.Calm, SuppressionPolicy.LevelOf(34.9, Rank.None, 0));
        Assert.Equal(SuppressionLevel.Shaken, SuppressionPolicy.LevelOf(35, Rank.None, 0));
        Assert.Equal(SuppressionLevel.Pinned, SuppressionPolicy.LevelOf(70, Rank.None, 0));
        Assert.Equal(SuppressionLevel.Shaken, SuppressionPolicy.LevelOf(70, Rank.Corporal, 0));
        var st = new SuppressionState();
        // Seven near misses at 1 each reach the cap, and the value is held at
        // SuppressionPolicy.Max.
        for (int i = 0; i < 7; i++) SuppressionPolicy.AddNearMiss(st, 1);
        Assert.Equal(SuppressionPolicy.Max, st.Value);

        var t = new SuppressionTracker();
        // Two near misses each, which gives 36.
        t.AddNearMiss("green", 2); t.AddNearMiss("drilled", 2);
        t.DecayAll(1, id => id == "drilled" ? DrillEffects.SuppressionDecayMult(DrillFocus.FireAndCover) : DrillEffects.SuppressionDecayMult(null));
        // One second of decay at the undrilled multiplier takes exactly DecayPerSecond off 36.
        Assert.Equal(36 - SuppressionPolicy.DecayPerSecond, t.ValueOf("green"));
        // The FireAndCover drill multiplier makes the drilled man's value drop further in the same
        // second.
        Assert.True(t.ValueOf("drilled") < t.ValueOf("green"));
        // With no multiplier function, ten more seconds take green to 0, and it stays at 0.
        t.DecayAll(10);
        Assert.Equal(0, t.ValueOf("green"));
        Assert.Equal(SuppressionLevel.Calm, t.LevelOf("green", Rank.None, 0));
    }

    /// One colonist's combat record from the dev trigger: kills, downs, hits, dealt, taken, battles.
    static double[] Record(string name)
    {
        // Six figures are parsed, skipping hunts. Without a match it returns six zeros, so deltas
        // still compute.
        var m = Regex.Match(Game.Run("trigger record " + name), @"kills (\d+) downs (\d+) hunts \d+ hits (\d+) dealt ([\d.]+) taken ([\d.]+) battles (\d+)");
        // InvariantCulture makes dealt and taken parse with a dot decimal on any locale.
        return m.Success ? Enumerable.Range(1, 6).Select(i => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray() : new double[6];
    }

    /// <summary>
    /// Runs act with the console redirected and returns what was printed, for events raised outside
    /// Game.Run, such as deaths.
    /// </summary>
    static string Capture(Action act)
    {
        var old = Console.Out; var sw = new System.IO.StringWriter();
        Console.SetOut(sw);
        try { act(); } finally { Console.SetOut(old); }
        return sw.ToString();
    }

    /// One hit through the game's damage path, even while the no-damage switch keeps the fight harmless.
    static void Hit(Human victim, object? source, float amount, string part)
    {
        // The switch is restored to its earlier value in finally, even if Damage throws.
        bool was = HealthTracker.debug_noDamage;
        HealthTracker.debug_noDamage = false;
        // Bullet damage carries the given source, which may be null.
        try { victim.Health.Damage(new DamageData { Amount = amount, Type = global::Dec.Database<DamageTypeDec>.Get("Bullet"), Source = source!, HitPart = part }); }
        finally { HealthTracker.debug_noDamage = was; }
    }

    [Fact]
    public void TheDamageAndKillPatchesFillTheRecordClosedPerBattle()
    {
        try
        {
            HealthTracker.debug_noDamage = true;
            var esme0 = Record("Esme"); var finn0 = Record("Finn");
            Assert.Contains("[fight] engagement opened", Game.Run("dev Spawn a raid"));
            var raiders = Hostiles().Reverse().Take(2).ToList();
            // The source is Esme's primary weapon, or Esme herself if she holds none.
            object rifle = (object?)Pawn("Esme").Inventory.PrimaryWeapon ?? Pawn("Esme");
            Hit(raiders[0], rifle, 200, "LeftLeg");
            // Raider 1 takes 34 on the left leg and 22 twice on the right, enough to down him.
            foreach (var part in new[] { "LeftLeg", "RightLeg", "RightLeg" }) Hit(raiders[1], rifle, part == "LeftLeg" ? 34 : 22, part);
            Assert.True(raiders[1].Health.IsDowned);
            Hit(Pawn("Finn"), (object?)raiders[1].Inventory.PrimaryWeapon ?? raiders[1], 5, "LeftArm");
            var esme = Record("Esme");
            // The expected deltas are kills 1, downs 1, hits 4 (one plus three) and dealt 200 + 34
            // + 22 + 22 = 278.
            Assert.Equal(new[] { 1.0, 1, 4, 278 }, esme.Take(4).Zip(esme0, (a, b) => a - b));
            // Finn's taken figure rises by the 5 from the raider's hit.
            Assert.Equal(5, Record("Finn")[4] - finn0[4]);
            // Battles does not change while the engagement is open; it rises by one only after
            // EndFight closes it.
            Assert.Equal(esme0[5], esme[5]);
            var r = EndFight();
            Assert.Contains("[fight] engagement over — won", r);
            Assert.Equal(esme0[5] + 1, Record("Esme")[5]);
        }
        finally { EndFight(); CleanUp(); }
    }

    [Fact]
    public void EngagementsCreditTheSquadAVeteranUnitAndItsLoss()
    {
        var temps = new List<Human>();
        try
        {
            var sq = Sq(Game.Run("select Esme Finn", "dev New squad from selection"));
            // Two staged wins give the squad 2 engagements. A third, lost, still counts and makes
            // it a veteran unit at 3, and a fourth shows 4.
            var r = Game.Run("select Esme", "dev Stage an engagement", "dev Stage an engagement");
            Assert.Contains("[fight] staged engagement for " + sq + " (dev).", r);
            Assert.Contains("[fight] engagement over — won, committed 2", r);
            Assert.Contains("[fight] " + sq + " came through it (2 engagement(s)).", r);
            r = Game.Run("dev Stage a LOST engagement");
            Assert.Contains("[fight] engagement over — lost", r);
            Assert.Contains("[dispatch] VETERAN UNIT — " + sq + " has earned its name — 3 engagements together.", r);
            Assert.Contains("(4 engagement(s), veteran unit)", Game.Run("dev Stage a LOST engagement"));

            // A veteran unit whose every man dies is lost.
            var map = World.Active.HomeMap;
            // Uli and Vik are spawned at x 20 and 21 on z = 20.
            foreach (var n in new[] { "Uli", "Vik" }) temps.Add(map.SpawnHuman(n, FactionDecOf.Player, new Godot.Vector3I(20 + temps.Count, 0, 20)));
            var lost = Sq(Game.Run("select Uli Vik", "dev New squad from selection"));
            // Three staged engagements make the pair a veteran unit before they die.
            Game.Run("select Uli", "dev Stage an engagement", "dev Stage an engagement", "dev Stage an engagement");
            // The kills happen outside Game.Run, so Capture collects the UNIT LOST dispatch the
            // deaths print.
            r = Capture(() => { foreach (var t in temps) t.Health.Kill(); });
            Assert.Contains("[dispatch] UNIT LOST — " + lost, r);
        }
        finally
        {
            foreach (var t in temps) t.DeSpawn();
            CleanUp();
        }
    }

    [Fact]
    public void AnEngagementsEndAwardsDecorationsAndATendThatSavesAManIsALifesaver()
    {
        try
        {
            var sq = Sq(Game.Run("select Esme Finn", "dev New squad from selection"));
            var before = Game.Run("select Esme", "dev Tactics readout");
            // A staged engagement ends at once, so its awards appear in the same output.
            var r = Game.Run("dev Stage an engagement");
            Assert.Contains("[dispatch] DECORATIONS · " + sq.ToUpperInvariant() + " — ", r);
            Assert.Matches(@"\[history\] " + sq + ": (Battle honour|.* for Esme)", r);
            Assert.Matches(@"\[decor\] " + sq + ": Esme: Combat Action", r);
            Assert.Contains("DISPATCH  ·  DECORATIONS · " + sq.ToUpperInvariant(), Game.Run("ui"));
            // Esme's card shows them on its RECORD page (the card keeps its page: back to TACTICAL).
            var card = Game.Run("trigger card Esme", "tick 1", "click RECORD", "ui", "click TACTICAL", "key Escape", "tick 2");
            Assert.Contains("DECORATIONS\n", card);
            Assert.DoesNotContain("No decorations yet", card);

            // Finn goes down; Esme, of his squad, tends him and he gets back on his feet.
            var finn = Pawn("Finn");
            // Worked example: from 100 health, need is 72, which lands 36 on each leg.
            float need = finn.Health.CurrentHealth - 28; // just under the downing line
            Hit(finn, null, need / 2, "LeftLeg"); Hit(finn, null, need / 2, "RightLeg");
            Assert.True(finn.Health.IsDowned);
            // Esme is given a tend task on Finn; the 2400 ticks let her reach and treat him and
            // let him get up.
            Pawn("Esme").Tasks.Enqueue(new TaskTendInjuries(Pawn("Esme"), finn), true);
            r = Game.Run("tick 2400");
            Assert.Contains("[decor] latch: Esme treated Finn (down).", r);
            Assert.False(finn.Health.IsDowned);
            Assert.Contains("Lifesaver: Esme", r);
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void AnNcoWhoCameThroughPinnedEarnsAFieldCommission()
    {
        try
        {
            WithoutCore(() =>
            {
                HealthTracker.debug_noDamage = true;
                // The squad is drafted with T; Esme's Corporal rank makes her the NCO judged when
                // the fight ends.
                var sq = Sq(Game.Run("select Esme", "dev Promote selected: Corporal", "select Esme Finn", "dev New squad from selection", "key T"));
                Game.Run("dev Spawn a raid");
                var at = Hostiles().Last().PositionWorld;
                Place(at.X - 14, at.Z);
                // 120 ticks 14 metres short of the raid, in the open, latch Esme as pinned.
                Assert.Contains("[decor] latch: Esme pinned in the open.", Game.Run("tick 120"));
                var r = EndFight();
                // The judged facts must show she lived, stayed standing, did not break and was
                // pinned.
                Assert.Contains("[commission] judged Corporal Esme: alive=True standing=True broke=False pinned=True", r);
                Assert.Contains("Corporal Esme fought on pinned down and came through standing — +300 Captaincy XP", r);
                Assert.Contains("[history] " + sq + ": ", r);
                var ui = Game.Run("ui");
                // The dispatch header locates this commission's entry in the dump.
                int at2 = ui.IndexOf("DISPATCH  ·  FIELD COMMISSION · " + sq.ToUpperInvariant(), StringComparison.Ordinal);
                Assert.True(at2 >= 0);
                // OPEN buttons are numbered in dump order: with two [OPEN] markers before the
                // header, this one is OPEN #3.
                int n = Regex.Matches(ui[..at2], Regex.Escape("[OPEN]")).Count + 1;
                ui = Game.Run("click OPEN #" + n, "ui");
                Assert.Matches(@"CAPTAIN SHEET · CORPORAL\n\s+Esme", ui);
                Game.Run("key Escape");
            });
        }
        finally { EndFight(); CleanUp(); }
    }

    [Fact]
    public void AnEngagementIsGradedWonOrLostAndOnlyFightsWithSurvivorsMakeVeterans()
    {
        var e = new EngagementTracker();
        e.OnFriendlyDied(true); // no fight yet: not counted
        // The tracker is reused for a second fight after End, which shows that End resets it.
        e.Begin(4, 3, false, false, true);
        // Hostile strength keeps the highest count noted (7, not the later 2), and committed sets
        // friendly strength to 6. One death is counted.
        e.NoteHostiles(7); e.NoteHostiles(2); e.NoteCommitted(6); e.OnFriendlyDied(true);
        var won = e.End(true);
        Assert.False(e.Active);
        // Won against 7 is a major fight, and the death noted with true leaves
        // PlayerCaptainSurvived false.
        Assert.True(won.Won && won.MajorFight && !won.PlayerCaptainSurvived);
        Assert.Equal((6, 7, 1), (won.FriendlyStrength, won.HostileStrength, won.FriendlyCasualties));
        e.Begin(2, 2, false, false, true);
        var lost = e.End(false);
        // A 2 vs 2 loss is neither won nor major, and with no deaths the captain survived.
        Assert.False(lost.Won || lost.MajorFight);
        Assert.True(lost.PlayerCaptainSurvived);
        Assert.Equal(0, lost.FriendlyCasualties);

        // Counts and Graduates are checked on their own, with their flag pairs as given.
        Assert.True(VeterancyPolicy.Counts(false, true));
        Assert.False(VeterancyPolicy.Counts(true, false));
        Assert.False(VeterancyPolicy.Graduates(2, false));
        Assert.True(VeterancyPolicy.Graduates(4, false));
        Assert.False(VeterancyPolicy.Graduates(3, true));
    }

    [Fact]
    public void AwardRulesGiveRibbonsMedalsOnceAndNumberedHonours()
    {
        // The records and squad decorations persist across all three calls, so once-only awards
        // and numbered honours can show.
        var recs = new Dictionary<string, ServiceRecord> { ["a"] = new(), ["b"] = new() };
        var squad = new SquadDecorations();
        SquadFacts Fight(bool won, int hostile) => new SquadFacts
        {
            SquadId = "s", SquadName = "Squad 9", When = "DAY 2", Won = won, Major = hostile >= 6, Friendly = 2, Hostile = hostile,
            Members =
            {
                new MemberFacts { Id = "a", Name = "A", Alive = true, Standing = true, IsCaptain = true, KilledEnemyOfficer = true, TotalKills = 21, LongestKillTiles = 40 },
                new MemberFacts { Id = "b", Name = "B", Alive = true, DownedThisFight = true },
            },
        };
        // First win against 6 hostiles, which makes it major. Awards list A, then B, then the
        // squad's.
        var first = DecorationRules.AfterEngagement(Fight(true, 6), id => recs[id], squad).Select(a => a.ToString()).ToList();
        Assert.Equal(new[]
        {
            "A: Combat Action", "A: Marksman", "A: Marksman (x2)", "A: Sharpshooter", "A: Ash Cross", "A: Iron Line", "A: Last Standing",
            "B: Combat Action", "B: Wound Ribbon", "B: Iron Line", "Squad 9: No One Left Behind", "Squad 9: DAY 2 · HELD 2 VS 6",
        }, first.Select(x => x.Replace(DecorationCatalog.Get("last_standing").Name, "Last Standing")));
        var second = DecorationRules.AfterEngagement(Fight(true, 6), id => recs[id], squad).Select(a => a.ToString()).ToList();
        // Iron Line goes to a man only once.
        Assert.DoesNotContain("A: Iron Line", second);
        // The same honour again gets a number: (II).
        Assert.Contains("Squad 9: DAY 2 · HELD 2 VS 6 (II)", second);
        // A loss against 3 still gives captain A Command, but no HELD honour and no Ash Cross.
        var third = DecorationRules.AfterEngagement(Fight(false, 3), id => recs[id], squad).Select(a => a.ToString()).ToList();
        Assert.Contains("A: Command", third);
        Assert.DoesNotContain(third, a => a.Contains("HELD") || a.Contains("Ash Cross"));
    }

    [Fact]
    public void FieldCommissionDeedsGoToTheFirstThatAppliesAfterAWin()
    {
        var f = new CommissionFacts { Alive = true, Standing = true, Pinned = true, KilledEnemyOfficer = true, SquadOthers = 3, OthersLost = 2 };
        // Deeds are checked in order, and the first that applies wins: the officer kill comes
        // before holding through a rout.
        Assert.Equal(CommissionDeed.OfficerKill, FieldCommission.DeedOf(f, true));
        // No deed counts without a win.
        Assert.Equal(CommissionDeed.None, FieldCommission.DeedOf(f, false));
        f.KilledEnemyOfficer = false;
        // With no officer kill, 2 of 3 others lost is held through rout.
        Assert.Equal(CommissionDeed.HeldThroughRout, FieldCommission.DeedOf(f, true));
        f.OthersLost = 1;
        // With only 1 of 3 lost, it falls through to SurvivedPinned.
        Assert.Equal(CommissionDeed.SurvivedPinned, FieldCommission.DeedOf(f, true));
        f.Standing = false;
        // A man not standing gets None.
        Assert.Equal(CommissionDeed.None, FieldCommission.DeedOf(f, true));
        f.Standing = true; f.Broke = true;
        // A man who broke gets None, even when standing.
        Assert.Equal(CommissionDeed.None, FieldCommission.DeedOf(f, true));
        // Citation gives the phrase the fight log prints after the NCO's name.
        Assert.Equal("fought on pinned down and came through standing", FieldCommission.Citation(CommissionDeed.SurvivedPinned));
    }
}
