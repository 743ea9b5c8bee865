using System;
using System.Collections.Generic;

namespace RankAndFile;

/// <summary>
/// Reads the <b>Mental States</b> mod's altered-mind surface across assemblies, so Rank
/// and File takes no compile dependency on it.
///
/// <para>The contract is a table of <b>delegates</b>, read from
/// <c>ashforge.native.capabilities</c> on AppDomain data. Only primitives and strings
/// cross; nothing of Rank and File's type is referenced by the caller.</para>
/// </summary>
internal static class MindLink
{
    private const string CapabilitiesKey = "ashforge.native.capabilities";
    private const string SurfaceKey = "ashforge.mind/mental-state@1";

    public const string Panicked = "Panicked";
    public const string Berserk = "Berserk";

    private static bool _warned;

    private static Dictionary<string, object> Surface()
    {
        // Any table stored under the key with a different type reads as absent here, the same as
        // no table at all.
        var table = AppDomain.CurrentDomain.GetData(CapabilitiesKey) as Dictionary<string, Func<object>>;
        if (table is null) return null;
        Func<object> getter;
        // The table's own lock is held only for the lookup. The getter runs outside it.
        lock (table) if (!table.TryGetValue(SurfaceKey, out getter)) return null;
        // A getter that throws, or returns something other than a string-keyed object dictionary,
        // counts as no surface.
        try { return getter() as Dictionary<string, object>; }
        catch { return null; }
    }

    /// <summary>True while Mental States publishes its agent surface this session.</summary>
    public static bool Present
    {
        get
        {
            var d = Surface();
            return d is not null && d.ContainsKey("TryEnter");
        }
    }

    /// <summary>
    /// Enters a registered state on a pawn. Returns null when the surface is absent or the
    /// call throws — policy must then act as though nothing registered the mental state.
    /// </summary>
    public static bool? TryEnter(object pawn, string state, string reason)
    {
        var d = Surface();
        // The entry must be exactly this four-argument delegate type. Any other shape reads as
        // absent.
        if (d is null || !d.TryGetValue("TryEnter", out var del) || del is not Func<object, string, string, object, bool> f)
            return null;
        // The fourth argument is always passed as null.
        try { return f(pawn, state, reason, null); }
        catch (Exception e)
        {
            // Only the first failure in a session is logged. Later ones return null silently.
            if (!_warned) { _warned = true; Log.Warn("[mind] Mental States' TryEnter threw; carrying on without it: " + e.Message); }
            return null;
        }
    }
}
