using System.Globalization;

namespace RankAndFile;

/// <summary>The facts a character card shows about a pawn's squad, rank and standing.</summary>
public struct RafCardFacts
{
    public bool HasSquad;
    public bool IsCaptainOfSquad;
    public bool IsOfficer;
    public bool SquadVeteran;
    public string? SquadName;
    public string? Stance;
    public string? Formation;
    public string? Doctrine;
    public string? Rank;
    public string? Suppression;
    public double Discipline;
    public int Level;
    public int SquadBattles;
    public double XpFraction;
    public double CommandCurrent;
    public double CommandMax;
    public double MoraleShock;
    public string? Enlisted;
    public int EnlistedToNext;

    /// <summary>The enlisted grade and how many battles remain to the next one.</summary>
    public string EnlistedLine()
    {
        var grade = Enlisted ?? "Private";
        // Zero or negative means no further enlisted step remains.
        if (EnlistedToNext <= 0)
        {
            return grade + " · next step is a promotion";
        }
        // A null grade counts as Private, and every grade except Private points to Lance Corporal.
        // For example: "Private · 1 battle to Private First Class", or "Private · 3 battles to
        // Private First Class".
        var next = grade == "Private" ? "Private First Class" : "Lance Corporal";
        return grade + " · " + EnlistedToNext.ToString(CultureInfo.InvariantCulture) + (EnlistedToNext == 1 ? " battle" : " battles") + " to " + next;
    }
}
