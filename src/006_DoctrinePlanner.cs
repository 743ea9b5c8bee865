using System;
using System.Collections.Generic;
using System.Linq;

namespace RankAndFile
{
    /// <summary>
    /// Builds issue plans from what is actually in stock. All plans made in one call draw on a
    /// single stock tally, so groups planned earlier can leave later groups short.
    /// </summary>
    public static class DoctrinePlanner
    {
        public static DoctrinePlan Plan(Doctrine doctrine, IList<DoctrineMember> members,
            IEnumerable<WeaponCandidate> weapons, IEnumerable<ApparelCandidate> apparel,
            string nameOverride = null, int? spareMagazinesOverride = null)
        {
            DoctrineDef def = DoctrineCatalog.Get(doctrine);
            var plan = new DoctrinePlan
            {
                DoctrineName = nameOverride ?? def.Name,
                SpareMagazines = spareMagazinesOverride ?? def.SpareMagazines
            };

            // Materialised once because the pick, the stock tally and every billet's pick all read
            // this list, and a lazy sequence would otherwise be enumerated several times.
            List<WeaponCandidate> ws = weapons != null ? weapons.ToList() : null;
            plan.HasPick = DoctrineCatalog.TryPickPrimary(doctrine, ws, out var pick);
            plan.Pick = pick;

            // stock left by weapon id — the same pick for everyone would order more than
            // the stores hold
            var left = StockLeft(ws, members);

            // each billet is planned first; the members without one get the doctrine's pick
            List<DoctrineMember> rest = PlanPositions(plan, members, ws, left);
            // Runs after PlanPositions so that billets have first claim on the shared tally and
            // the generic split gets what they leave.
            Assign(plan, rest, def.IdealRange, keepFit: true, left);

            // apparel is generic, but only what this doctrine would actually put on
            if (apparel != null)
            {
                foreach (var a in ApparelDoctrine.PickOutfit(doctrine, apparel, 0))
                    plan.Outfit.Add(a.Id);
            }

            return plan;
        }

        /// <summary>The player's own loadout. Nothing is substituted: if the weapon is not in
        ///    stock the plan simply carries no pick and says so.</summary>
        public static DoctrinePlan PlanCustom(CustomDoctrine cd, IList<DoctrineMember> members,
            IEnumerable<WeaponCandidate> weapons, IEnumerable<ApparelCandidate> apparel)
        {
            var plan = new DoctrinePlan
            {
                DoctrineName = cd?.Name ?? "?",
                SpareMagazines = cd != null ? DoctrineBook.ClampMags(cd.SpareMagazines) : 0
            };
            // A null loadout still returns a plan, named "?", with no spare magazines, no pick and
            // no members listed.
            if (cd == null) return plan;

            List<WeaponCandidate> ws = weapons != null ? weapons.ToList() : null;
            // There is no fallback to a similar weapon. Without an exact match HasPick is false,
            // the standoff passed to Assign is 0, and members are listed but nothing is issued.
            plan.HasPick = TryPickExact(cd.Weapon, ws, out var pick);
            plan.Pick = pick;

            // standoff is judged against what the loadout will actually carry
            Assign(plan, members, plan.HasPick ? pick.Range : 0, keepFit: false,
                StockLeft(ws, members));

            // the player's own outfit, as far as it is in stock
            if (apparel != null)
            {
                // Only ids with stock count, and an id repeated in the player's outfit is added
                // once.
                var have = apparel.Where(a => a.Available > 0 && !string.IsNullOrEmpty(a.Id))
                                  .Select(a => a.Id).ToHashSet();
                foreach (var id in cd.Outfit)
                    if (have.Contains(id) && !plan.Outfit.Contains(id)) plan.Outfit.Add(id);
            }

            return plan;
        }

        /// <summary>The player's pick comes from the doctrine's own stock, so take it only if
        ///    it is in hand. If not, the plan has nothing to carry rather than a look-alike.</summary>
        public static bool TryPickExact(string weaponId, IEnumerable<WeaponCandidate> weapons,
            out WeaponCandidate pick)
        {
            pick = default;
            if (string.IsNullOrEmpty(weaponId) || weapons == null) return false;
            foreach (var w in weapons)
            {
                // The first entry with this id and stock wins. A same-id entry with nothing
                // available is passed over rather than ending the search.
                if (w.Id != weaponId || w.Available <= 0) continue;
                pick = w;
                return true;
            }
            return false;
        }

        /// <summary>What the stores hold, less what the squad is already on its way to fetch.
        ///    Without this a plan issues the same rifle to every man who wants one.</summary>
        static Dictionary<string, int> StockLeft(IEnumerable<WeaponCandidate> weapons,
            IEnumerable<DoctrineMember> members)
        {
            // Ids are compared exactly. Entries sharing an id are summed, so stacks of 3 and 2
            // give 5.
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var w in weapons ?? new List<WeaponCandidate>())
            {
                if (string.IsNullOrEmpty(w.Id)) continue;
                left.TryGetValue(w.Id, out var cur);
                left[w.Id] = cur + w.Available;
            }
            // A claim on an id with no stock entry adds nothing. Claims may push a count below
            // zero: 1 in stock and 2 men fetching gives -1, which Assign treats as none left.
            foreach (var m in members ?? new List<DoctrineMember>())
            {
                // only a man still fetching his order has a claim on one from stock
                if (m.Fetching && m.OrderedPrimary != null && left.TryGetValue(m.OrderedPrimary, out var cur))
                    left[m.OrderedPrimary] = cur - 1;
            }
            return left;
        }

        /// <summary>Carve the squad out by billet and give each billet its own doctrine.
        ///    Members that hold no billet are returned for the generic split.</summary>
        static List<DoctrineMember> PlanPositions(DoctrinePlan p, IList<DoctrineMember> members,
            List<WeaponCandidate> stock, Dictionary<string, int> left)
        {
            var list = members ?? new List<DoctrineMember>();
            // PositionGear.Order decides which billet gets first claim on scarce stock.
            foreach (SquadPosition pos in PositionGear.Order)
            {
                var group = list.Where(m => m.Position == pos).ToList();
                if (group.Count == 0) continue;

                // Every position in PositionGear.Order must have an ideal range, because Value
                // throws on a missing one.
                double ideal = PositionGear.IdealRange(pos).Value;
                var sp = new DoctrinePlan
                {
                    DoctrineName = pos.ToString(),
                    Position = pos,
                    SpareMagazines = p.SpareMagazines + PositionGear.ExtraMagazines(pos)
                };
                sp.HasPick = DoctrineCatalog.TryPickByRange(ideal, stock, out var pick);
                sp.Pick = pick;
                Assign(sp, group, ideal, keepFit: true, left);
                p.PositionPlans.Add(sp);
            }
            // Only members whose position has no ideal range go on to the generic split.
            return list.Where(m => !PositionGear.IdealRange(m.Position).HasValue).ToList();
        }

        /// <summary>
        /// The order of checks matters: kit holders first (listed, never armed), then men already
        /// ordered the pick, then men whose weapon fits at least as well, then stock. Followers
        /// counts everyone, kit holders included. A tie keeps the current weapon: with ideal 30, a
        /// carried 25 and a pick of 35 both miss by 5, so the man keeps his. A CurrentRange that is
        /// NaN, 0 or negative never counts as a fit.
        /// </summary>
        static void Assign(DoctrinePlan p, IList<DoctrineMember> members, double ideal, bool keepFit,
            Dictionary<string, int> left)
        {
            p.Followers = members != null ? members.Count : 0;
            foreach (var m in members ?? new List<DoctrineMember>())
            {
                if (m.KitHolder) { p.KitSkipped.Add(m.Id); continue; }   // the apothecary keeps his bag
                p.Soldiers.Add(m.Id);
                // Without a pick, members are only listed as soldiers, with no keep, short or
                // issue tallies.
                if (!p.HasPick) continue;

                // Anyone already ordered the pick waits out his current order.
                if (m.OrderedPrimary == p.Pick.Id)
                {
                    p.AlreadyRight.Add(m.Id);
                    continue;
                }

                // a man already carrying something that is a better fit is left alone:
                // re-ordering him would trade a rifle he is standing with for the same one
                // out of a crate
                if (keepFit && !double.IsNaN(m.CurrentRange) && m.CurrentRange > 0 &&
                    Math.Abs(m.CurrentRange - ideal) <= Math.Abs(p.Pick.Range - ideal))
                { p.AlreadyRight.Add(m.Id); continue; }

                // a support man whose weapon reaches the standoff keeps it when the pick
                // falls short of it
                if (keepFit && p.Position == SquadPosition.Support &&
                    p.Pick.Range < ideal && m.CurrentRange >= ideal)
                { p.AlreadyRight.Add(m.Id); continue; }

                // An id absent from the tally counts as zero and becomes a shortfall.
                if (!left.TryGetValue(p.Pick.Id, out int stocked)) stocked = 0;
                if (stocked <= 0) { p.Shortfall++; p.Short.Add(m.Id); continue; }
                p.IssueTo.Add(m.Id);
                // Decrements the shared tally, so later members and later groups see the unit as
                // gone.
                left[p.Pick.Id] = stocked - 1;
            }
        }

        /// <summary>Rounds to lay out for one man: a magazine, plus the spares.</summary>
        public static int RoundsFor(int magazineSize, int spareMagazines)
            => Math.Max(1, magazineSize) * (1 + Math.Max(0, spareMagazines));

        /// <summary>The per-position orders are what will actually happen, so the panel
        ///    must say those, not just the catch-all squad order.</summary>
        public static string Summary(DoctrinePlan p, Func<string, string> label = null)
        {
            if (p == null) return "";
            var parts = new List<string>();
            // The catch-all line is shown when it has followers or when there are no billet plans,
            // so a plan never summarises to nothing.
            if (p.Followers > 0 || p.PositionPlans.Count == 0) parts.Add(SummaryOf(p, label));
            foreach (var sub in p.PositionPlans)
                parts.Add(sub.Position + ": " + SummaryOf(sub, label));
            return string.Join("\n", parts);
        }

        static string SummaryOf(DoctrinePlan p, Func<string, string> label)
        {
            if (!p.HasPick) return "nothing in stock fits — members keep what they carry";
            var bits = new List<string> { (label != null ? label(p.Pick.Id) : p.Pick.Id) + " → " + p.IssueTo.Count };
            if (p.AlreadyRight.Count > 0) bits.Add(p.AlreadyRight.Count + " keep");
            if (p.Shortfall > 0) bits.Add(p.Shortfall + " short");
            if (p.KitSkipped.Count > 0) bits.Add(p.KitSkipped.Count + " on kit");
            // Singular only at exactly one: "1 spare mag", "0 spare mags".
            bits.Add(p.SpareMagazines + " spare mag" + (p.SpareMagazines == 1 ? "" : "s"));
            return string.Join(" · ", bits);
        }
    }

    /// <summary>The automatic side of Kit: the re-arm that used to begin with pressing
    ///    Re-arm.</summary>
    public static class AutoMaintainPolicy
    {
        public const double IntervalGameHours = 1.0;

        /// <summary>One run per game hour, and never mid-fight. No previous run always runs —
        ///    that is the first one after a load.</summary>
        public static bool Due(bool enabled, bool inCombat, double lastRunGameHours, double nowGameHours)
        {
            // A NaN clock never runs. A NaN last run always runs, provided the policy is enabled
            // and there is no combat.
            if (!enabled || inCombat || double.IsNaN(nowGameHours)) return false;
            // With the last run at 3.0, a clock of 3.9 is not due and 4.0 is. If the clock has
            // gone back, the gap is negative and nothing runs until the clock passes the old time
            // plus an hour.
            return double.IsNaN(lastRunGameHours) || nowGameHours - lastRunGameHours >= IntervalGameHours;
        }

        /// <summary>Something would actually move. Without this the mod says "has re-armed"
        ///    when nothing was issued.</summary>
        public static bool Worthwhile(DoctrinePlan p)
            => p != null && ((p.HasPick && p.IssueTo.Count > 0)
                || p.PositionPlans.Any(g => g.HasPick && g.IssueTo.Count > 0));
    }
}
