// Stand-in for the game's entity layer (namespace Ascent.Entities): entities and their decs,
// humans and agents with health (damage, bleeding, downing, death, the corpse), combat settings, weapons that
// fire projectiles, items, apparel, inventories and loadouts, traits, moods, skills, stats, needs,
// mental states, postures and the rig/animation nodes that show an agent.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using AshForge.ModLoader;
using Godot;

namespace Ascent.Entities
{
    // ---------------------------------------------------------------- entities

    public class Entity
    {
        private static int nextId;
        public int Id { get; } = ++nextId;
        public EntityDec Dec { get; protected set; }
        public Vector3 PositionWorld { get; set; }
        public Vector3 Rotation { get; set; }
        public Map Map { get; internal set; }
        public bool IsSpawned => Map != null && !IsDestroyed;
        public bool IsDestroyed { get; private set; }
        public HealthTracker Health { get; protected set; }
        public EntityRenderer Renderer { get; protected set; }
        public virtual string ShortNameOrLabel => Dec?.Label ?? Dec?.DecName ?? GetType().Name;

        public Entity() { }
        public Entity(EntityDec dec) { Dec = dec; Health = new SimpleHealthTracker(this, dec?.MaxHitPoints ?? 100f); }

        public void Spawn(Map map, Vector3 position, bool flag = false) => Spawn(map, position, Rotation, flag);

        public void Spawn(Map map, Vector3 position, Vector3 rotation, bool flag)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (Map != null) Map.Unregister(this);
            PositionWorld = position;
            Rotation = rotation;
            Map = map;
            map.Register(this);
            OnSpawned();
        }

        protected virtual void OnSpawned() { }

        /// <summary>Frees the node showing the entity (it left the map).</summary>
        internal virtual void FreeRenderer() { }

        /// <summary>Takes the entity off its map without destroying it (picked up, left with an expedition).</summary>
        public virtual void DeSpawn()
        {
            Map?.Unregister(this);
            Map = null;
        }

        public void Destroy()
        {
            if (IsDestroyed) return;
            DeSpawn();
            IsDestroyed = true;
            Ascent.UI.Selection.Deselect(this);
        }

        public virtual void Tick(double dt) { }
        public override string ToString() => ShortNameOrLabel + "#" + Id;
    }

    public abstract class EntityRenderer
    {
        public Entity Owner { get; protected set; }
        public virtual void Update(double dt) { }
    }

    public class Agent : Entity
    {
        public new AgentDec Dec => (AgentDec)base.Dec;
        protected void SetDec(AgentDec dec) => base.Dec = dec;
        public FactionDec Faction { get; protected set; }
        public CombatSettings Combat;
        public Inventory Inventory { get; protected set; }
        public MentalStateTracker Mental { get; protected set; }
        public TaskQueue Tasks { get; }
        public Task ActiveTask { get; private set; }
        public AgentGroup Group { get; internal set; }
        public bool IsDeadOrDowned => Health == null || Health.IsDead || Health.IsDowned;
        private int thinkCountdown;
        /// <summary>Ticks between two asks of the behaviour tree while a task from the tree runs.</summary>
        public static int ThinkInterval = 30;

        public Agent(AgentDec dec, FactionDec faction)
        {
            base.Dec = dec;
            Faction = faction;
            Combat = new CombatSettings(this);
            Inventory = new Inventory(this);
            Mental = new MentalStateTracker(this);
            Tasks = new TaskQueue(this);
            Health = new ComplexHealthTracker(this, dec?.Health ?? new HealthProps());
        }

        public void ChangeFaction(FactionDec faction)
        {
            Faction = faction;
            Group?.Agents.Remove(this);
            Group = null;
            RefreshActiveTask();
        }

        /// <summary>Drops the running task; the next tick takes one from the queue or the behaviour tree.</summary>
        public void RefreshActiveTask()
        {
            ActiveTask?.End();
            ActiveTask = null;
            thinkCountdown = 0;
        }

        internal void StartTask(Task task, bool fromTree)
        {
            if (ReferenceEquals(task, ActiveTask)) return;
            ActiveTask?.End();
            ActiveTask = task;
            if (task != null) { task.FromTree = fromTree; task.Begin(); }
        }

        /// <summary>Picks the next task: mental state, then queued orders, then the behaviour tree.</summary>
        internal void Think()
        {
            thinkCountdown = ThinkInterval;
            if (Mental.InMentalState && Mental.Worker != null)
            {
                if (Mental.Worker.TryGetTaskFor(this, out var mt) && mt != null) { StartTask(mt, true); return; }
                if (Mental.InMentalState) return;
            }
            var queued = Tasks.Dequeue();
            if (queued != null) { StartTask(queued, false); return; }
            var tree = Dec?.BehaviorTree;
            if (tree?.Nodes == null) return;
            foreach (var node in tree.Nodes.ToList())
            {
                if (node == null) continue;
                if (node.TryGetTaskFor(this, out var t) && t != null)
                {
                    if (ActiveTask != null && ActiveTask.FromTree && ActiveTask.SameAs(t)) return;
                    StartTask(t, true);
                    return;
                }
            }
        }

        public override void Tick(double dt)
        {
            if (!IsSpawned) return;
            double clock = dt * World.ClockRate;
            Health.Tick(clock);
            if (Health.IsDead) return;
            TickTrackers(clock);
            if (Health.IsDowned)
            {
                if (ActiveTask != null) RefreshActiveTask();
                Renderer?.Update(dt);
                return;
            }
            Combat.Tick(dt);
            bool orderWaiting = Tasks.Count > 0 && (ActiveTask == null || ActiveTask.FromTree);
            if (ActiveTask == null || !ActiveTask.CanComplete() || orderWaiting
                || (ActiveTask.FromTree && --thinkCountdown <= 0))
            {
                if (ActiveTask != null && !ActiveTask.CanComplete()) RefreshActiveTask();
                if (orderWaiting && ActiveTask != null) RefreshActiveTask();
                Think();
            }
            if (ActiveTask != null && ActiveTask.Step(dt))
            {
                ActiveTask.End();
                ActiveTask = null;
                thinkCountdown = 0;
            }
            Renderer?.Update(dt);
        }

        protected virtual void TickTrackers(double dt) => Mental.Tick(dt);

        /// <summary>Leaves the map: the running task ends (releasing what it reserved).</summary>
        public override void DeSpawn() { RefreshActiveTask(); FreeRenderer(); base.DeSpawn(); }
        internal override void FreeRenderer() { (Renderer as RigRenderer)?.Node.QueueFree(); Renderer = null; }

        internal void OnDowned() { RefreshActiveTask(); Combat.ClearTarget(); }
        internal void OnDied()
        {
            RefreshActiveTask();
            Tasks.Clear();
            Combat.ClearTarget();
            if (Combat.IsDrafted) Combat.IsDrafted = false;
            Group?.Agents.Remove(this);
        }
    }

    public class Human : Agent
    {
        public AgentDec AgentDec => Dec;
        public ArchetypeDec ArchetypeDec { get; internal set; }
        public global::Dec.Dec Archetype => ArchetypeDec;
        public PawnName Name { get; private set; }
        public string Nickname => Name.Nick ?? Name.First;
        public Map ActiveMap => Map;
        public AttackController Attack { get; }
        public bool CanAcceptOrders => IsSpawned && !IsDeadOrDowned && !Mental.InMentalState;
        /// <summary>The body a dead human left on the map.</summary>
        public Entity Corpse { get; private set; }
        public Loadout Loadout { get; }
        public MoodTracker Mood { get; }
        public NeedTracker Needs { get; }
        public PathFinderAgent PathFinder { get; }
        public PostureController Posture { get; }
        public SkillTracker Skills { get; }
        public StatTracker Stats { get; }
        public TraitTracker Traits { get; }
        public override string ShortNameOrLabel => Name.ShortName;

        public Human(AgentDec dec, FactionDec faction, PawnName name) : base(dec, faction)
        {
            Name = name ?? new PawnName("Nameless", "", null);
            Attack = new AttackController(this);
            Loadout = new Loadout(this);
            Mood = new MoodTracker(this);
            Needs = new NeedTracker(this);
            PathFinder = new PathFinderAgent(this);
            Posture = new PostureController(this);
            Skills = new SkillTracker(this);
            Stats = new StatTracker(this);
            Traits = new TraitTracker(this);
        }

        /// <summary>Character generation: rolls traits and skills from the world's seeded random.</summary>
        public void Generate(Random rng)
        {
            Skills.Roll(rng);
            Traits.Roll(rng);
            Traits.Initialize();
            Stats.Recalculate();
        }

        private Human() : this(null, null, null) { }

        /// <summary>Save/load: who the human is, where, and what it carries.</summary>
        private void Record(global::Dec.Recorder r)
        {
            bool write = r.Mode == global::Dec.Recorder.Direction.Write;
            string first = Name.First, last = Name.Last, nick = Name.Nick;
            AgentDec dec = Dec; FactionDec faction = Faction; ArchetypeDec arch = ArchetypeDec;
            float x = PositionWorld.X, z = PositionWorld.Z, heading = Rotation.Y;
            var traits = write ? Traits.GetAllTraits().ToList() : null;
            var skills = write ? Skills.Exp : null;
            WeaponDec weapon = Inventory.PrimaryWeapon?.WeaponDec;
            int ammo = Inventory.PrimaryWeapon?.CurrentAmmo ?? 0;
            int spare = weapon?.Ammo != null ? Inventory.GetStoredQuantity(weapon.Ammo) : 0;
            var apparel = write ? Inventory.EquippedApparel.Select(a => a.ApparelDec).ToList() : null;
            var injuries = write ? (Health as ComplexHealthTracker)?.AllInjuries.ToList() : null;
            bool drafted = Combat.IsDrafted, dead = Health.IsDead;
            float mood = Mood.CurrentMood;
            r.Record(ref first, "First"); r.Record(ref last, "Last"); r.Record(ref nick, "Nick");
            r.Record(ref dec, "Dec"); r.Record(ref faction, "Faction"); r.Record(ref arch, "Archetype");
            r.Record(ref x, "X"); r.Record(ref z, "Z"); r.Record(ref heading, "Heading");
            r.Record(ref traits, "Traits"); r.Record(ref skills, "Skills");
            r.Record(ref weapon, "Weapon"); r.Record(ref ammo, "Ammo"); r.Record(ref spare, "SpareAmmo");
            r.Record(ref apparel, "Apparel"); r.Record(ref injuries, "Injuries");
            r.Record(ref drafted, "Drafted"); r.Record(ref mood, "Mood"); r.Record(ref dead, "Dead");
            if (write) return;
            SetDec(dec); Faction = faction; ArchetypeDec = arch;
            Health = new ComplexHealthTracker(this, dec?.Health ?? new HealthProps());
            Name = new PawnName(first, last, nick);
            PositionWorld = new Vector3(x, 0, z); Rotation = new Vector3(0, heading, 0);
            foreach (var t in traits ?? new List<TraitDec>()) Traits.AddTrait(t);
            if (skills != null) foreach (var kv in skills) Skills.Exp[kv.Key] = kv.Value;
            if (weapon != null)
            {
                var w = GiveWeapon(weapon, 0);
                w.Load(ammo - w.CurrentAmmo);
                if (spare > 0 && weapon.Ammo != null) Inventory.TryAddToInventory((Item)weapon.Ammo.MakeEntity(), spare, false);
            }
            foreach (var a in apparel ?? new List<ApparelDec>()) GiveApparel(a);
            foreach (var i in injuries ?? new List<Injury>()) ((ComplexHealthTracker)Health).AllInjuries.Add(i);
            if (dead) Health.LoadDead();
            Mood.Set(mood);
            if (drafted) Combat.IsDrafted = true;
        }

        /// <summary>Death: his body stays on the map as a corpse and he leaves the map's spawned entities
        /// (his Map stays the corpse's: he is still of that map, and a save holds him).</summary>
        internal void LeaveCorpse()
        {
            if (Map == null || Corpse != null) return;
            FreeRenderer();
            Map.Unregister(this);
            Corpse = new Ascent.Entities.Corpse(this);
            Corpse.Spawn(Map, PositionWorld, Rotation, false);
        }

        /// <summary>Leaves the map, the dead with their corpse.</summary>
        public override void DeSpawn() { Corpse?.DeSpawn(); base.DeSpawn(); }

        public void MoveTo(Vector3 position) => Tasks.Enqueue(new TaskMove(this, position, false, false), true);

        /// <summary>Setup helper: makes a weapon of <paramref name="dec"/>, equips it loaded and stores spare magazines.</summary>
        public Weapon GiveWeapon(WeaponDec dec, int spareMagazines = 2)
        {
            var w = dec?.MakeEntity() as Weapon;
            if (w == null) return null;
            w.FillAmmo();
            Inventory.TryEquipWeapon(w, WeaponSlot.Primary, false);
            if (dec.Ammo != null && spareMagazines > 0)
            {
                var ammo = dec.Ammo.MakeEntity() as Item;
                Inventory.TryAddToInventory(ammo, dec.MagazineSize * spareMagazines, false);
            }
            return w;
        }

        /// <summary>Setup helper: makes and wears a piece of apparel.</summary>
        public Apparel GiveApparel(ApparelDec dec)
        {
            var a = dec?.MakeEntity() as Apparel;
            if (a != null) Inventory.Wear(a);
            return a;
        }

        protected override void OnSpawned()
        {
            if (Renderer == null) Renderer = new RigRenderer(this);
        }

        protected override void TickTrackers(double dt)
        {
            base.TickTrackers(dt);
            Needs.Tick(dt);
            Mood.Tick(dt);
            Posture.Tick(dt / World.ClockRate);
        }
    }

    /// <summary>A dead human's body on the map.</summary>
    public class Corpse : Entity
    {
        public Human InnerHuman { get; }
        internal Corpse(Human human) { InnerHuman = human; }
        public override string ShortNameOrLabel => "corpse of " + InnerHuman.ShortNameOrLabel;
    }

    /// <summary>Who a generated human is (raid leader, scavenger, colonist): the kit it is given.</summary>
    public class ArchetypeDec : global::Dec.Dec
    {
        public WeaponDec Weapon { get; set; }
        public List<ApparelDec> Apparel { get; set; } = new List<ApparelDec>();
        public int SpareMagazines { get; set; } = 2;
        public List<TraitDec> Traits { get; set; } = new List<TraitDec>();
    }

    public class StaticEntity : Entity
    {
        public new StaticEntityDec Dec => (StaticEntityDec)base.Dec;
        public StaticEntity(StaticEntityDec dec) : base(dec) { }
        protected override void OnSpawned()
        {
            if (Renderer == null && Dec?.Renderer is MeshRendererProps props) Renderer = new MeshRenderer(this, props);
        }
        public override void DeSpawn() { FreeRenderer(); base.DeSpawn(); }
        internal override void FreeRenderer() { (Renderer as MeshRenderer)?.Free(); Renderer = null; }
    }

    public class Item : Entity
    {
        public ItemDec ItemDec => (ItemDec)Dec;
        public int StackCount { get; set; } = 1;
        /// <summary>The agent carrying or wearing the item, if any.</summary>
        public Agent Holder { get; internal set; }
        /// <summary>The agent walking to pick the item up.</summary>
        public Agent ReservedBy { get; internal set; }
        public string ShortNameOrLabelWithStackCount => StackCount > 1 ? ShortNameOrLabel + " x" + StackCount : ShortNameOrLabel;
        public Item(ItemDec dec) : base(dec) { }
        public float Mass => (ItemDec?.Mass ?? 0f) * StackCount;
    }

    public class Weapon : Item
    {
        private int curAmmo;
        public WeaponDec WeaponDec => (WeaponDec)Dec;
        public Agent Wielder => Holder;
        public bool UsesAmmo => WeaponDec.IsRanged && WeaponDec.Ammo != null && WeaponDec.MagazineSize > 0;
        public int CurrentAmmo => curAmmo;
        public float AimTime => WeaponDec.RangedAttack?.AimTime ?? 0.5f;
        public Weapon(WeaponDec dec) : base(dec) { }
        public void FillAmmo() => curAmmo = WeaponDec.MagazineSize;
        internal bool TryUseRound() { if (!UsesAmmo) return true; if (curAmmo <= 0) return false; curAmmo--; return true; }
        internal void Load(int rounds) => curAmmo = Math.Min(WeaponDec.MagazineSize, curAmmo + rounds);
    }

    public class Apparel : Item
    {
        public ApparelDec ApparelDec => (ApparelDec)Dec;
        public Apparel(ApparelDec dec) : base(dec) { }
    }

    public class Projectile : Entity
    {
        private Vector3 velocity;
        private Vector3 start;
        private float maxDistance;
        public ProjectileDec ProjectileDec => (ProjectileDec)Dec;
        public Entity Launcher { get; private set; }
        public Weapon Weapon { get; private set; }
        public Projectile(ProjectileDec dec) : base(dec) { }

        /// <summary>Fires the projectile from where it was spawned towards <paramref name="target"/>;
        /// <paramref name="spread"/> offsets the aim point sideways (x) and up (y), in tiles.</summary>
        public void LaunchAt(Vector3 target, Vector2 spread, Agent shooter)
        {
            Launcher = shooter;
            Weapon = shooter?.Inventory?.PrimaryWeapon;
            start = PositionWorld;
            var d = Geo.Sub(target, start);
            var flat = Geo.Normalize(new Vector3(d.X, 0, d.Z));
            var side = new Vector3(-flat.Z, 0, flat.X);
            var aim = Geo.Add(target, Geo.Add(Geo.Mul(side, spread.X), new Vector3(0, spread.Y, 0)));
            float speed = ProjectileDec.Speed > 0 ? ProjectileDec.Speed : 60f;
            velocity = Geo.Mul(Geo.Normalize(Geo.Sub(aim, start)), speed);
            float range = Weapon?.WeaponDec?.Range ?? 30f;
            maxDistance = Math.Max(range * 1.5f, Geo.Length(Geo.Sub(aim, start)) + 5f);
        }

        /// <summary>Moves the projectile one step; the first agent it passes close to is hit.</summary>
        public void Update(double deltaTime)
        {
            if (!IsSpawned) return;
            var from = PositionWorld;
            var to = Geo.Add(from, Geo.Mul(velocity, (float)deltaTime));
            Agent hit = null; float bestT = float.MaxValue;
            foreach (var a in Map.GetSpawnedEntities<Agent>())
            {
                if (a == Launcher || a.Health.IsDead) continue;
                float radius = a is Human h ? h.Posture.HitRadius : 0.4f;
                float t = Geo.SegmentHit(from, to, a.PositionWorld, radius);
                if (t >= 0 && t < bestT) { bestT = t; hit = a; }
            }
            PositionWorld = to;
            if (hit != null)
            {
                PositionWorld = hit.PositionWorld;
                var pd = ProjectileDec;
                hit.Health.Damage(new DamageData
                {
                    Amount = pd.Damage, Type = pd.DamageType, Penetration = pd.Penetration,
                    HitPart = hit.Health is ComplexHealthTracker c ? c.RandomPart(Map.World.Random) : null,
                    ReportLabel = "shot by " + (Launcher?.ShortNameOrLabel ?? "?"),
                    Source = (object)Weapon ?? Launcher,
                });
                Destroy();
                return;
            }
            if (Geo.Length(Geo.Sub(to, start)) > maxDistance || !Map.InBounds(to)) Destroy();
        }

        public override void Tick(double dt) => Update(dt);
    }

    /// <summary>A few vector helpers the stand-in uses (plain float maths on the X/Y/Z fields).</summary>
    public static class Geo
    {
        public static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 Sub(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 Mul(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);
        public static float Length(Vector3 a) => MathF.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        public static float Dist(Vector3 a, Vector3 b) => Length(Sub(a, b));
        public static float FlatDist(Vector3 a, Vector3 b) { float x = a.X - b.X, z = a.Z - b.Z; return MathF.Sqrt(x * x + z * z); }
        public static Vector3 Normalize(Vector3 a) { float l = Length(a); return l < 1e-6f ? new Vector3(0, 0, 0) : Mul(a, 1f / l); }
        public static Vector3 MoveToward(Vector3 from, Vector3 to, float step)
        {
            var d = Sub(to, from); float l = Length(d);
            return l <= step || l < 1e-6f ? to : Add(from, Mul(d, step / l));
        }
        /// <summary>Fraction along a-b where the segment first comes within r of p (planar), or -1.</summary>
        public static float SegmentHit(Vector3 a, Vector3 b, Vector3 p, float r)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z, len2 = dx * dx + dz * dz;
            float t = len2 < 1e-9f ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Z - a.Z) * dz) / len2, 0, 1);
            float cx = a.X + dx * t - p.X, cz = a.Z + dz * t - p.Z;
            return cx * cx + cz * cz <= r * r ? t : -1;
        }
        public static float Heading(Vector3 from, Vector3 to) => MathF.Atan2(to.X - from.X, to.Z - from.Z);
    }

    // ---------------------------------------------------------------- decs

    public class EntityDec : global::Dec.Dec
    {
        public float MaxHitPoints { get; set; } = 100f;
        public float Mass { get; set; }
        public virtual Entity MakeEntity() => new Entity(this);
    }

    public class AgentDec : EntityDec
    {
        public Dictionary<NeedDec, NeedSettings> Needs { get; set; } = new Dictionary<NeedDec, NeedSettings>();
        public BehaviorTreeDec BehaviorTree { get; set; }
        public Dictionary<DamageTypeDec, float> DamageResist { get; set; } = new Dictionary<DamageTypeDec, float>();
        public HealthProps Health { get; set; } = new HealthProps();
        public AnimTreeDec AnimTree { get; set; }
        public float MeleeDamage { get; set; } = 8f;
        public override Entity MakeEntity() => new Agent(this, null);
    }

    public class NeedSettings
    {
        public float Max { get; set; } = 1f;
        /// <summary>Fall per game hour.</summary>
        public float FallPerHour { get; set; } = 0.05f;
    }

    public class StaticEntityDec : EntityDec
    {
        public object Renderer { get; set; }
        public bool BlocksSight { get; set; }
        public override Entity MakeEntity() => new StaticEntity(this);
    }

    public class ItemDec : EntityDec
    {
        public Texture2D Icon { get; set; }
        public Dictionary<ItemDec, int> Recipe { get; set; }
        public object Renderer { get; set; }
        public int StackLimit { get; set; } = 1;
        public override Entity MakeEntity() => new Item(this);
        public override void PostLoad() { base.PostLoad(); }
    }

    public class WeaponDec : ItemDec
    {
        public AmmoDec Ammo { get; set; }
        public List<object> Attacks { get; set; } = new List<object>();
        public float BaseSway { get; set; }
        public int MagazineSize { get; set; }
        public Vector3 MuzzleOffset { get; set; }
        public float Range { get; set; } = 1.5f;
        public RangedAttackData RangedAttack => Attacks?.OfType<RangedAttackData>().FirstOrDefault();
        public float ReloadTime { get; set; } = 2f;
        public List<EquipmentTag> WeaponTags { get; set; } = new List<EquipmentTag>();
        public ActionAnimType AnimationType { get; set; }
        public WeaponHolsterType HolsterType { get; set; }
        public bool IsRanged => RangedAttack != null;
        public float MeleeDamage { get; set; } = 10f;
        public override Entity MakeEntity() => new Weapon(this);
    }

    public class AmmoDec : ItemDec
    {
        public ProjectileDec ProjectileDec { get; set; }
        public int ProjectileCount { get; set; } = 1;
        public AmmoDec() { StackLimit = 200; }
    }

    public class ApparelDec : ItemDec
    {
        public List<string> ApparelTags { get; set; } = new List<string>();
        public List<ArmorCoverage> ArmorCoverage { get; set; } = new List<ArmorCoverage>();
        public Dictionary<StatDec, float> BaseStats { get; set; } = new Dictionary<StatDec, float>();
        public List<ApparelLayer> Layers { get; set; } = new List<ApparelLayer>();
        public bool ConflictsWith(ApparelDec other)
            => other != null && other != this && Layers != null && other.Layers != null && Layers.Intersect(other.Layers).Any();
        public override Entity MakeEntity() => new Apparel(this);
    }

    public class ProjectileDec : EntityDec
    {
        public float Damage { get; set; } = 10f;
        public DamageTypeDec DamageType { get; set; }
        public float Penetration { get; set; }
        public float Speed { get; set; } = 60f;
        public override Entity MakeEntity() => new Projectile(this);
    }

    public class DamageTypeDec : global::Dec.Dec
    {
        /// <summary>Share of the damage that bleeds.</summary>
        public float BleedFactor { get; set; } = 1f;
        public float PainFactor { get; set; } = 1f;
    }

    public class TraitDec : global::Dec.Dec
    {
        /// <summary>Chargen's weight; a trait whose dec names none rolls at weight 1.</summary>
        public float SelectionWeight { get; set; } = 1f;
        public Dictionary<StatDec, float> StatMods { get; set; } = new Dictionary<StatDec, float>();
        public List<TraitDec> ConflictsWith { get; set; } = new List<TraitDec>();
        public float MoodOffset { get; set; }
    }

    public class MoodEffectDec : global::Dec.Dec
    {
        public float DurationHours { get; set; } = 24f;
        public float MoodOffset { get; set; }
    }

    public class StatDec : global::Dec.Dec
    {
        public float BaseValue { get; set; }
        public StatCategoryDec Category { get; set; }
        public Type Worker { get; set; }
        public SkillDec Skill { get; set; }
        /// <summary>Added per skill level when Skill is set.</summary>
        public float PerSkillLevel { get; set; }
        private StatWorker worker;
        public StatWorker WorkerInstance => worker ??= Worker != null ? (StatWorker)Activator.CreateInstance(Worker) : new StatWorker();
        public float CalculateValueFor(Human h)
        {
            var w = WorkerInstance; w.Stat = this;
            return w.GetValueFor(h);
        }
    }

    public class StatCategoryDec : global::Dec.Dec { }
    public class SkillDec : global::Dec.Dec { }

    public class NeedDec : global::Dec.Dec
    {
        /// <summary>Mood offset when the need is empty (scaled by how empty it is).</summary>
        public float MoodWhenEmpty { get; set; } = -0.2f;
    }

    public class ResearchItemDec : global::Dec.Dec
    {
        public List<ResearchItemDec> Prerequisites { get; set; } = new List<ResearchItemDec>();
        public float Cost { get; set; } = 100f;
    }

    public class CraftingStationDec : global::Dec.Dec
    {
        public List<ItemDec> Craftables { get; set; } = new List<ItemDec>();
        public override void PostLoad() { base.PostLoad(); }
    }

    public class AnimTreeDec : global::Dec.Dec
    {
        public Dictionary<ActionAnimType, object> Actions { get; set; } = new Dictionary<ActionAnimType, object>();
        public AnimationLibrary AnimLibrary { get; set; }
        public override void PostLoad()
        {
            base.PostLoad();
            AnimLibrary ??= new AnimationLibrary();
        }
    }

    public class ActionAnimType : global::Dec.Dec { public float Duration { get; set; } = 1f; }
    public class AttackAnimType : global::Dec.Dec { }

    public class PostureType : global::Dec.Dec
    {
        public float AccuracyMod { get; set; } = 1f;
        public float BlendValue { get; set; }
        public float SpeedFactor { get; set; } = 1f;
        /// <summary>Radius (tiles) within which a passing projectile hits.</summary>
        public float HitRadius { get; set; } = 0.4f;
    }

    public class EquipmentTag : global::Dec.Dec { }

    public class SoundDec : global::Dec.Dec
    {
        public static readonly List<(SoundDec sound, Vector3 at)> Played = new List<(SoundDec, Vector3)>();
        public void PlayAt(Vector3 position) { Played.Add((this, position)); if (Played.Count > 64) Played.RemoveAt(0); }
    }

    public enum ApparelLayer { Skin, Middle, OShellApparel, HeadApparel, HeadProtection, TorsoProtection }
    public enum WeaponSlot { Primary, Secondary }
    public enum WeaponHolsterType { None, Sidearm, RiflePrimary, Melee }

    [global::Dec.StaticReferences]
    public static class PostureTypeOf
    {
        public static PostureType Standing;
        public static PostureType Crouching;
        public static PostureType Prone;
    }

    [global::Dec.StaticReferences]
    public static class StatDecOf
    {
        public static StatDec MoveSpeed;
        public static StatDec RecoilControl;
        public static StatDec ShootingAccuracy;
    }

    [global::Dec.StaticReferences]
    public static class SkillDecOf
    {
        public static SkillDec Melee;
        public static SkillDec Shooting;
    }

    [global::Dec.StaticReferences]
    public static class StatCategoryDecOf
    {
        public static StatCategoryDec Combat;
    }

    // ---------------------------------------------------------------- health

    public class HealthTracker
    {
        public static bool debug_noDamage;
        protected Entity Owner;
        protected float maxHealth;
        public float MaxHealth => maxHealth;
        public virtual float CurrentHealth => maxHealth;
        public float HealthRatio => maxHealth <= 0 ? 0 : Math.Clamp(CurrentHealth / maxHealth, 0f, 1f);
        public bool IsDead { get; protected set; }
        public bool IsDowned { get; protected set; }

        protected HealthTracker(Entity owner, float max) { Owner = owner; maxHealth = max; }

        public virtual void Damage(DamageData data) { }

        /// <summary>Kills the owner: an agent dies (a human leaves his corpse; PawnDied on the bus), anything else is destroyed.</summary>
        public void Kill()
        {
            if (IsDead) return;
            IsDead = true;
            IsDowned = false;
            if (Owner is Agent a)
            {
                a.OnDied();
                (a as Human)?.LeaveCorpse();
                ModBus.Publish("PawnDied", new PawnDiedEvent { Pawn = a });
            }
            else Owner?.Destroy();
        }

        public virtual void Tick(double dt) { }

        /// <summary>A corpse read from a save: dead, with no death to report again.</summary>
        internal void LoadDead() { IsDead = true; IsDowned = false; }

        protected void Report(DamageData data, float dealt)
        {
            if (Owner is Agent a) ModBus.Publish("DamageDealt", new DamageDealtEvent { Target = a, Source = data?.Source, Amount = dealt });
        }
    }

    public class ComplexHealthTracker : HealthTracker
    {
        private readonly List<Injury> injuries = new List<Injury>();
        private float bloodLoss;
        public HealthProps Props { get; }
        public List<Injury> AllInjuries => injuries;
        public Dictionary<string, List<Injury>> Injuries => injuries.GroupBy(i => i.BodyPart).ToDictionary(g => g.Key, g => g.ToList());
        /// <summary>Blood lost per game hour.</summary>
        public float BleedRate => injuries.Where(i => !i.IsTreated).Sum(i => i.Amount * i.BleedFactor) * 0.01f;
        public float BloodLoss => bloodLoss;
        public float Pain => Math.Clamp(injuries.Sum(i => i.Amount * i.PainFactor * (i.IsTreated ? 0.5f : 1f)) / Math.Max(1f, maxHealth), 0f, 1f);
        public double TimeUntilBleedout => BleedRate <= 0 ? double.PositiveInfinity : (1.0 - bloodLoss) / BleedRate * 3600.0;
        public override float CurrentHealth => Math.Max(0f, maxHealth - injuries.Sum(i => i.Amount));

        public ComplexHealthTracker(Entity owner, HealthProps props) : base(owner, props?.MaxHealth ?? 100f) { Props = props ?? new HealthProps(); }

        public int GetScaledMaxHealthFor(string bodyPart)
            => Props.Body.AllParts.TryGetValue(bodyPart ?? "", out var p) ? (int)Math.Round(p.MaxHealth) : 0;
        public int GetTotalDamageFor(string bodyPart)
            => (int)Math.Round(injuries.Where(i => i.BodyPart == bodyPart).Sum(i => i.Amount));

        internal string RandomPart(Random rng)
        {
            var parts = Props.Body.AllParts.Values.ToList();
            float total = parts.Sum(p => p.HitWeight), roll = (float)rng.NextDouble() * total;
            foreach (var p in parts) { roll -= p.HitWeight; if (roll <= 0) return p.Name; }
            return parts.LastOrDefault()?.Name;
        }

        public override void Damage(DamageData data)
        {
            if (data == null || IsDead || debug_noDamage) return;
            var rng = World.Active?.Random ?? new Random(0);
            string part = data.HitPart;
            if (part == null || !Props.Body.AllParts.ContainsKey(part)) part = RandomPart(rng);
            float amount = data.Amount;
            if (Owner is Agent ag)
            {
                if (ag.Dec?.DamageResist != null && data.Type != null && ag.Dec.DamageResist.TryGetValue(data.Type, out var res)) amount *= 1f - res;
                foreach (var ap in ag.Inventory.EquippedApparel)
                    foreach (var cov in ap.ApparelDec.ArmorCoverage ?? new List<ArmorCoverage>())
                        if (cov.BodyParts.Contains(part) && rng.NextDouble() < cov.Coverage)
                            amount *= Math.Clamp(1f - Math.Max(0f, cov.ArmorValue - data.Penetration), 0f, 1f);
            }
            if (amount <= 0) { Report(data, 0); return; }
            var bp = Props.Body.AllParts.TryGetValue(part ?? "", out var pd) ? pd : null;
            injuries.Add(new Injury
            {
                BodyPart = part, Amount = amount,
                BleedFactor = data.Type?.BleedFactor ?? 1f, PainFactor = data.Type?.PainFactor ?? 1f,
            });
            Report(data, amount);
            if (IsDead) return;
            bool partDestroyed = bp != null && GetTotalDamageFor(part) >= bp.MaxHealth;
            if (CurrentHealth <= 0 || (partDestroyed && bp.Vital)) { Kill(); return; }
            CheckDowned();
        }

        private void CheckDowned()
        {
            bool down = Pain >= Props.PainShock || HealthRatio < Props.DownedBelow || bloodLoss >= 0.6f;
            if (down && !IsDowned)
            {
                IsDowned = true;
                if (Owner is Agent a) { a.OnDowned(); ModBus.Publish("PawnDowned", new PawnDownedEvent { Pawn = a }); }
            }
            else if (!down && IsDowned) IsDowned = false;
        }

        /// <summary>Treats every untreated injury (tending).</summary>
        public void TendAll() { foreach (var i in injuries) i.IsTreated = true; }

        public override void Tick(double dt)
        {
            if (IsDead || injuries.Count == 0) return;
            double hours = dt / 3600.0;
            bloodLoss += (float)(BleedRate * hours);
            foreach (var i in injuries.Where(i => i.IsTreated).ToList())
            {
                i.Amount -= (float)(Props.HealPerHour * hours);
                if (i.Amount <= 0) injuries.Remove(i);
            }
            if (BleedRate <= 0) bloodLoss = Math.Max(0f, bloodLoss - (float)(0.05 * hours));
            if (bloodLoss >= 1f) { Kill(); return; }
            CheckDowned();
        }
    }

    public class SimpleHealthTracker : HealthTracker
    {
        private float health;
        public override float CurrentHealth => health;
        public SimpleHealthTracker(Entity owner, float max) : base(owner, max) { health = max; }
        public override void Damage(DamageData data)
        {
            if (data == null || IsDead || debug_noDamage) return;
            health = Math.Max(0f, health - data.Amount);
            Report(data, data.Amount);
            if (health <= 0) Kill();
        }
    }

    public class HealthProps
    {
        public float MaxHealth { get; set; } = 100f;
        public float PainShock { get; set; } = 0.8f;
        public float DownedBelow { get; set; } = 0.3f;
        public float HealPerHour { get; set; } = 2f;
        public BodyDef Body { get; set; } = BodyDef.Humanoid();
    }

    public class BodyDef
    {
        public Dictionary<string, BodyPartData> AllParts { get; set; } = new Dictionary<string, BodyPartData>();
        public static BodyDef Humanoid()
        {
            var b = new BodyDef();
            void Add(string n, string l, float hp, float w, bool vital) => b.AllParts[n] = new BodyPartData { Name = n, Label = l, MaxHealth = hp, HitWeight = w, Vital = vital };
            Add("Head", "head", 25, 1, true);
            Add("Torso", "torso", 60, 4, true);
            Add("LeftArm", "left arm", 30, 1.5f, false);
            Add("RightArm", "right arm", 30, 1.5f, false);
            Add("LeftLeg", "left leg", 35, 1.5f, false);
            Add("RightLeg", "right leg", 35, 1.5f, false);
            return b;
        }
    }

    public class BodyPartData
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public float MaxHealth { get; set; } = 30f;
        public float HitWeight { get; set; } = 1f;
        public bool Vital { get; set; }
    }

    public class Injury
    {
        private void Record(global::Dec.Recorder r)
        {
            string part = BodyPart; float amount = Amount, bleed = BleedFactor, pain = PainFactor; bool treated = IsTreated;
            r.Record(ref part, "Part"); r.Record(ref amount, "Amount"); r.Record(ref bleed, "Bleed"); r.Record(ref pain, "Pain"); r.Record(ref treated, "Treated");
            BodyPart = part; Amount = amount; BleedFactor = bleed; PainFactor = pain; IsTreated = treated;
        }

        public string BodyPart { get; set; }
        public float Amount { get; set; }
        public bool IsTreated { get; set; }
        public float BleedFactor { get; set; } = 1f;
        public float PainFactor { get; set; } = 1f;
    }

    public class ArmorCoverage
    {
        public float ArmorValue { get; set; }
        public List<string> BodyParts { get; set; } = new List<string>();
        public float Coverage { get; set; } = 1f;
    }

    public class DamageData
    {
        public float Amount;
        public DamageTypeDec Type;
        public string HitPart;
        public string ReportLabel;
        public object Source;
        public float Penetration;
    }

    // ---------------------------------------------------------------- combat and kit

    public class CombatSettings
    {
        private Agent owner;
        private bool drafted;
        private float cooldown, aim, reload;
        private int burstLeft;
        private Vector3I? overwatch;
        public CombatSettings(Agent owner) { this.owner = owner; }

        public bool IsDrafted
        {
            get => drafted;
            set
            {
                if (drafted == value) return;
                drafted = value;
                if (!value) { ClearTarget(); overwatch = null; }
                owner.RefreshActiveTask();
                if (Ascent.UI.Selection.IsSelected(owner)) Ascent.UI.GameUI.Instance?.ActionBar.SelectionChanged();
            }
        }
        public PostureType DesiredPosture { get; set; }
        public Weapon ActiveWeapon => owner.Inventory.PrimaryWeapon;
        public bool AllowBurstFire { get; set; } = true;
        public Entity AttackTarget { get; private set; }
        public Vector3I? OverwatchTarget => overwatch;
        public bool IsReloading => reload > 0;
        public float ReloadProgress => reload <= 0 || ActiveWeapon == null ? 0 : 1f - reload / Math.Max(0.01f, ActiveWeapon.WeaponDec.ReloadTime);

        public void SetAttackTarget(Agent target)
        {
            AttackTarget = target;
            if (target != null) owner.Tasks.Enqueue(new TaskFight(owner, target), true);
        }
        /// <summary>Watches a map cell: enemies coming near it are engaged first.</summary>
        public void SetOverwatchTarget(Vector3I at) { overwatch = at; }
        internal void ClearTarget() { AttackTarget = null; aim = 0; burstLeft = 0; }

        internal void Tick(double dt)
        {
            if (cooldown > 0) cooldown -= (float)dt;
            if (reload > 0)
            {
                reload -= (float)dt;
                if (reload <= 0) FinishReload();
            }
            if (AttackTarget is Agent t && (t.IsDeadOrDowned || !t.IsSpawned)) AttackTarget = null;
        }

        private void FinishReload()
        {
            var w = ActiveWeapon;
            if (w == null || !w.UsesAmmo) return;
            int need = w.WeaponDec.MagazineSize - w.CurrentAmmo;
            int got = owner.Inventory.TakeStored(w.WeaponDec.Ammo, need);
            w.Load(got);
        }

        /// <summary>True when the active weapon can shoot now or after a reload from carried ammunition.</summary>
        public bool CanShoot
        {
            get
            {
                var w = ActiveWeapon;
                if (w == null || !w.WeaponDec.IsRanged) return false;
                return !w.UsesAmmo || w.CurrentAmmo > 0 || reload > 0 || owner.Inventory.GetStoredQuantity(w.WeaponDec.Ammo) > 0;
            }
        }

        /// <summary>One tick of shooting at <paramref name="target"/>: aim, fire (one projectile per
        /// round, launched and left to fly), burst, reload when empty. False when it cannot shoot.</summary>
        internal bool TryShoot(Agent target, double dt)
        {
            var w = ActiveWeapon;
            if (!CanShoot || target == null) return false;
            AttackTarget = target;
            if (reload > 0 || cooldown > 0) return true;
            if (w.UsesAmmo && w.CurrentAmmo <= 0) { reload = w.WeaponDec.ReloadTime; return true; }
            if (burstLeft <= 0)
            {
                aim += (float)dt;
                if (aim < w.AimTime) return true;
                aim = 0;
                burstLeft = AllowBurstFire ? Math.Max(1, w.WeaponDec.RangedAttack.BurstCount) : 1;
            }
            Fire(w, target);
            burstLeft--;
            cooldown = burstLeft > 0 ? w.WeaponDec.RangedAttack.DelayBetweenShots : w.WeaponDec.RangedAttack.Cooldown;
            return true;
        }

        private void Fire(Weapon w, Agent target)
        {
            if (!w.TryUseRound()) return;
            var map = owner.Map; var rng = map.World.Random;
            var pdec = w.WeaponDec.Ammo?.ProjectileDec ?? w.WeaponDec.RangedAttack.Projectile;
            if (pdec == null) return;
            float acc = owner is Human h ? StatDecOf.ShootingAccuracy?.CalculateValueFor(h) ?? 0.7f : 0.6f;
            float dist = Geo.FlatDist(owner.PositionWorld, target.PositionWorld);
            var tp = (target as Human)?.Posture.GetCurrentPosture();
            float hitChance = Math.Clamp(acc * (tp?.AccuracyMod ?? 1f) * (1f - dist / Math.Max(1f, w.WeaponDec.Range) * 0.4f) - w.WeaponDec.BaseSway, 0.05f, 0.98f);
            int count = Math.Max(1, w.WeaponDec.Ammo?.ProjectileCount ?? 1);
            owner.Rotation = new Vector3(owner.Rotation.X, Geo.Heading(owner.PositionWorld, target.PositionWorld), owner.Rotation.Z);
            for (int i = 0; i < count; i++)
            {
                var spread = rng.NextDouble() < hitChance
                    ? new Vector2(0, 0)
                    : new Vector2((float)(rng.NextDouble() < 0.5 ? -1 : 1) * (0.6f + (float)rng.NextDouble() * 1.2f), (float)rng.NextDouble() * 0.5f);
                var p = (Projectile)pdec.MakeEntity();
                var muzzle = Geo.Add(owner.PositionWorld, new Vector3(0, 1.4f, 0));
                p.Spawn(map, muzzle, false);
                p.LaunchAt(Geo.Add(target.PositionWorld, new Vector3(0, 1.0f, 0)), spread, owner);
            }
            w.WeaponDec.RangedAttack.FiringSound?.PlayAt(owner.PositionWorld);
        }

        /// <summary>One melee strike when the target is adjacent and the cooldown is over.</summary>
        internal void TryMelee(Agent target)
        {
            if (cooldown > 0 || target == null) return;
            cooldown = 1.5f;
            AttackTarget = target;
            var rng = owner.Map.World.Random;
            float skill = owner is Human h ? h.Skills.GetLevel(SkillDecOf.Melee) : 3;
            if (rng.NextDouble() > 0.5 + skill * 0.03) return;
            var w = ActiveWeapon;
            float dmg = w != null && !w.WeaponDec.IsRanged ? w.WeaponDec.MeleeDamage : owner.Dec?.MeleeDamage ?? 8f;
            target.Health.Damage(new DamageData
            {
                Amount = dmg, Type = global::Dec.Database<DamageTypeDec>.Get("Blunt"),
                ReportLabel = "struck by " + owner.ShortNameOrLabel, Source = (object)w ?? owner,
            });
        }
    }

    public class Inventory
    {
        private readonly Agent owner;
        public Inventory(Agent owner) { this.owner = owner; }
        public List<Apparel> EquippedApparel { get; } = new List<Apparel>();
        public Weapon PrimaryWeapon { get; private set; }
        public Weapon SecondaryWeapon { get; private set; }
        public List<Item> StoredItems { get; } = new List<Item>();
        public float CurrentMass => StoredItems.Sum(i => i.Mass) + EquippedApparel.Sum(a => a.Mass) + (PrimaryWeapon?.Mass ?? 0) + (SecondaryWeapon?.Mass ?? 0);
        public float MassCapacity { get; set; } = 35f;

        public int GetStoredQuantity(ItemDec dec) => dec == null ? 0 : StoredItems.Where(i => i.ItemDec == dec).Sum(i => i.StackCount);

        internal int TakeStored(ItemDec dec, int want)
        {
            int got = 0;
            foreach (var it in StoredItems.Where(i => i.ItemDec == dec).ToList())
            {
                int take = Math.Min(want - got, it.StackCount);
                it.StackCount -= take; got += take;
                if (it.StackCount <= 0) { StoredItems.Remove(it); it.Holder = null; it.Destroy(); }
                if (got >= want) break;
            }
            return got;
        }

        public bool TryAddToInventory(Item item, int count, bool a)
        {
            if (item == null || count <= 0) return false;
            if (item.IsSpawned) item.DeSpawn();
            item.StackCount = count;
            var same = StoredItems.FirstOrDefault(i => i.ItemDec == item.ItemDec && i != item);
            if (same != null && item.ItemDec.StackLimit > 1) { same.StackCount += count; item.Destroy(); }
            else { StoredItems.Add(item); item.Holder = owner; }
            item.ReservedBy = null;
            return true;
        }

        /// <summary>Drops <paramref name="item"/> (stored, worn or wielded) at the owner's feet.</summary>
        public bool TryDropItem(Item item, bool a, bool b)
        {
            if (item == null) return false;
            bool had = StoredItems.Remove(item) | (item is Apparel ap && EquippedApparel.Remove(ap));
            if (item == PrimaryWeapon) { PrimaryWeapon = null; had = true; }
            if (item == SecondaryWeapon) { SecondaryWeapon = null; had = true; }
            if (!had) return false;
            item.Holder = null;
            if (owner.Map != null && !item.IsDestroyed) item.Spawn(owner.Map, owner.PositionWorld, false);
            return true;
        }

        public bool TryEquipWeapon(Weapon weapon, WeaponSlot slot, bool a)
        {
            if (weapon == null) return false;
            if (weapon.IsSpawned) weapon.DeSpawn();
            StoredItems.Remove(weapon);
            var old = slot == WeaponSlot.Primary ? PrimaryWeapon : SecondaryWeapon;
            if (old != null && old != weapon) { if (owner.Map != null) TryDropItem(old, false, false); else { old.Holder = null; if (slot == WeaponSlot.Primary) PrimaryWeapon = null; else SecondaryWeapon = null; } }
            if (slot == WeaponSlot.Primary) PrimaryWeapon = weapon; else SecondaryWeapon = weapon;
            weapon.Holder = owner;
            weapon.ReservedBy = null;
            return true;
        }

        internal void Wear(Apparel a)
        {
            if (a == null) return;
            if (a.IsSpawned) a.DeSpawn();
            foreach (var c in EquippedApparel.Where(x => x.ApparelDec.ConflictsWith(a.ApparelDec)).ToList()) TryDropItem(c, false, false);
            EquippedApparel.Add(a);
            a.Holder = owner;
        }
    }

    public class InventoryInfo { }

    public static class ItemUtility
    {
        public static IEnumerable<Item> GetAllItems(Map map)
        {
            if (map == null) yield break;
            foreach (var i in map.GetSpawnedEntities<Item>()) yield return i;
            foreach (var a in map.GetSpawnedEntities<Agent>())
            {
                foreach (var i in a.Inventory.StoredItems) yield return i;
                foreach (var i in a.Inventory.EquippedApparel) yield return i;
                if (a.Inventory.PrimaryWeapon != null) yield return a.Inventory.PrimaryWeapon;
                if (a.Inventory.SecondaryWeapon != null) yield return a.Inventory.SecondaryWeapon;
            }
        }
    }

    public static class EntitySpawner
    {
        private static readonly List<Entity> pending = new List<Entity>();
        /// <summary>Destroys the entity at the end of the current tick.</summary>
        public static void DestroyDeferred(Entity entity) { if (entity != null) pending.Add(entity); }
        internal static void Flush() { foreach (var e in pending.ToList()) e.Destroy(); pending.Clear(); }
    }

    public class Loadout
    {
        private readonly Human owner;
        public Loadout(Human owner) { this.owner = owner; }
        public List<ApparelDec> Outfit { get; } = new List<ApparelDec>();
        public LoadoutWeapon PrimaryWeapon { get; private set; }
        public void AddApparelToOutfit(ApparelDec dec)
        {
            if (dec == null || Outfit.Contains(dec)) return;
            Outfit.RemoveAll(o => o.ConflictsWith(dec));
            Outfit.Add(dec);
            // A non-player human is kitted at once (he has no stockpile to fetch it from).
            if (owner.Faction != FactionDecOf.Player && !owner.Inventory.EquippedApparel.Any(a => a.ApparelDec == dec)) owner.GiveApparel(dec);
        }
        public void AddWeaponWithDefaultAmmo(WeaponDec dec, WeaponSlot slot)
        {
            if (slot != WeaponSlot.Primary) return;
            PrimaryWeapon = dec == null ? null : new LoadoutWeapon(dec) { Quantity = dec.MagazineSize * 2 };
        }
        public void Clear() { Outfit.Clear(); PrimaryWeapon = null; }
    }

    public class LoadoutWeapon
    {
        public LoadoutWeapon(WeaponDec weapon) { Weapon = weapon; }
        public WeaponDec Weapon { get; }
        /// <summary>Rounds of ammunition wanted in the inventory.</summary>
        public int Quantity { get; set; }
    }

    public class PawnName
    {
        public PawnName(string first, string last, string nick) { First = first; Last = last; Nick = nick; }
        public string First { get; }
        public string Last { get; }
        public string Nick { get; set; }
        public string FullName => string.IsNullOrEmpty(Nick) ? $"{First} {Last}".Trim() : $"{First} '{Nick}' {Last}".Replace("  ", " ").Trim();
        public string ShortName => string.IsNullOrEmpty(Nick) ? First : Nick;
    }

    // ---------------------------------------------------------------- trackers

    public class TraitTracker
    {
        private readonly Human owner;
        private readonly List<TraitDec> traits = new List<TraitDec>();
        public TraitTracker(Human owner) { this.owner = owner; }

        internal void Roll(Random rng)
        {
            traits.Clear();
            foreach (var t in owner.ArchetypeDec?.Traits ?? new List<TraitDec>()) AddTrait(t);
            for (int n = 0; n < 2; n++)
            {
                var pool = global::Dec.Database<TraitDec>.List.Where(t => t.SelectionWeight > 0 && !HasTrait(t) && !HasConflictingTrait(t)).ToList();
                float total = pool.Sum(t => t.SelectionWeight);
                if (total <= 0) break;
                float roll = (float)rng.NextDouble() * total;
                foreach (var t in pool) { roll -= t.SelectionWeight; if (roll <= 0) { AddTrait(t); break; } }
            }
        }

        /// <summary>Runs after character generation has rolled the traits.</summary>
        public void Initialize() { owner.Stats.Recalculate(); }
        public void AddTrait(TraitDec t) { if (t != null && !traits.Contains(t)) { traits.Add(t); owner.Stats.Recalculate(); } }
        public void RemoveTrait(TraitDec t) { if (traits.Remove(t)) owner.Stats.Recalculate(); }
        public IEnumerable<TraitDec> GetAllTraits() => traits.ToList();
        public bool HasTrait(TraitDec t) => traits.Contains(t);
        public bool HasConflictingTrait(TraitDec t)
            => t != null && traits.Any(x => (x.ConflictsWith?.Contains(t) ?? false) || (t.ConflictsWith?.Contains(x) ?? false));
    }

    public class MoodTracker
    {
        private readonly Human owner;
        private float currentMood = 0.5f;
        public MoodTracker(Human owner) { this.owner = owner; }
        public float CurrentMood => currentMood;
        public Dictionary<MoodEffectDec, float> TimedEffects { get; } = new Dictionary<MoodEffectDec, float>();
        public float WorkSpeedModifier => 0.8f + 0.4f * currentMood;
        internal void Set(float mood) => currentMood = mood;

        public float GetTargetMood()
        {
            float m = 0.5f + TimedEffects.Keys.Sum(e => e.MoodOffset) + owner.Traits.GetAllTraits().Sum(t => t.MoodOffset);
            foreach (var need in owner.Needs.All) m += need.Key.MoodWhenEmpty * (1f - owner.Needs.GetNormalizedValue(need.Key));
            if (owner.Health is ComplexHealthTracker c) m -= c.Pain * 0.3f;
            return Math.Clamp(m, 0f, 1f);
        }

        /// <summary>Adds (or renews) a timed effect lasting <paramref name="durationHours"/> game hours.</summary>
        public void AddTimedMoodEffect(MoodEffectDec dec, float durationHours)
        {
            if (dec == null) return;
            TimedEffects[dec] = durationHours;
        }

        internal void Tick(double dt)
        {
            float hours = (float)(dt / 3600.0);
            foreach (var k in TimedEffects.Keys.ToList())
            {
                TimedEffects[k] -= hours;
                if (TimedEffects[k] <= 0) TimedEffects.Remove(k);
            }
            float target = GetTargetMood();
            float step = hours * 0.5f;
            currentMood = Math.Abs(target - currentMood) <= step ? target : currentMood + Math.Sign(target - currentMood) * step;
        }
    }

    public class SkillTracker
    {
        private readonly Human owner;
        private readonly Dictionary<SkillDec, float> exp = new Dictionary<SkillDec, float>();
        public SkillTracker(Human owner) { this.owner = owner; }
        internal Dictionary<SkillDec, float> Exp => exp;
        public static int ExpForLevel(int level) => 100 * (level + 1);

        internal void Roll(Random rng)
        {
            foreach (var s in global::Dec.Database<SkillDec>.List)
            {
                int level = rng.Next(0, 8); float total = 0;
                for (int l = 0; l < level; l++) total += ExpForLevel(l);
                exp[s] = total + rng.Next(0, ExpForLevel(level));
            }
        }

        public int GetLevel(SkillDec skill)
        {
            if (skill == null || !exp.TryGetValue(skill, out var e)) return 0;
            int level = 0;
            while (level < 20 && e >= ExpForLevel(level)) { e -= ExpForLevel(level); level++; }
            return level;
        }

        public void GetExpData(SkillDec skill, ref float expInLevel, ref int expForNextLevel)
        {
            float e = skill != null && exp.TryGetValue(skill, out var v) ? v : 0;
            int level = 0;
            while (level < 20 && e >= ExpForLevel(level)) { e -= ExpForLevel(level); level++; }
            expInLevel = e; expForNextLevel = ExpForLevel(level);
        }

        public void GrantExp(SkillDec skill, float amount)
        {
            if (skill == null) return;
            exp[skill] = (exp.TryGetValue(skill, out var v) ? v : 0) + amount;
            owner.Stats.Recalculate();
        }
    }

    public class NeedTracker
    {
        private readonly Human owner;
        private readonly Dictionary<NeedDec, float> values = new Dictionary<NeedDec, float>();
        public NeedTracker(Human owner) { this.owner = owner; }
        internal IEnumerable<KeyValuePair<NeedDec, NeedSettings>> All => owner.AgentDec?.Needs ?? new Dictionary<NeedDec, NeedSettings>();

        private float Max(NeedDec need) => owner.AgentDec?.Needs != null && owner.AgentDec.Needs.TryGetValue(need, out var s) ? s.Max : 1f;
        private float Get(NeedDec need) => values.TryGetValue(need, out var v) ? v : Max(need);
        public float GetNormalizedValue(NeedDec need) => need == null ? 1f : Math.Clamp(Get(need) / Math.Max(0.0001f, Max(need)), 0f, 1f);
        public void AddValue(NeedDec need, float amount) { if (need != null) values[need] = Math.Clamp(Get(need) + amount, 0f, Max(need)); }

        internal void Tick(double dt)
        {
            float hours = (float)(dt / 3600.0);
            foreach (var n in All) AddValue(n.Key, -n.Value.FallPerHour * hours * Max(n.Key));
        }
    }

    public class MentalStateTracker
    {
        private readonly Agent owner;
        private double hoursLeft;
        public MentalStateTracker(Agent owner) { this.owner = owner; }
        public bool InMentalState => State != null;
        public MentalStateDec State { get; private set; }
        public MentalStateWorker Worker { get; private set; }

        public void StartMentalState(MentalStateDec dec)
        {
            if (dec == null || owner.IsDeadOrDowned) return;
            State = dec;
            Worker = dec.Worker != null ? (MentalStateWorker)Activator.CreateInstance(dec.Worker) : null;
            hoursLeft = dec.DurationHours;
            if (owner.Combat.IsDrafted) owner.Combat.IsDrafted = false;
            owner.RefreshActiveTask();
        }

        public void EndMentalState()
        {
            if (State == null) return;
            State = null; Worker = null;
            owner.RefreshActiveTask();
        }

        internal void Tick(double dt)
        {
            if (State == null) return;
            hoursLeft -= dt / 3600.0;
            if (hoursLeft <= 0 || owner.IsDeadOrDowned) EndMentalState();
        }
    }

    public class AttackController
    {
        private readonly Human owner;
        public AttackController(Human owner) { this.owner = owner; }
        public bool IsAttacking => owner.ActiveTask is TaskFight || owner.ActiveTask is TaskMeleeAttack;
    }

    public class PathFinderAgent
    {
        private readonly Human owner;
        public PathFinderAgent(Human owner) { this.owner = owner; }
        /// <summary>Open ground: a point is reachable when it lies on the map and its tile is not blocked.</summary>
        public bool IsPathReachable(Vector3 to, PathEndBehavior end)
        {
            var map = owner.Map;
            if (map == null || !map.InBounds(to)) return false;
            return end == PathEndBehavior.End || !map.IsBlocked(to.ToMapSpace());
        }
    }

    public class PostureController
    {
        private readonly Human owner;
        private PostureType current;
        private float changing;
        public PostureController(Human owner) { this.owner = owner; }
        public PostureType GetCurrentPosture() => current ?? PostureTypeOf.Standing;
        public bool IsChangingPosture => changing > 0;
        public float ReloadProgress => owner.Combat.ReloadProgress;
        internal float HitRadius => GetCurrentPosture()?.HitRadius ?? 0.4f;

        internal void Tick(double dt)
        {
            var want = owner.Combat.DesiredPosture ?? PostureTypeOf.Standing;
            if (owner.ActiveTask is TaskMove m && m.IsWalking) want = PostureTypeOf.Standing;
            if (changing > 0) { changing -= (float)dt; if (changing <= 0) current = want; return; }
            if (want != GetCurrentPosture()) changing = 0.5f;
        }
    }

    public class StatTracker
    {
        private readonly Human owner;
        private readonly Dictionary<StatDec, float> cache = new Dictionary<StatDec, float>();
        public StatTracker(Human owner) { this.owner = owner; }
        public float GetValue(StatDec stat)
        {
            if (stat == null) return 0f;
            if (!cache.TryGetValue(stat, out var v)) cache[stat] = v = stat.CalculateValueFor(owner);
            return v;
        }
        public void Recalculate() => cache.Clear();
    }

    public class TaskQueue
    {
        private readonly Agent owner;
        private readonly LinkedList<Task> queue = new LinkedList<Task>();
        public TaskQueue(Agent owner) { this.owner = owner; }
        public int Count => queue.Count;
        /// <summary>Queues an order; <paramref name="toFront"/> puts it first and interrupts the running task.</summary>
        public void Enqueue(Task task, bool toFront = false)
        {
            if (task == null) return;
            if (toFront) { queue.AddFirst(task); owner.RefreshActiveTask(); }
            else queue.AddLast(task);
        }
        internal Task Dequeue()
        {
            if (queue.Count == 0) return null;
            var t = queue.First.Value; queue.RemoveFirst(); return t;
        }
        public void Clear() => queue.Clear();
    }

    public class StatWorker
    {
        public StatDec Stat { get; internal set; }
        /// <summary>Base value plus skill and worn-apparel offsets, times the traits' factors.</summary>
        public virtual float GetValueFor(Entity entity)
        {
            float v = Stat?.BaseValue ?? 0f;
            if (entity is Human h && Stat != null)
            {
                if (Stat.Skill != null) v += Stat.PerSkillLevel * h.Skills.GetLevel(Stat.Skill);
                foreach (var a in h.Inventory.EquippedApparel)
                    if (a.ApparelDec.BaseStats != null && a.ApparelDec.BaseStats.TryGetValue(Stat, out var m)) v += m;
                foreach (var t in h.Traits.GetAllTraits())
                    if (t.StatMods != null && t.StatMods.TryGetValue(Stat, out var m)) v *= m;
            }
            return v;
        }
    }

    /// <summary>Move speed: the base speed, slowed by carried mass beyond the capacity and by posture.</summary>
    public class StatWorker_CarriedMass : StatWorker
    {
        public override float GetValueFor(Entity entity)
        {
            float v = Stat?.BaseValue ?? 4f;
            if (entity is Agent a)
            {
                float over = a.Inventory.CurrentMass / Math.Max(1f, a.Inventory.MassCapacity);
                if (over > 1f) v /= over;
                if (a is Human h) v *= h.Posture.GetCurrentPosture()?.SpeedFactor ?? 1f;
            }
            return v;
        }
    }

    // ---------------------------------------------------------------- rendering and animation

    public class RigRenderer : EntityRenderer
    {
        public RigNode Node { get; }
        public RigRenderer(Agent owner)
        {
            Owner = owner;
            Node = new RigNode();
            Node.Setup(owner);
            GameRoot.MainNode?.AddChild(Node);
        }
        public RigNode CopyRenderItem()
        {
            var copy = new RigNode();
            copy.Setup((Agent)Owner);
            return copy;
        }
        public override void Update(double dt) => Node.Step(dt);
    }

    public class MeshRenderer : EntityRenderer
    {
        private MeshInstance3D RenderNode;
        public MeshRenderer(Entity owner, MeshRendererProps props)
        {
            Owner = owner;
            RenderNode = new MeshInstance3D { Name = owner.ShortNameOrLabel, Mesh = props.Mesh };
            var mat = new StandardMaterial3D();
            if (props.Material is BaseMaterial3D m) { mat.AlbedoColor = m.AlbedoColor; mat.AlbedoTexture = m.AlbedoTexture; }
            RenderNode.MaterialOverride = mat;
            RenderNode.Position = owner.PositionWorld;
            GameRoot.MainNode?.AddChild(RenderNode);
        }
        internal void Free() { RenderNode?.QueueFree(); RenderNode = null; }
    }

    public class MeshRendererProps
    {
        public Material Material { get; set; }
        public Mesh Mesh { get; set; }
        public (Material, object) MaterialInstance => (Material, null);
    }

    public class RigNode : Node3D
    {
        private Node3D attachmentContainer;
        private MeshInstance3D[] bodyRenders;
        private AgentAnimationTree animTree;
        private Node3D hand;
        private Weapon shownInHand;
        private MeshInstance3D handRender;
        public Skeleton3D Skeleton { get; private set; }
        public Agent TrackedAgent { get; private set; }
        public AgentAnimationTree AnimationTree => animTree;

        internal void Setup(Agent agent)
        {
            TrackedAgent = agent;
            Name = "Rig " + agent.ShortNameOrLabel;
            Skeleton = new Skeleton3D { Name = "Skeleton" };
            AddChild(Skeleton);
            attachmentContainer = new Node3D { Name = "Attachments" };
            AddChild(attachmentContainer);
            // The right hand's bone and the container the held piece's render sits in.
            Skeleton.AddBone("HandAttachment_R");
            var rightEquip = new Node3D { Name = "RightEquip" };
            attachmentContainer.AddChild(rightEquip);
            rightEquip.AddChild(hand = new Node3D { Name = "Container" });
            bodyRenders = new[] { new MeshInstance3D { Name = "Body" }, new MeshInstance3D { Name = "Head" } };
            foreach (var b in bodyRenders) Skeleton.AddChild(b);
            animTree = new AgentAnimationTree { Name = "AnimationTree" };
            AddChild(animTree);
        }

        /// <summary>What the agent holds and carries now (shown as attachments).</summary>
        private AttachmentData GetCurrentAttachments()
        {
            var w = TrackedAgent?.Inventory?.PrimaryWeapon;
            bool inHands = TrackedAgent != null && (TrackedAgent.Combat.IsDrafted || TrackedAgent.ActiveTask is TaskFight);
            return new AttachmentData { HeldWeapon = inHands ? w : null, RightShoulderWeapon = inHands ? null : w };
        }

        public AttachmentData CurrentAttachments { get; private set; }

        /// <summary>One animation step: the tree's parameters, then the node's own frame work.</summary>
        internal void Step(double delta)
        {
            if (TrackedAgent == null) return;
            // The tree is initialised on the rig's first frame, when every dec (mods' too) has loaded.
            if (animTree.TreeDec == null) animTree.Setup(TrackedAgent, TrackedAgent.Dec?.AnimTree ?? global::Dec.Database<AnimTreeDec>.Get("Humanoid"));
            animTree.Advance(delta);
            _Process(delta);
        }

        public override void _Process(double delta)
        {
            if (TrackedAgent == null) return;
            Position = TrackedAgent.PositionWorld;
            RotationDegrees = new Vector3(0, TrackedAgent.Rotation.Y * 180f / MathF.PI, 0);
            CurrentAttachments = GetCurrentAttachments();
            ShowInHand(CurrentAttachments.HeldWeapon);
        }

        /// <summary>The held weapon's model in the right hand's container (the old one goes).</summary>
        private void ShowInHand(Weapon w)
        {
            if (w == shownInHand) return;
            shownInHand = w;
            handRender?.QueueFree();
            handRender = null;
            if (w?.WeaponDec.Renderer is not MeshRendererProps props) return;
            handRender = new MeshInstance3D { Name = w.WeaponDec.DecName, Mesh = props.Mesh, MaterialOverride = props.Material };
            hand.AddChild(handRender);
        }
    }

    public class AgentAnimationTree : AnimationTree
    {
        private Agent agent;
        private AnimTreeDec dec;
        private AnimStateData state;
        public AnimStateData State => state;
        public AnimTreeDec TreeDec => dec;

        internal void Setup(Agent agent, AnimTreeDec dec) => Initialize(agent, dec);

        private void Initialize(Agent agent, AnimTreeDec dec)
        {
            this.agent = agent;
            this.dec = dec;
            state = default;
        }

        internal void Advance(double delta)
        {
            var s = state;
            var w = agent.Inventory.PrimaryWeapon;
            var task = agent.ActiveTask;
            s.IsDead = agent.Health.IsDead;
            s.IsDowned = agent.Health.IsDowned;
            s.WeaponAnimType = w?.WeaponDec?.AnimationType;
            s.EquipType = w?.WeaponDec?.HolsterType;
            bool fighting = task is TaskFight;
            s.AimTime = fighting ? s.AimTime + (float)delta : 0f;
            s.AttackType = fighting ? w?.WeaponDec?.RangedAttack?.Animation : null;
            s.AttackTime = fighting ? s.AttackTime + (float)delta : 0f;
            s.WeaponDraw = agent.Combat.IsDrafted || fighting ? Math.Min(1f, s.WeaponDraw + (float)delta * 2f) : Math.Max(0f, s.WeaponDraw - (float)delta * 2f);
            s.ActionType = task?.ActionAnim;
            s.ActionTime = s.ActionType != null ? s.ActionTime + (float)delta : 0f;
            UpdateParams(ref s);
            state = s;
        }

        private void UpdateParams(ref AnimStateData state)
        {
            if (dec?.Actions != null && state.ActionType != null && !dec.Actions.ContainsKey(state.ActionType)) state.ActionType = null;
        }
    }

    public struct AnimStateData
    {
        public float ActionTime;
        public float AimTime;
        public float AttackTime;
        public float WeaponDraw;
        public ActionAnimType ActionType;
        public AttackAnimType AttackType;
        public object EquipType;
        public global::Dec.Dec WeaponAnimType;
        public bool IsDead;
        public bool IsDowned;
    }

    public struct AttachmentData
    {
        public Weapon HeldWeapon;
        public Weapon RightShoulderWeapon;
    }

    public class RangedAttackData
    {
        public AttackAnimType Animation { get; set; }
        public float BaseRecoil { get; set; }
        public int BurstCount { get; set; } = 1;
        public float DelayBetweenShots { get; set; } = 0.1f;
        public float Cooldown { get; set; } = 1f;
        public float AimTime { get; set; } = 0.6f;
        public SoundDec FiringSound { get; set; }
        public SoundDec TailSound { get; set; }
        /// <summary>Projectile for weapons without ammunition.</summary>
        public ProjectileDec Projectile { get; set; }
    }
}
