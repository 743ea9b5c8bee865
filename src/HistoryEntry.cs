namespace RankAndFile;

/// <summary>One line of a squad's service history.</summary>
public sealed class HistoryEntry
{
    /// <summary>The simulation tick this happened on.</summary>
    public long Tick;

    /// <summary>In-game calendar, where it lives: <c>"Early Spring, year 18"</c>. May be null.</summary>
    public string? When;

    public string SquadId;

    /// <summary>Denormalised: names change, service does not.</summary>
    public string SquadName;

    /// <summary>
    /// Milestone status depends on this kind, together with Veteran for disbanded squads.
    /// </summary>
    public HistoryKind Kind;

    /// <summary>Whose names, or other detail.</summary>
    public string? Detail;

    /// <summary>Whether the entry concerns a veteran.</summary>
    public bool Veteran;

    /// <summary>
    /// Parameterless constructor for deserialisation, which leaves the non-null name fields unset.
    /// </summary>
    public HistoryEntry() { }

    public HistoryEntry(long tick, string? when, string squadId, string squadName,
                        HistoryKind kind, string? detail = null, bool veteran = false)
    {
        Tick = tick;
        When = when;
        SquadId = squadId;
        SquadName = squadName;
        Kind = kind;
        Detail = detail;
        Veteran = veteran;
    }

    /// <summary>
    /// The kinds worth keeping once the squad itself is gone. Computed from the
    /// fields, so it holds on a record built by deserialising too.
    /// </summary>
    public bool IsMilestone =>
        Kind == HistoryKind.Graduated
        || Kind == HistoryKind.WipedOut
        || Kind == HistoryKind.PatchEarned
        || Kind == HistoryKind.Decorated
        || Kind == HistoryKind.StandardLost
        || Kind == HistoryKind.FieldCommission
        || Kind == HistoryKind.ColoursTaken
        // A VETERAN's service does not end when they leave a disbanded squad.
        || (Kind == HistoryKind.Disbanded && Veteran);
}
