using System;
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace RankAndFile
{
    // Engine side of the foreign service track: reads and writes faction relationships only,
    // never another mod's state.
    internal static class ForeignServiceAdapter
    {
        /// <summary>
        /// Static research flags set from outside; AvailableTier returns None until
        /// ProtocolsResearched is true, and the Corps flag only changes the standing floor
        /// multiplier.
        /// </summary>
        public static bool ProtocolsResearched;               // Contact Protocols
        public static bool AllianceDoctrineResearched;        // contact-protocols rank 2
        public static bool DiplomaticCorpsResearched;         // alliance capstone

        /// <summary>
        /// Fixed band values: neutral from 25, friendly from 80, maximum 100. With these the Cross
        /// cut is 80 + 20 x 0.6 = 92.
        /// </summary>
        public static void ReadBands(out double minNeutral, out double minFriendly, out double max)
        {
            // Defaults: the game's own reputation track.
            minNeutral = 25.0;
            minFriendly = 80.0;
            max = 100.0;
        }

        public static bool AcceptsRelationshipChange(FactionDec dec) =>
            dec != null && !dec.NoRelationshipChange;

        /// <summary>The player faction's current relationship with a faction, or null when
        /// there is no world or the read fails.</summary>
        public static int? CurrentStanding(FactionDec them)
        {
            try
            {
                var world = World.Active;
                if (world == null || them == null) return null;
                // Standing is always read as the player faction's view of the other faction.
                var player = world.FactionManager.GetOrInitializeFaction(FactionDecOf.Player);
                return player?.GetCurrentRelationship(them);
            }
            catch (Exception e)
            {
                Log.Warn("[fs] standing read failed: " + e.Message);
                return null;
            }
        }

        /// <summary>The best grade this faction's standing will grant us (before the medal's own
        /// ceiling is applied).</summary>
        public static AwardTier AvailableTier(FactionDec them)
        {
            if (!ProtocolsResearched) return AwardTier.None;
            var standing = CurrentStanding(them);
            if (standing == null) return AwardTier.None;
            ReadBands(out double minNeutral, out double minFriendly, out double max);
            return ForeignServicePolicy.HighestTierAllowed(standing.Value, minNeutral, minFriendly, max);
        }

        // ---------------- grant-time standing effects ----------------

        /// <summary>Standing floor multiplier once Diplomatic Corps is researched.</summary>
        private const double DiplomaticCorpsStandingBonus = 1.5;

        /// <summary>Cooldown base: six in-world days, in ticks (seconds).</summary>
        public const long BaseCooldownTicks = 518400L;

        /// <summary>Materiel cache hook, invoked with the awarding faction's display name on a
        /// grant of a medal with MaterielCache set.</summary>
        internal static Action<string> MaterielCache;

        /// <summary>Apply a grant's standing consequences: a standing floor (grade x medal
        /// strength), the timed surge (expires — the relationship returns to its base), the
        /// optional materiel cache, and the enemy ripple. `gainMultiplier` scales the standing
        /// floor; the surge and the materiel cache do not scale. Null-safe.</summary>
        public static bool ApplyGrantEffects(FactionDec awarding, ForeignMedal medal, AwardTier tier,
                                             double gainMultiplier)
        {
            // Returns false without touching relationships when any input is missing or the grade
            // is None.
            if (awarding == null || medal == null || tier == AwardTier.None) return false;
            if (!AcceptsRelationshipChange(awarding)) return false;
            try
            {
                var world = World.Active;
                if (world == null) return false;
                var mgr = world.FactionManager;
                var player = FactionDecOf.Player;

                // Standing floor — direct, fixed: grade x medal strength (x DiplomaticCorpsStandingBonus).
                if (medal.StandingFloor > 0)
                {
                    var them = mgr.GetOrInitializeFaction(awarding);
                    var us = mgr.GetOrInitializeFaction(player);
                    // Example: floor 2 at Cross (tier cast to int) with Diplomatic Corps gives 2 x
                    // tier x 1.5, rounded before the patch multiplier is applied.
                    int floorGain = (int)Math.Round(medal.StandingFloor * (int)tier
                        * (DiplomaticCorpsResearched ? DiplomaticCorpsStandingBonus : 1.0));
                    int gain = SquadPatches.ScaleGain(floorGain, gainMultiplier);
                    // Standing is read before and after only for the log line; the gain is applied
                    // regardless of the values read.
                    var before = CurrentStanding(awarding);
                    if (them != null && us != null)
                        us.AdjustRelationship(them, gain);
                    Log.Info($"[fs] standing with {awarding.DisplayName}: " +
                             $"{before?.ToString() ?? "?"} -> {CurrentStanding(awarding)?.ToString() ?? "?"} " +
                             $"(medal floor {floorGain} x patch {gainMultiplier:0.00} = {gain})");
                }

                // Timed surge — the lever, not a permanent inflation; expires (returns to base).
                if (medal.SurgeValue > 0 && medal.SurgeDays > 0.0)
                {
                    // The surge scales with the grade but ignores gainMultiplier and the Corps
                    // bonus.
                    int surgeValue = medal.SurgeValue * (int)tier;
                    var before = CurrentStanding(awarding);
                    bool ok = ApplyTimedSurge(awarding, surgeValue, medal.SurgeDays);
                    Log.Info($"[fs] timed surge with {awarding.DisplayName}: +{surgeValue} for " +
                             $"{medal.SurgeDays} day(s) — {(ok ? "applied, standing " + (before?.ToString() ?? "?") + " -> " + (CurrentStanding(awarding)?.ToString() ?? "?") : "REFUSED")}");
                }

                // Materiel cache (wealth).
                if (medal.MaterielCache)
                {
                    // The hook has its own catch so a failing cache does not abort the enemy
                    // ripple that follows.
                    try { MaterielCache?.Invoke(awarding.DisplayName); }
                    catch (Exception e) { Log.Warn("[fs] materiel cache failed: " + e.Message); }
                }

                // Enemy ripple — fixed scale off the band width; never fires at Citation.
                ReadBands(out double minNeutral, out double minFriendly, out double _);
                // With the default bands the neutral band is 55 wide: Commendation gives -5.5,
                // rounded to -6, and Cross gives -11.
                double ripple = ForeignServicePolicy.EnemyRipple(tier, minNeutral, minFriendly);
                if (ripple < 0)
                {
                    int rippleValue = (int)Math.Round(ripple);
                    // Rounding can turn a small negative ripple into 0, so the value is checked
                    // again after rounding.
                    if (rippleValue < 0)
                    {
                        foreach (var their in mgr.FactionsWithRelationship(FactionRelationship.Hostile, awarding))
                        {
                            // The player faction is skipped so the ripple never changes the
                            // player's relationship with itself.
                            if (their == null || their == player) continue;
                            if (!AcceptsRelationshipChange(their)) continue;
                            mgr.ChangeRelationship(player, their, rippleValue);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("[fs] grant effects failed (non-fatal): " + e.Message);
                return false;
            }
        }

        /// <summary>The non-hostile faction whose guard zones hold drafted player units, or null
        /// when no such site exists.</summary>
        public static string DefendedAlliedSite()
        {
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return null;

                var drafted = new List<Human>();
                foreach (var human in map.GetSpawnedEntities<Human>())
                    if (human != null && human.Faction == FactionDecOf.Player
                        && human.Combat != null && human.Combat.IsDrafted) drafted.Add(human);
                // Without drafted player units no site can count as defended, so the guard-group
                // scan is skipped.
                if (drafted.Count == 0) return null;

                // Per non-player, allied faction: drafted player bodies inside its guard zones.
                var insideByFaction = new Dictionary<string, int>();
                foreach (AgentGroup group in map.AgentGroupManager.Groups)
                {
                    if (group == null || group.Faction == null || group.Objective == null) continue;
                    if (group.Faction == FactionDecOf.Player) continue;
                    if (!(group.Objective is Objective_GuardArea)) continue;
                    // Only non-hostile factions' guard zones count toward defence.
                    if (IsHostile(group.Faction)) continue;   // allies only
                    Aabb area = group.Objective.Bounds.ToWorldSpaceEnclosing();
                    int count = 0;
                    foreach (var human in drafted)
                        if (area.HasPoint(human.PositionWorld)) count++;
                    if (count <= 0) continue;
                    // Counts are keyed by display name, so several groups of one faction add up
                    // under a single id.
                    string id = group.Faction.DisplayName ?? group.Faction.ToString();
                    insideByFaction.TryGetValue(id, out int prior);
                    insideByFaction[id] = prior + count;
                }
                if (insideByFaction.Count == 0) return null;

                var areas = new List<GuardedAreaPresence>();
                foreach (var kv in insideByFaction)
                    areas.Add(new GuardedAreaPresence { FactionId = kv.Key, OurCombatantsInside = kv.Value });
                // The choice among factions is made by SiteDefencePolicy from these per-faction
                // counts.
                return SiteDefencePolicy.DefendedFactionId(areas);
            }
            catch (Exception e)
            {
                Log.Warn("[fs] site-defence scan failed (non-fatal): " + e.Message);
                return null;
            }
        }

        /// <summary>Is any unit of this faction (faction display id string, like the rest of
        /// this file's ids) present on the active map? Reads Entity.Faction only.</summary>
        public static bool FactionHasUnitsOnMap(string factionId)
        {
            if (string.IsNullOrEmpty(factionId)) return false;
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return false;
                foreach (var human in map.GetSpawnedEntities<Human>())
                {
                    if (human == null || human.Faction == null) continue;
                    string fid = human.Faction.DisplayName ?? human.Faction.ToString();
                    // Matching is by display name, the same id AwardCandidates and FactionDecFor
                    // use.
                    if (fid == factionId) return true;
                }
                return false;
            }
            catch { return false; }
        }

        static bool IsHostile(FactionDec f)
        {
            try
            {
                var world = World.Active;
                return world != null && f != null
                    && world.FactionManager.GetRelationship(f, FactionDecOf.Player) == FactionRelationship.Hostile;
            }
            catch { return false; }
        }

        /// <summary>Timed surge: layers a temporary relationship of the current standing plus
        /// `relationshipValue`, clamped to -100..100, expiring after `days` in-world days.</summary>
        public static bool ApplyTimedSurge(FactionDec them, int relationshipValue, double days)
        {
            if (them == null || days <= 0.0 || relationshipValue == 0) return false;
            if (!AcceptsRelationshipChange(them)) return false;
            try
            {
                var world = World.Active;
                if (world == null) return false;
                // Expiry is now plus the given in-world days; the other AddTime fields are left at
                // zero.
                var expiry = new GameTimeDate(world.Time.CurrentTime);
                expiry.AddTime(days, 0.0, 0.0, 0.0);
                // A failed standing read counts as 0, so the surge is layered onto 0.
                int current = CurrentStanding(them) ?? 0;
                // The layered value is an absolute relationship, current plus the surge, clamped
                // to -100..100. Example: 95 + 16 gives 100.
                int layered = Math.Max(-100, Math.Min(100, current + relationshipValue));
                world.FactionManager.AddTemporaryRelationship(
                    FactionDecOf.Player, them, layered, expiry);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("[fs] timed surge failed (non-fatal): " + e.Message);
                return false;
            }
        }

        /// <summary>In-world time in seconds; 0 when there is no world.</summary>
        public static long NowTicks()
        {
            try
            {
                var world = World.Active;
                if (world == null) return 0L;
                // Fractions of a second are truncated; all cooldown arithmetic uses these whole
                // seconds.
                return (long)world.Time.CurrentTime.TotalSeconds;
            }
            catch { return 0L; }
        }

        /// <summary>The awarding-faction candidate set: every friendly or neutral non-player
        /// faction, de-duplicated by engine DisplayName, with its standing, archetype and
        /// presence on the map.</summary>
        public static List<AwardingFaction> AwardCandidates()
        {
            var list = new List<AwardingFaction>();
            try
            {
                var world = World.Active;
                if (world == null) return list;
                var mgr = world.FactionManager;
                var player = FactionDecOf.Player;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Friendly first, then Neutral: a hostile faction is never a server.
                foreach (var rel in new[] { FactionRelationship.Friendly, FactionRelationship.Neutral })
                {
                    foreach (var other in mgr.FactionsWithRelationship(rel, player))
                    {
                        if (other == null || other == player || other.IsPlayer) continue;
                        string id = other.DisplayName ?? other.ToString();
                        // Factions with duplicate display names collapse to the first seen, since
                        // ids are display names.
                        if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
                        var standing = CurrentStanding(other);
                        list.Add(new AwardingFaction
                        {
                            FactionId = id,
                            Archetype = FactionArchetypePolicy.Classify(id),
                            Standing = standing ?? 0,
                            AcceptsRelationshipChange = AcceptsRelationshipChange(other),
                            PresentOnMap = FactionHasUnitsOnMap(id)
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("[fs] candidate scan failed (non-fatal): " + e.Message);
            }
            return list;
        }

        /// <summary>The engine's FactionDec behind a candidate's faction id (the id IS the
        /// engine DisplayName). Null when absent.</summary>
        public static FactionDec FactionDecFor(string factionId)
        {
            if (string.IsNullOrEmpty(factionId)) return null;
            try
            {
                foreach (FactionDec dec in Database<FactionDec>.List)
                    if (dec != null && ((dec.DisplayName ?? dec.ToString()) == factionId)) return dec;
            }
            catch (Exception e)
            {
                Log.Warn("[fs] faction lookup failed: " + e.Message);
            }
            return null;
        }
    }
}
