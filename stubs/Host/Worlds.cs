// Stand-in for the game's world layer (namespace Ascent.Worlds): the running world with its maps,
// factions and their relationships, research, the game clock and the weather (published for the
// mods on the capability table). World.Tick() is the host's one-tick entry point;
// World.CreateNew(seed) starts a fresh world.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.Worlds
{
    public class World
    {
        public static World Active { get; private set; }
        /// <summary>Raised at the end of every tick (the loader runs the mods' tick work on it).</summary>
        public static event Action<World> Ticked;
        /// <summary>Seconds of motion per tick at time scale 1 (60 ticks a second): walking, shooting, flight.</summary>
        public const double TickSeconds = 1.0 / 60.0;
        /// <summary>Clock seconds per second of motion: the game clock runs a minute per second, so a
        /// day passes in 24 minutes of play (moods, needs, bleeding and healing go by the clock).</summary>
        public const double ClockRate = 60.0;

        public int Seed { get; private set; }
        public Random Random { get; private set; }
        public List<Map> Maps { get; } = new List<Map>();
        public Map ActiveMap { get; private set; }
        public Map HomeMap { get; private set; }
        public FactionManager FactionManager { get; private set; }
        public ExpeditionManager ExpeditionManager { get; private set; }
        public ResearchManager ResearchManager { get; private set; }
        public GameTime Time { get; private set; }
        public long Ticks { get; private set; }
        /// <summary>The weather over the world, clear at the start: plain facts ("Storm" true; "Rain",
        /// "Wind", "Snow" 0..1; "Temperature" °C) that the game publishes for the mods.</summary>
        public Dictionary<string, object> Weather { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
        private Map pendingMap;

        /// <summary>Starts a new world with one home map of the given size and makes it the active world.</summary>
        public static World CreateNew(int seed, int width = 64, int depth = 64)
        {
            var w = new World
            {
                Seed = seed,
                Random = new Random(seed),
                FactionManager = new FactionManager(),
                ExpeditionManager = new ExpeditionManager(),
                ResearchManager = new ResearchManager(),
                Time = new GameTime(),
            };
            Active = w;
            PublishWeather();
            w.FactionManager.GetOrInitializeFaction(FactionDecOf.Player);
            foreach (var d in global::Dec.Database<Ascent.AI.DestinationDec>.List) w.ExpeditionManager.AvailableDestinations.Add(new Ascent.AI.Destination(d));
            var home = new Map(w, width, depth);
            w.Maps.Add(home);
            w.HomeMap = home;
            w.SetActiveMap(home);
            // A ruined wall stub east of the colony site: the one piece of cover on the open ground.
            var wall = global::Dec.Database<StaticEntityDec>.Get("Wall");
            for (int z = 29; wall != null && z <= 32; z++) home.PlaceStructure(wall, new Vector3I(36, 0, z));
            _ = Ascent.Engine.GameRoot.MainNode;
            return w;
        }

        // The active world's weather on the capability table (AppDomain data
        // "ashforge.native.capabilities") under "ashforge.world/weather@1": a getter answering a copy.
        static void PublishWeather()
        {
            var domain = AppDomain.CurrentDomain;
            if (domain.GetData("ashforge.native.capabilities") is not Dictionary<string, Func<object>> table)
                domain.SetData("ashforge.native.capabilities", table = new Dictionary<string, Func<object>>());
            lock (table) table["ashforge.world/weather@1"] = () => Active == null ? null : new Dictionary<string, object>(Active.Weather, StringComparer.Ordinal);
        }

        /// <summary>Drops the active world (back to the main menu).</summary>
        public static void Close()
        {
            Ascent.UI.Selection.Clear();
            Ascent.UI.GameUI.Teardown();
            if (Active != null) foreach (var m in Active.Maps) m.FreeRenderers();
            Active = null;
        }

        /// <summary>Puts what a read save holds into this fresh world: the clock, research, the humans (the dead as corpses), structures and items.</summary>
        internal void Restore(SaveData data)
        {
            Time.Set(data.LoadedTime);
            foreach (var r in data.LoadedResearch ?? new List<ResearchItemDec>()) ResearchManager.Complete(r, true);
            foreach (var h in data.LoadedHumans ?? new List<Human>())
            {
                if (h == null) continue;
                FactionManager.GetOrInitializeFaction(h.Faction);
                h.Spawn(HomeMap, HomeMap.Clamp(h.PositionWorld), h.Rotation, false);
                if (h.Health.IsDead) h.LeaveCorpse();
            }
            foreach (var t in data.LoadedThings ?? new List<SavedThing>()) t.Place(HomeMap);
        }

        /// <summary>Makes <paramref name="map"/> the map shown and played, then activates it.</summary>
        public void SetActiveMap(Map map)
        {
            if (map != null && !Maps.Contains(map)) Maps.Add(map);
            pendingMap = map;
            ActivateMap();
        }

        /// <summary>Activates the map chosen by SetActiveMap (the game's map switch).</summary>
        public void ActivateMap()
        {
            if (pendingMap == null) pendingMap = ActiveMap ?? HomeMap;
            ActiveMap = pendingMap;
            Ascent.UI.Selection.Clear();
        }

        internal void RemoveMap(Map map)
        {
            Maps.Remove(map);
            if (ActiveMap == map) SetActiveMap(HomeMap);
        }

        /// <summary>Advances the world by one tick: clock, every map's agents, projectiles and trackers.</summary>
        public void Tick()
        {
            Ticks++;
            double dt = TickSeconds * Time.TimeScale;
            Time.Advance(dt * ClockRate);
            FactionManager.Tick(Time.CurrentTime);
            ExpeditionManager.Tick(this);
            foreach (var map in Maps.ToList()) map.Tick(dt);
            Ascent.UI.Mouse.ActiveMode?.Update();
            Ticked?.Invoke(this);
            Ascent.Engine.HostInput.ReleaseHeld();
        }

        /// <summary>Runs <paramref name="n"/> ticks.</summary>
        public void Tick(int n) { for (int i = 0; i < n; i++) Tick(); }
    }

    public class FactionDec : Dec.Dec
    {
        public string DisplayName { get; set; }
        public bool NoRelationshipChange { get; set; }
        public bool IsPlayer { get; set; }
        /// <summary>Relationship value with any faction not listed in StartRelations.</summary>
        public int DefaultRelation { get; set; }
        public Dictionary<FactionDec, int> StartRelations { get; set; } = new Dictionary<FactionDec, int>();
    }

    [global::Dec.StaticReferences]
    public static class FactionDecOf
    {
        public static FactionDec Player;
        public static FactionDec Animals;
    }

    /// <summary>How one faction stands to another; factions at war are Hostile (Enemy is not given by relationship values).</summary>
    public enum FactionRelationship { Friendly, Neutral, Hostile, Enemy }

    public class Faction
    {
        public FactionDec Dec { get; }
        internal readonly Dictionary<FactionDec, int> Relations = new Dictionary<FactionDec, int>();
        private readonly FactionManager manager;
        internal Faction(FactionDec dec, FactionManager manager) { Dec = dec; this.manager = manager; }

        public void AdjustRelationship(Faction other, int amount) => manager.ChangeRelationship(Dec, other.Dec, amount);
        public int GetCurrentRelationship(FactionDec other) => manager.ValueOf(Dec, other);
    }

    public class FactionManager
    {
        private readonly Dictionary<FactionDec, Faction> factions = new Dictionary<FactionDec, Faction>();
        private readonly List<(FactionDec a, FactionDec b, int value, GameTimeDate expiry)> temporary = new List<(FactionDec, FactionDec, int, GameTimeDate)>();
        public IEnumerable<Faction> Factions => factions.Values;

        public Faction GetOrInitializeFaction(FactionDec dec)
        {
            if (dec == null) return null;
            if (!factions.TryGetValue(dec, out var f))
            {
                f = new Faction(dec, this);
                factions[dec] = f;
            }
            return f;
        }

        /// <summary>The relationship value of a towards b: the latest temporary relationship while it
        /// lasts, else the set value, else the start value.</summary>
        internal int ValueOf(FactionDec a, FactionDec b)
        {
            if (a == null || b == null) return 0;
            if (a == b) return 100;
            int v = BaseOf(a, b);
            foreach (var t in temporary)
                if ((t.a == a && t.b == b) || (t.a == b && t.b == a)) v = t.value;
            return Math.Clamp(v, -100, 100);
        }

        private int BaseOf(FactionDec a, FactionDec b)
        {
            if (GetOrInitializeFaction(a).Relations.TryGetValue(b, out int v)) return v;
            if (a.StartRelations != null && a.StartRelations.TryGetValue(b, out var s)) return s;
            if (b.StartRelations != null && b.StartRelations.TryGetValue(a, out var s2)) return s2;
            return Math.Min(a.DefaultRelation, b.DefaultRelation);
        }

        public FactionRelationship GetRelationship(FactionDec a, FactionDec b)
        {
            int v = ValueOf(a, b);
            if (v >= 50) return FactionRelationship.Friendly;
            if (v > -25) return FactionRelationship.Neutral;
            return FactionRelationship.Hostile;
        }

        public void AddTemporaryRelationship(FactionDec a, FactionDec b, int value, GameTimeDate expiry)
            => temporary.Add((a, b, value, expiry));

        public void ChangeRelationship(FactionDec a, FactionDec b, int delta)
        {
            if (a == null || b == null || a == b) return;
            if (a.NoRelationshipChange || b.NoRelationshipChange) return;
            int v = Math.Clamp(BaseOf(a, b) + delta, -100, 100);
            GetOrInitializeFaction(a).Relations[b] = v;
            GetOrInitializeFaction(b).Relations[a] = v;
        }

        public IEnumerable<FactionDec> FactionsWithRelationship(FactionRelationship relationship, FactionDec of)
            => Dec.Database<FactionDec>.List.Where(f => f != of && GetRelationship(of, f) == relationship);

        internal void Tick(GameTimeDate now) => temporary.RemoveAll(t => t.expiry.TotalSeconds <= now.TotalSeconds);
    }

    public class ResearchManager
    {
        private readonly HashSet<ResearchItemDec> done = new HashSet<ResearchItemDec>();
        public IEnumerable<ResearchItemDec> Completed => done;

        public bool IsTechUnlocked(ResearchItemDec dec) => dec != null && done.Contains(dec);

        /// <summary>Completes a research item once all its prerequisites are done.</summary>
        public bool Complete(ResearchItemDec dec, bool force = false)
        {
            if (dec == null || (!force && dec.Prerequisites != null && dec.Prerequisites.Any(p => !done.Contains(p)))) return false;
            done.Add(dec);
            return true;
        }

        private void DevModeCompleteTechAndPrereqs(ResearchItemDec dec)
        {
            if (dec == null || done.Contains(dec)) return;
            if (dec.Prerequisites != null)
                foreach (var p in dec.Prerequisites) DevModeCompleteTechAndPrereqs(p);
            done.Add(dec);
        }
    }

    public class GameTime
    {
        private GameTimeDate now = new GameTimeDate(8 * 3600); // day 0, 08:00
        public GameTimeDate CurrentTime => now;
        public int CurrentDay => (int)(now.TotalSeconds / 86400);
        public int CurrentHour => (int)(now.TotalSeconds % 86400 / 3600);
        public int CurrentMinute => (int)(now.TotalSeconds % 3600 / 60);
        /// <summary>Game seconds per real second.</summary>
        public float TimeScale { get; set; } = 1f;
        internal void Advance(double seconds) => now.AddTime(0, 0, 0, seconds);
        internal void Set(double totalSeconds) => now = new GameTimeDate(totalSeconds);
    }

    public struct GameTimeDate
    {
        private double seconds;
        public GameTimeDate(double totalSeconds) { seconds = totalSeconds; }
        public GameTimeDate(GameTimeDate copy) { seconds = copy.seconds; }
        public double TotalSeconds => seconds;
        public void AddTime(double days, double hours, double minutes, double secs)
            => seconds += days * 86400 + hours * 3600 + minutes * 60 + secs;
        public override string ToString() => $"day {(int)(seconds / 86400)} {(int)(seconds % 86400 / 3600):00}:{(int)(seconds % 3600 / 60):00}";
    }
}
