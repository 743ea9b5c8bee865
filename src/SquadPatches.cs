using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RankAndFile
{
    /// <summary>
    /// The badges a squad has earned, and the foreign-service ratchet that banks citations per ally.
    /// Kept pure and data-in/data-out so the rules are testable without the engine.
    /// </summary>
    public static class SquadPatches
    {
        /// <summary>
        /// Citations from one ally before that ally decorates a squad.
        /// </summary>
        public const int CitationsForPatch = 2;

        /// <summary>
        /// Citations held right now from one faction, summed over every member of the squad.
        /// Only awards with a tier above zero count.
        /// </summary>
        public static int CitationsHeld(IEnumerable<IEnumerable<AwardRecord>> membersAwards, string factionId)
        {
            if (membersAwards == null || string.IsNullOrEmpty(factionId)) return 0;
            int held = 0;
            foreach (var member in membersAwards)
            {
                if (member == null) continue;
                foreach (var aw in member)
                    if (aw != null && aw.Tier > 0 && aw.FactionId == factionId) held++;
            }
            return held;
        }

        /// <summary>
        /// The ratchet: bank the citations held for <paramref name="factionId"/> when they exceed what
        /// was banked before. Returns true exactly when the squad has just crossed into being decorated.
        /// A lower count never takes anything back.
        /// </summary>
        public static bool Ratchet(SquadRecord squad, string factionId, int heldNow)
        {
            if (squad == null || string.IsNullOrEmpty(factionId)) return false;
            squad.ForeignCitations.TryGetValue(factionId, out int banked);
            // Banks only increases, so losing awards never lowers the stored count or removes a
            // badge.
            if (heldNow <= banked) return false;
            squad.ForeignCitations[factionId] = heldNow;
            // True only on the crossing. Banked 1 with heldNow 3 gives true; banked 2 with heldNow
            // 3 updates the bank but gives false.
            return banked < CitationsForPatch && heldNow >= CitationsForPatch;
        }

        /// <summary>
        /// The multiplier on relations gained with that ally, from the citations banked for it;
        /// 1.0 without a squad or faction.
        /// </summary>
        public static double GainMultiplier(SquadRecord squad, string factionId)
        {
            if (squad == null || string.IsNullOrEmpty(factionId)) return 1.0;
            squad.ForeignCitations.TryGetValue(factionId, out int held);
            return ForeignServicePolicy.RelationsGainMultiplier(held);
        }

        /// <summary>
        /// A relations gain scaled by the multiplier, at least one more than the face value when it
        /// applies. Only ever grows a gain — a zero or negative delta stays as it is, and a multiplier
        /// of 1.0 or less changes nothing.
        /// </summary>
        public static int ScaleGain(int delta, double multiplier)
        {
            if (delta <= 0 || multiplier <= 1.0) return delta;
            // The bonus is at least 1. Example: delta 10 at 1.25 gives 10 + round(2.5) = 10 + 2 =
            // 12 under banker's rounding, and delta 1 at 1.1 gives 2.
            return delta + Math.Max(1, (int)Math.Round(delta * (multiplier - 1.0)));
        }

        /// <summary>
        /// Every patch badge for one squad: the veteran badge, one foreign-service badge per ally in
        /// id order, the recorded badges, the tree badges, and an unearned foreign-service badge when
        /// no ally has decorated the squad yet.
        ///
        /// <paramref name="factionLabel"/> turns a faction id into a patch name. <paramref name="stored"/>
        /// names the badges that are recorded rather than counted: unbroken, no_one_left_behind,
        /// holdfast, drilled_unit.
        /// </summary>
        public static List<PatchView> For(SquadRecord squad, Func<string, string> factionLabel = null,
            IEnumerable<string> stored = null, IEnumerable<string> captainTrees = null)
        {
            var patches = new List<PatchView>();
            if (squad == null) return patches;

            // Engagements left before 3. Example: 1 battle leaves 2; this floors at 0 once Battles
            // passes 3.
            int remaining = Math.Max(0, VeterancyPolicy.BattlesToGraduate - squad.Battles);
            patches.Add(new PatchView
            {
                Id = "veteran", Kind = PatchKind.Veteran, Name = "VETERAN UNIT",
                Mark = squad.Battles.ToString(CultureInfo.InvariantCulture), Earned = squad.IsVeteran,
                Detail = "+" + VeterancyPolicy.VeteranDiscipline.ToString("0.00", CultureInfo.InvariantCulture) +
                         " discipline for every member · " + squad.Battles + " engagement"
                             + (squad.Battles == 1 ? "" : "s"),
                Reason = squad.IsVeteran ? null :
                         remaining + " more engagement" + (remaining == 1 ? "" : "s") + " to earn its name",
            });

            // Ordinal key order keeps the foreign-service badges in a stable order regardless of
            // dictionary order.
            var run = squad.ForeignCitations.Where(kv => kv.Value >= CitationsForPatch)
                           .OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList();
            foreach (var kv in run)
            {
                // Falls back to the raw faction id when there is no label or the label is null.
                string name = factionLabel != null ? (factionLabel(kv.Key) ?? kv.Key) : kv.Key;
                double mult = ForeignServicePolicy.RelationsGainMultiplier(kv.Value);
                patches.Add(new PatchView
                {
                    Id = "fs:" + kv.Key, Kind = PatchKind.ForeignService, Name = "FOREIGN SERVICE",
                    Mark = Initials(name), Earned = true,
                    Detail = name + " · " + kv.Value + " citations · +" +
                             Math.Round((mult - 1.0) * 100.0) + "% relations gained with them",
                });
            }

            var recorded = new HashSet<string>(stored ?? System.Linq.Enumerable.Empty<string>(), StringComparer.Ordinal);
            foreach (var row in new[]
            {
                (key: "unbroken",          kind: PatchKind.Unbroken,         name: "UNBROKEN",
                 detail: "Five engagements with no member breaking · +0.03 discipline"),
                (key: "no_one_left_behind", kind: PatchKind.NoOneLeftBehind, name: "NO ONE LEFT BEHIND",
                 detail: "Won a major fight without losing anyone"),
                (key: "holdfast",          kind: PatchKind.Holdfast,          name: "HOLDFAST",
                 detail: "Won a fight with its squad standard planted"),
                (key: "drilled_unit",      kind: PatchKind.DrilledUnit,       name: "DRILLED UNIT",
                 detail: "Every member has graduated a drill"),
            })
            {
                // Any stored key outside these four is ignored, and the table order fixes the
                // display order.
                if (recorded.Contains(row.key))
                    patches.Add(new PatchView { Id = row.key, Kind = row.kind, Name = row.name,
                                                Detail = row.detail, Mark = "", Earned = true });
            }
            // One badge for each tree the captain's perks qualify for.
            foreach (var tree in DecorationRules.TreePatches(captainTrees))
            {
                patches.Add(new PatchView { Id = "tree:" + tree, Kind = PatchKind.Tree,
                                            Name = tree.ToUpperInvariant() + " TREE", Mark = tree, Earned = true,
                                            Detail = "The captain holds " + DecorationRules.PerksForTreePatch +
                                                     "+ perks in the " + tree + " tree; the squad feels their auras" });
            }

            // The unearned placeholder appears only when no ally has reached the threshold, so it
            // never sits beside an earned one.
            if (run.Count == 0)
            {
                // Shows progress from the best single ally, because citations are not pooled
                // across allies.
                int leading = squad.ForeignCitations.Count == 0 ? 0 : squad.ForeignCitations.Values.Max();
                patches.Add(new PatchView
                {
                    Id = "fs", Kind = PatchKind.ForeignService, Name = "FOREIGN SERVICE", Mark = "", Earned = false,
                    Detail = "Faster relations with an ally who has decorated this unit",
                    Reason = leading == 0
                        ? "Needs " + CitationsForPatch + " citations from one ally"
                        : leading + " of " + CitationsForPatch + " citations from one ally",
                });
            }
            return patches;
        }

        // Shield and tab geometry — pure polygon math, kept here so it can be tested without a renderer.

        /// <summary>The badge shield — flat top, straight sides to 58% of the height, then a point at the bottom centre.</summary>
        public static List<(double X, double Y)> Shield(double w, double h, double inset = 0)
        {
            // The side walls end at 58% of the inset height measured from the top inset. Example:
            // h 100 with inset 0 gives yMid 58.
            double x0 = inset, x1 = w - inset, y0 = inset, y1 = h - inset, yMid = y0 + (y1 - y0) * 0.58;
            return new List<(double, double)>
            {
                (x0, y0), (x1, y0), (x1, yMid), (w / 2.0, y1), (x0, yMid),
            };
        }

        /// <summary>The flash-tab silhouette — an octagon with all four corners cut.</summary>
        public static List<(double X, double Y)> Tab(double w, double h, double cut, double inset = 0)
        {
            // The cut shrinks by 0.4 times the inset, so an inner outline keeps a proportionate
            // corner; it floors at 0.
            double x0 = inset, x1 = w - inset, y0 = inset, y1 = h - inset, c = Math.Max(0, cut - inset * 0.4);
            return new List<(double, double)>
            {
                (x0 + c, y0), (x1 - c, y0), (x1, y0 + c), (x1, y1 - c),
                (x1 - c, y1), (x0 + c, y1), (x0, y1 - c), (x0, y0 + c),
            };
        }

        /// <summary>The chevron — a three-point polyline with its apex at (cx, topY).</summary>
        public static List<(double X, double Y)> Chevron(double cx, double topY, double halfWidth, double rise)
            => new List<(double, double)> { (cx - halfWidth, topY + rise), (cx, topY), (cx + halfWidth, topY + rise) };

        /// <summary>A five-pointed star as ten vertices — outer radius, inner radius, first point straight up.</summary>
        public static List<(double X, double Y)> Star(double cx, double cy, double outer, double inner)
        {
            var points = new List<(double, double)>(10);
            for (int i = 0; i < 10; i++)
            {
                // Even indices are outer points and the angle steps by 36°. Starting at −90° puts
                // the first point straight up in y-down screen coordinates.
                double a = -Math.PI / 2.0 + i * Math.PI / 5.0, r = (i % 2 == 0) ? outer : inner;
                points.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
            return points;
        }

        /// <summary>
        /// The mark for an earned badge: the first two letters of a single word, else the first
        /// letter of up to three words, upper-cased.
        /// </summary>
        public static string Initials(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return "";
            var words = label.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            // Splits on space, hyphen and underscore. Example: "Iron-Hill Guard" gives "IHG", and
            // "Ravens" gives "RA".
            return words.Length == 1
                ? words[0].Substring(0, Math.Min(2, words[0].Length)).ToUpperInvariant()
                : new string(words.Take(3).Select(w => char.ToUpperInvariant(w[0])).ToArray());
        }
    }
}
