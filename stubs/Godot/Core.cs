// Stand-in for the Godot engine's C# API: objects, the scene tree that holds nodes, Variant/
// StringName/NodePath, deferred calls, timers, tweens and the frame loop (SceneTree.Step) that the
// host drives, with Engine/Time counters advanced by that loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Godot
{
    /// <summary>
    /// Imitates the Godot C# API in plain managed code. Each node keeps a list of its children and
    /// joins a SceneTree through EnterTree. Each host call to SceneTree.Step drives node
    /// processing, timers, tweens, deferred calls and queued frees, in that order. Engine names
    /// such as add_child are converted to PascalCase and reach public methods by reflection, both
    /// for deferred calls and for PropagateCall.
    /// </summary>
    public enum Error { Ok = 0, Failed = 1, FileNotFound = 7, FileCantOpen = 12, FileCorrupt = 16 }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _s;
        public StringName(string s) { _s = s ?? ""; }
        public static implicit operator StringName(string s) => new StringName(s);
        public static implicit operator string(StringName? n) => n?._s;
        public bool IsEmpty => _s.Length == 0;
        public override string ToString() => _s;
        public bool Equals(StringName? o) => o is not null && o._s == _s;
        public override bool Equals(object? o) => o is StringName n && Equals(n);
        public override int GetHashCode() => _s.GetHashCode();
        public static bool operator ==(StringName? a, StringName? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(StringName? a, StringName? b) => !(a == b);
    }

    public sealed class NodePath
    {
        private readonly string _s;
        public NodePath(string s) { _s = s ?? ""; }
        public static implicit operator NodePath(string s) => new NodePath(s);
        public override string ToString() => _s;
    }

    /// <summary>A dynamically typed value: holds one boxed value of the types the callers pass.</summary>
    public readonly struct Variant : IEquatable<Variant>
    {
        public enum Type { Nil, Bool, Int, Float, String, Vector2, Vector3, Color, StringName, Object, Dictionary, Array }
        internal readonly object? Obj;
        internal Variant(object? o) { Obj = o is Variant v ? v.Obj : o; }
        public Type VariantType => Obj switch
        {
            null => Type.Nil, bool => Type.Bool, int or long or uint or ulong => Type.Int, float or double => Type.Float,
            string => Type.String, Vector2 => Type.Vector2, Vector3 => Type.Vector3, Color => Type.Color,
            StringName => Type.StringName, Collections.Dictionary => Type.Dictionary, Collections.Array => Type.Array,
            _ => Type.Object,
        };
        public static implicit operator Variant(bool v) => new(v);
        public static implicit operator Variant(int v) => new(v);
        public static implicit operator Variant(long v) => new(v);
        public static implicit operator Variant(float v) => new(v);
        public static implicit operator Variant(double v) => new(v);
        public static implicit operator Variant(string v) => new(v);
        public static implicit operator Variant(StringName v) => new(v);
        public static implicit operator Variant(Color v) => new(v);
        public static implicit operator Variant(Vector2 v) => new(v);
        public static implicit operator Variant(Vector3 v) => new(v);
        public static implicit operator Variant(GodotObject v) => new(v);
        public static implicit operator Variant(Collections.Dictionary v) => new(v);
        public static implicit operator Variant(Collections.Array v) => new(v);
        public static explicit operator int(Variant v) => v.Obj == null ? 0 : Convert.ToInt32(v.Obj);
        public static explicit operator long(Variant v) => v.Obj == null ? 0 : Convert.ToInt64(v.Obj);
        public static explicit operator float(Variant v) => v.Obj == null ? 0 : Convert.ToSingle(v.Obj);
        public static explicit operator double(Variant v) => v.Obj == null ? 0 : Convert.ToDouble(v.Obj);
        public static explicit operator bool(Variant v) => v.Obj != null && Convert.ToBoolean(v.Obj);
        public static explicit operator string(Variant v) => v.Obj?.ToString() ?? "";
        public static explicit operator StringName(Variant v) => v.Obj as StringName ?? new StringName(v.Obj?.ToString() ?? "");
        public static explicit operator Color(Variant v) => v.Obj is Color c ? c : default;
        public static explicit operator Vector2(Variant v) => v.Obj is Vector2 c ? c : default;
        public static explicit operator GodotObject(Variant v) => v.Obj as GodotObject;
        public static explicit operator Collections.Dictionary(Variant v) => v.Obj as Collections.Dictionary;
        public bool Equals(Variant o) => Equals(Obj, o.Obj);
        public override bool Equals(object? o) => o is Variant v && Equals(v);
        public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
        public override string ToString() => Obj?.ToString() ?? "<null>";
    }

    namespace Collections
    {
        public class Array : IEnumerable<Variant>
        {
            private readonly List<Variant> _items = new();
            public void Add(Variant v) => _items.Add(v);
            public int Count => _items.Count;
            public Variant this[int i] { get => _items[i]; set => _items[i] = value; }
            public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class Array<T> : IEnumerable<T>
        {
            private readonly List<T> _items;
            public Array() { _items = new List<T>(); }
            public Array(IEnumerable<T> items) { _items = new List<T>(items); }
            public int Count => _items.Count;
            public T this[int i] => _items[i];
            public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
        {
            private readonly Dictionary<Variant, Variant> _d = new();
            public Variant this[Variant key]
            {
                get => _d.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException(key.ToString());
                set => _d[key] = value;
            }
            public bool ContainsKey(Variant key) => _d.ContainsKey(key);
            public int Count => _d.Count;
            public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _d.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    public class GodotObject
    {
        private static ulong _nextId = 1;
        private ulong _id = _nextId++;
        internal bool Freed;
        private Dictionary<string, Variant>? _meta;

        public ulong GetInstanceId() => _id;
        public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;
        public virtual bool IsQueuedForDeletion() => false;

        public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
        public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);
        public Variant GetMeta(StringName name, Variant @default = default)
            => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;

        /// <summary>The script attached: a class outside the engine's own assembly counts as one.</summary>
        public Variant GetScript() => GetType().Assembly == typeof(GodotObject).Assembly ? default : new Variant(GetType());

        /// <summary>Queues a call of a method by its engine name (e.g. "add_child") for the end of the frame.</summary>
        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            SceneTree.Defer(() => { if (IsInstanceValid(this)) Dispatch(method, args); });
            return default;
        }

        /// <summary>Calls the public method whose snake_case engine name is given; false if there is none.</summary>
        internal bool Dispatch(string method, Variant[] args)
        {
            string pascal = string.Concat(method.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
            foreach (var m in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var ps = m.GetParameters();
                if (m.Name != pascal || m.IsGenericMethodDefinition || ps.Length < args.Length || ps.Skip(args.Length).Any(p => !p.IsOptional)) continue;
                var call = new object?[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    call[i] = i >= args.Length ? ps[i].DefaultValue
                        : ps[i].ParameterType == typeof(Variant) ? args[i]
                        : args[i].Obj == null || ps[i].ParameterType.IsInstanceOfType(args[i].Obj) ? args[i].Obj
                        : Convert.ChangeType(args[i].Obj, ps[i].ParameterType);
                m.Invoke(this, call);
                return true;
            }
            return false;
        }

        internal void ResetIdentity() { _id = _nextId++; if (_meta != null) _meta = new(_meta); }
    }

    public class RefCounted : GodotObject { }

    public class Resource : RefCounted
    {
        public string ResourceName { get; set; } = "";
        public string ResourcePath { get; set; } = "";
        /// <summary>A shallow copy of the same runtime type (arrays of pixel data are copied).</summary>
        public Resource Duplicate(bool subresources = false)
        {
            // The subresources argument is ignored, so nested resources stay shared with the copy;
            // in Godot, passing true duplicates them as well.
            var r = (Resource)MemberwiseClone();
            r.ResetIdentity();
            r.CopyInner();
            return r;
        }
        private protected virtual void CopyInner() { }
    }

    public class Node : GodotObject
    {
        public enum InternalMode { Disabled, Front, Back }
        public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
        public static class MethodName { public static readonly StringName AddChild = "add_child"; }

        private readonly List<Node> _children = new();
        private Node? _parent;
        private bool _queued, _readied;
        internal SceneTree? Tree;

        public StringName Name { get; set; } = "";
        public Node Owner { get; set; }
        public ProcessModeEnum ProcessMode { get; set; }

        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _UnhandledInput(InputEvent @event) { }
        public virtual void _UnhandledKeyInput(InputEvent @event) { }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null || node == this || node._parent != null || node.Freed)
            {
                Console.Error.WriteLine($"[godot] AddChild refused: {(node == null ? "null" : node._parent != null ? "node already has a parent" : "invalid node")}");
                return;
            }
            string name = node.Name;
            if (string.IsNullOrEmpty(name)) name = forceReadableName ? node.GetType().Name : "@" + node.GetType().Name + "@" + node.GetInstanceId();
            string baseName = name; int n = 2;
            while (_children.Any(c => (string)c.Name == name)) name = baseName + n++;
            node.Name = name;
            node._parent = this;
            _children.Add(node);
            if (Tree != null) node.EnterTree(Tree);
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) { Console.Error.WriteLine("[godot] RemoveChild: not a child"); return; }
            _children.Remove(node);
            node._parent = null;
            if (node.Tree != null) node.ExitTree();
        }

        public void MoveChild(Node childNode, int toIndex)
        {
            if (childNode?._parent != this) return;
            _children.Remove(childNode);
            if (toIndex < 0) toIndex += _children.Count + 1;
            // An index past either end is clamped here, where Godot reports an error for it. For
            // example, moving one of three children to -5 leaves two others, gives -5 + 3 = -2,
            // and clamps to 0, so the node goes first.
            _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
        }

        public Node GetParent() => _parent;
        public T GetParent<T>() where T : class => _parent as T;
        public int GetChildCount(bool includeInternal = false) => _children.Count;
        public Node GetChild(int idx, bool includeInternal = false)
        {
            if (idx < 0) idx += _children.Count;
            return idx >= 0 && idx < _children.Count ? _children[idx] : null;
        }
        /// <summary>A snapshot: children may be removed while it is enumerated.</summary>
        public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

        public T GetNodeOrNull<T>(NodePath path) where T : class
        {
            Node? cur = this;
            string p = path.ToString();
            if (p.StartsWith('/')) { cur = Tree?.Root; p = p.Substring(1); if (p.StartsWith("root/")) p = p.Substring(5); else if (p == "root") p = ""; }
            foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (cur == null) return null;
                cur = part == ".." ? cur._parent : part == "." ? cur : cur._children.FirstOrDefault(c => (string)c.Name == part);
            }
            return cur as T;
        }

        public NodePath GetPath()
        {
            var names = new List<string>();
            for (Node? n = this; n != null; n = n._parent) names.Insert(0, n.Name);
            // Outside a tree the names are joined without a leading slash, as in "Parent/Child";
            // Godot prints an error and returns an empty path for a node that is not in the tree.
            return (Tree != null ? "/" : "") + string.Join("/", names);
        }

        public SceneTree GetTree() => Tree;
        public bool IsInsideTree() => Tree != null;
        public Viewport GetViewport()
        {
            for (Node? n = this; n != null; n = n._parent) if (n is Viewport v) return v;
            return null;
        }

        public void QueueFree()
        {
            if (Freed || _queued) return;
            _queued = true;
            SceneTree.QueueDelete(this);
        }
        public override bool IsQueuedForDeletion() => _queued;

        /// <summary>Frees the node and its children at once (QueueFree does it at the end of the frame).</summary>
        public void Free()
        {
            if (Freed) return;
            foreach (var c in _children.ToList()) c.Free();
            _parent?.RemoveChild(this);
            Freed = true;
        }

        public void PropagateCall(StringName method, Collections.Array args = null, bool parentFirst = false)
        {
            var a = args?.ToArray() ?? System.Array.Empty<Variant>();
            if (parentFirst) Dispatch(method, a);
            foreach (var c in _children.ToList()) c.PropagateCall(method, args, parentFirst);
            if (!parentFirst) Dispatch(method, a);
        }

        public Tween CreateTween() => SceneTree.AddTween(new Tween(this));

        internal bool ProcessEnabled()
        {
            for (Node? n = this; n != null; n = n._parent)
                if (n.ProcessMode != ProcessModeEnum.Inherit) return n.ProcessMode != ProcessModeEnum.Disabled;
            return true;
        }

        /// <summary>This node and its descendants, parents before children, in child order.</summary>
        internal IEnumerable<Node> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal void EnterTree(SceneTree tree)
        {
            Tree = tree;
            foreach (var c in _children) c.EnterTree(tree);
            OnEnterTree();
            if (!_readied) { _readied = true; _Ready(); }
        }
        private void ExitTree()
        {
            foreach (var c in _children) c.ExitTree();
            OnExitTree();
            Tree = null;
        }
        private protected virtual void OnEnterTree() { }
        private protected virtual void OnExitTree() => Tree?.Root.Forget(this);
        internal virtual void InternalProcess(double delta) { }
    }

    public class MainLoop : GodotObject { }

    /// <summary>The main loop. The host creates one (it becomes Engine.GetMainLoop()) and calls
    /// Step once per frame.</summary>
    public class SceneTree : MainLoop
    {
        private static readonly List<Action> _deferred = new();
        private static readonly List<Node> _deleteQueue = new();
        private static readonly List<Tween> _tweens = new();
        private readonly List<SceneTreeTimer> _timers = new();

        public Window Root { get; }
        public event Action ProcessFrame;

        public SceneTree()
        {
            _deferred.Clear(); _deleteQueue.Clear(); _tweens.Clear();
            Engine.MainLoop = this;
            Root = new Window { Name = "root" };
            Root.EnterTree(this);
        }

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var t = new SceneTreeTimer { TimeLeft = timeSec };
            _timers.Add(t);
            return t;
        }

        /// <summary>Runs one frame: advances the frame and millisecond counters, raises ProcessFrame,
        /// processes nodes (_Process, Timers), SceneTree timers and tweens, runs the deferred calls and
        /// frees the nodes queued for deletion.</summary>
        public void Step(double delta = 1.0 / 60.0)
        {
            var sw = Stopwatch.StartNew();
            Engine.Advance(delta);
            ProcessFrame?.Invoke();
            foreach (var n in Root.SelfAndDescendants().ToList())
            {
                if (!IsInstanceValid(n) || n.Tree != this || !n.ProcessEnabled()) continue;
                n.InternalProcess(delta);
                n._Process(delta);
            }
            foreach (var t in _timers.ToList())
            {
                t.TimeLeft -= delta;
                if (t.TimeLeft <= 0) { _timers.Remove(t); t.Fire(); }
            }
            foreach (var tw in _tweens.ToList())
                if (!tw.Advance(delta)) _tweens.Remove(tw);
            FlushDeferred();
            FlushDeletes();
            Performance.LastProcessTime = sw.Elapsed.TotalSeconds;
        }

        /// <summary>Runs the queued deferred calls (also those queued by them).</summary>
        public static void FlushDeferred()
        {
            for (int guard = 0; _deferred.Count > 0 && guard < 1000; guard++)
            {
                var batch = _deferred.ToList();
                _deferred.Clear();
                foreach (var a in batch) a();
            }
        }

        internal static void FlushDeletes()
        {
            while (_deleteQueue.Count > 0)
            {
                var batch = _deleteQueue.ToList();
                _deleteQueue.Clear();
                foreach (var n in batch) n.Free();
            }
        }

        internal static void Defer(Action a) => _deferred.Add(a);
        internal static void QueueDelete(Node n) => _deleteQueue.Add(n);
        internal static Tween AddTween(Tween t) { _tweens.Add(t); return t; }
    }

    public class SceneTreeTimer : RefCounted
    {
        public double TimeLeft { get; set; }
        public event Action Timeout;
        internal void Fire() => Timeout?.Invoke();
    }

    public class Timer : Node
    {
        private double _left = -1;
        public double WaitTime { get; set; } = 1.0;
        public bool Autostart { get; set; }
        public bool OneShot { get; set; }
        public event Action Timeout;
        public void Start(double timeSec = -1) { if (timeSec > 0) WaitTime = timeSec; _left = WaitTime; }
        public void Stop() => _left = -1;
        public bool IsStopped() => _left < 0;
        private protected override void OnEnterTree() { if (Autostart && _left < 0) Start(); }
        internal override void InternalProcess(double delta)
        {
            if (_left < 0) return;
            _left -= delta;
            if (_left > 0) return;
            _left = OneShot ? -1 : _left + WaitTime;
            Timeout?.Invoke();
        }
    }

    public readonly struct Callable
    {
        /// <summary>
        /// Only a parameterless Action is wrapped, so CallDeferred drops its args, where Godot
        /// passes them on to the target.
        /// </summary>
        private readonly Action _action;
        private Callable(Action action) { _action = action; }
        public static Callable From(Action action) => new(action);
        /// <summary>Queues the call for the end of the current frame.</summary>
        public void CallDeferred(params Variant[] args) { var a = _action; if (a != null) SceneTree.Defer(a); }
        internal void Call() => _action?.Invoke();
    }

    public abstract class Tweener : RefCounted
    {
        internal double Duration, Elapsed;
        internal bool Started;
        internal virtual void Begin() { }
        internal virtual void Apply(double t) { }
    }
    public class IntervalTweener : Tweener { }
    public class CallbackTweener : Tweener
    {
        internal Callable Callback;
        internal override void Apply(double t) { if (t >= 1) Callback.Call(); }
    }
    public class PropertyTweener : Tweener
    {
        internal GodotObject Target;
        internal string Path;
        internal Variant Final;
        private object? _from;
        internal override void Begin() => _from = GodotObject.IsInstanceValid(Target) ? PropertyPath.Get(Target, Path) : null;
        internal override void Apply(double t)
        {
            if (!GodotObject.IsInstanceValid(Target)) return;
            float w = (float)Math.Clamp(t, 0, 1);
            object? to = Final.Obj;
            // Only float, double, Color, Vector2 and Vector3 start values are blended. An int or
            // any other value keeps its start value and jumps to the final one when the step ends,
            // whereas Godot interpolates int properties too.
            object? v = (_from, to) switch
            {
                (float a, _) => a + ((float)Final - a) * w,
                (double a, _) => a + ((double)Final - a) * w,
                (Color a, Color b) => a.Lerp(b, w),
                (Vector2 a, Vector2 b) => a + (b - a) * w,
                (Vector3 a, Vector3 b) => a.Lerp(b, w),
                _ => w >= 1 ? to : _from,
            };
            PropertyPath.Set(Target, Path, v);
        }
    }

    public class Tween : RefCounted
    {
        private readonly Node? _bound;
        private readonly List<Tweener> _steps = new();
        private int _loops = 1, _loopsDone, _index;
        private bool _done;
        internal Tween(Node? bound) { _bound = bound; }

        public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
            => Add(new PropertyTweener { Target = @object, Path = property.ToString(), Final = finalVal, Duration = duration });
        public IntervalTweener TweenInterval(double time) => Add(new IntervalTweener { Duration = time });
        public CallbackTweener TweenCallback(Callable callback) => Add(new CallbackTweener { Callback = callback });
        public void Kill() => _done = true;
        private T Add<T>(T t) where T : Tweener { _steps.Add(t); return t; }

        /// <summary>Advances by delta seconds; false once finished or killed (its node freed).</summary>
        internal bool Advance(double delta)
        {
            if (_done || _steps.Count == 0 || (_bound != null && !IsInstanceValid(_bound))) return false;
            bool looped = false;
            while (!_done)
            {
                var s = _steps[_index];
                if (!s.Started) { s.Started = true; s.Elapsed = 0; s.Begin(); }
                s.Elapsed += delta;
                if (s.Elapsed < s.Duration) { s.Apply(s.Elapsed / s.Duration); return true; }
                delta = s.Elapsed - s.Duration;
                s.Apply(1);
                if (++_index < _steps.Count) continue;
                _index = 0;
                foreach (var x in _steps) x.Started = false;
                if (_loops > 0 && ++_loopsDone >= _loops) _done = true;
                else if (looped && _steps.Sum(x => x.Duration) <= 0) return true; // a zero-length loop runs once a frame
                looped = true;
                if (_bound != null && !IsInstanceValid(_bound)) return false;
            }
            return false;
        }
    }

    /// <summary>Reads and writes "property:subproperty" paths (e.g. "modulate:a") by reflection.</summary>
    internal static class PropertyPath
    {
        private static string Pascal(string s) => string.Concat(s.Split('_').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        private static object? GetMember(object o, string name)
        {
            var t = o.GetType();
            var p = t.GetProperty(Pascal(name)); if (p != null) return p.GetValue(o);
            var f = t.GetField(Pascal(name)) ?? t.GetField(name.ToUpperInvariant()); return f?.GetValue(o);
        }
        private static void SetMember(object o, string name, object? v)
        {
            var t = o.GetType();
            var p = t.GetProperty(Pascal(name));
            if (p != null) { p.SetValue(o, v is IConvertible && p.PropertyType.IsPrimitive ? Convert.ChangeType(v, p.PropertyType) : v); return; }
            var f = t.GetField(Pascal(name)) ?? t.GetField(name.ToUpperInvariant());
            f?.SetValue(o, v is IConvertible && f.FieldType.IsPrimitive ? Convert.ChangeType(v, f.FieldType) : v);
        }
        internal static object? Get(object o, string path)
        {
            object? cur = o;
            foreach (var part in path.Split(':')) cur = cur == null ? null : GetMember(cur, part);
            return cur;
        }
        internal static void Set(object o, string path, object? v)
        {
            var parts = path.Split(':');
            if (parts.Length == 1) { SetMember(o, parts[0], v); return; }
            object? outer = GetMember(o, parts[0]);
            if (outer == null) return;
            Set(outer, string.Join(":", parts.Skip(1)), v); // outer is boxed: the change lands in the box
            SetMember(o, parts[0], outer);
        }
    }

    public static class Engine
    {
        private static ulong _frames;
        private static double _msec, _lastDelta = 1.0 / 60.0;
        internal static MainLoop? MainLoop;
        public static ulong GetProcessFrames() => _frames;
        /// <summary>
        /// Derived from the last delta alone, so Step(0.02) gives 50; Godot counts frames over real
        /// time.
        /// </summary>
        public static double GetFramesPerSecond() => _lastDelta > 0 ? Math.Round(1.0 / _lastDelta) : 0;
        /// <summary>The SceneTree made last (one is made if none exists yet).</summary>
        public static MainLoop GetMainLoop() => MainLoop ?? new SceneTree();
        internal static ulong Msec => (ulong)_msec;
        internal static void Advance(double delta) { _frames++; _msec += delta * 1000.0; _lastDelta = delta; }
    }

    public static class Time
    {
        /// <summary>Milliseconds of frame time stepped so far (driven by SceneTree.Step, not the wall clock).</summary>
        public static ulong GetTicksMsec() => Engine.Msec;
    }

    public static class Performance
    {
        public enum Monitor { TimeFps, TimeProcess }
        internal static double LastProcessTime;
        public static double GetMonitor(Monitor monitor) => monitor == Monitor.TimeFps ? Engine.GetFramesPerSecond() : LastProcessTime;
    }

    public static class OS
    {
        /// <summary>Where user data goes; the host may point it elsewhere (e.g. a test's temp folder).</summary>
        public static string UserDataDir { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "godot-userdata");
        public static string GetUserDataDir() { System.IO.Directory.CreateDirectory(UserDataDir); return UserDataDir; }
        /// <summary>Nothing is launched outside the engine: the opened paths are recorded.</summary>
        public static readonly List<string> ShellOpened = new();
        public static Error ShellOpen(string uri)
        {
            if (!System.IO.Directory.Exists(uri) && !System.IO.File.Exists(uri) && !uri.Contains("://")) return Error.FileNotFound;
            ShellOpened.Add(uri);
            return Error.Ok;
        }
    }

    public static class GD
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run; Godot seeds its global generator
        /// randomly at startup.
        /// </summary>
        private static readonly Random _rng = new(12345);
        public static float Randf() => (float)_rng.NextDouble();
    }
}
