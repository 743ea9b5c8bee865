// Stands in for the game's mod loader (namespace AshForge.ModLoader): it finds each class that
// implements IAshForgeModContext in the mods' assemblies, constructs it and calls Init with a
// ModContext. The context keeps what a mod registers with the game: save slots (written and read
// by the save menu through ModSaves), schedules run every N game ticks, subscriptions to the bus
// the game publishes on (ModBus.Publish), commands in the game's dev menu (DevMenu), toggles in
// the mod settings, and per-tick callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Ascent.Entities;

namespace AshForge.ModLoader
{
    /// <summary>The entry point of a mod: constructed by the loader, then given its context.</summary>
    public interface IAshForgeModContext
    {
        void Init(ModContext ctx);
    }

    public sealed class ModContext
    {
        internal readonly List<SaveSlot> Slots = new();
        internal readonly List<(int Every, Action Run)> Schedules = new();
        internal readonly List<(string Name, Action<BusEvent> Handler)> Subscriptions = new();
        internal readonly List<Action<GameTickData>> TickHandlers = new();
        internal readonly List<ModSetting> Settings = new();

        public ModContext(string modId) { ModId = modId; }

        public string ModId { get; }

        /// <summary>The mod's unkeyed save slot.</summary>
        public void RegisterSaveData(int version, Func<string> save, Action<ModSaveLoad> load) =>
            RegisterSaveData(null, version, save, load);

        public void RegisterSaveData(string key, int version, Func<string> save, Action<ModSaveLoad> load)
        {
            Slots.RemoveAll(s => s.Key == key);
            Slots.Add(new SaveSlot(key, version, save, load));
        }

        /// <summary>Runs action on every game tick whose number is a multiple of ticks.</summary>
        public void ScheduleEvery(int ticks, Action action) => Schedules.Add((Math.Max(1, ticks), action));

        public void Subscribe(string eventName, Action<BusEvent> handler) => Subscriptions.Add((eventName, handler));

        public void AddDevCommand(string category, string label, Action run) =>
            DevMenu.Commands.Add(new DevCommand(ModId, category, label, run));

        public ModSetting AddToggle(string key, string label, bool defaultValue, string tooltip, Action onChanged)
        {
            var s = new ModSetting(key, label, tooltip, defaultValue, onChanged);
            Settings.Add(s);
            return s;
        }

        public void OnGameTick(Action<GameTickData> handler) => TickHandlers.Add(handler);

        // Counts of what the mod registered, for the loader's summary line and for tests.
        public int SaveSlotCount => Slots.Count;
        public int ScheduleCount => Schedules.Count;
        public int SubscriptionCount => Subscriptions.Count;
        public int TickHandlerCount => TickHandlers.Count;
        public IReadOnlyList<ModSetting> Toggles => Settings;
        public IEnumerable<string> SaveKeys => Slots.Select(s => s.Key);
    }

    internal sealed record SaveSlot(string Key, int Version, Func<string> Save, Action<ModSaveLoad> Load);

    /// <summary>What a save slot's reader is handed: whether the loaded game held the slot, and its text.</summary>
    public sealed class ModSaveLoad
    {
        public ModSaveLoad(bool existed, string data, int version) { Existed = existed; Data = data; Version = version; }
        public bool Existed { get; }
        public string Data { get; }
        public int Version { get; }
    }

    /// <summary>A toggle in the mod's settings; setting Bool to a new value calls the mod's onChanged.</summary>
    public sealed class ModSetting
    {
        readonly Action onChanged;
        bool value;

        public ModSetting(string key, string label, string tooltip, bool defaultValue, Action onChanged)
        {
            Key = key; Label = label; Tooltip = tooltip; value = defaultValue; this.onChanged = onChanged;
        }

        public string Key { get; }
        public string Label { get; }
        public string Tooltip { get; }

        public bool Bool
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                onChanged?.Invoke();
            }
        }
    }

    public sealed class DevCommand
    {
        public DevCommand(string modId, string category, string label, Action run) { ModId = modId; Category = category; Label = label; Run = run; }
        public string ModId { get; }
        public string Category { get; }
        public string Label { get; }
        public Action Run { get; }
    }

    /// <summary>The game's dev menu: the commands every mod added, listed and run by label.</summary>
    public static class DevMenu
    {
        public static readonly List<DevCommand> Commands = new();

        /// <summary>The first command whose label starts with prefix (ordinal, case-insensitive), or null.</summary>
        public static DevCommand Find(string prefix) =>
            Commands.FirstOrDefault(c => c.Label.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            ?? Commands.FirstOrDefault(c => c.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        /// <summary>Runs the command found by prefix; false when none matches. An exception is logged, as the menu would.</summary>
        public static bool Run(string prefix)
        {
            var c = Find(prefix);
            if (c == null) return false;
            Loader.Guard("dev command '" + c.Label + "'", c.Run);
            return true;
        }
    }

    public class BusEvent
    {
        public BusEvent(string name, object data) { Name = name; Data = data; }
        public string Name { get; }
        public object Data { get; }
    }

    public class PawnDiedEvent
    {
        public Agent Pawn { get; set; }
    }

    public class PawnDownedEvent
    {
        public Agent Pawn { get; set; }
    }

    public class DamageDealtEvent
    {
        public Agent Target { get; set; }
        /// <summary>What dealt the damage: the Weapon, or the Entity itself (a public field, read by reflection).</summary>
        public object Source;
        public float Amount { get; set; }
    }

    public class AgentGroupSpawnedEvent
    {
        public string FactionId { get; set; }
        public object Group { get; set; }
    }

    public class CombatStateEvent
    {
        public bool InCombat { get; set; }
        public int HostileCount { get; set; }
    }

    public class GameTickData
    {
        public GameTickData(object source, long tick) { Source = source; Tick = tick; }
        /// <summary>What is ticking: the active mouse mode on the world's tick.</summary>
        public object Source { get; }
        public long Tick { get; }
    }

    /// <summary>The game's event bus: the game publishes, the mods' subscriptions receive.</summary>
    public static class ModBus
    {
        public static void Publish(string name, object data)
        {
            var e = new BusEvent(name, data);
            foreach (var ctx in Loader.Mods.ToList())
                foreach (var (n, h) in ctx.Subscriptions.ToList())
                    if (n == name) Loader.Guard("bus handler for " + name, () => h(e));
        }
    }

    /// <summary>Finds, constructs and initialises the mods; runs their tick work on the world's tick.</summary>
    public static class Loader
    {
        public static readonly List<ModContext> Mods = new();

        /// <summary>
        /// Loads every class implementing IAshForgeModContext in the given assemblies; returns the
        /// contexts of the mods whose Init ran. The mod id is the assembly's name.
        /// </summary>
        public static List<ModContext> Load(IEnumerable<Assembly> assemblies)
        {
            Ascent.Worlds.World.Ticked -= OnWorldTicked;
            Ascent.Worlds.World.Ticked += OnWorldTicked;
            var loaded = new List<ModContext>();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IAshForgeModContext).IsAssignableFrom(t)))
                {
                    IAshForgeModContext mod;
                    try { mod = (IAshForgeModContext)Activator.CreateInstance(t); }
                    catch (Exception e) { Console.WriteLine("[loader] cannot construct " + t.FullName + ": " + (e.InnerException ?? e)); continue; }
                    var ctx = new ModContext(asm.GetName().Name);
                    Mods.Add(ctx);
                    if (!Guard("Init of " + t.FullName, () => mod.Init(ctx)))
                    {
                        // A mod whose Init failed is not loaded: nothing it registered stays.
                        Mods.Remove(ctx);
                        DevMenu.Commands.RemoveAll(c => c.ModId == ctx.ModId);
                        continue;
                    }
                    loaded.Add(ctx);
                    Console.WriteLine($"[loader] {t.FullName} initialised (id={ctx.ModId}): {ctx.SaveSlotCount} save slots, {ctx.ScheduleCount} schedules, "
                        + $"{ctx.SubscriptionCount} subscriptions, {DevMenu.Commands.Count(c => c.ModId == ctx.ModId)} dev commands, {ctx.Toggles.Count} toggles.");
                }
            }
            return loaded;
        }

        /// <summary>Loads the assembly at path (a mod's dll) and its mods.</summary>
        public static List<ModContext> LoadFrom(string path) => Load(new[] { Assembly.LoadFrom(path) });

        /// <summary>Forgets every mod and dev command (a fresh game start in the same process).</summary>
        public static void Reset()
        {
            Mods.Clear();
            DevMenu.Commands.Clear();
        }

        static void OnWorldTicked(Ascent.Worlds.World w) => RunTick(Ascent.UI.Mouse.ActiveMode ?? (object)w, w.Ticks);

        /// <summary>One game tick of mod work: the tick callbacks, then the schedules due on this tick
        /// (the world's tick number, so a loaded game runs them on the same ticks each time).</summary>
        public static void RunTick(object source, long tick)
        {
            var data = new GameTickData(source, tick);
            foreach (var ctx in Mods.ToList())
            {
                foreach (var h in ctx.TickHandlers.ToList()) Guard("tick handler", () => h(data));
                foreach (var (every, run) in ctx.Schedules.ToList())
                    if (tick % every == 0) Guard("schedule every " + every + " ticks (" + run.Method.Name + ")", run);
            }
        }

        /// <summary>Runs a mod's callback; an exception is printed with its stack, and the game goes on.</summary>
        internal static bool Guard(string what, Action run)
        {
            try { run(); return true; }
            catch (Exception e)
            {
                Console.WriteLine("[loader] exception in " + what + ": " + e);
                return false;
            }
        }
    }

    /// <summary>
    /// The save file of a game: the game's own record (written by Dec.Recorder with purpose
    /// ControlState) and every mod's save slots. The save menu calls WriteFile/ReadFile.
    /// </summary>
    public static class ModSaves
    {
        public static void WriteFile(string path, object game)
        {
            var doc = new XElement("SaveGame",
                new XElement("Game", XElement.Parse(Dec.Recorder.Write(game, false, Dec.Recorder.Purpose.ControlState))),
                WriteSlots());
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            doc.Save(path, SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads the game's record into a new T, hands it to install (which makes it the running
        /// game), then gives every mod's slots their saved text.
        /// </summary>
        public static T ReadFile<T>(string path, Action<T> install)
        {
            var doc = XElement.Load(path, LoadOptions.PreserveWhitespace);
            var game = Dec.Recorder.Read<T>(doc.Element("Game").Elements().First().ToString());
            install?.Invoke(game);
            ReadSlots(doc.Element("Mods"));
            return game;
        }

        /// <summary>Every mod's slots; a writer that throws leaves its slot out (logged).</summary>
        public static XElement WriteSlots()
        {
            var mods = new XElement("Mods");
            foreach (var ctx in Loader.Mods)
                foreach (var slot in ctx.Slots)
                {
                    string text = null;
                    if (!Loader.Guard("save slot " + (slot.Key ?? "(unkeyed)") + " of " + ctx.ModId, () => text = slot.Save())) continue;
                    var el = new XElement("Slot", new XAttribute("mod", ctx.ModId), new XAttribute("version", slot.Version));
                    if (slot.Key != null) el.SetAttributeValue("key", slot.Key);
                    // Text that XML cannot hold (control separators) is kept as base64.
                    text ??= "";
                    if (text.All(XmlConvert.IsXmlChar)) el.Value = text;
                    else { el.SetAttributeValue("encoding", "base64"); el.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }
                    mods.Add(el);
                }
            return mods;
        }

        /// <summary>Calls every slot's reader; a slot the save lacks is read as not existed.</summary>
        public static void ReadSlots(XElement mods)
        {
            var saved = mods?.Elements("Slot").ToList() ?? new List<XElement>();
            foreach (var ctx in Loader.Mods)
                foreach (var slot in ctx.Slots)
                {
                    var el = saved.FirstOrDefault(s => (string)s.Attribute("mod") == ctx.ModId && (string)s.Attribute("key") == slot.Key);
                    var text = el == null ? null : (string)el.Attribute("encoding") == "base64" ? Encoding.UTF8.GetString(Convert.FromBase64String(el.Value)) : el.Value;
                    var info = el == null ? new ModSaveLoad(false, null, 0) : new ModSaveLoad(true, text, (int)el.Attribute("version"));
                    Loader.Guard("load slot " + (slot.Key ?? "(unkeyed)") + " of " + ctx.ModId, () => slot.Load(info));
                }
        }
    }
}
