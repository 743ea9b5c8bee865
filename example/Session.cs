// The start's session: does the host game's part on the stand-in game and answers the typed lines.
// Program.cs runs it on the console; tests drive the same start through Start() and Handle(line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.Entities;
using Ascent.Worlds;
using AshForge.ModLoader;
using Godot;

namespace Example
{
    public sealed class Session
    {
        const string ModAssembly = "RankAndFile";
        readonly Dec.Parser parser = new();

        public SceneTree Tree { get; private set; }
        /// <summary>The mod's context once its Init ran, else null.</summary>
        public ModContext Mod { get; private set; }
        /// <summary>Problems the dec loading met (also printed).</summary>
        public List<string> DecErrors => parser.Errors;

        /// <summary>
        /// Starts the game: the game's decs, a small colony, the mod loaded and initialised by the
        /// loader, the mod's decs, then the end of dec loading (PostLoad runs on every dec).
        /// </summary>
        public void Start(int seed = 1)
        {
            Dec.Database.Clear();
            Loader.Reset();
            Tree = new SceneTree();

            // The game's own content ships beside the host's assembly; the world is built from it.
            parser.AddDirectory(Path.Combine(DirOf(typeof(World).Assembly), "Data"));
            parser.Resolve();
            Colony.Start(seed);
            // The game's scene: its root node with the input handlers, the camera and the UI.
            _ = Ascent.Engine.GameRoot.MainNode;

            var asm = LoadModAssembly();
            var mods = asm != null ? Loader.Load(new[] { asm }) : new List<ModContext>();
            Mod = mods.FirstOrDefault(m => m.ModId == ModAssembly);
            if (Mod == null)
                Console.WriteLine("[example] the mod's class (RankAndFileMod, implementing IAshForgeModContext) is not in the build yet; the colony runs without it.");

            // The mod's decs load after its Init, so the PostLoad patches it installed run.
            var decs = asm != null ? Path.Combine(DirOf(asm), "Decs") : null;
            if (decs != null && Directory.Exists(decs)) parser.AddDirectory(decs);
            parser.Finish();
            Tree.Step(World.TickSeconds);
        }

        static string DirOf(Assembly a) => Path.GetDirectoryName(a.Location);

        static Assembly LoadModAssembly()
        {
            try { return Assembly.Load(new AssemblyName(ModAssembly)); }
            catch (Exception e) { Console.WriteLine("[example] mod assembly not loaded: " + e.Message); return null; }
        }

        /// <summary>Reads lines until `quit` or the end of input.</summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
                if (!Handle(line)) break;
        }

        /// <summary>Answers one line; false after `quit`.</summary>
        public bool Handle(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) return true;
            Console.WriteLine("> " + line.Trim());
            string rest = string.Join(" ", words.Skip(1));
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "tick": Tick(words.Length > 1 ? int.Parse(words[1]) : 1); break;
                    case "select": Select(words.Skip(1).ToList()); break;
                    case "dev": Dev(rest); break;
                    case "key": Key(words.Skip(1).ToList()); break;
                    case "click": Click(rest); break;
                    case "ui": PrintUi(); break;
                    case "pawns": PrintPawns(); break;
                    case "save": Colony.Save(rest); Console.WriteLine("saved to " + rest); break;
                    case "load": Colony.Load(rest); Tree.Step(World.TickSeconds); Console.WriteLine("loaded " + rest); break;
                    case "quit": return false;
                    default:
                        Console.WriteLine("lines: tick N | select NAME... | dev [LABEL] | key KEY [ctrl] [shift] [alt] | click TEXT | ui | pawns | save FILE | load FILE | quit");
                        break;
                }
            }
            catch (Exception e) { Console.WriteLine("error: " + e); }
            return true;
        }

        /// <summary>N game ticks, each followed by one frame of Godot's loop.</summary>
        public void Tick(int n)
        {
            for (int i = 0; i < n; i++)
            {
                World.Active?.Tick();
                Tree.Step(World.TickSeconds);
            }
            Console.WriteLine($"tick {World.Active?.Ticks}, {World.Active?.Time.CurrentTime}");
        }

        void Select(List<string> names)
        {
            var humans = Colony.Humans().ToList();
            var picked = new List<Human>();
            foreach (var name in names)
            {
                var h = humans.FirstOrDefault(x => Colony.NameOf(x).Equals(name, StringComparison.OrdinalIgnoreCase))
                    ?? humans.FirstOrDefault(x => Colony.NameOf(x).StartsWith(name, StringComparison.OrdinalIgnoreCase));
                if (h == null) Console.WriteLine("no pawn named " + name);
                else picked.Add(h);
            }
            Colony.Select(picked);
            Console.WriteLine("selected: " + string.Join(", ", picked.Select(Colony.NameOf)));
        }

        void Dev(string label)
        {
            if (label.Length == 0)
            {
                foreach (var c in DevMenu.Commands) Console.WriteLine($"  [{c.Category}] {c.Label}");
                Console.WriteLine(DevMenu.Commands.Count + " dev commands");
                return;
            }
            var cmd = DevMenu.Find(label);
            if (cmd == null) { Console.WriteLine("no dev command starts with '" + label + "'"); return; }
            Console.WriteLine("dev: " + cmd.Label);
            DevMenu.Run(cmd.Label);
            Tree.Step(World.TickSeconds);
        }

        // The key goes down with its modifiers held, one game tick and frame pass (the game polls
        // held keys there), then it comes up.
        void Key(List<string> words)
        {
            if (words.Count == 0) { Console.WriteLine("key KEY [ctrl] [shift] [alt]"); return; }
            var key = ParseKey(words[0]);
            bool ctrl = words.Skip(1).Any(w => w.Equals("ctrl", StringComparison.OrdinalIgnoreCase));
            bool shift = words.Skip(1).Any(w => w.Equals("shift", StringComparison.OrdinalIgnoreCase));
            bool alt = words.Skip(1).Any(w => w.Equals("alt", StringComparison.OrdinalIgnoreCase));
            if (ctrl) Input.SetKeyPressed(Godot.Key.Ctrl, true);
            if (shift) Input.SetKeyPressed(Godot.Key.Shift, true);
            if (alt) Input.SetKeyPressed(Godot.Key.Alt, true);
            InputEventKey Ev(bool down) => new() { Keycode = key, PhysicalKeycode = key, Pressed = down, CtrlPressed = ctrl, ShiftPressed = shift, AltPressed = alt };
            Input.ParseInputEvent(Ev(true));
            World.Active?.Tick();
            Tree.Step(World.TickSeconds);
            Input.ParseInputEvent(Ev(false));
            Input.SetKeyPressed(Godot.Key.Ctrl, false);
            Input.SetKeyPressed(Godot.Key.Shift, false);
            Input.SetKeyPressed(Godot.Key.Alt, false);
            Tree.Step(World.TickSeconds);
            Console.WriteLine("key " + key + (ctrl ? "+ctrl" : "") + (shift ? "+shift" : "") + (alt ? "+alt" : ""));
        }

        static Key ParseKey(string w)
        {
            if (w.Length == 1 && char.IsDigit(w[0])) return Godot.Key.Key0 + (w[0] - '0');
            if (w.Equals("esc", StringComparison.OrdinalIgnoreCase)) return Godot.Key.Escape;
            return Enum.Parse<Key>(w, true);
        }

        /// <summary>Presses the visible button showing text (exact first, then the first that starts so).</summary>
        public bool Click(string text)
        {
            var buttons = Visible(Tree.Root).OfType<Button>().ToList();
            var b = buttons.FirstOrDefault(x => x.Text.Trim().Equals(text, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(x => x.Text.Trim().StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (b == null) { Console.WriteLine("no visible button '" + text + "'"); return false; }
            bool pressed = b.EmitPressed();
            Tree.Step(World.TickSeconds);
            Console.WriteLine(pressed ? "clicked [" + b.Text + "]" : "button [" + b.Text + "] is disabled");
            return pressed;
        }

        // Nodes under n in tree order (all the way down when deep), leaving out whatever is hidden
        // and all below it.
        static IEnumerable<Node> Visible(Node n, bool deep = true)
        {
            foreach (var c in n.GetChildren())
            {
                if (c is CanvasItem ci && !ci.Visible) continue;
                if (c is Window w && !w.Visible) continue;
                if (c is CanvasLayer l && !l.Visible) continue;
                yield return c;
                if (deep) foreach (var d in Visible(c)) yield return d;
            }
        }

        /// <summary>The visible windows (windows and top-level panels) with their labels and buttons.</summary>
        public void PrintUi()
        {
            int shown = 0;
            foreach (var win in Windows(Tree.Root))
            {
                var texts = Contents(win).Select(TextOf).Where(t => t != null).ToList();
                if (texts.Count == 0) continue;
                shown++;
                Console.WriteLine("window " + win.Name + " (" + win.GetType().Name + ")");
                foreach (var t in texts) Console.WriteLine("  " + t);
            }
            if (shown == 0) Console.WriteLine("no visible window");
        }

        // The windows under n: Godot windows and top-level controls. A plain full-screen layer (a
        // control that lets the mouse through, such as the game's UI root) is looked through.
        static IEnumerable<Node> Windows(Node n)
        {
            foreach (var c in Visible(n, false))
            {
                if (c is Window)
                {
                    yield return c;
                    foreach (var w in Visible(c).OfType<Window>()) yield return w;
                }
                else if (c is Control ctl && !IsLayer(ctl)) yield return c;
                else foreach (var w in Windows(c)) yield return w;
            }
        }

        static bool IsLayer(Control c) =>
            c.MouseFilter == Control.MouseFilterEnum.Ignore && TextOf(c) == null
            && (c.GetType() == typeof(Control) || c.GetType().Namespace != typeof(Control).Namespace);

        // A window's visible nodes, leaving out the windows nested in it (they are listed on their own).
        static IEnumerable<Node> Contents(Node win)
        {
            foreach (var c in Visible(win, false))
            {
                if (c is Window) continue;
                yield return c;
                foreach (var d in Contents(c)) yield return d;
            }
        }

        static string TextOf(Node n) => n switch
        {
            Button b => "[" + b.Text + "]" + (b.Disabled ? " (disabled)" : ""),
            Label l when !string.IsNullOrWhiteSpace(l.Text) => l.Text,
            LineEdit e => "<" + e.Text + ">",
            _ => null,
        };

        public void PrintPawns()
        {
            var all = Colony.Agents().ToList();
            foreach (var a in all) Console.WriteLine("  " + Colony.Describe(a));
            Console.WriteLine(all.Count + " pawns on the map");
        }
    }
}
