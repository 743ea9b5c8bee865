using System;
using System.Collections.Generic;

namespace RankAndFile;

/// <summary>
/// The one-at-a-time rule, on its own so it can be tested without the engine.
/// Queued cards go first, in the order they were queued; world cards wait
/// for a longer cooldown.
/// </summary>
internal static class TutorialPlan
{
    public const string Overview = "RankAndFile_Overview";
    public const string ColonistBar = "RankAndFile_ColonistBar";
    public const string Ranks = "RankAndFile_Ranks";
    public const string Squads = "RankAndFile_Squads";
    public const string Command = "RankAndFile_Command";
    public const string Combat = "RankAndFile_Combat";
    public const string Standards = "RankAndFile_Standards";
    public const string EnemyOfficers = "RankAndFile_EnemyOfficers";

    /// <summary>
    /// The cooldown a WORLD card waits out after the last card before it may show.
    /// </summary>
    public const double WorldGapSeconds = 25.0;

    /// <summary>
    /// THE FLOOR: no card of any kind shows inside it, so two panels never
    /// share one screen. Every trigger that lands in the gap QUEUES instead.
    /// </summary>
    public const double WindowGapSeconds = 10.0;

    /// <summary>True when a card may appear at all, in either league.</summary>
    public static bool ShowNow(double? sinceLast) =>
        !sinceLast.HasValue || sinceLast.Value >= WindowGapSeconds;

    /// <summary>
    /// One card, or null: the first queued card not yet shown once the floor
    /// has passed, otherwise — once the world cooldown has passed too — the
    /// first due world card.
    /// </summary>
    public static string? Next(Func<string, bool> due, ICollection<string> shown,
        IList<string> queued, double? sinceLast)
    {
        // Inside the floor nothing shows, queued or world.
        if (!ShowNow(sinceLast)) return null;

        // Queued cards first.
        foreach (string n in queued)
            if (!shown.Contains(n)) return n;

        // No timestamp yet means no card has shown, so world cards are not held back.
        if (sinceLast.HasValue && sinceLast.Value < WorldGapSeconds) return null;

        // World-gated: only after the cooldown.
        foreach (string n in WorldOrder)
            if (!shown.Contains(n) && due(n)) return n;

        return null;
    }

    public static readonly string[]
        All = { Overview, ColonistBar, Ranks, Squads, Command, Combat, Standards, EnemyOfficers };

    /// <summary>
    /// WORLD-GATED cards, in the order they are offered.
    /// </summary>
    public static readonly string[] WorldOrder =
        { Combat, EnemyOfficers, Overview, Standards };
}
