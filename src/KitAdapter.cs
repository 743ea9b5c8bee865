namespace RankAndFile;

/// <summary>
/// The game-data side of field kits: deciding which carried dec counts as
/// which kind, how much stock is on the map, and handing the pure
/// <see cref="KitPlanner"/> the facts it needs.
///
/// A dec is matched to a kind by, in order: a dev override naming that exact
/// dec, then the kind matcher over the dec's tags and name. An unmatched dec
/// is left out of that kind's count.
/// </summary>
internal static class KitAdapter
{
    // Dev override: a kind id mapped to a dec name that always counts as that kind.
    internal static readonly System.Collections.Generic.Dictionary<string, string> DevKindOverride =
        new(System.StringComparer.Ordinal);

    static KitKinds.Kind KindOf(string id)
        => System.Linq.Enumerable.FirstOrDefault(KitKinds.All, k => k.Id == id);

    /// <summary>
    /// Does this weapon satisfy <paramref name="k"/>'s slot? Dev override
    /// first, then the dec's tags and name.
    /// </summary>
    internal static bool Matches(KitKinds.Kind k, Ascent.Entities.WeaponDec w)
    {
        if (k == null || w == null) return false;
        // An override only adds a match and never excludes, so the tag and name rule still applies
        // to every other dec.
        if (DevKindOverride.TryGetValue(k.Id, out var dec) && dec == w.DecName) return true;
        var names = System.Linq.Enumerable.Concat(
            System.Linq.Enumerable.Select(
                w.WeaponTags ?? new System.Collections.Generic.List<Ascent.Entities.EquipmentTag>(),
                t => t?.DecName),
            new[] { w.DecName });
        // The trailing flags mark this as a weapon check; the apparel overload passes them the
        // other way round.
        return KitKinds.Matches(k, names, true, false);
    }

    /// <summary>As <see cref="Matches(KitKinds.Kind, Ascent.Entities.WeaponDec)"/>, for apparel.</summary>
    internal static bool Matches(KitKinds.Kind k, Ascent.Entities.ApparelDec a)
    {
        if (k == null || a == null) return false;
        if (DevKindOverride.TryGetValue(k.Id, out var dec) && dec == a.DecName) return true;
        var names = System.Linq.Enumerable.Concat(a.ApparelTags ?? new System.Collections.Generic.List<string>(),
                                                   new[] { a.DecName });
        return KitKinds.Matches(k, names, false, true);
    }

    /// <summary>How many dec TYPES in the game catalogue match a kind —
    /// context for the squad sheet ("3 assaults in the game").</summary>
    internal static int TypesInGame(string kindId)
    {
        var k = KindOf(kindId);
        if (k == null || k.Reserved) return 0;
        var n = 0;
        try
        {
            // This counts catalogue entries, not spawned copies, so one dec type counts once
            // however many are on the map.
            if (k.Weapons) n += System.Linq.Enumerable.Count(Dec.Database<Ascent.Entities.WeaponDec>.List, w => Matches(k, w));
            if (k.Apparel) n += System.Linq.Enumerable.Count(Dec.Database<Ascent.Entities.ApparelDec>.List, a => Matches(k, a));
        }
        catch { /* an unresolvable context just reports 0 */ }
        return n;
    }

    /// <summary>
    /// The kit stock today: copies of each kind's decs spawned on the active
    /// map, counted per kind and dec. Empty when there is no active map.
    /// </summary>
    internal static System.Collections.Generic.List<KitStock> Stock()
    {
        var counts = new System.Collections.Generic.Dictionary<(string kind, string dec), int>();
        try
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return new System.Collections.Generic.List<KitStock>();
            // Reserved kinds are never stocked, matching TypesInGame and Carries, so they never
            // show up as available.
            foreach (var k in System.Linq.Enumerable.Where(KitKinds.All, x => !x.Reserved))
            {
                if (k.Weapons)
                    foreach (var w in map.GetSpawnedEntities<Ascent.Entities.Weapon>())
                        if (w?.WeaponDec != null && Matches(k, w.WeaponDec)) Bump(counts, k.Id, w.WeaponDec.DecName);
                if (k.Apparel)
                    foreach (var a in map.GetSpawnedEntities<Ascent.Entities.Apparel>())
                        if (a?.ApparelDec != null && Matches(k, a.ApparelDec)) Bump(counts, k.Id, a.ApparelDec.DecName);
            }
        }
        catch (System.Exception ex) { Log.Warn("[kit] stock scan failed: " + ex.Message); }
        // Only pairs with at least one copy appear; a kind with nothing on the map has no entry
        // rather than a zero.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(counts, kv =>
            new KitStock { KindId = kv.Key.kind, DecName = kv.Key.dec, Available = kv.Value }));
    }

    static void Bump(System.Collections.Generic.Dictionary<(string, string), int> d, string k, string dec)
    {
        // A missing key leaves c at 0, so the first copy stores 1.
        d.TryGetValue((k, dec), out var c); d[(k, dec)] = c + 1;
    }

    /// <summary>What a member already carries: the kind ids of their weapons
    /// (inventory or loadout-ordered) and outfit.</summary>
    internal static System.Collections.Generic.HashSet<string> Carries(Ascent.Entities.Human h)
    {
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        try
        {
            foreach (var k in KitKinds.All)
            {
                if (k.Reserved) continue;
                if (k.Weapons)
                {
                    var inv1 = h.Inventory?.PrimaryWeapon?.WeaponDec;
                    var inv2 = h.Inventory?.SecondaryWeapon?.WeaponDec;
                    var ord = h.Loadout?.PrimaryWeapon?.Weapon;
                    // A held weapon and the ordered primary both count, so a member whose order
                    // differs from their hand can carry two weapon kinds.
                    if (Matches(k, inv1) || Matches(k, inv2) || Matches(k, ord)) set.Add(k.Id);
                }
                if (k.Apparel)
                {
                    if (h.Inventory != null && System.Linq.Enumerable.Any(h.Inventory.EquippedApparel,
                            a => Matches(k, a?.ApparelDec))) set.Add(k.Id);
                    if (h.Loadout?.Outfit != null && System.Linq.Enumerable.Any(h.Loadout.Outfit,
                            a => Matches(k, a))) set.Add(k.Id);
                }
            }
        }
        catch { /* a member we can't read just carries nothing known */ }
        return set;
    }

    /// <summary>
    /// Does this member's ORDERED primary (the loadout weapon the next battle
    /// starts with, not the copy in hand) count toward a kind?
    /// </summary>
    internal static bool PrimaryIsKit(Ascent.Entities.Human h)
    {
        try
        {
            // Only the loadout primary is read, so a member holding a kit weapon whose order was
            // changed reports false.
            if (h is not { } || h.Loadout?.PrimaryWeapon?.Weapon is not { } ordered) return false;
            return System.Linq.Enumerable.Any(KitKinds.All,
                k => k.Weapons && !k.Reserved && Matches(k, ordered));
        }
        catch { return false; }
    }

    /// <summary>
    /// Apply the plan: write each issue into the member's loadout. Returns
    /// the count issued; per-kind shortfalls are folded into the returned
    /// report.
    /// </summary>
    internal static int Apply(SquadRecord squad,
                              System.Func<string, Ascent.Entities.Human> pawnById,
                              out string report)
    {
        report = "";
        // A null squad or empty kit map returns early with this report and never calls pawnById or
        // scans the map.
        if (squad == null || squad.Kit.Count == 0) { report = "no kit slots set"; return 0; }

        var pool = new System.Collections.Generic.List<KitMember>();
        var pawns = new System.Collections.Generic.Dictionary<string, Ascent.Entities.Human>(System.StringComparer.Ordinal);
        foreach (var id in squad.MemberIds)
        {
            Ascent.Entities.Human h = null;
            try { h = pawnById(id); } catch { }
            // Members who cannot be resolved are left out of the pool, so the planner never issues
            // to them and they count toward no kind.
            if (h == null) continue;
            pawns[id] = h;
            pool.Add(new KitMember { Id = id, IsLeader = id == squad.CaptainId, Carries = Carries(h) });
        }

        var issues = KitPlanner.Plan(pool, squad.Kit, Stock(), out var shortfall);
        int issued = 0;
        foreach (var iss in issues)
        {
            try
            {
                var h = pawns[iss.PawnId];
                // An issue whose kind id is not in KitKinds.All throws here; the catch below logs
                // it and the loop moves on to the next issue.
                if (KindOf(iss.KindId).Weapons)
                {
                    var dec = Dec.Database<Ascent.Entities.WeaponDec>.Get(iss.DecName);
                    // A dec name missing from the database or a member with no loadout is skipped
                    // without counting toward issued and without a log line.
                    if (dec == null || h.Loadout == null) continue;
                    h.Loadout.AddWeaponWithDefaultAmmo(dec, Ascent.Entities.WeaponSlot.Primary);
                }
                else
                {
                    var dec = Dec.Database<Ascent.Entities.ApparelDec>.Get(iss.DecName);
                    if (dec == null || h.Loadout?.Outfit == null) continue;
                    h.Loadout.AddApparelToOutfit(dec);
                }
                issued++;
                Log.Info("[kit] " + squad.Name + ": " + iss.PawnId + " ← " + iss.DecName + " (" + iss.KindId + ")");
            }
            catch (System.Exception ex) { Log.Warn("[kit] issue failed for " + iss.PawnId + ": " + ex.Message); }
        }

        var parts = new System.Collections.Generic.List<string>();
        if (issued > 0) parts.Add(issued + " issued");
        foreach (var kv in shortfall)
            parts.Add(kv.Value + " " + (KindOf(kv.Key)?.Label ?? kv.Key).ToLowerInvariant() + " short");
        // This shows when nothing was issued and nothing is short.
        if (parts.Count == 0) parts.Add("already kitted");
        report = squad.Name + " kit: " + string.Join(" · ", parts);
        return issued;
    }

    /// <summary>Presence for the sheet: (carrying, target, stock available).
    /// The target is explicit number or, for "all", the squad roster.</summary>
    internal static (int carrying, int target, int available) Status(
        SquadRecord squad, string kindId,
        System.Func<string, Ascent.Entities.Human> pawnById, System.Collections.Generic.List<KitStock> stock)
    {
        var raw = squad.Kit.TryGetValue(kindId, out var n) ? n : 0;
        // -1 means "all": the target follows the roster size, and any explicit number is capped at
        // it, so 7 on a five-member squad gives a target of 5.
        var target = raw == -1 ? squad.MemberIds.Count
                   : System.Math.Min(raw, squad.MemberIds.Count);
        int carrying = 0;
        foreach (var id in squad.MemberIds)
        {
            Ascent.Entities.Human h = null;
            try { h = pawnById(id); } catch { }
            if (h != null && Carries(h).Contains(kindId)) carrying++;
        }
        // This sums map copies across every dec of the kind (the stock available), not dec types.
        var available = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(stock, s => s.KindId == kindId), s => s.Available);
        // This works out to the carrying count itself, so a member above target still shows, e.g.
        // 5 carrying against a target of 3 reports 5, not 3.
        return (System.Math.Min(carrying, System.Math.Max(target, carrying)), target, available);
    }
}
