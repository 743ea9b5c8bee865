/*
 * Runs the bounty side of the mod. Intel builds up from the game clock while at home, buys reveals
 * of raider-held expedition destinations, and each revealed bounty gets its officer planted the
 * first time an expedition map for that destination runs. Kill and death hooks only record officer
 * deaths, which BountyTick settles on its next pass, while captures are found by polling; either
 * way PayBounty grants XP, standing, dropped kit and a supply cache once. The shared state is the
 * bounty book, the officer-id-to-bounty map, the pending-death map, the last planted map and the
 * intel clock anchor. Saving needs the identity bridge and a staged pawn order, and loading resets
 * everything keyed on runtime handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AshForge.ModLoader;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace RankAndFile
{
    public sealed partial class RankAndFileMod : IAshForgeModContext
    {
        /// <summary>The gate's reflected handles, resolved once on first use.</summary>
        private static bool _chainsTried;
        /// <summary>
        /// Each handle stays null when the type or member is missing; ChainsLoaded needs All and
        /// ModeOf, and IsChainsCaptive checks IsCaptive on its own.
        /// </summary>
        private static System.Reflection.PropertyInfo _chainsAll;
        private static System.Reflection.MethodInfo _chainsModeOf;
        private static System.Reflection.MethodInfo _chainsIsCaptive;

        internal const string EnemyStandardDec = "RankAndFile_EnemyStandard";

        private AshForge.ModLoader.ModContext _ctx;
        private AuraDriver _aura;
        private DrillDriver _drill;
        private bool _sawHostiles;
        private string _defendedSiteFactionId;
        private int _diploLatchSkip;
        private const int MaxRibbonsOnDeck = 4;
        private const int ColonistBarRebuildIntervalTicks = 120;

        private const string SignaturePerkDecName = "RankAndFile_CaptainSignature";
        private const int AuraScanIntervalTicks = 15;
        private const int CommandTickIntervalTicks = 30;
        internal const double GameSecondsPerRealSecond = 100.0;
        private const int SuppressionDecayIntervalTicks = 30;
        private const int BreakCheckIntervalTicks = 120;
        private const int DrillTickIntervalTicks = 30;

        internal const int RaidPlantMinFromEdge = 15;

        /// <summary>How close a foe must be to count as being arrested.</summary>
        internal const double CaptureReach = 1.5;

        internal const double CaptureClearRadius = 6.0;

        internal const double CaptureSeconds = 3.0;

        private CommandDriver _command;
        private bool _captainResearchDone;
        private const string ResearchOfficerCommission = "OfficerCommission";
        private const string ResearchFieldCommand = "FieldCommand";

        private static bool _devNoCaps;

        private bool _inCombatDev;

        /// <summary>Message for the save/load fence.</summary>
        private const string PersistenceFenceMessage =
            "Rank and File: save/load is fenced off because the identity bridge is not " +
            "installed. Its records are keyed on a runtime-only pawn handle (this build " +
            "exposes no stable entity id), and the bridge is what makes those keys survive " +
            "a load by carrying an ordered pawn list inside the game's own save. Without it, " +
            "persisting would rebind captains and squads to the wrong pawns. See IdentityBridge.";

        private DrilledRoster _drilledLoaded;

        private const string NoncePrefix = "rankandfile.order=";

        private double _formationAcc;
        private int _tutorialTicks;
        private const int OverviewAfterTicks = 15;
        private List<KitStock> _kitStockCache;
        private Dictionary<string, int> _kitCounts;

        private int _raidsSpawned;

        private string _perkDetailFor;
        private string _perkDetailId;
        private string _respecAsking;
        internal const float FallBackNearM = 20f;
        private Vector3? _fallBackTo;

        internal const double VolleySeconds = 10.0;

        private List<Vector3> _patrolPoints;
        internal const double LifesaverWindowHours = 24.0;

        private bool _tendHookChecked;

        /// <summary>Warn once that the emblem can't draw right now.</summary>
        private bool _emblemWarned;

        internal const float StandardGlow = 0.6f;
        private bool _welcomeTried;
        private bool _manualChecked;
        private const int WelcomeAfterTicks = 2;

        internal const double StandardLostShock = 0.15;
        private MoodEffectDec _standardLostMood;
        private bool _standardLostMoodTried;

        /// <summary>
        /// A null book becomes an empty one, and the Bounties property is pointed at the same
        /// instance so both names see one book.
        /// </summary>
        private void SetBountyBook(BountyBook b) { _bounties = b ?? new BountyBook(); Bounties = _bounties; }

        private string SaveBounties()
        {
            // Refuses outright rather than write keys that would rebind to the wrong pawns after a
            // load.
            if (!IdentityBridge.Installed) throw new NotSupportedException(PersistenceFenceMessage);
            // With no staged order the keys cannot be translated, so null is returned and no
            // bounties blob is written.
            if (!IdentityBridge.HasStagedOrder)
            {
                Log.Warn("[identity] no pawn order staged — skipping the bounties blob.");
                return null;
            }
            // Pawn keys are mapped through the bridge before serializing, and the text is then
            // wrapped by WithNonce.
            return WithNonce(_bounties.Serialize(IdentityBridge.ToPersistedKey));
        }

        private void LoadBounties(ModSaveLoad info)
        {
            // The deserializer maps persisted keys back to runtime handles through the bridge.
            SetBountyBook(LoadRoster(info, blob =>
                BountyBook.Deserialize(blob, IdentityBridge.FromPersistedKey)));
            // NaN makes the next AccrueIntel only re-anchor, so the gap between the save and now
            // is never paid out as intel.
            _lastIntelAt = double.NaN;
            // Clearing the last planted map lets the current expedition map be planted again, and
            // the officer and death maps are dropped because their keys are runtime handles from
            // before the load.
            _bountyMapDone.SetTarget(null);
            _bountyOfficers.Clear();
            _bountyDeaths.Clear();
            Info("[bounty] loaded: intel " + _bounties.Intel.ToString("0") + ", "
                + _bounties.Open.Count().ToString() + " open bount(ies), scout "
                + (_bounties.ScoutId == null ? "none" : (ScoutPawn() != null ? NameOf(ScoutPawn()) : "(not on the home map)")) + ".");
        }

        // ---- destinations --------------------------------------------------------
        // A destination key is read back from a SAVED Bounty, so it must address the
        // same destination after a reload.

        /// <summary>Every expedition destination on offer now, as
        /// (destination, stable key, display label, is raider). The key is the dec
        /// name plus a per-dec ordinal.</summary>
        internal static List<(Destination Dest, string Key, string Label, bool Raider)> KnownDestinations()
        {
            // The key is the dec name plus the count of earlier destinations with that dec, so it
            // stays the same only while the manager lists destinations in the same order.
            var list = new List<(Destination, string, string, bool)>();
            var all = World.Active?.ExpeditionManager?.AvailableDestinations;
            if (all == null) return list;
            var perDec = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var d in all)
            {
                // Destinations without a dec are skipped and use up no ordinal.
                if (d?.Dec == null) continue;
                string dec = d.Dec.DecName;
                // n is how many of this dec came before; for two "Ruins" destinations the keys
                // come out "Ruins#0" then "Ruins#1".
                perDec.TryGetValue(dec, out int n);
                perDec[dec] = n + 1;
                // Counts as raider when any enemy description line contains "raider" in any case;
                // null lines are read as empty.
                bool raider = d.Dec.EnemiesDescription != null &&
                    d.Dec.EnemiesDescription.Any(e => (e ?? "").IndexOf("raider", StringComparison.OrdinalIgnoreCase) >= 0);
                list.Add((d, dec + "#" + n.ToString(), d.Dec.Label ?? dec, raider));
            }
            return list;
        }

        /// <summary>The key of a live destination.</summary>
        private static string KeyOfDestination(Destination dest)
            => dest == null ? null
                : KnownDestinations().FirstOrDefault(x => ReferenceEquals(x.Dest, dest)).Key;   // identity, not Equals

        /// <summary>
        /// Looks on the home map, or the active map when there is none, for a living player human
        /// whose id matches the scout id.
        /// </summary>
        private Human ScoutPawn()
        {
            if (_bounties.ScoutId == null) return null;
            try
            {
                Map map = World.Active?.HomeMap ?? World.Active?.ActiveMap;
                foreach (var h in map?.GetSpawnedEntities<Human>() ?? System.Linq.Enumerable.Empty<Human>())
                {
                    if (h == null || h.Faction != FactionDecOf.Player) continue;
                    if (IdOf(h) != _bounties.ScoutId) continue;
                    // Stops at the first id match; a dead match gives null rather than searching
                    // on.
                    return h.Health.IsDead ? null : h;
                }
            }
            catch
            {
                // Fall through.
            }

            return null;
        }

        /// <summary>The scout's Fieldcraft now, or null when no one is out.</summary>
        private int? ScoutFieldcraft()
        {
            // Returns null when nobody counts, 0 when the skill cannot be read, otherwise the
            // Fieldcraft level.
            Human s = ScoutPawn();
            // A scout downed, dead or away from home adds nothing.
            if (s == null || !s.IsSpawned || s.Map != World.Active?.HomeMap || IsDeadOrDowned(s)) return null;
            SkillDec fc = Database<SkillDec>.Get("Fieldcraft");
            bool got = DrillDriver.ReadSkill(s, fc, out _, out int level, out _);
            return got ? level : 0;
        }

        // ---- the interrogation hook, through Chains' own public API -------------
        // Reflected once, found by scanning the loaded assemblies for the type name.

        private static void ResolveChains()
        {
            // Only one attempt is ever made; after a failure the handles stay null for the rest of
            // the session.
            if (_chainsTried) return;
            _chainsTried = true;
            try
            {
                // The first loaded assembly that defines the type by full name wins; throwOnError
                // false turns a miss into null.
                Type t = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("AshChains.CaptiveState", throwOnError: false))
                    .FirstOrDefault(x => x != null);
                if (t == null)
                {
                    Log.Info("[bounty] Chains of Ashes not loaded — no interrogation intel.");
                    return;
                }
                // Only public static members are looked up; each lookup returns null when absent,
                // which ChainsLoaded and IsChainsCaptive then treat as unavailable.
                _chainsAll = t.GetProperty("All", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                _chainsModeOf = t.GetMethod("ModeOf", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                _chainsIsCaptive = t.GetMethod("IsCaptive", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                Log.Info("[bounty] Chains of Ashes found — captives under interrogation feed intel.");
            }
            catch (Exception e) { Log.Warn("[bounty] Chains lookup failed: " + e.Message); }
        }

        /// <summary>Is the Chains of Ashes API available?</summary>
        internal static bool ChainsLoaded
        {
            // Resolves lazily, so the first read does the assembly scan.
            get { ResolveChains(); return _chainsAll != null && _chainsModeOf != null; }
        }

        /// <summary>How many live captives are under interrogation.</summary>
        internal static int CaptivesUnderInterrogation()
        {
            if (!ChainsLoaded) return 0;
            try
            {
                int n = 0;
                // A value that is not enumerable counts as no captives.
                var all = _chainsAll.GetValue(null) as System.Collections.IEnumerable;
                if (all == null) return 0;
                foreach (object o in all)
                {
                    Agent a = o as Agent;
                    if (a == null || a.Health.IsDead) continue;
                    object mode = _chainsModeOf.Invoke(null, new object[] { a });
                    // The mode is matched by its text, so an enum value or a string named
                    // Interrogate both count; any reflection error makes the whole count 0.
                    if (mode != null && mode.ToString() == "Interrogate") n++;
                }
                return n;
            }
            catch { return 0; }
        }

        private static bool IsChainsCaptive(Agent a)
        {
            ResolveChains();
            // Gives false when the method is missing, the agent is null, or the call throws,
            // including when the result is not a bool.
            try { return _chainsIsCaptive != null && a != null && (bool)_chainsIsCaptive.Invoke(null, new object[] { a }); }
            catch { return false; }
        }

        // ---- intel, accrued while at home ----------------------------------------

        /// <summary>What the colony would gain per day standing now.</summary>
        internal double IntelPerDay()
            => IntelPolicy.DailyGain(
                ResearchGates.IsOpen(GatedFeature.FieldIntelligence),
                StructureAdapter.CommandPostPresent(),
                ScoutFieldcraft(),
                CaptivesUnderInterrogation());

        /// <summary>Accrue for the game time elapsed since the last pass. The first
        /// call only anchors.</summary>
        private void AccrueIntel()
        {
            // Intel is paid only for game time that passed since the anchor, and never for time
            // spent before a load.
            double now = GameClockSeconds();
            if (double.IsNaN(now)) return;
            if (double.IsNaN(_lastIntelAt) || now < _lastIntelAt)
            {
                // First pass, or the clock moved BACKWARD — a load, or a return to a save
                // made before this session. Re-anchor and gain nothing, which also can
                // never convert a negative gap into intel loss.
                _lastIntelAt = now;
                return;
            }
            double elapsed = now - _lastIntelAt;
            // Gaps under 60 seconds leave the anchor in place, so short passes add up until a full
            // minute has gone by.
            if (elapsed < 60.0) return;
            _lastIntelAt = now;

            // Elapsed hours over 24 give days; 12 hours is 0.5 day, which adds half of
            // IntelPerDay.
            double days = Ascent.Engine.TimeUtility.SecToHours(elapsed) / 24.0;
            _bounties.AddIntel(IntelPerDay() * days);
            // A reveal is tried after every payout and has to be paid for from intel.
            TryRevealBounty(free: false);
        }

        /// <summary>Try to put one target on the board — from intel, or free at a seeding site.</summary>
        internal Bounty TryRevealBounty(bool free)
        {
            // Stale bounties are dropped only when the list is non-empty, so a missing world or
            // manager does not wipe every open bounty.
            var known = KnownDestinations();
            if (known.Count > 0)
                _bounties.DropMissing(known.Select(k => k.Key).ToList());

            // Only raider destinations are offered as bounty targets.
            var raiders = known.Where(k => k.Raider).Select(k => (k.Key, k.Label)).ToList();
            Bounty revealed =
            _bounties.TryReveal(raiders, GameDateNow(), free);

            if (revealed == null) return null;
            Info("[bounty] REVEALED #" + revealed.Id + ": " + revealed.OfficerName
                + " holds the " + revealed.DestLabel + " (" + revealed.DestKey + ").");
            // A failed notification is logged, but the reveal still stands and is returned.
            try
            {
                ColonistBar.Dispatch("INTEL · BOUNTY", "Bounty: " + revealed.OfficerName,
                    "A raider boss, " + revealed.OfficerName + ", holds the " + revealed.DestLabel
                    + " with his guard.\nSend an expedition there and kill or capture him.",
                    onClick: () => BountyBoard.Open(BountyBoardHostFor()));
            }
            catch (Exception e) { Log.Warn("[bounty] dispatch failed: " + e.Message); }
            return revealed;
        }

        /// <summary>Accrues intel, settles claims, and plants the bounty officer once
        /// on a fresh expedition map.</summary>
        private void BountyTick()
        {
            try
            {
                // Intel, death settlement, capture checks and cache delivery run on every tick,
                // whether or not an expedition is out.
                AccrueIntel();
                SettleBountyDeaths();
                CheckBountyCaptures();
                DeliverCaches();

                ExpeditionManager mgr = World.Active?.ExpeditionManager;
                Expedition exp = mgr?.Current;
                if (exp == null)
                {
                    // With no expedition, officers left on the old map are forgotten, so no later
                    // kill or capture pays for them.
                    if (_bountyOfficers.Count > 0) _bountyOfficers.Clear();
                    return;
                }

                // Planting waits until the expedition is in its executing state.
                if (exp.State != Expedition.ExpeditionState.Executing) return;

                Map map = exp.Destination?.ExpeditionMap;
                // The weak reference remembers the last planted map without keeping it alive, so
                // each map is handled once.
                if (map == null || (_bountyMapDone.TryGetTarget(out Map done) && ReferenceEquals(map, done))) return;
                _bountyMapDone.SetTarget(map);
                _bountyOfficers.Clear();

                // The key is matched by reference against today's destinations and is null when
                // the destination is not listed.
                string destKey = KeyOfDestination(exp.Destination);
                var camps = CampsOn(map);
                Info("[bounty] expedition at " + (exp.Destination?.Dec?.Label ?? "?")
                    + " (" + destKey + "): " + camps.Count + " hostile camp group(s): "
                    + string.Join("; ", camps.Select(c => c.Agents.Count + " agent(s) ["
                        + string.Join(",", c.Agents.Select(a => (a as Human)?.Archetype?.DecName ?? a?.Dec?.DecName ?? "?")) + "]")));

                // Without an open bounty for this destination nothing is planted, and the map
                // stays marked as done.
                Bounty b = destKey != null ? _bounties.OpenFor(destKey) : null;
                if (b == null) return;

                PlantOfficer(b, camps);
            }
            catch (Exception e)
            {
                Log.Warn("[bounty] tick failed (non-fatal): " + e.Message);
            }
        }

        /// <summary>Hostile groups guarding an area on a map.</summary>
        private static List<AgentGroup> CampsOn(Map map)
        {
            var camps = new List<AgentGroup>();
            // A map or manager that is missing yields no camps.
            var groups = map?.AgentGroupManager?.Groups ?? new List<AgentGroup>();
            foreach (var g in groups)
            {
                if (g?.Agents == null || g.Agents.Count == 0) continue;
                if (!(g.Objective is Objective_GuardArea)) continue;
                if (!IsHostileToPlayer(g.Faction)) continue;
                camps.Add(g);
            }
            return camps;
        }

        /// <summary>Make the boss of the largest camp the bounty's officer, with the
        /// rest of the camp as his guard.</summary>
        private void PlantOfficer(Bounty b, List<AgentGroup> camps)
        {
            // The largest camp is chosen; OrderByDescending is stable, so a tie keeps the first
            // group listed.
            AgentGroup camp = camps.OrderByDescending(c => c.Agents.Count).FirstOrDefault();
            var alive = camp?.Agents.OfType<Human>().Where(h => h != null && !h.Health.IsDead).ToList() ?? new List<Human>();
            // The map is already marked as done, so an empty camp is not retried on this map.
            if (alive.Count == 0)
            {
                Warn("[bounty] " + b.OfficerName + "'s camp is empty on this map — the bounty stays open.");
                return;
            }

            // A RaidLeader archetype is preferred, otherwise the first living member, and the
            // officer is put first in the guard list.
            Human officer = alive.FirstOrDefault(h => h.Archetype?.DecName == "RaidLeader") ?? alive[0];
            var guards = new List<Human> { officer };
            guards.AddRange(alive.Where(h => !ReferenceEquals(h, officer)));

            // Renaming is best effort; a failure leaves the officer with his own name.
            try { if (officer.Name != null) officer.Name.Nick = b.OfficerName; }
            catch { }

            OfficerRuleset rules = _officers.Rules;
            // The planned tier is clamped to between 1 and MaxTier; a TierFor result of 0 becomes
            // 1 and one above MaxTier becomes MaxTier.
            RetinuePlan plan = RetinuePlanner.For(Math.Max(1, Math.Min(OfficerSpawn.TierFor(guards.Count, rules), rules.MaxTier)), rules);

            HostileForce fc = FormForce(guards, plan);
            // When no force can be formed, a bare force is registered for the officer alone and he
            // is given the officer kit with the best armour.
            if (fc == null)
            {
                fc = _officers.Register(IdOf(officer), null, new string[0], new string[0]);
                try { BossKit.Equip(officer, "RankAndFile_EnemyOfficer", BossKit.BestArmour()); } catch { }
            }
            // Whichever path built it, the force ends at the maximum tier.
            fc.Tier = rules.MaxTier;
            // The boss name is cleared before MaybeMakeBoss so it is set from the bounty's officer
            // name.
            fc.BossName = null;
            MaybeMakeBoss(fc, officer, b.OfficerName);

            // This entry is what the kill, death and capture paths look up; only ids in this map
            // lead to payment.
            _bountyOfficers[IdOf(officer)] = b.Id;
            Info("[bounty] planted #" + b.Id + ": " + b.OfficerName + " ("
                + (officer.Archetype?.DecName ?? "?") + ") with " + (guards.Count - 1) + " guard(s).");
            try
            {
                ColonistBar.Dispatch("BOUNTY · " + b.DestLabel.ToUpperInvariant(), "Target sighted: " + b.OfficerName,
                    b.OfficerName + " is here with " + (guards.Count - 1) + " guard(s). Kill or capture him.",
                    onClick: () => BountyBoard.Open(BountyBoardHostFor()));
            }
            catch { }
        }

        /// <summary>Kill credit. The killer is recorded, never paid inline; the death
        /// is settled on the next tick.</summary>
        internal void OnBountyKill(string killerId, Entity victim)
        {
            if (!(victim is Human h)) return;
            string vid = IdOf(h);
            // A death already recorded, for example by the backstop with no killer, gets the
            // killer filled in while keeping its bounty and human; otherwise only planted officers
            // are recorded.
            if (vid != null && _bountyDeaths.TryGetValue(vid, out var pend))
                _bountyDeaths[vid] = (pend.Bounty, pend.H, killerId);
            else if (vid != null && _bountyOfficers.TryGetValue(vid, out int bid))
                _bountyDeaths[vid] = (bid, h, killerId);
        }

        /// <summary>Backstop for a death the kill hooks missed: record it with no
        /// killer, to be settled next tick.</summary>
        internal void OnBountyOfficerDied(string id, Human h)
        {
            if (id == null) return;
            if (!_bountyOfficers.TryGetValue(id, out int bid)) return;
            // An existing entry is left alone, so a killer already set by the kill hook is not
            // erased.
            if (_bountyDeaths.ContainsKey(id)) return;
            _bountyDeaths[id] = (bid, h, null);
        }

        /// <summary>Pay every recorded officer death.</summary>
        private void SettleBountyDeaths()
        {
            if (_bountyDeaths.Count == 0) return;

            // The loop runs over a copy because entries are removed as it goes; removing the
            // officer id too keeps the capture check from paying the same man again.
            foreach (var kv in _bountyDeaths.ToList())
            {
                _bountyDeaths.Remove(kv.Key);
                _bountyOfficers.Remove(kv.Key);
                PayBounty(kv.Value.Bounty, kv.Value.H, kv.Value.Killer, captured: false);
            }
        }

        /// <summary>A live officer who has become a captive counts as captured.</summary>
        private void CheckBountyCaptures()
        {
            if (_bountyOfficers.Count == 0) return;

            foreach (var kv in _bountyOfficers.ToList())
            {
                // Only the active map is searched; an officer not found there stays registered and
                // is checked again next tick.
                Human h = World.Active?.ActiveMap?.GetSpawnedEntities<Human>()?.FirstOrDefault(x => x != null && IdOf(x) == kv.Key);
                if (h == null || h.Health.IsDead) continue;
                // A captive is either held under the Chains API or has been moved into the
                // AshCaptive faction.
                if (!IsChainsCaptive(h) && h.Faction?.DecName != "AshCaptive") continue;

                // The id is removed before paying so a later death of the captive is not recorded
                // as a second claim.
                _bountyOfficers.Remove(kv.Key);
                PayBounty(kv.Value, h, null, captured: true);
            }
        }

        /// <summary>Pay an open bounty once. Credit goes to the killer, else a living
        /// expedition member, else the colony.</summary>
        private void PayBounty(int bountyId, Human officer, string killerId, bool captured)
        {
            Bounty b = _bounties.Bounties.FirstOrDefault(x => x.Id == bountyId);
            // Only an open bounty is paid, and claiming closes it, so a second settlement for the
            // same bounty returns here.
            if (b == null || b.Status != BountyStatus.Open) return;

            // Credit falls from the recorded killer to the first living expedition member, then to
            // the colony when neither is found.
            Human killer = killerId != null ? PawnById(killerId) : null;
            if (killer == null) killer = World.Active?.ExpeditionManager?.Current?.MemberStates?.Keys
                .FirstOrDefault(x => x != null && !x.Health.IsDead);
            string credit = killer != null ? NameOf(killer) : "the colony";
            _bounties.Claim(b.Id, credit);

            var lines = new List<string>();

            if (!captured && officer != null)
            {
                int dropped = 0;
                try
                {
                    Map map = officer.Map ?? World.Active?.ActiveMap;
                    foreach (ApparelDec d in BossKit.BestArmour())
                    {
                        Entity e = d?.MakeEntity();
                        if (e == null || map == null) continue;
                        // Pieces are laid on a two-column grid from the body: offsets (0,0),
                        // (1,0), (0,1), (1,1) for the first four.
                        e.Spawn(map, officer.PositionWorld + new Vector3(dropped % 2, 0f, dropped / 2), Vector3.Zero, true);
                        dropped++;
                    }
                }
                catch (Exception e) { Log.Warn("[bounty] gear drop failed: " + e.Message); }
                // A captured officer drops nothing, and no line is added when no piece spawned.
                if (dropped > 0) lines.Add(dropped + " piece(s) of his elite kit dropped where he fell");
            }

            // Captaincy XP for the killer when a captain, else for the captain of the
            // killer's squad.
            string creditedCaptain = null;
            if (killer != null)
            {
                string kid = IdOf(killer);
                SquadRecord creditSquad = _squads.SquadOf(kid);
                string pid;
                // A killer who is a registered captain takes the XP himself; otherwise it goes to
                // his squad's captain, and with neither no XP is granted.
                if (_registry.TryGet(kid, out _)) pid = kid;
                else if (creditSquad != null) pid = creditSquad.CaptainId;
                else pid = null;

                if (pid != null && _registry.TryGet(pid, out _))
                {
                    XpGrant grant = _registry.GrantXp(pid, BountyRewards.CaptaincyXp);
                    creditedCaptain = NameOf(PawnById(pid));
                    lines.Add("+400 Captaincy XP for " + creditedCaptain
                        + (grant.NewLevel > grant.OldLevel ? " (level " + grant.NewLevel + ")" : ""));
                }
            }

            // Standing with every candidate faction that accepts a relationship change.
            var awarded = new List<string>();
            try
            {
                // Any failure in this block, including a missing world, is logged and skips the
                // standing award without stopping the payout.
                FactionManager fm = World.Active.FactionManager;
                Faction player = fm.GetOrInitializeFaction(FactionDecOf.Player);
                foreach (var source in ForeignServiceAdapter.AwardCandidates())
                {
                    FactionDec dec = ForeignServiceAdapter.FactionDecFor(source.FactionId);
                    // Factions that refuse a relationship change are left out of both the award
                    // and the message.
                    if (!ForeignServiceAdapter.AcceptsRelationshipChange(dec)) continue;
                    Faction f = fm.GetOrInitializeFaction(dec);
                    if (f == null || player == null) continue;
                    player.AdjustRelationship(f, BountyRewards.AllyStanding);
                    awarded.Add(dec.DisplayName ?? source.FactionId);
                }
            }
            catch (Exception e) { Log.Warn("[bounty] standing failed: " + e.Message); }
            if (awarded.Count > 0) lines.Add("+5 standing with " + string.Join(", ", awarded));

            // The cache is only counted here; DeliverCaches hands it over on a later tick.
            _bounties.PendingCaches++;
            lines.Add("a supply cache is waiting at the colony");

            string verb = captured ? "captured" : "killed";
            Info("[bounty] CLAIMED #" + b.Id + ": " + b.OfficerName + " " + verb + " (credit " + credit + ") — "
                + string.Join("; ", lines) + ".");

            // The killer's squad history.
            SquadRecord hs = killer != null ? _squads.SquadOf(IdOf(killer)) : null;
            // A history entry is written only when the credited pawn belongs to a squad; the
            // colony or an unsquadded pawn gets none.
            if (hs != null) RecordHistory(hs, HistoryKind.Decorated, "Bounty: " + b.OfficerName + " " + verb + " at the " + b.DestLabel);

            // Notification errors are ignored, because the claim and all rewards are already
            // recorded by now.
            try
            {
                ColonistBar.Dispatch("BOUNTY CLAIMED · " + b.DestLabel.ToUpperInvariant(), b.OfficerName
                    + " " + verb, "Credit: " + credit + ".\n" + string.Join(".\n", lines) + ".",
                    onClick: () => BountyBoard.Open(BountyBoardHostFor()));
            }
            catch { }
        }
    }
}
