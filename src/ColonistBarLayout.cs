using System;

namespace RankAndFile
{
    /// <summary>
    /// Where the bar sits and how big the chips are. Pure maths so it can be checked without the engine.
    /// When the content needs more rows than <see cref="MaxRows"/>, the bar scrolls instead of growing.
    /// </summary>
    public static class ColonistBarLayout
    {
        /// <summary>Screen width assumed when the real one is unknown.</summary>
        public const float ReferenceWidth = 1920f;
        public const float BarTopY = 8f;
        public const float BarInsetLeft = 8f;
        public const float BarInsetRight = 150f;

        /// <summary>Width of one chip.</summary>
        public const float ChipWidth = 66f;
        /// <summary>Full height of a laid-out chip: portrait, stat strip, name.</summary>
        public const float ChipHeight = 88f;
        /// <summary>Portrait height.</summary>
        public const float PortraitHeight = 56f;
        /// <summary>Gap between chips in a row.</summary>
        public const float ChipSpacing = 3f;
        public const float HeaderHeight = 22f;

        /// <summary>Rows of chips shown at most before the rest is reached by scrolling.</summary>
        public const int MaxRows = 2;

        /// <summary>Chip name labels truncate to this many characters.</summary>
        public const int MaxChipNameChars = 10;

        /// <summary>Usable band width at the 1920 reference.</summary>
        public static double BandWidth { get { return ReferenceWidth - BarInsetLeft - BarInsetRight; } }

        /// <summary>Screen-adaptive band width: the window minus both insets. Zero or less means unknown.</summary>
        public static double BandWidthFor(double screenWidth)
        {
            if (double.IsNaN(screenWidth) || screenWidth <= 0d)
            {
                screenWidth = ReferenceWidth;
            }
            // Never below 1, so a window narrower than both insets (158 px) still yields a
            // positive width for the per-row division.
            return Math.Max(1d, screenWidth - BarInsetLeft - BarInsetRight);
        }

        /// <summary>
        /// Left edge that keeps a band of <paramref name="width"/> centred on the screen, clear of the
        /// insets at either side.
        /// </summary>
        public static double LeftFor(double screenWidth, double width)
        {
            if (double.IsNaN(screenWidth) || screenWidth <= 0d)
            {
                screenWidth = ReferenceWidth;
            }
            double center = screenWidth / 2d;
            double maxRight = screenWidth - BarInsetRight;
            // The right inset is applied before the left one, so a band wider than the screen ends
            // up pinned at the left inset and overflows right.
            if (center + width / 2d > maxRight)
            {
                center = maxRight - width / 2d;
            }
            if (center - width / 2d < BarInsetLeft)
            {
                center = BarInsetLeft + width / 2d;
            }
            return center - width / 2d;
        }

        public static double BandHeight(int rowsShown)
        {
            if (rowsShown < 1)
            {
                rowsShown = 1;
            }
            // Example: two rows give 22 + 2 * (88 + 3) = 204 px; zero or negative rows are treated
            // as one.
            return HeaderHeight + rowsShown * (ChipHeight + ChipSpacing);
        }

        /// <summary>Rows actually painted: never more than <paramref name="rowsNeeded"/> nor <see cref="MaxRows"/>.</summary>
        public static int RowsShown(int rowsNeeded)
        {
            if (rowsNeeded < 1)
            {
                return 1;
            }
            return rowsNeeded <= MaxRows ? rowsNeeded : MaxRows;
        }

        /// <summary>How many chips fit in the band width.</summary>
        public static int ChipsPerRow(double availableWidth, double chipWidth, double spacing)
        {
            if (chipWidth <= 0d)
            {
                return 1;
            }
            if (spacing < 0d)
            {
                spacing = 0d;
            }
            double stride = chipWidth + spacing;
            // n chips take n*chipWidth plus (n-1)*spacing = n*(chipWidth+spacing) - spacing <= available.
            int perRow = (int)((availableWidth + spacing) / stride);
            return perRow < 1 ? 1 : perRow;
        }

        /// <summary>Rows needed to hold the chips.</summary>
        public static int RowsNeeded(int chipCount, int chipsPerRow)
        {
            if (chipCount <= 0)
            {
                return 0;
            }
            int per = chipsPerRow < 1 ? 1 : chipsPerRow;
            // Ceiling division: 26 chips at 25 per row need 2 rows.
            return (chipCount + per - 1) / per;
        }

        /// <summary>True when the content has to scroll within <paramref name="maxRows"/>.</summary>
        public static bool NeedsScroll(int rowsNeeded, int maxRows)
        {
            // A maxRows below 1 means no limit, so nothing scrolls.
            return maxRows >= 1 && rowsNeeded > maxRows;
        }

        /// <summary>Pixel x of a chip inside its row, left edge of the first chip being zero.</summary>
        public static double ChipX(int indexInRow, double chipWidth, double spacing)
        {
            if (indexInRow <= 0)
            {
                return 0d;
            }
            if (spacing < 0d)
            {
                spacing = 0d;
            }
            return indexInRow * (chipWidth + spacing);
        }
    }
}
