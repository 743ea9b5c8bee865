/*
 * Game tests for squad doctrines, custom doctrines, auto-maintain and squad kit, each run through
 * the console by OnSquad, plus plain unit tests of the planners and policies underneath. OnSquad
 * saves the game, sets the research, resets pawns and loose gear to a fixed layout, builds a
 * two-man squad with a sergeant and opens the squads panel, then hands the new squad's name to the
 * test body. Its finally block always closes the panel, disbands and demotes, and reloads the
 * save. Game state is therefore shared across tests, and each body must leave that cleanup
 * working. The unit tests at the end call the static planners directly, with hand-built members
 * and stock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.Entities;
using Ascent.Worlds;
using Example;
using RankAndFile;
using Xunit;

namespace RankAndFile.Tests;

/// Doctrines, custom doctrines, auto-maintain and squad kit, on Greta's (Sergeant) squad with Hale.
/// Each game test saves first and loads that save at the end, which puts the gear, squads and
/// research back; Quartermaster Corps and Support Weapons are researched or not as each test needs.
public class DoctrineTests
{
    /// <summary>
    /// Every test, game or unit, starts from Game.Fresh(), since xUnit builds a new instance per
    /// test.
    /// </summary>
    public DoctrineTests() => Game.Fresh();

    /// <summary>
    /// One temp folder per test process for this class's save files, created once when the class is
    /// first used; CreateDirectory also returns an existing folder.
    /// </summary>
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raf-doctrine-" + Environment.ProcessId)).FullName;
    /// <summary>
    /// Finds a colonist by display name; First throws if no colonist has that name, so the test
    /// fails loudly.
    /// </summary>
    static Human Pawn(string name) => Colony.Humans().First(h => Colony.NameOf(h) == name);

    /// Quartermaster Corps and Support Weapons researched (or not) in the game's research manager.
    static void Research(bool done)
    {
        // The cast only works because the research manager's Completed collection is a HashSet at
        // runtime; adding or removing the items flips both gates at once.
        var set = (HashSet<ResearchItemDec>)World.Active.ResearchManager.Completed;
        // Both gates always move together, so a test cannot have one researched without the other.
        foreach (var node in new[] { ResearchGates.QuartermasterCorps, ResearchGates.SupportWeapons })
            if (done) set.Add(Dec.Database<ResearchItemDec>.Get(node)); else set.Remove(Dec.Database<ResearchItemDec>.Get(node));
    }

    /// Runs a game test on Greta's squad with the panel open and the research as <paramref name="open"/> says.
    static void OnSquad(bool open, Action<string> test)
    {
        // The save is written before anything is changed, so loading it in the finally block
        // undoes research, gear and squads even if the test throws.
        string before = Path.Combine(Dir, "before");
        Game.Run("save " + before);
        try
        {
            // Research is set before the panel is opened at the end of setup, so the panel is
            // built with the gates the test asked for.
            Research(open);
            DrillTests.Quiet();
            // The colony's gear as the start lays it out, whatever earlier tests handed out.
            // Squads other tests left (some with nobody left in them) leave the panel to Greta's alone.
            DrillTests.DisbandAllSquads();
            var map = World.Active.ActiveMap;
            string[] heavy = { "HeavyMachineGun", "RocketLauncher", "PlateArmor" };
            foreach (var h in Colony.Humans())
            {
                h.Loadout.Clear();
                // The ToList snapshot is needed because dropping apparel changes the equipped list
                // being enumerated.
                foreach (var a in h.Inventory.EquippedApparel.Where(a => heavy.Contains(a.ItemDec.DecName)).ToList()) h.Inventory.TryDropItem(a, false, false);
                // The null-conditional keeps an unarmed pawn from throwing here; Contains(null) is
                // simply false.
                if (heavy.Contains(h.Inventory.PrimaryWeapon?.WeaponDec.DecName)) h.Inventory.TryDropItem(h.Inventory.PrimaryWeapon, false, false);
                // Anyone left unarmed gets a hunting rifle, so every member starts on the same
                // baseline weapon.
                if (h.Inventory.PrimaryWeapon == null) h.GiveWeapon(Dec.Database<WeaponDec>.Get("HuntingRifle"), 2);
            }
            // All loose weapons and apparel are removed, so the only stock the planners can see is
            // the four items spawned next.
            foreach (var i in map.GetSpawnedEntities<Item>().Where(i => i is Weapon || i is Apparel).ToList()) i.DeSpawn();
            // Items land one per tile in a row at x 24, 25, 26, 27 on row z 24, one of each kind.
            int x = 24;
            foreach (var dec in new[] { "HuntingRifle", "HeavyMachineGun", "RocketLauncher", "PlateArmor" })
                map.SpawnItem(Dec.Database<ItemDec>.Get(dec), new Godot.Vector3I(x++, 0, 24), 1);
            // Promotes the first colonist to sergeant, forms a squad of both, then reselects the
            // sergeant and opens the squads panel; the output text carries the new squad's name.
            string made = Game.Run("select Greta", "dev Promote selected: Serg", "select Greta Hale", "dev New squad", "select Greta", "click SQUADS");
            // The captured group is the full "Squad N" text; with no match it is an empty string
            // and the test's asserts fail rather than setup throwing.
            test(Regex.Match(made, @"created (Squad \d+)").Groups[1].Value);
        }
        finally
        {
            // Panel, squad and rank are undone by command before the load, then the save restores
            // everything else.
            Game.Run("click CLOSE", "select Greta", "dev Disband selected's squad", "dev Demote / retire selected", "load " + before, "select");
        }
    }

    [Fact]
    public void IssuedDoctrineIsFetchedByTheMembers() => OnSquad(false, squad =>
    {
        // Research is off here, and the rocket launcher is the only one spawned, so this is the
        // exact item the member should end up holding.
        var launcher = World.Active.ActiveMap.GetSpawnedEntities<Weapon>().First(w => w.WeaponDec.DecName == "RocketLauncher");
        // Picks the first doctrine option on the panel and issues it; the expected line says
        // Marksman picks the launcher.
        string issue = Game.Run("click > #1", "click ISSUE DOCTRINE");
        Assert.True(issue.Contains("[doctrine] " + squad + " — Marksman: issue RocketLauncher (range 40, ideal 60, 1 in stock) — 1 loadout(s) changed"), issue);
        var greta = Pawn("Greta");
        Assert.Equal("RocketLauncher", greta.Loadout.PrimaryWeapon.Weapon.DecName);
        // Issuing only changes the loadout order; the weapon in hand stays the old rifle until the
        // pawn fetches the new one.
        Assert.Equal("HuntingRifle", greta.Inventory.PrimaryWeapon.WeaponDec.DecName);   // nothing in her hand yet
        // 1500 ticks is given as time to walk to the launcher and pick it up.
        Game.Run("tick 1500");
        Assert.Same(launcher, greta.Inventory.PrimaryWeapon);                          // she walked to it
        // Cycling the doctrine afterwards must report that no weapon was placed into a hand
        // directly.
        Assert.Contains("nothing was teleported into a hand", Game.Run("dev Cycle doctrine"));
    });

    [Fact]
    public void CustomDoctrineIsWrittenEditedSavedAndDeleted() => OnSquad(true, squad =>
    {
        // Creates a custom doctrine on the squad's Assault template, names it, picks the first
        // weapon option and adds one kit slot.
        string made = Game.Run("click NEW CUSTOM", "click " + squad + " Assault", "type Riflemen", "click > #1", "click + #1", "click DONE");
        // Group 1 is the generated id and group 2 the chosen weapon; the asserts after the save
        // round trip check both.
        var m = Regex.Match(made, @"\[doctrine\] custom (cd\d+) 'Riflemen': (\w+) \+ \[\], 5 spare mags");
        Assert.True(m.Success, made);
        string id = m.Groups[1].Value;
        string file = Path.Combine(Dir, "custom");
        // A save then a load must report the custom doctrines it read back.
        Assert.Contains("custom doctrines loaded: ", Game.Run("save " + file, "load " + file));
        // After the reload the book must still hold the same weapon under the same id.
        Assert.Equal(m.Groups[2].Value, Book.Get(id).Weapon);
        string edit = Game.Run("select Greta", "click SQUADS", "ui");
        Assert.Contains("RIFLEMEN", edit);
        Assert.Contains("[doctrine] deleted custom " + id + " — 1 squad(s) back on their built-in doctrine",
            Game.Run("click EDIT", "click DELETE", "click CONFIRM"));
    });

    /// <summary>
    /// Reads the private static Book field of DoctrineAdapter by reflection; each ! makes a missing
    /// type or field throw at once.
    /// </summary>
    static DoctrineBook Book => (DoctrineBook)typeof(DoctrineBook).Assembly.GetType("RankAndFile.DoctrineAdapter")!
        .GetField("Book", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void AutoMaintainReissuesAnOptedInSquad() => OnSquad(true, squad =>
    {
        // Opting the squad in must be acknowledged before any time passes.
        Assert.Contains(squad + " auto-maintain ON.", Game.Run("click > #1", "click AUTO"));
        // Within 600 ticks the first auto-maintain pass issues the Marksman launcher as a manual
        // issue would.
        Assert.Contains("[doctrine] auto-maintain " + squad + " — Marksman: issue RocketLauncher", Game.Run("tick 600"));
        Assert.DoesNotContain("auto-maintain " + squad, Game.Run("tick 600"));         // nothing left to change
    });

    [Fact]
    public void QuartermasterCorpsAndSupportWeaponsGateTheirControls() => OnSquad(false, squad =>
    {
        // With research off, the custom, auto and kit controls are all rendered disabled.
        string ui = Game.Run("ui");
        Assert.Contains("[CUSTOM: LOCKED] (disabled)", ui);
        Assert.Contains("[AUTO: OFF] (disabled)", ui);
        Assert.Contains("LOCKED — RESEARCH SUPPORT WEAPONS FIRST", ui);
        Assert.Contains("[+] (disabled)", ui);
        // A panel built while the research was done, clicked after it is shut: the code's refusal flashes.
        foreach (var (click, refusal) in new[] { ("NEW CUSTOM", "Research Quartermaster Corps first"), ("+ #1", "Research Support Weapons first") })
        {
            // Research is switched on only while the panel is rebuilt, then switched off again, so
            // the buttons are live but the gate behind them is shut.
            Research(true);
            Game.Run("click CLOSE", "click SQUADS");
            Research(false);
            Assert.Contains(refusal, Game.Run("click " + click, "ui"));
        }
        // No refused click may have written a primary weapon into anyone's loadout.
        Assert.Equal(0, World.Active.ActiveMap.GetSpawnedEntities<Human>().Count(h => h.Loadout?.PrimaryWeapon != null));
    });

    [Fact]
    public void SquadKitIsOrderedFromTaggedStockAndFetched() => OnSquad(true, squad =>
    {
        // Adds one slot on each of the first two kit rows and issues; stock comes from the items
        // spawned during setup.
        string issue = Game.Run("click + #1", "click + #2", "click ISSUE KIT");
        Assert.Contains(squad + " kit: 2 issued", issue);
        Assert.Contains("← HeavyMachineGun (heavy_weapon)", issue);
        Assert.Contains("← RocketLauncher (launcher)", issue);
        Game.Run("tick 1500");
        // Names are sorted so the check does not depend on which member took which weapon.
        var carried = new[] { Pawn("Greta"), Pawn("Hale") }.Select(h => h.Inventory.PrimaryWeapon.WeaponDec.DecName).OrderBy(n => n);
        Assert.Equal(new[] { "HeavyMachineGun", "RocketLauncher" }, carried);
    });

    [Fact]
    public void PlannerPicksByRangeAndStockAndLeavesKitAlone()
    {
        // Each candidate is id, range and stock count; the sniper has zero stock.
        var stock = new[] { new WeaponCandidate("Pistol", 18, 5), new WeaponCandidate("Rifle", 32, 1), new WeaponCandidate("Sniper", 70, 0) };
        var members = new List<DoctrineMember>
        {
            new DoctrineMember { Id = "kit", KitHolder = true },
            new DoctrineMember { Id = "has", OrderedPrimary = "Rifle" },
            new DoctrineMember { Id = "a", CurrentRange = 18 },
            new DoctrineMember { Id = "b", CurrentRange = double.NaN },
        };
        // Members cover each outcome: a kit holder, one already ordered the rifle, one on a
        // pistol-range weapon, one whose range is unknown (NaN).
        var p = DoctrinePlanner.Plan(Doctrine.Marksman, members, stock, null);
        Assert.Equal("Rifle", p.Pick.Id);                  // the sniper is out of stock
        Assert.Equal(new[] { "kit" }, p.KitSkipped);
        Assert.Equal(new[] { "has" }, p.AlreadyRight);
        Assert.Equal(new[] { "a" }, p.IssueTo);
        // The assertion expects one member the plan could not supply.
        Assert.Equal(1, p.Shortfall);
        // Breach (ideal 15): a pistol man keeps his fit; ties go to the longer range.
        p = DoctrinePlanner.Plan(Doctrine.Breach, new[] { new DoctrineMember { Id = "a", CurrentRange = 18 } }, stock, null);
        Assert.Equal(new[] { "a" }, p.AlreadyRight);
        // Between ranges 25 and 35 with stock for both, Assault must pick the longer one.
        Assert.True(DoctrineCatalog.TryPickPrimary(Doctrine.Assault, new[] { new WeaponCandidate("S", 25, 1), new WeaponCandidate("L", 35, 1) }, out var best));
        Assert.Equal("L", best.Id);
        Assert.Equal(120, DoctrinePlanner.RoundsFor(30, 3));
        // Stock 0 for the sniper means the custom plan has no pick, and 50 spare magazines is
        // above the allowed maximum.
        var custom = DoctrinePlanner.PlanCustom(new CustomDoctrine { Name = "c", Weapon = "Sniper", SpareMagazines = 50 }, members, stock, null);
        Assert.False(custom.HasPick);
        // The excess is clamped to the book's maximum rather than rejected.
        Assert.Equal(DoctrineBook.MaxSpareMagazines, custom.SpareMagazines);
    }

    [Fact]
    public void AutoMaintainIsDueHourlyOutsideCombatWhenThePlanIssues()
    {
        // NaN for the last run means never run before, so it is due at once.
        Assert.True(AutoMaintainPolicy.Due(true, false, double.NaN, 5));
        // Last run at 4.5 and now 5 is half an hour apart, so not yet due.
        Assert.False(AutoMaintainPolicy.Due(true, false, 4.5, 5));
        // Exactly one hour apart (4 to 5) is due.
        Assert.True(AutoMaintainPolicy.Due(true, false, 4, 5));
        // The in-combat flag blocks it even when never run.
        Assert.False(AutoMaintainPolicy.Due(true, true, double.NaN, 5));
        // A squad that is not opted in is never due.
        Assert.False(AutoMaintainPolicy.Due(false, false, double.NaN, 5));
        // A plan with a pick but nobody to issue to is not worth running.
        var plan = new DoctrinePlan { HasPick = true };
        Assert.False(AutoMaintainPolicy.Worthwhile(plan));
        plan.IssueTo.Add("a");
        Assert.True(AutoMaintainPolicy.Worthwhile(plan));
    }

    [Fact]
    public void KitCountsOneWeaponAManLeaderLastAndShortfall()
    {
        // Tag matching is checked by rule: a tagged heavy weapon and a rocket pod match the first
        // two kinds, the heavy-armor tag does not match the third kind with these flags.
        Assert.True(KitKinds.Matches(KitKinds.All[0], new[] { "RaF_HeavyWeapon" }, true, false));
        Assert.True(KitKinds.Matches(KitKinds.All[1], new[] { "Rocket-Pod" }, true, false));
        Assert.False(KitKinds.Matches(KitKinds.All[2], new[] { "RaF_HeavyArmor" }, true, false));
        var members = new List<KitMember>
        {
            new KitMember { Id = "lead", IsLeader = true },
            new KitMember { Id = "a", Carries = new HashSet<string> { "launcher" } },
            new KitMember { Id = "b" },
        };
        var stock = new List<KitStock> { new KitStock { KindId = "heavy_weapon", DecName = "HMG", Available = 3 } };
        // The heavy_weapon count is -1 and heavy_armor asks for 1, with no armor in stock at all.
        var slots = new Dictionary<string, int> { ["heavy_weapon"] = -1, ["heavy_armor"] = 1 };
        var issues = KitPlanner.Plan(members, slots, stock, out var shortfall);
        // The leader comes last in issue order, and the member already carrying a launcher gets
        // nothing.
        Assert.Equal(new[] { "b", "lead" }, issues.Select(i => i.PawnId));   // a carries a launcher already
        Assert.Equal(1, shortfall["heavy_weapon"]);
        Assert.Equal(1, shortfall["heavy_armor"]);
    }
}
