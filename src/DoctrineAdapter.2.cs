using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;

namespace RankAndFile;

/// <summary>
/// Doctrines, the game-facing half: turn the pure planner's decision into what a
/// soldier is carrying. "Apply doctrine" issues the squad's doctrine from the
/// STOCKPILE: a weapon to each soldier whose loadout does not already say it, and
/// the doctrine's armour to each body that has room for it.
/// </summary>
internal static class DoctrineAdapter
{
    /// <summary>The weapon decs spawned on the active map, counted.</summary>
    public static List<WeaponCandidate> AvailableWeapons()
    {
        var tally = new Dictionary<string, WeaponCandidate>();   // dec name → candidate
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return new List<WeaponCandidate>();

            // Each weapon entity adds one to its dec's count, so Available is the number of copies
            // on the map.
            foreach (var w in map.GetSpawnedEntities<Weapon>())
            {
                var dec = w?.WeaponDec;
                if (dec == null || string.IsNullOrEmpty(dec.DecName)) continue;
                // WeaponCandidate is copied back after the increment, which works whether it is a
                // struct or a class.
                if (tally.TryGetValue(dec.DecName, out var c)) c.Available++;
                else c = new WeaponCandidate(dec.DecName, dec.Range, 1);
                tally[dec.DecName] = c;
            }
        }
        catch (Exception ex) { Log.Warn("[doctrine] weapon scan failed: " + ex.Message); }
        return tally.Values.ToList();
    }

    /// <summary>Read every MEMBER's current weapon into the planner's vote (read-only).
    /// Also hands back the pawns it read, keyed by id — the apply path writes through
    /// THESE instances, so it touches exactly the bodies the plan saw.
    /// </summary>
    internal static List<DoctrineMember> MembersOf(SquadRecord squad,
        Func<string, Human> pawnById, Dictionary<string, Human> byId = null)
    {
        var members = new List<DoctrineMember>();
        foreach (var id in squad.MemberIds)
        {
            Human pawn = null;
            // Ids that fail to resolve are left out of the plan and of byId, so nothing is later
            // applied to them.
            try { pawn = pawnById(id); } catch { }
            if (pawn == null) continue;
            if (byId != null) byId[id] = pawn;
            string cur = null; double curRange = double.NaN;
            try
            {
                // the loadout's primary weapon first; the inventory's primary weapon
                // is a fallback for the range only
                var w = pawn.Loadout?.PrimaryWeapon?.Weapon
                     ?? pawn.Inventory?.PrimaryWeapon?.WeaponDec;   // fall back to the older scheme
                // Only the loadout's weapon counts as the ordered primary; the inventory weapon
                // contributes only its range.
                cur = pawn.Loadout?.PrimaryWeapon?.Weapon?.DecName;
                if (w != null) curRange = w.Range;
            }
            catch { }
            // a soldier on kit is a supply matter, not a doctrine one — the planner
            // is told so it leaves him be
            members.Add(new DoctrineMember { Id = id, OrderedPrimary = cur,
                KitHolder = KitAdapter.PrimaryIsKit(pawn), CurrentRange = curRange });
        }
        return members;
    }

    /// <summary>The plan for a squad RIGHT NOW — the squad panel's preview line (read-only).</summary>
    public static DoctrinePlan Preview(SquadRecord squad, Func<string, Human> pawnById)
        => PlanFor(squad, MembersOf(squad, pawnById), AvailableWeapons(), AvailableApparel());

    /// <summary>The resolved doctrine for a squad
    /// (see <see cref="DoctrineResolver"/>; the resolution rules are tested THERE).</summary>
    internal static EffectiveDoctrine EffectiveOf(SquadRecord squad)
        => DoctrineResolver.Resolve(squad, Book);

    /// <summary>
    /// The plan for a squad given its members — ONE place the planner's inputs get
    /// assembled, so the preview and the apply cannot drift apart. A custom
    /// doctrine plans through the exact-weapon path; a builtin through
    /// the range-suit path.
    /// </summary>
    internal static DoctrinePlan PlanFor(SquadRecord squad, IList<DoctrineMember> members,
        IEnumerable<WeaponCandidate> weapons, IEnumerable<ApparelCandidate> apparel)
    {
        var eff = EffectiveOf(squad);
        if (!eff.IsCustom)
            return DoctrinePlanner.Plan(eff.Builtin, members, weapons, apparel);
        return DoctrinePlanner.PlanCustom(eff.Custom, members, weapons, apparel);
    }

    /// <summary>
    /// Issue the squad's doctrine: settle the pick among the stockpile's weapons, then
    /// hand each member whose loadout does not already say it that weapon, overriding
    /// whatever the spawn picked. Every member carrying the pick then gets the
    /// planner's per-soldier round count (see <see cref="DoctrinePlanner.RoundsFor"/>).
    /// Kit men skipped.
    /// </summary>
    /// <returns>Count of loadouts actually changed (0 leaves the decision readable).</returns>
    public static int ApplyToSquad(SquadRecord squad, Func<string, Human> pawnById,
        out string report)
    {
        report = "";
        if (squad == null || pawnById == null) return 0;
        var eff = EffectiveOf(squad);
        var byId = new Dictionary<string, Human>(StringComparer.Ordinal);
        // No apparel is passed because this path issues only weapons, and byId is filled so writes
        // reach the same pawns the plan read.
        var plan = PlanFor(squad, MembersOf(squad, pawnById, byId), AvailableWeapons(), null);
        if (!plan.HasPick)
        {
            report = eff.Name + ": "
                + (eff.IsCustom && !string.IsNullOrEmpty(eff.Custom.Weapon)
                    ? eff.Custom.Weapon + " is not in the stockpile"
                    : eff.IsCustom ? "names no weapon" : "nothing in the stockpile to issue")
                + " — the squad keeps what it is carrying.";
            return 0;
        }

        WeaponDec dec = null;
        // A failed dec lookup is logged, and the code then falls through to the null check below.
        try { dec = Dec.Database<WeaponDec>.Get(plan.Pick.Id); }
        catch (Exception ex) { Log.Warn("[doctrine] dec lookup failed for " + plan.Pick.Id + ": " + ex.Message); }
        if (dec == null)
        {
            report = eff.Name + ": picked " + plan.Pick.Id + " but its dec would not resolve.";
            return 0;
        }

        int changed = 0, skipped = 0, roundsUpdated = 0;
        // The round count is computed once per pick and is the same for every member.
        int rounds = dec.Ammo != null   // dec-sized: a weapon without ammo gets no round count
            ? DoctrinePlanner.RoundsFor(dec.MagazineSize, plan.SpareMagazines) : 0;
        // Members already carrying the pick are also visited so their round count is brought into
        // line.
        foreach (var id in plan.IssueTo.Concat(plan.AlreadyRight))
        {
            // the EXACT pawn the plan saw
            if (!byId.TryGetValue(id, out var pawn) || pawn.Loadout == null) { skipped++; continue; }
            try
            {
                if (plan.IssueTo.Contains(id))
                {   // TWO steps: add the weapon with its default ammo, then set the
                    // round count below
                    pawn.Loadout.AddWeaponWithDefaultAmmo(dec, WeaponSlot.Primary);
                    changed++;
                }
                // the round count CONVERGES every run — not only on a fresh issue: a
                // stack already at the planned size is left alone, but whatever
                // else is there now is the plan's to lower or raise to suit THIS weapon.
                if (rounds > 0 && pawn.Loadout.PrimaryWeapon != null
                 && pawn.Loadout.PrimaryWeapon.Weapon == dec
                 && pawn.Loadout.PrimaryWeapon.Quantity != rounds)
                { pawn.Loadout.PrimaryWeapon.Quantity = rounds; roundsUpdated++; }
            }
            catch (Exception ex) { skipped++; Log.Warn("[doctrine] loadout write failed for " + id + ": " + ex.Message); }
        }

        report = eff.Name + ": issue " + dec.DecName
            + " (range " + plan.Pick.Range.ToString("0")
                + (eff.IsCustom ? ", custom" : ", ideal " + DoctrineCatalog.Get(eff.Builtin).IdealRange.ToString("0"))
                + ", " + plan.Pick.Available + " in stock) — "
            + changed + " loadout(s) changed"
            + (plan.Shortfall > 0 ? ", " + plan.Shortfall + " left as they are (not enough in stock)" : "")
            + (plan.KitSkipped.Count > 0 ? ", " + plan.KitSkipped.Count + " on kit" : "")
            + (rounds > 0 ? ", " + rounds + " rounds each (" + plan.SpareMagazines + " spare mags, "
                + roundsUpdated + " updated)" : "")
            + (skipped > 0 ? ", " + skipped + " skipped" : "") + ".";
        // Only weapon swaps are counted here; round-count changes are reported but not returned.
        return changed;
    }

    // ---- apparel doctrines -------------------------------------------

    /// <summary>The protection figure of a garment, for callers outside this class.</summary>
    internal static double ProtectionOfPublic(ApparelDec dec) => ProtectionOf(dec);

    /// <summary>One protection figure from a garment's own Coverage × ArmorValue grid.</summary>
    private static double ProtectionOf(ApparelDec dec)
    {
        double v = 0;
        try
        {
            if (dec.ArmorCoverage == null) return 0;
            // Protection is the sum of ArmorValue × Coverage over the grid; for example, 10 × 0.5
            // + 4 × 1 = 9.
            foreach (var c in dec.ArmorCoverage) v += c.ArmorValue * c.Coverage;
        }
        catch { }
        return v;
    }

    private static double MassOf(ApparelDec dec)
    {
        try
        {
            if (dec.BaseStats == null) return 0;
            foreach (var kv in dec.BaseStats)
                if (kv.Key != null && kv.Key.DecName == "Mass") return kv.Value;
        }
        catch { }
        return 0;
    }

    private static int LayerMaskOf(ApparelDec dec)
    {
        int m = 0;
        // Each layer sets the bit at its enum value, so a garment on layers 0 and 2 gives mask 5.
        try { if (dec.Layers != null) foreach (var l in dec.Layers) m |= 1 << (int)l; }
        catch { }
        return m;
    }

    /// <summary>The wearable decs spawned on the active map, counted.</summary>
    public static List<ApparelCandidate> AvailableApparel()
    {
        var tally = new Dictionary<string, ApparelCandidate>();
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return new List<ApparelCandidate>();
            foreach (var a in map.GetSpawnedEntities<Apparel>())
            {
                var dec = a?.ApparelDec;
                if (dec == null || string.IsNullOrEmpty(dec.DecName)) continue;
                if (tally.TryGetValue(dec.DecName, out var c)) c.Available++;
                else c = new ApparelCandidate(
                    dec.DecName, ProtectionOf(dec), MassOf(dec), LayerMaskOf(dec), 1);
                tally[dec.DecName] = c;
            }
        }
        catch (Exception ex) { Log.Warn("[doctrine] apparel scan failed: " + ex.Message); }
        return tally.Values.ToList();
    }

    /// <summary>
    /// Fit the squad's armour: whatever the doctrine's gear list asks for that is in the
    /// stockpile, onto every member's body that does not already have a layer-compatible
    /// garment (the adapter checks ConflictsWith first — the layer logic is the game's own).
    /// </summary>
    public static int ApplyApparelToSquad(SquadRecord squad, Func<string, Human> pawnById,
        out string report)
    {
        report = "";
        if (squad == null || pawnById == null) return 0;
        var eff = EffectiveOf(squad);
        var stock = AvailableApparel();
        // wanted gear, resolved against the stockpile (names without stock are skipped):
        // builtin ladders read the kit's protection; customs name pieces outright
        var picked = eff.IsCustom
            ? DoctrinePlanner.PlanCustom(eff.Custom, null, null, stock).Outfit
                .Select(id => stock.First(c => c.Id == id)).ToList()
            : ApparelDoctrine.PickOutfit(eff.Builtin, stock);
        if (picked.Count == 0)
        {
            report = eff.Name + ": "
                + (eff.IsCustom
                    ? (eff.Custom.Outfit.Count == 0 ? "names no armour" : "none of its armour is in the stockpile")
                    : "nothing in the stockpile worth its weight (" + stock.Count + " apparel type(s) seen)")
                + " — the squad keeps what it is wearing.";
            return 0;
        }
        var wanted = new List<KeyValuePair<ApparelDec, int>>();
        foreach (var c in picked)
        {
            ApparelDec dec = null;
            try { dec = Dec.Database<ApparelDec>.Get(c.Id); }
            catch (Exception ex) { Log.Warn("[doctrine] apparel dec lookup failed for " + c.Id + ": " + ex.Message); }
            if (dec != null) wanted.Add(new KeyValuePair<ApparelDec, int>(dec, c.Available));
        }
        if (wanted.Count == 0)
        {
            report = eff.Name + ": picked " + picked.Count + " garment(s) but none of their decs would resolve.";
            return 0;
        }

        // the stockpile is finite: each garment issues at most its stock's worth across
        // the squad, and the report says how many went short
        var remaining = new int[wanted.Count];
        // The remaining counts start at the stock totals and are shared across the whole squad, in
        // member order, so members earlier in the list are served first.
        for (int w = 0; w < wanted.Count; w++) remaining[w] = wanted[w].Value;
        int issued = 0, short_ = 0, full = 0, skipped = 0;
        foreach (var id in squad.MemberIds)
        {
            Human pawn = null;
            try { pawn = pawnById(id); } catch { }
            if (pawn == null || pawn.Loadout == null || pawn.Loadout.Outfit == null) { skipped++; continue; }
            for (int gi = 0; gi < wanted.Count; gi++)
            {
                var dec = wanted[gi].Key;
                try
                {
                    // A member already wearing this garment counts toward "already" and uses up no
                    // stock.
                    if (pawn.Loadout.Outfit.Contains(dec)) { full++; continue; }
                    bool clash = false;
                    foreach (var worn in pawn.Loadout.Outfit)
                        if (worn != null && dec.ConflictsWith(worn)) { clash = true; break; }
                    // A layer conflict leaves the current garment in place, and the member counts
                    // as skipped for this piece.
                    if (clash) { skipped++; continue; }   // a clobbered layer keeps its occupant (input preservation)
                    // The clash check runs before the stock check, so a member who could not wear
                    // the piece is never reported as short.
                    if (remaining[gi] <= 0) { short_++; continue; }
                    pawn.Loadout.AddApparelToOutfit(dec);
                    remaining[gi]--;
                    issued++;
                }
                catch (Exception ex) { skipped++; Log.Warn("[doctrine] outfit write failed for " + id + ": " + ex.Message); }
            }
        }
        var names = new List<string>();
        foreach (var kv in wanted) names.Add(kv.Key.DecName);
        report = eff.Name + ": issue " + string.Join(" + ", names)
            + " — " + issued + " garment(s) issued"
            + (full > 0 ? ", " + full + " already asked for" : "")
            + (short_ > 0 ? ", " + short_ + " short in the stockpile" : "")
            + (skipped > 0 ? ", " + skipped + " skipped" : "") + ".";
        return issued;
    }

    /// <summary>The player's doctrine book — the wizard mounts the game's save bridge
    /// on this, the same way every other order book persists.</summary>
    internal static DoctrineBook Book = new DoctrineBook();
}
