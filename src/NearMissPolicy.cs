using System;

namespace RankAndFile;

/// <summary>
/// Whether a round came close enough to its target to count as a near miss — pure geometry,
/// no engine types.
/// </summary>
public static class NearMissPolicy
{
    /// <summary>A round is a near miss only if it passes within this of the target.</summary>
    public const double Radius = 2.0;

    /// <summary>The actor's body radius. A shot passing closer than this could have clipped
    /// him, so it is not a near miss.</summary>
    public const double BodyRadius = 0.45;

    /// <summary>Offset of a hit's collider centre above feet, in metres.</summary>
    public const double ChestHeight = 1.1;

    /// <summary>An intensity multiplier normalises to 1.0 at this damage.</summary>
    public const double ReferenceDamage = 20.0;

    /// <summary>Distance from P to the closest point of the segment A→B, and the unclamped
    /// parameter <c>t</c> of P's projection onto the line (0 at A, 1 at B).</summary>
    public static (double dist, double t) Closest(double ax, double ay, double az,
                                                  double bx, double by, double bz,
                                                  double px, double py, double pz)
    {
        double dx = bx - ax, dy = by - ay, dz = bz - az;
        double len2 = dx * dx + dy * dy + dz * dz;
        // A zero-length segment (A and B within 1e-6) gives t = 0, which IsNearMiss rejects, so it
        // never counts.
        double t = len2 <= 1e-12 ? 0.0
                   : ((px - ax) * dx + (py - ay) * dy + (pz - az) * dz) / len2;
        // Distance is taken to the clamped point, but the unclamped t is returned so callers can
        // tell when the target lies beyond either end.
        double tc = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
        double ex = ax + dx * tc - px, ey = ay + dy * tc - py, ez = az + dz * tc - pz;
        return (Math.Sqrt(ex * ex + ey * ey + ez * ez), t);
    }

    /// <summary>True when a round missed but only just: it came within the radius, but not
    /// close enough to clip him, and its closest approach lies strictly inside the segment.</summary>
    public static bool IsNearMiss(double dist, double t)
        => t > 0.0 && t < 1.0 && dist >= BodyRadius && dist <= Radius;

    /// <summary>The crack's intensity, 0..~2: how close past him, scaled up for a heavier
    /// round.</summary>
    public static double Intensity(double dist, double damage)
    {
        // Proximity runs from 1.0 at the body radius to 0.4 at the outer radius. At 1.225 m it is
        // halfway, giving 0.7.
        double proximity = 1.0 - 0.6 * Math.Max(0.0, Math.Min(1.0, (dist - BodyRadius) / (Radius - BodyRadius)));
        // Weight is damage / 20, clamped to 0.5..2: 40 gives 2.0, 5 gives 0.5, and NaN or ≤ 0
        // gives 1. Intensity therefore lies in 0.2..2.0.
        double weight = double.IsNaN(damage) || damage <= 0.0 ? 1.0
            : Math.Max(0.5, Math.Min(2.0, damage / ReferenceDamage));
        return proximity * weight;
    }
}
