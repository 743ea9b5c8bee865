// Stand-in for the game's engine layer (namespace Ascent.Engine): settings, time and vector
// helpers, the game's root 3D node, the key-input and camera-key nodes (Godot nodes that receive
// unhandled key events), tutorials, and the host's own input entry points (HostInput) that turn a
// typed key or a click on the map into the events the game's nodes and mouse modes receive.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Ascent.Engine
{
    public class Settings
    {
        public static Settings Active { get; } = new Settings();
        public GeneralSettings GeneralSettings { get; } = new GeneralSettings();
    }

    public class GeneralSettings
    {
        public bool EnableTutorial { get; set; } = true;
    }

    public static class TimeUtility
    {
        public static string Format(double seconds)
        {
            if (double.IsInfinity(seconds) || double.IsNaN(seconds)) return "never";
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return t.TotalDays >= 1 ? $"{(int)t.TotalDays}d {t.Hours}h" : t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m" : $"{t.Minutes}m {t.Seconds}s";
        }
        public static double SecToHours(double seconds) => seconds / 3600.0;
    }

    /// <summary>An integer box in map space (tiles).</summary>
    public struct AabbI
    {
        public Vector3I Position;
        public Vector3I Size;
        public AabbI(Vector3I position, Vector3I size) { Position = position; Size = size; }
        public Aabb ToWorldSpaceEnclosing() => new Aabb(new Vector3(Position.X, Position.Y, Position.Z), new Vector3(Size.X, Size.Y, Size.Z));
    }

    public static class VectorExtensions
    {
        /// <summary>The tile holding a world point (one tile per world unit).</summary>
        public static Vector3I ToMapSpace(this Vector3 world)
            => new Vector3I((int)MathF.Floor(world.X), (int)MathF.Floor(world.Y), (int)MathF.Floor(world.Z));
        /// <summary>The centre of a tile, at ground level.</summary>
        public static Vector3 ToWorldSpace(this Vector3I cell) => new Vector3(cell.X + 0.5f, cell.Y, cell.Z + 0.5f);
    }

    /// <summary>Where the game's own content (decs) lies: GameData/ beside the running program.</summary>
    public static class GameContent
    {
        public static string DataDir => System.IO.Path.Combine(AppContext.BaseDirectory, "GameData");
    }

    public static class NodeExtensions
    {
        /// <summary>Frees every child of the node at the end of the frame.</summary>
        public static void QueueFreeAllChildren(this Node node)
        {
            foreach (var c in node.GetChildren()) c.QueueFree();
        }
    }

    public static class GameRoot
    {
        private static Node3D main;
        /// <summary>The game's root 3D node, in the scene tree (made on first use).</summary>
        public static Node3D MainNode
        {
            get
            {
                var tree = (SceneTree)Godot.Engine.GetMainLoop();
                if (main == null || !GodotObject.IsInstanceValid(main) || !main.IsInsideTree())
                {
                    main = new Node3D { Name = "Main" };
                    tree.Root.AddChild(main);
                    main.AddChild(new KeyInput { Name = "KeyInput" });
                    main.AddChild(new CameraFrameCommand { Name = "CameraFrameCommand" });
                    main.AddChild(new MouseInput { Name = "MouseInput" });
                    CameraManager.Attach(main);
                }
                if (GameUI.Instance == null || !GodotObject.IsInstanceValid(GameUI.Instance)) tree.Root.AddChild(new GameUI { Name = "GameUI" });
                return main;
            }
        }
    }

    /// <summary>The game's key handling: Escape leaves the mouse mode, Space pauses, digits set the speed.</summary>
    public class KeyInput : Node
    {
        public static bool LockInput { get; set; }

        public override void _UnhandledKeyInput(InputEvent e)
        {
            if (LockInput || !(e is InputEventKey k) || !k.Pressed || k.Echo) return;
            var time = World.Active?.Time;
            switch (k.PhysicalKeycode)
            {
                case Key.Escape:
                    if (Mouse.ActiveMode != null && Mouse.ActiveMode.OnEscapePressed()) break;
                    if (!(Mouse.ActiveMode is MouseModeSelect)) Mouse.ResetMode();
                    else Selection.Clear();
                    break;
                case Key.T:
                    // Draft key: toggles the first selected colonist (the one the action bar shows).
                    var h = Selection.Entities.OfType<Human>().FirstOrDefault(x => x.Faction == FactionDecOf.Player && x.CanAcceptOrders);
                    if (h == null || k.CtrlPressed || k.AltPressed) return;
                    h.Combat.IsDrafted = !h.Combat.IsDrafted;
                    break;
                case Key.Key1: case Key.Key2: case Key.Key3:
                    if (time != null && !k.CtrlPressed && !k.AltPressed) time.TimeScale = (int)(k.PhysicalKeycode - Key.Key0);
                    else return;
                    break;
                default: return;
            }
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Moves the camera with W/A/S/D.</summary>
    public class CameraFrameCommand : Node
    {
        public override void _UnhandledKeyInput(InputEvent e) => HandleCameraMovement(e);

        public void HandleCameraMovement(InputEvent e)
        {
            if (KeyInput.LockInput || !(e is InputEventKey k) || !k.Pressed) return;
            float dx = 0, dz = 0;
            switch (k.PhysicalKeycode)
            {
                case Key.W: dz = -2; break;
                case Key.S: dz = 2; break;
                case Key.A: dx = -2; break;
                case Key.D: dx = 2; break;
                default: return;
            }
            CameraManager.Pan(dx, dz);
            GetViewport().SetInputAsHandled();
        }
    }

    public class TutorialDec : global::Dec.Dec
    {
        public string Text { get; set; }
    }

    public static class TutorialManager
    {
        private static readonly List<TutorialDec> unlocked = new List<TutorialDec>();
        public static IEnumerable<TutorialDec> UnlockedTutorials => unlocked;
        public static void UnlockTutorial(TutorialDec dec)
        {
            if (dec != null && Settings.Active.GeneralSettings.EnableTutorial && !unlocked.Contains(dec)) unlocked.Add(dec);
        }
        public static void Reset() => unlocked.Clear();
    }

    /// <summary>The host's input entry points: keys go through Godot's input (GUI first, then the
    /// nodes' unhandled-input handlers); clicks on the map point the mouse at a world position and
    /// hand the press to the active mouse mode.</summary>
    public static class HostInput
    {
        private static readonly List<InputEventKey> held = new List<InputEventKey>();

        /// <summary>Presses a key with the given modifiers; it stays down (for code that polls
        /// Input) until the end of the next world tick, then is released.</summary>
        public static void Key(Key key, bool ctrl = false, bool shift = false, bool alt = false)
        {
            _ = GameRoot.MainNode;
            if (ctrl) Godot.Input.SetKeyPressed(Godot.Key.Ctrl, true);
            if (shift) Godot.Input.SetKeyPressed(Godot.Key.Shift, true);
            if (alt) Godot.Input.SetKeyPressed(Godot.Key.Alt, true);
            var e = new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true, CtrlPressed = ctrl, ShiftPressed = shift, AltPressed = alt };
            Godot.Input.ParseInputEvent(e);
            held.Add(e);
            if (World.Active == null) ReleaseHeld();
        }

        /// <summary>Releases the keys pressed through Key (the world calls it after each tick).</summary>
        public static void ReleaseHeld()
        {
            foreach (var e in held.ToList())
            {
                Godot.Input.ParseInputEvent(new InputEventKey { Keycode = e.Keycode, PhysicalKeycode = e.PhysicalKeycode, Pressed = false, CtrlPressed = e.CtrlPressed, ShiftPressed = e.ShiftPressed, AltPressed = e.AltPressed });
                if (e.CtrlPressed) Godot.Input.SetKeyPressed(Godot.Key.Ctrl, false);
                if (e.ShiftPressed) Godot.Input.SetKeyPressed(Godot.Key.Shift, false);
                if (e.AltPressed) Godot.Input.SetKeyPressed(Godot.Key.Alt, false);
            }
            held.Clear();
        }

        /// <summary>Clicks (press and release) a mouse button on the map at a world point.</summary>
        public static void Click(Vector3 world, MouseButton button = MouseButton.Left, bool shift = false)
        {
            _ = GameRoot.MainNode;
            Mouse.PointerWorld = world;
            var screen = CameraManager.ScreenOf(world);
            if (shift) Godot.Input.SetKeyPressed(Godot.Key.Shift, true);
            foreach (bool pressed in new[] { true, false })
                Godot.Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = screen, GlobalPosition = screen, ShiftPressed = shift });
            if (shift) Godot.Input.SetKeyPressed(Godot.Key.Shift, false);
        }

        /// <summary>Drags with the left button from one world point to another (box select); the world ticks once per step, as time passes while the hand moves.</summary>
        public static void Drag(Vector3 from, Vector3 to, int steps = 4)
        {
            _ = GameRoot.MainNode;
            Mouse.PointerWorld = from;
            var a = CameraManager.ScreenOf(from);
            Godot.Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = a, GlobalPosition = a });
            for (int i = 1; i <= steps; i++)
            {
                var p = Geo.Add(from, Geo.Mul(Geo.Sub(to, from), i / (float)steps));
                Mouse.PointerWorld = p;
                var s = CameraManager.ScreenOf(p);
                Godot.Input.ParseInputEvent(new InputEventMouseMotion { Position = s, GlobalPosition = s, ButtonMask = MouseButtonMask.Left });
                World.Active?.Tick();
            }
            var b = CameraManager.ScreenOf(to);
            Godot.Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = b, GlobalPosition = b });
        }
    }
}
