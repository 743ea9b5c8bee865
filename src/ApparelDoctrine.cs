using System.Collections.Generic;

namespace RankAndFile;

/// <summary>
/// A piece of apparel reduced to the facts doctrine scoring needs.
/// Plain strings/ints — no game type.
/// </summary>
public struct ApparelCandidate
{
    public string Id;          // dec id
    public double Protection;  // defensive value
    public double Burden;      // mass
    public int LayerMask;      // claimed-layer bits
    public int Available;      // pieces in stock

    public ApparelCandidate(string id, double protection, double burden, int layerMask, int available)
    {
        Id = id; Protection = protection; Burden = burden; LayerMask = layerMask; Available = available;
    }
}

/// <summary>
/// The pure decision: a pawn's apparel from a doctrine's shopping list. No decs,
/// no Inventory — the caller supplies the candidates. Every method is a plain
/// input to output.
/// </summary>
public static class ApparelDoctrine
{
    /// <summary>
    /// Burden weight is the only axis that differs between doctrines — protection is
    /// doctrine-agnostic. Marksman weighs burden heavily, Breach barely at all.
    /// </summary>
    public static double BurdenCost(Doctrine d)
    {
        // Any doctrine not listed falls to the moderate weight, so a new doctrine still gets a
        // score.
        switch (d)
        {
            case Doctrine.Marksman: return 0.30; // burden weighted heavily
            case Doctrine.Breach:   return 0.02; // near-zero burden cost
            default:                return 0.15; // moderate default
        }
    }

    /// <summary>Doctrine score for one candidate: protection - burden * cost.</summary>
    public static double Score(Doctrine d, ApparelCandidate c) => c.Protection - c.Burden * BurdenCost(d);

    /// <summary>
    /// The outfit: candidates scored for the doctrine, best first, then greedily packed
    /// on non-overlapping LayerMask. Ties break deterministically (score, then Id) so
    /// the same inputs always yield the same outfit.
    /// </summary>
    /// <param name="doctrine">The active doctrine.</param>
    /// <param name="candidates">Offered pieces.</param>
    /// <param name="layersAlreadyClaimed">Mask the caller has already used; those bits are skipped.</param>
    public static List<ApparelCandidate> PickOutfit(
        Doctrine doctrine, IEnumerable<ApparelCandidate> candidates, int layersAlreadyClaimed = 0)
    {
        var outfit = new List<ApparelCandidate>();
        if (candidates == null) return outfit;

        var scored = new List<ApparelCandidate>();
        // Pieces with no id, no stock or no layer bits are dropped, as are pieces scoring zero or
        // less. An empty input gives an empty outfit.
        foreach (var c in candidates)
            if (!string.IsNullOrEmpty(c.Id) && c.Available > 0 && c.LayerMask != 0 && !(Score(doctrine, c) <= 0))
                scored.Add(c);

        // Protection 10 and burden 20 score 10 - 20*0.30 = 4 for Marksman and 10 - 20*0.02 = 9.6
        // for Breach, so the same piece ranks differently by doctrine.
        scored.Sort((a, b) =>
        {
            double sa = Score(doctrine, a), sb = Score(doctrine, b);
            if (sa != sb) return sb.CompareTo(sa);                    // higher score first
            // Ordinal id order settles equal scores, so the result does not depend on input order.
            return string.CompareOrdinal(a.Id, b.Id);                 // deterministic tie-break
        });

        // Layers the caller has already claimed block any candidate that overlaps them.
        int claimed = layersAlreadyClaimed;
        foreach (var c in scored)
        {
            // The packing is greedy. A higher-scored piece that spans two layers can shut out two
            // lower pieces that would have fit together.
            if ((c.LayerMask & claimed) != 0) continue;               // layer already taken
            outfit.Add(c);
            claimed |= c.LayerMask;
        }
        return outfit;
    }
}
