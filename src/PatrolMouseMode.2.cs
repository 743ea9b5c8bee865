/*
 * Collects a patrol route for one officer as a mouse mode: each left click on a tile adds that
 * tile's world position, up to eight points. Right-click, Escape, or losing the officer resets the
 * mouse mode and ends picking. PickingFor lets callers find the active mode for a given officer
 * and read its points.
 */
using System.Collections.Generic;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Godot;

namespace RankAndFile;

/// <summary>
/// Pick the squad's patrol route: up to eight points, one click each. Right-click or
/// Escape cancels; the mode ends if the officer is lost.
/// </summary>
internal sealed class PatrolMouseMode : MouseModeAction
{
    internal readonly Human Officer;
    internal readonly List<Vector3> Points = new();
    internal const int MaxPoints = 8;

    internal PatrolMouseMode(Human officer)
        : base("Patrol point")
    {
        Officer = officer;
        AllowEmpty = false;
        HighlightHoveredTile = true;
    }

    public override void OnLeftMouseReleased()
    {
        // Once eight points are held, further clicks only log a hint; no point is replaced.
        if (Points.Count >= MaxPoints)
        {
            Log.Info($"Patrol: {MaxPoints} points is the most — the Patrol key to set out.");
            return;
        }
        // A click that resolves to no tile adds nothing.
        if (!TryGetPointerTile(out TileData? tile) || tile == null)
        {
            return;
        }
        Points.Add(tile.Coordinates.ToWorldSpace());
        // From the second point on, the message also says how to set out.
        Log.Info($"Patrol: point {Points.Count}" + (Points.Count >= 2 ? " — the Patrol key to set out." : "."));
    }

    public override void OnRightMouseReleased()
    {
        Mouse.ResetMode();
        Log.Info("Patrol cancelled — nothing spent.");
    }

    public override bool OnEscapePressed()
    {
        Mouse.ResetMode();
        return true;
    }

    public override void Update()
    {
        base.Update();
        // Checked every frame, so a null, dead, downed or despawned officer ends picking.
        if (Officer == null || Officer.IsDeadOrDowned || !Officer.IsSpawned)
        {
            Mouse.ResetMode();
        }
    }

    internal static PatrolMouseMode? PickingFor(Human officer)
    {
        // Null when another mode is active or this one belongs to a different officer.
        return Mouse.ActiveMode is PatrolMouseMode m && m.Officer == officer ? m : null;
    }
}
