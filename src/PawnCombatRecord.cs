using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// One pawn's all-time combat tally: kills, downs and hunts, the hits it landed, the damage it dealt
    /// and the damage it took.
    /// </summary>
    public sealed class PawnCombatRecord
    {
        /// <summary>
        /// Counts are all-time and never reset here; Dealt and Taken are damage amounts, Hits a
        /// count.
        /// </summary>
        public int Kills;
        public int Downs;
        public int Hunts;
        public int Hits;
        public double Dealt;
        public double Taken;

        /// <summary>The pawn's current battle, or null when it is fighting nobody.</summary>
        public BattleLine Current;

        /// <summary>The pawn's finished battles.</summary>
        public readonly List<BattleLine> Battles = new List<BattleLine>();
    }
}
