using System;
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;
using Godot;

namespace RankAndFile;

/// <summary>
/// Turns soldiers to the facing that drill and formation ask for. A <see cref="Want"/> is a
/// fixed heading, dropped once he faces it; a <see cref="Follow"/> keeps him facing the way
/// another man does for as long as its condition holds. <see cref="Tick"/> runs every game
/// tick and turns each of them a little, so a turn is seen, not snapped.
/// </summary>
internal static class Facer
{
    /// <summary>Radians turned per tick; a half turn takes about half a second.</summary>
    internal const float TurnPerTick = 0.1f;

    /// <summary>Within this many radians (about 3°) he counts as facing the heading.</summary>
    internal const float Close = 0.05f;

    private sealed class Order
    {
        internal float Heading;
        internal Human Leader;
        internal Func<bool> Keep;
    }

    private static readonly Dictionary<Human, Order> _orders = new();

    /// <summary>Turn him to this heading (yaw, radians), then let him be.</summary>
    internal static void Want(Human human, float facing)
    {
        if (human == null) return;
        _orders[human] = new Order { Heading = facing };
    }

    /// <summary>Keep him facing the way <paramref name="target"/> faces while
    /// <paramref name="keepFollowing"/> holds.</summary>
    internal static void Follow(Human human, Human target, Func<bool> keepFollowing)
    {
        if (human == null || target == null) return;
        _orders[human] = new Order { Heading = target.Rotation.Y, Leader = target, Keep = keepFollowing };
    }

    /// <summary>True while he still has a turn to make.</summary>
    internal static bool IsTurning(Human human)
        => human != null && _orders.TryGetValue(human, out var o)
           && Math.Abs(Difference(human.Rotation.Y, o.Heading)) > Close;

    internal static void Tick()
    {
        if (_orders.Count == 0) return;
        List<Human> done = null;
        foreach (var kv in _orders)
        {
            Human h = kv.Key;
            Order o = kv.Value;
            try
            {
                // A fallen or despawned man, or a follow whose condition lapsed or whose leader is
                // gone, ends the order.
                if (!h.IsSpawned || h.IsDeadOrDowned
                    || (o.Leader != null && (!o.Leader.IsSpawned || o.Leader.IsDeadOrDowned || (o.Keep != null && !o.Keep()))))
                {
                    (done ??= new List<Human>()).Add(h);
                    continue;
                }
                if (o.Leader != null) o.Heading = o.Leader.Rotation.Y;
                // A man on the move faces where he walks; the turn waits until he stops.
                if (h.ActiveTask is TaskMove) continue;
                Vector3 r = h.Rotation;
                float diff = Difference(r.Y, o.Heading);
                if (Math.Abs(diff) <= Close)
                {
                    // A fixed heading is done once reached; a follow stays on for the next turn.
                    if (o.Leader == null) (done ??= new List<Human>()).Add(h);
                    continue;
                }
                r.Y += Math.Clamp(diff, -TurnPerTick, TurnPerTick);
                h.Rotation = r;
            }
            catch (Exception e)
            {
                Log.Warn("[tac] facing dropped for " + RankAndFileMod.IdOf(h) + ": " + e.Message);
                (done ??= new List<Human>()).Add(h);
            }
        }
        if (done != null) foreach (var h in done) _orders.Remove(h);
    }

    /// <summary>The signed shortest turn from one heading to another, in (−π, π].</summary>
    private static float Difference(float from, float to)
        => (float)Math.IEEERemainder(to - from, Math.PI * 2);
}
