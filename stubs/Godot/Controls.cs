// Stand-in for the Godot engine's C# API: canvas items, GUI controls and containers (with a plain
// layout so that sizes, positions and hit tests agree), canvas layers, viewports and windows,
// popup menus, and the GUI input dispatch of Viewport.PushInput. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public enum HorizontalAlignment { Left, Center, Right, Fill }
    public enum VerticalAlignment { Top, Center, Bottom, Fill }
    public enum Side { Left, Top, Right, Bottom }

    public class TextServer : RefCounted
    {
        public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
        public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
    }

    /// <summary>Per-node theme overrides (colors, constants, fonts, font sizes, styleboxes).</summary>
    internal sealed class ThemeOverrides
    {
        internal readonly Dictionary<string, Color> Colors = new();
        internal readonly Dictionary<string, int> Constants = new();
        internal readonly Dictionary<string, Font> Fonts = new();
        internal readonly Dictionary<string, int> FontSizes = new();
        internal readonly Dictionary<string, StyleBox> Styleboxes = new();
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = new Color(1, 1, 1);
        public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
        /// <summary>Visible, and so are its canvas-item ancestors and its canvas layer.</summary>
        public bool IsVisibleInTree()
        {
            for (Node n = this; n != null; n = n.GetParent())
            {
                if (n is CanvasItem c && !c.Visible) return false;
                if (n is CanvasLayer l) return l.Visible;
                if (n is Window w) return w.Visible;
            }
            return true;
        }
    }

    public class Node2D : CanvasItem { }

    public class Line2D : Node2D
    {
        public enum LineJointMode { Sharp, Bevel, Round }
        public bool Antialiased { get; set; }
        public bool Closed { get; set; }
        public Color DefaultColor { get; set; } = new Color(1, 1, 1);
        public LineJointMode JointMode { get; set; }
        public Vector2[] Points { get; set; } = Array.Empty<Vector2>();
        public float Width { get; set; } = 10f;
    }

    public class Polygon2D : Node2D
    {
        public bool Antialiased { get; set; }
        public Color Color { get; set; } = new Color(1, 1, 1);
        public Vector2[] Polygon { get; set; } = Array.Empty<Vector2>();
    }

    public class CanvasLayer : Node
    {
        public int Layer { get; set; } = 1;
        public bool Visible { get; set; } = true;
    }

    public class Control : CanvasItem
    {
        public enum CursorShape { Arrow, Ibeam, PointingHand }
        public enum FocusModeEnum { None, Click, All }
        public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
        public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
        public enum MouseFilterEnum { Stop, Pass, Ignore }
        [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
        public delegate void GuiInputEventHandler(InputEvent @event);

        internal readonly ThemeOverrides Overrides = new();
        // Anchors (fractions of the parent's size) and offsets (pixels) per side: left, top, right, bottom.
        private readonly float[] _anchor = new float[4];
        private readonly float[] _offset = new float[4];

        public event GuiInputEventHandler GuiInput;
        public event Action MouseEntered, MouseExited, FocusExited;

        public bool ClipContents { get; set; }
        public Vector2 CustomMinimumSize { get; set; }
        public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
        public CursorShape MouseDefaultCursorShape { get; set; }
        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public Vector2 PivotOffset { get; set; }
        public float Rotation { get; set; }
        public Theme Theme { get; set; }
        public StringName ThemeTypeVariation { get; set; } = "";
        public string TooltipText { get; set; } = "";

        public float AnchorLeft { get => _anchor[0]; set => _anchor[0] = value; }
        public float AnchorTop { get => _anchor[1]; set => _anchor[1] = value; }
        public float AnchorRight { get => _anchor[2]; set => _anchor[2] = value; }
        public float AnchorBottom { get => _anchor[3]; set => _anchor[3] = value; }
        public float OffsetLeft { get => _offset[0]; set => _offset[0] = value; }
        public float OffsetTop { get => _offset[1]; set => _offset[1] = value; }
        public float OffsetRight { get => _offset[2]; set => _offset[2] = value; }
        public float OffsetBottom { get => _offset[3]; set => _offset[3] = value; }

        private Vector2 ParentSize() => GetParent() switch
        {
            Control c => c.Size,
            _ => GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080),
        };

        /// <summary>The rect set by anchors and offsets, grown to the minimum size (Godot's rule).</summary>
        private Rect2 OwnRect()
        {
            var ps = ParentSize();
            float l = _anchor[0] * ps.X + _offset[0], t = _anchor[1] * ps.Y + _offset[1];
            float r = _anchor[2] * ps.X + _offset[2], b = _anchor[3] * ps.Y + _offset[3];
            var min = GetCombinedMinimumSize();
            return new Rect2(new Vector2(l, t), new Vector2(Math.Max(r - l, min.X), Math.Max(b - t, min.Y)));
        }

        public Vector2 Position
        {
            get => GetParent() is Container c && c.Arranges ? c.ChildRect(this).Position : OwnRect().Position;
            set
            {
                var r = OwnRect(); var ps = ParentSize();
                _offset[0] = value.X - _anchor[0] * ps.X; _offset[1] = value.Y - _anchor[1] * ps.Y;
                _offset[2] = value.X + r.Size.X - _anchor[2] * ps.X; _offset[3] = value.Y + r.Size.Y - _anchor[3] * ps.Y;
            }
        }

        public Vector2 Size
        {
            get => GetParent() is Container c && c.Arranges ? c.ChildRect(this).Size : OwnRect().Size;
            set
            {
                var ps = ParentSize();
                _offset[2] = _anchor[0] * ps.X + _offset[0] + value.X - _anchor[2] * ps.X;
                _offset[3] = _anchor[1] * ps.Y + _offset[1] + value.Y - _anchor[3] * ps.Y;
            }
        }

        public Vector2 GlobalPosition
        {
            get
            {
                Vector2 p = Position;
                for (Node n = GetParent(); n != null; n = n.GetParent())
                {
                    if (n is Control c) p += c.Position;
                    else if (n is Window w && w.GetParent() != null) { p += new Vector2(w.Position.X, w.Position.Y); break; }
                    else break;
                }
                return p;
            }
        }

        public Rect2 GetGlobalRect() => new Rect2(GlobalPosition, Size);
        public void ResetSize() => Size = Vector2.Zero;

        /// <summary>The size the control's own content needs (text, children of a container).</summary>
        internal virtual Vector2 GetMinimumSize() => Vector2.Zero;
        public Vector2 GetCombinedMinimumSize()
        {
            if (MinSizeCache != null && MinSizeCache.TryGetValue(this, out var cached)) return cached;
            var m = GetMinimumSize();
            var r = new Vector2(Math.Max(m.X, CustomMinimumSize.X), Math.Max(m.Y, CustomMinimumSize.Y));
            if (MinSizeCache != null) MinSizeCache[this] = r;
            return r;
        }
        // Set while a hit test runs (nothing changes meanwhile), so minimum sizes are worked out once.
        internal static Dictionary<Control, Vector2>? MinSizeCache;

        /// <summary>
        /// pushOppositeAnchor is ignored here. In Godot, when it is true, moving an anchor past the
        /// opposite one pushes that anchor along with it.
        /// </summary>
        public void SetAnchorAndOffset(Side side, float anchor, float offset, bool pushOppositeAnchor = false)
        {
            _anchor[(int)side] = anchor; _offset[(int)side] = offset;
        }

        /// <summary>
        /// keepOffsets is ignored and the offsets are never touched, so the rect always moves to
        /// the new anchors. Godot does that only when keepOffsets is true; otherwise it recomputes
        /// the offsets so the rect stays where it was.
        /// </summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            var (l, t, r, b) = PresetAnchors(preset);
            _anchor[0] = l; _anchor[1] = t; _anchor[2] = r; _anchor[3] = b;
        }

        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            // Only KeepSize is told apart here. KeepWidth and KeepHeight act like Minsize and use
            // the minimum size on both axes, whereas Godot keeps the current width or height.
            var size = resizeMode == LayoutPresetMode.KeepSize ? Size : GetCombinedMinimumSize();
            SetAnchorsPreset(preset);
            var ps = ParentSize();
            // Place the rect at the anchors: ends anchored at 1 grow left/up, centred ones straddle.
            float Place(float a0, float a1, float extent, float parent, out float end)
            {
                float start = a0 == a1 ? (a0 == 0 ? margin : a0 == 1 ? -extent - margin : -extent / 2) : margin;
                end = a0 == a1 ? start + extent : -margin;
                return start;
            }
            _offset[0] = Place(_anchor[0], _anchor[2], size.X, ps.X, out _offset[2]);
            _offset[1] = Place(_anchor[1], _anchor[3], size.Y, ps.Y, out _offset[3]);
        }

        private static (float, float, float, float) PresetAnchors(LayoutPreset p) => p switch
        {
            LayoutPreset.TopLeft => (0, 0, 0, 0), LayoutPreset.TopRight => (1, 0, 1, 0),
            LayoutPreset.BottomLeft => (0, 1, 0, 1), LayoutPreset.BottomRight => (1, 1, 1, 1),
            LayoutPreset.CenterLeft => (0, .5f, 0, .5f), LayoutPreset.CenterTop => (.5f, 0, .5f, 0),
            LayoutPreset.CenterRight => (1, .5f, 1, .5f), LayoutPreset.CenterBottom => (.5f, 1, .5f, 1),
            LayoutPreset.Center => (.5f, .5f, .5f, .5f), LayoutPreset.LeftWide => (0, 0, 0, 1),
            LayoutPreset.TopWide => (0, 0, 1, 0), LayoutPreset.RightWide => (1, 0, 1, 1),
            LayoutPreset.BottomWide => (0, 1, 1, 1), LayoutPreset.VcenterWide => (0, .5f, 1, .5f),
            LayoutPreset.HcenterWide => (.5f, 0, .5f, 1), _ => (0, 0, 1, 1),
        };

        // Theme overrides and lookups: overrides first, then the Theme of this control or its
        // nearest ancestor that has the item for this class (or its engine base classes).
        public void AddThemeColorOverride(StringName name, Color color) => Overrides.Colors[name] = color;
        public void AddThemeConstantOverride(StringName name, int constant) => Overrides.Constants[name] = constant;
        public void AddThemeFontOverride(StringName name, Font font) => Overrides.Fonts[name] = font;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => Overrides.FontSizes[name] = fontSize;
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Overrides.Styleboxes[name] = stylebox;
        public bool HasThemeColorOverride(StringName name) => Overrides.Colors.ContainsKey(name);
        public bool HasThemeFontSizeOverride(StringName name) => Overrides.FontSizes.ContainsKey(name);

        /// <summary>
        /// With no override and no theme item this stub returns null. Godot instead falls back to
        /// the default theme's stylebox. That is why StyleMargins and Button's minimum size check
        /// for null.
        /// </summary>
        public StyleBox GetThemeStylebox(StringName name, StringName themeType = null)
            => Overrides.Styleboxes.TryGetValue(name, out var s) ? s : Lookup(themeType, t => t.Styleboxes, name, (StyleBox)null);
        public Color GetThemeColor(StringName name, StringName themeType = null)
            => Overrides.Colors.TryGetValue(name, out var c) ? c : Lookup(themeType, t => t.Colors, name, new Color(0.875f, 0.875f, 0.875f));
        public int GetThemeFontSize(StringName name, StringName themeType = null)
        {
            if (Overrides.FontSizes.TryGetValue(name, out var s)) return s;
            int v = Lookup(themeType, t => t.FontSizes, name, -1);
            if (v >= 0) return v;
            for (Node n = this; n != null; n = n.GetParent())
                if ((n as Control)?.Theme?.DefaultFontSize is int d and > 0) return d;
            return 16;
        }
        internal int GetThemeConstant(string name, int fallback)
            => Overrides.Constants.TryGetValue(name, out var v) ? v : Lookup(null, t => t.Constants, name, fallback);

        private T Lookup<T>(StringName themeType, Func<Theme, Dictionary<(string, string), T>> table, string name, T fallback)
        {
            var types = new List<string>();
            if (themeType != null && !themeType.IsEmpty) types.Add(themeType);
            else
            {
                if (ThemeTypeVariation != null && !ThemeTypeVariation.IsEmpty) types.Add(ThemeTypeVariation);
                for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
                    if (t.Assembly == typeof(Control).Assembly) types.Add(t.Name);
            }
            for (Node n = this; n != null; n = n.GetParent())
            {
                Theme th = n is Control c ? c.Theme : n is Window w ? w.Theme : null;
                if (th == null) continue;
                foreach (var ty in types) if (table(th).TryGetValue((name, ty), out var v)) return v;
            }
            return fallback;
        }

        // Focus and events.
        public void GrabFocus() => GetViewport()?.SetFocus(this);
        public void ReleaseFocus() { var vp = GetViewport(); if (vp?.GuiGetFocusOwner() == this) vp.SetFocus(null); }
        public bool HasFocus() => GetViewport()?.GuiGetFocusOwner() == this;
        public void AcceptEvent() => GetViewport()?.SetInputAsHandled();
        internal virtual void BuiltinInput(InputEvent e) { }
        internal void RaiseGuiInput(InputEvent e) { GuiInput?.Invoke(e); if (!(GetViewport()?.IsInputHandled() ?? true)) BuiltinInput(e); }
        internal void RaiseMouseEntered() => MouseEntered?.Invoke();
        internal void RaiseMouseExited() => MouseExited?.Invoke();
        internal void RaiseFocusExited() => FocusExited?.Invoke();

        // A rough text metric (no fonts are rasterised): 0.55 em per character, 1.4 em per line.
        internal Vector2 TextSize(string text)
        {
            float fs = GetThemeFontSize("font_size");
            var lines = (text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fs * 0.55f, lines.Length * fs * 1.4f);
        }
        internal Vector2 StyleMargins(string box, out Vector2 topLeft)
        {
            var sb = GetThemeStylebox(box);
            topLeft = sb == null ? Vector2.Zero : new Vector2(sb.GetMargin(Side.Left), sb.GetMargin(Side.Top));
            return sb == null ? Vector2.Zero : new Vector2(sb.GetMargin(Side.Left) + sb.GetMargin(Side.Right), sb.GetMargin(Side.Top) + sb.GetMargin(Side.Bottom));
        }
        internal IEnumerable<Control> VisibleControlChildren() => GetChildren().OfType<Control>().Where(c => c.Visible);
    }

    public class Label : Control
    {
        public Label() { MouseFilter = MouseFilterEnum.Ignore; }
        public string Text { get; set; } = "";
        public TextServer.AutowrapMode AutowrapMode { get; set; }
        public bool ClipText { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        internal override Vector2 GetMinimumSize()
        {
            var s = TextSize(Text);
            return new Vector2(ClipText || AutowrapMode != TextServer.AutowrapMode.Off ? 0 : s.X, s.Y) + StyleMargins("normal", out _);
        }
    }

    public class ColorRect : Control { public Color Color { get; set; } = new Color(1, 1, 1); }
    public class Panel : Control { }
    public class TextEdit : Control { }

    public class TextureRect : Control
    {
        public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
        public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
        public ExpandModeEnum ExpandMode { get; set; }
        public StretchModeEnum StretchMode { get; set; }
        public Texture2D Texture { get; set; }
        internal override Vector2 GetMinimumSize() => ExpandMode == ExpandModeEnum.KeepSize && Texture != null ? new Vector2(Texture.GetWidth(), Texture.GetHeight()) : Vector2.Zero;
    }

    public class BaseButton : Control
    {
        public BaseButton() { FocusMode = FocusModeEnum.All; }
        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }
        public bool ButtonPressed { get; set; }
        public event Action Pressed;
        /// <summary>Presses the button as a click would: a toggle button flips its state, then
        /// Pressed is raised. A disabled button does nothing and gives false.</summary>
        public bool EmitPressed()
        {
            if (Disabled) return false;
            if (ToggleMode) ButtonPressed = !ButtonPressed;
            Pressed?.Invoke();
            return true;
        }
    }

    public class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
        public bool ClipText { get; set; }
        public bool ExpandIcon { get; set; }
        public bool Flat { get; set; }
        public Texture2D Icon { get; set; }
        public HorizontalAlignment IconAlignment { get; set; }
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
        internal override Vector2 GetMinimumSize()
        {
            var s = TextSize(Text);
            if (ClipText) s.X = 0;
            if (Icon != null && !ExpandIcon) s = new Vector2(s.X + Icon.GetWidth(), Math.Max(s.Y, Icon.GetHeight()));
            var m = StyleMargins("normal", out _);
            return s + (GetThemeStylebox("normal") == null ? new Vector2(8, 8) : m);
        }
    }

    public class ColorPickerButton : Button
    {
        public Color Color { get; set; }
        public bool EditAlpha { get; set; } = true;
        public event Action PopupClosed;
        /// <summary>What the colour popup does when the user picks a colour and closes it.</summary>
        public void PickColor(Color color) { Color = color; PopupClosed?.Invoke(); }
    }

    public class LineEdit : Control
    {
        public delegate void TextSubmittedEventHandler(string newText);
        public LineEdit() { FocusMode = FocusModeEnum.All; }
        public string Text { get; set; } = "";
        public int MaxLength { get; set; }
        public string PlaceholderText { get; set; } = "";
        public bool SelectAllOnFocus { get; set; }
        public event TextSubmittedEventHandler TextSubmitted;
        /// <summary>What Enter does in the field: raises TextSubmitted with the current text.</summary>
        public void SubmitText() => TextSubmitted?.Invoke(Text);
        /// <summary>
        /// Keys never change Text here. Only Enter and keypad Enter do anything, submitting the
        /// current text, and every key event is marked handled. Godot's LineEdit edits its text
        /// from key input.
        /// </summary>
        internal override void BuiltinInput(InputEvent e)
        {
            if (e is InputEventKey k && k.Pressed && (k.Keycode == Key.Enter || k.Keycode == Key.KpEnter)) SubmitText();
            if (e is InputEventKey) GetViewport()?.SetInputAsHandled();
        }
        internal override Vector2 GetMinimumSize() => new Vector2(0, TextSize("X").Y + 8);
    }

    public class Range : Control
    {
        public delegate void ValueChangedEventHandler(double value);
        private double _value;
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double Step { get; set; } = 1;
        public event ValueChangedEventHandler ValueChanged;
        /// <summary>Snapped to Step and clamped to the range; a change raises ValueChanged.</summary>
        public double Value
        {
            get => _value;
            set
            {
                // Math.Round rounds halves to even by default. With Step 1 and MinValue 0, a value
                // of 2.5 becomes 2 here, where Godot, rounding halves away from zero, gives 3.
                double v = Step > 0 ? Math.Round((value - MinValue) / Step) * Step + MinValue : value;
                v = Math.Clamp(v, MinValue, Math.Max(MinValue, MaxValue));
                if (v == _value) return;
                _value = v;
                ValueChanged?.Invoke(v);
            }
        }
    }

    public class ProgressBar : Range
    {
        public bool ShowPercentage { get; set; } = true;
        internal override Vector2 GetMinimumSize() => ShowPercentage ? TextSize("100%") : Vector2.Zero;
    }

    public class Slider : Range
    {
        public delegate void DragEndedEventHandler(bool valueChanged);
        public Slider() { FocusMode = FocusModeEnum.All; }
        public event DragEndedEventHandler DragEnded;
        /// <summary>What a drag of the grabber does: sets the value, then raises DragEnded.</summary>
        public void DragTo(double value) { double old = Value; Value = value; DragEnded?.Invoke(Value != old); }
        internal override Vector2 GetMinimumSize() => new Vector2(0, 16);
    }

    public class HSlider : Slider { }

    /// <summary>Base of the containers: they place their children (ChildRect) and take their
    /// minimum size from them.</summary>
    public class Container : Control
    {
        public Container() { MouseFilter = MouseFilterEnum.Pass; }
        internal virtual bool Arranges => true;
        internal virtual Rect2 ContentRect()
        {
            var m = StyleMargins("panel", out var tl);
            return new Rect2(tl, Size - m);
        }
        internal virtual Rect2 ChildRect(Control child) => Fit(child, ContentRect());
        internal override Vector2 GetMinimumSize()
        {
            Vector2 m = Vector2.Zero;
            foreach (var c in VisibleControlChildren()) { var s = c.GetCombinedMinimumSize(); m = new Vector2(Math.Max(m.X, s.X), Math.Max(m.Y, s.Y)); }
            return m + StyleMargins("panel", out _);
        }
        /// <summary>Places a child in a cell by its size flags (fill, or shrink to its minimum).</summary>
        internal static Rect2 Fit(Control c, Rect2 cell)
        {
            var min = c.GetCombinedMinimumSize();
            static (float, float) Axis(Control.SizeFlags f, float pos, float size, float min)
            {
                if ((f & SizeFlags.Fill) != 0 || min >= size) return (pos, Math.Max(size, min));
                if ((f & SizeFlags.ShrinkCenter) != 0) return (pos + (size - min) / 2, min);
                if ((f & SizeFlags.ShrinkEnd) != 0) return (pos + size - min, min);
                return (pos, min);
            }
            var (x, w) = Axis(c.SizeFlagsHorizontal, cell.Position.X, cell.Size.X, min.X);
            var (y, h) = Axis(c.SizeFlagsVertical, cell.Position.Y, cell.Size.Y, min.Y);
            return new Rect2(new Vector2(x, y), new Vector2(w, h));
        }
    }

    public class BoxContainer : Container
    {
        public enum AlignmentMode { Begin, Center, End }
        public AlignmentMode Alignment { get; set; }
        internal virtual bool Vertical => false;
        private float Along(Vector2 v) => Vertical ? v.Y : v.X;
        private float Across(Vector2 v) => Vertical ? v.X : v.Y;
        private Vector2 Make(float along, float across) => Vertical ? new Vector2(across, along) : new Vector2(along, across);
        internal override Rect2 ContentRect() => new Rect2(Vector2.Zero, Size);
        internal override Vector2 GetMinimumSize()
        {
            float along = 0, across = 0; int n = 0;
            foreach (var c in VisibleControlChildren()) { var s = c.GetCombinedMinimumSize(); along += Along(s); across = Math.Max(across, Across(s)); n++; }
            return Make(along + Math.Max(0, n - 1) * GetThemeConstant("separation", 4), across);
        }
        internal override Rect2 ChildRect(Control child)
        {
            var kids = VisibleControlChildren().ToList();
            var size = Size; int sep = GetThemeConstant("separation", 4);
            var mins = kids.Select(k => Along(k.GetCombinedMinimumSize())).ToList();
            var expand = kids.Select(k => ((Vertical ? k.SizeFlagsVertical : k.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToList();
            float free = Along(size) - mins.Sum() - Math.Max(0, kids.Count - 1) * sep;
            int nExpand = expand.Count(e => e);
            float pos = nExpand > 0 || free <= 0 ? 0 : Alignment == AlignmentMode.Center ? free / 2 : Alignment == AlignmentMode.End ? free : 0;
            for (int i = 0; i < kids.Count; i++)
            {
                float len = mins[i] + (expand[i] && free > 0 ? free / nExpand : 0);
                if (kids[i] == child) return Fit(child, new Rect2(Make(pos, 0), Make(len, Across(size))));
                pos += len + sep;
            }
            return new Rect2(Vector2.Zero, child.GetCombinedMinimumSize());
        }
    }

    public class HBoxContainer : BoxContainer { }
    public class VBoxContainer : BoxContainer { internal override bool Vertical => true; }
    public class PanelContainer : Container { public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; } }

    public class MarginContainer : Container
    {
        internal override Rect2 ContentRect()
        {
            float l = GetThemeConstant("margin_left", 0), t = GetThemeConstant("margin_top", 0);
            float r = GetThemeConstant("margin_right", 0), b = GetThemeConstant("margin_bottom", 0);
            return new Rect2(new Vector2(l, t), Size - new Vector2(l + r, t + b));
        }
        internal override Vector2 GetMinimumSize()
        {
            var m = base.GetMinimumSize() - StyleMargins("panel", out _);
            return m + new Vector2(GetThemeConstant("margin_left", 0) + GetThemeConstant("margin_right", 0), GetThemeConstant("margin_top", 0) + GetThemeConstant("margin_bottom", 0));
        }
    }

    public class CenterContainer : Container
    {
        internal override Rect2 ContentRect() => new Rect2(Vector2.Zero, Size);
        internal override Rect2 ChildRect(Control child)
        {
            var min = child.GetCombinedMinimumSize();
            return new Rect2((Size - min) * 0.5f, min);
        }
    }

    public class ScrollContainer : Container
    {
        public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever }
        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
        public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
        private int _h, _v;
        /// <summary>
        /// Only negative values are clamped here, so a scroll beyond the scrollable range reads
        /// back unchanged, while ChildRect limits the offset it actually applies. Godot clamps the
        /// stored value to the scrollbar's maximum. No scrollbar takes up room in this stub.
        /// </summary>
        public int ScrollHorizontal { get => _h; set => _h = Math.Max(0, value); }
        public int ScrollVertical { get => _v; set => _v = Math.Max(0, value); }
        internal override Vector2 GetMinimumSize()
        {
            var m = base.GetMinimumSize();
            return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? m.X : 0, VerticalScrollMode == ScrollMode.Disabled ? m.Y : 0);
        }
        internal override Rect2 ChildRect(Control child)
        {
            var min = child.GetCombinedMinimumSize(); var size = Size;
            float w = HorizontalScrollMode == ScrollMode.Disabled ? size.X : Math.Max(size.X, min.X);
            float h = VerticalScrollMode == ScrollMode.Disabled ? size.Y : Math.Max(size.Y, min.Y);
            float sx = Math.Min(_h, Math.Max(0, w - size.X)), sy = Math.Min(_v, Math.Max(0, h - size.Y));
            return new Rect2(new Vector2(-sx, -sy), new Vector2(w, h));
        }
    }

    public class GridContainer : Container
    {
        public int Columns { get; set; } = 1;
        private (List<Control> kids, float[] colW, float[] rowH) Cells()
        {
            var kids = VisibleControlChildren().ToList(); int cols = Math.Max(1, Columns);
            var colW = new float[cols]; var rowH = new float[(kids.Count + cols - 1) / cols];
            for (int i = 0; i < kids.Count; i++)
            {
                var s = kids[i].GetCombinedMinimumSize();
                colW[i % cols] = Math.Max(colW[i % cols], s.X); rowH[i / cols] = Math.Max(rowH[i / cols], s.Y);
            }
            return (kids, colW, rowH);
        }
        internal override Vector2 GetMinimumSize()
        {
            var (_, colW, rowH) = Cells();
            return new Vector2(colW.Sum() + Math.Max(0, colW.Length - 1) * GetThemeConstant("h_separation", 4),
                               rowH.Sum() + Math.Max(0, rowH.Length - 1) * GetThemeConstant("v_separation", 4));
        }
        /// <summary>
        /// Cells get only their children's minimum sizes. Expand flags and spare width or height
        /// are ignored here, whereas Godot shares the leftover space among expanding columns and
        /// rows.
        /// </summary>
        internal override Rect2 ChildRect(Control child)
        {
            var (kids, colW, rowH) = Cells(); int i = kids.IndexOf(child), cols = colW.Length;
            if (i < 0) return new Rect2(Vector2.Zero, child.GetCombinedMinimumSize());
            float hs = GetThemeConstant("h_separation", 4), vs = GetThemeConstant("v_separation", 4);
            float x = colW.Take(i % cols).Sum() + (i % cols) * hs, y = rowH.Take(i / cols).Sum() + (i / cols) * vs;
            return Fit(child, new Rect2(new Vector2(x, y), new Vector2(colW[i % cols], rowH[i / cols])));
        }
    }

    public class FlowContainer : Container
    {
        public enum AlignmentMode { Begin, Center, End }
        /// <summary>
        /// Alignment is ignored by ChildRect, so every line starts at the beginning. In Godot it
        /// shifts each line to the centre or the end.
        /// </summary>
        public AlignmentMode Alignment { get; set; }
        internal override Rect2 ContentRect() => new Rect2(Vector2.Zero, Size);
        internal virtual bool Vertical => false;
        /// <summary>Children in rows (columns when vertical), wrapping at the container's edge.</summary>
        internal override Rect2 ChildRect(Control child)
        {
            static Vector2 Swap(Vector2 v, bool s) => s ? new Vector2(v.Y, v.X) : v;
            float width = Swap(Size, Vertical).X, hs = GetThemeConstant("h_separation", 4), vs = GetThemeConstant("v_separation", 4);
            if (Vertical) (hs, vs) = (vs, hs);
            float x = 0, y = 0, line = 0;
            foreach (var c in VisibleControlChildren())
            {
                var s = Swap(c.GetCombinedMinimumSize(), Vertical);
                if (x > 0 && x + s.X > width) { x = 0; y += line + vs; line = 0; }
                if (c == child) return new Rect2(Swap(new Vector2(x, y), Vertical), Swap(s, Vertical));
                x += s.X + hs; line = Math.Max(line, s.Y);
            }
            return new Rect2(Vector2.Zero, child.GetCombinedMinimumSize());
        }
    }

    public class HFlowContainer : FlowContainer { }
    public class VFlowContainer : FlowContainer { internal override bool Vertical => true; }

    public class SubViewportContainer : Container
    {
        /// <summary>
        /// Stretch only drops the minimum size here. The SubViewport's own Size is left as it is,
        /// whereas Godot resizes it to fit the container.
        /// </summary>
        public bool Stretch { get; set; }
        internal override Vector2 GetMinimumSize() => Stretch ? Vector2.Zero : base.GetMinimumSize();
        internal override Rect2 ChildRect(Control child) => new Rect2(Vector2.Zero, Size);
    }

    /// <summary>A render target and the GUI input of the controls under it.</summary>
    public class Viewport : Node
    {
        public enum Msaa { Disabled, Msaa2X, Msaa4X, Msaa8X }
        private Vector2 _mouse;
        private Control? _hover, _focus, _mouseFocus;
        private bool _handled;

        public bool GuiEmbedSubwindows { get; set; } = true;
        public Msaa Msaa3D { get; set; }
        public bool OwnWorld3D { get; set; }
        public bool TransparentBg { get; set; }

        /// <summary>
        /// This is a fixed 1920×1080 for any plain Viewport. A Control with no Control parent also
        /// takes it as its parent size through GetVisibleRect. Godot reports the real size of the
        /// viewport.
        /// </summary>
        internal virtual Vector2 VisibleSize => new Vector2(1920, 1080);
        public Rect2 GetVisibleRect() => new Rect2(Vector2.Zero, VisibleSize);
        public Vector2 GetMousePosition() => _mouse;
        public Control GuiGetFocusOwner() => IsInstanceValid(_focus) && _focus.IsInsideTree() ? _focus : null;
        public Control GuiGetHoveredControl() => IsInstanceValid(_hover) && _hover.IsInsideTree() ? _hover : null;
        public void SetInputAsHandled() => _handled = true;
        public bool IsInputHandled() => _handled;

        /// <summary>
        /// Only the old owner is told, through FocusExited. There is no focus-entered notice for
        /// the new owner, which Godot sends as focus_entered.
        /// </summary>
        internal void SetFocus(Control? c)
        {
            if (c == _focus) return;
            var old = GuiGetFocusOwner();
            _focus = c;
            old?.RaiseFocusExited();
        }

        internal void Forget(Node n)
        {
            if (n == _hover) _hover = null;
            if (n == _mouseFocus) _mouseFocus = null;
            if (n == _focus) { _focus = null; ((Control)n).RaiseFocusExited(); }
        }

        /// <summary>Visible controls of this viewport, back to front (canvas layer, then tree order).</summary>
        private List<Control> ControlsBackToFront()
        {
            var list = new List<(int layer, int order, Control c)>();
            void Walk(Node n, int layer)
            {
                foreach (var ch in n.GetChildren())
                {
                    if (ch is Viewport) continue;
                    int l = ch is CanvasLayer cl ? cl.Layer : layer;
                    if (ch is Control c && c.IsVisibleInTree()) list.Add((l, list.Count, c));
                    Walk(ch, l);
                }
            }
            Walk(this, 0);
            return list.OrderBy(x => x.layer).ThenBy(x => x.order).Select(x => x.c).ToList();
        }

        private Control? ControlAt(Vector2 p)
        {
            Control.MinSizeCache = new();
            try
            {
                var all = ControlsBackToFront();
                // The test uses the unrotated global rect, so Rotation and PivotOffset have no
                // effect on hits. Godot applies the control's transform when testing a point.
                for (int i = all.Count - 1; i >= 0; i--)
                    if (all[i].MouseFilter != Control.MouseFilterEnum.Ignore && all[i].GetGlobalRect().HasPoint(p) && !Clipped(all[i], p)) return all[i];
                return null;
            }
            finally { Control.MinSizeCache = null; }
        }
        private static bool Clipped(Control c, Vector2 p)
        {
            for (Node n = c.GetParent(); n is Control a; n = n.GetParent())
                if ((a.ClipContents || a is ScrollContainer) && !a.GetGlobalRect().HasPoint(p)) return true;
            return false;
        }

        private Popup? OpenPopupAt(Vector2 p, out bool anyOpen)
        {
            var pops = this.SelfAndDescendants().OfType<Popup>().Where(w => w != this && w.Visible).ToList();
            anyOpen = pops.Count > 0;
            return pops.LastOrDefault(w => new Rect2(new Vector2(w.Position.X, w.Position.Y), new Vector2(w.Size.X, w.Size.Y)).HasPoint(p));
        }

        /// <summary>Feeds an input event: embedded popups first, then the GUI (hover, focus,
        /// GuiInput bubbling, buttons pressed on release), then _UnhandledInput and
        /// _UnhandledKeyInput of the nodes, last child first, until one marks it handled.</summary>
        public void PushInput(InputEvent @event, bool inLocalCoords = false)
        {
            // inLocalCoords is ignored. There is no _Input or _ShortcutInput pass. _UnhandledInput
            // is offered before _UnhandledKeyInput, the reverse of Godot, which calls
            // _unhandled_key_input first.
            _handled = false;
            if (@event is InputEventMouse me)
            {
                _mouse = me.Position;
                if (GuiEmbedSubwindows && this is not Popup)
                {
                    var pop = OpenPopupAt(me.Position, out bool anyOpen);
                    if (pop != null)
                    {
                        var local = me.Position - new Vector2(pop.Position.X, pop.Position.Y);
                        pop.PopupInput(@event, local);
                        return;
                    }
                    if (anyOpen && @event is InputEventMouseButton { Pressed: true })
                    {
                        foreach (var p in this.SelfAndDescendants().OfType<Popup>().Where(w => w.Visible).ToList()) p.Hide();
                        return;
                    }
                }
                if (this is Popup self) { self.PopupInput(@event, me.Position); return; }
                GuiMouse(me);
            }
            else if (GuiGetFocusOwner() is Control f)
            {
                for (Control? c = f; c != null && !_handled; c = c.GetParent() as Control) c.RaiseGuiInput(@event);
            }
            if (_handled) return;
            var nodes = this.SelfAndDescendants().Reverse().ToList();
            foreach (var n in nodes) { if (_handled) return; if (IsInstanceValid(n) && n.IsInsideTree()) n._UnhandledInput(@event); }
            if (@event is InputEventKey)
                foreach (var n in nodes) { if (_handled) return; if (IsInstanceValid(n) && n.IsInsideTree()) n._UnhandledKeyInput(@event); }
        }

        private void GuiMouse(InputEventMouse me)
        {
            var target = ControlAt(me.Position);
            if (target != GuiGetHoveredControl())
            {
                var old = GuiGetHoveredControl();
                _hover = target;
                old?.RaiseMouseExited();
                target?.RaiseMouseEntered();
            }
            var mb = me as InputEventMouseButton;
            if (mb is { ButtonIndex: MouseButton.Left, Pressed: true })
            {
                _mouseFocus = target;
                Control? focusable = target;
                while (focusable != null && focusable.FocusMode == Control.FocusModeEnum.None) focusable = focusable.GetParent() as Control;
                SetFocus(focusable);
            }
            // While the left button is held, the control it went down on takes the motion and the release.
            if (mb is not { Pressed: true } && _mouseFocus != null && IsInstanceValid(_mouseFocus) && _mouseFocus.IsInsideTree()) target = _mouseFocus;
            for (Control? c = target; c != null && !_handled; c = c.GetParent() as Control)
            {
                c.RaiseGuiInput(me);
                if (c.MouseFilter == Control.MouseFilterEnum.Stop) _handled = true;
            }
            if (mb is { ButtonIndex: MouseButton.Left, Pressed: false })
            {
                // A button is pressed when the left button goes up over the button it went down on.
                var pressedOn = _mouseFocus; _mouseFocus = null;
                if (pressedOn is BaseButton b && IsInstanceValid(b) && b.GetGlobalRect().HasPoint(me.Position)) { b.EmitPressed(); _handled = true; }
            }
        }
    }

    public class SubViewport : Viewport
    {
        public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
        public Vector2I Size { get; set; } = new Vector2I(512, 512);
        public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
        internal override Vector2 VisibleSize => Size;
    }

    public class Window : Viewport
    {
        public enum ContentScaleModeEnum { Disabled, CanvasItems, Viewport }
        internal readonly ThemeOverrides Overrides = new();
        public Vector2I Position { get; set; }
        public virtual Vector2I Size { get; set; } = new Vector2I(1920, 1080);
        public Theme Theme { get; set; }
        public bool Visible { get; set; } = true;
        public float ContentScaleFactor { get; set; } = 1f;
        public ContentScaleModeEnum ContentScaleMode { get; set; }
        public Vector2I ContentScaleSize { get; set; }
        internal override Vector2 VisibleSize => Size;
        public void AddThemeColorOverride(StringName name, Color color) => Overrides.Colors[name] = color;
        public void AddThemeFontOverride(StringName name, Font font) => Overrides.Fonts[name] = font;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => Overrides.FontSizes[name] = fontSize;
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Overrides.Styleboxes[name] = stylebox;
        public void Popup(Rect2I? rect = null)
        {
            if (rect is Rect2I r) { Position = r.Position; Size = r.Size; }
            Visible = true;
        }
        public void Hide() { if (!Visible) return; Visible = false; OnHidden(); }
        private protected virtual void OnHidden() { }
        internal virtual void PopupInput(InputEvent e, Vector2 local) { }
    }

    public class Popup : Window
    {
        public Popup() { Visible = false; }
        public event Action PopupHide;
        private protected override void OnHidden() => PopupHide?.Invoke();
    }

    /// <summary>A list of items laid out 8 px from the top and bottom, one row of 24 px each.</summary>
    public class PopupMenu : Popup
    {
        public delegate void IdPressedEventHandler(long id);
        private sealed class Item { public string Text = ""; public int Id; public bool Checkable, Checked, Separator; }
        private readonly List<Item> _items = new();
        private Vector2I? _size;
        public event IdPressedEventHandler IdPressed;

        public int ItemCount => _items.Count;
        public override Vector2I Size
        {
            get => _size ?? new Vector2I(Math.Max(120, 16 + 9 * _items.Select(i => i.Text.Length).DefaultIfEmpty(0).Max()), 16 + 24 * _items.Count);
            set => _size = value;
        }
        private void Add(string label, int id, bool checkable = false, bool separator = false)
            => _items.Add(new Item { Text = label, Id = id < 0 ? _items.Count : id, Checkable = checkable, Separator = separator });
        /// <summary>
        /// accel is ignored and no shortcut is registered for the item, unlike Godot's PopupMenu,
        /// which binds it to the item.
        /// </summary>
        public void AddItem(string label, int id = -1, Key accel = Key.None) => Add(label, id);
        public void AddCheckItem(string label, int id = -1, Key accel = Key.None) => Add(label, id, true);
        public void AddRadioCheckItem(string label, int id = -1, Key accel = Key.None) => Add(label, id, true);
        public void AddSeparator(string label = "", int id = -1) => Add(label, id, separator: true);
        public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
        public string GetItemText(int index) => _items[index].Text;
        public bool IsItemSeparator(int index) => _items[index].Separator;
        public bool IsItemChecked(int index) => _items[index].Checked;
        public void SetItemChecked(int index, bool @checked) => _items[index].Checked = @checked;

        /// <summary>What a click on an item does: raises IdPressed with its id, then hides the menu.</summary>
        public void PressItem(int index)
        {
            if (index < 0 || index >= _items.Count || _items[index].Separator) return;
            IdPressed?.Invoke(_items[index].Id);
            Hide();
        }

        internal override void PopupInput(InputEvent e, Vector2 local)
        {
            if (e is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } || _items.Count == 0) return;
            float rowH = (Size.Y - 16f) / _items.Count;
            int idx = (int)MathF.Floor((local.Y - 8f) / rowH);
            if (local.X >= 0 && local.X < Size.X) PressItem(idx);
        }
    }
}
