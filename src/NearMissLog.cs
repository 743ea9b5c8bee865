/*
 * Turns projectile flight into suppression. A prefix and postfix on Projectile.Update give each
 * frame's travel as a segment, and Segment tests it against the standing humans near its path. A
 * close pass by a hostile round adds suppression scaled by distance and round damage, at most once
 * per round per human. It is skipped when the same shooter hit that human in the same frame, as
 * recorded by NoteHit. Humans are cached once per process frame, and the tracking sets are cleared
 * when they pass fixed sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace RankAndFile
{
    /// <summary>
    /// Detects rounds passing close to hostile humans and feeds them to TacticalRuntime.Suppression.AddNearMiss().
    /// Each projectile update is checked as a segment from its old to its new position. Stands down while the
    /// suppression core is linked.
    /// </summary>
    internal static class NearMissLog
    {
        /// <summary>
        /// Diagnostic counters: credited near misses, segments checked, distinct rounds, humans
        /// inside a segment's box, segments with no resolvable shooter, and launches.
        /// </summary>
        internal static int Count;
        internal static int Segments;
        internal static int Rounds;
        internal static int Boxed;
        internal static int NoShooter;
        internal static int Launches;

        private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity =
            AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");

        /// <summary>
        /// Pairs of round and human already credited; cleared once they pass 4000 entries.
        /// </summary>
        private static readonly HashSet<(int, int)> _credited = new HashSet<(int, int)>();
        /// <summary>
        /// Maps a victim's identity hash to the process frame and shooter hash of its latest hit.
        /// </summary>
        private static readonly Dictionary<int, (ulong, int)> _hitFrame = new Dictionary<int, (ulong, int)>();
        private static List<Human> _humans = new List<Human>();
        /// <summary>
        /// MaxValue never equals a real frame number, so the next Segment rebuilds the human list.
        /// </summary>
        private static ulong _humansFrame = ulong.MaxValue;

        // Rounds are tracked by identity hash; the collections are cleared when they grow large.
        private static readonly Dictionary<int, int> _roundOf = new Dictionary<int, int>();
        private static readonly HashSet<int> _seenRounds = new HashSet<int>();
        private static int _serial;
        private static bool _announced;

        internal static void Forget()
        {
            _humans = new List<Human>();
            _humansFrame = ulong.MaxValue;
        }

        /// <summary>
        /// Each launch gets the next serial, so a round keeps one number for crediting however many
        /// segments it produces.
        /// </summary>
        internal static void Launched(Projectile p)
        {
            Launches++;
            _roundOf[H(p)] = ++_serial;
            if (_roundOf.Count > 4000) _roundOf.Clear();
        }

        private static int H(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);

        /// <summary>Called from the damage patches when a hit lands this frame.</summary>
        internal static void NoteHit(Entity victim, Agent shooter)
        {
            if (victim == null || shooter == null) return;
            _hitFrame[H(victim)] = (Godot.Engine.GetProcessFrames(), H(shooter));
        }

        internal static Vector3 VelocityOf(Projectile p) => Velocity(p);

        internal static void Segment(Projectile p, Vector3 a, Vector3 b)
        {
            try
            {
                Segments++;
                if (CoreLink.Linked) return;   // the core handles suppression itself when linked
                if (_seenRounds.Add(H(p))) { Rounds++; if (_seenRounds.Count > 4000) _seenRounds.Clear(); }
                Agent shooter = (p.Launcher as Weapon)?.Wielder ?? (p.Launcher as Agent);
                if (shooter == null) { NoShooter++; return; }
                if (TacticalRuntime.Suppression == null) return;
                Map map = World.Active?.ActiveMap;
                if (map == null) return;
                ulong frame = Godot.Engine.GetProcessFrames();
                if (frame != _humansFrame)
                {
                    _humans = map.GetSpawnedEntities<Human>().Where(x => !x.IsDeadOrDowned).ToList();
                    _humansFrame = frame;
                }

                // A round whose launch was not seen, or whose serial was cleared, falls back to
                // its negated identity hash.
                int round = _roundOf.TryGetValue(H(p), out int r) ? r : -H(p);
                int sh = H(shooter);
                // The box around the segment is widened by 2.5 on X and Z: a segment from x 0 to x
                // 10 along z 0 admits humans with x from -2.5 to 12.5 and z from -2.5 to 2.5.
                float minX = System.Math.Min(a.X, b.X) - 2.5f, maxX = System.Math.Max(a.X, b.X) + 2.5f;
                float minZ = System.Math.Min(a.Z, b.Z) - 2.5f, maxZ = System.Math.Max(a.Z, b.Z) + 2.5f;
                foreach (Human h in _humans)
                {
                    if (h == shooter) continue;
                    Vector3 pos = h.PositionWorld;
                    if (pos.X < minX || pos.X > maxX || pos.Z < minZ || pos.Z > maxZ) continue;
                    Boxed++;
                    // Only hostile fire suppresses.
                    var rel = World.Active.FactionManager.GetRelationship(shooter.Faction, h.Faction);
                    if (rel != FactionRelationship.Hostile) continue;
                    // Aim point height above the feet depends on the current posture.
                    double aimHeight = NearMissPolicy.ChestHeight;
                    // With a posture, aim height runs from 0.7 at blend 0 to 1.1 at blend 1;
                    // otherwise the chest-height default stands.
                    try { var ps = h.Posture?.GetCurrentPosture(); if (ps != null) aimHeight = 0.7 + 0.4 * ps.BlendValue; }
                    catch { }
                    var (d, along) = NearMissPolicy.Closest(a.X, a.Y, a.Z, b.X, b.Y, b.Z, pos.X, pos.Y + aimHeight, pos.Z);
                    if (!NearMissPolicy.IsNearMiss(d, along)) continue;
                    int hk = H(h);
                    // A hit from this shooter on this human in the same frame was already handled
                    // by the damage path.
                    if (_hitFrame.TryGetValue(hk, out var fr) && fr.Item1 == frame && fr.Item2 == sh) continue;
                    if (!_credited.Add((round, hk))) continue;    // one credit per round per man
                    if (_credited.Count > 4000) _credited.Clear();
                    // A round with no projectile definition is treated as dealing 20 damage.
                    double intensity = NearMissPolicy.Intensity(d, p.ProjectileDec?.Damage ?? 20f);
                    TacticalRuntime.Suppression.AddNearMiss(RankAndFileMod.IdOf(h), intensity);
                    Count++;
                    if (!_announced)
                    {
                        _announced = true;
                        Log.Info("[tac] ★ first near miss detected — " + h.ShortNameOrLabel + ", " + d.ToString("0.0") + " m, intensity " + intensity.ToString("0.00"));
                    }
                }
                if (_hitFrame.Count > 500) _hitFrame.Clear();
            }
            catch (Exception e) { Log.Warn("[tac] near-miss check failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Projectile), "Update")]
    internal static class Raf_NearMissPatch
    {
        private static void Prefix(Projectile __instance, out Vector3 __state)
            => __state = __instance.PositionWorld;
        /// <summary>
        /// The end point is projected from the start position and velocity, not read back: velocity
        /// (100,0,0) with deltaTime 0.016 ends 1.6 units further along X.
        /// </summary>
        private static void Postfix(Projectile __instance, double deltaTime, Vector3 __state)
            => NearMissLog.Segment(__instance, __state, __state + NearMissLog.VelocityOf(__instance) * (float)deltaTime);
    }

    [HarmonyPatch(typeof(Projectile), "LaunchAt")]
    internal static class Raf_ProjectileLaunchPatch
    {
        private static void Postfix(Projectile __instance) => NearMissLog.Launched(__instance);
    }
}
