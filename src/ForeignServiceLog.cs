using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>One foreign issuance: which faction, what medal, which grade, who carries it,
    /// and when.</summary>
    public sealed class ForeignServiceLogEntry
    {
        public long Tick;
        public string FactionId;
        public string MedalId;
        /// <summary>
        /// Stored as int so the persisted form does not hold the enum type.
        /// </summary>
        public int Tier;            // AwardTier as int — the persisted form
        public string HolderName;
        public bool Inherited;

        public ForeignServiceLogEntry() { }
        public ForeignServiceLogEntry(long tick, string factionId, string medalId,
                                      int tier, string holderName, bool inherited)
        {
            Tick = tick; FactionId = factionId; MedalId = medalId; Tier = tier;
            HolderName = holderName; Inherited = inherited;
        }
    }

    /// <summary>The significance rule and the bounded-log rule, over plain data. The log is
    /// CAPPED at <see cref="MaxEntries"/>, oldest dropped: a save is not diary storage.</summary>
    public static class ForeignServiceLogPolicy
    {
        public const int MaxEntries = 200;

        /// <summary>What gets recorded: any medal at Commendation or above, and any Citation of a
        /// medal with a standing FLOOR. Ordinary Citations stay off the board.</summary>
        public static bool IsSignificant(ForeignMedal medal, AwardTier tier)
        {
            if (tier == AwardTier.None) return false;
            // Relies on the enum order, with Commendation below Cross.
            if (tier >= AwardTier.Commendation) return true;
            return medal != null && medal.StandingFloor > 0;
        }

        /// <summary>Append one record at the tail (newest last); when the cap is exceeded the
        /// oldest are dropped. Returns the list for chaining; null list is ignored.</summary>
        public static List<ForeignServiceLogEntry> Append(List<ForeignServiceLogEntry> log,
                                                          ForeignServiceLogEntry entry)
        {
            if (log == null) return null;
            if (entry != null) log.Add(entry);
            // Removing the whole overflow at once trims a list already over the cap back to 200,
            // not only one entry.
            int overflow = log.Count - MaxEntries;
            if (overflow > 0) log.RemoveRange(0, overflow);
            return log;
        }

        /// <summary>The most recent `count` entries, newest first (terminal-UI order).</summary>
        public static List<ForeignServiceLogEntry> Recent(List<ForeignServiceLogEntry> log, int count)
        {
            var result = new List<ForeignServiceLogEntry>();
            if (log == null || count <= 0) return result;
            // Walks from the tail; null entries are skipped and do not count toward the requested
            // number.
            for (int i = log.Count - 1; i >= 0 && result.Count < count; i--)
                if (log[i] != null) result.Add(log[i]);
            return result;
        }
    }
}
