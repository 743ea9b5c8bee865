using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using HarmonyLib;

namespace RankAndFile
{
    public static class FormationField
    {
        /// <summary>
        /// Turns an offset about the vertical axis; Y passes through unchanged.
        /// </summary>
        public static Pos Rotate(Pos off, double yaw)
        {
            var c = Math.Cos(yaw);
            var s = Math.Sin(yaw);
            var wx = off.X * c - off.Z * s;
            var wz = off.X * s + off.Z * c;
            return new Pos(wx, off.Y, wz);
        }

        /// <summary>
        /// Where each slot is in the world: the layout's offsets turned by the captain's heading and placed
        /// around the captain.
        /// </summary>
        public static Pos[] WorldSlots(Pos captain, double yaw, FormationShape shape, int memberCount, double spacing)
        {
            var local = FormationLayout.Offsets(shape, memberCount, spacing);
            var world = new Pos[local.Length];
            for (var i = 0; i < local.Length; i++)
            {
                var r = Rotate(local[i], yaw);
                world[i] = new Pos(captain.X + r.X, captain.Y + r.Y, captain.Z + r.Z);
            }
            return world;
        }

        public static Pos[] WorldSlots(Pos captain, double yaw, FormationShape shape, int memberCount)
        {
            return WorldSlots(captain, yaw, shape, memberCount, 3.0);
        }

        /// <summary>A slot is worth re-walking to only once it is further away than the tolerance.</summary>
        public static bool NeedsReposition(Pos current, Pos slot, double tolerance)
        {
            // A negative tolerance is treated as zero, so any distance at all needs a re-walk.
            if (tolerance < 0)
            {
                tolerance = 0;
            }
            // Compares squares to avoid a square root; for example tolerance 2 means more than 4
            // squared units of planar distance.
            return current.PlanarDistanceSq(slot) > tolerance * tolerance;
        }

        /// <summary>Planar heading from one position to another, radians — the yaw a captain is actually facing.</summary>
        public static double FacingYaw(Pos from, Pos to)
        {
            var dx = to.X - from.X;
            var dz = to.Z - from.Z;
            // Zero displacement has no direction; 0 is returned instead of atan2(0, 0).
            if (dx == 0 && dz == 0)
            {
                return 0;
            }
            return Math.Atan2(dx, -dz);
        }
    }

    /// <summary>
    /// The heading a captain is walking on, read off his own movement: "Y" is world -Z, so a step of (dx,dz) points
    /// atan2(dx,-dz). Between steps the LAST heading is kept, so a captain who stops holds the formation he was
    /// marching in.
    /// </summary>
    public sealed class FormationHeading
    {
        /// <summary>
        /// Compared against squared planar distance, so a move under 1 unit keeps the old heading.
        /// </summary>
        public const double MinStep = 1.0;
        private readonly Dictionary<string, ValueTuple<Pos, double>> _by
            = new Dictionary<string, ValueTuple<Pos, double>>(StringComparer.Ordinal);

        public double Of(string captainId, Pos at)
        {
            if (string.IsNullOrEmpty(captainId))
            {
                return 0.0;
            }
            ValueTuple<Pos, double> prev;
            if (!_by.TryGetValue(captainId, out prev))
            {
                // The first sighting only records a position and reports heading 0.
                _by[captainId] = new ValueTuple<Pos, double>(at, 0.0);
                return 0.0;
            }
            // The stored position moves only on a real step, so many small steps add up until one
            // clears MinStep.
            if (at.PlanarDistanceSq(prev.Item1) < MinStep)
            {
                return prev.Item2;
            }
            var heading = FormationField.FacingYaw(prev.Item1, at);
            _by[captainId] = new ValueTuple<Pos, double>(at, heading);
            return heading;
        }
    }

    /// <summary>
    /// How fast the captain is walking, read off his own position.
    /// </summary>
    public sealed class CaptainMotion
    {
        /// <summary>
        /// Lead is velocity times min(1 s, 4 / speed), so its length never exceeds 4: at speed 2 it
        /// is 2, at speed 8 it is capped to 4.
        /// </summary>
        public const double LeadSeconds = 1.0;
        public const double MaxLead = 4.0;
        public const double MovingSpeed = 0.5;
        private readonly Dictionary<string, ValueTuple<Pos, double, double>> _by
            = new Dictionary<string, ValueTuple<Pos, double, double>>(StringComparer.Ordinal);

        public void Update(string captainId, Pos at, double seconds)
        {
            if (string.IsNullOrEmpty(captainId))
            {
                return;
            }
            ValueTuple<Pos, double, double> prev;
            // The first sample, or a non-positive or NaN interval, records the position with zero
            // velocity.
            if (!_by.TryGetValue(captainId, out prev) || !(seconds > 0))
            {
                _by[captainId] = new ValueTuple<Pos, double, double>(at, 0.0, 0.0);
                return;
            }
            _by[captainId] = new ValueTuple<Pos, double, double>(at, (at.X - prev.Item1.X) / seconds, (at.Z - prev.Item1.Z) / seconds);
        }

        public double SpeedOf(string captainId)
        {
            ValueTuple<Pos, double, double> s;
            return captainId != null && _by.TryGetValue(captainId, out s)
                ? Math.Sqrt(s.Item2 * s.Item2 + s.Item3 * s.Item3)
                : 0.0;
        }

        public bool IsMoving(string captainId)
        {
            return SpeedOf(captainId) >= MovingSpeed;
        }

        /// <summary>
        /// Where to put a slot before the captain gets there: one second of his travel, capped at four.
        /// Zero while he is standing still.
        /// </summary>
        public Pos Lead(string captainId)
        {
            ValueTuple<Pos, double, double> s;
            if (captainId == null || !_by.TryGetValue(captainId, out s))
            {
                return new Pos(0, 0, 0);
            }
            var speed = Math.Sqrt(s.Item2 * s.Item2 + s.Item3 * s.Item3);
            if (speed < MovingSpeed)
            {
                return new Pos(0, 0, 0);
            }
            var gain = Math.Min(LeadSeconds, MaxLead / speed);
            return new Pos(s.Item2 * gain, 0, s.Item3 * gain);
        }

        public void Forget(string captainId)
        {
            if (captainId != null)
            {
                _by.Remove(captainId);
            }
        }
    }

    /// <summary>
    /// The squad turns as one. Each id holds its heading while the wanted heading stays within
    /// FacingHold.TurnDegrees of it; once the wanted heading has been further off for FacingHold.TurnSeconds,
    /// the new heading is accepted and the squad pivots together.
    /// </summary>
    public sealed class FacingHold
    {
        public const double TurnDegrees = 45.0;
        public const double TurnSeconds = 3.0;
        private readonly Dictionary<string, ValueTuple<double, double>> _by
            = new Dictionary<string, ValueTuple<double, double>>(StringComparer.Ordinal);

        public double Of(string id, double wantYaw, double nowSeconds)
        {
            if (string.IsNullOrEmpty(id))
            {
                return wantYaw;
            }
            ValueTuple<double, double> cur;
            if (!_by.TryGetValue(id, out cur))
            {
                _by[id] = new ValueTuple<double, double>(wantYaw, double.NaN);
                return wantYaw;
            }

            // IEEERemainder folds the difference into -pi..pi, so headings either side of the wrap
            // compare as close: 350° and 10° differ by 20°.
            var err = Math.Abs(Math.IEEERemainder(wantYaw - cur.Item1, Math.PI * 2.0)) * 180.0 / Math.PI;
            if (err <= TurnDegrees)
            {
                // A wanted heading back within range cancels any pending turn timer.
                if (!double.IsNaN(cur.Item2))
                {
                    _by[id] = new ValueTuple<double, double>(cur.Item1, double.NaN);
                }
                return cur.Item1;
            }

            // NaN in the second slot means no turn is pending; the first out-of-range call starts
            // the timer and still holds the old heading.
            if (double.IsNaN(cur.Item2))
            {
                _by[id] = new ValueTuple<double, double>(cur.Item1, nowSeconds);
                return cur.Item1;
            }
            if (nowSeconds - cur.Item2 >= TurnSeconds)
            {
                _by[id] = new ValueTuple<double, double>(wantYaw, double.NaN);
                return wantYaw;
            }
            return cur.Item1;
        }

        public void Forget(string id)
        {
            if (id != null)
            {
                _by.Remove(id);
            }
        }
    }

    /// <summary>
    /// Close the gap, then hold it — a close infantry formation, not a column of fast men.
    /// </summary>
    internal static class FormationMotion
    {
        internal const string PaceTrait = "RankAndFile_FormationPace";
        /// <summary>
        /// Remembers the task and target each member was sent on, so a stale target can be spotted
        /// if the same task is still running.
        /// </summary>
        private static readonly Dictionary<Agent, ValueTuple<Task, Pos>> _moves
            = new Dictionary<Agent, ValueTuple<Task, Pos>>();
        private static readonly HashSet<string> _paced
            = new HashSet<string>(StringComparer.Ordinal);
        internal static long Retargets;
        internal static long PaceOn;
        internal const double PaceOffShare = 0.5;

        internal static void Issued(Human h, Task task, Pos target)
        {
            _moves[h] = new ValueTuple<Task, Pos>(task, target);
        }

        internal static void Tick(double seconds)
        {
            if (!(seconds > 0))
            {
                return;
            }
            try
            {
                var squads = TacticalRuntime.Squads;
                if (squads == null)
                {
                    return;
                }
                var live = new HashSet<string>(StringComparer.Ordinal);
                foreach (var s in squads.All)
                {
                    var cap = TacticalRuntime.CaptainOf(s);
                    // An undrafted or missing captain loses both pacing and motion history, so his
                    // next draft starts fresh.
                    if (cap == null || cap.Combat == null || !cap.Combat.IsDrafted)
                    {
                        Unpace(s.CaptainId, cap);
                        TacticalRuntime.Motion.Forget(s.CaptainId);
                        continue;
                    }
                    live.Add(s.CaptainId);
                    // In contact or busy with a job, the captain does not set the pace.
                    if (TacticalRuntime.InContact(s) || CoreLink.CoreJob(cap) != null)
                    {
                        Unpace(s.CaptainId, cap);
                        continue;
                    }

                    TacticalRuntime.Motion.Update(s.CaptainId, TacticalRuntime.PosOf(cap), seconds);
                    var worst = 0.0;
                    foreach (var id in s.MemberIds)
                    {
                        if (id == s.CaptainId)
                        {
                            continue;
                        }
                        Human member = null;
                        // Linear search over all player humans for each member.
                        foreach (var h in RankAndFileMod.PlayerHumans())
                        {
                            if (RankAndFileMod.IdOf(h) == id)
                            {
                                member = h;
                                break;
                            }
                        }
                        if (member == null || !TacticalRuntime.IsOurDraftedMember(member, out _, out _)
                            || CoreLink.CoreJob(member) != null)
                        {
                            continue;
                        }
                        Pos want;
                        if (!TacticalRuntime.SlotFor(member, s, out want))
                        {
                            continue;
                        }
                        Pos at;
                        if (!TacticalRuntime.ReachableNear(member, want, out at))
                        {
                            continue;
                        }
                        var tol = TacticalRuntime.FormationToleranceFor(member, s,
                            TacticalRuntime.DisciplineOf(member, s));
                        var err = Math.Sqrt(TacticalRuntime.PosOf(member).PlanarDistanceSq(at));
                        if (err > worst)
                        {
                            worst = err;
                        }
                        // Idle in combat and outside tolerance: the task is refreshed so the
                        // member picks up a fresh move.
                        if (member.ActiveTask is TaskCombatIdle && err > tol)
                        {
                            Retargets++;
                            try { member.RefreshActiveTask(); } catch { }
                            continue;
                        }
                        var here = member.ActiveTask;
                        ValueTuple<Task, Pos> issued;
                        // Only the same task object issued earlier counts; its target is stale
                        // once the reachable slot has moved more than tolerance away.
                        if (here != null && _moves.TryGetValue(member, out issued)
                            && ReferenceEquals(issued.Item1, here)
                            && Math.Sqrt(issued.Item2.PlanarDistanceSq(at)) > tol)
                        {
                            Retargets++;
                            try { member.RefreshActiveTask(); } catch { }
                        }
                    }
                    // Pace the captain while he walks and someone is well out of his slot; let go once
                    // everyone is close again or the captain stands still.
                    if (!TacticalRuntime.Motion.IsMoving(s.CaptainId) || worst <= 1.5)
                    {
                        Unpace(s.CaptainId, cap);
                    }
                    else if (worst > 3.0)
                    {
                        Pace(s.CaptainId, cap);
                    }
                }

                // Captains whose squad vanished are looked up among the player humans, so the
                // trait comes off as they leave the paced set.
                var drop = _paced.Where(id => !live.Contains(id)).ToList();
                foreach (var id in drop)
                {
                    Unpace(id, RankAndFileMod.PlayerHumans().FirstOrDefault(h => RankAndFileMod.IdOf(h) == id));
                }
                // A crude cap: past 200 entries all records are dropped, losing only the
                // stale-target check until moves are issued again.
                if (_moves.Count > 200)
                {
                    _moves.Clear();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("[form] march tick failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The squad marches at its own men's pace: one step slower while somebody is loose.
        /// </summary>
        private static void Pace(string id, Human cap)
        {
            // Set membership makes Pace idempotent; the trait is applied once per pacing spell.
            if (cap == null || !_paced.Add(id))
            {
                return;
            }
            PaceOn++;
            RankAndFileMod.ApplyTrait(cap, PaceTrait);
            Log.Info("[form] " + cap.ShortNameOrLabel + " sets the pace — someone is more than a slot behind");
        }

        private static void Unpace(string id, Human cap)
        {
            if (id == null || !_paced.Remove(id))
            {
                return;
            }
            if (cap != null)
            {
                RankAndFileMod.RemoveTrait(cap, PaceTrait);
                Log.Info("[form] " + cap.ShortNameOrLabel + " back to full pace");
            }
        }
    }
}
