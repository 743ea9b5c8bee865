using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RankAndFile;

/// <summary>
/// The soldiers who have been put through their facings — and for how long each one believes it.
///
/// Training that never wears off would make the drill worth paying for once; training that decays
/// into nothing would make it not worth paying for at all. The middle is the point: a battalion that
/// has not drilled in a while is still better than one that has never drilled, and the Drill Master's
/// job is to be the one who knows when it stopped being true.
/// </summary>
public sealed class DrilledRoster
{
    public const string Header = "rankandfile.drilled.v1";

    private readonly Dictionary<string, Entry> _until = new(StringComparer.Ordinal);

    public int Count => _until.Count;

    /// <summary>
    /// Records a completed lesson of the given <paramref name="focus"/> and length. Re-running a drill
    /// before it has worn off may extend it, but never shortens it: a drill that just finished must not
    /// count for *less* than one that has not started yet. The focus is always the latest lesson's.
    /// </summary>
    public void Mark(string id, double nowGameSeconds, double durationHours,
        DrillFocus focus = DrillFocus.Combined)
    {
        if (string.IsNullOrEmpty(id) || double.IsNaN(nowGameSeconds)) return;

        var until = nowGameSeconds + durationHours * 3600.0;
        // Keeps the later expiry while the focus still takes the new value. Marked at 0 s for 8 h,
        // the expiry is 28800. Re-marked at 3600 s for 2 h gives 10800, so 28800 stays.
        if (_until.TryGetValue(id, out var cur) && cur.Until > until)
            until = cur.Until;
        _until[id] = new Entry { Until = until, Focus = focus };
    }

    /// <summary>Is this soldier still under a drill <em>cadence</em>, and has their clock not yet run out?</summary>
    public bool IsDrilled(string id, double nowGameSeconds)
        => FocusOf(id, nowGameSeconds).HasValue;

    /// <summary>
    /// What this soldier is still under — <c>null</c> once their clock has run out.
    /// </summary>
    public DrillFocus? FocusOf(string id, double nowGameSeconds)
    {
        if (string.IsNullOrEmpty(id) || double.IsNaN(nowGameSeconds)) return null;
        // The comparison is strict, so an expiry equal to now counts as worn off. This matches
        // Prune's <=.
        return _until.TryGetValue(id, out var e) && e.Until > nowGameSeconds
            ? e.Focus
            : null;
    }

    /// <summary>How many seconds of standing remain, for a roster readout. Zero when undrilled.</summary>
    public double RemainingSeconds(string id, double nowGameSeconds)
    {
        if (string.IsNullOrEmpty(id) || double.IsNaN(nowGameSeconds)
            || !_until.TryGetValue(id, out var e)) return 0;
        return Math.Max(0, e.Until - nowGameSeconds);
    }

    public IEnumerable<string> Ids => _until.Keys;

    /// <summary>
    /// Drops every entry whose drill has worn off and returns their ids. Also notices time running
    /// <em>backwards</em>: expiries are game-time timestamps compared against the live clock, so
    /// loading an older save (or starting a new world) moves the clock behind them; then every
    /// entry is dropped.
    /// </summary>
    public List<string> Prune(double nowGameSeconds, double lastSeenGameSeconds)
    {
        var expired = new List<string>();
        if (double.IsNaN(nowGameSeconds)) return expired;

        // A NaN last-seen value skips this check, so the first prune after loading only drops
        // expired entries.
        if (!double.IsNaN(lastSeenGameSeconds) && nowGameSeconds < lastSeenGameSeconds)
        {
            expired.AddRange(_until.Keys);
            _until.Clear();
            return expired;
        }

        // Ids are collected first and removed afterwards, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var kv in _until)
            if (kv.Value.Until <= nowGameSeconds) expired.Add(kv.Key);

        foreach (var id in expired)
            _until.Remove(id);

        return expired;
    }

    public void Clear() => _until.Clear();

    public string Serialize(Func<string, string> toKey)
    {
        var sb = new StringBuilder(Header);
        foreach (var kv in _until)
        {
            var key = toKey != null ? toKey(kv.Key) : kv.Key;
            // A tab or newline would split the record on reload, so such keys are left out. A key
            // mapped to empty is left out too, so that entry is lost on save.
            if (string.IsNullOrEmpty(key) || key.IndexOf('\t') >= 0 || key.IndexOf('\n') >= 0) continue;
            sb.Append('\n').Append(key).Append('\t')
                .Append(kv.Value.Until.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                .Append((int)kv.Value.Focus);
        }

        return sb.ToString();
    }

    public static DrilledRoster Deserialize(string blob, Func<string, string> fromKey)
    {
        var r = new DrilledRoster();
        if (string.IsNullOrEmpty(blob)) return r;

        // Stripping '\r' lets CRLF text parse. The header must then be the whole first line, or
        // the result is an empty roster.
        var lines = blob.Replace("\r", "")
            .Split(new[] { '\n' }, StringSplitOptions.None);
        if (lines[0] != Header) return r;

        for (int i = 1; i < lines.Length; i++)
        {
            var parts = lines[i].Split('\t');
            // Malformed lines are skipped one by one and columns past the third are ignored.
            // Infinite or NaN expiries never enter.
            if (parts.Length >= 3
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var until) && !double.IsNaN(until) && !double.IsInfinity(until)
                && int.TryParse(parts[2], out var focusRaw))
            {
                var key = fromKey != null ? fromKey(parts[0]) : parts[0];
                if (!string.IsNullOrEmpty(key))
                    r._until[key] = new Entry { Until = until, Focus = DrillCatalog.Parse(focusRaw) };
            }
        }

        return r;
    }

    private struct Entry
    {
        public double Until;
        public DrillFocus Focus;
    }
}
