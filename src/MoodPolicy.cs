namespace RankAndFile;

/// <summary>
/// Leadership's effect on a squad's mood: the names of the mood modifiers for a captain's
/// presence and loss, and the thresholds used with them.
/// </summary>
public static class MoodPolicy
{
    // ---------------------------------------------------------------- effects

    /// <summary>
    /// Prefix of the presence modifiers, one per rank
    /// (<c>RankAndFile_Mood_CaptainPresent_&lt;Rank&gt;</c>).
    /// </summary>
    public const string PresentDec = "RankAndFile_Mood_CaptainPresent";

    /// <summary>Prefix of the modifiers applied to a squad whose captain was killed.</summary>
    public const string LostDec = "RankAndFile_Mood_CaptainLost";

    /// <summary>Game hours that a real second of campaign time represents.</summary>
    private const double RealSecondsToGameHours = 1.0 / 36.0;

    /// <summary>Re-apply the presence modifier at most this often, in game hours.</summary>
    public const double PresenceRefreshHours = 8.0 / 36.0;

    /// <summary>
    /// At 36 real seconds per game hour, the presence refresh above works out to once every 8 real
    /// seconds.
    /// </summary>
    public const string DrilledDec = "RankAndFile_Mood_Drilled";

    /// <summary>How long a captain's loss is remembered, in game hours.</summary>
    public const double LossDurationHours = 6.666666666666666;

    /// <summary>
    /// The loss duration above is 240 real seconds of campaign time (6.667 × 36).
    /// </summary>
    public const string ChainOfCommandDec = "RankAndFile_Mood_ChainOfCommand";

    /// <summary>A drilled squad whose mood falls below this counts as breaking.</summary>
    public const double BreakingBelow = 0.25;

    /// <summary>The presence Dec for a captain of that rank, or null if not one of ours.</summary>
    public static string PresenceDecFor(Rank bestCaptainRank) => bestCaptainRank switch
    {
        Rank.Corporal => "RankAndFile_Mood_CaptainPresent_Corporal",
        Rank.Sergeant => "RankAndFile_Mood_CaptainPresent_Sergeant",
        Rank.StaffSergeant => "RankAndFile_Mood_CaptainPresent_StaffSergeant",
        Rank.Lieutenant => "RankAndFile_Mood_CaptainPresent_Lieutenant",
        Rank.Captain => "RankAndFile_Mood_CaptainPresent_Captain",
        Rank.Commander => "RankAndFile_Mood_CaptainPresent_Commander",
        _ => null,
    };

    /// <summary>True once a drilled squad's measured mood has fallen below the floor. NaN —
    /// a mood that could not be read — never counts: it is not evidence the squad broke.</summary>
    public static bool IsBreaking(double currentMood)
        => !double.IsNaN(currentMood) && currentMood < BreakingBelow;

    /// <summary>The loss Dec for a squad whose captain was a <paramref name="fallenRank"/>,
    /// with the <c>_Bonded</c> variant when <paramref name="bonded"/>.</summary>
    public static string LossDecFor(Rank fallenRank, bool bonded)
    {
        // The bonded suffix applies to every rank in the same way. For example, a bonded Sergeant
        // gives RankAndFile_Mood_CaptainLost_Sergeant_Bonded.
        string suffix = bonded ? "_Bonded" : "";
        // Any rank not listed gives null whether or not bonded, so the caller has no loss modifier
        // to apply.
        return fallenRank switch
        {
            Rank.Corporal => "RankAndFile_Mood_CaptainLost_Corporal" + suffix,
            Rank.Sergeant => "RankAndFile_Mood_CaptainLost_Sergeant" + suffix,
            Rank.StaffSergeant => "RankAndFile_Mood_CaptainLost_StaffSergeant" + suffix,
            Rank.Lieutenant => "RankAndFile_Mood_CaptainLost_Lieutenant" + suffix,
            Rank.Captain => "RankAndFile_Mood_CaptainLost_Captain" + suffix,
            Rank.Commander => "RankAndFile_Mood_CaptainLost_Commander" + suffix,
            _ => null,
        };
    }
}
