using System;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;

namespace RankAndFile
{
    /// <summary>
    /// Reads the game: what doctrines mean, what the stockpile holds, what a squad's standard
    /// gear would be.
    /// </summary>
    internal static class DoctrineAdapter
    {
        /// <summary>The book the menu edits.</summary>
        internal static DoctrineBook Book = new DoctrineBook();
        /// <summary>
        /// What weapons are spawned on the active map right now, with how many of each. A weapon
        /// whose dec is not ranged is marked melee. Returns an empty list off the ground or when
        /// nothing is available.
        /// </summary>
        public static List<WeaponCandidate> AvailableWeapons()
        {
            // Keyed by dec name, so every spawned copy of one dec adds to a single candidate.
            var tally = new Dictionary<string, WeaponCandidate>();
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return new List<WeaponCandidate>();
                foreach (var entity in map.GetSpawnedEntities<Weapon>())
                {
                    var dec = entity?.WeaponDec;
                    // Entities without a dec or a dec name are left out of the count entirely.
                    if (dec == null || string.IsNullOrEmpty(dec.DecName)) continue;
                    WeaponCandidate c;
                    // WeaponCandidate is a struct, so the increment changes only this local copy
                    // until it is stored back below.
                    if (tally.TryGetValue(dec.DecName, out c)) { c.Available++; }
                    else
                    {
                        c = new WeaponCandidate(dec.DecName, dec.Range, 1);
                        // The dec's own ranged flag decides melee.
                        c.Melee = !dec.IsRanged;
                    }
                    // Stores the copy back on every hit; without this each dec would stay at an
                    // Available of 1.
                    tally[dec.DecName] = c;
                }
            }
            catch (Exception e)
            {
                // A failure mid-scan still returns whatever was tallied before it.
                Log.Warn("[doctrine] weapon scan failed: " + e.Message);
            }
            return tally.Values.ToList();
        }

        /// <summary>
        /// The squad's living members as planner input: position, which gun it carries, whether
        /// its primary is kit, and what it is already out to fetch. A caller that passes
        /// <paramref name="byId"/> gets the looked-up pawns back in it.
        /// </summary>
        internal static List<DoctrineMember> MembersOf(SquadRecord squad,
                                                       Func<string, Human> pawnById,
                                                       Dictionary<string, Human> byId = null)
        {
            var members = new List<DoctrineMember>();
            foreach (var id in squad.MemberIds)
            {
                Human m = null;
                // A lookup that throws is treated like a missing pawn: the member is left out of
                // the plan and out of byId.
                try { m = pawnById(id); } catch { }
                if (m == null) continue;
                if (byId != null) byId[id] = m;
                // The carried decs: the loadout's primary, else the inventory's primary in hand.
                string primaryDec = null;
                // NaN stands for "no ranged gun carried", which includes holding only a melee
                // weapon.
                double carriedRange = double.NaN;
                bool fetching = false;
                try
                {
                    var carried = m.Loadout?.PrimaryWeapon?.Weapon;
                    if (carried == null && m.Inventory?.PrimaryWeapon != null)
                        carried = m.Inventory.PrimaryWeapon.WeaponDec;
                    // OrderedPrimary comes from the loadout alone; the inventory fallback above
                    // feeds only CurrentRange.
                    primaryDec = m.Loadout?.PrimaryWeapon?.Weapon?.DecName;
                    if (carried != null && carried.IsRanged) carriedRange = carried.Range;
                    // True when the loadout names a primary the inventory does not hold, empty
                    // hands included: loadout "X" with no inventory primary gives true.
                    fetching = primaryDec != null && primaryDec != m.Inventory?.PrimaryWeapon?.WeaponDec?.DecName;
                }
                catch { }
                members.Add(new DoctrineMember
                {
                    Id = id,
                    OrderedPrimary = primaryDec,
                    KitHolder = KitAdapter.PrimaryIsKit(m),
                    CurrentRange = carriedRange,
                    Position = squad.PositionOf(id),
                    Fetching = fetching
                });
            }
            return members;
        }

        /// <summary>Plans only - changes nothing.</summary>
        public static DoctrinePlan Preview(SquadRecord squad, Func<string, Human> pawnById)
        {
            // Preview plans with apparel; ApplyToSquad passes null apparel and plans weapons only.
            return PlanFor(squad, MembersOf(squad, pawnById, null), AvailableWeapons(), AvailableApparel());
        }

        /// <summary>
        /// The squad's effective doctrine, resolved fresh against the book every call.
        /// </summary>
        internal static EffectiveDoctrine EffectiveOf(SquadRecord squad)
        {
            return DoctrineResolver.Resolve(squad, Book);
        }

        internal static DoctrinePlan PlanFor(SquadRecord squad, IList<DoctrineMember> members,
                                             IEnumerable<WeaponCandidate> weapons,
                                             IEnumerable<ApparelCandidate> apparel)
        {
            var eff = EffectiveOf(squad);
            if (!eff.IsCustom)
                return DoctrinePlanner.Plan(eff.Builtin, members, weapons, apparel);
            return DoctrinePlanner.PlanCustom(eff.Custom, members, weapons, apparel);
        }

        /// <summary>
        /// Plans the doctrine for the squad's main group and each position group and ISSUES FROM
        /// THE STOCKPILE: each soldier who needs it is handed the pick, and their carried rounds
        /// are set to that group's spare-magazine count. <paramref name="report"/> carries one
        /// line per group.
        /// </summary>
        public static int ApplyToSquad(SquadRecord squad, Func<string, Human> pawnById,
                                       out string report, string onlyMember = null)
        {
            report = "";
            if (squad == null || pawnById == null) return 0;

            var eff = EffectiveOf(squad);
            // One pawn lookup per member, handed to both the plan and the issue below.
            var byId = new Dictionary<string, Human>(StringComparer.Ordinal);
            // byId is filled during planning and reused by IssueGroup, so a member missing from it
            // is counted as skipped there.
            var plan = PlanFor(squad, MembersOf(squad, pawnById, byId), AvailableWeapons(), null);
            var lines = new List<string>();
            int changed = 0;
            SquadPosition? only = onlyMember == null ? (SquadPosition?)null : squad.PositionOf(onlyMember);

            // A single member goes through the main group only when no position group covers them;
            // otherwise the main group is issued when it has followers or there are no position groups.
            if (only.HasValue ? plan.PositionPlans.All(p => p.Position != only.Value)
                : plan.Followers > 0 || plan.PositionPlans.Count == 0)
            {
                changed += IssueGroup(plan, eff.Name,
                    eff.IsCustom ? ", custom"
                                 : ", ideal " + DoctrineCatalog.Get(eff.Builtin).IdealRange.ToString("0"),
                    eff.IsCustom && !string.IsNullOrEmpty(eff.Custom.Weapon) ? eff.Custom.Weapon + " is not in the stockpile"
                        : eff.IsCustom ? "names no weapon" : "nothing in the stockpile to issue",
                    byId, onlyMember, lines);
            }

            foreach (var g in plan.PositionPlans)
            {
                if (only.HasValue && g.Position != only.Value) continue;
                // Position groups report their position's own range, not the doctrine's.
                changed += IssueGroup(g, g.DoctrineName, ", ideal " + PositionGear.IdealRange(g.Position).Value.ToString("0"),
                                      "nothing in the stockpile to issue", byId, onlyMember, lines);
            }

            report = string.Join(" / ", lines);
            return changed;
        }

        /// <summary>Issues one group and adds one report line for it. A picked gun whose dec will not resolve is reported as such.</summary>
        private static int IssueGroup(DoctrinePlan plan, string name, string rangeNote, string noPick,
                                      Dictionary<string, Human> byId, string onlyMember, List<string> lines)
        {
            WeaponDec chosenDec = null;
            if (plan.HasPick)
            {
                try { chosenDec = Database<WeaponDec>.Get(plan.Pick.Id); }
                catch (Exception e) { Log.Warn("[doctrine] dec lookup failed for " + plan.Pick.Id + ": " + e.Message); }
                // The group still runs: nobody gets a new weapon, but carried rounds are still
                // set.
                if (chosenDec == null) noPick = "picked " + plan.Pick.Id + " but its dec would not resolve";
            }

            int changed = 0, skipped = 0, trimmed = 0;
            foreach (var id in plan.Soldiers)
            {
                if (onlyMember != null && id != onlyMember) continue;
                Human h;
                // A member whose pawn was not found during planning, or who has no loadout, is
                // skipped without any write.
                if (!byId.TryGetValue(id, out h) || h.Loadout == null) { skipped++; continue; }
                try
                {
                    // Only members in IssueTo get the pick; the rest keep their weapon but still
                    // have their rounds set below.
                    if (chosenDec != null && plan.IssueTo.Contains(id))
                    {
                        h.Loadout.AddWeaponWithDefaultAmmo(chosenDec, WeaponSlot.Primary);
                        changed++;
                    }
                    // Set the primary's carried rounds to what the group's spare magazines allow;
                    // a weapon without ammo is left alone.
                    var carried = h.Loadout.PrimaryWeapon;
                    if (carried?.Weapon?.Ammo == null) continue;
                    int ammo = DoctrinePlanner.RoundsFor(carried.Weapon.MagazineSize, plan.SpareMagazines);
                    // Counted only when the value actually changes, so a repeat run reports 0
                    // updated.
                    if (carried.Quantity != ammo) { carried.Quantity = ammo; trimmed++; }
                }
                catch (Exception e)
                {
                    // A write that fails after the weapon was added counts the soldier as both
                    // changed and skipped.
                    skipped++;
                    Log.Warn("[doctrine] loadout write failed for " + id + ": " + e.Message);
                }
            }
            // For a single member, the group totals shrink to 0 or 1 for that member.
            int short1 = onlyMember == null ? plan.Shortfall : (plan.Short.Contains(onlyMember) ? 1 : 0);
            int onKit = onlyMember == null ? plan.KitSkipped.Count : (plan.KitSkipped.Contains(onlyMember) ? 1 : 0);
            lines.Add(name + ": " + (chosenDec != null
                ? "issue " + chosenDec.DecName + " (range " + plan.Pick.Range.ToString("0") + rangeNote
                    + ", " + plan.Pick.Available + " in stock) — " + changed + " loadout(s) changed"
                : noPick + " — keeps what they carry")
                + (short1 > 0 ? ", " + short1 + " left as they are (not enough in stock)" : "")
                + (onKit > 0 ? ", " + onKit + " on kit" : "")
                + ", " + plan.SpareMagazines + " spare mags (" + trimmed + " updated)"
                + (skipped > 0 ? ", " + skipped + " skipped" : "") + ".");
            return changed;
        }

        /// <summary>The protection sum, for other classes.</summary>
        internal static double ProtectionOfPublic(ApparelDec dec) { return ProtectionOf(dec); }

        /// <summary>
        /// Example: pieces with (armour 0.5, coverage 0.8) and (0.3, 0.2) sum to 0.4 + 0.06 = 0.46.
        /// </summary>
        private static double ProtectionOf(ApparelDec dec)
        {
            // The sum of armour value times coverage over every piece the dec covers.
            double v = 0;
            // A null dec or a failing entry is caught: a null dec scores 0, and otherwise the sum
            // so far is returned.
            try
            {
                if (dec.ArmorCoverage == null) return 0;
                foreach (var c in dec.ArmorCoverage) v += c.ArmorValue * c.Coverage;
            }
            catch { /* malformed dec - score what we have */ }
            return v;
        }

        private static double MassOf(ApparelDec dec)
        {
            // The "Mass" base stat.
            try
            {
                // The first entry whose stat is named "Mass" wins; with no such entry the mass is
                // 0.
                if (dec.BaseStats == null) return 0;
                foreach (var kv in dec.BaseStats)
                    if (kv.Key != null && kv.Key.DecName == "Mass") return kv.Value;
            }
            catch { }
            return 0;
        }

        private static int LayerMaskOf(ApparelDec dec)
        {
            // One bit per layer the dec occupies.
            int m = 0;
            try
            {
                if (dec.Layers == null) return 0;
                // Layers with values 1 and 3 give 0b1010 = 10, and a repeated layer sets the same
                // bit. An int shift count is taken modulo 32, so layer values must stay below 32
                // to keep their own bit.
                foreach (var layer in dec.Layers) m |= 1 << (int)layer;
            }
            catch { }
            return m;
        }

        /// <summary>
        /// What apparel is spawned on the active map right now, with how many of each. Returns an
        /// empty list off the ground.
        /// </summary>
        public static List<ApparelCandidate> AvailableApparel()
        {
            var tally = new Dictionary<string, ApparelCandidate>();
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return new List<ApparelCandidate>();
                foreach (var entity in map.GetSpawnedEntities<Apparel>())
                {
                    var dec = entity?.ApparelDec;
                    if (dec == null || string.IsNullOrEmpty(dec.DecName)) continue;
                    ApparelCandidate c;
                    if (tally.TryGetValue(dec.DecName, out c)) { c.Available++; }
                    else { c = new ApparelCandidate(dec.DecName, ProtectionOf(dec), MassOf(dec), LayerMaskOf(dec), 1); }
                    tally[dec.DecName] = c;
                }
            }
            catch (Exception e) { Log.Warn("[doctrine] apparel scan failed: " + e.Message); }
            return tally.Values.ToList();
        }

        /// <summary>
        /// Add the doctrine's outfit to every living squad member's loadout outfit, skipping
        /// pieces already there or that conflict with what is worn, as far as the stockpile
        /// count reaches.
        /// </summary>
        public static int ApplyApparelToSquad(SquadRecord squad, Func<string, Human> pawnById, out string report)
        {
            report = "";
            if (squad == null || pawnById == null) return 0;

            var eff = EffectiveOf(squad);
            var stock = AvailableApparel();
            // A custom outfit is planned with no members or weapons; each outfit id is then
            // matched back to its stock entry to get its count.
            var chosen = eff.IsCustom
                ? DoctrinePlanner.PlanCustom(eff.Custom, null, null, stock).Outfit.Select(
                    id => stock.First(c => c.Id == id)).ToList()
                : ApparelDoctrine.PickOutfit(eff.Builtin, stock, 0);
            if (chosen.Count == 0)
            {
                report = eff.Name + ": "
                    + (eff.IsCustom
                        ? (eff.Custom.Outfit.Count == 0 ? "names no armour" : "none of its armour is in the stockpile")
                        : "nothing in the stockpile worth its weight (" + stock.Count + " apparel type(s) seen)")
                    + " — the squad keeps what it is wearing.";
                return 0;
            }

            var dress = new List<KeyValuePair<ApparelDec, int>>();
            foreach (var piece in chosen)
            {
                ApparelDec dec = null;
                try { dec = Database<ApparelDec>.Get(piece.Id); }
                catch (Exception e)
                {
                    Log.Warn("[doctrine] apparel dec lookup failed for " + piece.Id + ": " + e.Message);
                }
                // An unresolved dec is dropped after its warning, and the other pieces are still
                // issued.
                if (dec != null) dress.Add(new KeyValuePair<ApparelDec, int>(dec, piece.Available));
            }
            if (dress.Count == 0)
            {
                report = eff.Name + ": picked " + chosen.Count + " garment(s) but none of their decs would resolve.";
                return 0;
            }

            // Each piece is issued no more times than the stockpile holds.
            var remainingStock = new int[dress.Count];
            for (int i = 0; i < dress.Count; i++) remainingStock[i] = dress[i].Value;
            int issued = 0, shortOfStock = 0, skipped = 0, alreadyAsked = 0;
            foreach (var id in squad.MemberIds)
            {
                Human h = null;
                try { h = pawnById(id); } catch { }
                // A missing pawn counts once as skipped, not once per piece.
                if (h == null || h.Loadout == null || h.Loadout.Outfit == null) { skipped++; continue; }
                for (int d = 0; d < dress.Count; d++)
                {
                    var piece = dress[d].Key;
                    try
                    {
                        // Checked before the conflict test, so a piece already asked for is
                        // counted as such rather than as skipped.
                        if (h.Loadout.Outfit.Contains(piece)) { alreadyAsked++; continue; }
                        bool collides = false;
                        // The outfit includes pieces added earlier in this loop, so of two chosen
                        // pieces that conflict, a member gets only the first.
                        foreach (var worn in h.Loadout.Outfit)
                        {
                            if (worn != null && piece.ConflictsWith(worn)) { collides = true; break; }
                        }
                        if (collides) { skipped++; continue; }
                        // Stock is checked after the outfit tests, so a member who cannot take the
                        // piece uses none of it.
                        if (remainingStock[d] <= 0) { shortOfStock++; continue; }
                        h.Loadout.AddApparelToOutfit(piece);
                        remainingStock[d]--;
                        issued++;
                    }
                    catch (Exception e)
                    {
                        skipped++;
                        Log.Warn("[doctrine] outfit write failed for " + id + ": " + e.Message);
                    }
                }
            }

            var names = new List<string>();
            foreach (var p in dress) names.Add(p.Key.DecName);
            report = eff.Name + ": issue " + string.Join(" + ", names)
                + " — " + issued + " garment(s) issued"
                + (alreadyAsked > 0 ? ", " + alreadyAsked + " already asked for" : "")
                + (shortOfStock > 0 ? ", " + shortOfStock + " short in the stockpile" : "")
                + (skipped > 0 ? ", " + skipped + " skipped" : "") + ".";
            return issued;
        }
    }
}
