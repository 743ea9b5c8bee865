using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>What the sergeant runs his square on. Combined is the old default:
    ///    half the range, half the pit.</summary>
    /// <remarks>
    /// The two specialised drills are a trade: all of one skill, none of the other.
    /// </remarks>
    public sealed class DrillFocusDef
    {
        public readonly DrillFocus Focus;
        public readonly string Name, Blurb;
        /// <summary>
        /// The fraction of the scaled total paid to melee, with the rest going to shooting. 1.0 is
        /// all melee, 0.0 all shooting and 0.5 an even split.
        /// </summary>
        public readonly double MeleeShare;
        /// <summary>Total experience is scaled before splitting.</summary>
        public readonly double ExpScale;
        /// <summary>The trait the drill grants, or null when the drill grants none, and a
        ///    description of its effect.</summary>
        public readonly string TraitDec, Effect;

        /// <summary>
        /// traitDec defaults to null, meaning the drill grants no trait, which is how Fire &amp;
        /// Cover is defined.
        /// </summary>
        public DrillFocusDef(DrillFocus f, string name, double meleeShare, string blurb,
            double expScale = 1.0, string traitDec = null, string effect = "")
        {
            Focus = f; Name = name; MeleeShare = meleeShare; Blurb = blurb;
            ExpScale = expScale; TraitDec = traitDec; Effect = effect;
        }
    }

    /// <summary>
    /// The order of Defs sets the cycling order and the fallback of Get.
    /// </summary>
    public static class DrillCatalog
    {
        public static IEnumerable<DrillFocusDef> All => Defs;

        public static DrillFocusDef Get(DrillFocus f)
        {
            foreach (var d in Defs) if (d.Focus == f) return d;
            // An unknown focus gets the first def, Melee, while Parse falls back to Combined.
            return Defs[0];
        }

        public static DrillFocus Next(DrillFocus f)
        {
            int i = 0;
            // If f is not found, i ends at Defs.Length and the result is Defs[1]. FireAndCover,
            // the last, wraps to Melee.
            for (; i < Defs.Length && Defs[i].Focus != f; i++) { }
            return Defs[(i + 1) % Defs.Length].Focus;
        }

        public static DrillFocus Prev(DrillFocus f)
        {
            int i = 0;
            for (; i < Defs.Length && Defs[i].Focus != f; i++) { }
            // If f is not found, the result is the last def. Melee wraps to FireAndCover.
            return Defs[(i - 1 + Defs.Length) % Defs.Length].Focus;
        }

        /// <summary>Unknown or out-of-range values fall back to Combined (the old default).</summary>
        public static DrillFocus Parse(int v)
            => v < 0 || v > (int)DrillFocus.FireAndCover ? DrillFocus.Combined : (DrillFocus)v;

        /// <summary>
        /// The order is Melee, Marksmanship, Combined, FireAndCover, and Get, Next and Prev all
        /// depend on it.
        /// </summary>
        static readonly DrillFocusDef[] Defs = new[]
        {
            new DrillFocusDef(DrillFocus.Melee, "Melee", 1.0,
                "Bayonets, stocks and knives. Nobody enjoys it and everybody needs it.",
                traitDec: "RankAndFile_Drilled_Melee", effect: "+8% melee hit, +5% parry"),
            new DrillFocusDef(DrillFocus.Marksmanship, "Marksmanship", 0.0,
                "Stance, breathing, trigger. The unglamorous half of hitting things.",
                traitDec: "RankAndFile_Drilled_Marksmanship", effect: "+8% shooting accuracy"),
            new DrillFocusDef(DrillFocus.Combined, "Combined", 0.5,
                "Half the range, half the pit. Slower in each, but no glaring hole.",
                traitDec: "RankAndFile_Drilled_Combined", effect: "+4% shooting accuracy, +4% melee hit"),
            new DrillFocusDef(DrillFocus.FireAndCover, "Fire & Cover", 0.0,
                "Bound, drop, crawl, return fire. Half the afternoon is spent face-down, " +
                "which is the point.",
                expScale: 0.5,
                effect: "smaller shock caught in the open, suppression wears off 50% faster, " +
                        "runs further for cover"),
        };
    }

    /// <summary>Combat effects of drill: the trait each drill grants, and the suppression
    ///    changes of Fire &amp; Cover.</summary>
    public static class DrillEffects
    {
        /// <summary>Each drill has its own trait.</summary>
        public const string MarksmanshipTrait = "RankAndFile_Drilled_Marksmanship";
        /// <summary>
        /// These strings must equal the TraitDec strings in DrillCatalog, because Reconcile
        /// compares them as plain strings.
        /// </summary>
        public const string MeleeTrait = "RankAndFile_Drilled_Melee";
        public const string CombinedTrait = "RankAndFile_Drilled_Combined";

        /// <summary>Fire &amp; Cover applies through the suppression fields, not a stat
        ///    factor: a smaller shock to a man caught in the open, suppression that wears
        ///    off faster, and a longer run for cover.</summary>
        public const double FireAndCoverRelief = 0.08;
        /// <summary>
        /// 1.5 is the "50% faster" in the Fire &amp; Cover effect text.
        /// </summary>
        public const double FireAndCoverDecayMult = 1.5;
        /// <summary>
        /// Compare the usual 7 in MaxRunTiles.
        /// </summary>
        public const int    FireAndCoverRunTiles = 9;

        public static string TraitFor(DrillFocus? f)
        {
            // Get never returns null, so a null result comes only from a null focus or from Fire &
            // Cover, whose def has no trait.
            var d = f.HasValue ? DrillCatalog.Get(f.Value) : null;
            return d == null ? null : d.TraitDec;
        }

        public static double SuppressionDecayMult(DrillFocus? f)
            => f == DrillFocus.FireAndCover ? FireAndCoverDecayMult : 1.0;

        public static double MaxRunTiles(DrillFocus? f)
            => f == DrillFocus.FireAndCover ? FireAndCoverRunTiles : 7;

        /// <summary>Desired trait id set for a drilled colonist given their live focus.
        ///    Pure: returns which of this mod's traits to remove and which to add.</summary>
        public static void Reconcile(DrillFocus? live, ICollection<string> worn,
            out List<string> remove, out string add)
        {
            // Only this mod's traits are ever removed. Other traits in worn are left alone.
            remove = new List<string>();
            // When want is null (no live focus, or Fire & Cover), every mod trait worn is removed
            // and nothing is added.
            string want = TraitFor(live);
            if (worn != null)
                foreach (var id in worn)
                    if (Array.IndexOf(AllTraits, id) >= 0 && id != want) remove.Add(id);
            // A null worn removes nothing and adds want.
            add = want != null && (worn == null || !worn.Contains(want)) ? want : null;
        }

        /// <summary>Every trait this mod gives, so a reconcile can clear traits earned under
        ///    another drill.</summary>
        public static readonly string[] AllTraits =
        {
            MarksmanshipTrait, MeleeTrait, CombinedTrait
        };
    }

    /// <summary>What one step of drill paid one trainee, split between the two skills.</summary>
    public struct DrillGrant
    {
        public string TraineeId;
        public double MeleeExp, ShootingExp;
        public DrillGrant(string id, double melee, double shooting) { TraineeId = id; MeleeExp = melee; ShootingExp = shooting; }
        public double Total => MeleeExp + ShootingExp;
    }

    /// <summary>Pure formation/XP arithmetic for the drill square. No game API: the layer
    ///    above supplies tiles, levels, trait state and time.</summary>
    public static class DrillPolicy
    {
        public const int RankWidth = 5;
        /// <summary>The facing of the recruits in their ranks.</summary>
        public const float RankYaw = 0f;
        /// <summary>The facing of the Drill Master.</summary>
        public const float MasterYaw = (float)Math.PI;
        /// <summary>Tiles between two men standing shoulder to shoulder.</summary>
        public const double RankSpacing = 1.8;
        /// <summary>Distance of the front rank from the anchor.</summary>
        public const double FirstRankAt = 2.5;
        public const double RankGap = 2.0;
        /// <summary>How far the sideline spot stands off the anchor.</summary>
        public const double SidelineGap = 2.5;
        /// <summary>
        /// Faces a quarter turn away from the ranks.
        /// </summary>
        public const float SidelineYaw = (float)(-Math.PI / 2);

        /// <summary>Real seconds one drill session lasts.</summary>
        public const double SessionRealSeconds = 72.0;
        /// <summary>Metres from the sergeant within which a recruit counts as being drilled.</summary>
        public const double TrainingRadius = 6.0;
        /// <summary>Experience a recruit earns per real second of drill, before the Drill
        ///    Master's bonuses.</summary>
        public const double BaseExpPerRealSecond = 4.0;

        /// <summary>Multiplier per level of the Drill Master: a veteran instructs faster.</summary>
        public const double PerLevelBonus = 0.03;
        /// <summary>
        /// The level cap for the instruction bonus. Level 20 gives 1.6 times the base.
        /// </summary>
        public const int MaxLevel = 20;

        public const double ChainOfCommandBonus = 0.25;

        /// <summary>How long a recruit keeps a graduated drill buff.</summary>
        public const double DrilledDurationHours = 12.0;

        /// <summary>Experience a man must lay down in a session before the square counts him
        ///    trained.</summary>
        public const double MinExpForDrilledBuff = 30.0;

        /// <summary>Bonus instruction multiplier while the square is at a Training Ground (+10%).</summary>
        public const double TrainingGroundBonus = 0.10;

        /// <summary>How close a standard must be to the Drill Master to count.</summary>
        public const double MaxGroundDistance = 60.0;

        /// <summary>The search step between candidate anchors.</summary>
        public const double AnchorRingStep = 2.0;
        /// <summary>How far the square may be pushed off the Drill Master's own tile to find standable
        ///    ground.</summary>
        public const double MaxAnchorShift = 8.0;

        /// <summary>
        /// As a maxShift with AnchorRingStep 2.0, this allows only the preferred spot and the first
        /// ring of eight.
        /// </summary>
        public const double MaxAnchorShiftAtStandard = 2.0;

        /// <summary>The sideline spot beside a square of <paramref name="n"/> recruits, relative
        ///    to the anchor.</summary>
        public static Pos SidelineSlot(int n)
        {
            // n is clamped to 1..5, so the spot sits just right of the front rank however deep the
            // square is. For n = 3, x = 1.8 + 2.5 = 4.3; for n of 5 or more, x = 3.6 + 2.5 = 6.1.
            // Its depth equals FirstRankAt, level with the front rank.
            int clamped = n < 1 ? 1 : (n > RankWidth ? RankWidth : n);
            double x = ((clamped - 1) / 2.0) * RankSpacing + SidelineGap;
            return new Pos(x, 0.0, -SidelineGap);
        }

        /// <summary>Ranks of <see cref="RankWidth"/>, centred on the anchor's x, the front rank
        ///    <see cref="FirstRankAt"/> out. A short last rank is centred as well.</summary>
        public static Pos[] RankSlots(int n)
        {
            if (n <= 0) return Array.Empty<Pos>();
            var slots = new Pos[n];
            for (int i = 0; i < n; i++)
            {
                int rank = i / RankWidth;          // 0 = front rank
                int file = i % RankWidth;
                // The number of men in this rank, which lets a short last rank be centred. With n
                // = 7, the second rank holds 2, at x -0.9 and 0.9.
                int inRank = System.Math.Min(RankWidth, n - rank * RankWidth);
                double depth = FirstRankAt + rank * RankGap;
                // A full rank of 5 stands at x -3.6, -1.8, 0, 1.8 and 3.6.
                double x = (file - (inRank - 1) / 2.0) * RankSpacing;   // file 0 = left
                // Ranks extend along negative Z. Y stays 0 because PickAnchor applies only X and
                // Z.
                slots[i] = new Pos(x, 0.0, -depth);
            }
            return slots;
        }

        /// <summary>XP per real second scaled by the Drill Master's level, with a bonus for
        ///    a dedicated drill master and for a training ground.</summary>
        public static double ExpPerRealSecond(int drillMasterLevel, bool dedicatedDrillMaster, bool atTrainingGround = false)
        {
            // Levels below 0 count as 0, and levels above MaxLevel count as MaxLevel.
            int capped = drillMasterLevel < 0 ? 0 : (drillMasterLevel > MaxLevel ? MaxLevel : drillMasterLevel);
            double exp = BaseExpPerRealSecond * (1.0 + PerLevelBonus * capped);
            // Level 10 gives 4 × 1.3 = 5.2. A dedicated master raises that to 6.5, and a training
            // ground to 7.15.
            if (dedicatedDrillMaster) exp *= 1.25;
            if (atTrainingGround) exp *= 1.0 + TrainingGroundBonus;
            return exp;
        }

        /// <summary>The nearest standard to the Drill Master within <see cref="MaxGroundDistance"/>.
        ///    Absence is normal and means "drill on the current anchor" (sqrt-free).</summary>
        public static bool TryPickGround(Pos master, System.Collections.Generic.IList<Pos> standards,
            out Pos ground)
        {
            // With no standard in reach, ground is left as the master's own position.
            ground = master;
            if (standards == null) return false;
            // Squared distances avoid the root. A standard at exactly 60 (3600) counts, and of two
            // at equal distance the later one wins.
            double best = MaxGroundDistance * MaxGroundDistance;
            bool found = false;
            foreach (var g in standards)
            {
                double d = g.PlanarDistanceSq(master);
                if (d > best) continue;
                best = d; ground = g; found = true;
            }
            return found;
        }

        /// <summary>The first place a whole recruit square will stand: the Drill Master's own tile if every
        ///    man has room, otherwise the first candidate around it that does on the same storey.
        ///    Every man must be on the anchor's storey — a man on the wrong floor can never be walked to.</summary>
        public static Pos PickAnchor(Pos preferred, int trainees,
            System.Func<Pos, bool> standable, System.Func<Pos, int> level, double maxShift)
        {
            // The sideline spot is checked along with the ranks. With no trainees there are no
            // offsets, so the first standable candidate wins.
            var offsets = new System.Collections.Generic.List<Pos>(RankSlots(trainees));
            if (trainees > 0) offsets.Add(SidelineSlot(trainees));

            foreach (var c in AnchorCandidates(preferred, maxShift))
            {
                if (!standable(c)) continue;
                int floor = level(c);
                bool ok = true;
                foreach (var o in offsets)
                {
                    // Offsets move only X and Z, and the storey check stands in for height.
                    var t = new Pos(c.X + o.X, c.Y, c.Z + o.Z);
                    if (!standable(t) || level(t) != floor) { ok = false; break; }
                }
                if (ok) return c;
            }
            // preferred is returned here even when it is not standable itself.
            return preferred;   // nothing better: keep the old behaviour rather than invent a spot
        }

        public static System.Collections.Generic.IEnumerable<Pos> AnchorCandidates(Pos preferred, double maxShift)
        {
            yield return preferred;
            // The epsilon keeps the last ring when maxShift is a multiple of the step despite
            // rounding. A maxShift of 8 gives rings at 2, 4, 6 and 8, for 33 candidates including
            // the preferred spot.
            for (double r = AnchorRingStep; r <= maxShift + 1e-9; r += AnchorRingStep)
                for (int i = 0; i < 8; i++)
                {
                    // Eight points 45° apart, the first straight along +Z and the third along +X.
                    double a = i * Math.PI / 4.0;
                    yield return new Pos(preferred.X + r * Math.Sin(a), preferred.Y,
                        preferred.Z + r * Math.Cos(a));
                }
        }

        /// <summary>Split one session's total between the two skills the rifle and the bayonet
        ///    each train. The drill's <see cref="DrillFocusDef.ExpScale"/> is applied to the
        ///    total first, so a drill can pay less on both skills at once.</summary>
        public static void SplitExp(DrillFocus focus, double total, out double melee, out double shooting)
        {
            // A zero or negative total pays nothing, and this check comes before any scaling.
            if (total <= 0) { melee = 0; shooting = 0; return; }
            var def = DrillCatalog.Get(focus);
            // Fire & Cover on a total of 10 pays 5 shooting and 0 melee. Combined on 10 pays 5 and
            // 5.
            total *= def.ExpScale;
            double share = def.MeleeShare;
            melee = total * share;
            shooting = total * (1.0 - share);
        }

        /// <summary>Whether a man of this rank may run the square.</summary>
        public static bool CanRunDrill(Rank drillMasterRank) => RankInfo.CanHoldDrillMaster(drillMasterRank);

        public static string Explain(DrillStatus s)
        {
            switch (s)
            {
                // Ok yields an empty string, and any status not listed here yields "refused".
                case DrillStatus.Ok:                 return "";
                case DrillStatus.NoDrillMaster:      return "no Drill Master — assign the duty to a Sergeant or above first";
                case DrillStatus.MasterNotEligible:  return "the Drill Master must be a Sergeant or above";
                case DrillStatus.NoTrainees:         return "select the colonists to drill (the Drill Master does not train themselves)";
                case DrillStatus.AlreadyRunning:     return "a drill is already running — end it first";
                case DrillStatus.FocusLocked:        return "that drill needs research — Combined is always available";
                default:                             return "refused";
            }
        }
    }
}
