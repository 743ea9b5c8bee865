// Stand-in for the Godot engine's C# API: input events, key and mouse-button codes, and the Input
// singleton whose state (keys, mouse buttons, mouse position) the host sets or feeds with events.
using System.Collections.Generic;

namespace Godot
{
    /// <summary>
    /// Imitates Godot's input events and Input singleton; the host sets pressed keys, buttons and
    /// pointer directly or via ParseInputEvent, which also pushes each event to the root window.
    /// </summary>
    public enum Key : long
    {
        None = 0, Space = 32,
        Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Escape = 4194305, Tab = 4194306, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
        Shift = 4194325, Ctrl = 4194326, Alt = 4194328,
        F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight }
    [System.Flags] public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4 }

    public class InputEvent : Resource
    {
        public virtual bool IsPressed() => false;
        public bool IsReleased() => !IsPressed();
    }

    public class InputEventFromWindow : InputEvent { }

    public class InputEventWithModifiers : InputEventFromWindow
    {
        public bool AltPressed { get; set; }
        public bool CtrlPressed { get; set; }
        public bool ShiftPressed { get; set; }
    }

    public class InputEventKey : InputEventWithModifiers
    {
        public bool Echo { get; set; }
        public Key Keycode { get; set; }
        public Key PhysicalKeycode { get; set; }
        public bool Pressed { get; set; }
        public override bool IsPressed() => Pressed;
    }

    public class InputEventMouse : InputEventWithModifiers
    {
        public MouseButtonMask ButtonMask { get; set; }
        public Vector2 GlobalPosition { get; set; }
        public Vector2 Position { get; set; }
    }

    public class InputEventMouseButton : InputEventMouse
    {
        public MouseButton ButtonIndex { get; set; }
        public bool DoubleClick { get; set; }
        public bool Pressed { get; set; }
        public override bool IsPressed() => Pressed;
    }

    public class InputEventMouseMotion : InputEventMouse { }

    public static class Input
    {
        private static readonly HashSet<Key> _keys = new();
        private static readonly HashSet<MouseButton> _buttons = new();
        public static Vector2 MousePosition { get; set; }

        public static bool IsPhysicalKeyPressed(Key keycode) => _keys.Contains(keycode);
        /// <summary>
        /// This reads the same set as the physical query, filled under each event's physical code;
        /// Godot tracks logical and physical keys apart.
        /// </summary>
        public static bool IsKeyPressed(Key keycode) => _keys.Contains(keycode);
        public static bool IsMouseButtonPressed(MouseButton button) => _buttons.Contains(button);

        public static void SetKeyPressed(Key key, bool pressed) { if (pressed) _keys.Add(key); else _keys.Remove(key); }
        public static void SetMouseButtonPressed(MouseButton button, bool pressed) { if (pressed) _buttons.Add(button); else _buttons.Remove(button); }
        public static void ReleaseAll() { _keys.Clear(); _buttons.Clear(); }

        /// <summary>Takes an event as if it came from the OS: updates the key, button and pointer
        /// state, then pushes it into the main SceneTree's root window.</summary>
        public static void ParseInputEvent(InputEvent @event)
        {
            switch (@event)
            {
                case InputEventKey k: SetKeyPressed(k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode, k.Pressed); break;
                case InputEventMouseButton mb: SetMouseButtonPressed(mb.ButtonIndex, mb.Pressed); MousePosition = mb.Position; break;
                case InputEventMouse m: MousePosition = m.Position; break;
            }
            (Engine.GetMainLoop() as SceneTree)?.Root.PushInput(@event);
        }
    }

    public static class DisplayServer
    {
        /// <summary>The keyboard is taken as a US QWERTY layout: a physical key is its keycode.</summary>
        public static Key KeyboardGetKeycodeFromPhysical(Key keycode) => keycode;
    }
}
