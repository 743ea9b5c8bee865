using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// The doctrine registry: three builtin doctrines, each with the weapon range it wants,
    /// the stance it leads with, and a line of text for the menu.
    ///   Assault  - 30 m, advancing.
    ///   Marksman - 60 m, holding the long lane.
    ///   Breach   - 15 m, doorways and corners.
    /// </summary>
    public sealed class DoctrineDef
    {
        public readonly Doctrine Doctrine;
        public readonly string   Name;        // shown in the menu
        public readonly string   Blurb;       // one line, shown under the name
        public readonly double   IdealRange;  // metres, for picking a weapon from stock
        public readonly Stance   SuggestedStance;
        /// <summary>Spare magazines each rifleman of the group carries.</summary>
        public readonly int SpareMagazines;
        /// <summary>
        /// Spare magazines default to 3; of the builtins, only Assault passes 4.
        /// </summary>
        public DoctrineDef(Doctrine d, string name, double idealRange, Stance stance, string blurb,
            int spareMagazines = 3)
        {
            Doctrine = d; Name = name; Blurb = blurb; IdealRange = idealRange;
            SuggestedStance = stance; SpareMagazines = spareMagazines;
        }
    }

    /// <summary>One gun in the ground inventory: what it is, its range, and how many are available.</summary>
    public struct WeaponCandidate
    {
        public string Id;
        /// <summary>True when the dec is not ranged. Melee weapons are never picked.</summary>
        public bool Melee;
        public double Range;
        public int Available;
        /// <summary>
        /// Melee starts false, and the weapon scan sets it after construction. As a struct, a
        /// changed copy must be stored back.
        /// </summary>
        public WeaponCandidate(string id, double range, int available) { Melee = false; Id = id; Range = range; Available = available; }
    }

    public static class DoctrineCatalog
    {
        private static readonly DoctrineDef[] Defs = new DoctrineDef[]
        {
            new DoctrineDef(Doctrine.Assault,  "Assault",  30, Stance.Advance,
                "Rifles at speaking distance. The all-rounder: push, take ground, keep firing.", 4),
            new DoctrineDef(Doctrine.Marksman, "Marksman", 60, Stance.Hold,
                "Reach. Hold the long lane and make the approach expensive.", 3),
            new DoctrineDef(Doctrine.Breach,   "Breach",   15, Stance.Bounding,
                "Doorways and corners. Short, loud, and decided in three seconds.", 3),
        };

        public static IEnumerable<DoctrineDef> All { get { return Defs; } }
        /// <summary>
        /// An unknown doctrine answers Assault, the first entry.
        /// </summary>
        public static DoctrineDef Get(Doctrine d) { foreach (var def in Defs) if (def.Doctrine == d) return def; return Defs[0]; }

        public static Doctrine Next(Doctrine d) // cycle, for the menu
        {
            // Breach at index 2 cycles to index 0, Assault. An unknown doctrine leaves i at 3 and
            // gives index 1, Marksman.
            int i = 0; for (; i < Defs.Length; i++) if (Defs[i].Doctrine == d) break;
            return Defs[(i + 1) % Defs.Length].Doctrine;
        }

        /// <summary>
        /// Picks the weapon that best serves the doctrine's ideal range from what is
        /// actually available: nearest range, then longer when tied, then stable id order.
        /// </summary>
        public static bool TryPickPrimary(Doctrine doctrine, IEnumerable<WeaponCandidate> candidates,
            out WeaponCandidate best)
        {
            return TryPickByRange(Get(doctrine).IdealRange, candidates, out best);
        }

        /// <summary>
        /// The range pick itself, for gear that does not come from a doctrine. Nearest available
        /// to the ideal wins, then longer, then stable id order - the same rule TryPickPrimary obeys.
        /// </summary>
        public static bool TryPickByRange(double ideal, IEnumerable<WeaponCandidate> candidates,
            out WeaponCandidate best)
        {
            best = default(WeaponCandidate);
            if (candidates == null) return false;
            bool found = false;
            double bestGap = 0;
            foreach (var c in candidates)
            {
                // Zero-stock, unnamed and melee candidates are never picked. With none left, best
                // stays default and the method returns false.
                if (c.Available <= 0 || string.IsNullOrEmpty(c.Id) || c.Melee) continue;
                double gap = Math.Abs(c.Range - ideal);
                // With ideal 30, ranges 25 and 35 tie at a gap of 5 and 35 wins. Equal ranges fall
                // to the ordinally smaller id.
                if (!found || gap < bestGap
                    || (gap == bestGap && c.Range > best.Range)
                    || (gap == bestGap && c.Range == best.Range && string.CompareOrdinal(c.Id, best.Id) < 0))
                { best = c; bestGap = gap; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Values below 0 or above (int)Doctrine.Breach fall back to Assault.
        /// </summary>
        public static Doctrine Parse(int v) { return (v < 0 || v > (int)Doctrine.Breach) ? Doctrine.Assault : (Doctrine)v; }
    }
}
