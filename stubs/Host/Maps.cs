// Stand-in for the game's map layer (namespace Ascent.Maps, plus the global TileData): a flat tile
// grid holding spawned entities, the map's agent groups, rooms, effects and save data, expeditions
// to other maps, line of sight, and the path-end behaviours of the pathfinder.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using AshForge.ModLoader;
using Godot;

/// <summary>One tile of a map (the game names it TileData; it sits outside the game's namespaces).</summary>
public class TileData : Ascent.Worlds.Tile
{
    internal TileData(Ascent.Maps.Map map, Vector3I coordinates) : base(map, coordinates) { }
}

namespace Ascent.Worlds
{
    public class Tile
    {
        private readonly Map map;
        internal Tile(Map map, Vector3I coordinates) { this.map = map; Coordinates = coordinates; }
        public Vector3I Coordinates { get; }
        public Vector3I GlobalMapPosition => Coordinates;
        public List<Entity> EntitiesOnTile => map.EntitiesAt(Coordinates);
    }
}

namespace Ascent.Maps.Pathfinder
{
    public enum PathEndBehavior { Normal, End, ExactPosition }
}

namespace Ascent.Maps
{
    public class Map
    {
        private TileData[,] grid;
        private readonly List<Entity> entities = new List<Entity>();
        private static readonly string[] FirstNames = { "Ada", "Bram", "Cora", "Dov", "Esme", "Finn", "Greta", "Hale", "Ines", "Jory", "Kasia", "Lev", "Mara", "Nils", "Orla", "Piet", "Quill", "Rhea", "Sten", "Tova" };
        private static readonly string[] LastNames = { "Ash", "Birch", "Cole", "Dunn", "Eddy", "Frost", "Gale", "Hart", "Ives", "Janssen", "Kerr", "Lund", "Moss", "Nash", "Oakes", "Pryce" };
        private bool inCombat;

        public Map(World world, int width, int depth)
        {
            World = world;
            Width = width; Depth = depth;
            Data = new SaveData { World = world, Bounds = new Vector3I(width, 1, depth), Map = this };
            AgentGroupManager = new AgentGroupManager(this);
            RoomManager = new RoomManager(this);
            VFXSpawnManager = new VFXSpawnManager();
            BuildGrid();
        }

        private void BuildGrid()
        {
            grid = new TileData[Width, Depth];
            for (int x = 0; x < Width; x++)
                for (int z = 0; z < Depth; z++) grid[x, z] = new TileData(this, new Vector3I(x, 0, z));
        }

        public int Width { get; }
        public int Depth { get; }
        public World World { get; internal set; }
        public SaveData Data { get; }
        public AgentGroupManager AgentGroupManager { get; }
        public RoomManager RoomManager { get; }
        public VFXSpawnManager VFXSpawnManager { get; }

        /// <summary>The spawned entities of type T (a snapshot: safe to spawn or destroy while iterating).</summary>
        public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => entities.OfType<T>().ToList();

        internal void Register(Entity e) { if (!entities.Contains(e)) entities.Add(e); }
        internal void Unregister(Entity e) => entities.Remove(e);
        internal List<Entity> EntitiesAt(Vector3I cell) => entities.Where(e => e.PositionWorld.ToMapSpace() is var c && c.X == cell.X && c.Z == cell.Z).ToList();

        /// <summary>Frees the nodes that show this map's entities (the map is closed).</summary>
        internal void FreeRenderers() { foreach (var e in entities) e.FreeRenderer(); }

        public int GetTerrainHeightAtPosition(float x, float z) => 0;

        public TileData GetTileAt(Vector3 position) => TileAt(position.ToMapSpace());
        public Tile GetTileAt(Vector3I cell) => TileAt(cell);
        private TileData TileAt(Vector3I c) => c.X >= 0 && c.Z >= 0 && c.X < Width && c.Z < Depth ? grid[c.X, c.Z] : null;

        public bool InBounds(Vector3 p) => p.X >= 0 && p.Z >= 0 && p.X < Width && p.Z < Depth;
        public Vector3 Clamp(Vector3 p) => new Vector3(Math.Clamp(p.X, 0.5f, Width - 0.5f), p.Y, Math.Clamp(p.Z, 0.5f, Depth - 0.5f));
        public bool IsBlocked(Vector3I cell) => EntitiesAt(cell).OfType<StaticEntity>().Any(s => s.Dec?.BlocksSight == true);

        public Vector3 NearestEdge(Vector3 p)
        {
            float l = p.X, r = Width - p.X, b = p.Z, t = Depth - p.Z, m = Math.Min(Math.Min(l, r), Math.Min(b, t));
            if (m == l) return new Vector3(0.5f, p.Y, p.Z);
            if (m == r) return new Vector3(Width - 0.5f, p.Y, p.Z);
            if (m == b) return new Vector3(p.X, p.Y, 0.5f);
            return new Vector3(p.X, p.Y, Depth - 0.5f);
        }

        /// <summary>Re-links what a read save left loose: entities to this map, the tile grid.</summary>
        public void RecordReadPostProcess()
        {
            foreach (var e in entities) e.Map = this;
            if (grid == null) BuildGrid();
        }

        /// <summary>Setup: spawns a generated human of <paramref name="faction"/> on <paramref name="cell"/>.</summary>
        public Human SpawnHuman(string name, FactionDec faction, Vector3I cell, AgentDec dec = null, ArchetypeDec archetype = null)
        {
            var rng = World.Random;
            dec ??= global::Dec.Database<AgentDec>.Get("Human");
            var taken = new HashSet<string>(World.Maps.SelectMany(m => m.GetSpawnedEntities<Human>())
                .Concat(World.ExpeditionManager.Current?.MemberStates.Keys ?? Enumerable.Empty<Human>()).Select(x => x.Name.First));
            var free = FirstNames.Where(n => !taken.Contains(n)).ToList();
            string first = name ?? (free.Count > 0 ? free[rng.Next(free.Count)] : FirstNames[rng.Next(FirstNames.Length)]);
            string last = LastNames[rng.Next(LastNames.Length)];
            var h = new Human(dec, faction, new PawnName(first, last, name));
            h.ArchetypeDec = archetype;
            h.Generate(rng);
            World.FactionManager.GetOrInitializeFaction(faction);
            if (archetype != null)
            {
                if (archetype.Weapon != null) h.GiveWeapon(archetype.Weapon, archetype.SpareMagazines);
                foreach (var a in archetype.Apparel) h.GiveApparel(a);
            }
            h.Spawn(this, Clamp(cell.ToWorldSpace()), false);
            return h;
        }

        /// <summary>Setup: spawns <paramref name="count"/> of an item (a stack) on a tile.</summary>
        public Item SpawnItem(ItemDec dec, Vector3I cell, int count = 1)
        {
            var it = dec.MakeEntity() as Item;
            if (it == null) return null;
            it.StackCount = count;
            if (it is Weapon w) w.FillAmmo();
            it.Spawn(this, Clamp(cell.ToWorldSpace()), false);
            return it;
        }

        /// <summary>Setup: places a structure on a tile.</summary>
        public StaticEntity PlaceStructure(StaticEntityDec dec, Vector3I cell)
        {
            var s = new StaticEntity(dec);
            s.Spawn(this, cell.ToWorldSpace(), false);
            return s;
        }

        internal void Tick(double dt)
        {
            foreach (var e in entities.ToList())
                if (e.Map == this && !e.IsDestroyed) e.Tick(dt);
            EntitySpawner.Flush();
            if (World.ActiveMap == this) CheckCombat();
        }

        private void CheckCombat()
        {
            var fm = World.FactionManager;
            int hostiles = entities.OfType<Agent>().Count(a => !a.IsDeadOrDowned && a.Faction != null
                && fm.GetRelationship(FactionDecOf.Player, a.Faction) >= FactionRelationship.Hostile);
            bool now = hostiles > 0;
            if (now == inCombat) return;
            inCombat = now;
            ModBus.Publish("CombatState", new CombatStateEvent { InCombat = now, HostileCount = hostiles });
        }
    }

    public class SaveData
    {
        public Vector3I Bounds { get; set; }
        public Destination Destination { get; set; }
        public World World { get; set; }
        internal Map Map;
        internal double LoadedTime;
        internal int LoadedSeed;
        internal List<Human> LoadedHumans;
        internal List<ResearchItemDec> LoadedResearch;
        internal List<SavedThing> LoadedThings;

        /// <summary>Records the game: clock, map size, research done, the map's humans and corpses (shared, so
        /// other records that name a human name the same one) and its structures and loose items.</summary>
        public void Record(global::Dec.Recorder recorder)
        {
            bool write = recorder.Mode == global::Dec.Recorder.Direction.Write;
            var world = World ?? global::Ascent.Worlds.World.Active;
            var map = Map ?? world?.HomeMap;
            double time = write ? world?.Time.CurrentTime.TotalSeconds ?? 0 : 0;
            int w = write ? map?.Width ?? Bounds.X : 0, d = write ? map?.Depth ?? Bounds.Z : 0, seed = world?.Seed ?? 0;
            recorder.Record(ref seed, "Seed");
            var research = write ? world?.ResearchManager.Completed.ToList() ?? new List<ResearchItemDec>() : null;
            var humans = write ? map?.GetSpawnedEntities<Entity>().Select(e => e as Human ?? (e as Corpse)?.InnerHuman).Where(h => h != null).ToList() ?? new List<Human>() : null;
            recorder.Record(ref time, "Time");
            recorder.Record(ref w, "Width");
            recorder.Record(ref d, "Depth");
            recorder.Record(ref research, "Research");
            recorder.Shared().Record(ref humans, "Humans");
            var things = write ? map?.GetSpawnedEntities<Entity>().Where(e => e is StaticEntity || e is Item { Holder: null })
                .Select(e => new SavedThing(e)).ToList() ?? new List<SavedThing>() : null;
            recorder.Record(ref things, "Things");
            if (!write)
            {
                Bounds = new Vector3I(w, 1, d);
                LoadedSeed = seed; LoadedTime = time; LoadedHumans = humans; LoadedResearch = research; LoadedThings = things;
            }
        }
    }

    /// <summary>A structure or a loose item stack in a save: its dec, where it stands (as placed, not
    /// snapped to a tile: the mod keys its standards by position), its facing and stack count.</summary>
    public class SavedThing
    {
        public EntityDec Dec; public float X, Z, Yaw; public int Count = 1;
        SavedThing() { }
        internal SavedThing(Entity e) { Dec = e.Dec; X = e.PositionWorld.X; Z = e.PositionWorld.Z; Yaw = e.Rotation.Y; if (e is Item it) Count = it.StackCount; }
        void Record(global::Dec.Recorder r) { r.Record(ref Dec, "Dec"); r.Record(ref X, "X"); r.Record(ref Z, "Z"); r.Record(ref Yaw, "Yaw"); r.Record(ref Count, "Count"); }

        /// <summary>Puts it back on the map, unless the new map already has the same thing there.</summary>
        internal void Place(Map map)
        {
            var at = new Vector3(X, 0, Z);
            if (Dec == null || map.EntitiesAt(at.ToMapSpace()).Any(e => e.Dec == Dec && e.PositionWorld.DistanceTo(at) < 0.01f)) return;
            var e = Dec.MakeEntity();
            if (e is Item it) { it.StackCount = Count; if (it is Weapon w) w.FillAmmo(); }
            if (e is StaticEntity || e is Item) e.Spawn(map, at, new Vector3(0, Yaw, 0), false);
        }
    }

    public class AgentGroupManager
    {
        private readonly Map map;
        public AgentGroupManager(Map map) { this.map = map; }
        public List<AgentGroup> Groups { get; } = new List<AgentGroup>();
        public AgentGroup SpawnGroup(AgentGroupDec dec, Map map)
        {
            if (dec == null) return null;
            var g = new AgentGroup(dec);
            (map ?? this.map).AgentGroupManager.Groups.Add(g);
            return g;
        }
    }

    public class RoomManager
    {
        private readonly Map map;
        public RoomManager(Map map) { this.map = map; }
        /// <summary>Open ground everywhere: every tile on the map belongs to the one outdoor room.</summary>
        public bool TryGetRoomData(Vector3I cell, out RoomData room)
        {
            room = null;
            if (cell.X < 0 || cell.Z < 0 || cell.X >= map.Width || cell.Z >= map.Depth) return false;
            room = new RoomData { parentRoom = Room.Outdoors };
            return true;
        }
    }

    public class RoomData { public Room parentRoom; }

    public class Room
    {
        public static readonly Room Outdoors = new Room { IsOutdoors = true };
        public bool IsOutdoors { get; private set; }
    }

    public class VFXSpawnManager
    {
        public List<(string name, Transform3D at)> Spawned { get; } = new List<(string, Transform3D)>();
        public void SpawnVFX(string name, Transform3D at) { Spawned.Add((name, at)); if (Spawned.Count > 64) Spawned.RemoveAt(0); }
    }

    public class Expedition
    {
        public enum ExpeditionState { Preparing, Executing, OnExpeditionMap, Returning, Done }
        public enum MemberState { Waiting, Travelling, OnSite, Returned }
        public Destination Destination { get; set; }
        public Dictionary<Human, MemberState> MemberStates { get; set; } = new Dictionary<Human, MemberState>();
        public ExpeditionState State { get; internal set; }
        internal double Timer;

        /// <summary>The members leave the expedition map and travel home.</summary>
        public void LeaveExpeditionMap()
        {
            if (State != ExpeditionState.OnExpeditionMap) return;
            foreach (var h in MemberStates.Keys.ToList())
            {
                if (h.IsSpawned) h.DeSpawn();
                MemberStates[h] = MemberState.Travelling;
            }
            State = ExpeditionState.Returning;
            Timer = 30;
        }
    }

    public class ExpeditionManager
    {
        public Expedition Current { get; private set; }
        public List<Destination> AvailableDestinations { get; } = new List<Destination>();

        /// <summary>Sends the members off: the destination's map is made (its camps on it) and the
        /// members leave home (state Executing); after the journey they play on that map (OnExpeditionMap).</summary>
        public void StartExpedition(Expedition expedition)
        {
            if (Current != null || expedition?.Destination == null || expedition.MemberStates.Count == 0) return;
            Current = expedition;
            expedition.State = Expedition.ExpeditionState.Executing;
            expedition.Timer = 30;
            foreach (var h in expedition.MemberStates.Keys.ToList())
            {
                if (h.IsSpawned) h.DeSpawn();
                expedition.MemberStates[h] = Expedition.MemberState.Travelling;
            }
            MakeMap(World.Active, expedition.Destination);
        }

        internal void Tick(World world)
        {
            var e = Current;
            if (e == null) return;
            if (e.State == Expedition.ExpeditionState.Executing && (e.Timer -= World.TickSeconds) <= 0) Arrive(world, e);
            else if (e.State == Expedition.ExpeditionState.Returning && (e.Timer -= World.TickSeconds) <= 0) Return(world, e);
        }

        private static void MakeMap(World world, Destination dest)
        {
            var map = new Map(world, 48, 48);
            map.Data.Destination = dest;
            dest.ExpeditionMap = map;
            world.Maps.Add(map);
            var camp = dest.Dec?.Camp;
            for (int c = 0; camp != null && c < dest.Dec.CampCount; c++)
            {
                var g = map.AgentGroupManager.SpawnGroup(camp, map);
                var spots = Enumerable.Range(0, 3).Select(k => (new Vector3I(30 + k * 2, 0, 30 + c * 6), Direction.South)).ToList();
                g.Objective = new Objective_GuardArea { Bounds = new AabbI(new Vector3I(26, -24, 26 + c * 6), new Vector3I(12, 48, 8)) };
                g.SpawnAgents(camp, map, spots, "camp");
            }
        }

        private void Arrive(World world, Expedition e)
        {
            var map = e.Destination.ExpeditionMap;
            int i = 0;
            foreach (var h in e.MemberStates.Keys.ToList())
            {
                h.Spawn(map, new Vector3(4.5f + i++, 0, 4.5f), false);
                e.MemberStates[h] = Expedition.MemberState.OnSite;
            }
            world.SetActiveMap(map);
            e.State = Expedition.ExpeditionState.OnExpeditionMap;
        }

        private void Return(World world, Expedition e)
        {
            int i = 0;
            foreach (var h in e.MemberStates.Keys.ToList())
            {
                if (h.Health.IsDead) continue;
                h.Spawn(world.HomeMap, new Vector3(world.HomeMap.Width / 2f + i++, 0, 2.5f), false);
                e.MemberStates[h] = Expedition.MemberState.Returned;
            }
            var map = e.Destination.ExpeditionMap;
            e.Destination.ExpeditionMap = null;
            world.RemoveMap(map);
            world.SetActiveMap(world.HomeMap);
            e.State = Expedition.ExpeditionState.Done;
            Current = null;
        }
    }

    public static class LineOfSight
    {
        public static bool IsVisibleTo(Agent from, Agent to, Map map, ref Vector3 hit)
            => from != null && Trace(from.PositionWorld, to?.PositionWorld ?? default, (to as Human)?.Posture.GetCurrentPosture(), map, ref hit);

        /// <summary>Could <paramref name="from"/>, standing at <paramref name="at"/> in <paramref name="posture"/>, and <paramref name="to"/> see each other?</summary>
        public static bool IsVisibleTo(Agent from, Agent to, Map map, Vector3 at, PostureType posture, ref Vector3 hit)
        {
            if (from == null || to == null) return false;
            var toPosture = (to as Human)?.Posture.GetCurrentPosture();
            return Trace(at, to.PositionWorld, posture == PostureTypeOf.Prone ? posture : toPosture, map, ref hit);
        }

        /// <summary>Visible unless a sight-blocking structure stands between; a prone body is hidden beyond 25 tiles.</summary>
        private static bool Trace(Vector3 a, Vector3 at, PostureType posture, Map map, ref Vector3 hit)
        {
            if (map == null) return false;
            float dist = Geo.FlatDist(a, at);
            if (posture != null && posture == PostureTypeOf.Prone && dist > 25f) { hit = at; return false; }
            int steps = (int)Math.Ceiling(dist * 2);
            var fromCell = a.ToMapSpace(); var toCell = at.ToMapSpace();
            for (int i = 1; i < steps; i++)
            {
                var p = Geo.Add(a, Geo.Mul(Geo.Sub(at, a), i / (float)steps));
                var c = p.ToMapSpace();
                if ((c.X == fromCell.X && c.Z == fromCell.Z) || (c.X == toCell.X && c.Z == toCell.Z)) continue;
                if (map.IsBlocked(c)) { hit = p; return false; }
            }
            hit = at;
            return true;
        }
    }
}
