using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RankAndFile
{
    /// <summary>
    /// One drill: a sergeant, the recruits in his square, and the experience each man has laid
    /// down so far. Pure accounting — the layer above owns the clock, the map and what the
    /// sergeant sees.
    /// </summary>
    /// <remarks>
    /// The session keeps no positions: it only knows WHO is in the square. <see cref="Advance"/>
    /// is called by the layer above with the real time that has passed.
    /// </remarks>
    public sealed class DrillSession
    {
        public readonly string MasterId;                 // recruit pool id of the Drill Master (sergeant)
        public readonly DrillFocus Focus;                // what this drill trains — fixed for the session
        private readonly List<string> _trainees = new List<string>();            // in line, front rank first
        /// <summary>
        /// Holds every man ever admitted and outlives Drop, so a man dropped mid-drill still
        /// graduates on what he earned. The constructor also uses it to reject duplicates.
        /// </summary>
        private readonly Dictionary<string, double> _accrued = new Dictionary<string, double>(StringComparer.Ordinal);
        public double Remaining { get; private set; }    // session real-seconds left
        public double Elapsed { get; private set; }      // real seconds the session has run
        /// <summary>True while the battle is on: nobody accrues experience and the session clock
        ///    stands still until the fight ends.</summary>
        public bool Suspended;

        public DrillSession(string masterId, IEnumerable<string> trainees, DrillFocus focus, double durationRealSeconds)
        {
            MasterId = masterId; Focus = focus;
            // A zero or negative duration leaves the session finished from the start.
            Remaining = durationRealSeconds > 0 ? durationRealSeconds : 0;
            // Empty ids, the master himself and repeats are skipped. The first occurrence keeps
            // its place in line.
            if (trainees != null)
                foreach (var id in trainees)
                    if (!string.IsNullOrEmpty(id) && id != masterId && !_accrued.ContainsKey(id))
                    {
                        _trainees.Add(id);
                        _accrued[id] = 0;
                    }
        }

        public IList<string> Trainees => _trainees;   // front rank first

        public int Count => _trainees.Count;
        /// <summary>The timed drill is over: no real time left, or nobody left to train.</summary>
        public bool Finished => Remaining <= 0 || _trainees.Count == 0;

        /// <summary>Experience a recruit has laid down so far; 0 if not in the square.</summary>
        public double AccruedFor(string id) => id != null && _accrued.TryGetValue(id, out var v) ? v : 0.0;

        /// <summary>Stop training a recruit (dead / gone mid-drill).</summary>
        public void Drop(string id)
        {
            if (id == null) return;
            // Only removes him from the line. His accrued experience stays and still counts in
            // Graduates.
            _trainees.Remove(id);
        }

        /// <summary>Advance the session's real-time clock by <paramref name="realSeconds"/> and return
        ///    what each present man laid down in that time. Nothing accrues while the session is
        ///    suspended.</summary>
        /// <param name="expPerRealSecond">Supplied by the layer above.</param>
        /// <param name="present">Still where he was set — dead, downed and fled men are not taught.
        ///    May be null, which means everyone is present.</param>
        public List<DrillGrant> Advance(double realSeconds, double expPerRealSecond, Func<string, bool> present)
        {
            var grants = new List<DrillGrant>();
            // While suspended the clock stands still as well, so a battle does not eat into drill
            // time.
            if (Suspended || realSeconds <= 0 || Remaining <= 0) return grants;   // the break in the drill
            // The last step is cut to what is left. With Remaining 2 and a 5-second step, span is
            // 2 and Remaining hits 0.
            double span = realSeconds < Remaining ? realSeconds : Remaining;
            Remaining -= span;
            Elapsed += span;
            // A zero or negative rate still runs the clock down but pays nobody.
            if (expPerRealSecond <= 0) return grants;
            double delta = expPerRealSecond * span;
            for (int i = 0; i < _trainees.Count; i++)
            {
                var id = _trainees[i];
                bool here;
                // A presence lookup that throws counts as absent, so one bad lookup does not stop
                // the others being paid.
                try { here = present == null || present(id); } catch { here = false; }
                if (!here) continue;
                // The accrued total is taken before the drill's ExpScale, so graduation works the
                // same for every focus. At the base rate of 4, reaching 30 takes 7.5 seconds, even
                // though Fire & Cover pays out only half.
                _accrued[id] = AccruedFor(id) + delta;
                DrillPolicy.SplitExp(Focus, delta, out var m, out var s);
                grants.Add(new DrillGrant(id, m, s));
            }
            return grants;
        }

        /// <summary>Trainees who have laid down enough to count as drilled (the buff threshold),
        ///    lexicographic so graduation is stable regardless of dictionary order.</summary>
        public List<string> Graduates()
        {
            var list = new List<string>();
            foreach (var kv in _accrued)
                if (kv.Value >= DrillPolicy.MinExpForDrilledBuff) list.Add(kv.Key);
            // An ordinal sort makes the order independent of culture and of dictionary order.
            list.Sort(StringComparer.Ordinal);
            return list;
        }
    }

    /// <summary>
    /// Durable record of men who have graduated the drill and hold a short buff — the "drilled"
    /// group. Keyed by a stable key supplied by the host, so a saved game keeps them. Values are
    /// game-seconds until which the buff lasts. Pure and headless-testable; lines it cannot read
    /// are skipped.
    /// </summary>
    public sealed class DrilledRoster
    {
        /// <summary>
        /// Written as the first line. Deserialize rejects any other first line.
        /// </summary>
        public const string Header = "rankandfile.drilled.v1";

        public int Count => _until.Count;

        /// <summary>Mark a recruit as drilled until the given absolute game-seconds (monotonic per id).</summary>
        public void Mark(string id, double nowGameSeconds, double durationHours, DrillFocus focus = DrillFocus.Combined)
        {
            if (string.IsNullOrEmpty(id) || double.IsNaN(nowGameSeconds)) return;
            // Converts hours to game-seconds: 12 hours adds 43200.
            double until = nowGameSeconds + durationHours * 3600.0;
            // Never shortens a buff: a later, shorter mark keeps the later end. The focus is still
            // replaced by the new one.
            if (_until.TryGetValue(id, out var cur) && cur.Until > until) until = cur.Until;
            _until[id] = new Entry { Until = until, Focus = focus };
        }

        /// <summary>Whether the recruit still holds his drill buff at this moment.</summary>
        public bool IsDrilled(string id, double nowGameSeconds) => FocusOf(id, nowGameSeconds).HasValue;

        /// <summary>The drill a recruit was given, while his buff is still live. Null for a man
        ///    who was never drilled or whose drill has run out.</summary>
        public DrillFocus? FocusOf(string id, double nowGameSeconds)
        {
            if (string.IsNullOrEmpty(id) || double.IsNaN(nowGameSeconds)) return null;
            // The buff lapses at exactly Until, matching Prune, which drops entries with Until at
            // or below now.
            return _until.TryGetValue(id, out var e) && e.Until > nowGameSeconds ? e.Focus : (DrillFocus?)null;
        }

        /// <summary>Seconds left on the buff, 0 if never given or lapsed. The UI wants this,
        ///    never the absolute game-seconds: on a fresh map that counter starts at zero.</summary>
        public double RemainingSeconds(string id, double nowGameSeconds)
        {
            if (string.IsNullOrEmpty(id) || double.IsNaN(nowGameSeconds)
                || !_until.TryGetValue(id, out var e)) return 0;
            double left = e.Until - nowGameSeconds;
            return left > 0 ? left : 0;
        }

        public IEnumerable<string> Ids => _until.Keys;

        /// <summary>Drop lapsed entries. If time moved backwards since the last sweep (a different
        ///    map load resets the game clock), every prior entry lapses. Returns the dropped ids.</summary>
        public List<string> Prune(double nowGameSeconds, double lastSeenGameSeconds)
        {
            var dropped = new List<string>();
            if (double.IsNaN(nowGameSeconds)) return dropped;
            // A NaN last sweep never counts as a reset.
            bool reset = !double.IsNaN(lastSeenGameSeconds) && nowGameSeconds < lastSeenGameSeconds;
            if (reset)
            {
                dropped.AddRange(_until.Keys);
                _until.Clear();
                return dropped;
            }
            foreach (var kv in _until)
                if (kv.Value.Until <= nowGameSeconds) dropped.Add(kv.Key);
            foreach (var k in dropped) _until.Remove(k);
            return dropped;
        }

        public void Clear() => _until.Clear();

        // Header line then one line per entry (tab-separated):
        //   id \t until_game_seconds \t focus
        // Lines with fewer fields are skipped on load.
        public string Serialize(Func<string, string> toKey)
        {
            var sb = new StringBuilder(Header);
            foreach (var kv in _until)
            {
                string key = toKey != null ? toKey(kv.Key) : kv.Key;
                // An empty key, or one holding a tab or newline, would break the line format, so
                // that entry is left out of the save.
                if (string.IsNullOrEmpty(key) || key.IndexOf('\t') >= 0 || key.IndexOf('\n') >= 0) continue;
                sb.Append('\n').Append(key).Append('\t')
                  .Append(kv.Value.Until.ToString("R", CultureInfo.InvariantCulture))
                  .Append('\t').Append((int)kv.Value.Focus);
            }
            return sb.ToString();
        }

        public static DrilledRoster Deserialize(string blob, Func<string, string> fromKey)
        {
            var r = new DrilledRoster();
            if (string.IsNullOrEmpty(blob)) return r;
            // Carriage returns are stripped so CRLF text splits the same way.
            var lines = blob.Replace("\r", "").Split('\n');
            if (lines[0] != Header) return r;       // different version: leave empty, never throw
            for (int i = 1; i < lines.Length; i++)
            {
                var f = lines[i].Split('\t');
                // Short lines are skipped, and fields past the third are ignored.
                if (f.Length < 3) continue;
                if (!double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double u)
                    || double.IsNaN(u) || double.IsInfinity(u)) continue;
                // An unknown focus number loads as Combined through Parse.
                if (!int.TryParse(f[2], out int fv)) continue;
                string id = fromKey != null ? fromKey(f[0]) : f[0];
                // A repeated id takes its last line, without the keep-the-later-end rule of Mark.
                // An id mapped to empty is dropped.
                if (!string.IsNullOrEmpty(id)) r._until[id] = new Entry { Until = u, Focus = DrillCatalog.Parse(fv) };
            }
            return r;
        }

        private struct Entry { public double Until; public DrillFocus Focus; }
        private readonly Dictionary<string, Entry> _until = new Dictionary<string, Entry>(StringComparer.Ordinal);
    }
}
