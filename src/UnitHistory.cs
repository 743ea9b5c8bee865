namespace RankAndFile
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// The squad's story so far — formations, fights it walked out of,
    /// names it earned, blokes it lost — kept as an append-only record
    /// that survives the squad going (stood down, or wiped out).
    ///
    /// Wire format is line-based, US (0x1F) between fields.
    /// </summary>
    public sealed class UnitHistory
    {
        /// <summary>
        /// Must be the first line of any blob; Deserialize returns an empty history when the first
        /// line, trimmed, differs from this.
        /// </summary>
        public const string Header = "rankandfile.history.v1";

        /// <summary>Trim-to-newest cap (roll of honour rule: trim OLDEST,
        /// never milestones first — see <see cref="Trim"/>).</summary>
        public const int MaxEntries = 400;

        private const char FS = '\u001f';

        private readonly List<HistoryEntry> _entries = new List<HistoryEntry>();

        /// <summary>Oldest-first. Read-only view.</summary>
        public IReadOnlyList<HistoryEntry> Entries { get { return _entries; } }

        public int Count { get { return _entries.Count; } }

        /// <summary>Append one entry (no-op on null), then trim.</summary>
        public void Append(HistoryEntry e)
        {
            if (e == null)
                return;
            // Strip separator-ish control chars so the line format can't
            // be torn by a crafted name.
            e.SquadName = Clean(e.SquadName);
            e.Detail = Clean(e.Detail);
            e.When = Clean(e.When);
            _entries.Add(e);
            Trim();
        }

        /// <summary>
        /// Keep the newest <see cref="MaxEntries"/>. Roll-of-honour rule:
        /// mundane day-by-day entries go FIRST so the milestones and the
        /// fallen survive — while there are over-cap entries, drop the
        /// oldest NON-milestone one; fall back to oldest-overall only if
        /// the whole log is milestones.
        /// </summary>
        private void Trim()
        {
            // Each pass removes one entry. A blob loaded with more than MaxEntries lines is cut
            // back here one removal at a time, so a log of 405 entries takes five passes.
            while (_entries.Count > MaxEntries)
            {
                // FindIndex returns -1 when every entry is a milestone; the ternary then drops
                // index 0, the oldest overall.
                int idx = _entries.FindIndex(
                    delegate (HistoryEntry x) { return !x.IsMilestone; });
                // Removing from the middle keeps the list oldest-first, which ForSquad, Recent and
                // Fallen rely on when they walk it backwards.
                _entries.RemoveAt(idx >= 0 ? idx : 0);
            }
        }

        /// <summary>Entries for one squad id (newest→oldest), capped to
        /// <paramref name="max"/> most recent.</summary>
        public List<HistoryEntry> ForSquad(string squadId, int max = int.MaxValue)
        {
            var res = new List<HistoryEntry>();
            // Walking from the end gives newest-first order, and the loop stops as soon as max
            // matches are found. With max 1 this is a cheap "has any entry" test.
            for (int i = _entries.Count - 1; i >= 0 && res.Count < max; i--)
            {
                if (_entries[i].SquadId == squadId)
                    res.Add(_entries[i]);
            }
            return res;
        }

        /// <summary>Most recent entries across everything (newest→oldest).</summary>
        public List<HistoryEntry> Recent(int max = int.MaxValue)
        {
            var res = new List<HistoryEntry>();
            for (int i = _entries.Count - 1; i >= 0 && res.Count < max; i--)
                res.Add(_entries[i]);
            return res;
        }

        /// <summary>The roll of honour: Veteran-unit losses, newest first.</summary>
        public List<HistoryEntry> Fallen()
        {
            var res = new List<HistoryEntry>();
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                // Only WipedOut entries that carry the Veteran flag count; a plain WipedOut entry
                // never reaches the roll of honour.
                if (_entries[i].Kind == HistoryKind.WipedOut && _entries[i].Veteran)
                    res.Add(_entries[i]);
            }
            return res;
        }

        public string Serialize()
        {
            // This is only a size hint of about 48 chars per entry; longer lines just grow the
            // builder.
            var sb = new StringBuilder(64 + _entries.Count * 48);
            sb.Append(Header).Append('\n');
            foreach (var e in _entries)
            {
                // There are seven fields in a fixed order: tick, when, squad id, squad name, kind
                // as an int, detail, veteran flag. The tick uses the invariant culture so it
                // parses back the same on every locale.
                sb.Append(e.Tick.ToString(CultureInfo.InvariantCulture)).Append(FS)
                  .Append(e.When ?? "").Append(FS)
                  .Append(Clean(e.SquadId)).Append(FS)
                  .Append(e.SquadName ?? "").Append(FS)
                  .Append((int)e.Kind).Append(FS)
                  .Append(e.Detail ?? "").Append(FS)
                  .Append(e.Veteran ? "1" : "0").Append('\n');
            }
            return sb.ToString();
        }

        public static UnitHistory Deserialize(string blob)
        {
            var h = new UnitHistory();
            if (string.IsNullOrEmpty(blob))
                return h;
            var lines = blob.Split('\n');
            // Split never returns an empty array, so the header check is what rejects foreign or
            // future formats, and it drops the whole blob.
            if (lines.Length == 0 || lines[0].Trim() != Header)
                return h;
            for (int i = 1; i < lines.Length; i++)
            {
                var f = lines[i];
                if (f.Length == 0)
                    continue;
                var parts = f.Split(FS);
                // Lines with fewer than six fields are skipped. A seventh field is optional, so
                // lines without the veteran flag still load and read as non-veteran.
                if (parts.Length < 6)
                    continue;
                long tick;
                int kindI;
                if (!long.TryParse(parts[0], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out tick) ||
                    !int.TryParse(parts[4], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out kindI) ||
                    !Enum.IsDefined(typeof(HistoryKind), kindI))
                    continue;
                h._entries.Add(new HistoryEntry(
                    tick,
                    parts[1],
                    parts[2],
                    parts[3],
                    (HistoryKind)kindI,
                    parts[5].Length == 0 ? null : parts[5],
                    parts.Length >= 7 && parts[6] == "1"));
            }
            // Lines are added straight to the list, so Append's cap is bypassed; this applies it
            // once after the load.
            h.Trim();
            return h;
        }

        /// <summary>Strip the separator + newline chars out of stored text.</summary>
        private static string Clean(string v)
        {
            // Null and empty pass through unchanged, so Clean never turns null into "".
            if (string.IsNullOrEmpty(v))
                return v;
            var sb = new StringBuilder(v.Length);
            foreach (char c in v)
            {
                if (c == FS || c == '\n' || c == '\r')
                    continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Plain-English line for one entry (composed at RENDER time from
        /// the structured fields — nothing baked into storage). Pure.
        /// </summary>
        public static string Line(HistoryEntry e)
        {
            if (e == null)
                return "";
            // From here on d is never null, so each case can test d.Length directly.
            string d = string.IsNullOrEmpty(e.Detail) ? "" : e.Detail;
            switch (e.Kind)
            {
                case HistoryKind.Formed:
                    return "Formed" + (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.Battle:
                    return "Came through an engagement" +
                           (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.Graduated:
                    return "Earned its name: now a VETERAN UNIT" +
                           (d.Length > 0 ? " (" + d + ")" : ".");
                case HistoryKind.WipedOut:
                    return (e.Veteran ? "Veteran unit lost to the last man"
                                       : "Wiped out") +
                           (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.Disbanded:
                    return "Disbanded" + (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.Renamed:
                    return "Renamed" + (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.CaptainLost:
                    return "Lost its captain" + (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.PatchEarned:
                    return "Earned the Foreign Service patch" +
                           (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.Decorated:
                    // Decorated uses the detail as the whole line, because it holds the full
                    // citation text.
                    return string.IsNullOrEmpty(d) ? "Decorated." : d;
                case HistoryKind.StandardTaken:
                    return "Raised its colours" +
                           (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.StandardLost:
                    return "Lost its standard" +
                           (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.FieldCommission:
                    return "Battlefield commission" +
                           (d.Length > 0 ? " — " + d : ".");
                case HistoryKind.ColoursTaken:
                    return "Took the enemy's colours" +
                           (d.Length > 0 ? " — " + d : ".");
                // Kinds with no case fall back to the bare detail, which may be "".
                default:
                    return d;
            }
        }
    }
}
