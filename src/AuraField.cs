using System.Collections.Generic;

namespace RankAndFile;

/// <summary>A world position; distances are planar (x, z).</summary>
public struct Pos
{
    public double X;
    public double Y;
    public double Z;

    public Pos(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// Height (Y) is ignored, so pawns on different floors at the same x/z count as touching.
    /// </summary>
    public double PlanarDistanceSq(Pos o)
    {
        var dx = X - o.X;
        var dz = Z - o.Z;
        return dx * dx + dz * dz;
    }
}

/// <summary>A pawn id and its position.</summary>
public struct AuraCandidate
{
    public string Id;
    public Pos At;

    public AuraCandidate(string id, Pos at)
    {
        Id = id;
        At = at;
    }
}

/// <summary>One rank's aura radius and its consumer trait.</summary>
public sealed class AuraSpec
{
    public double Radius;
    public string TraitDecName;
    public int Tier;
    public AuraSpec() { }
}

/// <summary>Aura radius and tier per captain rank.</summary>
public static class AuraSpecs
{
    public const string UnderCommandDec = "RankAndFile_UnderCommand";

    /// <summary>Perk id that widens a ranked captain's aura.</summary>
    public const string FieldCommanderPerk = "field_cmdr";

    /// <summary>
    /// Effective aura for a captain: radius and tier by rank; unranked or unknown
    /// ranks get zero. A ranked captain holding the field_cmdr perk gets +3 radius.
    /// </summary>
    public static AuraSpec For(CaptainRecord rec)
    {
        double radius;
        int tier;
        // A null record is treated as the default rank and falls to the zero-radius case.
        switch (rec != null ? rec.Rank : default(Rank))
        {
            case Rank.Corporal:       radius = 3.5; tier = 1; break;
            case Rank.Sergeant:       radius = 4.5; tier = 1; break;
            case Rank.StaffSergeant:  radius = 5.0; tier = 1; break;
            case Rank.Lieutenant:     radius = 5.5; tier = 2; break;
            case Rank.Captain:        radius = 7.0; tier = 2; break;
            case Rank.Commander:      radius = 9.0; tier = 3; break;
            default:                  radius = 0.0; tier = 0; break;
        }
        // Only ranked captains get the bonus. A corporal with field_cmdr reaches 3.5 + 3 = 6.5.
        if (rec != null && radius > 0.0 && rec.PerkIds.Contains(FieldCommanderPerk))
        {
            radius += 3.0;
        }
        return new AuraSpec { Radius = radius, TraitDecName = UnderCommandDec, Tier = tier };
    }
}

/// <summary>Which pawns entered or left an aura versus the previous scan.</summary>
public sealed class AuraResult
{
    public readonly List<string> Enter = new List<string>();
    public readonly List<string> Leave = new List<string>();
    public readonly HashSet<string> InAura = new HashSet<string>();
}

/// <summary>Planar aura membership and its diff against the previous scan.</summary>
public static class AuraField
{
    /// <summary>
    /// Every candidate other than the captain within <paramref name="radius"/> of
    /// the captain (planar). Empty for a non-positive radius.
    /// </summary>
    public static HashSet<string> Members(
        string captainId, Pos captainAt, double radius, IEnumerable<AuraCandidate> candidates)
    {
        var set = new HashSet<string>();
        if (radius <= 0 || candidates == null) return set;
        var r2 = radius * radius;
        foreach (var c in candidates)
        {
            // The captain is never a member of his own aura.
            if (c.Id == null || c.Id == captainId) continue;
            if (captainAt.PlanarDistanceSq(c.At) <= r2) set.Add(c.Id);
        }
        return set;
    }

    /// <summary>
    /// Diff desired membership against applied state. Pure: no trait writes.
    /// </summary>
    public static AuraResult Diff(ICollection<string> current, ICollection<string> previous)
    {
        // A null current set makes every previous id leave. A null previous set makes every
        // current id enter.
        var result = new AuraResult();
        if (current != null)
        {
            foreach (var id in current)
            {
                result.InAura.Add(id);
                if (previous == null || !previous.Contains(id))
                    result.Enter.Add(id);
            }
        }
        if (previous != null)
        {
            foreach (var id in previous)
            {
                if (current == null || !current.Contains(id))
                    result.Leave.Add(id);
            }
        }
        return result;
    }

    /// <summary>Aura membership for one captain diffed against the previous scan.</summary>
    public static AuraResult Resolve(
        string captainId, Pos captainAt, double radius, IEnumerable<AuraCandidate> candidates,
        ICollection<string> previouslyInAura)
        => Diff(Members(captainId, captainAt, radius, candidates), previouslyInAura);
}
