// Stand-in for the game's UI layer (namespace Ascent.UI): the game's UI root, selection, the action
// bar shown for the selection, mouse modes that turn clicks on the map into selection and orders,
// hotkeys, widget helpers, the camera, and the save menu (save and load of a game file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.UI
{
    public class GameUI : Control
    {
        public static GameUI Instance { get; private set; }
        public ActionBar ActionBar { get; }

        public GameUI()
        {
            Instance = this;
            SetAnchorsPreset(LayoutPreset.FullRect);
            MouseFilter = MouseFilterEnum.Ignore;
            ActionBar = new ActionBar { Name = "ActionBar" };
            AddChild(ActionBar);
        }

        /// <summary>Tears the UI down (the world closed or another was loaded).</summary>
        internal static void Teardown()
        {
            var ui = Instance;
            if (ui == null) return;
            ui.ActionBar.Clear();
            Instance = null;
            ui.QueueFree();
        }
    }

    public static class Selection
    {
        public static List<object> Entities { get; } = new List<object>();
        public static event Action Changed;

        public static void Clear()
        {
            if (Entities.Count == 0) return;
            Entities.Clear();
            OnChanged();
        }

        public static void Select(Entity entity)
        {
            if (entity == null || Entities.Contains(entity)) return;
            Entities.Add(entity);
            OnChanged();
        }

        public static void Deselect(Entity entity) { if (entity != null && Entities.Remove(entity)) OnChanged(); }
        public static bool IsSelected(Entity entity) => entity != null && Entities.Contains(entity);

        private static void OnChanged()
        {
            GameUI.Instance?.ActionBar.SelectionChanged();
            Changed?.Invoke();
        }
    }

    /// <summary>The bar of actions for the selection: Draft/Undraft for selected colonists.</summary>
    public class ActionBar : Control
    {
        private bool created;
        private HBoxContainer box;
        private Button draft;

        internal void SelectionChanged()
        {
            if (!created) { created = true; Create(); }
            Refresh();
        }

        internal void Clear() { if (created) { ClearReferences(); created = false; } }

        public void Create()
        {
            box = new HBoxContainer { Name = "Actions" };
            AddChild(box);
            draft = new Button { Name = "Draft", Text = "Draft" };
            draft.Pressed += ToggleDraft;
            box.AddChild(draft);
        }

        public void Refresh()
        {
            if (draft == null) return;
            var humans = Selected();
            draft.Visible = humans.Count > 0;
            draft.Text = humans.Count > 0 && humans.All(h => h.Combat.IsDrafted) ? "Undraft" : "Draft";
        }

        public void ClearReferences()
        {
            box?.QueueFree();
            box = null; draft = null;
        }

        private static List<Human> Selected()
            => Selection.Entities.OfType<Human>().Where(h => h.Faction == FactionDecOf.Player && !h.IsDeadOrDowned).ToList();

        private void ToggleDraft()
        {
            var humans = Selected();
            bool to = !humans.All(h => h.Combat.IsDrafted);
            foreach (var h in humans) h.Combat.IsDrafted = to;
            Refresh();
        }
    }

    public static class MenuBar
    {
        public static bool MenuOpen { get; set; }
        public static bool AnyMenuOpen() => MenuOpen;
    }

    public static class WidgetMaker
    {
        public enum Orientation { Horizontal, Vertical }
        public enum ScrollType { Horizontal, Vertical, Both }

        private static readonly List<(Control control, Func<bool> when)> visibility = new List<(Control, Func<bool>)>();

        /// <summary>Shows the control only while <paramref name="visibleWhen"/> holds (checked every frame).</summary>
        public static void AddVisibilityControl(Control control, Func<bool> visibleWhen)
        {
            if (control == null || visibleWhen == null) return;
            visibility.Add((control, visibleWhen));
            control.Visible = Safe(visibleWhen);
            if (visibility.Count == 1) ((SceneTree)Godot.Engine.GetMainLoop()).ProcessFrame += UpdateVisibility;
        }

        private static bool Safe(Func<bool> f) { try { return f(); } catch { return false; } }

        private static void UpdateVisibility()
        {
            visibility.RemoveAll(v => !GodotObject.IsInstanceValid(v.control));
            foreach (var (c, when) in visibility) c.Visible = Safe(when);
        }

        private static T Add<T>(Node parent, T node) where T : Node { parent?.AddChild(node); return node; }

        public static BoxContainer MakeBoxContainer(string name, Node parent, Orientation orientation)
            => Add<BoxContainer>(parent, orientation == Orientation.Horizontal ? new HBoxContainer { Name = name } : new VBoxContainer { Name = name });

        public static Button MakeButton(string name, string text, Node parent, Action onPressed, Func<bool> disabledWhen = null)
        {
            var b = Add(parent, new Button { Name = name, Text = text });
            if (onPressed != null) b.Pressed += () => { if (!b.Disabled) onPressed(); };
            if (disabledWhen != null)
            {
                b.Disabled = Safe(disabledWhen);
                ((SceneTree)Godot.Engine.GetMainLoop()).ProcessFrame += () => { if (GodotObject.IsInstanceValid(b)) b.Disabled = Safe(disabledWhen); };
            }
            return b;
        }

        public static ColorRect MakeColor(string name, Node parent, Color color) => Add(parent, new ColorRect { Name = name, Color = color });

        public static FlowContainer MakeFlowContainer(string name, Node parent, Orientation orientation)
            => Add<FlowContainer>(parent, new HFlowContainer { Name = name });

        public static MarginContainer MakeMargins(string name, Node parent, int left, int top, int right, int bottom)
        {
            var m = Add(parent, new MarginContainer { Name = name });
            m.AddThemeConstantOverride("margin_left", left);
            m.AddThemeConstantOverride("margin_top", top);
            m.AddThemeConstantOverride("margin_right", right);
            m.AddThemeConstantOverride("margin_bottom", bottom);
            return m;
        }

        public static PanelContainer MakePanelContainer(string name, Node parent, float minWidth, float minHeight)
            => Add(parent, new PanelContainer { Name = name, CustomMinimumSize = new Vector2(minWidth, minHeight) });

        public static ProgressBar MakeProgressBar(string name, Node parent, Func<double> value, Func<string> caption)
        {
            var bar = Add(parent, new ProgressBar { Name = name, MinValue = 0, MaxValue = 1 });
            var label = new Label { Name = name + " Caption" };
            bar.AddChild(label);
            void Update()
            {
                if (!GodotObject.IsInstanceValid(bar)) return;
                try { bar.Value = value?.Invoke() ?? 0; label.Text = caption?.Invoke() ?? ""; } catch { }
            }
            Update();
            ((SceneTree)Godot.Engine.GetMainLoop()).ProcessFrame += Update;
            return bar;
        }

        public static ScrollContainer MakeScrollContainer(string name, Node parent, ScrollType type)
            => Add(parent, new ScrollContainer { Name = name });

        public static Label MakeText(string name, Func<string> text, Node parent)
        {
            var l = Add(parent, new Label { Name = name });
            void Update() { if (GodotObject.IsInstanceValid(l)) { try { l.Text = text?.Invoke() ?? ""; } catch { } } }
            Update();
            ((SceneTree)Godot.Engine.GetMainLoop()).ProcessFrame += Update;
            return l;
        }

        public static Label MakeText(string name, string text, Node parent) => Add(parent, new Label { Name = name, Text = text });
    }

    /// <summary>Presses its parent button when its key is pressed.</summary>
    public class Hotkey : Node
    {
        public Key Key { get; set; }

        public override void _UnhandledInput(InputEvent e)
        {
            if (!(e is InputEventKey k) || !k.Pressed || k.Echo || k.PhysicalKeycode != Key || k.CtrlPressed || k.AltPressed) return;
            if (GetParent() is BaseButton b && b.IsVisibleInTree() && !b.Disabled)
            {
                b.EmitPressed();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    public abstract class MouseMode
    {
        public bool AllowEmpty { get; set; }
        public bool HighlightHoveredTile { get; set; }

        protected bool TryGetPointerTile(out TileData tile)
        {
            tile = World.Active?.ActiveMap?.GetTileAt(Mouse.PointerWorld);
            return tile != null;
        }

        /// <summary>The entity under the pointer (agents before items before structures), with the ground point and tile.</summary>
        private Entity PerformMouseRaycast(float groundY, out Vector3 hitPoint, out TileData tile)
        {
            var p = Mouse.PointerWorld;
            hitPoint = new Vector3(p.X, groundY, p.Z);
            var map = World.Active?.ActiveMap;
            tile = map?.GetTileAt(p);
            if (map == null) return null;
            return map.GetSpawnedEntities<Entity>()
                .Where(e => !(e is Projectile) && Geo.FlatDist(e.PositionWorld, p) <= 0.75f)
                .OrderBy(e => e is Agent ? 0 : e is Item ? 1 : 2).ThenBy(e => Geo.FlatDist(e.PositionWorld, p))
                .FirstOrDefault();
        }

        internal Entity EntityUnderPointer() => PerformMouseRaycast(0f, out _, out _);

        /// <summary>The press of the left button.</summary>
        public virtual void OnLeftMouseHeld() { }
        public virtual void OnLeftMouseReleased() { }
        public virtual void OnRightMouseReleased() { }
        public virtual bool OnEscapePressed() => false;
        public virtual void Update() { }
        public virtual void Terminate() { }
    }

    /// <summary>The default mode: left click selects, right click orders the selected drafted colonists.</summary>
    public class MouseModeSelect : MouseMode
    {
        public override void OnLeftMouseReleased()
        {
            var e = EntityUnderPointer();
            bool add = Godot.Input.IsPhysicalKeyPressed(Key.Shift);
            if (!add) Selection.Clear();
            if (e == null) return;
            if (add && Selection.IsSelected(e)) Selection.Deselect(e);
            else Selection.Select(e);
        }

        public override void OnRightMouseReleased()
        {
            var drafted = Selection.Entities.OfType<Human>().Where(h => h.CanAcceptOrders && h.Combat.IsDrafted).ToList();
            if (drafted.Count == 0) return;
            var target = EntityUnderPointer() as Agent;
            bool hostile = target != null && target.Faction != null && World.Active.FactionManager.GetRelationship(FactionDecOf.Player, target.Faction) >= FactionRelationship.Hostile;
            if (!TryGetPointerTile(out var tile) && !hostile) return;
            foreach (var h in drafted)
            {
                if (hostile) h.Combat.SetAttackTarget(target);
                else h.Tasks.Enqueue(new TaskMove(h, tile.Coordinates.ToWorldSpace(), false, false), true);
            }
        }

        public override void Terminate() { }
    }

    /// <summary>A mode that picks a spot for an action; right click or Escape leaves it.</summary>
    public class MouseModeAction : MouseMode
    {
        public string Label { get; }
        public MouseModeAction(string label) { Label = label; HighlightHoveredTile = true; }
        public override void OnRightMouseReleased() => Mouse.ResetMode();
        public override bool OnEscapePressed() { Mouse.ResetMode(); return true; }
    }

    public static class Mouse
    {
        private static MouseMode active;
        public static MouseMode ActiveMode => active ??= new MouseModeSelect();
        /// <summary>Where the pointer is on the map (the host sets it before a click).</summary>
        public static Vector3 PointerWorld { get; set; }

        public static void SetMode(MouseMode mode)
        {
            if (ReferenceEquals(mode, active)) return;
            active?.Terminate();
            active = mode;
        }

        public static void ResetMode() => SetMode(new MouseModeSelect());
    }

    /// <summary>Hands mouse buttons that no control took to the active mouse mode.</summary>
    public class MouseInput : Node
    {
        public override void _UnhandledInput(InputEvent e)
        {
            if (!(e is InputEventMouseButton mb) || World.Active == null) return;
            var mode = Mouse.ActiveMode;
            if (mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed) mode.OnLeftMouseHeld();
                else mode.OnLeftMouseReleased();
            }
            else if (mb.ButtonIndex == MouseButton.Right && !mb.Pressed) mode.OnRightMouseReleased();
            else return;
            GetViewport().SetInputAsHandled();
        }
    }

    public static class CameraManager
    {
        private static Camera3D main;
        public static Camera3D Main => main;

        internal static void Attach(Node3D root)
        {
            main = new Camera3D { Name = "Camera" };
            root.AddChild(main);
            var map = World.Active?.ActiveMap;
            OverridePositionAndRotation(new Vector3((map?.Width ?? 64) / 2f, 0f, (map?.Depth ?? 64) / 2f), null, null, false);
        }

        /// <summary>The point on the ground the camera looks at.</summary>
        public static Vector3 Focus { get; private set; }
        public static float Zoom { get; private set; } = 1f;

        /// <summary>Looks at <paramref name="position"/> from above and behind (the camera's height scales with zoom).</summary>
        public static void OverridePositionAndRotation(Vector3 position, Vector3? rotation, float? zoom, bool instant)
        {
            if (main == null) _ = GameRoot.MainNode;
            Focus = position;
            if (zoom.HasValue && zoom.Value > 0) Zoom = zoom.Value;
            main.LookAtFromPosition(new Vector3(position.X, position.Y + 30f * Zoom, position.Z + 20f * Zoom), position);
        }

        internal static void Pan(float dx, float dz) => OverridePositionAndRotation(new Vector3(Focus.X + dx, Focus.Y, Focus.Z + dz), null, null, false);

        /// <summary>The screen point showing a world point.</summary>
        internal static Vector2 ScreenOf(Vector3 world) => main != null ? main.UnprojectPosition(world) : Vector2.Zero;
    }

    public static class SelectionInfo
    {
        public static Entity Open { get; private set; }
        public static void OpenEntityInfo(InventoryInfo info, Entity entity) => Open = entity;
    }

    /// <summary>The save menu: writes the running game (the game's record, then each mod's save
    /// slots) to a file and reads one back into a new world.</summary>
    public class SaveMenu
    {
        /// <summary>Folder the game saves into (a bare file name goes here).</summary>
        public static string SaveDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "saves");
        public static string LastSavedPath { get; private set; }

        private static string Resolve(string fileName)
            => Path.IsPathRooted(fileName) || fileName.Contains('/') || fileName.Contains(Path.DirectorySeparatorChar) ? fileName : Path.Combine(SaveDir, fileName);

        /// <summary>Saves the running game (the game's own save path, so the mods' hooks on it run); returns the file written.</summary>
        public static string SaveTo(string path) { StartSaveToFile(path); return LastSavedPath; }

        private static void StartSaveToFile(string fileName)
        {
            var world = World.Active ?? throw new InvalidOperationException("no game running");
            string path = Resolve(fileName);
            AshForge.ModLoader.ModSaves.WriteFile(path, new SaveData { World = world });
            LastSavedPath = path;
        }

        /// <summary>Loads a save into a new world (CreateNew activates its map), then hands the mods their slots.</summary>
        public static World LoadFrom(string path)
        {
            if (!File.Exists(path)) path = Resolve(path);
            World loaded = null;
            AshForge.ModLoader.ModSaves.ReadFile<SaveData>(path, d =>
            {
                World.Close();
                loaded = World.CreateNew(d.LoadedSeed, d.Bounds.X, d.Bounds.Z);
                loaded.Restore(d);
            });
            return loaded;
        }
    }
}
