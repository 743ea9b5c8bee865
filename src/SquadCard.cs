using System.Linq;
using Godot;
using Ascent.Engine;
using Ascent.UI;

namespace RankAndFile;

/// <summary>
/// Rows the command card shows — plain strings and tones.
/// </summary>
public struct CardRow
{
    public string Label;
    public string Value;
    public CardTone Tone;
    public bool Header;

    /// <summary>
    /// A header row carries no value and keeps the default tone.
    /// </summary>
    public static CardRow H(string title) => new() { Label = title, Header = true };
    public static CardRow R(string label, string value, CardTone tone = CardTone.Normal)
        => new() { Label = label, Value = value, Tone = tone };
}

/// <summary>
/// Every fact the card and the status verdict speak to, gathered from the engine once per
/// probe.
/// </summary>
public struct RafCardFacts
{
    public bool HasSquad;
    public bool IsCaptainOfSquad;
    public bool IsOfficer;
    public bool SquadVeteran;
    public string SquadName;
    public string Stance;
    public string Formation;
    public string Doctrine;
    public string Rank;
    public string Suppression;
    public double Discipline;
    public int Level;
    public int SquadBattles;
    public double XpFraction;
    public double CommandCurrent;
    public double CommandMax;
    public double MoraleShock;
    /// <summary>
    /// The enlisted grade's title, or null when none applies (read as "Private").
    /// </summary>
    public string Enlisted;

    /// <summary>
    /// Battles before the next enlisted grade. 0 or less means the next step is a promotion.
    /// </summary>
    public int EnlistedToNext;

    /// <summary>"Private · 3 battles to Private First Class", for the officer card's identity
    /// line; "next step is a promotion" when there is no count.</summary>
    public string EnlistedLine()
    {
        // A null grade reads as Private.
        string rank = Enlisted ?? "Private";
        // Zero or less has no count to show, so the line names a promotion instead.
        if (EnlistedToNext <= 0) return rank + " · next step is a promotion";
        // Only an exact "Private" leads to Private First Class. Every other grade is shown as
        // heading for Lance Corporal, e.g. "Private First Class · 2 battles to Lance Corporal".
        string next = rank == "Private" ? "Private First Class" : "Lance Corporal";
        // Invariant culture keeps the number's digits the same under any locale.
        return rank + " · " + EnlistedToNext.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (EnlistedToNext == 1 ? " battle" : " battles") + " to " + next;
    }
}
