using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>Where each follower position fights: the marksman at long range, the assault
    /// at close range, the support at rifle range.</summary>
    public static class PositionGear
    {
        public const double CloseRange = 15;
        public const double RifleRange = 30;
        public const double LongRange  = 60;

        /// <summary>Support riflemen carry this many magazines beyond their doctrine group's
        /// spares.</summary>
        public const int SupportExtraMagazines = 2;

        /// <summary>The position's own range, or null for no position.</summary>
        public static double? IdealRange(SquadPosition p)
        {
            // The Assault position uses CloseRange 15, not the Assault doctrine's 30.
            switch (p)
            {
                case SquadPosition.Marksman: return LongRange;
                case SquadPosition.Assault:  return CloseRange;
                case SquadPosition.Support:  return RifleRange;
                // Any other position value answers null.
                default: return null;
            }
        }

        /// <summary>Extra-magazine count for a position's issued gear: the support tier alone
        /// carries its extra two magazines.</summary>
        public static int ExtraMagazines(SquadPosition p)
        {
            // Marksman and Assault add nothing beyond their group's spares.
            return p == SquadPosition.Support ? SupportExtraMagazines : 0;
        }

        /// <summary>Every follower position, in order.</summary>
        public static readonly SquadPosition[] Order = new[]
        {
            SquadPosition.Marksman, SquadPosition.Assault, SquadPosition.Support
        };
    }

    /// <summary>
    /// One issue of gear: a group's pick, who gets it, who is short or on kit, and its spare
    /// magazines. HasPick is false when the stockpile has no fitting weapon; the group then
    /// keeps what it carries.
    /// </summary>
    public sealed class DoctrinePlan
    {
        public string DoctrineName;
        public bool HasPick;
        public WeaponCandidate Pick;
        public int Shortfall;
        public int SpareMagazines;
        public SquadPosition Position;
        public int Followers;
        /// <summary>
        /// These lists are readonly fields: they are filled in place and never replaced.
        /// </summary>
        public readonly List<string> IssueTo = new List<string>();
        public readonly List<string> AlreadyRight = new List<string>();
        public readonly List<string> KitSkipped = new List<string>();
        public readonly List<string> Short = new List<string>();
        public readonly List<string> Soldiers = new List<string>();
        public readonly List<string> Outfit = new List<string>();
        /// <summary>The follower positions' own gear issues.</summary>
        public readonly List<DoctrinePlan> PositionPlans = new List<DoctrinePlan>();
    }
}
