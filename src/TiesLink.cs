namespace RankAndFile;

using System;
using System.Collections.Generic;

/// <summary>
/// The ties capability holder's client half: a thin check on whether the
/// shared ties surface is published and answers.
/// </summary>
internal static class TiesLink
{
    private const string CapabilitiesKey = "ashforge.native.capabilities";
    private const string SurfaceKey = "ashforge.social/ties@1";

    /// <summary>True when the surface is registered and its answer carries an Opinion entry.</summary>
    public static bool Present
    {
        get
        {
            // Anything other than this exact dictionary type under the key reads as absent.
            if (System.AppDomain.CurrentDomain.GetData(CapabilitiesKey)
                    is not Dictionary<string, Func<object?>> surfaces)
                return false;

            Func<object?>? f;
            // Locked on the shared dictionary itself, so the publisher must lock on the same
            // object for this to exclude its writes.
            lock (surfaces) surfaces.TryGetValue(SurfaceKey, out f);

            try
            {
                // Only an answer that is a dictionary containing "Opinion" counts; a null factory,
                // a null answer or any other shape is false.
                return (f?.Invoke() as Dictionary<string, object>)?.ContainsKey("Opinion")
                       is true;
            }
            catch
            {
                // A factory that throws is treated as absent rather than surfacing into the
                // caller.
                return false;
            }
        }
    }
}
