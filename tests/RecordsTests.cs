/*
 * Covers the mod's records side: intel and bounties, foreign-service medals, unit history and the
 * roll of honour. The live tests spawn their own colonists, drive them with Game.Run commands and
 * the mod's RecordsDev.Trigger, and search the returned text or the "ui" dump. Each finally block
 * takes back any research the test completed and uses Retire to clear ranks and squads and to
 * despawn its colonists. OpenToast finds a dispatch toast in the UI dump by its header and presses
 * its OPEN button by position. The later tests call the policy, book and history classes directly
 * with literal values and need no live game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Example;
using Godot;
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// Intel and bounties, foreign service medals, unit history and the roll of honour, through the
/// example's lines and the mod's own dev trigger. The colonists are spawned here and despawned
/// after; research completed for a test is taken back.
public class RecordsTests
{
    /// <summary>
    /// A new instance, and so a fresh game, for every test.
    /// </summary>
    public RecordsTests() => Game.Fresh();

    /// <summary>
    /// Game.Session is read first, and only then World.Active. Colonists go on the home map in a
    /// row at z = 40, with x chosen by each test so they do not overlap.
    /// </summary>
    static Human Spawn(string name, int x) => (Game.Session != null ? World.Active : null)!.HomeMap.SpawnHuman(name, FactionDecOf.Player, new Vector3I(x, 0, 40));

    /// <summary>
    /// The research manager's private "done" set. Removing an item from it is how Research takes a
    /// completion back.
    /// </summary>
    static HashSet<ResearchItemDec> Done => (HashSet<ResearchItemDec>)typeof(ResearchManager)
        .GetField("done", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(World.Active.ResearchManager)!;

    static void Research(string name, bool on)
    {
        var dec = Dec.Database<ResearchItemDec>.Get(name);
        if (on) World.Active.ResearchManager.Complete(dec, true); else Done.Remove(dec);
        // The tick count is chosen so the mod's research tunables re-read the change before the
        // test goes on.
        Game.Run("tick 121");   // the research tunables tick
    }

    /// Presses OPEN on the dispatch toast whose header shows `title`.
    static string OpenToast(string title)
    {
        var lines = Game.Run("ui").Split('\n');
        // The header line for the toast; the assert below fails with "no toast …" if it is absent.
        int at = Array.FindIndex(lines, l => l.Contains("DISPATCH  ·  " + title));
        Assert.True(at >= 0, "no toast " + title);
        // Counts the [OPEN] buttons above the header, so the next one is this toast's. Example:
        // two [OPEN] lines above gives n = 2 and clicks "OPEN #3".
        int n = lines.Take(at).Count(l => l.Trim() == "[OPEN]");
        return Game.Run("click OPEN #" + (n + 1), "tick 2", "ui");
    }

    static void Retire(params string[] names)
    {
        foreach (var n in names)
        {
            // FirstOrDefault, so a colonist who never spawned or is already gone is skipped
            // instead of throwing.
            var h = Colony.Humans().FirstOrDefault(x => Colony.NameOf(x) == n);
            if (h == null) continue;
            // A dead colonist is not undrafted; only a living, drafted one is.
            if (!h.Health.IsDead && h.Combat.IsDrafted) h.Combat.IsDrafted = false;
            Game.Run("select " + n, "dev Disband selected's squad", "dev Demote / retire selected", "select");
            // Retire also despawns the colonists, so each test's spawned pawns leave the map.
            if (h.IsSpawned) h.DeSpawn();
        }
        // Closes the records UI last, so the next test starts with no panel open.
        RecordsDev.CloseUi();
    }

    [Fact]
    public void IntelRevealsABossPlantedAtTheCampWhoseDeathPaysTheBountyAndTheBoardSetsTheScout()
    {
        Spawn("Rexa", 20); Spawn("Rolf", 22);
        var traders = Dec.Database<FactionDec>.Get("Traders");
        var fm = World.Active.FactionManager;
        // The player's standing with Traders is taken before the bounty, so the +5 reward can be
        // checked exactly later.
        int standing = fm.GetOrInitializeFaction(FactionDecOf.Player).GetCurrentRelationship(traders);
        try
        {
            RecordsDev.CloseUi();
            // Rexa becomes sergeant of a squad with Rolf, and the selection is then cleared.
            Game.Run("select Rexa", "dev Promote selected: Sergeant", "select Rexa Rolf", "dev New squad from selection", "select");

            // The sources: Field Intelligence, a scout set from the board, a captive under interrogation.
            Research("RankAndFile_FieldIntelligence", true);
            // The intel panel opens from the squad panel's SQUADS button, then INTEL.
            Assert.Contains("COMMAND  ·  INTELLIGENCE", Game.Run("select Rexa", "tick 2", "click SQUADS", "tick 2", "click INTEL", "tick 2", "ui"));
            // Rolf, selected, is set as scout from the board, and his fieldcraft line then
            // appears.
            Game.Run("select Rolf", "click ASSIGN SELECTED", "tick 2");
            Assert.Contains("Rolf · fieldcraft", Game.Run("ui"));
            var captive = World.Active.HomeMap.SpawnHuman("Vask", Dec.Database<FactionDec>.Get("Raiders"), new Vector3I(4, 0, 4));
            // The raider is killed, so the capture command finds no one to take.
            captive.Health.Kill();   // a corpse is no captive
            Assert.Contains("[chains] took 0 captive(s)", Game.Run("dev Take downed hostiles captive"));
            // The intel report must show the research on, a non-negative scout fieldcraft value
            // and a nonzero daily gain.
            string intel = RecordsDev.Trigger("intel");
            Assert.Contains("research True", intel);
            Assert.Contains("scout fieldcraft ", intel);
            Assert.DoesNotContain("scout fieldcraft -", intel);
            Assert.DoesNotContain("+0.0/day", intel);
            captive.DeSpawn();

            // 100 intel reveals the boss at the raider camp; his toast opens the board.
            string r = RecordsDev.Trigger("intel 100");
            Assert.Contains("[bounty] REVEALED #", r);
            Assert.Contains("INTEL · BOUNTY", r);
            // The boss's name is the text after "REVEALED #", then after the first ": ", up to "
            // holds". So "REVEALED #1: X holds …" gives X.
            string boss = r.Split("REVEALED #")[1].Split(": ")[1].Split(" holds")[0];
            Game.Run("click CLOSE");
            // The board lists one open bounty against a limit of two.
            Assert.Contains("OPEN BOUNTIES  ·  1 / 2", OpenToast("INTEL · BOUNTY"));
            // CLEAR removes the scout, and the board then reports none assigned.
            Game.Run("click CLEAR", "tick 2");
            Assert.Contains("no scout assigned", Game.Run("ui"));
            Game.Run("click CLOSE", "tick 2");

            // The expedition: the boss is planted on the camp's map, and his death pays.
            RecordsDev.CloseUi();
            // Expedition 0 sends Rexa and Rolf; the long tick run covers travel and the planting
            // of the boss on the camp's map.
            r = RecordsDev.Trigger("expedition 0 Rexa Rolf") + Game.Run("tick 1900");
            Assert.Contains("[bounty] planted #", r);
            Assert.Contains("Target sighted: " + boss, r);
            // The camp's map is now the active map, and the boss is found there by nickname.
            var map = World.Active.ActiveMap;
            var officer = map.GetSpawnedEntities<Human>().First(h => h.Name.Nick == boss);
            // The boss's companions die first and the boss last, so the claim is credited for his
            // death.
            foreach (var h in map.GetSpawnedEntities<Human>().Where(h => h.Faction != FactionDecOf.Player && h != officer)) h.Health.Kill();
            officer.Health.Kill();
            // The tick count lets the bounty check run once before the claim is asserted.
            r = Game.Run("tick 121");
            Assert.Contains("[bounty] CLAIMED #", r);
            Assert.Contains(boss + " killed (credit Rexa)", r);
            Assert.Contains("+400 Captaincy XP for Rexa", r);
            Assert.Contains("piece(s) of his elite kit dropped where he fell", r);
            Assert.Contains("+5 standing with", r);
            // The ally's standing rose by exactly the reward's 5.
            Assert.Equal(standing + 5, fm.GetOrInitializeFaction(FactionDecOf.Player).GetCurrentRelationship(traders));

            // After "expreturn" and the ticks, the caches are delivered and the home map is active
            // again.
            r = RecordsDev.Trigger("expreturn") + Game.Run("tick 2000");
            Assert.Contains("[bounty] delivered 1 cache(s)", r);
            Assert.Contains("SUPPLY CACHE", r);
            Assert.Same(World.Active.HomeMap, World.Active.ActiveMap);
        }
        finally
        {
            // Takes the research back even when an assert failed.
            Research("RankAndFile_FieldIntelligence", false);
            Retire("Rexa", "Rolf");
        }
    }

    [Fact]
    public void ABossTakenCaptivePaysTheBountyWithoutHisKit()
    {
        Spawn("Cato", 32);
        try
        {
            RecordsDev.CloseUi();
            Game.Run("select Cato", "dev Promote selected: Sergeant", "select");
            // The reveal is free of sources: the dev trigger grants intel directly, with no scout
            // or research set up here.
            string r = RecordsDev.Trigger("intel 100");
            string boss = r.Split("REVEALED #")[1].Split(": ")[1].Split(" holds")[0];
            RecordsDev.Trigger("expedition 0 Cato");
            // The game's no-damage switch keeps Cato alive through the trip, and finally turns it
            // off again.
            HealthTracker.debug_noDamage = true;
            try { Game.Run("tick 1900"); }
            finally { HealthTracker.debug_noDamage = false; }
            var officer = World.Active.ActiveMap.GetSpawnedEntities<Human>().First(h => h.Name.Nick == boss);
            var blunt = Dec.Database<DamageTypeDec>.Get("Blunt");
            // Up to 80 blunt hits of 2, alternating legs, stopping as soon as the boss is downed
            // or dead. The next assert requires downed.
            for (int i = 0; i < 80 && !officer.Health.IsDowned && !officer.Health.IsDead; i++)
                officer.Health.Damage(new DamageData { Amount = 2f, Type = blunt, HitPart = i % 2 == 0 ? "LeftLeg" : "RightLeg", ReportLabel = "test" });
            Assert.True(officer.Health.IsDowned);
            // The downed boss is the one captive taken.
            Assert.Contains("took 1 captive(s)", Game.Run("dev Take downed hostiles captive"));
            r = Game.Run("tick 121");
            Assert.Contains(boss + " captured (credit Cato)", r);
            Assert.Contains("+400 Captaincy XP for Cato", r);
            // A captured boss pays the XP but drops no elite kit.
            Assert.DoesNotContain("elite kit dropped", r);
            // The remaining non-player humans are killed before the expedition returns home.
            foreach (var h in World.Active.ActiveMap.GetSpawnedEntities<Human>().Where(h => h.Faction != FactionDecOf.Player)) h.Health.Kill();
            RecordsDev.Trigger("expreturn");
            Game.Run("tick 2000");
            Assert.Same(World.Active.HomeMap, World.Active.ActiveMap);
        }
        finally { Retire("Cato"); }
    }

    /// Allied militia guarding an area, the squad drafted inside it, a raid beaten: the deed.
    static string FightBesideTheMilitia(params string[] names)
    {
        var map = World.Active.ActiveMap;
        // The dev raid trigger with these arguments brings a militia patrol holding an area.
        RecordsDev.Trigger("raid e 8 MilitiaPatrol hold");
        // The newest militia group, so a group left from an earlier call is not used.
        var g = map.AgentGroupManager.Groups.Last(x => x.Faction?.DecName == "Militia");
        var box = g.Objective.Bounds.ToWorldSpaceEnclosing();
        // The centre of the group's guarded bounds in world space, which is where the squad is
        // sent.
        var c = box.Position + box.Size * 0.5f;
        // Every named colonist is undrafted first, so all start from the same state before the key
        // press.
        foreach (var h in Colony.Humans().Where(h => names.Contains(Colony.NameOf(h)) && h.Combat.IsDrafted)) h.Combat.IsDrafted = false;
        // FormattableString.Invariant keeps '.' as the decimal mark in the coordinates whatever
        // the culture.
        Game.Run("select " + string.Join(" ", names), "key T", FormattableString.Invariant($"mouse right {c.X} {c.Z}"), "tick 400");
        // The game's no-damage switch keeps the fight bloodless while the presence sweep (every
        // fifth engagement tick) comes round; then the raiders fall.
        HealthTracker.debug_noDamage = true;
        // Damage is off while the raid runs, so the squad stays inside the area long enough to be
        // counted present.
        try { Game.Run("dev Spawn a raid", "tick 605"); }
        finally { HealthTracker.debug_noDamage = false; }
        // Raiders and militia are both killed, which ends the engagement as won.
        foreach (var h in map.GetSpawnedEntities<Human>().Where(h => h.Faction?.DecName is "Raiders" or "Militia")) h.Health.Kill();
        // Returns what the award checks printed as the engagement closed.
        return Game.Run("tick 241");
    }

    [Fact]
    public void AnAlliedSiteDefendedEarnsTheMilitiasMedalOnceProtocolsAreResearchedAndTheSquadItsPatch()
    {
        var fay = Spawn("Fay", 24); Spawn("Fenn", 26); Spawn("Gil", 27); Spawn("Gus", 29); Spawn("Hex", 31);
        try
        {
            RecordsDev.CloseUi();
            // Fay, Gil and Hex are sergeants; Hex leads no squad until the third fight.
            foreach (var n in new[] { "Fay", "Gil", "Hex" }) Game.Run("select " + n, "dev Promote selected: Sergeant");
            Game.Run("select Fay Fenn", "dev New squad from selection", "select Gil Gus", "dev New squad from selection", "select");
            // Before the research, the deed is earned, but nothing can be accepted and no ribbon
            // is seated.
            string r = FightBesideTheMilitia("Fay", "Fenn");
            Assert.Contains("[fs] deeds earned: DefendedAlliedSite", r);
            Assert.Contains("Foreign Service Protocols is not researched, so nothing can be accepted", r);
            Assert.DoesNotContain("RafFsCampaignRibbon", fay.Traits.GetAllTraits().Select(t => t.DecName));

            Research("ForeignServiceProtocols", true);
            // With the research done, both squad leaders receive the ribbon as a trait.
            r = FightBesideTheMilitia("Fay", "Fenn", "Gil", "Gus");
            Assert.Contains("[fs] ★ Hill Militia awards Campaign Ribbon (Commendation) to Fay for DefendedAlliedSite.", r);
            Assert.Contains("[fs] ★ Hill Militia awards Campaign Ribbon (Commendation) to Gil for DefendedAlliedSite.", r);
            Assert.Contains("RafFsCampaignRibbon", fay.Traits.GetAllTraits().Select(t => t.DecName));
            // The SERVICE section of Fay's panel lists the ribbon.
            string ui = Game.Run("select", "select Fay", "tick 2", "ui");
            Assert.Contains("SERVICE", ui);
            Assert.Contains("CAMPAIGN RIBBON", ui);

            // Two decorated men under a new captain: his own medal makes the unit's third citation
            // from the militia, and the squad earns its Foreign Service patch.
            Game.Run("select Fay", "dev Disband selected's squad", "select Gil", "dev Disband selected's squad", "select Hex Fay Gil");
            Assert.Contains("captain Hex", Game.Run("dev New squad from selection"));
            // Hex's own ribbon gives the squad's members a third citation from the militia, and
            // the squad earns the patch.
            r = FightBesideTheMilitia("Hex", "Fay", "Gil");
            Assert.Contains("[fs] ★ Hill Militia awards Campaign Ribbon (Commendation) to Hex", r);
            Assert.Contains("earns the Foreign Service patch", r);
            Assert.Contains("FOREIGN SERVICE", Game.Run("ui"));
        }
        finally
        {
            Research("ForeignServiceProtocols", false);
            Retire("Fay", "Fenn", "Gil", "Gus", "Hex");
        }
    }

    [Fact]
    public void TheRecordsKeepEachSquadsLinesAndAVeteranUnitLostJoinsTheRollOfHonour()
    {
        var hank = Spawn("Hank", 28); var hugo = Spawn("Hugo", 30);
        try
        {
            RecordsDev.CloseUi();
            // Three staged engagements make the squad a veteran unit.
            string r = Game.Run("select Hank", "dev Promote selected: Sergeant", "select Hank Hugo", "dev New squad from selection",
                "select Hank", "dev Stage an engagement", "dev Stage an engagement", "dev Stage an engagement", "tick 2");
            Assert.Contains("Formed — 2 colonists", r);
            Assert.Contains("VETERAN UNIT", r);

            // The panel's HISTORY button opens the records; Escape closes them.
            string ui = Game.Run("select", "select Hank", "tick 2", "click SQUADS", "tick 2", "click HISTORY", "tick 2", "ui");
            // The records list each event and show that the squad reached veteran status at three
            // engagements.
            foreach (var s in new[] { "COMMAND  ·  RECORDS", "Unit History", "Formed — 2 colonists", "Came through an engagement — won · engagement 3", "now a VETERAN UNIT (3 engagements)" })
                Assert.Contains(s, ui);
            // Escape closes the records; the assert checks the title is gone.
            Game.Run("key Escape", "tick 2");
            Assert.DoesNotContain("COMMAND  ·  RECORDS", Game.Run("ui"));
            RecordsDev.CloseUi();

            // The captain falls, then the last man: the unit-lost toast opens the roll of honour.
            hank.Health.Kill();
            // Hugo dies after Hank, so he is named the last to fall.
            hugo.Health.Kill();
            // The UNIT LOST toast's OPEN button opens the records at the roll of honour.
            ui = OpenToast("UNIT LOST");
            Assert.Contains("COMMAND  ·  RECORDS", ui);
            Assert.Contains("ROLL OF HONOUR", ui);
            Assert.Contains("Hugo was the last to fall", ui);
            Game.Run("key Escape", "tick 2");
        }
        finally { Retire("Hank", "Hugo"); }
    }

    [Fact]
    public void IntelGainsOnlyFromItsSourcesAndRevealsAtMostTwoOpenBounties()
    {
        Assert.Equal(0, IntelPolicy.DailyGain(false, true, 5, 0));                  // HQ and scout need the research
        // The asserted values are kept exactly; the last case shows a negative argument brings the
        // daily gain no lower than 0.
        Assert.Equal(100, IntelPolicy.DailyGain(true, true, 5, 2));
        Assert.Equal(35, IntelPolicy.DailyGain(false, false, null, 1));
        Assert.Equal(0, IntelPolicy.DailyGain(true, false, null, -3));

        var book = new BountyBook();
        var camps = new List<(string, string)> { ("A#0", "camp a"), ("B#0", "camp b"), ("C#0", "camp c") };
        // Three additions, one negative, leave the book at IntelPolicy.Cap.
        book.AddIntel(150); book.AddIntel(80); book.AddIntel(-50);
        Assert.Equal(IntelPolicy.Cap, book.Intel);
        // Reveals go to camps in list order, and the two reveals use up all the intel.
        Assert.Equal("A#0", book.TryReveal(camps, "d1")!.DestKey);
        Assert.Equal("B#0", book.TryReveal(camps, "d1")!.DestKey);
        Assert.Equal(0, book.Intel);
        // A free reveal is still refused while two bounties are open.
        Assert.Null(book.TryReveal(camps, "d1", free: true));                      // two open at most
        // A bounty can be claimed only once; a second claimant is refused.
        Assert.True(book.Claim(1, "Rexa"));
        Assert.False(book.Claim(1, "Rolf"));
        Assert.Null(book.TryReveal(camps, "d2"));                                  // no intel left
        // Camp A's bounty is claimed, so a free reveal may place a new one there.
        Assert.Equal("A#0", book.TryReveal(camps, "d2", free: true)!.DestKey);     // a claimed camp may carry a new one
        // The count returned is the number of bounties DropMissing removed.
        Assert.Equal(1, book.DropMissing(new List<string> { "A#0" }));
        var back = BountyBook.Deserialize(book.Serialize(id => "k" + id));
        // The original's null ClaimedBy is compared as "", since the round trip returns it that
        // way.
        Assert.Equal(book.Bounties.Select(b => (b.Id, b.Status, b.ClaimedBy ?? "")), back.Bounties.Select(b => (b.Id, b.Status, b.ClaimedBy)));

        // Fixed rewards: 400 Captaincy XP, +5 standing and a cache that includes Components.
        Assert.Equal(400.0, BountyRewards.CaptaincyXp);
        Assert.Equal(5, BountyRewards.AllyStanding);
        Assert.Contains(BountyRewards.Cache, c => c.Dec == "Components");
    }

    [Fact]
    public void ForeignServiceTiersCooldownsAndTheIssuancePickTheRightMedal()
    {
        // Four standings against the same thresholds give each tier from None to Cross.
        Assert.Equal(AwardTier.None, ForeignServicePolicy.HighestTierAllowed(20, 25, 80, 100));
        Assert.Equal(AwardTier.Citation, ForeignServicePolicy.HighestTierAllowed(60, 25, 80, 100));
        Assert.Equal(AwardTier.Commendation, ForeignServicePolicy.HighestTierAllowed(91, 25, 80, 100));
        Assert.Equal(AwardTier.Cross, ForeignServicePolicy.HighestTierAllowed(92, 25, 80, 100));

        var ribbon = ForeignMedalCatalog.ById("raf.fs.campaign_ribbon")!;
        var held = new List<AwardRecord> { new("Hill Militia", ribbon.MedalId, (int)AwardTier.Citation, 100) };
        // Each refusal gives a reason string; the reliable-ally medal needs a prerequisite that
        // this faction lacks.
        Assert.Equal("requires renrimex.wealth", ForeignServicePolicy.RefuseGrant(ForeignMedalCatalog.ById("raf.fs.reliable_ally"), AwardTier.Citation, 90, 25, 80, 100, null, "T", 0, 10, null));
        Assert.Equal("standing too low for this grade", ForeignServicePolicy.RefuseGrant(ribbon, AwardTier.Commendation, 60, 25, 80, 100, null, "M", 0, 10, null));
        // The militia already decorated us at tick 100, so tick 105 is inside the cooldown and 121
        // is past it.
        Assert.Equal("this faction has decorated us too recently", ForeignServicePolicy.RefuseGrant(ribbon, AwardTier.Commendation, 90, 25, 80, 100, held, "Hill Militia", 105, 10, null));
        Assert.Null(ForeignServicePolicy.RefuseGrant(ribbon, AwardTier.Commendation, 90, 25, 80, 100, held, "Hill Militia", 121, 10, null));
        // The asserted cooldown is 30 for these arguments.
        Assert.Equal(30, ForeignServicePolicy.CooldownTicks(2, 10));

        // A lost fight earns nothing; a joint operation allows a quarter lost.
        Assert.Empty(ForeignServiceTriggers.Evaluate(new EngagementReport { Won = false, AlliedUnitsPresent = true, FriendlyStrength = 4 }));
        // Five losses out of twenty still count as a joint operation; six do not.
        Assert.Contains(ForeignDeed.JointOperation, ForeignServiceTriggers.Evaluate(new EngagementReport { Won = true, AlliedUnitsPresent = true, FriendlyStrength = 20, FriendlyCasualties = 5 }));
        Assert.DoesNotContain(ForeignDeed.JointOperation, ForeignServiceTriggers.Evaluate(new EngagementReport { Won = true, AlliedUnitsPresent = true, FriendlyStrength = 20, FriendlyCasualties = 6 }));

        // The defended site pays only its defender; a pragmatic faction repays in materiel.
        var candidates = new List<AwardingFaction>
        {
            new() { FactionId = "Hill Militia", Archetype = FactionArchetype.FormalMilitary, Standing = 85, AcceptsRelationshipChange = true, PresentOnMap = true },
            new() { FactionId = "River Traders", Archetype = FactionArchetype.Pragmatic, Standing = 60, AcceptsRelationshipChange = true, PresentOnMap = false },
        };
        // The defended site names River Traders, so only they award, even though they are absent
        // from the map.
        var plan = ForeignServiceIssuance.Plan(new[] { ForeignDeed.DefendedAlliedSite }, candidates, "River Traders", null, 25, 80, 100, 0, 10, null);
        var pick = Assert.Single(plan.Awards);
        Assert.Equal(("River Traders", "raf.fs.survivors_debt", AwardTier.Citation), (pick.FactionId, pick.MedalId, pick.Tier));
        Assert.True(ForeignMedalCatalog.ById(pick.MedalId)!.MaterielCache);
        plan = ForeignServiceIssuance.Plan(new[] { ForeignDeed.JointOperation, ForeignDeed.SharedGlory }, candidates, null, null, 25, 80, 100, 0, 10, null);
        // The first deed's award starts the faction's cooldown, so the second deed is refused.
        Assert.Equal("raf.fs.meritorious_service", plan.Awards.Single().MedalId);   // the second deed meets the cooldown it started
        Assert.Contains(plan.Refusals, x => x.Contains("decorated us too recently"));
        // Factions are classified from the name alone.
        Assert.Equal(FactionArchetype.FormalMilitary, FactionArchetypePolicy.Classify("Hill Militia"));
        Assert.Equal(FactionArchetype.Pragmatic, FactionArchetypePolicy.Classify("Border Traders"));
    }

    [Fact]
    public void TheSiteDefenderHasTheMostMenInsideAndATieHasNone()
    {
        // The defender is the faction with the most of our combatants inside; a tie or zero inside
        // gives null.
        Assert.Equal("B", SiteDefencePolicy.DefendedFactionId(new[] { new GuardedAreaPresence { FactionId = "A", OurCombatantsInside = 2 }, new GuardedAreaPresence { FactionId = "B", OurCombatantsInside = 3 } }));
        Assert.Null(SiteDefencePolicy.DefendedFactionId(new[] { new GuardedAreaPresence { FactionId = "A", OurCombatantsInside = 3 }, new GuardedAreaPresence { FactionId = "B", OurCombatantsInside = 3 } }));
        Assert.Null(SiteDefencePolicy.DefendedFactionId(new[] { new GuardedAreaPresence { FactionId = "A", OurCombatantsInside = 0 } }));
    }

    [Fact]
    public void HistoryListsNewestFirstPerSquadAndOnlyVeteranLossesReachTheRoll()
    {
        var h = new UnitHistory();
        h.Append(new HistoryEntry(1, "Day 1", "s1", "First", HistoryKind.Formed, "2 colonists", false));
        h.Append(new HistoryEntry(2, "Day 1", "s2", "Second", HistoryKind.Formed, "3 colonists", false));
        h.Append(new HistoryEntry(3, "Day 2", "s1", "First", HistoryKind.WipedOut, null, false));
        h.Append(new HistoryEntry(4, "Day 3", "s2", "Second", HistoryKind.WipedOut, "Bo was the last\x1f to fall", true));
        // ForSquad filters to one squad's entries, newest first.
        Assert.Equal(new long[] { 3, 1 }, h.ForSquad("s1").Select(e => e.Tick));
        Assert.Equal(new long[] { 4, 3, 2, 1 }, h.Recent().Select(e => e.Tick));
        // Only wipe-outs whose last flag is set reach the roll.
        Assert.Equal("s2", Assert.Single(h.Fallen()).SquadId);
        // The round trip must give identical lines for every entry, the control character in the
        // detail text included.
        var back = UnitHistory.Deserialize(h.Serialize());
        Assert.Equal(h.Recent().Select(UnitHistory.Line), back.Recent().Select(UnitHistory.Line));
        // Text with another header loads as an empty history.
        Assert.Empty(UnitHistory.Deserialize("other\n1").Entries);

        // The Foreign Service patch comes with the second citation from one faction, once.
        var sq = new SquadRecord();
        var awards = new[] { new[] { new AwardRecord("M", "x", 1, 0) }, new[] { new AwardRecord("M", "y", 1, 0), new AwardRecord("T", "z", 1, 0) } };
        // CitationsHeld counts across all the member award lists, so faction M holds 2.
        Assert.Equal(2, SquadPatches.CitationsHeld(awards, "M"));
        // The ratchet fires only when the count reaches the second citation, and never fires again
        // for that faction.
        Assert.False(SquadPatches.Ratchet(sq, "M", 1));
        Assert.True(SquadPatches.Ratchet(sq, "M", 2));
        Assert.False(SquadPatches.Ratchet(sq, "M", 3));
    }
}
