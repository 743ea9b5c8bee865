/*
 * Drives the officer system two ways: end to end, by feeding command lines to Game.Run on the live
 * session's colonists and searching the text it returns, and directly, by calling the rule classes
 * with plain numbers. The live tests reach the running RankAndFileMod and its private
 * CaptainRegistry through reflection, and read a colonist's CaptainRecord by an id built from the
 * object's identity hash. Each live test does its work inside try/finally and calls CleanUp, so
 * drafting, squads, ranks and open sheets do not carry over into later tests. The ordering
 * matters: select a colonist, then promote, then act on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Worlds;
using Example;
using Godot;
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// Officers: ranks, caps and XP, research, the captain sheet, perks and respec, captain loss and
/// succession — driven through the example's lines on Ada and Bram (this area's colonists); each
/// test undrafts, disbands and retires what it set up.
public class OfficersTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Game.Fresh runs before each one.
    /// </summary>
    public OfficersTests() => Game.Fresh();

    /// <summary>
    /// First throws when no colonist has that name, so a missing colonist fails the test at once
    /// rather than yielding null.
    /// </summary>
    internal static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);

    /// <summary>
    /// Asserts compare traits by their DecName strings, not by object.
    /// </summary>
    internal static IEnumerable<string> Traits(Human h) => h.Traits.GetAllTraits().Select(t => t.DecName);

    /// The mod instance the loader made (the target of its scheduled ticks) and its officer roster.
    internal static RankAndFileMod Mod
    {
        get
        {
            var ctx = Game.Session.Mod;
            // The instance is not exposed directly. The session's mod context keeps a private
            // Schedules field of (int, Action) pairs, and the first action whose delegate target
            // is a RankAndFileMod gives the instance. If the field is renamed or holds another
            // element type, the reflection or the Cast throws.
            var schedules = (System.Collections.IEnumerable)ctx.GetType().GetField("Schedules", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ctx)!;
            return schedules.Cast<(int, Action)>().Select(s => s.Item2.Target).OfType<RankAndFileMod>().First();
        }
    }

    /// <summary>
    /// Reads the mod's private _registry field, so tests see the same registry that the commands
    /// change.
    /// </summary>
    internal static CaptainRegistry Registry
        => (CaptainRegistry)typeof(RankAndFileMod).GetField("_registry", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Mod)!;

    /// <summary>
    /// The key is "rt:" plus RuntimeHelpers.GetHashCode, the identity hash of the Human object,
    /// which ignores any GetHashCode override. Null means the pawn holds no record, as after a
    /// refused promotion or a retire.
    /// </summary>
    internal static CaptainRecord? Rec(string name)
        => Registry.TryGet("rt:" + RuntimeHelpers.GetHashCode(Pawn(name)), out var r) ? r : null;

    /// <summary>
    /// Leaves Ada and Bram undrafted, out of any squad and without rank, closes any captain sheet,
    /// and clears the selection. It is safe to call when nothing was set up, and the death test
    /// also calls it first.
    /// </summary>
    internal static void CleanUp()
    {
        // The Session getter is read only for its effect, and the value is discarded.
        _ = Game.Session;
        foreach (var n in new[] { "Ada", "Bram" })
        {
            var h = Pawn(n);
            // Drafting is cleared on the Combat component itself, before the disband and retire
            // commands run.
            if (h.Combat.IsDrafted) h.Combat.IsDrafted = false;
            Game.Run("select " + n, "dev Disband selected's squad", "dev Demote / retire selected");
        }
        // At most three Escape presses while a sheet title is in the UI dump, so a sheet that will
        // not close cannot loop forever.
        for (int i = 0; i < 3 && Game.Run("ui").Contains("CAPTAIN SHEET ·"); i++) Game.Run("key Escape", "tick 5");
        // A bare "select" clears the selection; the first assert below depends on exactly that
        // state.
        Game.Run("select", "tick 1");
    }

    [Fact]
    public void PromotionSeatsTheSignatureXpLevelsAndTheCaptainCapHolds()
    {
        try
        {
            // With nothing selected, the promote command refuses with this message and creates no
            // record.
            Assert.Contains("select one of your colonists first.", Game.Run("select", "dev Promote selected: Sergeant"));
            // The two XP commands have different wording. The asserts pin 1000 XP as level 0 → 2,
            // then 500 more as reaching level 3.
            var r = Game.Run("select Ada", "dev Promote selected: Sergeant", "dev +1000 Captaincy XP", "dev Grant Captaincy XP +500", "dev List officers");
            Assert.Contains("Ada promoted to Sergeant.", r);
            Assert.Contains("Ada +1000 Captaincy XP: level 0 → 2", r);
            Assert.Contains("Ada +500 Captaincy XP → level 3", r);
            Assert.Contains("Sergeant — id=rt:", r);
            // Promotion also seats a signature trait on the pawn.
            Assert.Contains("RankAndFile_CaptainSignature", Traits(Pawn("Ada")));
            Assert.Contains("Ada: Sergeant, level 20", Game.Run("dev Max out selected officer"));

            // One captain per 8 colonists once Officer Commission is researched: the 8 give one.
            r = Game.Run("dev Complete Officer Commission", "dev Promote selected: Captain", "select Bram", "dev Promote selected: Captain");
            // With the research done, the live colony's count allows exactly one captain. Ada
            // takes it, so Bram's promotion is refused and he gets no record.
            Assert.Contains("Ada promoted to Captain. (1/1 captains)", r);
            Assert.Contains("promotion refused — 1/1 captains", r);
            Assert.Equal(Rank.Captain, Rec("Ada")!.Rank);
            Assert.Null(Rec("Bram"));
            // Retiring the only captain frees the slot, which the message reports.
            Assert.Contains("Ada (Captain) retired — slot freed.", Game.Run("select Ada", "dev Demote / retire selected"));
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void FieldCommandResearchTightensTheRatioOnTheNextResearchTick()
    {
        // The Session getter is read first, so World.Active is ready for the map lookup.
        _ = Game.Session;
        var map = World.Active.ActiveMap;
        // Enough colonists that one captain per 6 gives more than one per 8.
        int n = Colony.Humans().Count(h => h.Faction == FactionDecOf.Player), k = 0;
        while ((n + k) / 6 == (n + k) / 8) k++;
        // The extra colonists are placed two cells apart from x = 10, so they do not stack on one
        // cell.
        var extra = Enumerable.Range(0, k).Select(i => map.SpawnHuman("Rec" + i, FactionDecOf.Player, new Vector3I(10 + 2 * i, 0, 50))).ToList();
        try
        {
            // "tick 120" lets a research tick pass, since the tighter ratio only applies after
            // one.
            var r = Game.Run("select Ada", "dev Promote selected: Corporal", "dev Complete Officer Commission", "dev Complete Field Command", "tick 120", "dev List officers");
            Assert.Contains("FieldCommand completed via the game's ResearchManager (IsTechUnlocked=True", r);
            Assert.Contains(World.Active.ResearchManager.Completed, d => d.DecName == "FieldCommand");
            // The officer list shows the captain cap as "/cap", and that cap must be the one-per-6
            // figure.
            Assert.Contains("/" + (n + k) / 6 + ", NCOs", r);
            Assert.Contains("colonists=" + (n + k), r);
            // The toggle's message is checked, then the second toggle sets the research back to
            // how the test found it.
            Assert.Contains("Officer Commission research", Game.Run("dev Toggle Officer Commission research"));
            Game.Run("dev Toggle Officer Commission research");
        }
        finally
        {
            // Spawned extras are despawned before CleanUp, so later tests count the usual colony.
            foreach (var h in extra) h.DeSpawn();
            CleanUp();
        }
    }

    [Fact]
    public void CaptainSheetOpensFromDevDeckAndBarActsAndEscapeCloses()
    {
        try
        {
            // Escape presses clear the welcome page or other panels first, so the UI dump shows
            // only the sheet.
            CloseWindows();
            Game.Run("select Ada", "dev Promote selected: Sergeant", "dev Max out selected officer", "dev Open captain sheet", "tick 5");
            string ui = Game.Run("ui");
            foreach (var s in new[] { "CAPTAIN SHEET · SERGEANT", "SERVICE", "COLONY COMMAND", "CHANGE RANK", "TACTICS · DECK KEYS", "MARKSMAN", "[ACCEPT]" })
                Assert.Contains(s, ui);
            // "SSG" is the button label on the sheet; clicking it moves Ada from Sergeant up one
            // rank.
            Assert.Contains("Ada → StaffSergeant.", Game.Run("click SSG", "tick 5"));
            Assert.Contains("Ada is now Drill Master", Game.Run("click MAKE DRILL MASTER", "tick 5"));
            Assert.Contains("Ada stands down as Drill Master.", Game.Run("click STAND DOWN AS DRILL MASTER", "tick 5"));
            // The seventh tactic row (Flank) onto key L, then Charge back.
            Assert.Contains("Ada: Flank → deck key L.", Game.Run("click L #7", "tick 5"));
            // "#6" picks the sixth button labelled L, which is the Charge row.
            Game.Run("click L #6", "tick 5");
            // No squad member is drafted, so the tactic only reports and changes nothing.
            Assert.Contains("Focus Fire: nobody drafted in Ada's squad", Game.Run("click FOCUS FIRE", "tick 5"));
            Game.Run("key Escape", "tick 5");
            Assert.DoesNotContain("CAPTAIN SHEET ·", Game.Run("ui"));

            // The deck's button, then a right-click on Ada's colonist-bar tile.
            Assert.Contains("CAPTAIN SHEET · STAFF SERGEANT", Game.Run("click CAPTAIN SHEET", "tick 5", "ui"));
            // Time passes so that any window opening by itself appears now, and CloseWindows then
            // clears the screen before the right-click.
            Game.Run("tick 120");
            CloseWindows();
            // The tile is the visible Control named from Ada's identity hash, so the click lands
            // on her tile and no other.
            var tile = BarLabel("Ada");
            var at = tile.GetGlobalRect().GetCenter();
            foreach (bool down in new[] { true, false })
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = down, Position = at, GlobalPosition = at });
            Assert.Contains("CAPTAIN SHEET · STAFF SERGEANT", Game.Run("tick 5", "ui"));
            // The ranks tutorial counts if the game's TutorialManager unlocked it or the mod has
            // it queued or shown.
            Assert.Contains(Ascent.Engine.TutorialManager.UnlockedTutorials.Select(t => t.DecName).Concat(QueuedTutorials()), t => t == "RankAndFile_Ranks");
        }
        finally { CleanUp(); }
    }

    // Escape closes the mod's windows one a press (the manual's welcome page opens by itself after
    // a while, and other areas' panels may be up); it clears the selection once none is left.
    internal static void CloseWindows()
    {
        _ = Game.Session;
        // Always four presses with a few ticks between, one window closing per press, whether or
        // not any window is open.
        for (int i = 0; i < 4; i++) Game.Run("key Escape", "tick 5");
    }

    // No window up, no hostile left on the map, and no engagement open: an open one closes on the
    // first engagement tick after the hostiles it saw are gone, so one is seen, then all go.
    internal static void ClearField()
    {
        CloseWindows();
        var map = World.Active.ActiveMap;
        var raiders = Dec.Database<FactionDec>.Get("Raiders");
        // One raider placed away from the colony is the hostile that the open engagement will see.
        map.SpawnHuman("Yan", raiders, new Vector3I(60, 0, 60));
        Game.Run("tick 120");
        var fm = World.Active.FactionManager;
        // Every non-player agent whose faction is hostile to the player is despawned, including
        // any that were already on the map.
        foreach (var a in map.GetSpawnedEntities<Agent>())
            if (a.Faction != FactionDecOf.Player && fm.GetRelationship(a.Faction, FactionDecOf.Player) == FactionRelationship.Hostile) a.DeSpawn();
        // The ticks let the engagement notice its hostiles are gone and close.
        Game.Run("tick 240");
    }

    // What the game printed while it ran act (a death comes from the game, not from a typed line).
    static string Captured(Action act)
    {
        var old = Console.Out; var sw = new System.IO.StringWriter();
        Console.SetOut(sw);
        // Console.Out is restored in finally, so an exception from act cannot leave later output
        // captured.
        try { act(); } finally { Console.SetOut(old); }
        return sw.ToString();
    }

    static IEnumerable<string> QueuedTutorials()
    {
        // Tutorials is a type in the mod assembly that the test cannot name; its static Queued
        // list and Shown set are read by reflection.
        var t = typeof(RankAndFileMod).Assembly.GetType("RankAndFile.Tutorials")!;
        var queued = (List<string>)t.GetField("Queued", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var shown = (HashSet<string>)t.GetField("Shown", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return queued.Concat(shown);
    }

    // The pawn's tile in the colonist bar.
    static Control BarLabel(string name)
    {
        // The same identity-hash id as Rec, so the tile matches the pawn object and not merely its
        // name.
        string tile = "Bar Tile rt:" + RuntimeHelpers.GetHashCode(Pawn(name));
        return All(Game.Session.Tree.Root).OfType<Control>().First(c => c.Name == tile && c.IsVisibleInTree());
    }

    /// <summary>
    /// Walks the whole subtree depth-first, yielding each node before its children; the root itself
    /// is not yielded.
    /// </summary>
    static IEnumerable<Node> All(Node n) { foreach (var c in n.GetChildren()) { yield return c; foreach (var d in All(c)) yield return d; } }

    [Fact]
    public void PerkTakenFromTheSheetSeatsItsTraitAndRespecPricesAndRemovesIt()
    {
        try
        {
            ClearField();   // no respec during a fight
            Game.Run("select Ada", "dev Promote selected: Sergeant", "dev Max out selected officer", "dev Open captain sheet", "tick 5");
            // Two staged, reset, one staged and accepted: only that one is taken.
            Game.Run("click STEADY HAND", "tick 5", "click SELECT", "tick 5", "click DEADEYE", "tick 5", "click SELECT", "tick 5", "click RESET", "tick 5");
            // After the reset, only Steady Hand is staged again, and ACCEPT commits it.
            var r = Game.Run("click STEADY HAND", "tick 5", "click SELECT", "tick 5", "click ACCEPT", "tick 5");
            Assert.Contains("Ada took Steady Hand.", r);
            Assert.DoesNotContain("Deadeye", r);
            var perk = PerkCatalog.Get("steady_hand");
            Assert.Contains(perk.TraitDecName, Traits(Pawn("Ada")));
            // The debt is priced from the officer's level before the respec, and the message and
            // record must match that figure.
            double debt = PerkRespec.DebtPerPerk(Rec("Ada")!.Level);
            r = Game.Run("click STEADY HAND", "tick 5", "click RESPEC…", "tick 5", "click RESPEC", "tick 5");
            // The expected message formats the debt with no decimals ("0") to match what the game
            // prints.
            Assert.Contains("[respec] Ada gave up Steady Hand — 1 point(s) back, owes " + debt.ToString("0") + " Captaincy XP, retraining 2 days, next respec in 10 days.", r);
            Assert.DoesNotContain(perk.TraitDecName, Traits(Pawn("Ada")));
            // The debt is stored on the record as well as printed.
            Assert.Equal(debt, Rec("Ada")!.RespecXpDebt);
        }
        finally { CleanUp(); }
    }

    [Fact]
    public void AnOfficersDeathHandsTheSquadToTheAideWithTheLossMoods()
    {
        // A captain and his aide spawned for the test, so no earlier fight has downed the heir.
        CleanUp();
        var map = World.Active.ActiveMap;
        var ivo = map.SpawnHuman("Ivo", FactionDecOf.Player, new Vector3I(31, 0, 28));
        var jon = map.SpawnHuman("Jon", FactionDecOf.Player, new Vector3I(33, 0, 28));
        try
        {
            // The roster's button makes the selected member, Jon, aide to the squad's sergeant.
            var r = Game.Run("select Ivo", "dev Promote selected: Sergeant", "select Ivo Jon", "dev New squad from selection",
                "select Jon", "dev Open squad roster", "tick 5", "click APPOINT SELECTED MEMBER AS AIDE", "tick 5");
            // The whole output is passed as the failure message, so a failed check shows what was
            // printed.
            Assert.True(r.Contains("[succession] Jon is now aide to Ivo"), r);
            // The death comes from a direct Kill call, so its printed lines are taken with
            // Captured. Twenty ticks then let succession run.
            r = Captured(() => ivo.Health.Kill()) + Game.Run("tick 20");
            Assert.True(r.Contains("[succession] Jon takes over Squad"), r);
            // The heir is confirmed at the dead officer's rank, and his record shows Sergeant.
            Assert.Contains("[succession] Jon is confirmed Sergeant.", r);
            Assert.Equal(Rank.Sergeant, Rec("Jon")!.Rank);
            // Ada was never in the squad, yet she gets a timed captain-lost mood, so the loss
            // reaches the colony beyond the squad.
            Assert.Contains(Pawn("Ada").Mood.TimedEffects.Keys, m => m.DecName.StartsWith("RankAndFile_Mood_CaptainLost_", StringComparison.Ordinal));
        }
        finally
        {
            // Closes any squad roster window, at most three tries, before the heir's squad and
            // rank are cleared.
            for (int i = 0; i < 3 && Game.Run("ui").Contains("SQUAD ROSTER ·"); i++) Game.Run("key Escape", "tick 5");
            Game.Run("select Jon", "dev Disband selected's squad", "dev Demote / retire selected");
            // Only pawns still spawned are despawned; Ivo may already be gone after his death.
            foreach (var h in new[] { ivo, jon }) if (h.IsSpawned) h.DeSpawn();
            CleanUp();
        }
    }

    // ---- the rules the jobs rest on ----

    [Fact]
    public void CapsFollowColonyResearchAndTheDevLift()
    {
        // A fresh ruleset with default ratios, so the checks do not depend on the live colony.
        var rules = new RankRuleset();
        // Without the research, no captain is allowed even at 16 colonists. With it, 16 allow 2,
        // and 7 allow none.
        Assert.Equal(0, rules.MaxCaptains(16, false));
        Assert.Equal(2, rules.MaxCaptains(16, true));
        Assert.Equal(0, rules.MaxCaptains(7, true));
        Assert.Equal(0, rules.MaxLieutenants(3, false));
        Assert.Equal(1, rules.MaxLieutenants(3, true));
        Assert.Equal(3, rules.MaxLowerTier(10));
        Assert.Equal(1, rules.MaxLowerTier(2));
        // Lowering the ratio to one per 6 lets 12 colonists hold 2 captains.
        rules.ColonistsPerCaptain = 6;
        Assert.Equal(2, rules.MaxCaptains(12, true));
        rules.LowerTierUncapped = true;
        // With the lift on, the lower-tier cap is int.MaxValue whatever the colony size.
        Assert.Equal(int.MaxValue, rules.MaxLowerTier(1));
    }

    [Fact]
    public void PromotionRefusesLockedRanksFullCapsAndAnUnreadyStaffSergeant()
    {
        var reg = new CaptainRegistry();
        // Captain is refused while the research flag is false, then granted with it set.
        Assert.False(reg.TryPromote("a", Rank.Captain, 16, false).Succeeded);
        Assert.True(reg.TryPromote("a", Rank.Captain, 16, true).Succeeded);
        Assert.True(reg.TryPromote("b", Rank.Captain, 16, true).Succeeded);
        // With 16 colonists, two captains fill the cap, so the third promotion is refused with
        // CaptainCapReached.
        var full = reg.TryPromote("c", Rank.Captain, 16, true);
        Assert.Equal(PromoteStatus.CaptainCapReached, full.Status);
        // "d" holds no record yet, so StaffSergeant is refused, while Sergeant is granted.
        Assert.False(reg.TryPromote("d", Rank.StaffSergeant, 16, true).Succeeded);
        Assert.True(reg.TryPromote("d", Rank.Sergeant, 16, true).Succeeded);
        Assert.True(RankInfo.IsCaptainTier(Rank.Captain) && !RankInfo.IsCaptainTier(Rank.Sergeant));
    }

    [Fact]
    public void RespecPricesTheCascadeRefusesInFightAndOnCooldownAndDebtEatsXpFirst()
    {
        var rec = new CaptainRecord { AgentId = "x", Rank = Rank.Captain, Level = 5 };
        // Picks a perk with no prerequisite that some other perk requires, and then one that
        // follows it, so a cascade can be tested.
        var opener = PerkCatalog.All.First(p => p.PrereqId == null && PerkCatalog.All.Any(c => c.PrereqId == p.Id));
        var follow = PerkCatalog.All.First(c => c.PrereqId == opener.Id);
        rec.PerkIds.Add(opener.Id);
        rec.PerkIds.Add(follow.Id);
        double day = PerkRespec.SecondsPerDay;

        // A quote made during a fight is refused with InFight and changes nothing.
        Assert.Equal(RespecStatus.InFight, PerkRespec.Quote(rec, opener.Id, 0, true).Status);
        // Removing the opener at time 100 also removes the follow-on that depends on it, and each
        // is charged at the level-5 rate.
        var q = PerkRespec.Apply(rec, opener.Id, 100, false);
        Assert.Equal(new[] { opener.Id, follow.Id }, q.Removed);
        Assert.Equal(2 * PerkRespec.DebtPerPerk(rec.Level), q.XpDebt);
        Assert.Empty(rec.PerkIds);
        // The retraining window is two days: still on at 1.9 days after the respec, over at 2.1.
        Assert.True(PerkRespec.IsRetraining(rec, 100 + 1.9 * day));
        Assert.False(PerkRespec.IsRetraining(rec, 100 + 2.1 * day));
        rec.PerkIds.Add(opener.Id);
        // The next respec is refused with Cooldown at 9 days and allowed at 10.
        Assert.Equal(RespecStatus.Cooldown, PerkRespec.Quote(rec, opener.Id, 100 + 9 * day, false).Status);
        Assert.True(PerkRespec.Quote(rec, opener.Id, 100 + 10 * day, false).Succeeded);
        // Ten XP earned goes wholly to the debt, so nothing is left over and the debt drops by 10.
        Assert.Equal(0.0, PerkRespec.PayDebt(rec, 10));
        Assert.Equal(q.XpDebt - 10, rec.RespecXpDebt);
    }

    [Fact]
    public void PerkPlanStagesOnlyWhatIsAffordableAndInOrder()
    {
        // The officer has just the XP for level 2, which is what limits how many perks can be
        // staged.
        var rec = new CaptainRecord { AgentId = "x", Rank = Rank.Captain, CaptaincyXp = Leveling.XpForLevel(2), Level = 2 };
        var opener = PerkCatalog.All.First(p => p.PrereqId == null && PerkCatalog.All.Any(c => c.PrereqId == p.Id));
        var follow = PerkCatalog.All.First(c => c.PrereqId == opener.Id);
        var plan = new PerkPlan();
        // The follow-on cannot be staged before its prerequisite.
        Assert.False(plan.Stage(rec, follow.Id).Succeeded);
        Assert.True(plan.Stage(rec, opener.Id).Succeeded);
        // Staging the same perk twice is refused; unstaging it, or resetting the plan, lets it be
        // staged again.
        Assert.False(plan.Stage(rec, opener.Id).Succeeded);
        plan.Unstage(opener.Id);
        Assert.True(plan.Stage(rec, opener.Id).Succeeded);
        plan.Reset();
        Assert.True(plan.Stage(rec, opener.Id).Succeeded);
    }

    [Fact]
    public void SuccessionNeedsALivingAideInTheSquadAndGrievesOneRankLower()
    {
        // The aide succeeds only when both flags are true; a null aide always yields null.
        Assert.Equal("a", SuccessionPolicy.Successor("a", true, true));
        Assert.Null(SuccessionPolicy.Successor("a", false, true));
        Assert.Null(SuccessionPolicy.Successor("a", true, false));
        Assert.Null(SuccessionPolicy.Successor(null, true, true));
        // With the flag set, the loss is felt one rank lower, and Corporal then has no loss rank
        // at all.
        Assert.Equal(Rank.Lieutenant, SuccessionPolicy.EffectiveLossRank(Rank.Captain, true));
        Assert.Equal(Rank.Captain, SuccessionPolicy.EffectiveLossRank(Rank.Captain, false));
        Assert.Null(SuccessionPolicy.EffectiveLossRank(Rank.Corporal, true));
    }
}
