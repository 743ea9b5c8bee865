using System;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Godot;

namespace RankAndFile;

/// <summary>
/// The Fall Back order's point pick: left-click on a tile marks where the party falls back to
/// and casts the order, right-click or Escape cancels. The mode ends by itself when the
/// officer is dead, downed or no longer spawned.
/// </summary>
internal sealed class FallBackMouseMode : MouseModeAction
{
    internal readonly Human Officer;
    private readonly Action<Human, Vector3?> _onPicked;

    internal FallBackMouseMode(Human officer, Action<Human, Vector3?> onPicked) : base("Fall back point")
    {
        Officer = officer;
        _onPicked = onPicked;
        AllowEmpty = false;
        HighlightHoveredTile = true;
    }

    public override void OnLeftMouseReleased()
    {
        // Clicks off any tile mark nothing, and the pick stays open.
        if (!TryGetPointerTile(out var tile) || tile is null) return;
        // The mode is closed before the cast, so the pick is over even if the cast is refused.
        Mouse.ResetMode();
        _onPicked?.Invoke(Officer, tile.Coordinates.ToWorldSpace());
    }

    public override void OnRightMouseReleased()
    {
        Mouse.ResetMode();
        Log.Info("Fall Back cancelled — nothing spent.");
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
        if (Officer is null || Officer.IsDeadOrDowned || !Officer.IsSpawned)
            Mouse.ResetMode();
    }

    /// <summary>True while the active mode is a fall-back pick for this officer.</summary>
    internal static bool PickingFor(Human officer)
        => Mouse.ActiveMode is FallBackMouseMode fm && fm.Officer == officer;
}
