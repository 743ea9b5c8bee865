using System;
using System.Collections.Generic;
using System.Globalization;
using Ascent.Worlds;

namespace RankAndFile;

/// <summary>
/// The weather over the colony, as plain facts in a dictionary: the day and hour from the
/// world's clock, and whatever a weather source publishes on <c>ashforge.native.capabilities</c>
/// under <c>ashforge.world/weather@1</c> (a getter answering a
/// <c>Dictionary&lt;string, object&gt;</c>: "Storm" bool or 0..1, "Rain", "Wind", "Snow" 0..1,
/// "Temperature" °C, optionally its own "SevereLabel"). The game itself has no weather, so
/// without a source nothing is ever severe.
/// </summary>
internal static class WeatherReport
{
    private const string CapabilitiesKey = "ashforge.native.capabilities";
    private const string SurfaceKey = "ashforge.world/weather@1";

    /// <summary>From this much on (0..1), rain, wind or snow is severe.</summary>
    internal const double SevereFrom = 0.8;
    internal const double HeatFrom = 40, FrostTo = -20;

    internal static IDictionary<string, object> Now()
    {
        var w = new Dictionary<string, object>(StringComparer.Ordinal);
        try
        {
            var time = World.Active?.Time;
            if (time != null) { w["Day"] = time.CurrentDay; w["Hour"] = time.CurrentHour; }
        }
        catch { }
        // Any table under the key of another type, a missing or throwing getter, reads as no source.
        if (AppDomain.CurrentDomain.GetData(CapabilitiesKey) is Dictionary<string, Func<object>> table)
        {
            Func<object> getter;
            lock (table) table.TryGetValue(SurfaceKey, out getter);
            Dictionary<string, object> source = null;
            try { source = getter?.Invoke() as Dictionary<string, object>; } catch { }
            if (source != null) foreach (var kv in source) w[kv.Key] = kv.Value;
        }
        // The label of the first severe condition, unless the source named its own.
        string[] severe = Severe(w);
        if (severe.Length > 0 && !(w.TryGetValue("SevereLabel", out var l) && l is string s && s.Length > 0))
            w["SevereLabel"] = severe[0];
        return w;
    }

    /// <summary>The severe conditions in a report ("storm", "downpour", …); empty when none.</summary>
    internal static string[] Severe(IDictionary<string, object> weather)
    {
        var found = new List<string>();
        if (weather == null) return found.ToArray();
        if (weather.TryGetValue("Storm", out var storm) && (storm is true || Number(storm) >= 0.5)) found.Add("storm");
        if (Number(Get(weather, "Rain")) >= SevereFrom) found.Add("downpour");
        if (Number(Get(weather, "Wind")) >= SevereFrom) found.Add("gale");
        if (Number(Get(weather, "Snow")) >= SevereFrom) found.Add("blizzard");
        double t = Number(Get(weather, "Temperature"));
        if (t >= HeatFrom) found.Add("heatwave");
        else if (t <= FrostTo) found.Add("hard frost");
        return found.ToArray();
    }

    private static object Get(IDictionary<string, object> w, string key) => w.TryGetValue(key, out var v) ? v : null;

    /// <summary>A number of any kind as a double; NaN for anything else, which is never severe.</summary>
    private static double Number(object v)
    {
        if (v is null || v is bool || v is string) return double.NaN;
        try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        catch { return double.NaN; }
    }
}
