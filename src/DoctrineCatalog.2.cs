/*
 * Holds the fixed doctrine and drill catalogs and the pure rules that turn them into plans and
 * numbers. A doctrine plan chooses one primary weapon from stock by range or exact id, then sorts
 * members into those to issue to, those to leave alone, those short of stock and kit holders, and
 * adds an outfit. The drill side lays out rank positions, finds a level anchor spot and nearby
 * training ground, rates experience by the master's level, and tracks a session that hands out
 * per-tick grants, splits them between melee and shooting by focus, and lists graduates. Traits
 * for each drill focus are reconciled against what a colonist already wears.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RankAndFile
{
    /// <summary>
    /// Fixed settings of one doctrine: its preferred weapon range, suggested stance, description
    /// text and default spare magazine count.
    /// </summary>
    public sealed class DoctrineDef
    {
        public readonly Doctrine Doctrine;
        public readonly string Name;
        public readonly string Blurb;
        public readonly double IdealRange;
        public readonly Stance SuggestedStance;
        public readonly int SpareMagazines;
        public DoctrineDef(
            Doctrine d,
            string name,
            double idealRange,
            Stance stance,
            string blurb,
            int spareMagazines = 3
        )
        {
            Doctrine = d;
            Name = name;
            IdealRange = idealRange;
            SuggestedStance = stance;
            Blurb = blurb;
            SpareMagazines = spareMagazines;
        }
    }

    /// <summary>
    /// A stocked weapon option: its id, range and how many are available to issue.
    /// </summary>
    public struct WeaponCandidate
    {
        public string Id;
        public double Range;
        public int Available;

        public WeaponCandidate(string id, double range, int available)
        {
            Id = id;
            Range = range;
            Available = available;
        }
    }

    public static class DoctrineCatalog
    {
        /// <summary>
        /// Array order sets the cycle order used by Next, and Defs[0] (Assault) is the fallback for
        /// any doctrine not listed.
        /// </summary>
        private static readonly DoctrineDef[] Defs = new DoctrineDef[]
        {
            new DoctrineDef(Doctrine.Assault, "Assault", 30, Stance.Advance,
                "Rifles at speaking distance. The all-rounder: push, take ground, keep firing.", 4),
            new DoctrineDef(Doctrine.Marksman, "Marksman", 60, Stance.Hold,
                "Reach. Hold the long lane and make the approach expensive.", 3),
            new DoctrineDef(Doctrine.Breach, "Breach", 15, Stance.Bounding,
                "Doorways and corners. Short, loud, and decided in three seconds.", 3),
        };

        public static IEnumerable<DoctrineDef> All { get { return Defs; } }

        /// <summary>
        /// Linear search; a doctrine not in the array yields the Assault entry.
        /// </summary>
        public static DoctrineDef Get(Doctrine d)
        {
            for (int i = 0; i < Defs.Length; i++) if (Defs[i].Doctrine == d) return Defs[i];
            return Defs[0];
        }

        /// <summary>
        /// Steps to the following entry and wraps: Assault → Marksman → Breach → Assault. An
        /// unlisted value leaves i at Defs.Length, which yields Defs[1].
        /// </summary>
        public static Doctrine Next(Doctrine d)
        {
            int i = 0; while (i < Defs.Length && Defs[i].Doctrine != d) i++;
            return Defs[(i + 1) % Defs.Length].Doctrine;
        }
        /// <summary>
        /// Chooses the stocked weapon whose range is closest to the doctrine's ideal range. Ties go
        /// to the longer range, then to the ordinally smaller id, so the result does not depend on
        /// input order unless id and range both repeat. For example, with Assault's ideal of 30,
        /// ranges 25 and 35 are both 5 away and 35 wins. Returns false, with a default candidate,
        /// when nothing has stock and a non-empty id.
        /// </summary>
        public static bool TryPickPrimary(
            Doctrine doctrine,
            IEnumerable<WeaponCandidate> candidates,
            out WeaponCandidate best
        )
        {
            best = default(WeaponCandidate);
            if (candidates == null) return false;
            double ideal = Get(doctrine).IdealRange;
            bool found = false;
            double bestDelta = 0;
            foreach (WeaponCandidate c in candidates)
            {
                if (c.Available <= 0 || string.IsNullOrEmpty(c.Id)) continue;
                double delta = Math.Abs(c.Range - ideal);
                bool better;
                // The first qualifying candidate always becomes the current best, since bestDelta
                // has no meaningful value before it.
                if (!found) better = true;
                else if (delta < bestDelta) better = true;
                else if (delta == bestDelta && c.Range > best.Range) better = true;
                else if (delta == bestDelta && c.Range == best.Range && string.CompareOrdinal(c.Id, best.Id) < 0)
                    better = true;
                else better = false;
                if (better)
                {
                    best = c;
                    bestDelta = delta;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Integers 0 to 2 are cast straight to the enum; anything else becomes Assault.
        /// </summary>
        public static Doctrine Parse(int v) { return v >= 0 && v <= 2 ? (Doctrine)v : Doctrine.Assault; }
    }

    /// <summary>
    /// Result of planning one doctrine. IssueTo holds members who get the picked weapon,
    /// AlreadyRight those who keep what they have, Shortfall counts members left unserved when
    /// stock ran out, KitSkipped lists kit holders left out of weapon changes, and Outfit holds
    /// apparel ids.
    /// </summary>
    public sealed class DoctrinePlan
    {
        public string DoctrineName;
        public bool HasPick;
        public WeaponCandidate Pick;
        public readonly List<string> IssueTo = new List<string>();
        public readonly List<string> AlreadyRight = new List<string>();
        public int Shortfall;
        public readonly List<string> KitSkipped = new List<string>();
        public int SpareMagazines;
        public readonly List<string> Outfit = new List<string>();
    }

    public static class DoctrinePlanner
    {
        /// <summary>
        /// Builds a plan for a catalog doctrine. The weapon is chosen by closeness to the
        /// doctrine's ideal range, and members whose current weapon is already as close are kept.
        /// Name and spare magazines can be overridden; null overrides fall back to the doctrine's
        /// own values.
        /// </summary>
        public static DoctrinePlan Plan(
            Doctrine doctrine,
            IList<DoctrineMember> members,
            IEnumerable<WeaponCandidate> weapons,
            IEnumerable<ApparelCandidate> apparel,
            string nameOverride = null,
            int? spareMagazinesOverride = null
        )
        {
            DoctrineDef def = DoctrineCatalog.Get(doctrine);
            var p = new DoctrinePlan
            {
                DoctrineName = nameOverride ?? def.Name,
                SpareMagazines = spareMagazinesOverride ?? def.SpareMagazines,
            };
            WeaponCandidate pick;
            p.HasPick = DoctrineCatalog.TryPickPrimary(doctrine, weapons, out pick);
            p.Pick = pick;
            Assign(p, members, def.IdealRange, keepFit: true);
            if (apparel != null)
                foreach (ApparelCandidate o in ApparelDoctrine.PickOutfit(doctrine, apparel, 0))
                    p.Outfit.Add(o.Id);
            return p;
        }

        /// <summary>
        /// Builds a plan for a player-defined doctrine that names an exact weapon id and outfit. A
        /// null doctrine gives an empty plan named "?" with zero magazines and no pick.
        /// </summary>
        public static DoctrinePlan PlanCustom(
            CustomDoctrine cd,
            IList<DoctrineMember> members,
            IEnumerable<WeaponCandidate> weapons,
            IEnumerable<ApparelCandidate> apparel
        )
        {
            var p = new DoctrinePlan
            {
                DoctrineName = cd?.Name ?? "?",
                SpareMagazines = cd != null ? DoctrineBook.ClampMags(cd.SpareMagazines) : 0,
            };
            if (cd == null) return p;
            WeaponCandidate pick;
            p.HasPick = TryPickExact(cd.Weapon, weapons, out pick);
            p.Pick = pick;
            // Range fit is switched off here, so the ideal passed has no effect; only members
            // already ordered the exact weapon are kept.
            Assign(p, members, p.HasPick ? pick.Range : 0, keepFit: false);
            if (apparel != null)
            {
                // Only apparel with stock and a non-empty id counts; the outfit keeps the
                // doctrine's own order and drops repeated ids.
                HashSet<string> stocked = new HashSet<string>(
                    apparel.Where(a => a.Available > 0 && !string.IsNullOrEmpty(a.Id)).Select(a => a.Id));
                foreach (string id in cd.Outfit)
                    if (stocked.Contains(id) && !p.Outfit.Contains(id)) p.Outfit.Add(id);
            }
            return p;
        }

        /// <summary>
        /// Returns the first entry whose id matches exactly and that has stock; an entry with the
        /// right id but no stock is passed over in favour of a later one with stock.
        /// </summary>
        public static bool TryPickExact(string weaponId, IEnumerable<WeaponCandidate> weapons, out WeaponCandidate pick)
        {
            pick = default(WeaponCandidate);
            if (string.IsNullOrEmpty(weaponId) || weapons == null) return false;
            foreach (WeaponCandidate w in weapons)
                if (w.Id == weaponId && w.Available > 0) { pick = w; return true; }
            return false;
        }

        /// <summary>
        /// Sorts members in list order, so earlier members claim the picked weapon's stock first.
        /// Kit holders are recorded even when there is no pick; with no pick every other member is
        /// ignored. A member already ordered the pick is kept without using stock. For example,
        /// with 2 in stock and 4 members needing the weapon, the first 2 are issued and Shortfall
        /// becomes 2.
        /// </summary>
        private static void Assign(
            DoctrinePlan p,
            IList<DoctrineMember> members,
            double ideal,
            bool keepFit
        )
        {
            int available = p.HasPick ? p.Pick.Available : 0;
            foreach (DoctrineMember m in members ?? new List<DoctrineMember>())
            {
                if (m.KitHolder) { p.KitSkipped.Add(m.Id); continue; }
                if (!p.HasPick) continue;
                if (m.OrderedPrimary == p.Pick.Id) { p.AlreadyRight.Add(m.Id); continue; }
                // A NaN or non-positive current range counts as unknown, so range fit cannot keep
                // that member. Otherwise the member is kept when their weapon is no farther from
                // the ideal than the pick is.
                if (keepFit && !double.IsNaN(m.CurrentRange) && m.CurrentRange > 0
                    && Math.Abs(m.CurrentRange - ideal) <= Math.Abs(p.Pick.Range - ideal))
                {
                    p.AlreadyRight.Add(m.Id);
                    continue;
                }
                if (available <= 0) { p.Shortfall++; continue; }
                p.IssueTo.Add(m.Id);
                available--;
            }
        }

        /// <summary>
        /// Magazine size is raised to at least 1 and spares to at least 0; one loaded magazine plus
        /// the spares. For example, 30-round magazines with 3 spares give 30 × 4 = 120.
        /// </summary>
        public static int RoundsFor(int magazineSize, int spareMagazines)
        {
            return Math.Max(1, magazineSize) * (1 + Math.Max(0, spareMagazines));
        }

        /// <summary>
        /// Produces a one-line summary such as "Rifle → 3 · 1 keep · 2 short · 4 spare mags". The
        /// optional label maps a weapon id to display text; zero counts for keep, short and kit are
        /// left out.
        /// </summary>
        public static string Summary(DoctrinePlan p, Func<string, string> label = null)
        {
            if (p == null) return "";
            if (!p.HasPick) return "nothing in stock fits — members keep what they carry";
            var parts = new List<string>();
            parts.Add((label != null ? label(p.Pick.Id) : p.Pick.Id) + " → " + p.IssueTo.Count);
            if (p.AlreadyRight.Count > 0) parts.Add(p.AlreadyRight.Count + " keep");
            if (p.Shortfall > 0) parts.Add(p.Shortfall + " short");
            if (p.KitSkipped.Count > 0) parts.Add(p.KitSkipped.Count + " on kit");
            parts.Add(p.SpareMagazines + " spare mag" + (p.SpareMagazines == 1 ? "" : "s"));
            return string.Join(" · ", parts);
        }
    }
    public static class AutoMaintainPolicy
    {
        public const double IntervalGameHours = 1.0;

        /// <summary>
        /// Not due when switched off, in combat or when the clock is NaN. A NaN last run means it
        /// has never run, so it is due at once. Otherwise at least one game hour must have passed;
        /// a clock earlier than the last run gives a negative gap and is not due.
        /// </summary>
        public static bool Due(bool enabled, bool inCombat, double lastRunGameHours, double nowGameHours)
        {
            if (!enabled || inCombat || double.IsNaN(nowGameHours)) return false;
            return double.IsNaN(lastRunGameHours) || (nowGameHours - lastRunGameHours) >= IntervalGameHours;
        }

        /// <summary>
        /// Worth applying only when the plan picked a weapon and someone is due to receive it.
        /// </summary>
        public static bool Worthwhile(DoctrinePlan p)
        {
            return p != null && p.HasPick && p.IssueTo.Count > 0;
        }
    }
    /// <summary>
    /// Fixed settings of one drill focus. MeleeShare is the fraction of experience sent to melee,
    /// with the rest going to shooting. ExpScale multiplies the total before the split. TraitDec
    /// names the trait granted, or is null for none.
    /// </summary>
    public sealed class DrillFocusDef
    {
        public readonly DrillFocus Focus;
        public readonly string Name;
        public readonly string Blurb;
        public readonly double MeleeShare;
        public readonly double ExpScale;
        public readonly string TraitDec;
        public readonly string Effect;
        public DrillFocusDef(
            DrillFocus f,
            string name,
            double meleeShare,
            string blurb,
            double expScale = 1.0,
            string traitDec = null,
            string effect = ""
        )
        {
            Focus = f;
            Name = name;
            MeleeShare = meleeShare;
            Blurb = blurb;
            ExpScale = expScale;
            TraitDec = traitDec;
            Effect = effect;
        }
    }

    public static class DrillCatalog
    {
        /// <summary>
        /// Order sets the cycle used by Next and Prev, and Defs[0] (Melee) is the fallback for
        /// unknown values. Fire &amp; Cover halves experience and grants no trait.
        /// </summary>
        private static readonly DrillFocusDef[] Defs = new DrillFocusDef[]
        {
            new DrillFocusDef(DrillFocus.Melee, "Melee", 1.0,
                "Bayonets, stocks and knives. Nobody enjoys it and everybody needs it.",
                1.0, DrillEffects.MeleeTrait, "+8% melee hit, +5% parry"),
            new DrillFocusDef(DrillFocus.Marksmanship, "Marksmanship", 0.0,
                "Stance, breathing, trigger. The unglamorous half of hitting things.",
                1.0, DrillEffects.MarksmanshipTrait, "+8% shooting accuracy"),
            new DrillFocusDef(DrillFocus.Combined, "Combined", 0.5,
                "Half the range, half the pit. Slower in each, but no glaring hole.",
                1.0, DrillEffects.CombinedTrait, "+4% shooting accuracy, +4% melee hit"),
            new DrillFocusDef(DrillFocus.FireAndCover, "Fire & Cover", 0.0,
                "Bound, drop, crawl, return fire. Half the afternoon is spent face-down, which is the point.",
                0.5, effect:
                    "smaller shock caught in the open, suppression wears off 50% faster, runs further for cover"),
        };

        public static IEnumerable<DrillFocusDef> All { get { return Defs; } }

        public static DrillFocusDef Get(DrillFocus f)
        {
            for (int i = 0; i < Defs.Length; i++) if (Defs[i].Focus == f) return Defs[i];
            return Defs[0];
        }

        /// <summary>
        /// Wraps forward; an unlisted focus leaves i at Defs.Length and gives Defs[1].
        /// </summary>
        public static DrillFocus Next(DrillFocus f)
        {
            int i = 0; while (i < Defs.Length && Defs[i].Focus != f) i++;
            return Defs[(i + 1) % Defs.Length].Focus;
        }

        /// <summary>
        /// Wraps backward, so Melee steps back to Fire &amp; Cover; an unlisted focus gives the
        /// last entry.
        /// </summary>
        public static DrillFocus Prev(DrillFocus f)
        {
            int i = 0; while (i < Defs.Length && Defs[i].Focus != f) i++;
            return Defs[(i - 1 + Defs.Length) % Defs.Length].Focus;
        }

        /// <summary>
        /// Integers 0 to 3 are cast straight to the enum; anything else becomes Combined.
        /// </summary>
        public static DrillFocus Parse(int v) { return v < 0 || v > 3 ? DrillFocus.Combined : (DrillFocus)v; }
    }

    public static class DrillEffects
    {
        public const string MarksmanshipTrait = "RankAndFile_Drilled_Marksmanship";
        public const string MeleeTrait = "RankAndFile_Drilled_Melee";
        public const string CombinedTrait = "RankAndFile_Drilled_Combined";
        /// <summary>
        /// The full set of drill traits that Reconcile may remove; any trait not in this array is
        /// never touched.
        /// </summary>
        public static readonly string[] AllTraits = new string[]
        {
            MarksmanshipTrait,
            MeleeTrait,
            CombinedTrait,
        };

        public const double FireAndCoverRelief = 0.08;
        /// <summary>
        /// Matches the catalog text: a 1.5 multiplier makes suppression wear off 50% faster.
        /// </summary>
        public const double FireAndCoverDecayMult = 1.5;
        public const int FireAndCoverRunTiles = 9;

        /// <summary>
        /// A null focus or a focus without a trait, such as Fire &amp; Cover, gives null.
        /// </summary>
        public static string TraitFor(DrillFocus? f)
        {
            return f.HasValue ? DrillCatalog.Get(f.Value).TraitDec : null;
        }

        public static double SuppressionDecayMult(DrillFocus? f)
        {
            return f == DrillFocus.FireAndCover ? FireAndCoverDecayMult : 1.0;
        }

        /// <summary>
        /// Fire &amp; Cover raises the run-for-cover distance from 7 to 9 tiles.
        /// </summary>
        public static double MaxRunTiles(DrillFocus? f)
        {
            return f == DrillFocus.FireAndCover ? FireAndCoverRunTiles : 7.0;
        }

        /// <summary>
        /// Works out trait changes for the live focus. Every worn drill trait other than the wanted
        /// one is removed, and the wanted one is added only if not already worn. For example, live
        /// Melee with worn {Marksmanship} gives remove [Marksmanship] and add Melee. A null focus
        /// or Fire &amp; Cover removes all drill traits and adds nothing.
        /// </summary>
        public static void Reconcile(DrillFocus? live, ICollection<string> worn, out List<string> remove,
            out string add)
        {
            remove = new List<string>();
            string want = TraitFor(live);
            if (worn != null)
                foreach (string w in worn)
                    if (Array.IndexOf(AllTraits, w) >= 0 && w != want) remove.Add(w);
            add = want != null && (worn == null || !worn.Contains(want)) ? want : null;
        }
    }

    /// <summary>
    /// Experience granted to one trainee on one tick, already split between melee and shooting.
    /// </summary>
    public struct DrillGrant
    {
        public string TraineeId;
        public double MeleeExp;
        public double ShootingExp;

        public DrillGrant(string id, double melee, double shooting)
        {
            TraineeId = id;
            MeleeExp = melee;
            ShootingExp = shooting;
        }

        public double Total { get { return MeleeExp + ShootingExp; } }
    }

    /// <summary>
    /// Drill layout and rate rules. Positions are offsets from an anchor in X and Z, with ranks at
    /// negative Z. Rates use real seconds, and each session runs 72 of them.
    /// </summary>
    public static class DrillPolicy
    {
        public const int RankWidth = 5;
        public const float RankYaw = 0f;
        public const float MasterYaw = (float)Math.PI;
        public const double RankSpacing = 1.8;
        public const double FirstRankAt = 2.5;
        public const double RankGap = 2.0;
        public const double SidelineGap = 2.5;
        public const float SidelineYaw = -1.5707964f;

        /// <summary>
        /// Places the sideline spot to the side of the first rank, at half the rank's width plus a
        /// gap. The count is clamped to 1–5 so the spot never moves past a full row. For example, 7
        /// trainees clamp to 5, giving X = 2 × 1.8 + 2.5 = 6.1 and Z = −2.5.
        /// </summary>
        public static Pos SidelineSlot(int n)
        {
            n = Math.Max(1, Math.Min(RankWidth, n));
            return new Pos((n - 1) / 2.0 * RankSpacing + SidelineGap, 0, -FirstRankAt);
        }

        /// <summary>
        /// Fills rows of five, each centred on X = 0, with row r at Z = −(2.5 + 2r). A short last
        /// row is centred on its own count. For example, n = 7 puts the first row at X = −3.6 to
        /// 3.6 and Z = −2.5, and the last two at X = ±0.9 and Z = −4.5.
        /// </summary>
        public static Pos[] RankSlots(int n)
        {
            if (n <= 0) return new Pos[0];
            var slots = new Pos[n];
            for (int i = 0; i < n; i++)
            {
                int row = i / RankWidth;
                int col = i % RankWidth;
                int inRow = Math.Min(RankWidth, n - row * RankWidth);
                slots[i] = new Pos((col - (inRow - 1) / 2.0) * RankSpacing, 0, -(FirstRankAt + row * RankGap));
            }
            return slots;
        }

        public const double SessionRealSeconds = 72.0;
        public const double TrainingRadius = 6.0;

        public const double BaseExpPerRealSecond = 4.0;
        public const double PerLevelBonus = 0.03;
        public const int MaxLevel = 20;
        public const double ChainOfCommandBonus = 0.25;
        public const double DrilledDurationHours = 12.0;
        public const double MinExpForDrilledBuff = 30.0;
        public const double TrainingGroundBonus = 0.10;
        public const double MaxGroundDistance = 60.0;

        /// <summary>
        /// Clamps the level to 0–20, adds 3% per level, then multiplies by 1.25 for a dedicated
        /// master and by 1.1 at a training ground. For example, level 10 with both gives 4 × 1.3 ×
        /// 1.25 × 1.1 = 7.15.
        /// </summary>
        public static double ExpPerRealSecond(int drillMasterLevel, bool dedicatedDrillMaster, bool atTrainingGround = false)
        {
            int lv = drillMasterLevel < 0 ? 0 : (drillMasterLevel > MaxLevel ? MaxLevel : drillMasterLevel);
            double rate = BaseExpPerRealSecond * (1.0 + PerLevelBonus * lv);
            if (dedicatedDrillMaster) rate *= 1.0 + ChainOfCommandBonus;
            if (atTrainingGround) rate *= 1.0 + TrainingGroundBonus;
            return rate;
        }
        /// <summary>
        /// Finds the nearest standard within 60 units, measured in the plane by squared distance.
        /// Using &lt;= lets a later standard at equal distance win. With none in range it returns
        /// false and leaves the ground at the master's position.
        /// </summary>
        public static bool TryPickGround(Pos master, IList<Pos> standards, out Pos ground)
        {
            ground = master;
            if (standards == null) return false;
            double best = MaxGroundDistance * MaxGroundDistance;
            bool any = false;
            foreach (Pos standard in standards)
            {
                double d = standard.PlanarDistanceSq(master);
                if (d <= best) { best = d; ground = standard; any = true; }
            }
            return any;
        }

        public const double AnchorRingStep = 2.0;

        public const double MaxAnchorShift = 8.0;
        public const double MaxAnchorShiftAtStandard = 2.0;

        /// <summary>
        /// Tries the preferred spot first, then ring positions around it. It returns the first
        /// anchor that can be stood on and whose every rank and sideline offset can also be stood
        /// on at the same level. Offset spots take the anchor's Y. If nothing fits, the preferred
        /// spot is returned unchanged.
        /// </summary>
        public static Pos PickAnchor(
            Pos preferred,
            int trainees,
            Func<Pos, bool> standable,
            Func<Pos, int> level,
            double maxShift
        )
        {
            List<Pos> offsets = new List<Pos>(RankSlots(trainees));
            if (trainees > 0) offsets.Add(SidelineSlot(trainees));

            foreach (Pos anchor in AnchorCandidates(preferred, maxShift))
            {
                if (!standable(anchor)) continue;
                int surface = level(anchor);
                bool okay = true;
                foreach (Pos off in offsets)
                {
                    var spot = new Pos(anchor.X + off.X, anchor.Y, anchor.Z + off.Z);
                    if (!standable(spot) || level(spot) != surface) { okay = false; break; }
                }
                if (okay) return anchor;
            }
            return preferred;
        }

        /// <summary>
        /// Yields the preferred spot, then eight points 45° apart on each ring of radius 2, 4, 6
        /// and so on up to maxShift, starting along +Z. For example, a maxShift of 8 yields 1 + 4 ×
        /// 8 = 33 spots. The small epsilon keeps the ring equal to maxShift despite floating-point
        /// accumulation.
        /// </summary>
        public static IEnumerable<Pos> AnchorCandidates(Pos preferred, double maxShift)
        {
            yield return preferred;
            for (double ring = AnchorRingStep; ring <= maxShift + 1e-9; ring += AnchorRingStep)
                for (int i = 0; i < 8; i++)
                {
                    double a = i * (Math.PI / 4.0);
                    yield return new Pos(preferred.X + ring * Math.Sin(a), preferred.Y,
                        preferred.Z + ring * Math.Cos(a));
                }
        }
        /// <summary>
        /// Scales the total by the focus's ExpScale, then splits it by MeleeShare. For example, 10
        /// for Fire &amp; Cover becomes 5, all to shooting, and 10 for Combined gives 5 and 5. A
        /// total of zero or less gives zero for both.
        /// </summary>
        public static void SplitExp(DrillFocus focus, double total, out double melee, out double shooting)
        {
            if (total <= 0) { melee = 0; shooting = 0; return; }
            DrillFocusDef def = DrillCatalog.Get(focus);
            total *= def.ExpScale;
            double s = def.MeleeShare;
            melee = total * s;
            shooting = total * (1 - s);
        }

        public static bool CanRunDrill(Rank drillMasterRank) { return RankInfo.CanHoldDrillMaster(drillMasterRank); }

        /// <summary>
        /// Maps a refusal status to player-facing text; Ok maps to an empty string.
        /// </summary>
        public static string Explain(DrillStatus s)
        {
            switch (s)
            {
                case DrillStatus.Ok:
                    return "";
                case DrillStatus.NoDrillMaster:
                    return "no Drill Master — assign the duty to a Sergeant or above first";
                case DrillStatus.MasterNotEligible:
                    return "the Drill Master must be a Sergeant or above";
                case DrillStatus.NoTrainees:
                    return "select the colonists to drill (the Drill Master does not train themselves)";
                case DrillStatus.AlreadyRunning:
                    return "a drill is already running — end it first";
                case DrillStatus.FocusLocked:
                    return "that drill needs research — Combined is always available";
                default:
                    return "refused";
            }
        }
    }

    /// <summary>
    /// One running drill. Time counts down in real seconds, Advance hands out per-tick grants to
    /// trainees who are present, and the session keeps each trainee's running total to decide who
    /// graduates.
    /// </summary>
    public sealed class DrillSession
    {
        public readonly string MasterId;
        public readonly DrillFocus Focus;
        public double Remaining { get; private set; }
        public double Elapsed { get; private set; }
        public bool Suspended;
        private readonly List<string> _trainees = new List<string>();
        private readonly Dictionary<string, double> _accrued =
            new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Trainee ids are deduplicated, with empty ids and the master dropped. A non-positive
        /// duration gives a session that is already finished.
        /// </summary>
        public DrillSession(
            string masterId,
            IEnumerable<string> trainees,
            DrillFocus focus,
            double durationRealSeconds
        )
        {
            MasterId = masterId;
            Focus = focus;
            Remaining = durationRealSeconds > 0 ? durationRealSeconds : 0;
            if (trainees != null)
                foreach (string id in trainees)
                    if (!string.IsNullOrEmpty(id) && id != masterId && !_accrued.ContainsKey(id))
                    {
                        _trainees.Add(id);
                        _accrued[id] = 0;
                    }
        }

        public IList<string> Trainees { get { return _trainees; } }
        public int Count { get { return _trainees.Count; } }
        public bool Finished { get { return Remaining <= 0 || _trainees.Count == 0; } }

        public double AccruedFor(string id)
        {
            double v;
            return id != null && _accrued.TryGetValue(id, out v) ? v : 0;
        }

        /// <summary>
        /// Removes the trainee from future grants but keeps their accrued total, so Graduates can
        /// still list them.
        /// </summary>
        public void Drop(string id)
        {
            if (id == null) return;
            _trainees.Remove(id);
        }
        /// <summary>
        /// Does nothing while suspended. Otherwise it spends up to the remaining time; for example,
        /// 2 s requested with 1 s left spends 1 s. Time passes even when the rate is zero or less,
        /// though nothing is granted then. A null presence check treats everyone as present, and a
        /// check that throws counts as absent.
        /// </summary>
        public List<DrillGrant> Advance(double realSeconds, double expPerRealSecond, Func<string, bool> present)
        {
            var grants = new List<DrillGrant>();
            if (Suspended || realSeconds <= 0 || Remaining <= 0) return grants;
            double dt = realSeconds < Remaining ? realSeconds : Remaining;
            Remaining -= dt;
            Elapsed += dt;
            if (expPerRealSecond <= 0) return grants;
            double granted = expPerRealSecond * dt;
            for (int i = 0; i < _trainees.Count; i++)
            {
                string id = _trainees[i];
                bool here;
                try { here = present == null || present(id); }
                catch { here = false; }
                if (!here) continue;
                // The accrued total records the amount before focus scaling, while the grant below
                // carries the scaled split.
                _accrued[id] = AccruedFor(id) + granted;
                double melee, shooting;
                DrillPolicy.SplitExp(Focus, granted, out melee, out shooting);
                grants.Add(new DrillGrant(id, melee, shooting));
            }
            return grants;
        }

        /// <summary>
        /// Lists everyone, dropped trainees included, whose accrued total reached 30, in ordinal id
        /// order.
        /// </summary>
        public List<string> Graduates()
        {
            var done = new List<string>();
            foreach (KeyValuePair<string, double> kv in _accrued)
                if (kv.Value >= DrillPolicy.MinExpForDrilledBuff) done.Add(kv.Key);
            done.Sort(StringComparer.Ordinal);
            return done;
        }
    }
}
