using System.Collections.Generic;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Godot;

namespace RankAndFile;

/// <summary>
/// Temporary in-place patrol path picking: left-click on a tile queues a world point (up to
/// <see cref="MaxPoints"/>), right-click cancels, Escape cancels. The mode ends by itself when
/// the officer is dead, downed or no longer spawned.
/// </summary>
internal sealed class PatrolMouseMode : MouseModeAction
{
    internal readonly Human Officer;
    internal const int MaxPoints = 8;

    internal readonly List<Vector3> Points = new();

    internal PatrolMouseMode(Human officer) : base("Patrol point")
    {
        Officer = officer;
        AllowEmpty = false;
        HighlightHoveredTile = true;
    }

    public override void OnLeftMouseReleased()
    {
        // Beyond 8 points, clicks are ignored and only logged.
        if (Points.Count >= MaxPoints)
        {
            Log.Info($"Patrol: {MaxPoints} points is the most — the Patrol key to set out.");
            return;
        }

        // Clicks off any tile add nothing.
        if (!TryGetPointerTile(out var tile) || tile is null) return;
        Points.Add(tile.Coordinates.ToWorldSpace());
        // Setting out is suggested only from the second point on.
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
        // True reports Escape as handled by this mode.
        return true;
    }

    public override void Update()
    {
        base.Update();
        // Checked every update, so the mode ends mid-pick if the officer falls or despawns, and
        // the picked points go with it.
        if (Officer is null || Officer.IsDeadOrDowned || !Officer.IsSpawned)
            Mouse.ResetMode();
    }

    internal static PatrolMouseMode PickingFor(Human officer)
    {
        // Null unless the active mode is a patrol pick for this officer.
        if (Mouse.ActiveMode is not PatrolMouseMode pm || pm.Officer != officer) return null;
        return pm;
    }
}
