/*
 * Plain data for one officer's progression, plus a small result value for promotion attempts,
 * which carries a status and an optional reason.
 */
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// Per-officer progression record.
    /// </summary>
    public sealed class CaptainRecord
    {
        public string AgentId;
        public Rank Rank;
        public Role Role;
        public double CaptaincyXp;
        public int Level;
        public string SquadId;
        public string AideId;
        public readonly List<string> PerkIds = new List<string>();
        public readonly List<string> DeckSlots = new List<string>();
        public double CommandCurrent;
        public double RespecXpDebt;
        /// <summary>
        /// Starts as NaN rather than 0. Any ordered comparison against NaN is false.
        /// </summary>
        public double RespecAt = double.NaN;

        public CaptainRecord() { }
        public CaptainRecord(string agentId, Rank rank) { AgentId = agentId; Rank = rank; }
    }

    /// <summary>
    /// Succeeded is true only for PromoteStatus.Ok. Ok() leaves Reason null, while Fail carries the
    /// status and reason it is given.
    /// </summary>
    public struct PromoteResult
    {
        public PromoteStatus Status;
        public string Reason;
        public static PromoteResult Ok() { return new PromoteResult { Status = PromoteStatus.Ok, Reason = null }; }
        public static PromoteResult Fail(PromoteStatus s, string reason)
            => new PromoteResult { Status = s, Reason = reason };
        public bool Succeeded => Status == PromoteStatus.Ok;
    }
}
