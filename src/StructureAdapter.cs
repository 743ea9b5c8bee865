using System;
using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace RankAndFile
{
    /// <summary>
    /// The one place that knows what is standing on the ground. Every system reads
    /// structures here, never from its own scan.
    /// </summary>
    internal static class StructureAdapter
    {
        /// <summary>
        /// Optional bridge that answers the standards for an officer; when it is unset, answers
        /// null or throws, the plain scan answers.
        /// </summary>
        internal static Func<string, List<Pos>> ProjectableForOfficer;

        /// <summary>
        /// Forget the cached scan so the next call rescans.
        /// </summary>
        public static void Invalidate()
        {
            // NaN forces the next EnsureFresh to rescan, however recent the last scan was.
            _lastScanAt = double.NaN;
            _standards.Clear();
            _masts.Clear();
            _hqPresent = false;
        }

        private const double RescanGameSeconds = 2.0;
        private static double _lastScanAt = double.NaN;
        /// <summary>
        /// Held weakly, so the cache does not keep an unloaded map alive; a collected map forces a
        /// rescan.
        /// </summary>
        private static readonly WeakReference<Map> _scannedMap = new WeakReference<Map>(null);

        private static void EnsureFresh()
        {
            // The in-game clock; NaN when no World is running.
            double now = RankAndFileMod.GameClockSeconds();
            // Returns without clearing, so callers keep seeing the last scan's results.
            if (double.IsNaN(now)) return;   // no World running (menu, load): nothing to scan

            var probe = World.Active?.HomeMap ?? World.Active?.ActiveMap;
            Map scannedMap;
            // A scan at 10.0 is reused at 11.9 and redone at 12.0. A clock that moved backwards,
            // or a different map, also forces a rescan.
            if (!double.IsNaN(_lastScanAt) && now >= _lastScanAt
                && (now - _lastScanAt) < RescanGameSeconds
                && _scannedMap.TryGetTarget(out scannedMap)
                && object.ReferenceEquals(probe, scannedMap)) return;
            // Stamped before scanning, so a failing scan is not retried for two game seconds and
            // the lists stay empty in the meantime.
            _lastScanAt = now;
            _scannedMap.SetTarget(probe);

            _standards.Clear();
            _masts.Clear();
            _hqPresent = false;
            try
            {
                // The home map, or the active map when there is no home map.
                var map = probe;
                if (map == null) return;
                foreach (var entity in map.GetSpawnedEntities<StaticEntity>())
                {
                    string dec = entity?.Dec?.DecName;
                    if (string.IsNullOrEmpty(dec)) continue;
                    if (StructurePolicy.IsStandard(dec))
                    {
                        var p = entity.PositionWorld;
                        var std = new Pos(p.X, p.Y, p.Z);
                        _standards.Add(std);
                        // A mast is also a standard. Masts are stored by StandardKey so that
                        // IsMast matches by key.
                        if (dec == "RankAndFile_RallyMast") _masts.Add(StandardKey.Of(std));
                    }
                    else if (dec == "RankAndFile_CommandHQ")
                    {
                        _hqPresent = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("[structures] scan failed (non-fatal): " + e.Message);
            }
        }

        /// <summary>True when the active map is the home map (or no separate home map exists).
        /// Answers true when the world cannot be read.</summary>
        public static bool OnHomeMap
        {
            get
            {
                try
                {
                    var world = Ascent.Worlds.World.Active;
                    // A null world or active map answers false; only an exception answers true.
                    // With no home map, the active map is compared with itself.
                    return world != null && world.ActiveMap != null
                        && ReferenceEquals(world.ActiveMap, world.HomeMap ?? world.ActiveMap);
                }
                catch { return true; }
            }
        }
        public static List<Pos> Standards()
        {
            EnsureFresh();
            // Returns the cached list itself, which the next rescan clears and refills; copy it to
            // keep it.
            return OnHomeMap ? _standards : _none;
        }

        /// <summary>The standards of the home map's scan, whatever map the player is on.</summary>
        public static List<Pos> HomeStandards()
        {
            EnsureFresh();
            return _standards;
        }

        /// <summary>The standards the officer's bridge answers for, or Standards() if the bridge
        /// answers nothing. The bridge is consulted fresh every call.</summary>
        public static List<Pos> StandardsForOfficer(string officerId)
        {
            try
            {
                // The bridge's list is returned as given. A null answer or a throw falls back to
                // Standards().
                var bridged = ProjectableForOfficer?.Invoke(officerId);
                if (bridged != null) return bridged;
            }
            catch { }
            return Standards();
        }

        /// <summary>True when the standard at <paramref name="at"/> is a mast rather than a strong
        /// point. Compared by grid key (StandardKey), not by coordinate equality.</summary>
        public static bool IsMast(Pos at)
        {
            EnsureFresh();
            return _masts.Contains(StandardKey.Of(at));
        }

        private static readonly List<Pos> _standards = new List<Pos>();
        private static readonly HashSet<string> _masts = new HashSet<string>();
        public static bool CommandPostPresent() { EnsureFresh(); return _hqPresent; }
        public static bool AnyStandardPlanted() { EnsureFresh(); return _standards.Count > 0; }

        private static bool _hqPresent;

        /// <summary>The empty list returned off the home map.</summary>
        private static readonly List<Pos> _none = new List<Pos>();
    }
}
