/*
 * Keeps the palette, the award ids and the catalogue of ribbon and medal definitions, built by the
 * R and M factories into two static arrays that Get searches by id. Stripes turns a definition's
 * half-layout into mirrored drawing segments scaled to a given width. Devices turns a campaign
 * count into stars and bars. The award rules read names and discipline values through Get.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Godot;
using AoA.Content;
using AoA.Peep.Roles;
using UI.Event;

namespace RankAndFile
{
    // ============================================================
    // The watchmaker's ribbon rack and the squad's honours.
    //
    // The catalogue of ribbons and medals, with their stripe layouts.
    // ============================================================
    public static class DecorationCatalog
    {
        // The ribbon palette.
        public const string Olive = "#5b6340", Sand = "#d1bd85", Black = "#151718",
            Rust = "#9a4a2c", Oxblood = "#6e2328", White = "#d9d6cc", Slate = "#3d5566",
            Khaki = "#a8935c", Green = "#3f5a3a", Blue = "#2e4a6b", Gold = "#c9a54e",
            Steel = "#4d5459", Silver = "#b9bec2", Bronze = "#9a6b3a";

        /// <summary>The ribbon and medal ids.</summary>
        public const string
            CombatAction = "combat_action", Wound = "wound", Marksman = "marksman",
            SteadyUnderFire = "steady_under_fire", Drill = "drill", Command = "command",
            Sharpshooter = "sharpshooter", Lifesaver = "lifesaver",
            ColoursTaken = "colours_taken", AshCross = "ash_cross", IronLine = "iron_line",
            LastStanding = "last_standing", CommandersStar = "commanders_star";

        /// <summary>The drill ribbon's centre stripe for the trained pip.</summary>
        public static string DrillCentre(int focus)
            => focus switch { 3 => Sand, 1 => Khaki, 0 => Rust, _ => Slate };

        /// <summary>
        /// Ribbons are searched before Medals and the first matching id wins; an unknown id gives
        /// null.
        /// </summary>
        public static DecorationDef Get(string id)
            => Ribbons.Concat(Medals).FirstOrDefault(d => d.Id == id);

        /// <summary>
        /// Every ribbon carries no stat effect, so its Effect text is fixed to "Honour only".
        /// </summary>
        static DecorationDef R(string id, string name, string crit, params (string, int)[] s)
            => new DecorationDef { Id = id, Name = name, Criterion = crit,
                Kind = AwardKind.Ribbon, Stripes = s, Effect = "Honour only" };

        /// <summary>
        /// The effect text is built from the discipline bonus with invariant culture, so 0.05 reads
        /// "+0.05 discipline" under any locale; a bonus of zero or less reads "Honour only".
        /// </summary>
        static DecorationDef M(string id, string name, string crit, string pendant, string metal, double disc, params (string, int)[] s)
            => new DecorationDef { Id = id, Name = name, Criterion = crit,
                Kind = AwardKind.Medal, Stripes = s, Pendant = pendant, Metal = metal,
                Discipline = disc, Effect = disc > 0 ? "+" + disc.ToString("0.00", CultureInfo.InvariantCulture) + " discipline" : "Honour only" };

        /// <summary>
        /// The stripe layout's segments as (x, width, colour) triples: the
        /// stripes (the last one replaced by centreOverride, if given), then
        /// the same stripes mirrored, scaled to the width. Null, no stripes
        /// or a width of zero or less draw nothing.
        /// </summary>
        public static List<(double, double, string)> Stripes(DecorationDef d, double width, string centreOverride = null)
        {
            var segs = new List<(double, double, string)>();
            if (d?.Stripes == null || d.Stripes.Length == 0 || width <= 0) return segs;

            // Working on a copy keeps the centre override from changing the catalogue's shared
            // stripe array.
            var build = d.Stripes.ToList();
            // The last stripe and its mirror end up side by side, so replacing its colour
            // recolours the whole centre band while keeping its width.
            if (centreOverride != null)
                build[build.Count - 1] = (centreOverride, build[build.Count - 1].Item2);
            // Worked example for Drill, (Green,3),(Khaki,2),(Green,2): the full list is Green 3,
            // Khaki 2, Green 2, Green 2, Khaki 2, Green 3, 14 units in all.
            var full = build.Concat(build.AsEnumerable().Reverse()).ToList();
            // One unit is the width shared out over the summed stripe counts; at width 140 the
            // Drill layout gives 10 per unit.
            var unit = width / full.Sum(s => s.Item2);

            double x = 0;
            // Segments are laid left to right, each starting where the last ended; for Drill at
            // width 140 they start at 0, 30, 50, 70, 90 and 110 and end at 140.
            foreach (var (c, n) in full)
            {
                segs.Add((x, n * unit, c));
                x += n * unit;
            }
            return segs;
        }

        /// <summary>
        /// Campaign-medal devices from a count: the first campaign is the
        /// bare ribbon; each later one adds a bar, and every five bars
        /// become one star.
        /// </summary>
        public static (int Stars, int Bars) Devices(int count)
        {
            // The first campaign earns no device, and a count of zero or less is treated the same
            // way. For example, count 7 gives nth 6, which is one star and one bar, and count 11
            // gives two stars and no bars.
            int nth = Math.Max(0, count - 1);
            return (nth / 5, nth % 5);
        }

        // ----- THE CATALOGUE -----

        public static readonly DecorationDef[] Ribbons =
        {
            R(CombatAction, "Combat Action",
              "Came through an engagement as a squad member.",
              (Olive, 3), (Sand, 1), (Black, 1), (Rust, 2)),
            R(Wound, "Wound Ribbon",
              "Was downed in a fight and lived.",
              (Oxblood, 4), (White, 1), (Oxblood, 2)),
            R(Marksman, "Marksman",
              "Ten confirmed kills; another device for every ten more.",
              (Slate, 3), (White, 1), (Slate, 1), (Khaki, 2)),
            R(SteadyUnderFire, "Steady Under Fire",
              "Pinned in the open under fire and did not break.",
              (Black, 2), (Sand, 1), (Black, 1), (Sand, 1), (Olive, 2)),
            R(Drill, "Drill Ribbon",
              "Graduated a drill. The centre stripe shows which.",
              (Green, 3), (Khaki, 2), (Green, 2)),
            R(Command, "Command",
              "Led a squad as its captain through three engagements.",
              (Blue, 3), (Gold, 1), (Blue, 1), (White, 2)),
            R(Sharpshooter, "Sharpshooter",
              "A kill from 40 tiles or more.",
              (Slate, 2), (Black, 1), (White, 1), (Black, 1), (Slate, 2)),
            R(Lifesaver, "Lifesaver",
              "Treated a downed squadmate who lived.",
              (White, 3), (Oxblood, 1), (White, 3)),
            R(ColoursTaken, "Colours Taken",
              "Captured an enemy boss's standard.",
              (Rust, 2), (Gold, 1), (Black, 1), (Gold, 1), (Rust, 2)),
        };

        /// <summary>
        /// Only Ash Cross and Iron Line carry a discipline bonus. ServiceRecord.MedalDiscipline
        /// sums these bonuses over the medals a member holds. The other two medals are honour only.
        /// </summary>
        public static readonly DecorationDef[] Medals =
        {
            M(AshCross, "Ash Cross",
              "Killed an enemy officer in a fight that was won.",
              "cross", Silver, 0.05,
              (Oxblood, 3), (White, 1), (Black, 2)),
            M(IronLine, "Iron Line",
              "Won a fight outnumbered two to one or worse.",
              "bar", Silver, 0.03,
              (Black, 2), (Steel, 2), (Sand, 1), (Steel, 2)),
            M(LastStanding, "Last Standing",
              "The only member of the squad still standing when a won fight ended.",
              "roundel", Bronze, 0,
              (Rust, 3), (Black, 1), (Rust, 3)),
            M(CommandersStar, "Commander's Star",
              "Reached the rank of Commander.",
              "wreath", Gold, 0,
              (Gold, 2), (Blue, 3), (Gold, 2)),
        };
    }
}
