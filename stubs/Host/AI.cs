// Stand-in for the game's AI layer (namespace Ascent.AI): tasks and toils an agent carries out,
// behaviour trees of decision nodes that each agent asks for its next task, mental states and
// their workers, agent groups with their objectives, and expedition destinations.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using AshForge.ModLoader;
using Godot;

namespace Ascent.AI
{
    // ---------------------------------------------------------------- tasks

    public abstract class Task
    {
        public Agent Agent { get; }
        internal bool FromTree;
        protected Task(Agent agent) { Agent = agent; }
        public virtual bool CanComplete() => Agent != null && Agent.IsSpawned && !Agent.IsDeadOrDowned;
        public virtual string InfoReadoutString => GetType().Name.Replace("Task", "").ToLowerInvariant();
        /// <summary>The action animation played while the task runs, if any.</summary>
        public virtual ActionAnimType ActionAnim => null;
        internal virtual void Begin() { }
        internal virtual void End() { }
        /// <summary>One tick of work; true when the task is done.</summary>
        internal abstract bool Step(double dt);
        /// <summary>True when <paramref name="other"/> would do the same thing (the tree keeps the running task).</summary>
        internal virtual bool SameAs(Task other) => other != null && other.GetType() == GetType();

        protected static float Speed(Agent a)
            => a is Human h && StatDecOf.MoveSpeed != null ? Math.Max(0.2f, StatDecOf.MoveSpeed.CalculateValueFor(h)) : 3.5f;

        /// <summary>Walks the agent towards <paramref name="to"/>; true once there.</summary>
        protected static bool WalkTowards(Agent a, Vector3 to, double dt, float within = 0.05f)
        {
            if (Geo.FlatDist(a.PositionWorld, to) <= within) return true;
            var next = Geo.MoveToward(a.PositionWorld, new Vector3(to.X, a.PositionWorld.Y, to.Z), Speed(a) * (float)dt);
            if (a.Map != null && !a.Map.InBounds(next)) return true;
            a.Rotation = new Vector3(a.Rotation.X, Geo.Heading(a.PositionWorld, next), a.Rotation.Z);
            a.PositionWorld = next;
            return Geo.FlatDist(next, to) <= within;
        }
    }

    public class TaskMove : Task
    {
        private bool isWalking;
        private readonly Vector3 destination;
        private readonly bool running;
        public Vector3 Destination => destination;
        public bool IsWalking => isWalking;
        public TaskMove(Human human, Vector3 destination, bool running, bool exact) : base(human)
        {
            this.destination = destination;
            this.running = running;
        }
        public override string InfoReadoutString => "moving";
        internal override void Begin() => isWalking = true;
        internal override void End() => isWalking = false;
        internal override bool Step(double dt)
        {
            bool there = WalkTowards(Agent, destination, running ? dt * 1.5 : dt);
            if (there) isWalking = false;
            return there;
        }
        internal override bool SameAs(Task other) => other is TaskMove m && Geo.FlatDist(m.destination, destination) < 0.5f;
    }

    public class TaskFight : Task
    {
        public Agent Target { get; }
        /// <summary>Whether the fighter closes in when out of range (a drafted soldier holds his ground unless ordered).</summary>
        public bool Chase { get; set; } = true;
        public TaskFight(Agent agent, Agent target) : base(agent) { Target = target; }
        public override bool CanComplete() => base.CanComplete() && Target != null && Target.IsSpawned && !Target.IsDeadOrDowned;
        public override string InfoReadoutString => "fighting " + Target?.ShortNameOrLabel;
        internal override bool SameAs(Task other) => other is TaskFight f && f.Target == Target;
        internal override void End() { if (Agent.Combat.AttackTarget == Target) Agent.Combat.ClearTarget(); }
        internal override bool Step(double dt)
        {
            if (!CanComplete()) return true;
            var c = Agent.Combat;
            var w = c.ActiveWeapon;
            float dist = Geo.FlatDist(Agent.PositionWorld, Target.PositionWorld);
            if (c.CanShoot)
            {
                var dummy = Vector3.Zero;
                bool inRange = dist <= w.WeaponDec.Range * 0.9f && LineOfSight.IsVisibleTo(Agent, Target, Agent.Map, ref dummy);
                if (!inRange)
                {
                    if (!Chase) return true;
                    WalkTowards(Agent, Target.PositionWorld, dt, w.WeaponDec.Range * 0.8f);
                    return false;
                }
                c.TryShoot(Target, dt);
                return false;
            }
            if (dist > 1.2f) { if (!Chase && dist > 3f) return true; WalkTowards(Agent, Target.PositionWorld, dt, 1.0f); return false; }
            c.TryMelee(Target);
            return false;
        }
    }

    public class TaskFlee : Task
    {
        private readonly Agent threat;
        private readonly int distance;
        public TaskFlee(Human human, Agent threat, int distance) : base(human) { this.threat = threat; this.distance = distance; }
        public override string InfoReadoutString => "fleeing";
        internal override bool Step(double dt)
        {
            if (threat == null || !threat.IsSpawned) return true;
            var away = Geo.Normalize(Geo.Sub(Agent.PositionWorld, threat.PositionWorld));
            if (Geo.Length(away) < 0.01f) away = new Vector3(1, 0, 0);
            if (Geo.FlatDist(Agent.PositionWorld, threat.PositionWorld) >= distance) return true;
            var to = Geo.Add(Agent.PositionWorld, Geo.Mul(away, 2f));
            if (!Agent.Map.InBounds(to)) return true;
            WalkTowards(Agent, to, dt * 1.3);
            return false;
        }
    }

    /// <summary>A task that ends once its seconds have run out.</summary>
    public abstract class TimedTask : Task
    {
        private double left;
        protected TimedTask(Agent agent, double seconds) : base(agent) { left = seconds; }
        internal override bool Step(double dt) => (left -= dt) <= 0;
    }

    /// <summary>Stands and watches for a while.</summary>
    public class TaskWatch : TimedTask
    {
        public TaskWatch(Human human, double seconds = 5) : base(human, seconds) { }
        public override string InfoReadoutString => "watching";
    }

    public class TaskTendInjuries : Task
    {
        private readonly Human patient;
        private readonly ToilTend toil;
        public Human Patient => patient;
        public TaskTendInjuries(Human medic, Human patient) : base(medic)
        {
            this.patient = patient;
            toil = new ToilTend(medic, patient);
        }
        public override string InfoReadoutString => "tending " + patient?.ShortNameOrLabel;
        public override bool CanComplete() => base.CanComplete() && patient != null && patient.IsSpawned && !patient.Health.IsDead;
        internal override bool SameAs(Task other) => other is TaskTendInjuries t && t.patient == patient;
        internal override bool Step(double dt)
        {
            if (!CanComplete()) return true;
            if (!WalkTowards(Agent, patient.PositionWorld, dt, 1.0f)) return false;
            return toil.Work(dt);
        }
    }

    public class TaskIdle : TimedTask
    {
        public TaskIdle(Agent agent, double seconds = 3) : base(agent, seconds) { }
        public override string InfoReadoutString => "idle";
    }

    /// <summary>A drafted agent holds its position.</summary>
    public class TaskCombatIdle : TimedTask
    {
        public TaskCombatIdle(Agent agent, double seconds = 2) : base(agent, seconds) { }
        public override string InfoReadoutString => "standing by";
    }

    public class TaskSleep : Task
    {
        private readonly NeedDec rest;
        public TaskSleep(Human human, NeedDec rest) : base(human) { this.rest = rest; }
        public override string InfoReadoutString => "sleeping";
        internal override bool Step(double dt)
        {
            var h = (Human)Agent;
            h.Needs.AddValue(rest, (float)(dt * World.ClockRate / 3600.0 * 0.15));
            return h.Needs.GetNormalizedValue(rest) >= 0.99f;
        }
    }

    public class TaskMeleeAttack : Task
    {
        public Agent Target { get; }
        public TaskMeleeAttack(Agent agent, Agent target) : base(agent) { Target = target; }
        public override bool CanComplete() => base.CanComplete() && Target != null && Target.IsSpawned && !Target.IsDeadOrDowned;
        internal override bool Step(double dt)
        {
            if (!CanComplete()) return true;
            if (Geo.FlatDist(Agent.PositionWorld, Target.PositionWorld) > 1.2f) { WalkTowards(Agent, Target.PositionWorld, dt, 1.0f); return false; }
            Agent.Combat.TryMelee(Target);
            return false;
        }
    }

    /// <summary>Walks to an item on the map and picks it up (a weapon is wielded, apparel worn, the rest stored).</summary>
    public class TaskPickUp : Task
    {
        public Item Item { get; }
        public TaskPickUp(Agent agent, Item item) : base(agent) { Item = item; }
        public override string InfoReadoutString => "fetching " + Item?.ShortNameOrLabel;
        public override bool CanComplete() => base.CanComplete() && Item != null && Item.IsSpawned && Item.Map == Agent.Map;
        internal override bool SameAs(Task other) => other is TaskPickUp p && p.Item == Item;
        internal override void Begin() { if (Item != null) Item.ReservedBy = Agent; }
        internal override void End() { if (Item != null && Item.ReservedBy == Agent) Item.ReservedBy = null; }
        internal override bool Step(double dt)
        {
            if (!CanComplete()) return true;
            if (!WalkTowards(Agent, Item.PositionWorld, dt, 0.5f)) return false;
            var inv = Agent.Inventory;
            if (Item is Weapon w) inv.TryEquipWeapon(w, WeaponSlot.Primary, false);
            else if (Item is Apparel a) inv.Wear(a);
            else inv.TryAddToInventory(Item, Item.StackCount, false);
            return true;
        }
    }

    public class Toil
    {
        public Agent Agent;
        public Toil(Agent agent) { Agent = agent; }
    }

    public class ToilTend : Toil
    {
        private Entity patient;
        private double progress;
        public ToilTend(Agent medic, Entity patient) : base(medic) { this.patient = patient; }
        public Entity Patient => patient;

        /// <summary>Tending work (about three seconds); true once done.</summary>
        internal bool Work(double dt)
        {
            float speed = Agent is Human h ? h.Mood.WorkSpeedModifier : 1f;
            progress += dt * speed / 3.0;
            if (progress < 1.0) return false;
            CompleteWork();
            return true;
        }

        private void CompleteWork()
        {
            if (patient?.Health is ComplexHealthTracker c) c.TendAll();
        }
    }

    // ---------------------------------------------------------------- behaviour trees

    public abstract class DecisionNode
    {
        public virtual bool TryGetTaskFor(Agent agent, out Task task) { task = null; return false; }

        protected static bool Hostile(Agent a, Agent b)
        {
            var fm = World.Active?.FactionManager;
            if (fm == null || a?.Faction == null || b?.Faction == null || a.Faction == b.Faction) return false;
            var r = fm.GetRelationship(a.Faction, b.Faction);
            return r == FactionRelationship.Hostile || r == FactionRelationship.Enemy;
        }
    }

    /// <summary>Tries its child nodes in order.</summary>
    public class DecisionNode_Sequence : DecisionNode
    {
        public List<DecisionNode> Nodes = new List<DecisionNode>();
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            foreach (var n in Nodes.ToList())
                if (n != null && n.TryGetTaskFor(agent, out task) && task != null) return true;
            task = null; return false;
        }
    }

    /// <summary>A drafted agent only does what its child nodes give; otherwise it holds position.</summary>
    public class DecisionNode_Drafted : DecisionNode_Sequence
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (!agent.Combat.IsDrafted) return false;
            if (base.TryGetTaskFor(agent, out task)) return true;
            task = new TaskCombatIdle(agent);
            return true;
        }
    }

    public class DecisionNode_FightNearbyEnemies : DecisionNode
    {
        public float Radius = 30f;
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Map == null) return false;
            bool hold = agent.Combat.IsDrafted;
            float range = agent.Combat.CanShoot ? agent.Combat.ActiveWeapon.WeaponDec.Range : 2f;
            float radius = hold ? range : Math.Max(Radius, range);
            if (agent.Combat.AttackTarget is Agent set && !set.IsDeadOrDowned && set.IsSpawned) { task = new TaskFight(agent, set); return true; }
            Agent best = null; float bestD = float.MaxValue;
            foreach (var o in agent.Map.GetSpawnedEntities<Agent>())
            {
                if (o == agent || o.IsDeadOrDowned || !Hostile(agent, o)) continue;
                float d = Geo.FlatDist(agent.PositionWorld, o.PositionWorld);
                var hit = Vector3.Zero;
                if (d < radius && d < bestD && LineOfSight.IsVisibleTo(agent, o, agent.Map, ref hit)) { best = o; bestD = d; }
            }
            if (best == null) return false;
            task = new TaskFight(agent, best) { Chase = !hold };
            return true;
        }
    }

    /// <summary>Tends a downed friend whose wounds are untreated and whom nobody else tends.</summary>
    public class DecisionNode_TendDowned : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (!(agent is Human medic) || agent.Map == null) return false;
            var patients = agent.Map.GetSpawnedEntities<Human>()
                .Where(h => h != agent && h.Faction == agent.Faction && h.Health.IsDowned && !h.Health.IsDead
                            && h.Health is ComplexHealthTracker c && c.AllInjuries.Any(i => !i.IsTreated))
                .Where(h => !agent.Map.GetSpawnedEntities<Human>().Any(o => o != agent && o.ActiveTask is TaskTendInjuries t && t.Patient == h))
                .OrderBy(h => Geo.FlatDist(h.PositionWorld, agent.PositionWorld));
            var p = patients.FirstOrDefault();
            if (p == null) return false;
            task = new TaskTendInjuries(medic, p);
            return true;
        }
    }

    /// <summary>Fetches the loadout's weapon (or any weapon when unarmed), ammunition for the wielded weapon when short, and the loadout's apparel.</summary>
    public class DecisionNode_FetchItems : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Map == null) return false;
            var inv = agent.Inventory;
            var loose = agent.Map.GetSpawnedEntities<Item>().Where(i => i.ReservedBy == null || i.ReservedBy == agent).ToList();
            Item want = null;
            var loadout = (agent as Human)?.Loadout;
            var wantWeapon = loadout?.PrimaryWeapon?.Weapon;
            if (wantWeapon != null && inv.PrimaryWeapon?.WeaponDec != wantWeapon)
                want = loose.OfType<Weapon>().FirstOrDefault(w => w.WeaponDec == wantWeapon);
            else if (inv.PrimaryWeapon == null)
                want = loose.OfType<Weapon>().FirstOrDefault();
            var ammo = inv.PrimaryWeapon?.WeaponDec?.Ammo;
            int wantRounds = loadout?.PrimaryWeapon != null && loadout.PrimaryWeapon.Weapon == inv.PrimaryWeapon?.WeaponDec
                ? loadout.PrimaryWeapon.Quantity : (inv.PrimaryWeapon?.WeaponDec?.MagazineSize ?? 0);
            if (want == null && ammo != null && inv.GetStoredQuantity(ammo) < wantRounds)
                want = loose.FirstOrDefault(i => i.ItemDec == ammo);
            if (want == null && loadout != null)
                foreach (var dec in loadout.Outfit)
                    if (!inv.EquippedApparel.Any(a => a.ApparelDec == dec)) { want = loose.FirstOrDefault(i => i.ItemDec == dec); if (want != null) break; }
            if (want == null) return false;
            task = new TaskPickUp(agent, want);
            return true;
        }
    }

    /// <summary>Sleeps when the need named by <see cref="Need"/> runs low.</summary>
    public class DecisionNode_Sleep : DecisionNode
    {
        public NeedDec Need;
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (!(agent is Human h) || Need == null || h.Needs.GetNormalizedValue(Need) > 0.15f) return false;
            task = new TaskSleep(h, Need);
            return true;
        }
    }

    /// <summary>Members of an agent group follow the group's objective.</summary>
    public class DecisionNode_FollowObjective : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            var obj = agent.Group?.Objective;
            return obj != null && obj.TryGetTaskFor(agent, out task);
        }
    }

    /// <summary>Strolls to a random spot near where the agent stands, or idles.</summary>
    public class DecisionNode_Wander : DecisionNode
    {
        public float Radius = 5f;
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            var rng = agent.Map.World.Random;
            if (agent is Human h && rng.NextDouble() < 0.5)
            {
                var p = agent.PositionWorld;
                var to = agent.Map.Clamp(new Vector3(p.X + (float)(rng.NextDouble() * 2 - 1) * Radius, p.Y, p.Z + (float)(rng.NextDouble() * 2 - 1) * Radius));
                task = new TaskMove(h, to, false, false);
            }
            else task = new TaskIdle(agent);
            return true;
        }
    }

    public class BehaviorTreeDec : global::Dec.Dec
    {
        public List<DecisionNode> Nodes { get; set; } = new List<DecisionNode>();
    }

    // ---------------------------------------------------------------- mental states

    public abstract class MentalStateWorker
    {
        public virtual bool TryGetTaskFor(Agent agent, out Task task) { task = null; return false; }
    }

    /// <summary>Runs from the nearest hostile; with none about, the state ends.</summary>
    public class MentalStateWorker_Flee : MentalStateWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (!(agent is Human h) || agent.Map == null) return false;
            var fm = World.Active.FactionManager;
            var threat = agent.Map.GetSpawnedEntities<Agent>()
                .Where(o => o != agent && !o.IsDeadOrDowned && fm.GetRelationship(agent.Faction, o.Faction) >= FactionRelationship.Hostile)
                .OrderBy(o => Geo.FlatDist(o.PositionWorld, agent.PositionWorld)).FirstOrDefault();
            if (threat == null || Geo.FlatDist(threat.PositionWorld, agent.PositionWorld) > 40) { agent.Mental.EndMentalState(); return false; }
            task = new TaskFlee(h, threat, 40);
            return true;
        }
    }

    public class MentalStateDec : global::Dec.Dec
    {
        public Type Worker { get; set; }
        public float DurationHours { get; set; } = 2f;
    }

    [global::Dec.StaticReferences]
    public static class MentalStateDecOf
    {
        public static MentalStateDec Fleeing;
    }

    // ---------------------------------------------------------------- groups and objectives

    public abstract class Objective
    {
        public AabbI Bounds { get; set; }
        public virtual bool TryGetTaskFor(Agent agent, out Task task) { task = null; return false; }

        protected bool MoveInto(Agent agent, out Task task)
        {
            task = null;
            if (!(agent is Human h)) return false;
            var rng = agent.Map.World.Random;
            var b = Bounds;
            var p = agent.PositionWorld.ToMapSpace();
            bool inside = p.X >= b.Position.X && p.X < b.Position.X + b.Size.X && p.Z >= b.Position.Z && p.Z < b.Position.Z + b.Size.Z;
            if (inside && rng.NextDouble() < 0.6) { task = new TaskWatch(h, 3); return true; }
            var cell = new Vector3I(b.Position.X + rng.Next(Math.Max(1, b.Size.X)), 0, b.Position.Z + rng.Next(Math.Max(1, b.Size.Z)));
            task = new TaskMove(h, agent.Map.Clamp(cell.ToWorldSpace()), false, false);
            return true;
        }
    }

    public class Objective_GuardArea : Objective
    {
        public override bool TryGetTaskFor(Agent agent, out Task task) => MoveInto(agent, out task);
    }

    public class Objective_VisitBase : Objective
    {
        private readonly GameTimeDate until;
        public bool Walk { get; set; }
        public Objective_VisitBase(AabbI area, GameTimeDate until) { Bounds = area; this.until = until; }
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            if (World.Active.Time.CurrentTime.TotalSeconds < until.TotalSeconds) return MoveInto(agent, out task);
            task = null;
            if (!(agent is Human h)) return false;
            var edge = agent.Map.NearestEdge(agent.PositionWorld);
            if (Geo.FlatDist(edge, agent.PositionWorld) < 1f) { agent.Group?.Agents.Remove(agent); agent.DeSpawn(); return false; }
            task = new TaskMove(h, edge, !Walk, false);
            return true;
        }
    }

    public class AgentGroup
    {
        public List<Agent> Agents { get; } = new List<Agent>();
        public FactionDec Faction { get; }
        public AgentGroupDec Dec { get; }
        public Objective Objective { get; set; }
        public AgentGroup(AgentGroupDec dec) { Dec = dec; Faction = dec?.Faction; }

        /// <summary>Spawns one member per position (cycling the dec's archetypes) and reports the arrival on the bus.</summary>
        public List<Agent> SpawnAgents(AgentGroupDec dec, Map map, List<(Vector3I, Direction)> positions, string reason)
        {
            var spawned = new List<Agent>();
            if (dec == null || map == null || positions == null) return spawned;
            var members = dec.Members != null && dec.Members.Count > 0 ? dec.Members : new List<ArchetypeDec> { null };
            for (int i = 0; i < positions.Count; i++)
            {
                var (cell, dir) = positions[i];
                var arch = members[i % members.Count];
                var h = map.SpawnHuman(null, dec.Faction ?? Faction, cell, dec.AgentDec, arch);
                h.Rotation = new Vector3(0, (int)dir * MathF.PI / 2f, 0);
                h.Group = this;
                Agents.Add(h);
                spawned.Add(h);
            }
            ModBus.Publish("AgentGroupSpawned", new AgentGroupSpawnedEvent { FactionId = Faction?.DecName, Group = this });
            if (dec.IsRaid)
                ModBus.Publish("RaidSpawned", new Dictionary<string, object> { ["Count"] = spawned.Count, ["Faction"] = Faction?.DecName });
            return spawned;
        }
    }

    public class AgentGroupDec : global::Dec.Dec
    {
        public FactionDec Faction { get; set; }
        public AgentDec AgentDec { get; set; }
        public List<ArchetypeDec> Members { get; set; } = new List<ArchetypeDec>();
        public bool IsRaid { get; set; }
    }

    public class DestinationDec : global::Dec.Dec
    {
        public List<string> EnemiesDescription { get; set; } = new List<string>();
        public AgentGroupDec Camp { get; set; }
        public int CampCount { get; set; } = 1;
    }

    public class Destination
    {
        public Destination(DestinationDec dec) { Dec = dec; }
        public DestinationDec Dec { get; }
        public Map ExpeditionMap { get; internal set; }
    }

    public enum Direction { North, East, South, West }
}
