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
        /// <summary>Whether the start loads the combat-core mod's stand-in (stubs/CoreMod) beside the mod; `--no-core` or RAF_NO_CORE=1 leaves it out.</summary>
        public bool WithCore { get; set; } = StandIns.Loads("CoreMod");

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
            parser.AddDirectory(Ascent.Engine.GameContent.DataDir);
            parser.Resolve();
            Colony.Start(seed);
            // The game's scene: its root node with the input handlers, the camera and the UI.
            _ = Ascent.Engine.GameRoot.MainNode;

            var asm = LoadModAssembly(ModAssembly);
            // The other mods' stand-ins (stubs/) load first, each unless left out (StandIns.cs).
            var others = StandIns.Names.Where(n => n == "CoreMod" ? WithCore : StandIns.Loads(n)).Select(LoadModAssembly);
            var mods = Loader.Load(others.Append(asm).Where(a => a != null));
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

        static Assembly LoadModAssembly(string name)
        {
            try { return Assembly.Load(new AssemblyName(name)); }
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
                    case "type": Type(rest); break;
                    case "mouse": MouseLine(words.Skip(1).ToList()); break;
                    case "drag": DragLine(rest); break;
                    case "slider": SliderLine(words.Skip(1).ToList()); break;
                    case "trigger": Trigger.Run(this, rest); break;
                    case "ui": PrintUi(); break;
                    case "pawns": PrintPawns(); break;
                    case "pawn": PrintPawn(rest); break;
                    case "weather": WeatherLine(words.Skip(1).ToList()); break;
                    case "save": Colony.Save(rest); Console.WriteLine("saved to " + rest); break;
                    case "load": Colony.Load(rest); Tree.Step(World.TickSeconds); Console.WriteLine("loaded " + rest); break;
                    case "quit": return false;
                    default:
                        Console.WriteLine("lines: tick N | select NAME... | dev [LABEL] | key KEY [ctrl] [shift] [alt] | click TEXT [#N] | type TEXT | mouse left|right X Z [shift] [alt] | mouse left|right|double TEXT [shift] | drag X1 Z1 X2 Z2 [shift] | drag TEXT to TEXT | slider TEXT VALUE | ui | pawns | pawn NAME | weather storm|clear|rain|wind|snow|temperature [N] | save FILE | load FILE | quit");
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
                Console.WriteLine(DevMenu.Commands.Count + " dev commands: " + string.Join(", ",
                    DevMenu.Commands.GroupBy(c => c.Category).Select(g => g.Count() + " in [" + g.Key + "]")));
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

        /// <summary>Presses the visible button showing text (exact first, then the first that starts so);
        /// "TEXT #N" takes the Nth such button. An open popup menu's item showing text goes first.</summary>
        public bool Click(string text)
        {
            int nth = 1, hash = text.LastIndexOf(" #", StringComparison.Ordinal);
            if (hash > 0 && int.TryParse(text[(hash + 2)..], out nth)) text = text[..hash].Trim(); else nth = 1;
            if (Visible(Tree.Root).OfType<PopupMenu>().LastOrDefault() is PopupMenu menu)
            {
                var items = Enumerable.Range(0, menu.ItemCount).Where(k => !menu.IsItemSeparator(k)).ToList();
                int i = items.FirstOrDefault(k => menu.GetItemText(k).Equals(text, StringComparison.OrdinalIgnoreCase),
                    items.FirstOrDefault(k => menu.GetItemText(k).StartsWith(text, StringComparison.OrdinalIgnoreCase), -1));
                if (i >= 0)
                {
                    string item = menu.GetItemText(i);
                    menu.PressItem(i);
                    Settle();
                    Console.WriteLine("clicked menu item [" + item + "]");
                    return true;
                }
            }
            // A click beside an open menu closes it, as in the game.
            foreach (var open in Visible(Tree.Root).OfType<PopupMenu>().ToList()) open.Hide();
            var buttons = Visible(Tree.Root).OfType<Button>().ToList();
            // A button without text of its own shows the labels inside it (e.g. a member row).
            // A button showing nothing at all (an icon tile) goes by the first line of its tooltip.
            IEnumerable<string> Shows(Button x) => x.Text.Trim().Length > 0 ? new[] { x.Text.Trim() } : Visible(x).OfType<Label>().Select(l => l.Text.Trim()).DefaultIfEmpty(Tip(x));
            string Shown(Button x) => string.Join(" ", Shows(x).Where(t => t.Length > 0));
            var exact = buttons.Where(x => Shows(x).Any(t => t.Equals(text, StringComparison.OrdinalIgnoreCase))).ToList();
            var b = (exact.Count > 0 ? exact : buttons.Where(x => Shows(x).Any(t => t.StartsWith(text, StringComparison.OrdinalIgnoreCase))).ToList())
                .Skip(nth - 1).FirstOrDefault();
            // No such button: a text field showing text (or its placeholder) takes a click on the
            // screen, which gives it the focus as in the game.
            if (b == null && nth == 1 && ShowingText(text) is LineEdit) { ScreenClick(new List<string> { "left", text }); return true; }
            if (b == null) { Console.WriteLine("no visible button '" + text + "'" + (nth > 1 ? " #" + nth : "")); return false; }
            string shown = Shown(b);
            bool pressed = b.EmitPressed();
            Settle();
            Console.WriteLine(pressed ? "clicked [" + shown + "]" : "button [" + shown + "] is disabled");
            return pressed;
        }

        // A few frames of Godot's loop with the game clock still, so what a click started settles
        // (UI swaps free the replaced layer on a short timer).
        void Settle()
        {
            for (int f = 0; f < 6; f++) Tree.Step(World.TickSeconds);
        }

        /// <summary>Types text into the field that has the keyboard focus, then presses Enter there.</summary>
        void Type(string text)
        {
            if (Tree.Root.GuiGetFocusOwner() is not LineEdit edit) { Console.WriteLine("no text field has the focus"); return; }
            edit.Text = text;
            foreach (bool down in new[] { true, false })
                Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Enter, PhysicalKeycode = Godot.Key.Enter, Pressed = down });
            Tree.Step(World.TickSeconds);
            Console.WriteLine("typed '" + text + "' + Enter");
        }

        static float Num(string w) => float.Parse(w, System.Globalization.CultureInfo.InvariantCulture);
        static bool Has(List<string> words, string w) => words.Any(x => x.Equals(w, StringComparison.OrdinalIgnoreCase));

        // A click of the left or right button on the map at world point (X, Z), through the game's
        // own mouse input; Alt is held for it when asked. Then one game tick and frame.
        void MouseLine(List<string> w)
        {
            if (w.Count >= 2 && !float.TryParse(w[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) { ScreenClick(w); return; }
            if (w.Count < 3) { Console.WriteLine("mouse left|right X Z [shift] [alt]"); return; }
            var button = w[0].Equals("right", StringComparison.OrdinalIgnoreCase) ? MouseButton.Right : MouseButton.Left;
            bool alt = Has(w, "alt");
            var at = new Vector3(Num(w[1]), 0, Num(w[2]));
            LookAt(at);
            if (alt) Input.SetKeyPressed(Godot.Key.Alt, true);
            Ascent.Engine.HostInput.Click(at, button, Has(w, "shift"));
            Input.SetKeyPressed(Godot.Key.Alt, false);
            World.Active?.Tick();
            Tree.Step(World.TickSeconds);
            Console.WriteLine("mouse " + button + " at (" + w[1] + ", " + w[2] + ")");
        }

        // "mouse left|right|double TEXT [shift]": a click on the screen at the control showing TEXT
        // (a label, a button or a tile named by the first line of its tooltip); double clicks twice.
        void ScreenClick(List<string> w)
        {
            bool dbl = w[0].Equals("double", StringComparison.OrdinalIgnoreCase), shift = Has(w, "shift");
            string text = string.Join(" ", w.Skip(1).Where(x => !x.Equals("shift", StringComparison.OrdinalIgnoreCase)));
            var c = ShowingText(text);
            if (c == null) { Console.WriteLine("nothing on screen shows '" + text + "'"); return; }
            var at = c.GetGlobalRect().GetCenter();
            var button = w[0].Equals("right", StringComparison.OrdinalIgnoreCase) ? MouseButton.Right : MouseButton.Left;
            for (int k = 0; k < (dbl ? 2 : 1); k++)
                foreach (bool down in new[] { true, false })
                    Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = down, DoubleClick = down && k == 1, ShiftPressed = shift, Position = at, GlobalPosition = at });
            Tree.Step(World.TickSeconds);
            Console.WriteLine((dbl ? "double-clicked " : button + " click on ") + text + (shift ? " +shift" : ""));
        }

        // "weather storm", "weather clear", or "weather rain|wind|snow N" (0..1) and "weather temperature N"
        // (°C): sets the game's weather, which the game publishes for the mods.
        void WeatherLine(List<string> w)
        {
            var weather = World.Active?.Weather;
            string key = w.Count > 0 ? char.ToUpperInvariant(w[0][0]) + w[0][1..].ToLowerInvariant() : "";
            if (weather != null && key == "Clear") weather.Clear();
            else if (weather != null && key == "Storm") weather["Storm"] = true;
            else if (weather != null && w.Count == 2 && key is "Rain" or "Wind" or "Snow" or "Temperature") weather[key] = double.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture);
            else { Console.WriteLine("weather storm|clear | weather rain|wind|snow N (0..1) | weather temperature N (°C)"); return; }
            Console.WriteLine("weather: " + (weather.Count == 0 ? "clear" : string.Join(", ", weather.Select(kv => kv.Key + " " + Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture)))));
        }

        // The view is brought over the spot first (as the player scrolls there), so the pointer is
        // on the map, not on a panel.
        static void LookAt(Vector3 p) => Ascent.UI.CameraManager.OverridePositionAndRotation(p, null, null, true);

        // "drag X1 Z1 X2 Z2 [shift]": a left-button drag over the map (Shift held when asked);
        // "drag TEXT to TEXT": a left-button drag on the screen from the control showing the first
        // text to the one showing the second.
        void DragLine(string rest)
        {
            var w = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (w.Count >= 4 && w.Take(4).All(x => float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)))
            {
                bool shift = Has(w, "shift");
                Vector3 p1 = new(Num(w[0]), 0, Num(w[1])), p2 = new(Num(w[2]), 0, Num(w[3]));
                LookAt((p1 + p2) * 0.5f);
                if (shift) Input.SetKeyPressed(Godot.Key.Shift, true);
                Ascent.Engine.HostInput.Drag(p1, p2);
                World.Active?.Tick();
                Input.SetKeyPressed(Godot.Key.Shift, false);
                Tree.Step(World.TickSeconds);
                Console.WriteLine("dragged over the map (" + w[0] + ", " + w[1] + ") → (" + w[2] + ", " + w[3] + ")" + (shift ? " +shift" : ""));
                return;
            }
            int to = rest.IndexOf(" to ", StringComparison.OrdinalIgnoreCase);
            Control from = to > 0 ? ShowingText(rest[..to].Trim()) : null, onto = to > 0 ? ShowingText(rest[(to + 4)..].Trim()) : null;
            if (from == null || onto == null) { Console.WriteLine("drag X1 Z1 X2 Z2 [shift] | drag TEXT to TEXT (both shown on screen)"); return; }
            Vector2 a = from.GetGlobalRect().GetCenter(), b = onto.GetGlobalRect().GetCenter();
            InputEventMouse At(InputEventMouse e, Vector2 p) { e.Position = p; e.GlobalPosition = p; return e; }
            Input.ParseInputEvent(At(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }, a));
            for (int i = 1; i <= 4; i++)
                Input.ParseInputEvent(At(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Left }, a + (b - a) * (i / 4f)));
            Input.ParseInputEvent(At(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false }, b));
            Tree.Step(World.TickSeconds);
            Console.WriteLine("dragged " + rest);
        }

        // "slider TEXT VALUE": the visible slider with a label showing TEXT beside it (under its
        // parent) or TEXT as its tooltip is dragged to VALUE; its own signals fire as in a drag.
        void SliderLine(List<string> w)
        {
            string text = string.Join(" ", w.SkipLast(1));
            bool Named(Godot.Slider s, Func<string, bool> match) => match(Tip(s)) || Visible(s.GetParent()).OfType<Label>().Any(l => match(l.Text.Trim()));
            var sliders = Visible(Tree.Root).OfType<Godot.Slider>().ToList();
            var sl = sliders.FirstOrDefault(s => Named(s, t => t.Equals(text, StringComparison.OrdinalIgnoreCase)))
                ?? sliders.FirstOrDefault(s => Named(s, t => t.StartsWith(text, StringComparison.OrdinalIgnoreCase)));
            if (text.Length == 0 || sl == null || !double.TryParse(w[^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) { Console.WriteLine("slider TEXT VALUE (a visible slider with TEXT beside it or as its tooltip)"); return; }
            sl.DragTo(v);
            Settle();
            Console.WriteLine("slider " + text + " at " + sl.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The visible label, button or text field (by its text or placeholder) whose text is so
        // (exact first, then the first that starts so).
        Control ShowingText(string text)
        {
            var shown = Visible(Tree.Root).OfType<Control>().Where(c => c is Label or Button or LineEdit || IsTile(c)).ToList();
            string[] T(Control c) => c is LineEdit e ? new[] { e.Text.Trim(), e.PlaceholderText.Trim() }
                : new[] { (c is Label l ? l.Text : c is Button bt && bt.Text.Trim().Length > 0 ? bt.Text : Tip(c)).Trim() };
            return shown.FirstOrDefault(c => T(c).Any(t => t.Equals(text, StringComparison.OrdinalIgnoreCase)))
                ?? shown.FirstOrDefault(c => T(c).Any(t => t.StartsWith(text, StringComparison.OrdinalIgnoreCase)));
        }

        // Nodes under n in tree order (all the way down when deep), leaving out whatever is hidden
        // and all below it.
        static string Tip(Control c) => (c.TooltipText ?? "").Split('\n')[0].Trim();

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
                var texts = Contents(win).Prepend(win).Select(TextOf).Where(t => t != null).ToList();
                if (win is PopupMenu pm)
                    texts.AddRange(Enumerable.Range(0, pm.ItemCount).Select(i => pm.IsItemSeparator(i) ? "-- " + pm.GetItemText(i) : "[" + pm.GetItemText(i) + "]"));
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
            Button b => "[" + b.Text + "]" + (b.Text.Length == 0 && Tip(b).Length > 0 ? " " + Tip(b) : "") + (b.Disabled ? " (disabled)" : ""),
            Label l when !string.IsNullOrWhiteSpace(l.Text) => l.Text,
            LineEdit e => "<" + e.Text + ">",
            Control c when IsTile(c) => "{" + c.TooltipText.Split('\n')[0] + string.Concat(c.GetChildren().OfType<Panel>()
                .Where(o => o.Visible && !o.Name.ToString().StartsWith('@') && o.Name.ToString().Length > 0).Select(o => " +" + o.Name)) + "}",
            _ => null,
        };

        // A panel with a tooltip and no text of its own (a tile of a strip, an option dots button).
        static bool IsTile(Control c) => c is Panel && !string.IsNullOrEmpty(c.TooltipText);

        /// <summary>One pawn in full: its line, what its animation tree plays and the model in its
        /// hand, traits, mood and timed mood effects.</summary>
        public void PrintPawn(string name)
        {
            var all = Colony.Agents().ToList();
            var a = all.FirstOrDefault(x => Colony.NameOf(x).Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(x => Colony.NameOf(x).StartsWith(name, StringComparison.OrdinalIgnoreCase));
            if (a == null) { Console.WriteLine("no pawn named " + name); return; }
            Console.WriteLine("  " + Colony.Describe(a));
            if (a.Renderer is RigRenderer rig)
            {
                var tree = rig.Node.AnimationTree;
                var st = tree.State;
                object clip = null;
                if (st.ActionType != null) tree.TreeDec?.Actions.TryGetValue(st.ActionType, out clip);
                string plays = st.IsDead ? "dead" : st.IsDowned ? "downed"
                    : st.ActionType != null ? $"action {st.ActionType.DecName}" + (clip is Animation anim ? " (clip " + anim.ResourceName + ")" : "") + $" at {st.ActionTime:0.##}"
                    : st.AttackType != null ? $"attack {st.AttackType.DecName} (aim {st.AimTime:0.##})" : "no action";
                var hand = rig.Node.GetNodeOrNull<Node3D>("Attachments/RightEquip/Container")?.GetChildren();
                Console.WriteLine("  plays " + plays + "; in hand: " + (hand?.Count > 0 ? string.Join(", ", hand.Select(n => n.Name)) : "nothing"));
            }
            if (a is not Human h) return;
            Console.WriteLine("  wears: " + string.Join(", ", h.Inventory.EquippedApparel.Select(x => x.ShortNameOrLabel)));
            Console.WriteLine("  traits: " + string.Join(", ", h.Traits.GetAllTraits().Select(t => t.DecName)));
            Console.WriteLine($"  mood {h.Mood.CurrentMood:0.00}; effects: "
                + string.Join(", ", h.Mood.TimedEffects.Select(e => $"{e.Key.DecName} ({e.Value:0.#} h)")));
        }

        public void PrintPawns()
        {
            var all = Colony.Agents().ToList();
            foreach (var a in all) Console.WriteLine("  " + Colony.Describe(a));
            var bodies = World.Active?.ActiveMap?.GetSpawnedEntities<Corpse>().ToList() ?? new List<Corpse>();
            foreach (var c in bodies) Console.WriteLine("  " + Colony.Describe(c.InnerHuman));
            var cam = Ascent.UI.CameraManager.Focus;
            Console.WriteLine($"{all.Count} pawns on the map, {bodies.Count} bodies; the camera on ({cam.X:0.#}, {cam.Z:0.#})");
        }
    }
}
