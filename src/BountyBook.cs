using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RankAndFile
{
    /// <summary>
    /// The officer bounty board: intel accumulates and is spent to reveal named contracts on
    /// raider bosses at discovered camps.
    /// </summary>
    public sealed class BountyBook
    {
        /// <summary>
        /// The first line of a blob must match this exactly, after trimming, or Deserialize returns
        /// an empty book.
        /// </summary>
        public const string Header = "rankandfile.bounties.v1";

        /// <summary>Accumulating intel, capped at 200.</summary>
        public double Intel;

        /// <summary>Pawn id of the assigned scout, or null if unassigned.</summary>
        public string ScoutId;

        /// <summary>
        /// Kept in the order bounties were added. The board relies on this order for its claimed
        /// list.
        /// </summary>
        public readonly List<Bounty> Bounties = new List<Bounty>();

        public int PendingCaches;
        /// <summary>
        /// Deserialize keeps this above the highest stored id, so new ids do not collide with
        /// loaded ones.
        /// </summary>
        public int NextId = 1;

        /// <summary>
        /// Recomputed on every enumeration, so it always reflects current statuses.
        /// </summary>
        public IEnumerable<Bounty> Open => Bounties.Where(b => b.Status == BountyStatus.Open);
        public Bounty OpenFor(string destKey)
            => Open.FirstOrDefault(b => b.DestKey == destKey);

        public void AddIntel(double amount)
        {
            // Zero or negative amounts are ignored. Example: at 190 intel, adding 25 stores
            // min(Cap, 215).
            if (amount > 0) Intel = Math.Min(IntelPolicy.Cap, Intel + amount);
        }

        /// <summary>
        /// Reveals a contract on the first camp without an open one. Costs 100 intel unless free.
        /// </summary>
        public Bounty TryReveal(IList<(string key, string label)> campDestinations,
                                string revealedOn, bool free = false)
        {
            // A free reveal skips both the intel check and the cost. It is still limited by
            // MaxOpen.
            if (!free && Intel < IntelPolicy.RevealAt) return null;
            if (Open.Count() >= IntelPolicy.MaxOpen) return null;
            // Takes the first camp that has a non-empty key and no open bounty. If none qualifies,
            // the default tuple comes back with a null key.
            var pick = (campDestinations ?? new List<(string, string)>())
                .FirstOrDefault(x => OpenFor(x.key) == null && !string.IsNullOrEmpty(x.key));
            if (pick.key == null) return null;
            // Intel is deducted only after a camp has been found, so a failed reveal costs
            // nothing.
            if (!free) Intel -= IntelPolicy.RevealAt;
            // The initializer assigns in order, so Id takes the old NextId and the name seed uses
            // the incremented one. Example: NextId 3 and key "camp" give Id 3 and seed 4*7919 +
            // 4*31 = 31800.
            var b = new Bounty
            {
                Id = NextId++,
                DestKey = pick.key,
                DestLabel = pick.label,
                OfficerName = BountyNames.For(NextId * 7919 + pick.key.Length * 31),
                RevealedOn = revealedOn ?? "",
                Status = BountyStatus.Open,
            };
            Bounties.Add(b);
            return b;
        }

        /// <summary>First claim wins.</summary>
        public bool Claim(int id, string by)
        {
            // Only an open bounty matches, so a second claim on the same id returns false.
            var b = Bounties.FirstOrDefault(x => x.Id == id && x.Status == BountyStatus.Open);
            if (b == null) return false;
            b.Status = BountyStatus.Claimed;
            b.ClaimedBy = by ?? "";
            return true;
        }

        /// <summary>Drop open bounties whose destination camp no longer exists.</summary>
        public int DropMissing(ICollection<string> knownDestKeys)
            => Bounties.RemoveAll(b => b.Status == BountyStatus.Open
                && knownDestKeys != null && !knownDestKeys.Contains(b.DestKey));

        // --- persistence -------------------------------------------------------

        static string C(string s) => (s ?? "").Replace('|', '/').Replace('\n', ' ');

        /// <summary>
        /// mapPawnId translates the scout id before writing. A null mapped result is written as an
        /// empty field.
        /// </summary>
        public string Serialize(Func<string, string> mapPawnId = null)
        {
            var sb = new StringBuilder(Header).Append('\n');
            string scoutId = ScoutId == null ? "" : (mapPawnId != null ? (mapPawnId(ScoutId) ?? "") : ScoutId);
            // The "R" format with invariant culture writes a value that parses back to the same
            // double.
            sb.Append("I|").Append(Intel.ToString("R", CultureInfo.InvariantCulture))
              .Append('|').Append(C(scoutId)).Append('|').Append(NextId)
              .Append('|').Append(PendingCaches).Append('\n');
            // Text fields pass through C, which swaps pipes and newlines so that neither can break
            // the field or line splitting. Numeric fields need no such treatment.
            foreach (var b in Bounties)
                sb.Append("B|").Append(b.Id).Append('|').Append(C(b.DestKey)).Append('|')
                  .Append(C(b.DestLabel)).Append('|').Append(C(b.OfficerName)).Append('|')
                  .Append((int)b.Status).Append('|').Append(C(b.RevealedOn)).Append('|')
                  .Append(C(b.ClaimedBy)).Append('\n');
            return sb.ToString();
        }

        public static BountyBook Deserialize(string blob, Func<string, string> mapPawnId = null)
        {
            var book = new BountyBook();
            if (string.IsNullOrEmpty(blob)) return book;
            var lines = blob.Split('\n');
            // A missing or mismatched header yields an empty book instead of a partial parse.
            if (lines.Length == 0 || lines[0].Trim() != Header) return book;
            for (int li = 1; li < lines.Length; li++)
            {
                // Lines with no recognised tag or too few fields are skipped. This includes the
                // empty line after the final newline.
                var f = lines[li].Split('|');
                if (f[0] == "I" && f.Length >= 4)
                {
                    // A failed parse leaves Intel at 0, because TryParse writes the default on
                    // failure.
                    double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out book.Intel);
                    // An empty field means no scout. The mapper's result is used as it is, even if
                    // it is null.
                    book.ScoutId = f[2].Length == 0 ? null
                        : (mapPawnId != null ? mapPawnId(f[2]) : f[2]);
                    // A bad or non-positive value falls back to 1.
                    int.TryParse(f[3], out book.NextId);
                    if (book.NextId < 1) book.NextId = 1;
                    // The fifth field is optional, and caches stay at 0 when it is absent.
                    if (f.Length >= 5) int.TryParse(f[4], out book.PendingCaches);
                }
                else if (f[0] == "B" && f.Length >= 8
                         && int.TryParse(f[1], out int id) && int.TryParse(f[5], out int st))
                {
                    // The stored status is clamped to 0 or 1 before the cast. Example: 5 reads as
                    // 1, and -2 reads as 0.
                    book.Bounties.Add(new Bounty
                    {
                        Id = id, DestKey = f[2], DestLabel = f[3], OfficerName = f[4],
                        Status = (BountyStatus)Math.Max(0, Math.Min(1, st)),
                        RevealedOn = f[6], ClaimedBy = f[7],
                    });
                }
            }
            // Example: a saved NextId of 2 with a bounty whose id is 7 becomes 8.
            if (book.Bounties.Count > 0)
                book.NextId = Math.Max(book.NextId, book.Bounties.Max(x => x.Id) + 1);
            return book;
        }

    }
}
