using System;

namespace RankAndFile;

/// Reads the raid payload, which arrives as a plain object and may take several shapes.
public static class RaidPayload
{
    /// The hostile count out of the payload: a dictionary entry "Count", or a `Count` property or field,
    /// converted to an int. False when nothing countable is there, so the caller can fall back to its own
    /// headcount.
    public static bool TryCount(object? data, out int count)
    {
        count = 0;
        try
        {
            if (data == null) return false;
            object? boxed = null;

            if (data is System.Collections.Generic.IDictionary<string, object?> typed)
                typed.TryGetValue("Count", out boxed);
            else if (data is System.Collections.IDictionary dict)
            {
                // This checks Contains first, because an IDictionary may throw or return null for
                // a missing key.
                if (dict.Contains("Count")) boxed = dict["Count"];
            }
            else
            {
                boxed = data.GetType().GetProperty("Count")?.GetValue(data)
                     ?? data.GetType().GetField("Count")?.GetValue(data);
            }

            if (boxed == null) return false;
            // Non-numeric or overflowing values throw and land in the catch as false. Negative
            // counts are also rejected.
            count = Convert.ToInt32(boxed, System.Globalization.CultureInfo.InvariantCulture);
            return count >= 0;
        }
        catch { return false; }
    }
}
