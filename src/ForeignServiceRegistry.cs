/*
 * Keeps a registry of foreign medals per holder, together with a log of notable grants, a set of
 * hidden medal ids and a per-faction cooperation count, and round-trips all four through a
 * line-based text format. Grant is the single path by which awards enter a holder's list: it keeps
 * at most one record per medal and faction pair and decides whether the grant reaches the log.
 * Bequeath derives lower tiers from one holder's awards and feeds them through Grant to an heir.
 * Serialize writes one line per holder, log entry, hidden medal and faction count, and Deserialize
 * rebuilds a fresh registry from such text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RankAndFile
{
    public sealed class ForeignServiceRegistry
    {
        /// <summary>
        /// Must be the first line of a serialized blob; Deserialize returns an empty registry when
        /// the trimmed first line differs.
        /// </summary>
        public const string Header = "rankandfile.foreignservice.v1";
        /// <summary>
        /// Separates the fields of each serialized line, and also separates one award from the next
        /// on a holder line.
        /// </summary>
        private const char FS = (char)0x1F;
        /// <summary>
        /// Separates the five parts of a single award: faction, medal, tier, granted tick and
        /// inherited flag.
        /// </summary>
        private const char RS = (char)0x1E;

        /// <summary>
        /// Grant keeps each holder's list to at most one record per medal and faction pair, with
        /// the highest tier granted so far.
        /// </summary>
        private readonly Dictionary<string, List<AwardRecord>> _byHolder
            = new Dictionary<string, List<AwardRecord>>();
        private readonly List<ForeignServiceLogEntry> _log = new List<ForeignServiceLogEntry>();
        private readonly HashSet<string> _hidden = new HashSet<string>();
        private readonly Dictionary<string, int> _cooperations = new Dictionary<string, int>();

        /// <summary>
        /// Returns the stored list itself rather than a copy, so later grants show through it; a
        /// null, empty or unknown holder gets an empty array.
        /// </summary>
        public IReadOnlyList<AwardRecord> AwardsOf(string holderId)
        {
            List<AwardRecord> list;
            return !string.IsNullOrEmpty(holderId) && _byHolder.TryGetValue(holderId, out list)
                ? list
                : Array.Empty<AwardRecord>();
        }

        /// <summary>
        /// Exposes the live list, so callers can add or remove entries directly and Serialize
        /// writes whatever is in it.
        /// </summary>
        public List<ForeignServiceLogEntry> Log
        {
            get { return _log; }
        }

        /// <summary>
        /// The live set of hidden medal ids, which callers edit directly; it is saved as H lines.
        /// </summary>
        public HashSet<string> Hidden
        {
            get { return _hidden; }
        }

        public int CreditCooperation(string factionId)
        {
            if (string.IsNullOrEmpty(factionId))
            {
                return 0;
            }
            int cur;
            // An unknown faction leaves cur at 0, so the first credit returns 1.
            _cooperations.TryGetValue(factionId, out cur);
            var next = cur + 1;
            _cooperations[factionId] = next;
            return next;
        }

        public int Cooperations(string factionId)
        {
            int n;
            return !string.IsNullOrEmpty(factionId) && _cooperations.TryGetValue(factionId, out n) ? n : 0;
        }

        /// <summary>
        /// Returns false for a missing holder, a null award or a tier of zero or less, and also
        /// when the holder already has the same medal from the same faction at an equal or higher
        /// tier; otherwise the record is stored and true is returned.
        /// </summary>
        public bool Grant(string holderId, string holderName, AwardRecord award, ForeignMedal medal, long tick)
        {
            if (string.IsNullOrEmpty(holderId) || award == null || award.Tier <= 0)
            {
                return false;
            }
            List<AwardRecord> list;
            if (!_byHolder.TryGetValue(holderId, out list))
            {
                _byHolder[holderId] = list = new List<AwardRecord>();
            }
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] == null || list[i].MedalId != award.MedalId || list[i].FactionId != award.FactionId)
                {
                    continue;
                }
                // If a holder has tier 2 of a medal, granting tier 2 or 1 is refused, while tier 3
                // replaces the old record.
                if (list[i].Tier >= award.Tier)
                {
                    return false;
                }
                list.RemoveAt(i);
                break;
            }
            list.Add(award);
            // A stored grant is only logged when the policy judges this medal at this tier
            // significant, so many successful grants leave no log entry.
            if (ForeignServiceLogPolicy.IsSignificant(medal, (AwardTier)award.Tier))
            {
                ForeignServiceLogPolicy.Append(_log,
                    new ForeignServiceLogEntry(tick, award.FactionId, award.MedalId, award.Tier, holderName, award.Inherited));
            }
            return true;
        }

        public int Bequeath(string fromHolderId, string toHolderId, string toHolderName, long tick)
        {
            // Requiring distinct holders also means Grant never adds to the list being enumerated
            // below.
            if (string.IsNullOrEmpty(fromHolderId) || string.IsNullOrEmpty(toHolderId) || fromHolderId == toHolderId)
            {
                return 0;
            }
            List<AwardRecord> list;
            if (!_byHolder.TryGetValue(fromHolderId, out list))
            {
                return 0;
            }
            var granted = 0;
            foreach (var award in list)
            {
                if (award == null)
                {
                    continue;
                }
                var inherited = ForeignServicePolicy.InheritedTier((AwardTier)award.Tier);
                // Awards whose tier passes on nothing are skipped.
                if (inherited == AwardTier.None)
                {
                    continue;
                }
                var next = new AwardRecord(award.FactionId, award.MedalId, (int)inherited, tick, inherited: true);
                // Grant refuses when the heir already holds this medal from this faction at an
                // equal or higher tier, and only accepted grants are counted. The source holder
                // keeps all of their awards.
                if (Grant(toHolderId, toHolderName, next, ForeignMedalCatalog.ById(award.MedalId), tick))
                {
                    granted++;
                }
            }
            return granted;
        }

        public bool Forget(string holderId)
        {
            return !string.IsNullOrEmpty(holderId) && _byHolder.Remove(holderId);
        }

        public string Serialize(Func<string, string> mapPawnId = null)
        {
            var sb = new StringBuilder(512);
            sb.Append(Header).Append('\n');
            foreach (var kv in _byHolder)
            {
                // A mapping that returns null or empty drops that holder from the output, as does
                // an empty award list.
                var key = mapPawnId != null ? mapPawnId(kv.Key) : kv.Key;
                if (string.IsNullOrEmpty(key) || kv.Value == null || kv.Value.Count == 0)
                {
                    continue;
                }
                sb.Append('A').Append(FS).Append(key);
                foreach (var a in kv.Value)
                {
                    if (a == null)
                    {
                        continue;
                    }
                    // For holder p1 with faction f, medal m, tier 2, tick 100 and not inherited,
                    // the line reads A, p1, then f, m, 2, 100, 0 joined by the award separator.
                    // Invariant culture keeps the numbers readable by Deserialize under any
                    // locale.
                    sb.Append(FS)
                      .Append(a.FactionId ?? string.Empty).Append(RS)
                      .Append(a.MedalId ?? string.Empty).Append(RS)
                      .Append(a.Tier.ToString(CultureInfo.InvariantCulture)).Append(RS)
                      .Append(a.GrantedTick.ToString(CultureInfo.InvariantCulture)).Append(RS)
                      .Append(a.Inherited ? '1' : '0');
                }
                sb.Append('\n');
            }
            foreach (var e in _log)
            {
                if (e == null)
                {
                    continue;
                }
                sb.Append('L').Append(FS)
                  .Append(e.Tick.ToString(CultureInfo.InvariantCulture)).Append(FS)
                  .Append(e.FactionId ?? string.Empty).Append(FS)
                  .Append(e.MedalId ?? string.Empty).Append(FS)
                  .Append(e.Tier.ToString(CultureInfo.InvariantCulture)).Append(FS)
                  .Append(e.HolderName ?? string.Empty).Append(FS)
                  .Append(e.Inherited ? '1' : '0').Append('\n');
            }
            foreach (var m in _hidden)
            {
                if (!string.IsNullOrEmpty(m))
                {
                    sb.Append('H').Append(FS).Append(m).Append('\n');
                }
            }
            foreach (var kv in _cooperations)
            {
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value > 0)
                {
                    sb.Append('C').Append(FS).Append(kv.Key).Append(FS)
                      .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Always returns a new registry and never throws for bad input. A null, empty or wrongly
        /// headed blob yields an empty registry, and any line that cannot be parsed is skipped on
        /// its own.
        /// </summary>
        public static ForeignServiceRegistry Deserialize(string blob, Func<string, string> mapPawnId = null)
        {
            var reg = new ForeignServiceRegistry();
            if (string.IsNullOrEmpty(blob))
            {
                return reg;
            }
            var lines = blob.Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header)
            {
                return reg;
            }
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0)
                {
                    continue;
                }
                var f = line.Split(FS);
                try
                {
                    if (f[0] == "A" && f.Length >= 3)
                    {
                        // As in Serialize, a mapping to null or empty drops the holder.
                        var holder = mapPawnId != null ? mapPawnId(f[1]) : f[1];
                        if (string.IsNullOrEmpty(holder))
                        {
                            continue;
                        }
                        // Built completely before it is stored, so an award whose number fails to
                        // parse discards the whole holder line. Award parts with fewer than five
                        // pieces are skipped quietly.
                        var list = new List<AwardRecord>();
                        for (var j = 2; j < f.Length; j++)
                        {
                            var p = f[j].Split(RS);
                            if (p.Length >= 5)
                            {
                                list.Add(new AwardRecord(
                                    p[0],
                                    p[1],
                                    int.Parse(p[2], CultureInfo.InvariantCulture),
                                    long.Parse(p[3], CultureInfo.InvariantCulture),
                                    p[4] == "1"));
                            }
                        }
                        if (list.Count > 0)
                        {
                            // A later A line for the same holder replaces the earlier one.
                            reg._byHolder[holder] = list;
                        }
                    }
                    else if (f[0] == "L" && f.Length >= 7)
                    {
                        reg._log.Add(new ForeignServiceLogEntry(
                            long.Parse(f[1], CultureInfo.InvariantCulture),
                            f[2],
                            f[3],
                            int.Parse(f[4], CultureInfo.InvariantCulture),
                            f[5],
                            inherited: f[6] == "1"));
                    }
                    else if (f[0] == "C" && f.Length >= 3 && !string.IsNullOrEmpty(f[1]))
                    {
                        var n = int.Parse(f[2], CultureInfo.InvariantCulture);
                        // Counts of zero or less are dropped, matching Serialize, which writes
                        // only positive counts.
                        if (n > 0)
                        {
                            reg._cooperations[f[1]] = n;
                        }
                    }
                    else if (f[0] == "H" && f.Length >= 2 && !string.IsNullOrEmpty(f[1]))
                    {
                        reg._hidden.Add(f[1]);
                    }
                }
                catch
                {
                }
            }
            // Runs once, after every log line has been read, on the complete loaded log.
            ForeignServiceLogPolicy.Append(reg._log, null);
            return reg;
        }
    }
}
