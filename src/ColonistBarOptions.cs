using System;
using System.Globalization;
using System.Text;

namespace RankAndFile
{
    /// <summary>
    /// Per-save bar options. <see cref="TileOverride"/> is the tile size in pixels, or 0 to take the size
    /// from the colonist count; <see cref="Hidden"/> turns the bar off; the <c>Show</c> flags trim the stat
    /// strip down to what the player wants at a glance.
    /// </summary>
    public sealed class ColonistBarOptions
    {
        /// <summary>
        /// Parse rejects any blob whose first line differs, so changing this string drops every
        /// saved option back to defaults.
        /// </summary>
        public const string Header = "rankandfile.colonistbar.options.v1";

        /// <summary>Tile sizes offered in the options menu; 0 is the automatic count based size.</summary>
        public static readonly int[] TileChoices = { 0, ColonistBarOrder.TileLarge, ColonistBarOrder.TileMedium,
                                                     ColonistBarOrder.TileSmall, ColonistBarOrder.TileTiny };

        public bool Hidden;
        /// <summary>
        /// Parse only accepts values found in TileChoices, so an unlisted size read from a blob
        /// keeps the default 0.
        /// </summary>
        public int TileOverride;    // 0 = automatic, else one of TileChoices

        public bool ShowHealth = true;
        public bool ShowInjury = true;
        public bool ShowMood = true;
        public bool ShowRank = true;
        public bool ShowNeeds = true;
        public bool ShowActivity = true;
        /// <summary>Persisted per save, alongside Hidden and the tile size.</summary>
        public bool Colourblind;

        /// <summary>Effective tile for a pawn count: the override, else <see cref="ColonistBarOrder.TileSize"/>.</summary>
        public int TileSizeFor(int pawnCount)
        {
            return TileOverride > 0 ? TileOverride : ColonistBarOrder.TileSize(pawnCount);
        }

        public string Serialize()
        {
            var sb = new StringBuilder(Header).Append('\n');
            sb.Append("hidden=").Append(Hidden ? "1" : "0").Append('\n');
            sb.Append("tile=").Append(TileOverride.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("health=").Append(ShowHealth ? "1" : "0").Append('\n');
            sb.Append("injury=").Append(ShowInjury ? "1" : "0").Append('\n');
            sb.Append("mood=").Append(ShowMood ? "1" : "0").Append('\n');
            sb.Append("rank=").Append(ShowRank ? "1" : "0").Append('\n');
            sb.Append("needs=").Append(ShowNeeds ? "1" : "0").Append('\n');
            sb.Append("activity=").Append(ShowActivity ? "1" : "0").Append('\n');
            sb.Append("palette=")
                .Append(Colourblind ? "colourblind" : "standard")
                .Append('\n');
            return sb.ToString();
        }

        /// <summary>Parses a blob; absent keys keep their defaults, a bad value is skipped.</summary>
        public static ColonistBarOptions Parse(string text)
        {
            var o = new ColonistBarOptions();
            if (string.IsNullOrEmpty(text))
            {
                return o;
            }
            // Carriage returns are stripped so blobs saved with CRLF line ends still match the
            // header and keys.
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header)
            {
                return o;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                // A line without '=' or starting with it has no key and is ignored; unknown keys
                // fall through the switch.
                if (eq <= 0)
                {
                    continue;
                }
                string key = lines[i].Substring(0, eq).Trim();
                string val = lines[i].Substring(eq + 1).Trim();
                // Only exact "1" and "0" count; anything else leaves the flag at its default.
                bool? flag = val == "1" ? true : (val == "0" ? false : (bool?)null);
                switch (key)
                {
                    case "hidden":
                        if (flag.HasValue) { o.Hidden = flag.Value; }
                        break;
                    case "tile":
                        int tile;
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out tile)
                            && Array.IndexOf(TileChoices, tile) >= 0)
                        {
                            o.TileOverride = tile;
                        }
                        break;
                    case "health":
                        if (flag.HasValue) { o.ShowHealth = flag.Value; }
                        break;
                    case "injury":
                        if (flag.HasValue) { o.ShowInjury = flag.Value; }
                        break;
                    case "mood":
                        if (flag.HasValue) { o.ShowMood = flag.Value; }
                        break;
                    case "rank":
                        if (flag.HasValue) { o.ShowRank = flag.Value; }
                        break;
                    case "needs":
                        if (flag.HasValue) { o.ShowNeeds = flag.Value; }
                        break;
                    case "activity":
                        if (flag.HasValue) { o.ShowActivity = flag.Value; }
                        break;
                    case "palette":
                        // Unknown palette values leave Colourblind as it was.
                        if (val == "colourblind") { o.Colourblind = true; }
                        else if (val == "standard") { o.Colourblind = false; }
                        break;
                }
            }
            return o;
        }
    }
}
