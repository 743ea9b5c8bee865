/*
 * Caches where the mod's standards, rally masts and command HQ stand on the current map, by
 * scanning spawned static entities. Every public query first calls EnsureFresh, which rescans when
 * the cache is older than two game seconds, the clock ran backwards, or the map changed. Standards
 * hides the cache when the home map is not active, and an optional per-officer hook can supply a
 * different list. Query results are the cached lists themselves, cleared and refilled by the next
 * rescan.
 */
using System;
using System.Collections.Generic;

namespace RankAndFile
{
    internal static class StructureAdapter
    {
        private static double _lastScanAt = double.NaN;
        /// <summary>
        /// A weak reference, so holding the last scanned map does not keep it alive; a collected
        /// map forces a rescan.
        /// </summary>
        private static readonly System.WeakReference<Ascent.Maps.Map> _scannedMap = new System.WeakReference<Ascent.Maps.Map>(null);
        private static readonly List<Pos> _standards = new List<Pos>();
        private static readonly HashSet<string> _masts = new HashSet<string>();
        private static bool _hqPresent = false;
        private const double RescanGameSeconds = 2.0;

        /// <summary>
        /// Optional hook giving the standards a given officer may use; a null hook or a null result
        /// falls back to Standards.
        /// </summary>
        internal static Func<string, List<Pos>> ProjectableForOfficer;

        /// <summary>
        /// Forces the next query to rescan by clearing the scan time and every cached result.
        /// </summary>
        public static void Invalidate()
        {
            _lastScanAt = double.NaN;
            _standards.Clear();
            _masts.Clear();
            _hqPresent = false;
        }

        private static void EnsureFresh()
        {
            double now = RankAndFileMod.GameClockSeconds();
            // With no game clock the old cache is kept as it is.
            if (double.IsNaN(now)) return;
            Ascent.Maps.Map map = Ascent.Worlds.World.Active?.HomeMap ?? Ascent.Worlds.World.Active?.ActiveMap;
            // Skips the rescan only when under two seconds have passed since the last scan, the
            // clock has not gone backwards, and the same map is still alive.
            if (!double.IsNaN(_lastScanAt) && now >= _lastScanAt && now - _lastScanAt < RescanGameSeconds
                && _scannedMap.TryGetTarget(out Ascent.Maps.Map prev) && ReferenceEquals(map, prev))
                return;
            // Scan time and map are recorded, and the cache is cleared, before the scan, so a
            // failed scan leaves empty results until the next rescan.
            _lastScanAt = now;
            _scannedMap.SetTarget(map);
            _standards.Clear();
            _masts.Clear();
            _hqPresent = false;
            try
            {
                Ascent.Maps.Map m = map;
                if (m == null) return;
                foreach (Ascent.Entities.StaticEntity ent in m.GetSpawnedEntities<Ascent.Entities.StaticEntity>())
                {
                    string name = ent?.Dec?.DecName;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (StructurePolicy.IsStandard(name))
                    {
                        var v = ent.PositionWorld;
                        var p = new Pos(v.X, v.Y, v.Z);
                        _standards.Add(p);
                        if (name == "RankAndFile_RallyMast") _masts.Add(StandardKey.Of(p));
                    }
                    else if (name == "RankAndFile_CommandHQ") _hqPresent = true;
                }
            }
            catch (Exception e)
            {
                Log.Warn("[structures] scan failed (non-fatal): " + e.Message);
            }
        }

        public static bool OnHomeMap
        {
            get
            {
                try
                {
                    Ascent.Worlds.World w = Ascent.Worlds.World.Active;
                    // A null home map counts as home, and a failure to read the world counts as
                    // being home.
                    return w != null && w.ActiveMap != null && ReferenceEquals(w.ActiveMap, w.HomeMap ?? w.ActiveMap);
                }
                catch { return true; }
            }
        }
        private static readonly List<Pos> _none = new List<Pos>();

        public static List<Pos> Standards()
        {
            EnsureFresh();
            // Off the home map this returns a shared empty list, so no standards apply elsewhere.
            return OnHomeMap ? _standards : _none;
        }

        public static List<Pos> HomeStandards()
        {
            EnsureFresh();
            return _standards;
        }

        public static List<Pos> StandardsForOfficer(string officerId)
        {
            try { return ProjectableForOfficer?.Invoke(officerId) ?? Standards(); }
            catch { return Standards(); }
        }
        /// <summary>
        /// Masts are matched by StandardKey of a position, so the position must give the same key
        /// as the scanned standard.
        /// </summary>
        public static bool IsMast(Pos at) { EnsureFresh(); return _masts.Contains(StandardKey.Of(at)); }
        public static bool CommandPostPresent() { EnsureFresh(); return _hqPresent; }
        public static bool AnyStandardPlanted() { EnsureFresh(); return _standards.Count > 0; }
    }
}
