#nullable enable
using System;
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace RankAndFile;

/// <summary>
/// Runs one drill session at a time. A Drill Master trains the selected
/// soldiers. The formation stands at a squad standard when one is in reach,
/// otherwise on the Drill Master. Experience is granted while the master is
/// on the ground. The session is suspended while hostiles are present.
/// Graduates are marked in the drilled register for a timed window, which
/// drives their drill traits and a mood effect.
/// </summary>
public sealed class DrillDriver
{
    /// <summary>Real seconds between move re-orders.</summary>
    private const double ReissueRealSeconds = 4.0;

    /// <summary>Real seconds between full trait sweeps over the register.</summary>
    private const double SweepRealSeconds = 30.0;

    /// <summary>Grace between "form up" and "begin" while the men walk to the
    /// line. A late joiner simply misses that rep.</summary>
    private const double StartWaitRealSeconds = 20.0;

    private readonly CaptainRegistry _registry;
    private readonly Func<string, Human?> _pawnById;
    private readonly Action<string> _say;

    /// <summary>The program chosen for the next session. It is not persisted.</summary>
    public DrillFocus Focus = DrillFocus.Combined;

    private DrillSession? _session;
    private DrilledRoster _drilled = new();

    /// <summary>The standard chosen on every Begin, dropped with the session.</summary>
    private Pos? _ground;
    private Pos _anchor;

    /// <summary>Trainees holding an issued training rifle for the program.
    /// It is reconciled on each stock sweep. <see cref="UsesTrainingRifle"/>
    /// reads it.</summary>
    private readonly HashSet<string> _withTrainingRifle = new(StringComparer.Ordinal);

    private double _sinceReissue;
    private double _stockIn;
    private double _sweepIn;

    /// <summary>The last observed game clock, used to prune the register.
    /// It is NaN before any read.</summary>
    private double _lastClock = double.NaN;

    /// <summary>The game clock at which the program began. It is set when every
    /// trainee is in place or when the start grace lapses.</summary>
    private double _programStart = double.NaN;

    private const double StockRealSeconds = 5.0;
    /// <summary>The game clock at which the start grace began.</summary>
    private double _begunAt = double.NaN;

    /// <summary>
    /// The count of training rifles on hand. When it is unset, no trainee
    /// holds an issued rifle.
    /// </summary>
    internal static Func<int>? TrainingRifleStock;

    /// <summary>
    /// The captain's own drill ground for the given master position and
    /// trainees, if any. It is consulted once at session start.
    /// </summary>
    internal static Func<Pos, System.Collections.Generic.IEnumerable<string>, Pos?>? OwnGround;

    public DrillDriver(CaptainRegistry registry, Func<string, Human?> pawnById, Action<string> say)
    {
        _registry = registry;
        _pawnById = pawnById;
        _say = say;
    }

    public bool Running
    {
        get { return _session is { Finished: false }; }
    }

    /// <summary>Whether `id` is inside its still-open drilled window.</summary>
    public bool IsDrilled(string agentId)
    {
        try { return _drilled.IsDrilled(agentId, RankAndFileMod.GameClockSeconds()); }
        catch { return false; }
    }

    /// <summary>What `id` is drilled in right now, or null.</summary>
    public DrillFocus? FocusOf(string agentId)
    {
        try { return _drilled.FocusOf(agentId, RankAndFileMod.GameClockSeconds()); }
        catch { return null; }
    }

    public double DrilledHoursLeft(string agentId)
    {
        try { return _drilled.RemainingSeconds(agentId, RankAndFileMod.GameClockSeconds()) / 3600.0; }
        catch { return 0; }
    }

    public double SuppressionDecayMult(string agentId) =>
        DrillEffects.SuppressionDecayMult(FocusOf(agentId));

    /// <summary>The persisted register, keyed by the caller's mapping.</summary>
    public string Serialize(Func<string, string> toKey) => _drilled.Serialize(toKey);

    /// <summary>Marks `id` as drilled directly, for development checks.</summary>
    internal void DevMark(string id, DrillFocus focus, double hours)
    {
        _drilled.Mark(id, RankAndFileMod.GameClockSeconds(), hours, focus);
        SweepTraits(new[] { id });
    }

    public void Load(DrilledRoster loaded)
    {
        _drilled = loaded ?? new DrilledRoster();
        // Loaded rows carry a different clock epoch, so the prune baseline is reset to NaN. The
        // next Tick prunes against the new clock, and a zero sweep countdown forces a full trait
        // sweep on that same tick.
        _lastClock = double.NaN;   // fresh clock epoch — its own prune, next read
        _sweepIn = 0;
    }

    /// <summary>
    /// Reconciles the drill traits with the register, both ways. The trait a
    /// live row names is applied, and stale drill traits are removed. When
    /// `onlyIds` is null, every player human is swept.
    /// </summary>
    private void SweepTraits(IEnumerable<string>? onlyIds)
    {
        double now = RankAndFileMod.GameClockSeconds();
        IEnumerable<Human> pool;
        if (onlyIds != null)
        {
            var list = new System.Collections.Generic.List<Human>();
            foreach (var id in onlyIds) { var h = Resolve(id); if (h != null) list.Add(h); }
            pool = list;
        }
        else pool = RankAndFileMod.PlayerHumans();
        foreach (var h in pool)
        {
            if (h == null) continue;
            string id = RankAndFileMod.IdOf(h);
            DrillEffects.Reconcile(_drilled.FocusOf(id, now), RankAndFileMod.TraitNames(h), out var strip, out var add);
            foreach (var name in strip)
            {
                RankAndFileMod.RemoveTrait(h, name);
                Log.Info($"[drill] {NameOf(id)}: {name} off");
            }
            if (add != null)
            {
                RankAndFileMod.ApplyTrait(h, add);
                Log.Info($"[drill] {NameOf(id)}: {add} on");
            }
        }
    }

    /// <summary>
    /// True only while the Drill Master is a dedicated drill instructor.
    /// </summary>
    public bool ChainOfCommand
    {
        get { try { return _registry != null && _registry.HasDedicatedDrillMaster(); } catch { return false; } }
    }

    /// <summary>Refuses without side effects. On success it starts the session
    /// and returns the report.</summary>
    public DrillStatus TryBegin(System.Collections.Generic.IEnumerable<string> selectedIds, out string report)
    {
        report = "";
        if (Running) { report = DrillPolicy.Explain(DrillStatus.AlreadyRunning); return DrillStatus.AlreadyRunning; }

        var locked = ResearchGates.FocusLocked(Focus, ResearchGates.Done);
        if (locked != null) { report = DrillCatalog.Get(Focus).Name + ": " + locked + " (Combined needs none)"; return DrillStatus.FocusLocked; }

        CaptainRecord? master = null;
        try { master = _registry?.DrillMaster(); } catch { }
        if (master == null) { report = DrillPolicy.Explain(DrillStatus.NoDrillMaster); return DrillStatus.NoDrillMaster; }
        if (!DrillPolicy.CanRunDrill(master.Rank))
        {
            report = DrillPolicy.Explain(DrillStatus.MasterNotEligible);
            return DrillStatus.MasterNotEligible;
        }

        var roster = new System.Collections.Generic.List<string>();
        if (selectedIds != null)
            foreach (var id in selectedIds)
            {
                // The master is never drilled as a trainee. Blank or unresolvable ids are dropped
                // rather than refused.
                if (string.IsNullOrEmpty(id) || id == master.AgentId) continue;
                var pawn = Resolve(id);
                if (pawn == null) continue;
                // If reading CanAcceptOrders throws, the pawn is kept in the roster.
                try { if (!pawn.CanAcceptOrders) continue; } catch { }
                roster.Add(id);
            }
        if (roster.Count == 0) { report = DrillPolicy.Explain(DrillStatus.NoTrainees); return DrillStatus.NoTrainees; }

        // The session length budget is the program plus the start grace plus one sweep interval.
        // This gives slack beyond the choreography, so the program-end check in Tick normally
        // finishes first.
        _session = new DrillSession(master.AgentId, roster, Focus,
            DrillChoreography.ProgramSeconds + StartWaitRealSeconds + SweepRealSeconds);

        // The captain's own ground first, else a squad standard in reach.
        var masterPawn0 = Resolve(master.AgentId);
        _ground = null;
        try
        {
            if (masterPawn0 != null && ResearchGates.IsOpen(GatedFeature.TrainingGround))
            {
                var own = OwnGround?.Invoke(PosOf(masterPawn0), roster);
                if (own is { } mine) { _ground = mine; }
                else if (DrillPolicy.TryPickGround(PosOf(masterPawn0), StructureAdapter.Standards(), out var pick))
                    _ground = pick;
            }
        }
        catch (Exception e) { Log.Warn("[drill] ground pick skipped: " + e.Message); }
        // With no ground and no resolvable master, the anchor is the default Pos. The later anchor
        // search is skipped in that case.
        _anchor = _ground ?? (masterPawn0 != null ? PosOf(masterPawn0) : default);
        if (masterPawn0 != null)
        {
            // Move the anchor to level ground that every rank slot can reach.
            var formed = _anchor;
            try
            {
                _anchor = DrillPolicy.PickAnchor(_anchor, roster.Count,
                    p => Standable(masterPawn0, p), p => LevelAt(p), _ground is null ? 8.0 : 2.0);
                double moved = Math.Sqrt(_anchor.PlanarDistanceSq(formed));
                if (moved > 0.01)
                    Log.Info($"[drill] formed {moved:0.0} m from {(_ground is null ? "the Drill Master" : "the standard")}" +
                             " — level, reachable ground for every rank slot");
            }
            catch (Exception e) { _anchor = formed; Log.Warn("[drill] anchor pick skipped: " + e.Message); }
        }
        // Clearing the start stamps makes the next TryClip open a fresh start grace. Until then
        // ProgramElapsed stays NaN, so LineFiring is false and the master keeps the anchor.
        _programStart = double.NaN;   // ticking opens the start grace; clip clock follows it
        _begunAt = double.NaN;
        // Setting the countdown to a full period means the next stock reconcile waits the whole
        // interval. The call just below has already issued rifles for this pass.
        _stockIn = StockRealSeconds;                 // one reconcile swings this pass
        HandOutTrainingRifles();
        // Starting the counter at the threshold makes the first running tick issue move orders at
        // once, instead of waiting four seconds.
        _sinceReissue = ReissueRealSeconds;
        report = $"drill: {DrillCatalog.Get(Focus).Name}, {_session.Count} trainee(s) under {RankInfo.Name(master.Rank)} {NameOf(master.AgentId)}" +
                 (ChainOfCommand
                     ? $" — dedicated NCO, Chain of Command bonus ACTIVE (x{1.25:0.00} training)"
                     : " — ⚠ also a Captain, redundancy bonus FORFEIT (§3.8)") +
                 "." +
                 (_ground is null
                     ? (ResearchGates.IsOpen(GatedFeature.TrainingGround)
                         ? $" Forming on the Drill Master — plant a squad standard for a training ground (+{10.0:0}%)."
                         : " Forming on the Drill Master (training grounds need Drill Regimen).")
                     : $" On the training ground at the squad standard (x{1.1:0.00}) at {StandardKey.Of(_ground.Value)}.");
        return DrillStatus.Ok;
    }

    /// <summary>Where `id` stands in the session. It returns false when `id`
    /// is not in it. The master stands at the anchor, or on the sideline
    /// while the line is firing. Trainees take their rank slots around the
    /// anchor.</summary>
    public bool TrySpot(string id, out Pos spot)
    {
        spot = default;
        if (!Running || _session!.Suspended || string.IsNullOrEmpty(id)) return false;
        if (id == _session.MasterId)
        {
            if (LineFiring())
            {
                var side = DrillPolicy.SidelineSlot(_session!.Trainees.Count);
                spot = new Pos(_anchor.X + side.X, _anchor.Y, _anchor.Z + side.Z);
            }
            else spot = _anchor;
            return true;
        }
        int i = _session!.Trainees.IndexOf(id);
        if (i < 0) return false;
        var slot = DrillPolicy.RankSlots(_session!.Trainees.Count)[i];
        spot = new Pos(_anchor.X + slot.X, _anchor.Y, _anchor.Z + slot.Z);
        return true;
    }

    /// <summary>The desired facing for `id`. Trainees face yaw 0. The master
    /// faces -Pi/2 while the line fires and Pi otherwise.</summary>
    public bool TryFacing(string id, out float yaw)
    {
        yaw = 0f;
        if (!Running || _session!.Suspended || string.IsNullOrEmpty(id)) return false;
        if (id == _session.MasterId)
        {
            yaw = LineFiring() ? -(float)(Math.PI / 2) : (float)Math.PI;
            return true;
        }
        // The assignment only pins yaw to zero for trainees. The expression is true exactly when
        // the id is in the trainee list.
        return _session.Trainees.IndexOf(id) >= 0 && (yaw = 0f) == 0f;
    }

    /// <summary>True when the master and every trainee are watching and on
    /// their mark, and none of them is turning.</summary>
    private bool AllInPlace()
    {
        var s = _session;
        if (s == null) return false;
        foreach (var id in SessionIds(s))
        {
            var h = Resolve(id);
            if (h == null || !TrySpot(id, out var d)) return false;
            if (h.ActiveTask is not TaskWatch
                || PosOf(h).PlanarDistanceSq(d) > 1.0
                || Facer.IsTurning(h))
                return false;
        }
        return true;
    }

    /// <summary>Program seconds since the program began, or NaN before it has.</summary>
    private double ProgramElapsed() =>
        double.IsNaN(_programStart) ? double.NaN : (RankAndFileMod.GameClockSeconds() - _programStart) / 100.0;

    /// <summary>True while the program has the line firing.</summary>
    private bool LineFiring()
    {
        var s = _session;
        double elapsed = ProgramElapsed();
        return s != null && !double.IsNaN(elapsed) && DrillChoreography.LineFiring(s.Focus, elapsed);
    }

    // ---- teaching: rifles + the choreography's seams ----------------------

    /// <summary>Whether trainee `id` holds an issued training rifle for the program.</summary>
    public bool UsesTrainingRifle(string? id) => id != null && _withTrainingRifle.Contains(id);

    /// <summary>
    /// Issues rifles to the first trainees, up to the stock on hand.
    /// </summary>
    private void HandOutTrainingRifles()
    {
        _withTrainingRifle.Clear();
        if (_session == null) return;
        int stock;
        try { stock = TrainingRifleStock?.Invoke() ?? 0; } catch { stock = 0; }
        for (int i = 0; i < _session.Trainees.Count && i < stock; i++)
            _withTrainingRifle.Add(_session.Trainees[i]);
    }

    /// <summary>Which clip `id` should play this tick, and how far into it.
    /// It returns false until the program has a clock, which honours the
    /// start grace.</summary>
    public bool TryClip(string? id, out string? clip, out double intoStep) =>
        TryClip(id, out clip, out intoStep, out _);

    public bool TryClip(string? id, out string? clip, out double intoStep, out double stepSeconds)
    {
        clip = null; intoStep = 0; stepSeconds = 0;
        var s = _session;
        if (s == null || s.Finished || s.Suspended || string.IsNullOrEmpty(id)) return false;
        bool master = id == s.MasterId;
        if (!master && s.Trainees.IndexOf(id!) < 0) return false;

        // The program opens when everyone is in place or the start grace lapses.
        double now = RankAndFileMod.GameClockSeconds();
        if (double.IsNaN(_programStart))
        {
            // A NaN clock must not open the program, because NaN would then be stored in
            // _programStart and every later elapsed reading would stay NaN.
            if (double.IsNaN(now)) return false;   // no clock yet — no open
            // _begunAt is set lazily on the first clip request after Begin, not at Begin itself.
            // The grace therefore starts when the animation side first asks, and TryBegin resets
            // it to NaN for each new session.
            if (double.IsNaN(_begunAt)) _begunAt = now;
            // The grace is measured on the game clock scaled down by 100, the same scale
            // ProgramElapsed uses, so both compare against real-second constants. The program
            // opens either when everyone stands on their mark or when twenty scaled seconds have
            // passed since the first clip request.
            if (!AllInPlace() && (now - _begunAt) / 100.0 < StartWaitRealSeconds) return false;
            _programStart = now;
        }
        double elapsed = (RankAndFileMod.GameClockSeconds() - _programStart) / 100.0;
        bool isMaster = master;
        return DrillChoreography.At(DrillChoreography.For(s.Focus, isMaster), elapsed,
            out clip, out intoStep, out stepSeconds);
    }

    // ---- tick -------------------------------------------------------------

    private List<string> SessionIds(DrillSession s)
    {
        var ids = new List<string> { s.MasterId };
        ids.AddRange(s.Trainees);
        return ids;
    }

    /// <summary>
    /// Refreshes the active task of anyone who is watching or idle.
    /// </summary>
    private void Reask(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            var h = Resolve(id);
            if (h == null) continue;
            try
            {
                if (h.ActiveTask is TaskWatch or TaskIdle) h.RefreshActiveTask();
            }
            catch { }
        }
    }

    /// <summary>Ends a running session for the given reason.</summary>
    public void End(string why)
    {
        if (_session == null) return;
        Finish(why);
    }

    /// <summary>One guarded tick.</summary>
    public void Tick(double realSeconds, bool hostilesPresent)
    {
        try
        {
            // Every tick, running or not: prune timed-out register rows.
            {
                double now = RankAndFileMod.GameClockSeconds();
                // Pruning runs every tick, even with no session, so register windows expire on
                // time. Only ids that just timed out are swept here; the periodic full sweep below
                // covers everything else.
                var timedOut = _drilled.Prune(now, _lastClock);
                // The baseline keeps its last real value across NaN clock reads.
                if (!double.IsNaN(now)) _lastClock = now;
                if (timedOut.Count > 0) SweepTraits(timedOut);
            }

            _sweepIn -= realSeconds;
            if (_sweepIn <= 0) { _sweepIn = SweepRealSeconds; SweepTraits(null); }

            if (_session == null)
            {
                _withTrainingRifle.Clear();
                return;
            }

            // The stock is reconciled even while suspended. The rifle set follows the stock on
            // hand, and trainees past the stock count lose their rifle.
            if ((_stockIn -= realSeconds) <= 0) { _stockIn = StockRealSeconds; HandOutTrainingRifles(); }
            bool wasSuspended = _session.Suspended;
            // Suspension simply mirrors the hostiles flag each tick. Only the transitions announce
            // or re-ask tasks, so messages are not repeated.
            _session.Suspended = hostilesPresent;
            if (hostilesPresent)
            {
                if (!wasSuspended) { Say("drill suspended — hostiles on the map. It will resume when they are gone."); Reask(SessionIds(_session)); }
                return;
            }

            if (wasSuspended) Say("drill resumed.");

            var master = Resolve(_session.MasterId);
            if (master == null) { Finish("the Drill Master is no longer on the map"); return; }
            CaptainRecord? record = null;
            try
            {
                if (_registry != null) _registry.TryGet(_session.MasterId, out record);
            }
            catch { }
            if (record == null || !DrillPolicy.CanRunDrill(record.Rank))
            {
                Finish("the Drill Master no longer holds the rank for it");
                return;
            }

            // The ground is the standard if there is one, else the Drill Master's position.
            var at = _ground ?? PosOf(master);
            // 36 is a squared planar distance, a 6 m radius around the ground.
            const double radiusSq = 36.0;
            bool masterOnGround = PosOf(master).PlanarDistanceSq(at) <= radiusSq
                                  || LineFiring(); // he stands on the sideline during firing

            // ---- attrition ----
            var gone = new List<string>();
            foreach (var id in _session.Trainees)
            {
                var h = Resolve(id);
                if (h is null || IsDeadOrDowned(h)) { gone.Add(id); continue; }
            }
            foreach (var id in gone) _session.Drop(id);
            if (_session.Finished) { Finish("nobody left to train"); return; }

            // ---- exp ----
            double rate = DrillPolicy.ExpPerRealSecond(record.Level, ChainOfCommand, _ground.HasValue);
            // The rate is scaled so a full program yields 72 seconds' worth of the base rate. For
            // example, a 144 s program halves the per-second rate.
            double expRate = rate * 72.0 / DrillChoreography.ProgramSeconds;
            var grants = _session.Advance(realSeconds, expRate, id =>
            {
                var trainee = Resolve(id);
                // A trainee earns only while both he and the master are within the 6 m radius.
                return masterOnGround && trainee != null && PosOf(trainee).PlanarDistanceSq(at) <= radiusSq;
            });
            foreach (var g in grants) GrantExp(Resolve(g.TraineeId), g);

            // ---- re-order every 4 s: master to the ground, stragglers to their slots ----
            _sinceReissue += realSeconds;
            if (_sinceReissue >= ReissueRealSeconds)
            {
                _sinceReissue = 0;
                var ground = _ground.HasValue ? new Vector3((float)at.X, (float)at.Y, (float)at.Z) : master.PositionWorld;
                // The master is re-ordered only when a standard exists. On his own position he is
                // by definition on the ground.
                if (_ground is not null && !masterOnGround)
                    SendToGround(master, ground);
                foreach (var id in _session.Trainees)
                {
                    var t = Resolve(id);
                    // Only trainees outside the radius are sent. Those already near are left to
                    // their watch task.
                    if (t is not null && !(PosOf(t).PlanarDistanceSq(at) <= radiusSq))
                    {
                        var dest = TrySpot(id, out var sp) ? new Vector3((float)sp.X, (float)sp.Y, (float)sp.Z) : ground;
                        SendToGround(t, dest);
                    }
                }
            }

            // Re-asking every tick lets watching or idle pawns pick up the latest spot, facing and
            // clip.
            Reask(SessionIds(_session));

            // ---- the program's end ends the session ----
            double elapsed = ProgramElapsed();
            // Elapsed is measured in program seconds (game clock divided by 100). It stays NaN
            // until the start grace resolves, so the program cannot end while the line is still
            // forming.
            if (!double.IsNaN(elapsed) && elapsed >= DrillChoreography.ProgramSeconds)
            { Finish("the drill is complete"); return; }

            if (_session.Finished) Finish("the session ran its course");
        }
        catch (Exception e)
        {
            Log.Warn($"[drill] tick failed (non-fatal): {e.GetType().Name}: {e.Message}");
        }
    }

    private static void GrantExp(Human? h, DrillGrant g)
    {
        if (h == null) return;
        try
        {
            var tracker = h.Skills;
            if (tracker == null) return;
            if (g.MeleeExp > 0) tracker.GrantExp(SkillDecOf.Melee, (float)g.MeleeExp);
            if (g.ShootingExp > 0) tracker.GrantExp(SkillDecOf.Shooting, (float)g.ShootingExp);
        }
        catch (Exception e) { Log.Warn("[drill] exp grant skipped: " + e.Message); }
    }

    /// <summary>
    /// Reads one skill without ever throwing. A miss returns false.
    /// </summary>
    internal static bool ReadSkill(Human? h, SkillDec? skill, out float exp, out int level, out int expForNextLevel)
    {
        exp = 0; level = 0; expForNextLevel = 0;
        try
        {
            var tracker = h?.Skills;
            if (tracker == null || skill == null) return false;
            tracker.GetExpData(skill, ref exp, ref expForNextLevel);
            level = tracker.GetLevel(skill);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Sends `trainee` to `target` with a move task, when he accepts
    /// orders and the move can complete.</summary>
    private static void SendToGround(Human trainee, Vector3 target)
    {
        try
        {
            if (!trainee.CanAcceptOrders) return;
            var move = new TaskMove(trainee, target, false, false);
            if (!move.CanComplete()) return;
            trainee.Tasks.Enqueue(move, true);
        }
        catch (Exception e) { Log.Warn("[drill] move order skipped: " + e.Message); }
    }

    private void Finish(string why)
    {
        var s = _session;
        // The session and its state are cleared before any notification, so Running is already
        // false inside hooks and re-asks.
        _session = null;
        _ground = null;
        _withTrainingRifle.Clear();
        if (s == null) return;
        // Survivors re-ask with no session present, which drops their drill tasks.
        Reask(SessionIds(s));         // survivors' old orders are spent

        // ---- the drilled register ----
        double now = RankAndFileMod.GameClockSeconds();
        var graduates = s.Graduates();
        foreach (var id in graduates)
        {
            // Graduates get a 12-hour window and a 12-hour mood. Traits are swept immediately, not
            // on the next periodic sweep.
            _drilled.Mark(id, now, 12.0, s.Focus);
            ApplyMood(Resolve(id), "RankAndFile_Mood_Drilled", 12.0);
        }
        SweepTraits(graduates);

        foreach (var id in graduates)
        {
            // Each hook call is guarded per graduate, so one failing handler does not stop the
            // others.
            try { Graduated?.Invoke(id, s.Focus); }
            catch (Exception e) { Log.Warn("[drill] graduation hook: " + e.Message); }
        }

        var def = DrillCatalog.Get(s.Focus);
        double elapsed = ProgramElapsed();
        // The shown time is capped at the program length and is 0 if the program never opened.
        double shownFor = double.IsNaN(elapsed) ? 0 : Math.Min(elapsed, DrillChoreography.ProgramSeconds);
        Say($"drill ended ({why}) after {shownFor:0}/{DrillChoreography.ProgramSeconds:0}s — {graduates.Count} of {s.Count} drilled" +
            (graduates.Count > 0
                ? $" in {def.Name} (+{0.1:0.00} discipline, {def.Effect} for {12.0:0}h)"
                : "") +
            ".");
    }

    /// <summary>The panel's one status line for a live session.</summary>
    public string ProgressLine()
    {
        var s = _session;
        if (s == null) return "";
        double elapsed = ProgramElapsed();
        return $"{DrillCatalog.Get(s.Focus).Name} " +
               (double.IsNaN(elapsed) ? "forming up" : $"{Math.Min(elapsed, DrillChoreography.ProgramSeconds):0}/{DrillChoreography.ProgramSeconds:0}s") +
               (s.Suspended ? " — suspended (hostiles)" : _ground.HasValue ? " at the standard" : " on the Drill Master");
    }

    /// <summary>Whether a drill can run, with the Drill Master named.</summary>
    public string MasterNote(out bool canRun)
    {
        canRun = false;
        CaptainRecord? m = null;
        try { m = _registry?.DrillMaster(); } catch { }
        if (m == null) return DrillPolicy.Explain(DrillStatus.NoDrillMaster);
        if (!DrillPolicy.CanRunDrill(m.Rank)) return DrillPolicy.Explain(DrillStatus.MasterNotEligible);
        canRun = true;
        bool ground = false;
        try
        {
            var mp = Resolve(m.AgentId);
            ground = mp != null && ResearchGates.IsOpen(GatedFeature.TrainingGround)
                     && DrillPolicy.TryPickGround(PosOf(mp), StructureAdapter.Standards(), out _);
        }
        catch { }
        return $"Drill this squad under {RankInfo.Name(m.Rank)} {NameOf(m.AgentId)}" +
               (ChainOfCommand ? $" (dedicated NCO ×{1.25:0.00})" : "") +
               (ground ? $"\nAt the squad standard — training ground ×{1.1:0.00}"
                       : $"\nNo squad standard within {60.0:0} m — forms on the Drill Master");
    }

    /// <summary>A fuller status report of the drill.</summary>
    public string Status()
    {
        if (_session == null)
            return $"no drill running. Focus: {DrillCatalog.Get(Focus).Name}" +
                   (ChainOfCommand ? " · Chain of Command ACTIVE" : "") +
                   $" · drilled right now: {_drilled.Count}.";
        var sb = new System.Text.StringBuilder();
        sb.Append($"drill {DrillCatalog.Get(_session.Focus).Name}{(_session.Suspended ? " [SUSPENDED]" : "")}{(_ground is not null ? " @ standard" : " @ Drill Master")}")
          .Append($" — {_session.Elapsed:0}/{_session.Elapsed + _session.Remaining:0}s, {_session.Count} trainee(s):");
        foreach (var id in _session.Trainees)
            sb.Append($"\n  {NameOf(id)} — {_session.AccruedFor(id):0} exp{(_session.AccruedFor(id) >= SweepRealSeconds ? " (drilled)" : "")}");
        return sb.ToString();
    }

    // ---- engine plumbing, all null-safe, all falsey --------------------

    private Human? Resolve(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        try { return _pawnById?.Invoke(id); }
        catch { return null; }
    }

    private string NameOf(string id)
    {
        var h = Resolve(id);
        return h == null ? id : RankAndFileMod.NameOf(h);
    }

    private static bool IsDeadOrDowned(Human h)
    {
        // A failed read counts as alive, so a transient engine error does not drop a trainee.
        try { return h.IsDeadOrDowned; } catch { return false; }
    }

    private static bool Standable(Human master, Pos p)
    {
        try { return master.PathFinder.IsPathReachable(TacticalRuntime.Vec(p), Ascent.Maps.Pathfinder.PathEndBehavior.Normal); }
        catch { return false; }
    }

    private static int LevelAt(Pos p)
    {
        try
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            // With no active map the height is 0, which makes every spot read as level.
            if (map is null) return 0;
            var c = TacticalRuntime.Vec(p).ToMapSpace();
            return map.GetTerrainHeightAtPosition(c.X, c.Z);
        }
        catch { return 0; }
    }

    private static Pos PosOf(Human h)
    {
        var p = h.PositionWorld;
        return new Pos(p.X, p.Y, p.Z);
    }

    /// <summary>Applies a timed mood effect. It is a no-op while the mood dec
    /// does not exist.</summary>
    private static void ApplyMood(Human? pawn, string moodDecName, double durationHours)
    {
        try
        {
            if (pawn == null) return;
            var dec = Dec.Database<MoodEffectDec>.Get(moodDecName);
            if (dec == null) { Log.Info($"[drill] mood dec '{moodDecName}' not authored yet — skipping."); return; }
            var tracker = pawn.Mood;
            if (tracker == null) return;
            tracker.AddTimedMoodEffect(dec, (float)durationHours);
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

    /// <summary>
    /// Raised once per graduate when a session finishes.
    /// </summary>
    internal static Action<string, DrillFocus>? Graduated;
}
