using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// One squad's chips, in member order. Filled by <c>ColonistBarData.Build</c>.
    /// </summary>
    public sealed class SquadGroupView
    {
        public string SquadId;
        public string SquadName;
        public string CaptainName;
        /// <summary>
        /// Set by Build only when a captain of this squad is downed or dead.
        /// </summary>
        public bool CaptainDown;
        public bool Collapsed;
        /// <summary>
        /// Cleared and refilled on every Build, so references to old chips go stale.
        /// </summary>
        public readonly List<ChipView> Chips = new List<ChipView>();
    }
}
