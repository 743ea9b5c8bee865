using System;
using System.Collections.Generic;
using System.Linq;

namespace RankAndFile;

/// <summary>
/// Perk sharing through a captain's aura: each influenced pawn receives the
/// aura-capable perks of the highest captain governing him, as rank-scaled traits.
/// </summary>
public static class PerkAura
{
    /// <summary>The fraction of a perk's effect a rank shares through its aura.</summary>
    public static double Share(Rank r)
    {
        switch (r)
        {
            case Rank.Corporal:      return 0.2;
            case Rank.Sergeant:      return 0.3;
            case Rank.StaffSergeant: return 0.4;
            case Rank.Lieutenant:    return 0.5;
            case Rank.Captain:       return 0.7;
            case Rank.Commander:     return 1.0;
            default:                 return 0.0;
        }
    }

    /// <summary>The trait dec name for a perk shared at a rank; null if the perk has no aura stats or the rank shares nothing.</summary>
    public static string DecName(PerkNode perk, Rank r)
    {
        // Perks without aura stats and ranks with no share produce no trait, and a null result is
        // skipped by callers.
        if (perk == null || perk.AuraStats.Length == 0 || Share(r) <= 0) return null;
        const string perkPrefix = "RankAndFile_Perk_";
        // "RankAndFile_Perk_Steady" at Sergeant becomes "RankAndFile_PerkAura_Steady_Sergeant".
        // Without that prefix, the perk id is used as the stem.
        var stem = perk.TraitDecName.StartsWith(perkPrefix)
            ? perk.TraitDecName.Substring(perkPrefix.Length)
            : perk.Id;
        return "RankAndFile_PerkAura_" + stem + "_" + r;
    }

    /// <summary>A multiplier scaled toward 1 by the share.</summary>
    public static double Scaled(double mult, double share) => 1.0 + (mult - 1.0) * share;

    /// <summary>
    /// Desired perk-aura traits per pawn. A pawn is governed by the highest-ranking
    /// captain whose aura reaches him; a captain who outranks that captain himself
    /// is not governed. Perks the pawn already holds are not shared to him.
    /// </summary>
    public static Dictionary<string, HashSet<string>> Desired(
        IEnumerable<(CaptainRecord Rec, IEnumerable<string> Inside)> auras,
        Func<string, CaptainRecord> recordOf = null)
    {
        var owner = new Dictionary<string, CaptainRecord>(StringComparer.Ordinal);
        foreach (var (rec, inside) in auras ?? Enumerable.Empty<(CaptainRecord, IEnumerable<string>)>())
        {
            if (rec == null || inside == null || Share(rec.Rank) <= 0) continue;
            foreach (var id in inside)
            {
                if (id == null || id == rec.AgentId) continue;
                var self = recordOf?.Invoke(id);
                // A pawn who is himself a sharing captain and outranks this captain is never
                // governed by it.
                if (self != null && Share(self.Rank) > 0 && Outranks(self, rec)) continue;   // he outranks this captain
                // Only the top captain governs, so an overlapping lower aura never stacks its
                // perks.
                if (!owner.TryGetValue(id, out var current) || Outranks(rec, current))
                    owner[id] = rec;
            }
        }

        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var kv in owner)
        {
            var self = recordOf?.Invoke(kv.Key);
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var perkId in kv.Value.PerkIds)
            {
                // A perk the pawn already holds is not shared to him again.
                if (self != null && self.PerkIds.Contains(perkId)) continue;   // already holds it
                var name = DecName(PerkCatalog.Get(perkId), kv.Value.Rank);
                if (name != null) names.Add(name);
            }
            // Pawns left with nothing to share are omitted, so their old traits fall into the
            // remove list.
            if (names.Count > 0) result[kv.Key] = names;
        }
        return result;
    }

    /// <summary>Rank order first, then level, then agent id (ordinal) as a deterministic tie-break.</summary>
    public static bool Outranks(CaptainRecord a, CaptainRecord b)
    {
        int byRank = RankInfo.Order(a.Rank).CompareTo(RankInfo.Order(b.Rank));
        if (byRank != 0) return byRank > 0;
        if (a.Level != b.Level) return a.Level > b.Level;
        // Equal rank and level are ordered by ordinal id, so exactly one of two captains outranks
        // the other.
        return string.CompareOrdinal(a.AgentId, b.AgentId) < 0;
    }

    /// <summary>The (pawn, trait) pairs to add and to remove to turn <paramref name="have"/> into <paramref name="want"/>.</summary>
    public static (List<(string, string)> AddList, List<(string, string)> RemoveList) Diff(
        Dictionary<string, HashSet<string>> want, Dictionary<string, HashSet<string>> have)
    {
        var add = new List<(string, string)>();
        var remove = new List<(string, string)>();
        foreach (var kv in want)
        {
            foreach (var name in kv.Value)
            {
                if (!have.TryGetValue(kv.Key, out var held) || !held.Contains(name))
                    add.Add((kv.Key, name));
            }
        }
        foreach (var kv in have)
        {
            foreach (var name in kv.Value)
            {
                if (!want.TryGetValue(kv.Key, out var wanted) || !wanted.Contains(name))
                    remove.Add((kv.Key, name));
            }
        }
        return (add, remove);
    }
}
