using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// The colonist bar's arrangement: who shows first, how tile size steps with the colony, and the
    /// persisted custom order. Pure logic, no game types, so it is unit-testable on its own.
    /// </summary>
    public static class ColonistBarOrder
    {
        // Tile sizes follow the colonist count.
        public const int TileLarge = 48;
        public const int TileMedium = 40;
        public const int TileSmall = 34;
        public const int TileTiny = 28;

        /// <summary>
        /// Inclusive bounds: 15 pawns stay large, 16 go medium, 31 small, 91 tiny.
        /// </summary>
        public const int LargeUpTo = 15;
        public const int MediumUpTo = 30;
        public const int SmallUpTo = 90;

        /// <summary>Seconds a departed colonist stays on the bar as a ghost.</summary>
        public const double GhostSeconds = 30d;

        public static int TileSize(int pawnCount)
        {
            if (pawnCount <= LargeUpTo)
            {
                return TileLarge;
            }
            if (pawnCount <= MediumUpTo)
            {
                return TileMedium;
            }
            if (pawnCount <= SmallUpTo)
            {
                return TileSmall;
            }
            return TileTiny;
        }

        // --- arrangement

        /// <summary>
        /// The target group size: the whole count on one row when it fits; otherwise the count spread evenly
        /// over the rows it needs, or the full row width once more than <paramref name="maxRows"/> rows
        /// would be needed.
        /// </summary>
        public static int BalancedPerRow(int pawnCount, int maxPerRow, int maxRows)
        {
            if (pawnCount <= 0)
            {
                return 1;
            }
            if (maxPerRow < 1)
            {
                maxPerRow = 1;
            }
            if (pawnCount <= maxPerRow)
            {
                return pawnCount;
            }
            // Example: 40 pawns at 25 per row need 2 rows, giving an even 20 per row; with maxRows
            // 1 it returns 25.
            int rows = (pawnCount + maxPerRow - 1) / maxPerRow;
            if (maxRows >= 1 && rows > maxRows)
            {
                return maxPerRow;
            }
            return (pawnCount + rows - 1) / rows;
        }

        /// <summary>Mood below this reads low; below 0.25 it reads breaking.</summary>
        public const double MoodLowBelow = 0.4;

        public static MoodState MoodOf(double mood, double workSpeed)
        {
            if (double.IsNaN(mood))
            {
                return MoodState.Unknown;
            }
            // The breaking line is MoodPolicy's, separate from MoodLowBelow; workSpeed is
            // checked only after it, so a breaking pawn never reads Low.
            if (mood < MoodPolicy.BreakingBelow)
            {
                return MoodState.Breaking;
            }
            if (mood < MoodLowBelow
                || (!double.IsNaN(workSpeed) && workSpeed < 0.999))
            {
                // Bad mood, or a work slowdown: both count as low.
                return MoodState.Low;
            }
            return MoodState.Fine;
        }

        /// <summary>
        /// Group a pawn by squad when it has one, else by itself: squadmates always end up adjacent.
        /// </summary>
        private static string BlockKey(BarPawn p)
        {
            // The "solo:" and "sq:" prefixes keep a pawn id from colliding with a squad id of the
            // same text.
            return string.IsNullOrEmpty(p.SquadId) ? ("solo:" + p.Id) : ("sq:" + p.SquadId);
        }

        /// <summary>
        /// Orders the pawns for the bar in blocks: one per squad and one per single pawn, so squadmates are
        /// always adjacent. Inside a block, pawns with a custom position come first in that order, the rest
        /// by rank and name. Unknown ids are dropped, new pawns are appended.
        /// </summary>
        public static List<string> Arrange(IReadOnlyList<BarPawn> pawns, IReadOnlyList<string> custom,
            IReadOnlyList<string> squadOrder = null)
        {
            var result = new List<string>();
            if (pawns == null || pawns.Count == 0)
            {
                return result;
            }
            var byId = new Dictionary<string, BarPawn>();
            foreach (BarPawn p in pawns)
            {
                // Pawns without an id are dropped, and for a repeated id only the first pawn is
                // kept.
                if (!string.IsNullOrEmpty(p.Id) && !byId.ContainsKey(p.Id))
                {
                    byId[p.Id] = p;
                }
            }

            var rankInCustom = new Dictionary<string, int>();
            if (custom != null)
            {
                for (int i = 0; i < custom.Count; i++)
                {
                    // Only the first position of an id counts, and ids not among the current pawns
                    // are ignored.
                    if (custom[i] != null && byId.ContainsKey(custom[i]) && !rankInCustom.ContainsKey(custom[i]))
                    {
                        rankInCustom[custom[i]] = i;
                    }
                }
            }

            // Group first: each squad is a block, and so is each single.
            var blocks = new Dictionary<string, List<BarPawn>>();
            foreach (BarPawn p in byId.Values)
            {
                string key = BlockKey(p);
                List<BarPawn> list;
                if (!blocks.TryGetValue(key, out list))
                {
                    blocks[key] = list = new List<BarPawn>();
                }
                list.Add(p);
            }

            foreach (List<BarPawn> list in blocks.Values)
            {
                list.Sort((a, b) =>
                {
                    // A pawn with a custom position sorts ahead of one without; whoever the player never
                    // placed follows by rank, highest first, then by name.
                    bool ha, hb;
                    ha = rankInCustom.TryGetValue(a.Id, out int ra);
                    hb = rankInCustom.TryGetValue(b.Id, out int rb);
                    if (ha && hb)
                    {
                        return ra.CompareTo(rb);
                    }
                    if (ha != hb)
                    {
                        return ha ? -1 : 1;
                    }
                    int byRank = b.RankOrder.CompareTo(a.RankOrder);
                    return byRank != 0 ? byRank : string.CompareOrdinal(a.Name ?? a.Id, b.Name ?? b.Id);
                });
            }

            // Block order: a block ranks by the best custom position among its members; blocks holding no
            // custom pawns sink to the end together. Ties put squads before singles, squads by their roster
            // order then key, singles by name.
            int blockBest(string k)
            {
                // int.MaxValue marks a block with no placed member, which makes all such blocks
                // tie and fall to the later tie-breaks.
                int best = int.MaxValue;
                foreach (BarPawn p in blocks[k])
                {
                    int r;
                    if (rankInCustom.TryGetValue(p.Id, out r) && r < best)
                    {
                        best = r;
                    }
                }
                return best;
            }
            // Custom squad order on the roster (squadOrder, first = top): lower position = earlier.
            var squadPos = new Dictionary<string, int>();
            if (squadOrder != null)
            {
                for (int i = 0; i < squadOrder.Count; i++)
                {
                    if (squadOrder[i] != null && !squadPos.ContainsKey("sq:" + squadOrder[i]))
                    {
                        squadPos["sq:" + squadOrder[i]] = i;
                    }
                }
            }
            var keys = new List<string>(blocks.Keys);
            keys.Sort((a, b) =>
            {
                int bestA = blockBest(a);
                int bestB = blockBest(b);
                if (bestA != bestB)
                {
                    return bestA.CompareTo(bestB);
                }
                bool sqA = a.StartsWith("sq:");
                bool sqB = b.StartsWith("sq:");
                if (sqA != sqB)
                {
                    return sqA ? -1 : 1;
                }
                if (sqA)
                {
                    int pa = squadPos.TryGetValue(a, out int xa) ? xa : int.MaxValue;
                    int pb = squadPos.TryGetValue(b, out int xb) ? xb : int.MaxValue;
                    return pa != pb ? pa.CompareTo(pb) : string.CompareOrdinal(a, b);
                }
                // A single block holds one pawn, so its first entry's name is the pawn's name,
                // falling back to the key.
                return string.CompareOrdinal(blocks[a][0].Name ?? a, blocks[b][0].Name ?? b);
            });
            foreach (string k in keys)
            {
                foreach (BarPawn p in blocks[k])
                {
                    result.Add(p.Id);
                }
            }
            return result;
        }

        // --- saved order

        public const string OrderHeader = "rankandfile.barorder.v1";
        /// <summary>
        /// The unit separator control character joins entries, so keys may contain newlines but
        /// never this character.
        /// </summary>
        private const char Sep = '\x1f';

        /// <summary>
        /// Serialises an ordered id list under the header, using <paramref name="toKey"/> to swap each
        /// internal id for a durable one; ids mapping to null or empty are skipped.
        /// </summary>
        public static string SerializeOrder(IEnumerable<string> ids, Func<string, string> toKey)
        {
            var lines = new List<string> { OrderHeader };
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    string k = toKey != null ? toKey(id) : id;
                    // The separator cannot appear inside a key: it would corrupt every line after it.
                    if (!string.IsNullOrEmpty(k) && k.IndexOf(Sep) < 0)
                    {
                        lines.Add(k);
                    }
                }
            }
            return string.Join(Sep.ToString(), lines);
        }

        /// <summary>
        /// Parses a saved order blob, mapping each durable key through <paramref name="fromKey"/> to the
        /// internal id; returns an empty list for malformed blobs.
        /// </summary>
        public static List<string> DeserializeOrder(string blob, Func<string, string> fromKey)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(blob))
            {
                return result;
            }
            string[] lines = blob.Split(Sep);
            // Anything not starting with the exact header yields an empty order rather than a
            // partial one.
            if (lines.Length == 0 || lines[0] != OrderHeader)
            {
                return result;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                string id = fromKey != null ? fromKey(lines[i]) : lines[i];
                // Keys mapping to null or empty are skipped and later duplicates are dropped,
                // first position wins.
                if (!string.IsNullOrEmpty(id) && !result.Contains(id))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        // --- drag math

        /// <summary>
        /// Geometry for the drop gap, decoupled from any UI toolkit so it stays unit-testable.
        /// </summary>
        public struct TileRect
        {
            public double X;
            public double Y;
            public double W;
            public double H;
        }

        /// <summary>
        /// The flat gap index to insert at during a drag: the nearest tile row, then the side of the tile
        /// centre.
        /// </summary>
        public static int GapIndex(IReadOnlyList<TileRect> tiles, double x, double y)
        {
            if (tiles == null || tiles.Count == 0)
            {
                return 0;
            }
            int row = 0;
            double rowDist = double.MaxValue;
            for (int i = 0; i < tiles.Count; i++)
            {
                // Tiles are expected in row order; only the first tile of each row, detected by a
                // Y change over half a pixel, is measured.
                if (i > 0 && Math.Abs(tiles[i].Y - tiles[i - 1].Y) < 0.5)
                {
                    continue;
                }
                double top = tiles[i].Y, bottom = tiles[i].Y + tiles[i].H;
                // Distance is zero while y is inside the row's band, so the first row containing
                // the point wins.
                double d = y < top ? top - y : (y > bottom ? y - bottom : 0);
                if (d < rowDist)
                {
                    rowDist = d;
                    row = i;
                }
            }
            int idx = row;
            while (idx < tiles.Count && Math.Abs(tiles[idx].Y - tiles[row].Y) < 0.5)
            {
                if (x < tiles[idx].X + tiles[idx].W / 2)
                {
                    return idx;
                }
                idx++;
            }
            // Past the centre of the row's last tile, this returns the gap after that row.
            return idx;
        }

        /// <summary>
        /// Moves <paramref name="dragged"/> to gap <paramref name="insertAt"/> (a pre-move index) keeping
        /// squads together: inside its own squad it moves within the block, elsewhere its whole block moves.
        /// <paramref name="squadOf"/> returns the squad id (null or empty for none).
        /// </summary>
        public static List<string> Drop(IReadOnlyList<string> arranged, Func<string, string> squadOf,
                                        string dragged, int insertAt)
        {
            var list = new List<string>(arranged ?? Array.Empty<string>());
            // Only the first occurrence is moved if the id appears more than once.
            int from = list.IndexOf(dragged);
            if (from < 0)
            {
                return list; // unknown id: nothing to move
            }
            // Clamped to 0..Count so an out-of-range gap lands at an end.
            insertAt = Math.Max(0, Math.Min(insertAt, list.Count));
            string Key(string id) { string s = squadOf?.Invoke(id); return string.IsNullOrEmpty(s) ? "solo:" + id : "sq:" + s; }
            // The dragged pawn's squad block around the source position.
            int bStart = from, bEnd = from;
            {
                string key = Key(dragged);
                while (bStart > 0 && Key(list[bStart - 1]) == key)
                {
                    bStart--;
                }
                while (bEnd < list.Count - 1 && Key(list[bEnd + 1]) == key)
                {
                    bEnd++;
                }
            }
            // Reorder inside my own squad: move within the block instead of splitting it.
            if (bEnd > bStart && insertAt >= bStart && insertAt <= bEnd + 1)
            {
                list.RemoveAt(from);
                // Removing the pawn first shifts later gaps left by one. Example: from 2 to gap 5
                // places it at index 4.
                int placeAt = insertAt > from ? insertAt - 1 : insertAt;
                placeAt = Math.Max(bStart, Math.Min(placeAt, bEnd));
                list.Insert(placeAt, dragged);
                return list;
            }
            // A single dropped onto its own place: nothing changes.
            if (insertAt >= bStart && insertAt <= bEnd + 1)
            {
                return list;
            }
            // Remove my whole block, then place it by the target: a drop inside another squad's block snaps
            // to that block's nearer edge.
            var block = list.GetRange(bStart, bEnd - bStart + 1);
            list.RemoveRange(bStart, block.Count);
            // Gaps after the removed block shift left by its length so the pawn lands where the
            // gap pointed before removal.
            int p = insertAt > bEnd ? insertAt - block.Count : insertAt;
            p = Math.Max(0, Math.Min(p, list.Count));
            if (p > 0 && p < list.Count && Key(list[p - 1]) == Key(list[p]))
            {
                string bk = Key(list[p]);
                int s0 = p, s1 = p;
                while (s0 > 0 && Key(list[s0 - 1]) == bk)
                {
                    s0--;
                }
                while (s1 < list.Count - 1 && Key(list[s1 + 1]) == bk)
                {
                    s1++;
                }
                // Ties go to the start edge. Example: a drop at p 5 in a block spanning 3..8 snaps
                // to 3, since 2 is at most 4.
                p = (p - s0) <= (s1 + 1 - p) ? s0 : s1 + 1;
            }
            list.InsertRange(p, block);
            return list;
        }

        // --- danger navigation

        /// <summary>
        /// One pawn as the danger walk sees it. <see cref="BloodLeft"/> is the pawn's current blood and only
        /// counts while <see cref="Bleeding"/> is set.
        /// </summary>
        public struct DangerPawn
        {
            public string Id;
            public bool Bleeding;
            public double BloodLeft;
            public bool Downed;
            public bool Breaking;
            public bool Broken;
        }

        /// <summary>
        /// The danger order: bleeding first, lowest blood first, then downed, then already broken, then
        /// breaking. Pawns with nothing wrong with them are left out.
        /// </summary>
        public static List<string> DangerOrder(IList<DangerPawn> pawns)
        {
            // Tier (lower first), lowest blood first, pawn order as a stable tiebreak.
            var keyed = new List<(int tier, double blood, int ord, string id)>();
            for (int i = 0; i < (pawns != null ? pawns.Count : 0); i++)
            {
                DangerPawn p = pawns[i];
                if (string.IsNullOrEmpty(p.Id))
                {
                    continue;
                }
                // Each pawn takes only its worst tier, so a bleeding downed pawn sorts among the
                // bleeding.
                int tier = p.Bleeding ? 0 : p.Downed ? 1 : p.Broken ? 2 : p.Breaking ? 3 : -1;
                if (tier < 0)
                {
                    continue;
                }
                // A bleeding pawn with unknown blood sorts as if at 1, behind bleeders with a
                // known lower value.
                double blood = p.Bleeding
                    ? (double.IsNaN(p.BloodLeft) ? 1d : p.BloodLeft)
                    : 0d;
                keyed.Add((tier, blood, i, p.Id));
            }
            keyed.Sort((a, b) =>
                a.tier != b.tier ? a.tier.CompareTo(b.tier) :
                a.blood != b.blood ? a.blood.CompareTo(b.blood) :
                a.ord.CompareTo(b.ord));
            var list = new List<string>(keyed.Count);
            foreach (var k in keyed)
            {
                list.Add(k.id);
            }
            return list;
        }

        /// <summary>
        /// The next pawn in the danger order after <paramref name="current"/>, walking forward or, with
        /// <paramref name="reverse"/>, backward, wrapping around. With no current member (or one no longer
        /// in danger) it lands on the end the walk starts at. Null for an empty danger order.
        /// </summary>
        public static string NextInDanger(IList<string> dangerOrder, string current, bool reverse)
        {
            int n = dangerOrder != null ? dangerOrder.Count : 0;
            if (n == 0)
            {
                return null;
            }
            int at = current == null ? -1 : dangerOrder.IndexOf(current);
            if (at < 0)
            {
                return reverse ? dangerOrder[n - 1] : dangerOrder[0];
            }
            // The double modulo keeps the index non-negative when stepping back from 0. Example: n
            // 4, at 0, reverse gives 3.
            return dangerOrder[((at + (reverse ? -1 : 1)) % n + n) % n];
        }

        // --- a colonist who leaves the colony

        /// <summary>
        /// The ids in <paramref name="before"/> that are no longer in <paramref name="now"/>: colonists who
        /// left the colony.
        /// </summary>
        public static List<string> Departed(IList<string> before, ICollection<string> now)
        {
            var gone = new List<string>();
            if (before == null)
            {
                return gone;
            }
            foreach (string id in before)
            {
                if (!string.IsNullOrEmpty(id) && (now == null || !now.Contains(id)) && !gone.Contains(id))
                {
                    gone.Add(id);
                }
            }
            return gone;
        }

        /// <summary>
        /// The list to draw: <paramref name="living"/>, plus each ghost put back at the position it had in
        /// the order, least position first.
        /// </summary>
        public static List<string> WithGhosts(IList<string> living, IList<KeyValuePair<string, int>> ghosts)
        {
            // Copies living, so neither input list is changed.
            var result = new List<string>(living ?? new List<string>());
            if (ghosts == null)
            {
                return result;
            }
            var byPosition = new List<KeyValuePair<string, int>>(ghosts);
            byPosition.Sort((a, b) => a.Value.CompareTo(b.Value));
            foreach (KeyValuePair<string, int> g in byPosition)
            {
                if (!string.IsNullOrEmpty(g.Key) && !result.Contains(g.Key))
                {
                    // Ghosts go in ascending position so each insert sees the ones before it
                    // already placed; a position beyond the end appends.
                    result.Insert(Math.Max(0, Math.Min(result.Count, g.Value)), g.Key);
                }
            }
            return result;
        }

        /// <summary>
        /// Which tile a point falls in, by the tiles' own rectangles. -1 when the point is off every tile.
        /// </summary>
        public static int TileIndexAt(IList<TileRect> tiles, double x, double y)
        {
            for (int i = 0; i < (tiles != null ? tiles.Count : 0); i++)
            {
                TileRect t = tiles[i];
                // Edges are half open, so a point on a shared border belongs to the right or lower
                // tile; the first match wins on overlap.
                if (x >= t.X && x < t.X + t.W && y >= t.Y && y < t.Y + t.H)
                {
                    return i;
                }
            }
            return -1;
        }

        // --- stat strip

        public const double NeedLowBelow = 0.3;
        public const double NeedCriticalBelow = 0.1;

        /// <summary>
        /// Level of a 0..1 need: critical below <see cref="NeedCriticalBelow"/>, low below
        /// <see cref="NeedLowBelow"/>, else fine; an unknown value reads fine.
        /// </summary>
        public static NeedLevel NeedLevelOf(double normalized)
        {
            if (double.IsNaN(normalized))
            {
                return NeedLevel.Fine;
            }
            if (normalized < NeedCriticalBelow)
            {
                return NeedLevel.Critical;
            }
            return normalized < NeedLowBelow ? NeedLevel.Low : NeedLevel.Fine;
        }

        public static Activity ActivityOf(bool fighting, bool sleeping, bool idle)
        {
            if (fighting)
            {
                return Activity.Fighting;
            }
            // Fighting outranks sleeping, which outranks idle.
            return sleeping ? Activity.Sleeping : (idle ? Activity.Idle : Activity.None);
        }
    }
}
