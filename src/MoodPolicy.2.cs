namespace RankAndFile;

/// <summary>
/// Pure decisions for the captain-presence mood states. No Godot/Ascent references —
/// unit-testable. The captain's presence is expressed as two Mood regimes:
/// <list type="bullet">
///   <item><see cref="PresentDec"/> is held (and refreshed) while a captain of the squad
///   is on the map.</item>
///   <item><see cref="LostDec"/> is held for a few in-game hours after that captain falls.</item>
/// </list>
/// </summary>
public static class MoodPolicy
{
    public const string PresentDec = "RankAndFile_Mood_CaptainPresent";
    public const string LostDec = "RankAndFile_Mood_CaptainLost";

    // Game hours per real second at default speed.
    private const double RealSecondsToGameHours = 1.0 / 36.0;
    // Refresh the presence regime every ~8 real seconds.
    public const double PresenceRefreshHours = 8.0 * RealSecondsToGameHours;
    // How long the lost regime lives past the death event. Tunable.
    public const double LossDurationHours = 240.0 * RealSecondsToGameHours;

    // Drill mood decs.
    public const string DrilledDec = "RankAndFile_Mood_Drilled";
    public const string ChainOfCommandDec = "RankAndFile_Mood_ChainOfCommand";

    /// <summary>
    /// Strictly below: a mood of exactly 0.25 is not breaking.
    /// </summary>
    public const double BreakingBelow = 0.25;

    /// <summary>Mood decl key for the presence regime, by the squad's best captain's
    /// (highest-ranking, not-downed) rank. Null for a rank without a presence regime.</summary>
    public static string? PresenceDecFor(Rank bestCaptainRank)
    {
        // Any Rank value not listed returns null, so no presence regime applies.
        return bestCaptainRank switch
        {
            Rank.Corporal => "RankAndFile_Mood_CaptainPresent_Corporal",
            Rank.Sergeant => "RankAndFile_Mood_CaptainPresent_Sergeant",
            Rank.StaffSergeant => "RankAndFile_Mood_CaptainPresent_StaffSergeant",
            Rank.Lieutenant => "RankAndFile_Mood_CaptainPresent_Lieutenant",
            Rank.Captain => "RankAndFile_Mood_CaptainPresent_Captain",
            Rank.Commander => "RankAndFile_Mood_CaptainPresent_Commander",
            _ => null,
        };
    }

    /// <summary>Pure predicate behind "Breaking" display state and the collapse cascade:
    /// the break threshold, not a magic mood value.</summary>
    public static bool IsBreaking(double currentMood)
    {
        // A NaN mood is never breaking.
        return !double.IsNaN(currentMood) && currentMood < BreakingBelow;
    }

    /// <summary>Mood decl key for the regime over a lost captain: rank tier, with
    /// a bonded suffix when the loss hits a bonded captain harder.
    /// Null = the lost pawn carried no rank.</summary>
    public static string? LossDecFor(Rank fallenRank, bool bonded)
    {
        // The suffix goes after the rank tier. A bonded Sergeant gives
        // "RankAndFile_Mood_CaptainLost_Sergeant_Bonded".
        var suffix = bonded ? "_Bonded" : "";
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
