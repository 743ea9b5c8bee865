using System;
using System.Collections.Generic;
using Ascent.Engine;
using Dec;

namespace RankAndFile;

/// <summary>
/// RaF's own tutorial pages, unlocked through the game's &lt;c&gt;TutorialManager&lt;/c&gt;
/// one at a time. A card that cannot show yet is queued and surfaced later
/// by &lt;see cref="Tick"/&gt;, following the rule in &lt;c&gt;TutorialPlan&lt;/c&gt;.
/// </summary>
internal static class Tutorials
{
    private static readonly HashSet<string> Shown = new(StringComparer.Ordinal);
    private static readonly List<string> Queued = new();

    private static DateTime? _last;
    internal static Func<bool>? Busy;
    private static bool _warned;

    /// <summary>
    /// Null until the first card has shown, which both rules read as "no wait".
    /// </summary>
    private static double? SinceLast => _last == null
        ? (double?)null : (DateTime.UtcNow - _last.Value).TotalSeconds;

    /// <summary>
    /// One-shot trigger for a prompt that is earned by an EVENT. Shows at once
    /// when nothing is busy and the floor has passed; otherwise it stays QUEUED.
    /// A card already shown or queued is ignored.
    /// </summary>
    public static void Show(string name)
    {
        if (Shown.Contains(name) || Queued.Contains(name)) return;
        bool busy = false;
        // A throwing Busy check counts as not busy.
        try { busy = Busy?.Invoke() ?? false; } catch { }
        // A card blocked by busyness or by the floor waits for Tick instead of being dropped.
        if (!busy && TutorialPlan.ShowNow(SinceLast))
        {
            Unlock(name);
            return;
        }
        Queued.Add(name);
    }

    /// <summary>
    /// Surfaces at most ONE card per call: a queued one first, otherwise a
    /// due world card once its cooldown has passed.
    /// </summary>
    public static void Tick(Func<string, bool> due)
    {
        // A throwing due check counts as not due, so one faulty condition cannot stop the others.
        string? shown = TutorialPlan.Next(n => { try { return due(n); } catch { return false; } },
            Shown, Queued, SinceLast);
        if (shown == null) return;

        Queued.Remove(shown);
        Unlock(shown);
    }

    private static void Unlock(string name)
    {
        try
        {
            // Cards the game already lists as unlocked are marked shown without restarting the
            // floor.
            if (Seen(name)) { Shown.Add(name); return; }

            var dec = Database<TutorialDec>.Get(name);
            // A missing dec is marked shown so Tick does not pick it again on every call.
            if (dec == null) { Warn(name + " is missing from the dec database"); Shown.Add(name); return; }

            // Respect the player's tutorial setting.
            if (!Settings.Active.GeneralSettings.EnableTutorial) return;

            TutorialManager.UnlockTutorial(dec);
            Log.Info($"[tutorial] showed {name}.");
            Shown.Add(name);

            // Stamp the floor, so the player meets the cards one at a time.
            _last = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // One bad page must never cost the player the rest of the set.
            Warn($"showing {name} failed: " + ex.Message);
            // Marking the failed card shown keeps Tick from retrying it forever and blocking the
            // queue behind it.
            Shown.Add(name);
        }
    }

    private static bool Seen(string name)
    {
        foreach (TutorialDec seen in TutorialManager.UnlockedTutorials)
            if (seen.DecName == name) return true;
        return false;
    }

    private static void Warn(string msg)
    {
        // Only the first warning per session is logged; later ones are dropped.
        if (_warned) return;
        _warned = true;
        Log.Warn("[tutorial] " + msg);
    }
}
