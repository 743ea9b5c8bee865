using System;

namespace RankAndFile;

/// <summary>
/// Pure geometry for near-miss detection, split out so the derivation can be unit-tested
/// without the engine.
/// </summary>
public static class NearMissPolicy
{
    public const double Radius = 2.0;        // outer band: well off-centre yet still close
    public const double BodyRadius = 0.45;   // humanoid body-width cylinder
    public const double ChestHeight = 1.1;   // ~chest height (agent origin is at the feet)
    public const double ReferenceDamage = 20.0; // intensity reference

    /// <summary>Distance from (px,py,pz) to segment A(ax,ay,az)→B(bx,by,bz), and the
    /// unclamped lerp factor of the closest point on the line (0 = A, 1 = B).</summary>
    public static (double Dist, double T) Closest(
        double ax, double ay, double az,
        double bx, double by, double bz,
        double px, double py, double pz)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var dz = bz - az;
        var lenSq = (dx * dx) + (dy * dy) + (dz * dz);
        // For a zero-length segment (A ≈ B), t is 0 and the distance is measured to A.
        var t = lenSq <= 1e-12
            ? 0.0
            : (((px - ax) * dx) + ((py - ay) * dy) + ((pz - az) * dz)) / lenSq;
        // The distance uses the clamped point, but the returned T is unclamped, so callers can
        // tell a closest point past either end.
        var tc = t < 0.0 ? 0.0 : (t > 1.0 ? 1.0 : t);
        var cx = ax + (dx * tc) - px;
        var cy = ay + (dy * tc) - py;
        var cz = az + (dz * tc) - pz;
        return (Math.Sqrt((cx * cx) + (cy * cy) + (cz * cz)), t);
    }

    // The closest point must lie strictly inside the segment, and the distance inside the
    // band between body width and the outer radius.
    public static bool IsNearMiss(double dist, double t) => t > 0.0 && t < 1.0 && dist >= BodyRadius && dist <= Radius;

    /// <summary>Falls from 1.0 at body width to 0.4 at the outer radius, scaled by damage
    /// against the reference (clamped to [0.5, 2.0]).</summary>
    public static double Intensity(double dist, double damage)
    {
        // The falloff span uses the literal 2.0, the same value as Radius. Dist 0.45 gives 1.0,
        // dist 1.225 gives 0.7, and dist 2.0 or more gives 0.4.
        var tail = 1.0 - (0.6 * Math.Max(0.0, Math.Min(1.0, (dist - BodyRadius) / (2.0 - BodyRadius))));
        // Damage 10 gives 0.5, 20 gives 1.0, and 60 is clamped to 2.0. Zero, negative or NaN
        // damage counts as 1.0.
        var dmg = double.IsNaN(damage) || damage <= 0.0 ? 1.0 : Math.Max(0.5, Math.Min(2.0, damage / ReferenceDamage)); // NaN guard: NaN passes through Max/Min
        return tail * dmg;
    }
}
