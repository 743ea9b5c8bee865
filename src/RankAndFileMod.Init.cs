/*
 * Holds the start-up wiring and the dev tooling of the mod's main class. Init stores the context,
 * loads drill clips, tries to install the identity bridge, registers save slots, schedules
 * periodic ticks, subscribes to game events and adds the dev commands. Research state is read
 * through a cached dec lookup and pushed into the captain registry's rules every 120 ticks. Each
 * save method throws while the identity bridge is missing, returns null when no pawn order is
 * staged, and otherwise serializes, writing pawns by persisted key, and wraps the text with
 * WithNonce. Each loader replaces the live object and falls back to an empty one when LoadRoster
 * yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;
using AshForge.ModLoader;
using Dec;
using Godot;
using HarmonyLib;

namespace RankAndFile;

/// <summary>
/// Rank and File — captaincy, a command layer, squads, tactical AI and enemy
/// officers for Ascent of Ashes.
///
/// SAVES ARE FENCED OFF until the identity bridge is installed. Our records are
/// keyed on runtime-only pawn handles, and without the bridge a load would
/// rebind captains and squads to the wrong pawns.
/// <see cref="PersistenceFenceMessage"/> has the full mechanism.
/// </summary>
public sealed partial class RankAndFileMod : IAshForgeModContext
{
    // Floating labels over every spawned enemy standard on the active map.
    private IEnumerable<(Vector3, string)> EnemyFlagLabels()
    {
        // The method is an iterator, so the active map is read only when the caller starts
        // enumerating, not when the method is called.
        var map = World.Active?.ActiveMap;
        foreach (var std in _enemyStandards)
        {
            // A standard yields a label only when it belongs to the active map and its entity
            // still exists and is spawned, so destroyed or despawned standards simply drop out.
            if (std.Map == map && std.Ent != null && std.Ent.IsSpawned)
                yield return (std.Ent.PositionWorld, (std.Name ?? "enemy") + "'s colours");
        }
    }

    // Dev-only: report every tracked enemy standard, each boss force's colours,
    // and the per-member break chances the hostile morale sweep would roll.
    private void DevColours()
    {
        // The empty case is reported explicitly; otherwise the loops below would print nothing and
        // look like a silent failure.
        if (_enemyStandards.Count == 0) Info("[dev] colours: no enemy standard tracked.");
        foreach (var std in _enemyStandards)
        {
            // The position is nullable so that a standard without an entity still gets a line,
            // with an empty position.
            Vector3? at = std.Ent != null ? std.Ent.PositionWorld : null;
            // A standard with no force object is reported as coming from a save.
            var force = std.Force == null
                ? "none (from save)"
                : $"{std.Force.Colours} (officer alive {std.Force.OfficerAlive})";
            Info($"[dev] colours: {std.Name} at {at} force {force}");
        }
        foreach (var g in _officers.Forces.Where(x => x.BossName != null))
            Info($"[dev] colours: boss {g.BossName} tier {g.Tier} colours {g.Colours}, alive {g.AliveCount}/{g.Total}");
        foreach (var f in _officers.Forces.Where(x => x.BossName != null))
        {
            // Dead members and the officer himself are left out, so the list holds only the
            // members a morale sweep would roll for; each entry shows veterancy and the chance
            // BreakCheck computes from the force context, that veterancy, the guard flag and the
            // force rules.
            var chances = f.Members
                .Where(m => !m.Dead && m.Id != f.OfficerId)
                .Select(m => (m.IsGuard ? "guard " : "") + "vet " + m.Veterancy01.ToString("0.00") + " → "
                             + BreakCheck.Chance(f.Context(), m.Veterancy01, m.IsGuard, f.Rules).ToString("0.00"));
            Info($"[dev] colours: {f.BossName} break chances (needs checks {HostileMorale.NeedsChecks(f.Context())}, "
                 + $"penalty {HostileMorale.Penalty(f.Context()).ToString("0.00")}): {string.Join(", ", chances)}");
        }
    }

    // Dev-only: move the named colonist next to an enemy standard on this map.
    private void DevToStandard(string nick)
    {
        // The nick is matched case-insensitively against the player's humans; the first match
        // wins.
        var pawn = PlayerHumans().FirstOrDefault(x => x != null && string.Equals(NickOf(x), nick, StringComparison.OrdinalIgnoreCase));
        // Only a standard with a live entity on the currently active map qualifies.
        var std = _enemyStandards.FirstOrDefault(x => x.Ent != null && x.Map == World.Active?.ActiveMap);
        if (pawn == null || std == null) { Warn("[dev] tostd <nick>: need a colonist and an enemy standard on this map."); return; }
        // The pawn is sent one unit along X from the standard, so it does not land on the
        // standard's own position.
        pawn.MoveTo(std.Ent.PositionWorld + new Vector3(1f, 0f, 0f));
        Info($"[dev] {nick} moved beside {std.Name}'s standard.");
    }

    // Dev-only: destroy the first enemy standard on this map.
    private void DevDestroyEnemyStandard()
    {
        var std = _enemyStandards.FirstOrDefault(x => x.Ent != null && x.Map == World.Active?.ActiveMap);
        if (std == null) { Warn("[dev] smashstd: no enemy standard on this map."); return; }
        // Destruction is deferred to the spawner rather than done inline.
        EntitySpawner.DestroyDeferred(std.Ent);
        Info($"[dev] destroyed {std.Name}'s standard (as fire or a fight around it would).");
    }

    // Officer Commission counts as done when researched or when toggled on by
    // the dev command.
    private bool CaptainResearchDone
        => _captainResearchDone || ResearchComplete(ResearchOfficerCommission);

    /// <summary>
    /// Looks up research decs by name and memoizes the result in _researchDecs, including a null
    /// from a failed lookup, so each name is looked up and warned about at most once.
    /// </summary>
    private static Ascent.Entities.ResearchItemDec ResearchDec(string decName)
    {
        if (_researchDecs.TryGetValue(decName, out var dec)) return dec;
        // A lookup that throws is turned into a null entry plus a warning; callers must treat null
        // as "not available".
        try { dec = Dec.Database<Ascent.Entities.ResearchItemDec>.Get(decName); }
        catch (Exception ex) { dec = null!; Log.Warn($"[research] lookup failed for {decName}: {ex.Message}"); }
        _researchDecs[decName] = dec;
        return dec!;
    }

    /// <summary>
    /// Reports whether the named research is unlocked in the active world; it returns false for an
    /// unknown dec, when no world or research manager exists, and on any exception.
    /// </summary>
    private static bool ResearchComplete(string decName)
    {
        try
        {
            var dec = ResearchDec(decName);
            if (dec == null) return false;
            var rm = Ascent.Worlds.World.Active?.ResearchManager;
            return rm != null && rm.IsTechUnlocked(dec);
        }
        catch { return false; }
    }

    // Dev-only: complete every RaF research node and lift the rank caps for
    // this session.
    private void DevUnlockEverything()
    {
        if (World.Active?.ResearchManager == null) { Warn("load a colony first."); return; }
        // Each RaF research node is completed before the caps are lifted and the tunables are
        // re-applied, so the rules pick up both the new research and the dev override at once.
        foreach (var n in AllResearch) CompleteResearch(n);
        _devNoCaps = true;
        ApplyResearchTunables();
        // The count is taken through ResearchComplete rather than assumed, so the message shows
        // how many completions actually took hold, for example 3 of 4 if one dec failed to
        // resolve.
        int done = System.Linq.Enumerable.Count(AllResearch, ResearchComplete);
        Info($"[dev] unlock everything: {done}/{AllResearch.Length} RaF research complete; rank caps lifted for this session.");
        // Refresh failures are swallowed so that a deck UI which cannot refresh does not abort the
        // dev command after its work is done.
        try { CommandDeck.Refresh(); } catch { }
    }

    // Dev-only: make the selected colonist an officer (Sergeant if they were
    // not one yet), top the Captaincy track up to level 20, and fill Command.
    // Lets a tester exercise the captain sheet, perks, and commands without
    // grinding XP. Not a game feature.
    private void DevMaxSelectedOfficer()
    {
        var h = SelectedPlayerHuman();
        if (h == null) { Warn("select one of your colonists first."); return; }
        var id = IdOf(h);
        // Only colonists who are not yet officers are promoted; an existing officer keeps their
        // current rank.
        if (!_registry.IsOfficer(id))
        {
            // The tunables are refreshed first so that the promotion's cap check uses the current
            // research and dev-cap state.
            ApplyResearchTunables();
            var pr = _registry.TryPromote(id, Rank.Sergeant, ColonistCount(), CaptainResearchDone);
            if (!pr.Succeeded) { Warn($"could not make them an officer — {pr.Reason}"); return; }
        }
        _registry.TryGet(id, out var rec);
        // Grants exactly the XP still missing to reach the max level, clamped at zero: with the
        // max level needing 10000 XP and 7200 already earned, 2800 is granted, and an officer
        // already past the threshold receives 0. rec is non-null here because the officer check or
        // the promotion above has succeeded.
        var grant = _registry.GrantXp(id, Math.Max(0, Leveling.XpForLevel(Leveling.MaxLevel) - rec!.CaptaincyXp));
        // Command is filled after the grant, so the maximum reflects the new level.
        rec.CommandCurrent = CommandPolicy.MaxFor(rec);
        Info($"[dev] {NameOf(h)}: {RankInfo.Name(rec.Rank)}, level {grant.NewLevel}, {PerkEconomy.PointsAvailable(rec)} perk point(s), Command full.");
        try { CommandDeck.Refresh(); } catch { }
    }

    // Dev-only: grant Captaincy XP to the selected officer directly, so a
    // tester can work a single officer up the ladder by hand. Not a game
    // feature — routed through the same GrantXp path everything else uses.
    private void DevAddXpSelected(double amount)
    {
        var h = SelectedPlayerHuman();
        if (h == null) { Warn("select one of your officers first."); return; }
        var id = IdOf(h);
        // Non-officers are refused, since the registry only tracks Captaincy XP for officers.
        if (!_registry.IsOfficer(id)) { Warn($"{NameOf(h)} is not an officer — promote them first (Captaincy is an officer's skill)."); return; }
        // The grant returns the old and new levels, which the message reports; the record is
        // fetched afterwards so the perk points include the levels just gained.
        var grant = _registry.GrantXp(id, amount);
        _registry.TryGet(id, out var rec);
        Info($"[dev] {NameOf(h)} +{amount:0} Captaincy XP: level {grant.OldLevel} → {grant.NewLevel}, {PerkEconomy.PointsAvailable(rec!)} perk point(s) to spend.");
        try { CommandDeck.Refresh(); } catch { }
    }

    // Publishes the research gates and applies research-driven rules: Field
    // Command tightens the captains-per-colonist ratio from 8 to 6; the dev
    // unlock lifts the caps entirely.
    private void ApplyResearchTunables()
    {
        // The gate delegate is republished on each call, so gate checks elsewhere always read live
        // research state through ResearchComplete.
        ResearchGates.Done = ResearchComplete;
        if (_registry == null) return;
        // The ratio is 6 colonists per captain with Field Command researched and 8 without; with
        // 24 colonists that means 4 captains against 3.
        _registry.Rules.ColonistsPerCaptain = ResearchComplete(ResearchFieldCommand) ? 6 : 8;
        // The dev override is applied after the research rule, so it always wins: every colonist
        // may be a captain or lieutenant, and the lower tiers have no cap.
        if (_devNoCaps)
        {
            _registry.Rules.ColonistsPerCaptain = 1;
            _registry.Rules.ColonistsPerLieutenant = 1;
            _registry.Rules.LowerTierUncapped = true;
        }
        // The foreign-service flags are copied from research on each call, because this method
        // runs on a 120-tick schedule as well as on demand.
        ForeignServiceAdapter.ProtocolsResearched = ResearchComplete("ForeignServiceProtocols");
        ForeignServiceAdapter.AllianceDoctrineResearched = ResearchComplete("AllianceDoctrine");
        ForeignServiceAdapter.DiplomaticCorpsResearched = ResearchComplete("DiplomaticCorps");
    }

    /// <summary>
    /// Runs once when the mod is loaded; everything that must exist before a save loads, such as
    /// the identity bridge and the save registrations, comes before the tick schedules and dev
    /// commands.
    /// </summary>
    public void Init(ModContext ctx)
    {
        // The context is stored first, as the methods wired below may use it.
        _ctx = ctx;
        try
        {
            var assets = ModAssetsDir();
            // Drill clips are loaded from the Drill folder under the mod assets, or with a null
            // folder when no assets directory is found; any failure is only logged, so init
            // continues without animations.
            DrillAnimations.LoadAll(assets != null ? Path.Combine(assets, "Drill") : null, Log.Info);
        }
        catch (Exception ex) { Log.Warn($"[drill-anim] clips not loaded: {ex.Message}"); }
        DrillDriver.TrainingRifleStock = TrainingRifle.Stock;
        try
        {
            ResolveAgainstLoadedAssemblies();
            // The identity bridge patches the game through Harmony under its own id; if this
            // throws, every Save method below keeps throwing NotSupportedException, so the mod
            // runs but writes no save data.
            IdentityBridge.Install(new Harmony("ashforge.rankandfile.identity"));
        }
        catch (Exception ex) { Log.Warn($"[identity] bridge not installed (persistence stays fenced): {ex.GetType().Name} — {ex.Message}"); }

        // The officer roster uses the default save slot at version 1; every other blob has its own
        // named key, so each can be skipped or fail independently.
        ctx.RegisterSaveData(1, SaveBlob, LoadBlob);
        ctx.RegisterSaveData("rankandfile.squads", 1, SaveSquads, LoadSquads);
        ctx.RegisterSaveData("rankandfile.foreignservice", 1, SaveForeignService, LoadForeignService);
        ctx.RegisterSaveData("rankandfile.barorder", 1, SaveBarOrder, LoadBarOrder);
        ctx.RegisterSaveData("rankandfile.combatlog", 1, SaveCombatLog, LoadCombatLog);
        ctx.RegisterSaveData("rankandfile.drilled", 1, SaveDrilled, LoadDrilled);
        ctx.RegisterSaveData("rankandfile.doctrines", 1, SaveDoctrines, LoadDoctrines);
        ctx.RegisterSaveData("rankandfile.history", 1, SaveHistory, LoadHistory);
        ctx.RegisterSaveData("rankandfile.decorations", 1, SaveDecorations, LoadDecorations);
        // Decoration hooks are installed right after the decorations slot is registered, and the
        // standards and flags hooks after the standards and bounties slots.
        InstallDecorationHooks();
        ctx.RegisterSaveData("rankandfile.standards", 1, SaveStandards, LoadStandards);
        ctx.RegisterSaveData("rankandfile.bounties", 1, SaveBounties, LoadBounties);
        InstallStandards();
        StandardFlags.Hook();
        // Drivers are bound to the registry as it is at init; LoadBlob rebinds them after a load
        // replaces it.
        RebindDrivers();

        // The null-conditional call makes the scan a no-op until an aura scanner exists.
        ctx.ScheduleEvery(AuraScanIntervalTicks, () => _aura?.Scan());
        ctx.ScheduleEvery(CommandTickIntervalTicks, CommandTick);
        try
        {
            ResolveAgainstLoadedAssemblies();
            // The squad control layer is installed in its own try block, so its failure leaves the
            // command deck and the rest of init intact.
            SquadControl.Install(ctx, _squads);
        }
        catch (Exception ex) { Log.Warn($"[squad] control layer not installed: {ex.GetType().Name} — {ex.Message}"); }

        try
        {
            // The deck receives callbacks rather than data: the selected-pawn source, an officer
            // test, a captain sheet builder, a sheet opener, a tactic caster and a roster opener,
            // so it always reads the current registry and command driver.
            CommandDeck.Install(
                SelectedPlayerHuman,
                pawn => pawn != null && _registry.IsOfficer(IdOf(pawn)),
                pawn => CaptainSheetData.Build(_registry, IdOf(pawn), NameOf(pawn), ColonistCount(), CaptainResearchDone,
                    _command != null ? _command.CooldownsFor(IdOf(pawn)) : null, null, null, null),
                ShowSheet,
                (pawn, tacticId) =>
                {
                    // BeforeCast can take over a cast entirely; when it returns true, no tactic is
                    // tried and nothing is reported here.
                    if (BeforeCast(pawn, tacticId)) return;
                    var id = IdOf(pawn);
                    // Without a command driver the cast still produces a failed result with the
                    // NotOfficer status, so the refusal message below handles it.
                    var result = _command != null
                        ? _command.TryCast(id, tacticId)
                        : TacticResult.Fail(TacticStatus.NotOfficer, "no driver");
                    // The message uses the catalog name when the tactic id is known, and the raw
                    // id otherwise.
                    var def = TacticCatalog.Get(tacticId);
                    if (result.Succeeded)
                    {
                        Info($"{NameOf(pawn)} ordered {(def != null ? def.Name : tacticId)} (−{result.CommandSpent:0} Command, +{result.XpGained:0} XP).");
                        return;
                    }
                    Warn($"tactic refused — {result.Reason}");
                },
                pawn => SquadRosterPanel.Open(() => BuildRosterData(IdOf(pawn)), RosterAction));
        }
        catch (Exception ex) { Log.Warn($"[deck] not wired: {ex.GetType().Name} — {ex.Message}"); }

        // The ribbon callbacks are installed outside any try block; they build the deck's ribbons
        // from the pawn's foreign-service awards, capped at MaxRibbonsOnDeck, and separately count
        // those that overflow.
        CommandDeck.InstallRibbons(
            pawn => ForeignServiceView.BuildRibbons(_foreign.AwardsOf(IdOf(pawn)),
                factionId => ForeignServiceAdapter.FactionHasUnitsOnMap(factionId), _foreign.Hidden, MaxRibbonsOnDeck),
            pawn => ForeignServiceView.OverflowCount(_foreign.AwardsOf(IdOf(pawn)), _foreign.Hidden, MaxRibbonsOnDeck));

        ctx.ScheduleEvery(SuppressionDecayIntervalTicks, SuppressionTick);
        ctx.ScheduleEvery(30, FormationTick);
        // The facer runs every tick, the most frequent job scheduled here; formation and emblem
        // updates run every 30 ticks.
        ctx.ScheduleEvery(1, Facer.Tick);
        ColonistBar.InstallResolver(PawnById);
        ColonistBar.InstallCard(RafCardFactsFor);
        CommandDeck.OpenSquads = () => SquadPanel.Toggle(SquadPanelHostFor());
        ColonistBar.OpenSquads = () => SquadPanel.Toggle(SquadPanelHostFor());
        // The colonist bar gets callbacks for facts, squad order, selection, focus, sheet opening,
        // a selected check that turns any exception into false, and health.
        ColonistBar.Install(BuildColonistFacts, SquadOrderIds, SelectPawnById, FocusPawnById, OpenSheetById,
            h =>
            {
                try { return Ascent.UI.Selection.IsSelected(h); }
                catch { return false; }
            },
            SafeHealth01);
        // The bar is rebuilt on a timer, which picks up changes made by the other ticks.
        ctx.ScheduleEvery(ColonistBarRebuildIntervalTicks, ColonistBar.Rebuild);
        ctx.ScheduleEvery(120, RunDevTrigger);
        ctx.ScheduleEvery(120, TutorialTick);
        WireManual();
        ctx.ScheduleEvery(600, AutoMaintainTick);
        // Node injection is attempted once at init, where a failure is logged, and then again
        // every 30 ticks.
        try { NodeInjection.InstallOnce(); }
        catch (Exception ex) { Log.Warn($"[tac] node injection skipped: {ex.GetType().Name} — {ex.Message}"); }
        ctx.ScheduleEvery(30, NodeInjection.InstallOnce);
        ctx.ScheduleEvery(BreakCheckIntervalTicks, () => _officers?.BreakTick());
        // Re-applying the tunables every 120 ticks means research completed in play reaches the
        // registry rules within 120 ticks.
        ctx.ScheduleEvery(120, ApplyResearchTunables);
        ctx.ScheduleEvery(DrillTickIntervalTicks, DrillTick);
        ctx.ScheduleEvery(120, EngagementTick);
        ctx.ScheduleEvery(120, StandardsTick);
        ctx.ScheduleEvery(30, EmblemTick);
        ctx.ScheduleEvery(120, BountyTick);
        ctx.ScheduleEvery(120, ColoursTick);

        // Combat events are routed to handlers by the event names below.
        ctx.Subscribe("PawnDied", OnPawnDied);
        ctx.Subscribe("PawnDowned", OnPawnDowned);
        ctx.Subscribe("DamageDealt", OnDamageDealt);
        ctx.Subscribe("AgentGroupSpawned", OnAgentGroupSpawned);
        ctx.Subscribe("RaidSpawned", OnRaidSpawned);
        ctx.Subscribe("CombatState", OnCombatState);

        // All dev commands go under one group name; most act on the selected colonist or their
        // squad.
        ctx.AddDevCommand("Rank and File", "Unlock everything (all research, no rank caps)", DevUnlockEverything);
        ctx.AddDevCommand("Rank and File", "Max out selected officer (level 20, full Command)", DevMaxSelectedOfficer);
        ctx.AddDevCommand("Rank and File", "+1000 Captaincy XP (selected officer)", () => DevAddXpSelected(1000));
        ctx.AddDevCommand("Rank and File", "Promote selected: Corporal", () => PromoteSelected(Rank.Corporal));
        ctx.AddDevCommand("Rank and File", "Promote selected: Sergeant", () => PromoteSelected(Rank.Sergeant));
        ctx.AddDevCommand("Rank and File", "Promote selected: Staff Sergeant", () => PromoteSelected(Rank.StaffSergeant));
        ctx.AddDevCommand("Rank and File", "Promote selected: Lieutenant", () => PromoteSelected(Rank.Lieutenant));
        ctx.AddDevCommand("Rank and File", "Promote selected: Captain", () => PromoteSelected(Rank.Captain));
        ctx.AddDevCommand("Rank and File", "Promote selected: Commander", () => PromoteSelected(Rank.Commander));
        ctx.AddDevCommand("Rank and File", "Open captain sheet (selected)", OpenSheetForSelected);
        ctx.AddDevCommand("Rank and File", "Plant a squad standard here", () => PlaceStructure("RankAndFile_SquadStandard"));
        ctx.AddDevCommand("Rank and File", "Plant a rally mast here", () => PlaceStructure("RankAndFile_RallyMast"));
        ctx.AddDevCommand("Rank and File", "Raise a command post here", () => PlaceStructure("RankAndFile_CommandHQ"));
        ctx.AddDevCommand("Rank and File", "Assign selected as Drill Master", AssignDrillMasterSelected);
        ctx.AddDevCommand("Rank and File", "Begin drill (selected trainees)", BeginDrillSelected);
        ctx.AddDevCommand("Rank and File", "End drill", EndDrill);
        ctx.AddDevCommand("Rank and File", "Cycle drill focus", CycleDrillFocus);
        ctx.AddDevCommand("Rank and File", "Drill status", DrillStatusReadout);
        ctx.AddDevCommand("Rank and File", "Read combat skills (selected)", ReadSkillsSelected);
        ctx.AddDevCommand("Rank and File", "Grant Captaincy XP +500 (selected)", GrantXpSelected);
        ctx.AddDevCommand("Rank and File", "Simulate captain loss (selected) [dev]", SimulateLossSelected);
        ctx.AddDevCommand("Rank and File", "Demote / retire selected", RetireSelected);
        ctx.AddDevCommand("Rank and File", "List officers", ListOfficers);
        ctx.AddDevCommand("Rank and File", "Toggle Officer Commission research (dev)", ToggleResearch);
        ctx.AddDevCommand("Rank and File", "Complete Officer Commission (real research)", () => CompleteResearch(ResearchOfficerCommission));
        ctx.AddDevCommand("Rank and File", "Complete Field Command (real research)", () => CompleteResearch(ResearchFieldCommand));
        ctx.AddDevCommand("Rank and File", "Toggle in-combat (dev, Command regen)", ToggleCombat);
        ctx.AddDevCommand("Rank and File", "Dump UI theme metrics (select a colonist first)", ThemeProbe.Dump);
        ctx.AddDevCommand("Rank and File", "New squad from selection", NewSquadFromSelection);
        ctx.AddDevCommand("Rank and File", "Add selected to nearest squad", AddSelectedToSquad);
        ctx.AddDevCommand("Rank and File", "Cycle stance of selected's squad", CycleStanceSelected);
        ctx.AddDevCommand("Rank and File", "Cycle doctrine of selected's squad", CycleDoctrineSelected);
        ctx.AddDevCommand("Rank and File", "Re-issue doctrine of selected's squad", ApplyDoctrineSelected);
        ctx.AddDevCommand("Rank and File", "Cycle formation of selected's squad", CycleFormationSelected);
        ctx.AddDevCommand("Rank and File", "Bind selected's squad to next free control group", BindSelectedSquadHotkey);
        ctx.AddDevCommand("Rank and File", "Disband selected's squad", DisbandSelectedSquad);
        ctx.AddDevCommand("Rank and File", "List squads", ListSquads);
        ctx.AddDevCommand("Rank and File", "Open squad roster (selected's squad)", OpenSquadRoster);
        ctx.AddDevCommand("Rank and File", "Stage an engagement (dev: begin -> end, won)", () => StageEngagement(true));
        ctx.AddDevCommand("Rank and File", "Stage a LOST engagement (dev)", () => StageEngagement(false));
        ctx.AddDevCommand("Rank and File", "Spawn a raid (dev: real hostiles)", () => SpawnRaid("e", 0, "RaidersLow", false, false));
        ctx.AddDevCommand("Rank and File", "Advance squad onto nearest hostile (dev)", AdvanceOnHostiles);
        ctx.AddDevCommand("Rank and File", "Suppress selected (dev, +2 near-miss)", SuppressSelected);
        ctx.AddDevCommand("Rank and File", "Tactics readout (selected)", TacticsReadoutSelected);
        ctx.AddDevCommand("Rank and File", "Tactical nodes: have they fired?", () =>
        {
            Info("[tac] " + NodeInjection.InjectedReport());
            Info("[tac] " + TacticalRuntime.FiredReport());
        });
        ctx.AddDevCommand("Rank and File", "Form hostile officer force (from raiders)", FormHostileForce);
        ctx.AddDevCommand("Rank and File", "Kill hostile officer (dev, trigger shock)", KillHostileOfficer);
        // Runs the same break sweep the scheduled tick runs, but immediately; this lambda does not
        // guard against a null officer manager, unlike the scheduled one.
        ctx.AddDevCommand("Rank and File", "Run hostile morale sweep now", () => _officers.BreakTick());

        // The counts are read after the save slots are registered, so they show whatever registry
        // and squads exist once init finishes.
        Log.Info($"init (id={ctx.ModId}) — captaincy + command + squads + tactical AI + enemy officers. Officers restored: {_registry.Count}, squads: {_squads.Count}.");
    }

    // Officer roster save/load. Keyed by the bridge's PERSISTED pawn key.
    private string SaveBlob()
    {
        // Throwing while the bridge is missing stops the roster from being saved under
        // runtime-only handles, which could not be matched to the same pawns on load.
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        // With no staged pawn order there is nothing to map handles to persisted keys, so the blob
        // is skipped with a null return instead of being written wrongly.
        if (!IdentityBridge.HasStagedOrder)
        { Log.Warn("[identity] no pawn order staged for this save — skipping the officer roster blob."); return null!; }
        // Each officer is written under the bridge's persisted key, and the text is wrapped by
        // WithNonce before it goes to the save.
        return WithNonce(_registry.Serialize(IdentityBridge.ToPersistedKey));
    }
    private void LoadBlob(ModSaveLoad? info)
    {
        // Keys are mapped back to live pawns through the bridge; a null from LoadRoster becomes an
        // empty registry.
        var loaded = LoadRoster(info, blob => CaptainRegistry.Deserialize(blob, IdentityBridge.FromPersistedKey))
                     ?? new CaptainRegistry();
        // The current rules object is carried over, so research-driven caps and the dev override
        // survive the swap instead of resetting to defaults.
        loaded.Rules = _registry.Rules;
        _registry = loaded;
        // Drivers held the old registry, so they are rebound to the loaded one.
        RebindDrivers();
        Log.Info($"save-data loaded: {_registry.Count} officer(s) (existed={info != null && info.Existed}).");
    }

    // Squad roster save/load, keyed the same way.
    private string SaveSquads()
    {
        // Same fence and same skip as the officer roster, since squads reference pawns by handle
        // too.
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        if (!IdentityBridge.HasStagedOrder)
        { Log.Warn("[identity] no pawn order staged for this save — skipping the squad roster blob."); return null!; }
        return WithNonce(_squads.Serialize(IdentityBridge.ToPersistedKey));
    }

    // Custom doctrines save.
    private string SaveDoctrines()
    {
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        if (!IdentityBridge.HasStagedOrder)
        { Log.Warn("[identity] no pawn order staged — skipping the custom doctrines blob."); return null!; }
        // Doctrines are serialized without a pawn key mapping but are still fenced and skipped
        // like the pawn-keyed blobs.
        return WithNonce(DoctrineAdapter.Book.Serialize());
    }
    // Bar order save. Pawns are written by their persisted key.
    private string SaveBarOrder()
    {
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        if (!IdentityBridge.HasStagedOrder)
        { Log.Warn("[identity] no pawn order staged for this save — skipping the bar order blob."); return null!; }
        // The custom bar order is written as persisted keys, so the order can be restored against
        // the pawns' persisted keys.
        return WithNonce(ColonistBarOrder.SerializeOrder(ColonistBar.CustomOrder, IdentityBridge.ToPersistedKey));
    }
    // Combat log save/load. Keyed by PERSISTED pawn key (ToPersistedKey) so a
    // recycled handle can never inherit someone else's record.
    private string SaveCombatLog()
    {
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        if (!IdentityBridge.HasStagedOrder)
        { Log.Warn("[identity] no pawn order staged — skipping the combat log blob."); return null!; }
        // The shared combat ledger is written with each pawn under its persisted key.
        return WithNonce(CombatLog.Ledger.Serialize(IdentityBridge.ToPersistedKey));
    }
    private void LoadCombatLog(ModSaveLoad? info)
    {
        CombatLog.Ledger = LoadRoster(info, blob => CombatLedger.Deserialize(blob, IdentityBridge.FromPersistedKey))
                           ?? new CombatLedger();
        Log.Info($"combat log loaded (existed={info != null && info.Existed}).");
    }

    // Drill-trained roster save/load; the loaded roster is handed to the live
    // driver when one exists. Ids are keyed by the bridge's PERSISTED key.
    private string SaveDrilled()
    {
        if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
        if (!IdentityBridge.HasStagedOrder)
        { Log.Warn("[identity] no pawn order staged — skipping the drill roster blob."); return null!; }
        // Without a drill driver there is nothing to serialize, so the blob is skipped with null.
        return _drill != null ? WithNonce(_drill.Serialize(IdentityBridge.ToPersistedKey)) : null!;
    }
    private void LoadDrilled(ModSaveLoad? info)
    {
        // The loaded roster is kept in _drilledLoaded even when no driver exists yet; a missing or
        // unreadable blob gives an empty roster.
        _drilledLoaded = LoadRoster(info, blob => DrilledRoster.Deserialize(blob, IdentityBridge.FromPersistedKey))
                         ?? new DrilledRoster();
        // A live driver takes the roster at once; without one, only the field holds it.
        _drill?.Load(_drilledLoaded);
        Log.Info($"drill roster loaded: {_drilledLoaded.Count} drilled (existed={info != null && info.Existed}).");
    }
}
