// Stand-in for the combat-core mod (another mod the game can load beside Rank and File): a plain
// replacement that publishes its capability table "ashforge.combat/core@1" on AppDomain data
// ("ashforge.native.capabilities") and carries out the orders on the stand-in game. Each order gives
// the soldiers a job that the core drives every game tick with the game's own tasks (moves, fights,
// standing by); it also keeps the suppression store, built from the rounds that pass close to a man.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using AshForge.ModLoader;
using Godot;

namespace CombatCore
{
    /// <summary>The core's mod class: the loader constructs it and calls Init like any mod's.</summary>
    public sealed class CombatCoreMod : IAshForgeModContext
    {
        public void Init(ModContext ctx)
        {
            Core.Publish();
            ctx.OnGameTick(_ => Core.Tick());
        }
    }

    internal static class Core
    {
        const string CapabilitiesKey = "ashforge.native.capabilities", SurfaceKey = "ashforge.combat/core@1";
        const float Leg = 5f, FallBackDistance = 15f, FlankOffset = 10f, NearMissRadius = 2f, BodyRadius = 0.35f, PatrolSight = 20f;
        const double MaxSuppression = 100, PerNearMiss = 18, DecayPerSecond = 8;

        /// <summary>The men given one order together; a bounding party moves one half at a time.</summary>
        sealed class Party
        {
            public readonly List<Human> Men = new();
            public int Moving;
            public readonly HashSet<Human> LegDone = new();
        }

        sealed class Job
        {
            public string Kind;
            public Party Party;
            public int Half;
            public bool Bounding, FightAtGoal;
            public Vector3 Goal;
            public float Within = 0.5f;
            public Agent Target;
            public List<Vector3> Round;
            public int Next;
            public double KillZone, Until;
            public Task Issued;
        }

        static readonly Dictionary<Human, Job> jobs = new();
        static readonly Dictionary<string, double> suppression = new(StringComparer.Ordinal);
        static readonly HashSet<(Projectile, Human)> credited = new();
        static IDictionary<string, object> hooks;
        static double now;

        internal static void Publish()
        {
            var domain = AppDomain.CurrentDomain;
            if (domain.GetData(CapabilitiesKey) is not Dictionary<string, Func<object>> table)
                domain.SetData(CapabilitiesKey, table = new Dictionary<string, Func<object>>());
            jobs.Clear(); suppression.Clear(); credited.Clear(); hooks = null;
            var surface = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["Advance"] = (Func<IReadOnlyList<object>, string>)(p => Close(p, true)),
                ["Press"] = (Func<IReadOnlyList<object>, string>)(p => Close(p, false)),
                ["Charge"] = (Func<IReadOnlyList<object>, string>)Charge,
                ["Guard"] = (Func<IReadOnlyList<object>, string>)Guard,
                ["Flank"] = (Func<IReadOnlyList<object>, object, string>)Flank,
                ["Suppress"] = (Func<IReadOnlyList<object>, object, double, string>)Suppress,
                ["HoldFire"] = (Func<IReadOnlyList<object>, double, string>)HoldFire,
                ["Patrol"] = (Func<IReadOnlyList<object>, IReadOnlyList<double[]>, string>)Patrol,
                ["Withdraw"] = (Func<IReadOnlyList<object>, double[], string>)Withdraw,
                ["StandDown"] = (Action<IReadOnlyList<object>>)(p => { foreach (var h in p.OfType<Human>()) End(h); }),
                ["CoreJob"] = (Func<object, string>)(o => o is Human h && jobs.TryGetValue(h, out var j) ? j.Kind : null),
                ["Guarding"] = (Func<object, bool>)(o => Doing(o, "guard")),
                ["Patrolling"] = (Func<object, bool>)(o => Doing(o, "patrol")),
                ["HoldingFire"] = (Func<object, bool>)(o => Doing(o, "holdfire")),
                // A man holding fire who is hit springs the ambush.
                ["NoteHit"] = (Action<object, object, double>)((victim, attacker, dealt) => { if (victim is Human h && Doing(h, "holdfire")) Spring(jobs[h].Party); }),
                ["SuppressionOf"] = (Func<string, double>)(id => id != null && suppression.TryGetValue(id, out var v) ? v : 0),
                ["AddSuppression"] = (Action<string, double>)AddSuppression,
                ["ClearSuppression"] = (Action<string>)(id => { if (id != null) suppression.Remove(id); }),
                ["Hook"] = (Action<IDictionary<string, object>>)(h => hooks = h),
            };
            lock (table) table[SurfaceKey] = () => surface;
        }

        // ---- the orders: each returns an error, or null when it took ----

        static string Close(IReadOnlyList<object> pawns, bool bounding)
        {
            var party = new Party();
            foreach (var h in Ready(pawns))
            {
                var e = NearestHostile(h, float.MaxValue);
                if (e == null) continue;
                float range = h.Combat.ActiveWeapon?.WeaponDec?.Range ?? 10f;
                Start(h, new Job { Kind = "advance", Goal = Toward(e.PositionWorld, h.PositionWorld, Math.Max(2f, range * 0.5f)), Target = e, Bounding = bounding, FightAtGoal = true }, party);
            }
            return party.Men.Count == 0 ? Why(pawns, "no enemy to close with") : null;
        }

        static string Charge(IReadOnlyList<object> pawns)
        {
            var party = new Party();
            foreach (var h in Ready(pawns))
            {
                var e = NearestHostile(h, float.MaxValue);
                if (e != null) Start(h, new Job { Kind = "advance", Goal = e.PositionWorld, Within = 1.5f, Target = e, FightAtGoal = true }, party);
            }
            return party.Men.Count == 0 ? Why(pawns, "no enemy to charge") : null;
        }

        static string Flank(IReadOnlyList<object> pawns, object target)
        {
            var men = Ready(pawns);
            if (men.Count == 0) return "nobody ready to move";
            var t = target as Agent ?? NearestHostile(men[0], float.MaxValue);
            if (t == null) return "no enemy to flank";
            // Out to the enemy's side: square to the line from the party to him, spread along it.
            var c = Centre(men);
            var dir = Geo.Normalize(new Vector3(t.PositionWorld.X - c.X, 0, t.PositionWorld.Z - c.Z));
            var side = new Vector3(-dir.Z, 0, dir.X);
            var party = new Party();
            for (int i = 0; i < men.Count; i++)
                Start(men[i], new Job { Kind = "flank", Target = t, FightAtGoal = true,
                    Goal = Clamp(Geo.Add(t.PositionWorld, Geo.Add(Geo.Mul(side, FlankOffset), Geo.Mul(dir, 1.5f * (i - men.Count / 2))))) }, party);
            return null;
        }

        static string Guard(IReadOnlyList<object> pawns)
        {
            var party = new Party();
            foreach (var h in Ready(pawns)) Start(h, new Job { Kind = "guard", Goal = h.PositionWorld }, party);
            return party.Men.Count == 0 ? "nobody ready to stand guard" : null;
        }

        static string Suppress(IReadOnlyList<object> pawns, object target, double seconds)
        {
            if (target is not Agent t || t.IsDeadOrDowned) return "no target to suppress";
            var party = new Party();
            foreach (var h in Ready(pawns)) Start(h, new Job { Kind = "suppress", Target = t, Until = now + seconds }, party);
            return party.Men.Count == 0 ? "nobody ready to fire" : null;
        }

        static string HoldFire(IReadOnlyList<object> pawns, double killZone)
        {
            var party = new Party();
            foreach (var h in Ready(pawns)) Start(h, new Job { Kind = "holdfire", KillZone = killZone }, party);
            return party.Men.Count == 0 ? "nobody ready to hold fire" : null;
        }

        static string Patrol(IReadOnlyList<object> pawns, IReadOnlyList<double[]> points)
        {
            if (points == null || points.Count < 2) return "a round needs two points";
            var round = points.Select(p => Clamp(new Vector3((float)p[0], (float)p[1], (float)p[2]))).ToList();
            var party = new Party();
            foreach (var h in Ready(pawns)) Start(h, new Job { Kind = "patrol", Round = round }, party);
            return party.Men.Count == 0 ? "nobody ready to patrol" : null;
        }

        static string Withdraw(IReadOnlyList<object> pawns, double[] point)
        {
            var men = Ready(pawns);
            if (men.Count == 0) return "nobody ready to fall back";
            var c = Centre(men);
            Vector3 to;
            if (point != null) to = new Vector3((float)point[0], (float)point[1], (float)point[2]);
            else
            {
                // Straight back: away from the nearest enemy, or back from the map's middle when none is seen.
                var e = NearestHostile(men[0], float.MaxValue);
                var from = e?.PositionWorld ?? new Vector3(men[0].Map.Width / 2f, 0, men[0].Map.Depth / 2f);
                var away = Geo.Normalize(new Vector3(c.X - from.X, 0, c.Z - from.Z));
                if (Geo.Length(away) < 0.5f) away = new Vector3(0, 0, -1);
                to = Geo.Add(c, Geo.Mul(away, FallBackDistance));
            }
            var party = new Party();
            // Each man keeps his place in the group around the point.
            foreach (var h in men)
                Start(h, new Job { Kind = "withdraw", Bounding = men.Count > 1, Goal = Clamp(Geo.Add(to, Geo.Sub(h.PositionWorld, c))) }, party);
            return null;
        }

        // ---- each game tick ----

        internal static void Tick()
        {
            now += World.TickSeconds;
            NearMisses();
            foreach (var id in suppression.Keys.ToList())
            {
                double rally = hooks?.TryGetValue("RallyBonusOf", out var f) == true && f is Func<string, double> rb ? Math.Max(0, rb(id)) : 0;
                double v = suppression[id] - DecayPerSecond * (1 + rally) * World.TickSeconds;
                if (v <= 0) suppression.Remove(id); else suppression[id] = v;
            }
            foreach (var (h, j) in jobs.ToList())
            {
                if (!jobs.ContainsKey(h)) continue;
                if (!IsReady(h) || NoRun(h)) { End(h); continue; }
                // Another order took the man: the core lets him go.
                if (j.Issued != null && h.ActiveTask != null && h.ActiveTask != j.Issued) { jobs.Remove(h); continue; }
                bool idle = h.ActiveTask == null && h.Tasks.Count == 0;
                // The core's last task for him has just ended (the game asks its tree on the next tick).
                bool finished = idle && j.Issued != null;
                if (finished) j.Issued = null;
                switch (j.Kind)
                {
                    case "advance": case "flank": case "withdraw": Move(h, j, idle, finished); break;
                    case "guard":
                        if (idle && Geo.FlatDist(h.PositionWorld, j.Goal) > 1.5f && NearestHostile(h, RangeOf(h)) == null)
                            Issue(h, j, new TaskMove(h, j.Goal, false, true));
                        break;
                    case "patrol":
                        var seen = NearestHostile(h, Math.Min(PatrolSight, RangeOf(h)));
                        if (seen != null) { if (h.ActiveTask is not TaskFight) Issue(h, j, new TaskFight(h, seen)); }
                        else if (j.Issued == null || idle || h.ActiveTask is TaskFight)
                        {
                            if (Geo.FlatDist(h.PositionWorld, j.Round[j.Next]) <= 0.5f) j.Next = (j.Next + 1) % j.Round.Count;
                            Issue(h, j, new TaskMove(h, j.Round[j.Next], false, true));
                        }
                        break;
                    case "holdfire":
                        if (j.Party.Men.Any(m => NearestHostile(m, (float)j.KillZone) != null)) Spring(j.Party);
                        else if (j.Issued == null || idle) Issue(h, j, new TaskCombatIdle(h, 1e6));
                        break;
                    case "suppress":
                        if (now >= j.Until || j.Target.IsDeadOrDowned || !j.Target.IsSpawned) End(h);
                        else if (j.Issued == null || idle) Issue(h, j, new TaskFight(h, j.Target));
                        break;
                }
            }
        }

        /// <summary>Moving jobs: to the goal, by bounds (one half moves a leg while the other covers)
        /// or all at once; at the goal the men close with their target or stand.</summary>
        static void Move(Human h, Job j, bool idle, bool finished)
        {
            var p = j.Party;
            if (j.Kind == "advance" && !j.Bounding && j.Target != null && !j.Target.IsDeadOrDowned && j.Within > 1f) j.Goal = j.Target.PositionWorld;
            bool waiting = j.Bounding && (j.Half != p.Moving || p.LegDone.Contains(h));
            if (Geo.FlatDist(h.PositionWorld, j.Goal) <= j.Within)
            {
                if (!j.Bounding) { Finish(h, j); return; }
                if (p.Men.All(m => !jobs.TryGetValue(m, out var mj) || mj.Party != p || Geo.FlatDist(m.PositionWorld, mj.Goal) <= mj.Within))
                {
                    foreach (var m in p.Men.ToList()) if (jobs.TryGetValue(m, out var mj) && mj.Party == p) Finish(m, mj);
                    return;
                }
                p.LegDone.Add(h);
            }
            else if (waiting) { }
            // A leg ends when his move does; a man left short of the goal (his target moved) goes on.
            else if (finished && j.Bounding) p.LegDone.Add(h);
            else if (j.Issued == null || idle)
                Issue(h, j, new TaskMove(h, j.Bounding ? Toward(h.PositionWorld, j.Goal, Leg) : j.Goal, j.Kind != "withdraw", true));
            if (j.Bounding && p.Men.Where(m => jobs.TryGetValue(m, out var mj) && mj.Party == p && mj.Half == p.Moving).All(p.LegDone.Contains))
            {
                p.Moving ^= 1;
                p.LegDone.Clear();
            }
        }

        static void Finish(Human h, Job j)
        {
            jobs.Remove(h);
            if (!j.FightAtGoal) return;
            var t = j.Target != null && !j.Target.IsDeadOrDowned && j.Target.IsSpawned ? j.Target : NearestHostile(h, float.MaxValue);
            if (t != null) h.Tasks.Enqueue(new TaskFight(h, t), true);
        }

        /// <summary>The ambush springs: every man still holding fire opens up on the nearest enemy.</summary>
        static void Spring(Party p)
        {
            foreach (var m in p.Men)
            {
                if (!Doing(m, "holdfire") || jobs[m].Party != p) continue;
                End(m);
                var e = NearestHostile(m, float.MaxValue);
                if (e != null) m.Tasks.Enqueue(new TaskFight(m, e), true);
            }
        }

        // ---- suppression ----

        /// <summary>A round passing within two metres of a man of the shooter's enemies, without hitting
        /// him, is a near miss: once per round and man.</summary>
        static void NearMisses()
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            var rounds = map.GetSpawnedEntities<Projectile>().ToList();
            credited.RemoveWhere(c => !c.Item1.IsSpawned);
            if (rounds.Count == 0) return;
            var men = map.GetSpawnedEntities<Human>().Where(h => !h.IsDeadOrDowned).ToList();
            foreach (var r in rounds)
            {
                if (r.Launcher is not Agent shooter) continue;
                foreach (var h in men)
                {
                    if (h == shooter || !Hostile(shooter, h)) continue;
                    float d = Geo.FlatDist(r.PositionWorld, h.PositionWorld);
                    if (d < BodyRadius || d > NearMissRadius || !credited.Add((r, h))) continue;
                    double weight = Math.Clamp((r.ProjectileDec?.Damage ?? 20f) / 20.0, 0.5, 2.0);
                    AddSuppression(IdOf(h), weight * (1 - 0.3 * d));
                }
            }
        }

        static void AddSuppression(string id, double intensity)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (intensity <= 0) intensity = 1;
            suppression[id] = Math.Min(MaxSuppression, (suppression.TryGetValue(id, out var v) ? v : 0) + PerNearMiss * intensity);
        }

        // ---- plumbing ----

        /// <summary>The pawn id both mods use: the identity hash of the live pawn.</summary>
        static string IdOf(Human h) => "rt:" + RuntimeHelpers.GetHashCode(h);

        static bool NoRun(Human h)
            => hooks != null && hooks.TryGetValue("NoRun", out var f) && f is Func<string, bool> nr && nr(IdOf(h));

        static bool IsReady(Human h) => h.IsSpawned && !h.IsDeadOrDowned && h.Combat != null && h.Combat.IsDrafted;

        static List<Human> Ready(IReadOnlyList<object> pawns)
            => (pawns ?? Array.Empty<object>()).OfType<Human>().Where(h => IsReady(h) && !NoRun(h)).Distinct().ToList();

        static string Why(IReadOnlyList<object> pawns, string noEnemy) => Ready(pawns).Count == 0 ? "nobody ready to move" : noEnemy;

        static bool Doing(object o, string kind) => o is Human h && jobs.TryGetValue(h, out var j) && j.Kind == kind;

        static void Start(Human h, Job j, Party p)
        {
            End(h);
            j.Party = p;
            j.Half = p.Men.Count % 2;
            p.Men.Add(h);
            jobs[h] = j;
        }

        static void Issue(Human h, Job j, Task t)
        {
            j.Issued = t;
            h.Tasks.Enqueue(t, true);
        }

        /// <summary>Drops the man's job and the task the core gave him.</summary>
        static void End(Human h)
        {
            if (!jobs.Remove(h, out var j) || j.Issued == null) return;
            if (h.ActiveTask == j.Issued) h.RefreshActiveTask();
            else if (h.ActiveTask == null) h.Tasks.Clear();
        }

        static bool Hostile(Agent a, Agent b)
        {
            var fm = World.Active?.FactionManager;
            if (fm == null || a.Faction == null || b.Faction == null || a.Faction == b.Faction) return false;
            var r = fm.GetRelationship(a.Faction, b.Faction);
            return r == FactionRelationship.Hostile || r == FactionRelationship.Enemy;
        }

        static Agent NearestHostile(Human h, float within)
            => h.Map?.GetSpawnedEntities<Agent>().Where(a => !a.IsDeadOrDowned && Hostile(h, a))
                .Select(a => (a, d: Geo.FlatDist(a.PositionWorld, h.PositionWorld))).Where(x => x.d <= within)
                .OrderBy(x => x.d).Select(x => x.a).FirstOrDefault();

        static float RangeOf(Human h) => h.Combat.ActiveWeapon?.WeaponDec?.Range ?? 10f;

        static Vector3 Centre(List<Human> men)
            => new(men.Average(m => m.PositionWorld.X), men[0].PositionWorld.Y, men.Average(m => m.PositionWorld.Z));

        /// <summary>The point <paramref name="step"/> metres from <paramref name="from"/> towards <paramref name="to"/> (or <paramref name="to"/> when nearer).</summary>
        static Vector3 Toward(Vector3 from, Vector3 to, float step) => Clamp(Geo.MoveToward(from, new Vector3(to.X, from.Y, to.Z), step));

        static Vector3 Clamp(Vector3 p) => World.Active?.ActiveMap?.Clamp(p) ?? p;
    }
}
