using System;
using System.Collections.Generic;
using System.Text;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace RankAndFile
{
    /// <summary>
    /// Runs a drill: the Drill Master leads the selected, <b>healthy</b> pawns through a timed program.
    ///
    /// <para>The session is suspended while hostiles are on the map or severe weather hits open ground,
    /// and resumes where it left off once they are gone. Graduates keep a timed drilled marker that the
    /// drill effects read.</para>
    /// </summary>
    public sealed class DrillDriver
    {
        /// <summary>Real seconds between re-issues of the walk back to the square.</summary>
        private const double ReissueRealSeconds = 4;

        /// <summary>Game-clock seconds per real second.</summary>
        private const double GameSecondsPerRealSecond = 100;

        /// <summary>Game-hours a graduate stays drilled.</summary>
        private const double DrilledHours = DrillPolicy.DrilledDurationHours;

        private readonly CaptainRegistry _registry;
        private readonly Func<string, Human> _pawnById;
        private readonly Action<string> _say;

        private DrillSession _session;

        /// <summary>What suspended the drill: hostiles on the map, or severe weather over open ground —
        /// whichever most recently suspended it. Shown in the progress line.</summary>
        private string _suspendedBy = "hostiles";

        private DrilledRoster _drilled = new DrilledRoster();

        /// <summary>
        /// NaN until the first valid clock reading.
        /// </summary>
        private double _lastClock = double.NaN;

        /// <summary>The training ground at which the drill is forming, or null when there is none and
        /// it forms on the Drill Master. Picked once, when the drill begins.</summary>
        private Pos? _ground;

        /// <summary>Where the square is fallen in: picked near the training ground or the Drill Master
        /// so every rank slot is level, reachable ground.</summary>
        private Pos _anchor;

        /// <summary>
        /// Real seconds since the last walk back; reset when it reaches the reissue interval.
        /// </summary>
        private double _sinceReissue;

        /// <summary>The game clock when the program started; unset until the line has formed.</summary>
        private double _programStart = double.NaN;

        /// <summary>The game clock when the line first started forming; the start wait is measured from here.</summary>
        private double _begunAt = double.NaN;

        /// <summary>The game clock when the drill was last suspended; the program start is moved on by the time spent suspended.</summary>
        private double _suspendedAt = double.NaN;

        /// <summary>The longest the line is waited on before the program starts anyway.</summary>
        private const double StartWaitRealSeconds = 20;

        /// <summary>Which focus the drill is run for.</summary>
        public DrillFocus Focus = DrillFocus.Combined;

        /// <summary>
        /// The last clip the master's sound was played for.
        /// </summary>
        private string _masterClip;

        /// <summary>Called for each pawn who graduates from a drill, with the drill's focus.</summary>
        internal static Action<string, DrillFocus> Graduated;

        /// <summary>Looks up a training ground of the drill's own near the master, or null.</summary>
        internal static System.Func<Pos, System.Collections.Generic.IEnumerable<string>, Pos?> OwnGround;

        /// <summary>Real seconds between sweeps of the drilled marker's traits.</summary>
        private const double SweepRealSeconds = 30;

        /// <summary>
        /// Both counters count down in real seconds. The sweep starts at 0, so the first tick
        /// sweeps every player pawn.
        /// </summary>
        private double _sweepIn;
        private double _stockIn;

        /// <summary>Real seconds between hand-outs of the training stock to the formation.</summary>
        private const double StockRealSeconds = 5;

        /// <summary>How many training rifles the floor is holding right now.</summary>
        internal static Func<int> TrainingRifleStock;

        /// <summary>Who has a training rifle this drill.</summary>
        private readonly HashSet<string> _withTrainingRifle = new HashSet<string>(StringComparer.Ordinal);

        public DrillDriver(CaptainRegistry registry, Func<string, Human> pawnById, Action<string> say)
        {
            _registry = registry;
            _pawnById = pawnById;
            _say = say;
        }

        /// <summary>A drill is open: started and not yet finished.</summary>
        public bool Running => _session != null && !_session.Finished;

        /// <summary>Whether this pawn has been <b>drilled</b> and the drilled marker has not expired.</summary>
        public bool IsDrilled(string agentId)
        {
            // A failed lookup reads as not drilled.
            try { return _drilled.IsDrilled(agentId, RankAndFileMod.GameClockSeconds()); }
            catch { return false; }
        }

        /// <summary>WHICH drill the pawn has — or null.</summary>
        public DrillFocus? FocusOf(string agentId)
        {
            try { return _drilled.FocusOf(agentId, RankAndFileMod.GameClockSeconds()); }
            catch { return null; }
        }

        /// <summary>Game-hours the pawn's drilled marker has left. Zero when not drilled or unreadable.</summary>
        public double DrilledHoursLeft(string agentId)
        {
            // Seconds are converted to hours, so 43200 s left reads as 12 h.
            try { return _drilled.RemainingSeconds(agentId, RankAndFileMod.GameClockSeconds()) / 3600d; }
            catch { return 0; }
        }

        /// <summary>Multiplier on this pawn's suppression decay for his drilled focus.</summary>
        public double SuppressionDecayMult(string agentId) => DrillEffects.SuppressionDecayMult(FocusOf(agentId));

        /// <summary>Drilled pawns, as keys for saving.</summary>
        public string Serialize(Func<string, string> toKey) => _drilled.Serialize(toKey);

        /// <summary>Development aid: grant a drilled marker WITHOUT a real training session, then sweep
        /// that pawn's traits so they apply at once.</summary>
        internal void DevMark(string id, DrillFocus focus, double hours)
        {
            _drilled.Mark(id, RankAndFileMod.GameClockSeconds(), hours, focus);
            SweepTraits(new[] { id });
        }

        /// <summary>Restore the drilled roster from a loaded save and re-arm the sweep.</summary>
        public void Load(DrilledRoster loaded)
        {
            _drilled = loaded ?? new DrilledRoster();
            // After a load, the previous clock is forgotten and the full sweep is due on the very
            // next tick.
            _lastClock = double.NaN;
            _sweepIn = 0;
        }

        /// <summary>Reconcile every (or the named) pawn's drill traits against the drilled roster:
        /// an unexpired marker asks for its trait, an expired one — or a changed focus — takes it off.</summary>
        private void SweepTraits(IEnumerable<string> onlyIds)
        {
            double now = RankAndFileMod.GameClockSeconds();

            IEnumerable<Human> people;
            if (onlyIds != null)
            {
                var list = new List<Human>();
                foreach (string id in onlyIds) { Human h = Resolve(id); if (h != null) list.Add(h); }
                people = list;
            }
            else people = RankAndFileMod.PlayerHumans();

            foreach (Human h in people)
            {
                if (h == null) continue;
                string id = RankAndFileMod.IdOf(h);
                // An expired marker gives a null focus, and Reconcile then drops the drill trait.
                DrillEffects.Reconcile(_drilled.FocusOf(id, now), RankAndFileMod.TraitNames(h), out List<string> drop, out string add);
                foreach (string name in drop) { RankAndFileMod.RemoveTrait(h, name); Log.Info("[drill] " + NameOf(id) + ": " + name + " off"); }
                if (add != null) { RankAndFileMod.ApplyTrait(h, add); Log.Info("[drill] " + NameOf(id) + ": " + add + " on"); }
            }
        }

        /// <summary>Whether the drill runs under a DEDICATED drill master — the Chain of Command bonus.</summary>
        public bool ChainOfCommand { get { try { return _registry != null && _registry.HasDedicatedDrillMaster(); } catch { return false; } } }

        /// <summary>Start a drill: the Drill Master falls the selected pawns in with them. Returns a
        /// report; an already-running drill refuses.</summary>
        public DrillStatus TryBegin(IEnumerable<string> selectedIds, out string report)
        {
            report = "";
            if (Running) { report = DrillPolicy.Explain(DrillStatus.AlreadyRunning); return DrillStatus.AlreadyRunning; }

            // A research-locked focus cannot be trained; the gate names it rather than training another.
            var locked = ResearchGates.FocusLocked(Focus, ResearchGates.Done);
            // The focus is refused before any master or trainee is checked.
            if (locked != null)
            { report = DrillCatalog.Get(Focus).Name + ": " + locked + " (Combined needs none)"; return DrillStatus.FocusLocked; }

            CaptainRecord master = null;
            try { master = _registry?.DrillMaster(); } catch { }
            if (master == null) { report = DrillPolicy.Explain(DrillStatus.NoDrillMaster); return DrillStatus.NoDrillMaster; }
            if (!DrillPolicy.CanRunDrill(master.Rank)) { report = DrillPolicy.Explain(DrillStatus.MasterNotEligible); return DrillStatus.MasterNotEligible; }

            // The selection, minus the master, minus anybody who cannot take orders.
            var trainees = new List<string>();
            if (selectedIds != null)
                foreach (string id in selectedIds)
                {
                    // The master is never his own trainee. Null or empty ids are skipped.
                    if (string.IsNullOrEmpty(id) || id == master.AgentId) continue;
                    var h = Resolve(id);
                    if (h == null) continue;
                    // If CanAcceptOrders throws, the pawn is still taken on.
                    try { if (!h.CanAcceptOrders) continue; } catch { }
                    trainees.Add(id);
                }
            if (trainees.Count == 0) { report = DrillPolicy.Explain(DrillStatus.NoTrainees); return DrillStatus.NoTrainees; }

            // The session's own budget covers the program plus the full start wait plus 30 s of
            // slack. The program-complete check in Tick normally ends the drill first, and this
            // budget is the fallback.
            _session = new DrillSession(master.AgentId, trainees, Focus, DrillChoreography.ProgramSeconds + StartWaitRealSeconds + SweepRealSeconds);

            var masterPawn = Resolve(master.AgentId);

            // A training ground when the feature is open: the drill's own ground first, else a standard nearby.
            _ground = null;
            try
            {
                if (masterPawn != null && ResearchGates.IsOpen(GatedFeature.TrainingGround))
                {
                    // The drill's own ground takes precedence over any standard nearby.
                    Pos? own = OwnGround?.Invoke(PosOf(masterPawn), trainees);
                    if (own != null) _ground = own;
                    else if (DrillPolicy.TryPickGround(PosOf(masterPawn), StructureAdapter.Standards(), out Pos g)) _ground = g;
                }
            }
            catch (Exception e) { Log.Warn("[drill] ground pick skipped: " + e.Message); }

            // WHERE the square falls in: near the ground or the Drill Master, on level, reachable
            // ground for every rank slot.
            _anchor = _ground ?? (masterPawn != null ? PosOf(masterPawn) : default(Pos));
            if (masterPawn != null)
            {
                Pos from = _anchor;
                try
                {
                    // The search stays within 2 around a training ground and widens to 8 around
                    // the Drill Master. Every slot must be reachable by the master's pathfinder.
                    _anchor = DrillPolicy.PickAnchor(from, trainees.Count, p => Standable(masterPawn, p), LevelAt, _ground.HasValue ? DrillPolicy.MaxAnchorShiftAtStandard : DrillPolicy.MaxAnchorShift);
                    double moved = Math.Sqrt(_anchor.PlanarDistanceSq(from));
                    if (moved > 0.01)
                        Log.Info("[drill] formed " + moved.ToString("0.0") + " m from " + (_ground.HasValue ? "the standard" : "the Drill Master") + " — level, reachable ground for every rank slot");
                }
                catch (Exception e)
                {
                    // If the pick throws, the square forms on the unadjusted position.
                    _anchor = from;
                    Log.Warn("[drill] anchor pick skipped: " + e.Message);
                }
            }

            _programStart = double.NaN;  // the line hasn't formed yet
            _begunAt = double.NaN;
            // The next hand-out comes a full interval after the one made here.
            _stockIn = StockRealSeconds;
            HandOutTrainingRifles();

            // …and the walk here is issued on the first tick.
            _sinceReissue = ReissueRealSeconds;

            report = "drill: " + DrillCatalog.Get(Focus).Name + ", " + _session.Count + " trainee(s)"
                     + " under " + RankInfo.Name(master.Rank) + " " + NameOf(master.AgentId)
                     + (ChainOfCommand ? " — dedicated NCO, Chain of Command bonus ACTIVE (x" + 1.25.ToString("0.00") + " training)" : " — ⚠ also a Captain, redundancy bonus FORFEIT (§3.8)") + "."
                     + (_ground != null ? " On the training ground at the squad standard (x" + 1.1.ToString("0.00") + ") at " + StandardKey.Of(_ground.Value) + "." : ResearchGates.IsOpen(GatedFeature.TrainingGround) ? " Forming on the Drill Master — plant a squad standard for a training ground (+10%)." : " Forming on the Drill Master (training grounds need Drill Regimen).");
            return DrillStatus.Ok;
        }

        /// <summary>The spot a participant holds in the line: the master stands on the anchor, or at
        /// the sideline while the line fires; each trainee at his rank slot. False for anyone not on
        /// the drill, or while it is suspended or closed.</summary>
        public bool TrySpot(string id, out Pos spot)
        {
            spot = default(Pos);
            if (!Running || _session.Suspended || string.IsNullOrEmpty(id)) return false;

            if (id == _session.MasterId)
            {
                if (LineFiring())
                {
                    // While the line fires, the master moves to a sideline slot offset from the
                    // anchor by trainee count.
                    Pos side = DrillPolicy.SidelineSlot(_session.Trainees.Count);
                    // Only X and Z are offset. Every slot shares the anchor's height, which the
                    // anchor pick chose for level ground.
                    spot = new Pos(_anchor.X + side.X, _anchor.Y, _anchor.Z + side.Z);
                }
                else spot = _anchor;
                return true;
            }
            int i = _session.Trainees.IndexOf(id);
            if (i < 0) return false;                       // a pawn not on the drill: no call on him

            Pos offset = DrillPolicy.RankSlots(_session.Trainees.Count)[i];
            spot = new Pos(_anchor.X + offset.X, _anchor.Y, _anchor.Z + offset.Z);
            return true;
        }

        /// <summary>Which way each participant faces once the line is formed: the ranks at yaw 0, the
        /// master at π — or −π/2 while the line fires. False for anyone not on the line, or while the
        /// drill is suspended or closed.</summary>
        public bool TryFacing(string id, out float yaw)
        {
            yaw = 0f;
            if (!Running || _session.Suspended || string.IsNullOrEmpty(id)) return false;
            if (id == _session.MasterId)
            {
                yaw = LineFiring() ? -Mathf.Pi / 2f : Mathf.Pi;
                return true;
            }
            if (_session.Trainees.IndexOf(id) < 0) return false;
            yaw = 0f;
            return true;
        }

        /// <summary>Every participant is watching on his own spot and has finished turning.</summary>
        private bool AllInPlace()
        {
            var s = _session;
            if (s == null) return false;
            foreach (string id in SessionIds(s))
            {
                var h = Resolve(id);
                Pos spot;
                if (h == null || !TrySpot(id, out spot)) return false;
                if (!(h.ActiveTask is TaskWatch)) return false;
                // Being within 1 m (squared distance 1), watching and not turning counts as in
                // place. A single participant out of place holds the whole start back.
                if (PosOf(h).PlanarDistanceSq(spot) > 1 || Facer.IsTurning(h)) return false;
            }
            return true;
        }

        /// <summary>Real seconds of the program since it started, or NaN before that.</summary>
        private double ProgramElapsed() => double.IsNaN(_programStart)
            ? double.NaN : (RankAndFileMod.GameClockSeconds() - _programStart) / GameSecondsPerRealSecond;

        /// <summary>Whether the choreography has the line firing at this point of the program.</summary>
        private bool LineFiring()
        {
            var s = _session;
            double t = ProgramElapsed();
            return s != null && !double.IsNaN(t) && DrillChoreography.LineFiring(s.Focus, t);
        }

        /// <summary>Whether this pawn was issued a training rifle for the current drill.</summary>
        public bool UsesTrainingRifle(string id) => id != null && _withTrainingRifle.Contains(id);

        /// <summary>Issues the training rifles the floor holds to the trainees, in order.</summary>
        private void HandOutTrainingRifles()
        {
            // The set is rebuilt from scratch each time, so a stock change every 5 s can take
            // rifles away as well as add them.
            _withTrainingRifle.Clear();
            if (_session == null) return;

            int stock = 0;
            try { stock = TrainingRifleStock?.Invoke() ?? 0; } catch { stock = 0; }
            // Rifles go to the first trainees in list order, one each, up to the stock. With a
            // stock of 2 and 5 trainees, only the first two get one.
            for (int i = 0; i < _session.Trainees.Count && i < stock; i++)
                _withTrainingRifle.Add(_session.Trainees[i]);
        }

        /// <summary>
        /// Same as the full overload, with the step length discarded.
        /// </summary>
        public bool TryClip(string id, out string clip, out double intoStep) => TryClip(id, out clip, out intoStep, out _);

        /// <summary>Which clip a participant plays right now, how far into its step he is and how long
        /// the step lasts. The program waits until every participant is in place, or until the start
        /// wait has passed.</summary>
        public bool TryClip(string id, out string clip, out double intoStep, out double stepSeconds)
        {
            clip = null; intoStep = 0; stepSeconds = 0;
            var s = _session;
            if (s == null || s.Finished || s.Suspended || string.IsNullOrEmpty(id)) return false;

            bool captain = id == s.MasterId;
            if (!captain && s.Trainees.IndexOf(id) < 0) return false;

            if (double.IsNaN(_programStart))
            {
                double clk = RankAndFileMod.GameClockSeconds();
                // An unset clock must not become the program start or the forming mark.
                if (double.IsNaN(clk)) return false;                     // never start on an unset clock
                if (double.IsNaN(_begunAt)) _begunAt = clk;

                // The program starts once every participant is in place, or once 20 real seconds
                // have passed since forming began. The clock difference is in game seconds, so
                // 2000 game seconds is 20 real seconds.
                if (!AllInPlace() && (clk - _begunAt) / GameSecondsPerRealSecond < StartWaitRealSeconds)
                    return false;

                // Whichever TryClip call first passes the gate fixes the program start for
                // everyone. Until some caller asks for a clip, ProgramElapsed stays NaN and the
                // completion check in Tick cannot fire.
                _programStart = clk;
            }
            double t = (RankAndFileMod.GameClockSeconds() - _programStart) / GameSecondsPerRealSecond;

            bool step = DrillChoreography.At(DrillChoreography.For(s.Focus, captain), t, out clip, out intoStep, out stepSeconds);
            // One sound per clip change, on the master.
            if (step && captain && clip != _masterClip)
            {
                _masterClip = clip;
                StepSound(id, clip);
            }
            return step;
        }

        /// <summary>The master's sound for a new clip: the salute stamp, or the drill whistle.</summary>
        private void StepSound(string masterId, string clip)
        {
            try
            {
                Human whistler = Resolve(masterId);
                if (whistler == null) return;

                if (clip == DrillChoreography.Salute)
                    ModSound.Shot(whistler.PositionWorld, 0.9f, new[] { "salute_stamp" });
                else
                    ModSound.Shot(whistler.PositionWorld, 0.8f, new[] { "drill_whistle_1", "drill_whistle_2" });
            }
            catch { }
        }

        /// <summary>Every pawn on the drill, the master included.</summary>
        private List<string> SessionIds(DrillSession s)
        {
            var ids = new List<string> { s.MasterId };
            ids.AddRange(s.Trainees);
            return ids;
        }

        /// <summary>Refreshes the active task of every watching or idle pawn in the list.</summary>
        private void Reask(IEnumerable<string> ids)
        {
            foreach (string id in ids)
            {
                var h = Resolve(id);
                if (h == null) continue;
                try
                {
                    if (h.ActiveTask is TaskWatch || h.ActiveTask is TaskIdle) h.RefreshActiveTask();
                }
                catch { }
            }
        }

        /// <summary>End the running drill, if any.</summary>
        public void End(string why)
        {
            if (_session == null) return;
            Finish(why);
        }

        /// <summary>Advance the drill by one tick: expire drilled markers, hand out the stock, suspend
        /// or resume, grant exp to trainees on the ground and walk stragglers back.</summary>
        public void Tick(double realSeconds, bool hostilesPresent)
        {
            try
            {
                double now = RankAndFileMod.GameClockSeconds();
                // Prune gets the previous clock reading as well as now. That reading stays NaN
                // after a load until a valid clock is read.
                List<string> expired = _drilled.Prune(now, _lastClock);
                // A NaN clock is never stored, so the last good reading survives a tick with an
                // unset clock.
                if (!double.IsNaN(now)) _lastClock = now;
                if (expired.Count > 0) SweepTraits(expired);

                _sweepIn -= realSeconds;
                if (_sweepIn <= 0)
                {
                    _sweepIn = SweepRealSeconds;
                    SweepTraits(null);
                }

                if (_session == null)
                {
                    // With no session, nobody counts as carrying a training rifle.
                    _withTrainingRifle.Clear();
                    return;
                }

                _stockIn -= realSeconds;
                if (_stockIn <= 0)
                {
                    _stockIn = StockRealSeconds;
                    HandOutTrainingRifles();
                }

                // Weather is only checked when there are no hostiles. Hostiles take precedence,
                // both for suspending and for the label shown.
                string storm = hostilesPresent ? "" : StormOverOpenGround();
                bool wasSuspended = _session.Suspended;
                _session.Suspended = hostilesPresent || storm.Length > 0;
                if (_session.Suspended)
                {
                    _suspendedBy = hostilesPresent ? "hostiles" : storm;
                    // The announcement and task refresh happen only on the tick that enters
                    // suspension. TrySpot then returns false, so watchers drop their spots.
                    if (!wasSuspended)
                    {
                        _suspendedAt = now;
                        Say(hostilesPresent
                            ? "drill suspended — hostiles on the map. It will resume when they are gone."
                            : "drill suspended — " + storm + " over the training ground. It will resume when it passes.");
                        Reask(SessionIds(_session));
                    }
                    // While suspended, Tick grants no exp, issues no walks and never runs the
                    // completion checks.
                    return;
                }
                // Announced only on the tick that leaves suspension.
                if (wasSuspended)
                {
                    if (!double.IsNaN(_suspendedAt) && !double.IsNaN(now))
                    {
                        if (!double.IsNaN(_programStart)) _programStart += now - _suspendedAt;
                        if (!double.IsNaN(_begunAt)) _begunAt += now - _suspendedAt;
                    }
                    _suspendedAt = double.NaN;
                    Say("drill resumed.");
                }

                Human master = Resolve(_session.MasterId);
                if (master == null)
                {
                    // A master who can no longer be resolved ends the drill.
                    Finish("the Drill Master is no longer on the map");
                    return;
                }

                CaptainRecord record = null;
                try { if (_registry != null) _registry.TryGet(_session.MasterId, out record); } catch { }
                // A master who has lost his record or his rank ends the drill at once.
                if (record == null || !DrillPolicy.CanRunDrill(record.Rank))
                {
                    Finish("the Drill Master no longer holds the rank for it");
                    return;
                }

                Pos at = _ground ?? PosOf(master);
                const double radiusSq = DrillPolicy.TrainingRadius * DrillPolicy.TrainingRadius;
                // Within 6 m (36 squared) of the ground counts as on it. The master also counts as
                // on it while the line fires, since he stands at the sideline then. Without a
                // ground, `at` is the master himself, so he is always on it.
                bool masterOnGround = PosOf(master).PlanarDistanceSq(at) <= radiusSq || LineFiring();

                var gone = new List<string>();
                foreach (string id in _session.Trainees)
                {
                    Human h = Resolve(id);
                    if (h == null || IsDeadOrDowned(h)) gone.Add(id);
                }
                // Missing, dead or downed trainees are collected first and dropped afterwards, so
                // the trainee list is not changed while it is being walked.
                foreach (string id in gone) _session.Drop(id);
                // Dropping the last trainee finishes the session.
                if (_session.Finished)
                {
                    Finish("nobody left to train");
                    return;
                }

                // The per-second rate is scaled by 72 / ProgramSeconds so a full program grants
                // the same total as the base rate over 72 s. For example, a 144 s program earns
                // half the base rate each second.
                double expRate = DrillPolicy.ExpPerRealSecond(record.Level, ChainOfCommand, _ground.HasValue) * DrillPolicy.SessionRealSeconds / DrillChoreography.ProgramSeconds;
                Func<string, bool> onGround = id =>
                {
                    Human h = Resolve(id);
                    // A trainee earns exp only while both he and the master are within 6 m of the
                    // ground.
                    return masterOnGround && h != null && PosOf(h).PlanarDistanceSq(at) <= radiusSq;
                };
                foreach (DrillGrant grant in _session.Advance(realSeconds, expRate, onGround))
                    GrantExp(Resolve(grant.TraineeId), grant);

                _sinceReissue += realSeconds;
                if (_sinceReissue >= ReissueRealSeconds)
                {
                    _sinceReissue = 0;
                    Godot.Vector3 target = _ground.HasValue
                        ? new Godot.Vector3((float)at.X, (float)at.Y, (float)at.Z)
                        : master.PositionWorld;
                    // The master is only walked when there is a ground. Otherwise the ground moves
                    // with him.
                    if (_ground.HasValue && !masterOnGround) SendToGround(master, target);

                    foreach (string id in _session.Trainees)
                    {
                        Human t = Resolve(id);
                        if (t == null) continue;
                        // Trainees already within 6 m are left alone. Stragglers walk to their
                        // rank slot, or to the ground when no slot can be given.
                        if (PosOf(t).PlanarDistanceSq(at) <= radiusSq) continue;   // still in the square
                        Pos spot;
                        SendToGround(t, TrySpot(id, out spot) ? new Godot.Vector3((float)spot.X, (float)spot.Y, (float)spot.Z) : target);
                    }
                }

                Reask(SessionIds(_session));

                double elapsed = ProgramElapsed();
                // The program's own length, counted from its start, ends the drill.
                if (!double.IsNaN(elapsed) && elapsed >= DrillChoreography.ProgramSeconds)
                {
                    Finish("the drill is complete");
                    return;
                }
                // Reached when the session's own budget runs out before the program completes.
                if (_session.Finished) Finish("the session ran its course");
            }
            catch (Exception e) { Log.Warn("[drill] tick failed (non-fatal): " + e.GetType().Name + ": " + e.Message); }
        }

        private static void GrantExp(Human h, DrillGrant g)
        {
            if (h == null) return;
            try
            {
                SkillTracker skills = h.Skills;
                if (skills == null) return;
                // Only positive amounts are granted for each skill.
                if (g.MeleeExp > 0) skills.GrantExp(SkillDecOf.Melee, (float)g.MeleeExp);
                if (g.ShootingExp > 0) skills.GrantExp(SkillDecOf.Shooting, (float)g.ShootingExp);
            }
            catch (Exception e) { Log.Warn("[drill] exp grant skipped: " + e.Message); }
        }

        /// <summary>Read a pawn's exp, level and exp for the next level in one skill. False when unreadable.</summary>
        internal static bool ReadSkill(Human h, SkillDec skill, out float exp, out int level, out int expForNextLevel)
        {
            exp = 0f;
            level = 0;
            expForNextLevel = 0;
            try
            {
                SkillTracker skills = h?.Skills;
                if (skills == null || skill == null) return false;
                skills.GetExpData(skill, ref exp, ref expForNextLevel);
                level = skills.GetLevel(skill);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Queue a move order for a pawn who can take one and can reach the target.</summary>
        private static void SendToGround(Human trainee, Godot.Vector3 target)
        {
            try
            {
                if (!trainee.CanAcceptOrders) return;
                var move = new TaskMove(trainee, target, false, false);
                // Targets the pawn cannot reach are not queued.
                if (!move.CanComplete()) return;
                trainee.Tasks.Enqueue(move, true);
            }
            catch (Exception e) { Log.Warn("[drill] move order skipped: " + e.Message); }
        }

        /// <summary>Close the session: mark the graduates drilled, apply their mood and traits, and report.</summary>
        private void Finish(string why)
        {
            // The session is cleared before any other work. TrySpot, TryClip and Running then
            // already see the drill as closed when the tasks are refreshed below.
            DrillSession s = _session;
            _session = null;
            _ground = null;
            _withTrainingRifle.Clear();
            if (s == null) return;

            // Refreshes run after the session is cleared, so watchers re-ask and find no spot to
            // hold.
            Reask(SessionIds(s));

            double now = RankAndFileMod.GameClockSeconds();
            List<string> graduates = s.Graduates();
            foreach (string id in graduates)
            {
                // Markers are written before the sweep so SweepTraits finds each graduate's new
                // focus and adds its trait.
                _drilled.Mark(id, now, DrilledHours, s.Focus);
                ApplyMood(Resolve(id), MoodPolicy.DrilledDec, DrilledHours);
            }
            SweepTraits(graduates);
            foreach (string id in graduates)
            {
                // A failing graduation hook for one pawn does not stop the others.
                try { Graduated?.Invoke(id, s.Focus); }
                catch (Exception e) { Log.Warn("[drill] graduation hook: " + e.Message); }
            }

            DrillFocusDef def = DrillCatalog.Get(s.Focus);
            double elapsed = ProgramElapsed();
            // The time shown is capped at the program length. It shows 0 when the program never
            // started.
            Say("drill ended (" + why + ") after "
                + (double.IsNaN(elapsed) ? 0 : Math.Min(elapsed, DrillChoreography.ProgramSeconds)).ToString("0")
                + "/" + DrillChoreography.ProgramSeconds.ToString("0") + "s — "
                + graduates.Count + " of " + s.Count + " drilled"
                + (graduates.Count > 0 ? " in " + def.Name + " (+" + DisciplinePolicy.DrilledBonus.ToString("0.00") + " discipline, " + def.Effect + " for " + DrilledHours.ToString("0") + "h)" : "")
                + ".");
        }

        /// <summary>One line of progress for the running drill, or empty when there is none.</summary>
        public string ProgressLine()
        {
            var s = _session;
            if (s == null) return "";
            double t = ProgramElapsed();
            return DrillCatalog.Get(s.Focus).Name + " "
                   + (double.IsNaN(t) ? "forming up" : Math.Min(t, DrillChoreography.ProgramSeconds).ToString("0") + "/" + DrillChoreography.ProgramSeconds.ToString("0") + "s")
                   + (s.Suspended ? " — suspended (" + _suspendedBy + ")" : _ground.HasValue ? " at the standard" : " on the Drill Master");
        }

        /// <summary>A note on who would lead a drill and where; <paramref name="canRun"/> is whether one can start.</summary>
        public string MasterNote(out bool canRun)
        {
            canRun = false;
            CaptainRecord master = null;
            try { master = _registry?.DrillMaster(); } catch { }
            if (master == null) return DrillPolicy.Explain(DrillStatus.NoDrillMaster);
            if (!DrillPolicy.CanRunDrill(master.Rank)) return DrillPolicy.Explain(DrillStatus.MasterNotEligible);
            canRun = true;

            bool atStandard = false;
            try
            {
                Human h = Resolve(master.AgentId);
                atStandard = h != null && ResearchGates.IsOpen(GatedFeature.TrainingGround)
                             && DrillPolicy.TryPickGround(PosOf(h), StructureAdapter.Standards(), out Pos _);
            }
            catch { }

            return "Drill this squad under " + RankInfo.Name(master.Rank) + " " + NameOf(master.AgentId)
                   + (ChainOfCommand ? " (dedicated NCO ×" + 1.25.ToString("0.00") + ")" : "")
                   + (atStandard ? "\nAt the squad standard — training ground ×" + 1.1.ToString("0.00") : "\nNo squad standard within 60 m — forms on the Drill Master");
        }

        /// <summary>A status report of the drill and its trainees.</summary>
        public string Status()
        {
            if (_session == null)
                return "no drill running. Focus: " + DrillCatalog.Get(Focus).Name + (ChainOfCommand ? " · Chain of Command ACTIVE" : "") + " · drilled right now: " + _drilled.Count + ".";

            var sb = new StringBuilder();
            sb.Append("drill ").Append(DrillCatalog.Get(_session.Focus).Name)
              .Append(_session.Suspended ? " [SUSPENDED: " + _suspendedBy + "]" : "")
              .Append(_ground.HasValue ? " @ standard" : " @ Drill Master")
              .Append(" — ").Append(_session.Elapsed.ToString("0")).Append('/').Append((_session.Elapsed + _session.Remaining).ToString("0"))
              .Append("s, ").Append(_session.Count).Append(" trainee(s):");
            foreach (string id in _session.Trainees)
            {
                sb.Append("\n  ").Append(NameOf(id)).Append(" — ").Append(_session.AccruedFor(id).ToString("0")).Append(" exp")
                  .Append(_session.AccruedFor(id) >= DrillPolicy.MinExpForDrilledBuff ? " (drilled)" : "");
            }
            return sb.ToString();
        }

        private Human Resolve(string id)
        {
            if (string.IsNullOrEmpty(id) || _pawnById == null) return null;
            try { return _pawnById(id); }
            catch { return null; }
        }

        private string NameOf(string id)
        {
            Human h = Resolve(id);
            // When the pawn cannot be resolved, the raw id is shown instead.
            if (h == null) return id;
            return RankAndFileMod.NameOf(h);
        }

        private static bool IsDeadOrDowned(Human h)
        {
            // If the check throws, the pawn is treated as still standing.
            try { return h.IsDeadOrDowned; }
            catch { return false; }
        }

        private static bool Standable(Human master, Pos p)
        {
            // Reachability is judged from the master's position and pathfinder.
            try { return master.PathFinder.IsPathReachable(TacticalRuntime.Vec(p), default(Ascent.Maps.Pathfinder.PathEndBehavior)); }
            catch { return false; }
        }

        private static int LevelAt(Pos p)
        {
            try
            {
                Map map = Ascent.Worlds.World.Active?.ActiveMap;
                // A missing map reads as height 0, so every slot looks level.
                if (map == null) return 0;
                Vector3I cell = TacticalRuntime.Vec(p).ToMapSpace();
                return map.GetTerrainHeightAtPosition(cell.X, cell.Z);
            }
            catch { return 0; }
        }

        /// <summary>The label of severe weather over the drill's open ground, or empty when there is
        /// none or the ground is indoors.</summary>
        private string StormOverOpenGround()
        {
            try
            {
                IDictionary<string, object> weather = WeatherReport.Now();
                // The position and room lookups are skipped entirely when nothing is severe.
                if (WeatherReport.Severe(weather).Length == 0) return "";

                Human master = Resolve(_session.MasterId);
                Pos? at = _ground ?? (master != null ? PosOf(master) : (Pos?)null);
                Map map = Ascent.Worlds.World.Active?.ActiveMap;
                if (!at.HasValue || map == null) return "";

                TileData tile = map.GetTileAt(TacticalRuntime.Vec(at.Value));
                // Only a spot inside an indoor room is sheltered. A tile with no room data counts
                // as open ground.
                if (tile != null && map.RoomManager != null && map.RoomManager.TryGetRoomData(tile.Coordinates, out RoomData room)
                    && room?.parentRoom != null && !room.parentRoom.IsOutdoors)
                    return "";

                // The weather's own label is used when it has one; otherwise a generic one.
                if (weather.TryGetValue("SevereLabel", out object label) && label is string text && text.Length > 0)
                    return "a " + text;
                return "severe weather";
            }
            catch { return ""; }
        }

        private static Pos PosOf(Human h)
        {
            Godot.Vector3 p = h.PositionWorld;
            return new Pos(p.X, p.Y, p.Z);
        }

        private static void ApplyMood(Human pawn, string moodDecName, double durationHours)
        {
            try
            {
                if (pawn == null) return;
                MoodEffectDec mood = Dec.Database<MoodEffectDec>.Get(moodDecName);
                // A mood that is not found is logged and skipped, and the drill still finishes.
                if (mood == null)
                {
                    Log.Info("[drill] mood dec '" + moodDecName + "' not authored yet — skipping.");
                    return;
                }
                MoodTracker tracker = pawn.Mood;
                if (tracker == null) return;
                // The duration is in game-hours, narrowed to float.
                tracker.AddTimedMoodEffect(mood, (float)durationHours);
            }
            catch (Exception e) { Log.Warn("[drill] mood apply skipped: " + e.Message); }
        }

        private void Say(string msg)
        {
            try
            {
                if (_say != null) _say(msg);
                else Log.Info(msg);
            }
            catch { }
        }
    }
}
