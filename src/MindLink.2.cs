using System;
using System.Collections.Generic;

namespace RankAndFile;

/// <summary>
/// Optional bridge to a mental-states mod. When that mod is loaded it publishes its mind-state
/// API as an AppDomain capability (key → getter returning a Dictionary of delegates), so no
/// assembly has to be shared between the two. When it is absent every probe resolves to null
/// and callers carry on unchanged.
/// </summary>
internal static class MindLink
{
    private const string CapabilitiesKey = "ashforge.native.capabilities";
    private const string SurfaceKey = "ashforge.mind/mental-state@1";

    public const string Panicked = "Panicked";
    public const string Berserk = "Berserk";

    private static bool _warned;

    private static Dictionary<string, object>? Surface()
    {
        // A missing table, or one of another type, gives null. The probe never throws here.
        var all = AppDomain.CurrentDomain.GetData(CapabilitiesKey) as Dictionary<string, Func<object?>>;
        if (all == null)
        {
            return null;
        }
        Func<object?>? getter;
        // Only the lookup runs under the lock on the shared table. The getter is invoked outside
        // it.
        lock (all)
        {
            all.TryGetValue(SurfaceKey, out getter);
        }
        // A getter that throws is treated the same as an absent surface.
        try
        {
            return getter?.Invoke() as Dictionary<string, object>;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The mental-states bridge is up and offers its write entry. Every behaviour that
    /// needs the bridge is guarded on this — never a hard dependency.</summary>
    public static bool Present => Surface()?.ContainsKey("TryEnter") ?? false;

    /// <summary>Ask the mind surface to set qualitative state. Returns true if applied, false if
    /// refused, null if the surface is absent or failed (caller falls through to a no-op, never an error).</summary>
    public static bool? TryEnter(object pawn, string state, string reason)
    {
        var s = Surface();
        // The delegate must match this exact signature. Any other shape counts as absent, and the
        // fourth argument is always passed as null.
        if (s == null || !s.TryGetValue("TryEnter", out var fn) || fn is not Func<object, string, string, object?, bool> enter)
        {
            return null;
        }
        try
        {
            return enter(pawn, state, reason, null);
        }
        catch (Exception e)
        {
            // The warning is logged once per process. Later failures return null silently.
            if (!_warned)
            {
                _warned = true;
                Log.Warn($"[mind] Mental States' TryEnter threw; carrying on without it: {e.Message}");
            }
            return null;
        }
    }
}
