using System.Collections.Generic;

namespace RankAndFile;

/// <summary>
/// A threat's position and whether the pawn has line of sight to it.
/// </summary>
public struct ThreatView
{
    public Pos At;
    public bool HasLos;

    public ThreatView(Pos at, bool hasLos)
    {
        At = at;
        HasLos = hasLos;
    }
}

/// <summary>The Ambush shoot-gate. All distances planar (x/z).</summary>
public static class AmbushGate
{
    /// <summary>
    /// Is any threat the pawn can see inside the kill zone? Threats without line of
    /// sight do not count. killRange is the stance's engage band.
    /// </summary>
    public static bool AnyInKillZone(Pos pawn, IReadOnlyList<ThreatView> threats, double killRange)
    {
        // A null list or a non-positive range means nothing can be in the kill zone, so Ambush
        // keeps holding fire.
        if (threats == null || killRange <= 0) return false;
        // Compares squared planar distances, so no square root is taken. A range of 6 gives r2 =
        // 36.
        var r2 = killRange * killRange;
        for (int i = 0; i < threats.Count; i++)
        {
            // Threats that cannot be seen never release the ambush, however close they are.
            if (!threats[i].HasLos) continue;
            if (threats[i].At.PlanarDistanceSq(pawn) <= r2) return true;
        }
        return false;
    }

    /// <summary>True only for Ambush with no seen threat in the kill zone. All other
    /// stances never hold fire.</summary>
    public static bool ShouldHoldFire(Stance stance, Pos pawn, IReadOnlyList<ThreatView> threats, double killRange)
    {
        // Only Ambush can hold fire. Every other stance returns false before the threat list is
        // read.
        if (stance != Stance.Ambush) return false;   // non-Ambush stances never hold fire
        return !AnyInKillZone(pawn, threats, killRange);
    }

    /// <summary>The Ambush kill range is the stance's engage range.</summary>
    public static double KillRangeFor(Stance stance) => StanceCatalog.Get(stance).EngageRange;
}
