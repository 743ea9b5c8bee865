using System;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace RankAndFile;

// Rank and File's own pointer handling: the mouse modifiers, the UI-safe drag box, the
// hotkey guard, and the squad-to-key binder.
//
// RAF keeps its own drag trace, armed ONLY from the game's own press event, and finishes
// the box off either the game's own release or its own sample of the button going up
// (a release over UI) — whichever comes first.
//
// A finished box replaces the selection; a held SHIFT adds to it instead.
internal static class SquadInput
{
    /// <summary>
    /// Pixels in viewport coordinates. A press that moves 8 or less before the button goes up stays
    /// a click, and its release is left to the game.
    /// </summary>
    const float DragThreshold = 8f;

    /// <summary>
    /// _armed means the game's press was seen. _dragging becomes true only once the pointer passes
    /// the threshold, and only a drag ever draws or finishes a box.
    /// </summary>
    static bool _armed, _dragging;
    static Vector2 _start;
    static CanvasLayer? _layer;
    static Panel? _box;

    // Once-per-session diagnostics — every declined action logs why, once.
    static readonly HashSet<string> _logged = new(StringComparer.Ordinal);

    /// <summary>
    /// Select-all runs before the drag update. Any exception is logged and swallowed, so the next
    /// tick still runs.
    /// </summary>
    internal static void Tick()
    {
        try
        {
            if (SquadTunables.SelectAll) HandleSelectAllHotkey();
            UpdateDrag();
        }
        catch (Exception e) { Log.Warn($"[squad] tick error: {e.Message}"); }
    }

    /// <summary>
    /// Ctrl+A — select every player human on the colony.
    /// And the hotkey guard: typing in a text field owns the keyboard, so Ctrl+A inside the
    /// rename line means select-all-of-the-field and never reaches the game.
    /// </summary>
    static bool _selectAllLatch;

    /// <summary>
    /// The latch is held on while a text field has focus. If focus leaves with Ctrl+A still down,
    /// select-all waits for the keys to be released and pressed again.
    /// </summary>
    static void HandleSelectAllHotkey()
    {
        if (TypingInTextField())
        {
            if (Input.IsPhysicalKeyPressed(Key.Ctrl) && Input.IsPhysicalKeyPressed(Key.A))
                Once("focus.ctrla", "Ctrl+A declined — a text field has focus, so the field's own select-all wins");
            _selectAllLatch = true;
            return;
        }

        bool down = Input.IsPhysicalKeyPressed(Key.Ctrl) && Input.IsPhysicalKeyPressed(Key.A);
        // Edge-triggered: it fires once per press, not on every tick the combo stays held.
        if (down && !_selectAllLatch)
        {
            _selectAllLatch = true;
            Selection.Clear();
            foreach (Human h in SquadControl.PlayerHumans())
                Selection.Select(h);
        }
        else if (!down)
            _selectAllLatch = false;
    }

    /// <summary>
    /// A control group bound to a squad — a squad is addressable without anyone hunting for
    /// its captain.
    /// </summary>
    internal static void SelectControlGroup(int k, bool additive)
    {
        SquadRoster? roster = SquadControl.Roster;
        if (roster == null) return;
        SquadRecord? squad = roster.ByHotkey(k);
        if (squad == null)
        {
            // Group 10 is the zero key, so it is shown as 0.
            Once("switcher.unbound",
                $"Ctrl+{(k == 10 ? 0 : k)} — no squad is bound to that control group");
            return;
        }

        // The selection is cleared only after a squad is found, so an unbound key leaves it
        // untouched.
        if (!additive) Selection.Clear();
        // Member ids that match no current player human are skipped without notice.
        var members = new HashSet<string>(squad.MemberIds, StringComparer.Ordinal);
        foreach (Human h in SquadControl.PlayerHumans())
            if (members.Contains(RankAndFileMod.IdOf(h)))
                Selection.Select(h);
    }

    /// <summary>
    /// Bind the selected squad to the control group — one squad, one group; rebinding moves
    /// it. A selection spanning squads binds nothing and says so.
    /// </summary>
    internal static void AssignControlGroup(int k)
    {
        SquadRoster? roster = SquadControl.Roster;
        if (roster == null) return;
        var squads = new List<SquadRecord>();
        foreach (Human h in Selection.Entities.OfType<Human>())
        {
            SquadRecord? s = roster.SquadOf(RankAndFileMod.IdOf(h));
            // Selected humans with no squad are ignored, so a selection of one squad plus
            // unsquadded colonists still binds.
            if (s != null && !squads.Contains(s)) squads.Add(s);
        }
        string group = "Ctrl+" + (k == 10 ? 0 : k);
        if (squads.Count == 0)
        {
            ColonistBar.Flash($"Select a squad member first, then Alt+{(k == 10 ? 0 : k)}");
            return;
        }
        if (squads.Count > 1)
        {
            ColonistBar.Flash($"That selection spans {squads.Count} squads - select one squad to bind it");
            return;
        }
        // The previous holder is read before binding so the message can name the squad that lost
        // the group.
        SquadRecord? was = roster.ByHotkey(k);
        roster.BindHotkey(squads[0].Id, k);
        string msg = $"{squads[0].Name} is now {group}" +
                     (was != null && was.Id != squads[0].Id ? $" ({was.Name} no longer has it)" : "");
        ColonistBar.Flash(msg);
        Log.Info("[squad] control group: " + msg);
    }

    internal static void Once(string key, string message)
    {
        try
        {
            // HashSet.Add is false for a repeated key, so every later call with that key stays
            // silent.
            if (!_logged.Add(key)) return;
            Log.Info($"[squad] {message}. (logged once per session)");
        }
        catch { }
    }

    /// <summary>
    /// Is a text field the keyboard's owner right now? True when the viewport's focus owner
    /// is a LineEdit or TextEdit.
    /// </summary>
    internal static bool TypingInTextField()
    {
        try
        {
            Node3D? main = GameRoot.MainNode;
            if (main == null) return false;
            Control? owner = main.GetViewport().GuiGetFocusOwner();
            return owner is LineEdit || owner is TextEdit;
        }
        catch { return false; }
    }

    internal static void ArmDrag()
    {
        Node3D? main = GameRoot.MainNode;
        if (main == null || !SquadTunables.DragBox) return;
        _armed = true;
        _dragging = false;
        // The start point uses the same viewport space as UnprojectPosition and the overlay, so
        // box and hit test agree.
        _start = main.GetViewport().GetMousePosition();
        Once("drag.arm", "box-drag armed from the game's own press event — the UI-safe path is live");
    }

    static void UpdateDrag()
    {
        if (!_armed) return;
        Node3D? main = GameRoot.MainNode;
        if (main == null) { CancelDrag("the scene root went away mid-drag"); return; }
        Vector2 now = main.GetViewport().GetMousePosition();

        // The button went up without the game's own release reaching us.
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            // The button is up but no release came. Only a real drag completes. A click-sized
            // press is dropped so the game's own click handling stands.
            if (_dragging)
            {
                Once("drag.lostrelease",
                    "a drag finished on the LOST-RELEASE path — the release landed on UI, and the press was latched in the world, so the box completed");
                FinishBox(now);
            }
            else
                CancelDrag("a press was consumed elsewhere before it became a drag");
            // Disarmed on both paths, so one press never finishes two boxes.
            _armed = false;
            return;
        }

        // Still held: past the threshold it becomes a drag, and the box is redrawn each tick.
        if (!_dragging && _start.DistanceTo(now) > DragThreshold) _dragging = true;
        if (_dragging) ShowBox(_start, now);
    }

    internal static void CancelDrag(string reason)
    {
        if (_armed || _dragging)
            Once("drag.cancel:" + reason, $"an in-flight box-drag was cancelled — {reason}");
        _armed = false;
        _dragging = false;
        HideBox();
    }

    /// <summary>
    /// The game's own release callback, re-pointed: if OUR drag is running, RAF finishes
    /// the box and reports the release as consumed; otherwise the release passes on
    /// untouched. Returning true tells the caller to SKIP the original.
    /// </summary>
    internal static bool ConsumeReleaseIfDragging()
    {
        // Not a drag: disarm so the tick does not later cancel it, and let the game handle the
        // click.
        if (!_dragging) { _armed = false; return false; }
        Node3D? main = GameRoot.MainNode;
        // With no scene root the box collapses to the start point.
        FinishBox(main != null ? main.GetViewport().GetMousePosition() : _start);
        _armed = false;
        return true;
    }

    static void FinishBox(Vector2 end)
    {
        // The drag state is cleared and the box hidden before the camera check, so a missing
        // camera still ends the drag.
        _dragging = false;
        HideBox();
        Camera3D? camera = CameraManager.Main;
        if (camera == null) return;
        // Expand normalises any drag direction. For example, start (300,200) and end (100,50) give
        // position (100,50), size (200,150).
        var box = new Rect2(_start, Vector2.Zero).Expand(end);
        // A held SHIFT adds the boxed humans to the current selection instead of replacing it.
        bool keepWorld = Input.IsPhysicalKeyPressed(Key.Shift);
        if (!keepWorld) Selection.Clear();
        foreach (Human h in SquadControl.PlayerHumans())
            if (box.HasPoint(camera.UnprojectPosition(h.PositionWorld)))
                Selection.Select(h);
    }

    // A thin translucent red rectangle, mouse-transparent so it never steals the release
    // it is drawn under.
    static void EnsureOverlay()
    {
        // Built once and reused for every later drag.
        if (_box != null) return;
        Node3D? main = GameRoot.MainNode;
        if (main == null) return;
        _layer = new CanvasLayer { Layer = 128 };
        _box = new Panel { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.757f, 0.153f, 0.176f, 0.12f),
            BorderColor = new Color(0.886f, 0.231f, 0.196f, 0.95f),
        };
        style.SetBorderWidthAll(1);
        _box.AddThemeStyleboxOverride("panel", style);
        _layer.AddChild(_box, false, Node.InternalMode.Disabled);
        // The add is deferred so the scene tree is not changed while it may be busy.
        main.CallDeferred(Node.MethodName.AddChild, _layer);
    }

    static void ShowBox(Vector2 a, Vector2 b)
    {
        EnsureOverlay();
        if (_box == null) return;
        // Min and Abs keep the size positive when dragging up or left.
        _box.Position = new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        _box.Size = new Vector2(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        _box.Visible = true;
    }

    static void HideBox()
    {
        if (_box != null) _box.Visible = false;
    }
}

// Ctrl+1..9/0 — select a squad by its control group (Shift adds to the selection),
// Alt+1..9/0 — bind the selected squad to one. 10 is the zero key. Keys are PHYSICAL;
// the latch remembers a consumed combo so its release is marked handled as well, and
// Ctrl+Alt together does nothing.
[HarmonyPatch(typeof(KeyInput), "_UnhandledKeyInput")]
internal static class Raf_SquadSwitcherPatch
{
    /// <summary>
    /// Indexed 1..10. Slot 0 is unused because DigitOf returns 0 for any non-digit.
    /// </summary>
    static readonly bool[] _latch = new bool[11];

    static void Prefix(KeyInput __instance, InputEvent __0)
    {
        try
        {
            if (__0 is not InputEventKey key) return;
            int k = DigitOf(key.PhysicalKeycode);
            if (k == 0) return;
            if (key.IsReleased())
            {
                // Only the release of a combo that was consumed is swallowed. Releases of plain
                // digits reach the game.
                if (!_latch[k]) return;
                _latch[k] = false;
                __instance.GetViewport().SetInputAsHandled();
                return;
            }
            // Key repeat does not re-fire a select or bind.
            if (key.Echo) return;
            // A plain digit clears its latch and goes to the game untouched.
            if (!key.CtrlPressed && !key.AltPressed) { _latch[k] = false; return; }
            _latch[k] = true;
            // The combo is marked handled before the guards below, so Ctrl or Alt with a digit
            // never reaches the game, even when no action runs.
            __instance.GetViewport().SetInputAsHandled();
            if (World.Active?.ActiveMap == null || KeyInput.LockInput || SquadInput.TypingInTextField()) return;
            if (key.CtrlPressed && key.AltPressed) return;
            if (key.AltPressed) SquadInput.AssignControlGroup(k);
            else SquadInput.SelectControlGroup(k, key.ShiftPressed);
        }
        catch (Exception e) { SquadInput.Once("switcher.error", $"switcher error: {e.Message}"); }
    }

    /// <summary>
    /// Returns 1..9 for Key1..Key9 by offset from Key0, 10 for Key0, and 0 otherwise.
    /// </summary>
    static int DigitOf(Key key)
    {
        if (key == Key.Key0) return 10;
        if (key < Key.Key1 || key > Key.Key9) return 0;
        return (int)(key - Key.Key0);
    }
}

// Tab: next colonist in danger (Shift+Tab walks backwards).
[HarmonyPatch(typeof(KeyInput), "_UnhandledKeyInput")]
internal static class Raf_DangerCyclePatch
{
    static void Prefix(KeyInput __instance, InputEvent __0)
    {
        try
        {
            if (__0 is not InputEventKey key || key.PhysicalKeycode != Key.Tab || !key.Pressed || key.Echo) return;
            if (key.AltPressed) return;                 // Alt+Tab must reach the OS
            // The guards come before SetInputAsHandled, so Tab still reaches the game with no map,
            // locked input, or a focused text field.
            if (World.Active?.ActiveMap == null || KeyInput.LockInput || SquadInput.TypingInTextField()) return;
            __instance.GetViewport().SetInputAsHandled();
            if (key.CtrlPressed) ColonistBar.ToggleHidden();    // Ctrl+Tab: hide/unhide the party bar
            else ColonistBar.CycleDanger(key.ShiftPressed);
        }
        catch (Exception e) { SquadInput.Once("danger.error", $"next-in-danger key error: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(KeyInput), "_UnhandledKeyInput")]
internal static class Raf_EscapeClosesRafWindow
{
    static bool Prefix(KeyInput __instance, InputEvent __0)
    {
        try
        {
            if (__0 is not InputEventKey key || key.PhysicalKeycode != Key.Escape || key.Echo) return true;
            // With none of these windows open, or while typing, the original handler runs.
            if (!(FieldManualWindow.IsOpen || UnitHistoryWindow.IsOpen || SquadRosterPanel.IsOpen
                  || CaptainSheet.IsOpen || SquadPanel.IsOpen || ColonistBar.CardOpen)
                || SquadInput.TypingInTextField()) return true;
            // Both press and release are consumed, but only the release closes. Exactly one window
            // closes per Escape, in this order.
            if (key.IsReleased())
            {
                if (FieldManualWindow.IsOpen) FieldManualWindow.Close();
                else if (UnitHistoryWindow.IsOpen) UnitHistoryWindow.Close();
                else if (SquadRosterPanel.IsOpen) SquadRosterPanel.Close();
                else if (CaptainSheet.IsOpen)
                {
                    // A true result from EscapePopup means it dealt with Escape, and the sheet
                    // stays open.
                    if (CaptainSheet.EscapePopup == null || !CaptainSheet.EscapePopup()) CaptainSheet.Close();
                }
                else if (SquadPanel.IsOpen) SquadPanel.Close();
                else ColonistBar.CloseCardPublic();
            }
            __instance.GetViewport().SetInputAsHandled();
            return false;
        }
        catch (Exception e)
        {
            SquadInput.Once("escape.error", $"escape handler error: {e.Message}");
            // On error the game's own Escape handling runs.
            return true;
        }
    }
}

[HarmonyPatch(typeof(Hotkey), "_UnhandledInput")]
internal static class Raf_HotkeyTypingGuard
{
    static bool Prefix(InputEvent __0)
    {
        // Returning false skips the game's hotkeys. Non-key events and errors always pass through.
        try { return __0 is not InputEventKey || !SquadInput.TypingInTextField(); }
        catch { return true; }
    }
}

// Ctrl+A is select-all; without this the camera would also pan on its A key. The A key
// is held back from camera movement while Ctrl is physically down.
[HarmonyPatch(typeof(CameraFrameCommand), nameof(CameraFrameCommand.HandleCameraMovement))]
internal static class Raf_CameraCtrlAFix
{
    static bool Prefix(InputEvent __0)
    {
        try
        {
            if (__0 is InputEventKey key && key.PhysicalKeycode == Key.A
                && Input.IsPhysicalKeyPressed(Key.Ctrl))
                return false;
        }
        catch (Exception e) { Log.Warn($"[squad] camera fix error: {e.Message}"); }
        return true;
    }
}

[HarmonyPatch(typeof(MouseMode), nameof(MouseMode.OnLeftMouseHeld))]
internal static class Raf_LeftPressPatch
{
    // The game's own press callback; only select mode arms the drag.
    static void Postfix(MouseMode __instance)
    {
        try
        {
            if (__instance is not MouseModeSelect) return;
            SquadInput.ArmDrag();
        }
        catch (Exception e) { Log.Warn($"[squad] left-press error: {e.Message}"); }
    }
}

// Leaving select mode cancels any in-flight drag.
[HarmonyPatch(typeof(MouseModeSelect), nameof(MouseModeSelect.Terminate))]
internal static class Raf_SelectModeTerminatePatch
{
    static void Postfix()
    {
        try { SquadInput.CancelDrag("the game left select mode with the button still down"); }
        catch (Exception e) { Log.Warn($"[squad] terminate cancel error: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(MouseModeSelect), nameof(MouseModeSelect.OnLeftMouseReleased))]
internal static class Raf_LeftReleasePatch
{
    static bool Prefix()
    {
        try
        {
            // False skips the game's release handler, because the box already set the selection.
            if (SquadInput.ConsumeReleaseIfDragging()) return false;
        }
        catch (Exception e) { Log.Warn($"[squad] left-release error: {e.Message}"); }
        return true;
    }
}
