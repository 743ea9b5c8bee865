/*
 * Describes a timed drill routine as named animation clips with durations, and maps elapsed time
 * to the clip that is playing and its playback position. At walks a DrillProgram's opening steps
 * once and then loops its circuit. Seek turns seconds into a step into a normalized clip position.
 * FirePose layers a rifle raise and a volley schedule over a step's timing. The master program's
 * durations are derived from the ranks list, so both programs total the same length.
 */
using System;
namespace RankAndFile;
public static class DrillChoreography
{
    public const string JumpingJacks = "jumping_jacks";
    public const string HighKnees = "high_knees";
    public const string Squats = "squats";
    public const string Lunges = "lunges";
    public const string StandToPlank = "stand_to_plank";
    public const string PlankToStand = "plank_to_stand";
    public const string Pushups = "pushups";
    public const string Salute = "salute";
    public const string JabCross = "jab_cross";
    public const string JabCrossSouthpaw = "jab_cross_southpaw";
    public const string SgtOrders = "sgt_orders";
    public const string SgtAtEase = "sgt_at_ease";
    public const string PresentArms = "present_arms";
    public const string PortArms = "port_arms";
    public const string RightShoulder = "right_shoulder";
    public const string ParadeRest = "parade_rest";
    public const string FireLine = "fire_line";
    public const double LeadInSeconds = 3.0;
    public const double RaiseSeconds = 1.5;
    public const double VolleyEverySeconds = 3.0;
    public const double FireSeconds = 0.6;

    /// <summary>
    /// Order is routine order: the steps before PresentArms add up to 96 seconds, and all fifteen
    /// steps add up to 150.
    /// </summary>
    private static readonly DrillStep[] Ranks =
    {
        new DrillStep(Salute, 5.8),
        new DrillStep(JumpingJacks, 12.4),
        new DrillStep(HighKnees, 26.0 / 3.0),
        new DrillStep(Squats, 16.4 / 1.5),
        new DrillStep(Lunges, 22.8 / 2.0),
        new DrillStep(JabCross, 12.0),
        new DrillStep(JabCrossSouthpaw, 12.0),
        new DrillStep(StandToPlank, 3.0),
        new DrillStep(Pushups, 16.8),
        new DrillStep(PlankToStand, 3.0),
        new DrillStep(PresentArms, 8.0),
        new DrillStep(PortArms, 9.0),
        new DrillStep(RightShoulder, 15.0),
        new DrillStep(ParadeRest, 6.0),
        new DrillStep(FireLine, 16.0),
    };
    /// <summary>
    /// Static initializers run in text order, so these must stay below Ranks; placed above it, they
    /// would read a null array and throw.
    /// </summary>
    public static readonly double ProgramSeconds = Sum(Ranks);
    private static readonly double RangeStartsAt = SumUntil(Ranks, PresentArms);
    private static readonly DrillProgram RanksProgram = new DrillProgram(Ranks, null);

    /// <summary>
    /// The durations are Salute, then orders until the rifle section starts, then at-ease to the
    /// end: 5.8 + 90.2 + 54 = 150, matching ProgramSeconds.
    /// </summary>
    private static readonly DrillProgram MasterProgram = new DrillProgram(
        new[]
        {
            new DrillStep(Salute, 5.8),
            new DrillStep(SgtOrders, RangeStartsAt - 5.8),
            new DrillStep(SgtAtEase, ProgramSeconds - RangeStartsAt),
        },
        null);

    public static bool IsFireLine(string clip) => clip == FireLine;

    public static void FirePose(double into, double step, out float aim, out float fire)
        => FirePose(into, step, out aim, out fire, out _);

    /// <summary>
    /// Aim is 0 until LeadInSeconds have passed and outside the step. It ramps to 1 over
    /// RaiseSeconds and back down over the step's last RaiseSeconds. Volleys are only scheduled
    /// while aim is fully 1.
    /// </summary>
    public static void FirePose(double into, double step, out float aim, out float fire, out int volley)
    {
        fire = 0;
        volley = -1;
        if (step <= 0 || into < LeadInSeconds || into >= step)
        {
            aim = 0;
            return;
        }
        double raised = Math.Min(1.0, (into - LeadInSeconds) / RaiseSeconds);
        double lowered = Math.Min(1.0, (step - into) / RaiseSeconds);
        aim = (float)Math.Max(0.0, Math.Min(raised, lowered));
        if (aim < 1f) return;

        // The volley clock starts once the raise finishes. For example, into 7.8 gives rest 3.3
        // and ph 0.3, so fire is 0.5 and volley is 1.
        double rest = into - LeadInSeconds - RaiseSeconds;
        double ph = rest % VolleyEverySeconds;
        if (ph < FireSeconds)
        {
            // The 0.001 floor keeps fire nonzero at the exact start of a volley, so callers can
            // tell firing apart from idle.
            fire = (float)Math.Max(0.001, ph / FireSeconds);
            volley = (int)(rest / VolleyEverySeconds);
        }
    }

    public static bool IsRifle(string clip)
        => clip == PresentArms || clip == PortArms || clip == RightShoulder || clip == ParadeRest || clip == FireLine;

    public static bool IsOneShot(string clip)
        => clip == Salute || clip == StandToPlank || clip == PlankToStand || (IsRifle(clip) && !IsFireLine(clip));

    private static double Sum(DrillStep[] steps)
    {
        double s = 0; foreach (var st in steps) s += st.Seconds; return s;
    }
    /// <summary>
    /// Returns the seconds before the first step with this clip, or the total of all steps if no
    /// step has it.
    /// </summary>
    private static double SumUntil(DrillStep[] steps, string clip)
    {
        double s = 0;
        foreach (var st in steps) { if (st.Clip == clip) return s; s += st.Seconds; }
        return s;
    }
    /// <summary>
    /// Always checks the ranks program, because For ignores focus.
    /// </summary>
    public static bool LineFiring(DrillFocus focus, double elapsed)
        => At(For(focus, false), elapsed, out var clip, out _) && IsFireLine(clip);

    /// <summary>
    /// Every focus value gets the same two programs.
    /// </summary>
    public static DrillProgram For(DrillFocus focus, bool master) => master ? MasterProgram : RanksProgram;

    /// <summary>
    /// Lazily yields each clip once, in first-seen order, skipping FireLine.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> AllClips()
    {
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (DrillFocus f in Enum.GetValues(typeof(DrillFocus)))
            foreach (bool m in new[] { false, true })
            {
                var p = For(f, m);
                foreach (var st in p.Opening) if (!IsFireLine(st.Clip) && seen.Add(st.Clip)) yield return st.Clip;
                foreach (var st in p.Circuit) if (!IsFireLine(st.Clip) && seen.Add(st.Clip)) yield return st.Clip;
            }
    }

    public static bool At(DrillProgram p, double elapsed, out string clip, out double intoStep)
        => At(p, elapsed, out clip, out intoStep, out _);

    /// <summary>
    /// Returns false for a null program, a NaN or negative time, or a circuit with no length once
    /// the opening has passed. A step ends exactly at its length: elapsed equal to a step's seconds
    /// falls into the next step.
    /// </summary>
    public static bool At(DrillProgram p, double elapsed, out string clip, out double intoStep, out double stepSeconds)
    {
        clip = null; intoStep = 0; stepSeconds = 0;
        if (p == null || double.IsNaN(elapsed) || elapsed < 0) return false;

        foreach (var st in p.Opening)
        {
            if (elapsed < st.Seconds) { clip = st.Clip; intoStep = elapsed; stepSeconds = st.Seconds; return true; }
            elapsed -= st.Seconds;
        }

        double cycle = 0; foreach (var st in p.Circuit) cycle += st.Seconds;
        if (cycle <= 0) return false;
        // For example, circuit steps of 5.8 and 12.4 make a cycle of 18.2, so elapsed 20 wraps to
        // 1.8, which lands 1.8 seconds into the first step.
        elapsed %= cycle;
        foreach (var st in p.Circuit)
        {
            if (elapsed < st.Seconds) { clip = st.Clip; intoStep = elapsed; stepSeconds = st.Seconds; return true; }
            elapsed -= st.Seconds;
        }
        return false;
    }

    /// <summary>
    /// One-shot clips clamp just below 1 and hold their final pose, while looped clips wrap. For
    /// example, 12 seconds into a 5-second clip gives 0.4 when looped and 0.999 as a one-shot.
    /// </summary>
    public static float Seek(string clip, double intoStep, double clipSeconds)
    {
        if (clipSeconds <= 0) return 0f;
        double frac = intoStep / clipSeconds;
        if (IsOneShot(clip))
            return (float)Math.Min(frac, 0.999);
        return (float)(frac - Math.Floor(frac));
    }
}
