using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using HarmonyLib;
using Worlds = Ascent.Worlds;

namespace RankAndFile;

/// <summary>
/// Rank and File's pawn identity, carried positionally through the save file.
///
/// <para><b>The scheme.</b> At save time the mod stages the tracked, stageable pawns as
/// one record field under <see cref="OrderLabel"/>, together with a fresh nonce under
/// <see cref="NonceLabel"/>. On load the same hook on <c>SaveData.Record</c> reads both
/// back, so a sidecar key of the form <c>"#" + index</c> can be resolved through the
/// decoded pawn order; <see cref="FromPersistedKey"/> resolves an index and
/// <c>RankAndFileMod.IdOf</c> yields the current runtime id.</para>
///
/// <para><b>Nonce gate.</b> The mod reports the sidecar's nonce back through
/// <see cref="NonceMatches"/>; it matches only when both the loaded and the sidecar
/// nonce are present and equal.</para>
///
/// <para><b>Hook placement.</b> The save-time staging prefix is bound to
/// <c>Ascent.UI.SaveMenu.StartSaveToFile</c>.</para>
/// </summary>
internal static class IdentityBridge
{
    /// <summary>Record label for the app-state pawn-order list.</summary>
    internal const string OrderLabel = "RankAndFile_Order";

    /// <summary>Record label for the app-state nonce marker.</summary>
    internal const string NonceLabel = "RankAndFile_OrderId";

    /// <summary>
    /// Prefix marking an index sidecar key inside this mod's key space. The rest of the
    /// key is parsed as a decimal index.
    /// </summary>
    private const string KeyPrefix = "#";

    // ------------------------------------------------------------------ state

    private static readonly object Gate = new();

    // Known runtime ids -> weak pawn refs.
    private static readonly ConcurrentDictionary<string, WeakReference<Human>> Known =
        new(StringComparer.Ordinal);

    // The pawn order a save file carried, or the one the last save staged.
    private static List<Human> _order;

    // Runtime id -> index over the staged order; null after a load.
    private static Dictionary<string, int> _indexOf;

    // Nonce staged for the next save; cleared after a load.
    private static string _nonce;

    // Nonce decoded from the last loaded save's app-state region.
    private static string _loadedNonce;

    private static bool _installed;

    // Set when the read hook ran and decoded the order list (may still be null — a
    // save without the label).
    private static bool _sawRead;

    // The list instance the save-time hook handed to the serializer.
    private static List<Human> _written;

    // The last World that ran ActivateMap. Weak: the retired world must still collect.
    private static WeakReference<Worlds.World> _lastWorld;

    /// <summary>Whether the identity bridge hooks are installed.</summary>
    internal static bool Installed
    {
        get { lock (Gate) return _installed; }
    }

    // ------------------------------------------------------------- tracking

    /// <summary>
    /// Records a known pawn. The first pawn observed for a runtime id wins.
    /// </summary>
    internal static void Track(string runtimeId, Human pawn)
    {
        if (string.IsNullOrEmpty(runtimeId) || pawn == null)
        {
            return;
        }

        // The first pawn seen for an id wins; TryAdd below also leaves an entry that another
        // thread added first.
        if (Known.ContainsKey(runtimeId))
        {
            return;
        }

        Known.TryAdd(runtimeId, new WeakReference<Human>(pawn));
    }

    // -------------------------------------------------------------- install

    /// <summary>
    /// Installs the save/load hooks and the ActivateMap map-change lifecycle hook.
    /// </summary>
    internal static bool Install(Harmony harmony)
    {
        if (harmony == null)
        {
            return false;
        }

        // Only the check is locked; two threads installing at once can both reach the patching
        // below.
        lock (Gate)
        {
            if (_installed)
            {
                return true;
            }
        }

        try
        {
            MethodInfo recordMethod = AccessTools.Method(typeof(SaveData), "Record");
            if (recordMethod == null)
            {
                Log.Warn("[identity] SaveData.Record not found — persistence stays fenced.");
                return false;
            }

            Type saveMenu = AccessTools.TypeByName("Ascent.UI.SaveMenu");
            MethodInfo saveToFile = saveMenu != null
                ? AccessTools.Method(saveMenu, "StartSaveToFile")
                : null;
            if (saveToFile == null)
            {
                Log.Warn("[identity] SaveMenu.StartSaveToFile not found — persistence stays fenced.");
                return false;
            }

            harmony.Patch(
                original: recordMethod,
                postfix: new HarmonyMethod(typeof(IdentityBridge).GetMethod(
                    nameof(RecordPostfix), BindingFlags.Static | BindingFlags.NonPublic)));

            harmony.Patch(
                original: saveToFile,
                prefix: new HarmonyMethod(typeof(IdentityBridge).GetMethod(
                    nameof(StartSavePrefix), BindingFlags.Static | BindingFlags.NonPublic)));

            // Map-change lifecycle: a different world on ActivateMap drops the tracked ids.
            MethodInfo activateMap = AccessTools.Method(typeof(Worlds.World), nameof(Worlds.World.ActivateMap), Type.EmptyTypes);
            // The map-change hook is optional: if it is missing, save and load still install, but
            // Known is never cleared between colonies.
            if (activateMap != null)
            {
                harmony.Patch(
                    original: activateMap,
                    postfix: new HarmonyMethod(typeof(IdentityBridge).GetMethod(
                        nameof(ActivateMapPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            else
            {
                Log.Warn("[identity] World.ActivateMap not found — pawn tracking will not reset between colonies.");
            }

            // Installed turns true only after both required patches succeeded; any earlier return
            // or throw leaves it false.
            lock (Gate)
            {
                _installed = true;
            }

            Log.Info("[identity] index bridge installed — SaveData.Record carries the pawn order, sidecar keys by index.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("[identity] bridge install failed (persistence stays fenced): " +
                     ex.GetType().Name + " — " + ex.Message);
            return false;
        }
    }

    // ------------------------------------------------- map-change lifecycle

    // On a different world the tracked runtime ids are stale and get dropped. On the
    // same world, a resolved order without an index map is released.
    private static void ActivateMapPostfix(Worlds.World __instance)
    {
        try
        {
            Worlds.World previous = null;
            _lastWorld?.TryGetTarget(out previous);
            // Seeing the same world again means the map changed inside one colony: tracked ids
            // stay, and only a loaded order (no index map) is released, since its lookups have
            // already been done.
            if (ReferenceEquals(previous, __instance))
            {
                lock (Gate)
                {
                    if (_order != null && _indexOf == null)
                    {
                        _order = null;
                    }
                }
                return;
            }

            _lastWorld = __instance != null ? new WeakReference<Worlds.World>(__instance) : null;
            // A different world makes every tracked runtime id stale; the next save stages only
            // pawns tracked from here on.
            Known.Clear();
        }
        catch (Exception ex)
        {
            Log.Warn("[identity] world-change reset failed: " + ex.GetType().Name + " — " + ex.Message);
        }
    }

    // ------------------------------------------- menu-abandonment release

    /// <summary>
    /// Releases the held order when the last activated world is no longer the active
    /// one but the order's pawns still belong to it.
    /// </summary>
    internal static void ReleaseIfAbandoned()
    {
        try
        {
            List<Human> order;
            lock (Gate)
            {
                order = _order;
            }
            if (order == null || order.Count == 0 ||
                _lastWorld == null || !_lastWorld.TryGetTarget(out Worlds.World held) ||
                ReferenceEquals(Worlds.World.Active, held))
            {
                return;
            }

            Worlds.World probe = null;
            // The first pawn with a reachable world stands for the whole order; if none has one,
            // probe stays null and nothing is released.
            foreach (Human pawn in order)
            {
                probe = pawn?.Map?.World;
                if (probe != null)
                {
                    break;
                }
            }

            // The order is released only when its pawns still sit on the held world, not on the
            // world now active.
            if (!ReferenceEquals(probe, held))
            {
                return;
            }

            lock (Gate)
            {
                // _order may have been replaced between the two locks, by a load or a new staging;
                // only the snapshot taken above is cleared.
                if (ReferenceEquals(_order, order))
                {
                    _order = null;
                    _indexOf = null;
                }
            }
            _lastWorld = null;
            Known.Clear();
        }
        catch (Exception ex)
        {
            Log.Warn("[identity] menu release failed: " + ex.GetType().Name + " — " + ex.Message);
        }
    }

    // -------------------------------------------------- save-abandonment cleanup

    // Releases an order that was serialized by the save hook, if it is still the
    // current order.
    internal static void ReleaseWritten()
    {
        lock (Gate)
        {
            if (_written == null)
            {
                return;
            }

            if (ReferenceEquals(_order, _written))
            {
                _order = null;
                _indexOf = null;
            }

            _written = null;
        }
    }

    // Lets go of an order staged outside the game's save (the dev snapshot) once its records
    // are written, as a save's order is let go after it.
    internal static void ReleaseStaged()
    {
        lock (Gate)
        {
            _order = null;
            _indexOf = null;
        }
    }

    // ------------------------------------------------------------- save hook

    // Stages the current pawn order + a fresh nonce. Prefixed on
    // SaveMenu.StartSaveToFile.
    private static void StartSavePrefix()
    {
        try
        {
            StageForSave();
        }
        catch (Exception ex)
        {
            Log.Warn("[identity] staging the pawn order failed: " + ex.GetType().Name + " — " + ex.Message);
        }
    }

    // Postfix on SaveData.Record:
    //   Write — recorder.Shared().Record(ref orderList, OrderLabel); recorder.Record(ref nonce, NonceLabel)
    //   Read  — recorder.Shared().Record(ref loadedOrder, OrderLabel); recorder.Record(ref loadedNonce, NonceLabel)
    private static void RecordPostfix(Recorder recorder)
    {
        try
        {
            if (recorder == null)
            {
                return;
            }

            // Only the control-state record carries the order.
            if (recorder.Intent != Recorder.Purpose.ControlState)
            {
                return;
            }

            if (recorder.Mode == Recorder.Direction.Write)
            {
                List<Human> orderList;
                string nonce;
                lock (Gate)
                {
                    orderList = _order;
                    nonce = _nonce;
                }

                // Writing happens only after StartSavePrefix has staged both values; a
                // control-state write with nothing staged adds no labels, and a later read of that
                // save then finds none.
                if (orderList == null || nonce == null)
                {
                    return;
                }

                recorder.Shared().Record(ref orderList, OrderLabel);
                recorder.Record(ref nonce, NonceLabel);

                lock (Gate)
                {
                    // Remembers which list went to the serializer, so ReleaseWritten can drop this
                    // order only while it is still current.
                    _written = orderList;
                }

                return;
            }

            List<Human> loadedOrder = null;
            string loadedNonce = null;
            // The order is read through Shared() on both sides, so the Human entries come back as
            // references into the loaded save rather than as copies; both reads must keep the
            // write's order and labels.
            recorder.Shared().Record(ref loadedOrder, OrderLabel);
            recorder.Record(ref loadedNonce, NonceLabel);

            lock (Gate)
            {
                // A save written without the labels leaves loadedOrder null here, so _sawRead
                // turns true while _order stays null and HasResolvedOrder remains false.
                _order = loadedOrder;
                _loadedNonce = loadedNonce;
                // The index map belongs to the staged order, so it is dropped on load; from here
                // on ToPersistedKey returns null until the next save stages again.
                _indexOf = null;
                _nonce = null;
                _sawRead = true;
            }
        }
        catch (Exception ex)
        {
            // Never throws into the save/load path.
            Log.Warn("[identity] record hook failed (roster will fall back to empty): " +
                     ex.GetType().Name + " — " + ex.Message);
        }
    }

    // Mints a fresh per-save order list and nonce.
    //
    // Order is sorted by runtime-id key; only live pawns that are spawned or on the
    // active expedition are kept. Collected entries are removed from Known.
    internal static void StageForSave()
    {
        List<Human> list = new();
        Dictionary<string, int> indexOf = new(StringComparer.Ordinal);
        // Keys are copied and sorted in ordinal order, so pawns tracked in any order get the same
        // indices, e.g. ids "a", "c", "b" give "#0", "#2", "#1".
        List<string> keys = new(Known.Keys);
        keys.Sort(StringComparer.Ordinal);

        foreach (string key in keys)
        {
            // A key can be removed by another thread between the snapshot and this lookup; that
            // key is skipped.
            if (!Known.TryGetValue(key, out WeakReference<Human> weak))
            {
                continue;
            }

            if (weak == null || !weak.TryGetTarget(out Human pawn) || pawn == null)
            {
                // A collected pawn can never stage again, so its entry is pruned here.
                Known.TryRemove(key, out _);
                continue;
            }

            bool stageable;
            try
            {
                // A pawn is stageable while it is alive and either spawned in the world
                // or on the active expedition.
                stageable = !pawn.IsDestroyed && (pawn.IsSpawned || OnActiveExpedition(pawn));
            }
            catch
            {
                stageable = false;
            }

            if (!stageable)
            {
                // Left in Known: may stage on a later save.
                continue;
            }

            // The index is taken before Add, so it equals the pawn's position in list; skipped
            // pawns leave no gaps, e.g. three keys with the middle one unstageable give indices 0
            // and 1.
            indexOf[key] = list.Count;
            list.Add(pawn);
        }

        lock (Gate)
        {
            _order = list;
            _indexOf = indexOf;
            // A new nonce on every save ties one save to the sidecar written with it; NonceMatches
            // compares against it after load.
            _nonce = Guid.NewGuid().ToString("N");
        }
    }

    private static bool OnActiveExpedition(Human pawn)
    {
        try
        {
            // Membership is checked only against the active world's current expedition.
            Expedition exp = Worlds.World.Active?.ExpeditionManager?.Current;
            return exp != null && exp.MemberStates != null && exp.MemberStates.ContainsKey(pawn);
        }
        catch
        {
            return false;
        }
    }

    // ---------------------------------------------------------------- nonce

    /// <summary>Nonce staged for the current save, or null when none is staged.</summary>
    internal static string StagedNonce
    {
        get { lock (Gate) return _nonce; }
    }

    /// <summary>
    /// True when the nonce decoded from the loaded save equals the sidecar's nonce. A
    /// missing loaded nonce or an empty sidecar nonce never matches.
    /// </summary>
    internal static bool NonceMatches(string fromSidecar)
    {
        // An empty sidecar nonce never matches, so a sidecar with no nonce can never pass the
        // gate.
        if (string.IsNullOrEmpty(fromSidecar))
        {
            return false;
        }

        string loaded;
        lock (Gate)
        {
            loaded = _loadedNonce;
        }

        // Ordinal comparison; a load without the nonce label leaves loaded null, and that never
        // matches.
        return !string.IsNullOrEmpty(loaded) && string.Equals(loaded, fromSidecar, StringComparison.Ordinal);
    }

    // ------------------------------------------------------------- key space

    /// <summary>
    /// Maps a runtime id to its persisted sidecar key (<c>"#" + index</c> into the
    /// staged order). Returns null when the pawn is not in the order.
    /// </summary>
    internal static string ToPersistedKey(string runtimeId)
    {
        if (string.IsNullOrEmpty(runtimeId))
        {
            return null;
        }

        Dictionary<string, int> index;
        lock (Gate)
        {
            index = _indexOf;
        }

        // Invariant culture keeps the digits plain ASCII, so FromPersistedKey parses the key the
        // same way under any locale.
        return index != null && index.TryGetValue(runtimeId, out int i)
            ? KeyPrefix + i.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Resolves a persisted sidecar key back to a current runtime id. <c>"#" + index</c>
    /// resolves through the loaded/last-saved order; anything else yields null.
    /// </summary>
    internal static string FromPersistedKey(string savedKey)
    {
        // Only keys starting with the prefix belong to this mod's key space; all others resolve to
        // null.
        if (string.IsNullOrEmpty(savedKey) || savedKey[0] != KeyPrefix[0])
        {
            return null;
        }

        // Integer style allows a sign, so "#-1" parses; the range check below rejects it.
        if (!int.TryParse(
                savedKey.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
        {
            return null;
        }

        List<Human> order;
        lock (Gate)
        {
            order = _order;
        }

        // An index beyond the held order, e.g. "#5" with three pawns, resolves to null rather than
        // throwing.
        if (order == null || i < 0 || i >= order.Count)
        {
            return null;
        }

        Human pawn = order[i];
        // The runtime id is looked up now, so it reflects the pawn's current id rather than the
        // one it had when saved.
        return pawn == null ? null : RankAndFileMod.IdOf(pawn);
    }

    /// <summary>
    /// True once a save has been read and a pawn order is held (possibly empty).
    /// </summary>
    internal static bool HasResolvedOrder
    {
        // Needs both flags: after a save stages, _order is set but _sawRead may be false, which
        // keeps this from counting as resolved.
        get { lock (Gate) return _order != null && _sawRead; }
    }

    /// <summary>True when an index map from a save-time staging is held.</summary>
    internal static bool HasStagedOrder
    {
        get { lock (Gate) return _indexOf != null; }
    }
}
