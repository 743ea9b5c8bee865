using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Ascent.Entities;
using Ascent.Worlds;
using Vector3 = Godot.Vector3;

namespace RankAndFile
{
    /// <summary>
    /// Combat kills and down-strikes by pawn id — the basis of the bond
    /// (fought-beside) and death-shock (mourns-a-friend) rules.
    /// </summary>
    public sealed class CombatLedger
    {
        public const string Header = "rankandfile.combatlog.v1";
        /// <summary>
        /// Control characters separate fields, battles and values within a battle, so ordinary ids
        /// and numbers never clash with them.
        /// </summary>
        private const char FS = (char)0x1F, RS = (char)0x1E, LS = (char)0x1D;

        private readonly Dictionary<string, PawnCombatRecord> _byPawn =
            new Dictionary<string, PawnCombatRecord>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _lastDamager =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _dead = new HashSet<string>(StringComparer.Ordinal);

        // victim entity key -> 2D distance (tiles) of the last credited hit THAT VICTIM RECEIVED.
        // Keyed per victim, so a hit on one victim never disturbs another victim's distance.
        // An entry is removed when the victim's death is read; last-writer-wins per victim.
        private readonly Dictionary<string, double> _lastHitTiles =
            new Dictionary<string, double>(StringComparer.Ordinal);

        public const int MaxBattles = 12;

        public PawnCombatRecord Get(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return null;
            PawnCombatRecord r; _byPawn.TryGetValue(pawnId, out r); return r;
        }

        private PawnCombatRecord Rec(string id)
        {
            PawnCombatRecord r;
            if (!_byPawn.TryGetValue(id, out r))
            {
                r = new PawnCombatRecord();
                _byPawn[id] = r;
            }
            return r;
        }

        public void OnHit(string attackerId, bool attackerIsColonist,
                          string victimId, double dealt, bool victimIsColonist)
        {
            // NaN and zero or negative damage are ignored. No attacker credit and no taken damage
            // are recorded for them.
            if (dealt <= 0 || double.IsNaN(dealt)) return;
            // Self-inflicted damage is never credited as dealt. Taken damage below still counts.
            if (attackerIsColonist && !string.IsNullOrEmpty(attackerId) && attackerId != victimId)
            {
                var a = Rec(attackerId);
                a.Hits++;
                a.Dealt += dealt;
                a.Current.Dealt += dealt;
                if (!string.IsNullOrEmpty(victimId)) _lastDamager[victimId] = attackerId;
            }
            if (victimIsColonist && !string.IsNullOrEmpty(victimId))
            {
                var v = Rec(victimId);
                v.Taken += dealt;
                v.Current.Taken += dealt;
            }
        }

        /// <summary>A credited colonist hit on a victim — no damage count needed (a graze of
        /// nominal damage can still down someone, and then a death must be credited).</summary>
        public void MarkAttacker(string attackerId, bool attackerIsColonist, string victimId,
                                 double tiles = double.NaN)
        {
            if (attackerIsColonist && !string.IsNullOrEmpty(attackerId)
                && !string.IsNullOrEmpty(victimId) && attackerId != victimId)
            {
                // Last writer wins. The newest colonist to hit the victim gets the kill, even when
                // an earlier shooter did more damage.
                _lastDamager[victimId] = attackerId;
                // A NaN distance is stored as it is, and OnKilled then reports the distance as
                // unknown.
                _lastHitTiles[victimId] = tiles;   // tiles-of-THIS-victim + its shooter in one op
            }
        }

        public void OnDowned(string attackerId, string victimId)
        {
            // An empty attacker key, such as one from a hit with no known attacker, gets no down
            // credit.
            if (string.IsNullOrEmpty(attackerId) || attackerId == victimId) return;
            var r = Rec(attackerId);
            r.Downs++;
            r.Current.Downs++;
        }

        public string OnKilled(string victimId, bool isAnimal) => OnKilled(victimId, isAnimal, out _);

        /// <summary>Credit the kill to the last pawn-damager (if any), once.
        /// Also hands back how close that last hit landed — binder death-shock at last-hit distance.</summary>
        public string OnKilled(string victimId, bool isAnimal, out double tiles)
        {
            tiles = double.NaN;
            // _dead makes a second report of the same victim return null, so a kill is credited
            // once. Keys are never removed from _dead.
            if (string.IsNullOrEmpty(victimId) || !_dead.Add(victimId)) return null;
            string attacker;
            // A victim never hit by a colonist gives no credit, and its stored distance is left in
            // place.
            if (!_lastDamager.TryGetValue(victimId, out attacker)) return null;
            _lastDamager.Remove(victimId);
            double t;
            if (_lastHitTiles.TryGetValue(victimId, out t)) { tiles = t; _lastHitTiles.Remove(victimId); }
            var r = Rec(attacker);
            if (isAnimal) r.Hunts++; else { r.Kills++; r.Current.Kills++; }
            return attacker;
        }

        /// <summary>Fold the current battle into history, keeping at most
        /// <see cref="MaxBattles"/> battles per pawn.</summary>
        public void CloseBattle()
        {
            foreach (var r in _byPawn.Values)
            {
                var c = r.Current;
                // Pawns with nothing this battle keep their Current as it is, so history never
                // fills with empty lines.
                if (c.Dealt <= 0 && c.Taken <= 0 && c.Kills == 0 && c.Downs == 0) continue;
                r.Battles.Add(c);
                while (r.Battles.Count > MaxBattles) r.Battles.RemoveAt(0);
                r.Current = new BattleLine();
            }
        }

        // One pawn per line, fields FS-separated, battle lines RS-separated with LS
        // inside — no JSON, so a corrupt line loses only that pawn rather than the save.
        // mapPawnId translates each pawn id before it is written or applied.
        public string Serialize(Func<string, string> mapPawnId = null)
        {
            var sb = new System.Text.StringBuilder(Header).Append('\n');
            foreach (var kv in _byPawn)
            {
                string id = mapPawnId != null ? mapPawnId(kv.Key) : kv.Key;
                // A mapper that returns null or empty drops that pawn from the save.
                if (string.IsNullOrEmpty(id)) continue;   // dead key — drop, do not persist
                var r = kv.Value;
                sb.Append(id).Append(FS)
                  .Append(I(r.Kills)).Append(FS).Append(I(r.Downs)).Append(FS)
                  .Append(I(r.Hunts)).Append(FS).Append(I(r.Hits)).Append(FS)
                  .Append(D(r.Dealt)).Append(FS).Append(D(r.Taken)).Append(FS);
                for (int i = 0; i < r.Battles.Count; i++)
                {
                    if (i > 0) sb.Append(RS);
                    var b = r.Battles[i];
                    sb.Append(D(b.Dealt)).Append(LS).Append(D(b.Taken)).Append(LS)
                      .Append(I(b.Kills)).Append(LS).Append(I(b.Downs));
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static CombatLedger Deserialize(string blob, Func<string, string> mapPawnId = null)
        {
            var ledger = new CombatLedger();
            if (string.IsNullOrEmpty(blob)) return ledger;
            var lines = blob.Split('\n');
            // Trim also accepts a header line ending in "\r".
            if (lines.Length == 0 || lines[0].Trim() != Header) return ledger;   // fail safe: unknown format -> empty, never guessed
            for (int n = 1; n < lines.Length; n++)
            {
                var f = lines[n].Split(FS);
                // Lines with fewer than 7 fields are skipped, including the empty one left by the
                // trailing newline.
                if (f.Length < 7) continue;
                // If two saved ids map to the same id, Rec returns one record and the later line's
                // totals overwrite the earlier ones, while its battles are added to the same list.
                string id = mapPawnId != null ? mapPawnId(f[0]) : f[0];
                if (string.IsNullOrEmpty(id)) continue;
                var r = ledger.Rec(id);
                r.Kills = PI(f[1]); r.Downs = PI(f[2]); r.Hunts = PI(f[3]); r.Hits = PI(f[4]);
                r.Dealt = PD(f[5]); r.Taken = PD(f[6]);
                if (f.Length > 7 && f[7].Length > 0)
                    foreach (var bl in f[7].Split(RS))
                    {
                        var b = bl.Split(LS);
                        if (b.Length < 4) continue;
                        r.Battles.Add(new BattleLine { Dealt = PD(b[0]), Taken = PD(b[1]),
                                                       Kills = PI(b[2]), Downs = PI(b[3]) });
                    }
                while (r.Battles.Count > MaxBattles) r.Battles.RemoveAt(0);
            }
            return ledger;
        }

        private static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Keeps at most three decimals, so 12.34567 is written as "12.346". Invariant culture
        /// keeps '.' as the separator in any locale.
        /// </summary>
        private static string D(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Unparsable text reads as 0 rather than failing the whole line.
        /// </summary>
        private static int PI(string s) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
        private static double PD(string s) { double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }
    }

    /// <summary>
    /// Damage attribution: the health trackers' Damage(DamageData) calls are bracketed
    /// by a prefix and a postfix, and the hurt actually done is read as the difference.
    /// DamageData carries the dealer as Source (a Weapon with its wielder, or an Agent).
    /// </summary>
    internal static class CombatLog
    {
        internal static CombatLedger Ledger = new CombatLedger();

        // Damage reported under this label is a developer action and is not recorded.
        internal const string DevLabel = "RaF dev";


        // OwnerOf: HealthTracker.Owner (internal) — the victim entity.
        private static readonly AccessTools.FieldRef<HealthTracker, Entity> OwnerOf =
            AccessTools.FieldRefAccess<HealthTracker, Entity>("Owner");

        // Raised when the ledger credits a kill (not a hunt): the killer's key, the victim,
        // and the distance in tiles of the last credited hit (NaN when unknown).
        internal static System.Action<string, Ascent.Entities.Entity, double> ColonistKill;

        // A player human's RaF id, else a stable per-instance key, so any health tracker
        // (human, animal, mech) lands in the ledger under one key scheme.
        internal static string KeyOf(Entity e)
        {
            var h = e as Human;
            if (h != null && h.Faction == FactionDecOf.Player) return RankAndFileMod.IdOf(h);
            // Pawns that are not player humans are keyed by the identity hash of the instance. The
            // key only holds while that instance lives, and two instances can share a hash.
            return e == null ? (string)null : ("e:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(e));
        }

        internal static bool IsColonist(Entity e)
        {
            var h = e as Human;
            return h != null && h.Faction == FactionDecOf.Player;
        }

        internal static Agent AttackerOf(DamageData d)
        {
            try
            {
                var w = d.Source as Weapon;
                return w != null ? w.Wielder : d.Source as Agent;   // melee / deploy / values-only paths
            }
            catch { return null; }
        }

        // Total raw hurt on a tracker: injuries summed / HP lost.
        internal static double Total(HealthTracker t)
        {
            try
            {
                var ct = t as ComplexHealthTracker;
                // Complex trackers sum their injury amounts, and the others use lost HP. Both grow
                // as harm is done, so After's difference is the hurt of this one call.
                return ct != null ? System.Linq.Enumerable.Sum(ct.AllInjuries, i => (double)i.Amount) : (double)(t.MaxHealth - t.CurrentHealth);
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Filled by the prefix and handed to the postfix. Skip set means After records nothing for
        /// this call.
        /// </summary>
        internal struct State { public Entity Victim; public double Before; public bool WasDowned; public bool Skip; }

        internal static void Before(HealthTracker t, DamageData d, out State st)
        {
            st = new State();
            try
            {
                // Developer damage and no-damage debug mode leave the ledger and suppression
                // untouched.
                if (HealthTracker.debug_noDamage || d.ReportLabel == DevLabel) { st.Skip = true; return; }
                st.Victim = OwnerOf(t);
                // Hits on a tracker with no owner, or one already dead, are not recorded.
                if (st.Victim == null || t.IsDead) { st.Skip = true; return; }
                st.Before = Total(t); st.WasDowned = t.IsDowned;
                double hitTiles = double.NaN;
                var a = AttackerOf(d);
                if (a != null)   // distance of this hit, recorded with the attacker for this victim
                {
                    // Distance on the ground plane only (X and Z; height ignored). For example, dx
                    // 3 and dz 4 give 5 tiles.
                    double dx = a.PositionWorld.X - st.Victim.PositionWorld.X, dz = a.PositionWorld.Z - st.Victim.PositionWorld.Z;
                    hitTiles = Math.Sqrt(dx * dx + dz * dz);
                }
                // Runs before the damage is applied, so a death raised while Damage itself runs
                // already finds its attacker in the ledger; a credit left to After would come too
                // late for such a kill.
                Ledger.MarkAttacker(KeyOf(a), IsColonist(a), KeyOf(st.Victim), hitTiles);
                // Lets a round from this shooter that lands this frame count as a hit rather than
                // a near miss.
                if (a != null) NearMissLog.NoteHit(st.Victim, a);
            }
            catch { st.Skip = true; }
        }

        internal static void After(HealthTracker t, DamageData d, State st)
        {
            if (st.Skip) return;
            try
            {
                // NaN from a failed Total makes dealt NaN, which OnHit and the suppression test
                // both reject, so the hit is dropped.
                double dealt = Total(t) - st.Before;
                var attacker = AttackerOf(d);
                string aKey = KeyOf(attacker), vKey = KeyOf(st.Victim);
                Ledger.OnHit(aKey, IsColonist(attacker), vKey, dealt, IsColonist(st.Victim));
                // A hostile hit that hurt a human adds to its suppression — reads, never changes, damage.
                if (dealt > 0 && attacker != null && st.Victim is Human vh && TacticalRuntime.Suppression != null
                    && World.Active.FactionManager.GetRelationship(attacker.Faction, vh.Faction) == FactionRelationship.Hostile)
                {
                    if (CoreLink.Linked)
                        CoreLink.NoteHit(vh, attacker, dealt);
                    else
                        TacticalRuntime.Suppression.AddNearMiss(RankAndFileMod.IdOf(vh), Math.Min(2.0, dealt / 10.0));
                }
                // Counts only the change from standing to downed caused by this call. A hit on a
                // pawn already downed, or one that kills outright, is not a down.
                if (!st.WasDowned && !t.IsDead && t.IsDowned && IsColonist(attacker))
                    Ledger.OnDowned(aKey, vKey);
            }
            catch (Exception e) { Log.Warn("[combatlog] hit not recorded: " + e.Message); }
        }

        internal static void Died(HealthTracker t)
        {
            try
            {
                var victim = OwnerOf(t);
                if (victim == null) return;
                // Only agents of the Animals faction count as hunts. Every other death counts as a
                // kill.
                bool animal = victim is Agent ag && ag.Faction == FactionDecOf.Animals;
                string attacker = Ledger.OnKilled(KeyOf(victim), animal, out double hitTiles);
                if (attacker != null && !animal)
                {
                    // A failing listener is logged and does not stop the kill from being recorded.
                    try { ColonistKill?.Invoke(attacker, victim, hitTiles); }   // never break a kill
                    catch (Exception e) { Log.Warn("[combatlog] kill hook: " + e.Message); }
                }
                if (attacker != null)
                    Log.Info("[combatlog] " + (animal ? "hunt" : "kill") + " credited to "
                             + attacker + (double.IsNaN(hitTiles) ? "" : " at " + hitTiles.ToString("0.0") + " tiles"));
            }
            catch (Exception e) { Log.Warn("[combatlog] death not recorded: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ComplexHealthTracker), nameof(ComplexHealthTracker.Damage))]
    internal static class Raf_ComplexDamageLog
    {
        static void Prefix(ComplexHealthTracker __instance, DamageData data, out CombatLog.State __state)
        { CombatLog.Before(__instance, data, out __state); }
        static void Postfix(ComplexHealthTracker __instance, DamageData data, CombatLog.State __state)
        { CombatLog.After(__instance, data, __state); }
    }

    [HarmonyPatch(typeof(SimpleHealthTracker), nameof(SimpleHealthTracker.Damage))]
    internal static class Raf_SimpleDamageLog
    {
        static void Prefix(SimpleHealthTracker __instance, DamageData data, out CombatLog.State __state)
        { CombatLog.Before(__instance, data, out __state); }
        static void Postfix(SimpleHealthTracker __instance, DamageData data, CombatLog.State __state)
        { CombatLog.After(__instance, data, __state); }
    }

    [HarmonyPatch(typeof(HealthTracker), nameof(HealthTracker.Kill))]
    internal static class Raf_KillLog
    {
        /// <summary>
        /// Only the change from alive to dead reaches Died, so calling Kill on a dead tracker
        /// credits nothing.
        /// </summary>
        static void Prefix(HealthTracker __instance, out bool __state) { __state = __instance.IsDead; }
        static void Postfix(HealthTracker __instance, bool __state)
        { if (!__state && __instance.IsDead) CombatLog.Died(__instance); }
    }

    internal static class NearMissLog
    {
        internal static int Count;   // near misses credited

        internal static int Segments;   // observability: Segment() calls

        internal static int Rounds;   // observability: distinct rounds seen in flight

        internal static int Boxed;   // observability: pawns found inside a flight step's bounding box

        internal static int NoShooter;   // observability: flight steps whose launcher had no Agent

        internal static int Launches;

        private static int _serial;
        private static bool _announced;

        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, Vector3> Velocity =
            HarmonyLib.AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");
        private static readonly HashSet<(int, int)> _credited = new HashSet<(int, int)>();   // a near miss counts once per (round, pawn)
        private static readonly Dictionary<int, (ulong, int)> _hitFrame = new Dictionary<int, (ulong, int)>();   // victim -> (frame of last hit, shooter)
        private static List<Human> _humans = new List<Human>();
        private static ulong _humansFrame = ulong.MaxValue;
        private static readonly Dictionary<int, int> _roundOf = new Dictionary<int, int>();
        private static readonly HashSet<int> _seenRounds = new HashSet<int>();

        /// <summary>
        /// Each launch gets a new serial, keyed by the projectile's identity hash. A reused
        /// instance gets a new round on each launch.
        /// </summary>
        internal static void Launched(Projectile p) { Launches++; _roundOf[H(p)] = ++_serial; if (_roundOf.Count > 4000) _roundOf.Clear(); }   // round identity, minted when the shot enters flight.
        private static int H(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }   // identity hash of the instance

        // What a pawn was hit by, and in which frame; the cache is dropped when it grows large.
        internal static void NoteHit(Entity victim, Agent shooter) { if (victim != null && shooter != null) _hitFrame[H(victim)] = (Godot.Engine.GetProcessFrames(), H(shooter)); }

        internal static Vector3 VelocityOf(Projectile p) { return Velocity(p); }
        internal static void Segment(Projectile p, Vector3 a, Vector3 b)
        {
            try
            {
                Segments++;
                // When CoreLink is linked, this class counts only segments and credits no near
                // misses; After sends hostile hits to CoreLink instead of adding suppression.
                if (CoreLink.Linked) return;
                if (_seenRounds.Add(H(p))) { Rounds++; if (_seenRounds.Count > 4000) _seenRounds.Clear(); }
                var w = p.Launcher as Weapon;
                var shooter = w != null ? w.Wielder : p.Launcher as Agent;
                if (shooter == null) { NoShooter++; return; }
                if (TacticalRuntime.Suppression == null) return;
                var map = World.Active?.ActiveMap;
                if (map == null) return;
                ulong frame = Godot.Engine.GetProcessFrames();
                if (frame != _humansFrame)
                {
                    // The list of the living is built once per process frame, however many rounds
                    // step in that frame.
                    _humans = map.GetSpawnedEntities<Human>().Where(x => !x.IsDeadOrDowned).ToList();   // one snapshot of the living per frame
                    _humansFrame = frame;
                }
                // Round identity with a hard fallback only in the improbable "streaked out before
                // launch" case.
                int round; int r = _roundOf.TryGetValue(H(p), out round) ? round : -H(p);
                int shooterH = H(shooter);
                // A box padded by 2.5 around the step is a cheap filter before the exact
                // closest-point test.
                float minX = Math.Min(a.X, b.X) - 2.5f, maxX = Math.Max(a.X, b.X) + 2.5f;
                float minZ = Math.Min(a.Z, b.Z) - 2.5f, maxZ = Math.Max(a.Z, b.Z) + 2.5f;
                foreach (var h in _humans)
                {
                    if (ReferenceEquals(h, shooter)) continue;
                    var pos = h.PositionWorld;
                    if (pos.X < minX || pos.X > maxX || pos.Z < minZ || pos.Z > maxZ) continue;
                    Boxed++;
                    if (World.Active.FactionManager.GetRelationship(shooter.Faction, h.Faction) != FactionRelationship.Hostile) continue;
                    double chest = 1.1;
                    try
                    {
                        var posture = h.Posture?.GetCurrentPosture();
                        // The aim point runs from 0.7 at BlendValue 0 to 1.1 at 1. A posture that
                        // fails to read keeps the 1.1 default.
                        if (posture != null) chest = 0.7 + 0.4 * posture.BlendValue;
                    }
                    catch { }
                    var closest = NearMissPolicy.Closest(a.X, a.Y, a.Z, b.X, b.Y, b.Z, pos.X, pos.Y + chest, pos.Z);
                    if (!NearMissPolicy.IsNearMiss(closest.Item1, closest.Item2)) continue;
                    int recipient = H(h);
                    // A pawn hit this frame by the same shooter gets no near miss, because the hit
                    // itself already counted.
                    if (_hitFrame.TryGetValue(recipient, out var hit) && hit.Item1 == frame && hit.Item2 == shooterH) continue;   // hit by this shooter this frame — the hit counts, not a miss
                    // Each round credits a given pawn once, however many steps pass close to it.
                    if (!_credited.Add((r, recipient))) continue;
                    // These caches are cleared whole once they pass their limit. After a clear, a
                    // round may credit a pawn a second time.
                    if (_credited.Count > 4000) _credited.Clear();
                    // A round with no ProjectileDec is treated as having damage 20.
                    double intensity = NearMissPolicy.Intensity(closest.Item1, p.ProjectileDec?.Damage ?? 20f);
                    TacticalRuntime.Suppression.AddNearMiss(RankAndFileMod.IdOf(h), intensity);
                    Count++;
                    if (!_announced)
                    {
                        _announced = true;
                        Log.Info("[tac] ★ first near miss detected — " + h.ShortNameOrLabel + ", " + closest.Item1.ToString("0.0") + " m, intensity " + intensity.ToString("0.00"));
                    }
                }
                if (_hitFrame.Count > 500) _hitFrame.Clear();
            }
            catch (Exception e) { Log.Warn("[tac] near-miss check failed: " + e.Message); }   // never break combat
        }
    }
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.LaunchAt))] internal static class Raf_ProjectileLaunchPatch { static void Postfix(Projectile __instance) { NearMissLog.Launched(__instance); } }
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Update))]
    internal static class Raf_NearMissPatch
    {
        static void Prefix(Projectile __instance, out Vector3 __state)
        { __state = __instance.PositionWorld; }
        static void Postfix(Projectile __instance, double deltaTime, Vector3 __state)
        { NearMissLog.Segment(__instance, __state,
                              __state + NearMissLog.VelocityOf(__instance) * (float)deltaTime); }
    }
}
