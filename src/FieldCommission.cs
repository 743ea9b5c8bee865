namespace RankAndFile;

/// <summary>
/// The judgement behind a battlefield commission, pure: given what one NCO did in a fight,
/// the deed that earns it, if any. The mod gathers the facts and acts on the verdict.
/// </summary>
public static class FieldCommission
{
    /// <summary>
    /// A lost fight, a dead man or one who broke earns nothing. Otherwise, first that applies:
    /// he killed an enemy officer; he held while at least half the rest of his squad went down
    /// or broke; he was pinned and still came through on his feet.
    /// </summary>
    public static CommissionDeed DeedOf(CommissionFacts facts, bool won)
    {
        if (!won || !facts.Alive || facts.Broke) return CommissionDeed.None;
        if (facts.KilledEnemyOfficer) return CommissionDeed.OfficerKill;
        if (facts.Standing && facts.SquadOthers > 0 && facts.OthersLost * 2 >= facts.SquadOthers)
            return CommissionDeed.HeldThroughRout;
        if (facts.Standing && facts.Pinned) return CommissionDeed.SurvivedPinned;
        return CommissionDeed.None;
    }

    /// <summary>The citation, read after his rank and name ("Sergeant Vance held …").</summary>
    public static string Citation(CommissionDeed deed)
    {
        switch (deed)
        {
            case CommissionDeed.OfficerKill:     return "cut down the enemy's officer and carried the fight";
            case CommissionDeed.HeldThroughRout: return "held his ground while his squad fell and broke around him";
            case CommissionDeed.SurvivedPinned:  return "fought on pinned down and came through standing";
            default:                             return "served";
        }
    }
}
