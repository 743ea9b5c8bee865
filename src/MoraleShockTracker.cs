using System;
using System.Collections.Generic;

namespace RankAndFile;

/// <summary>
/// Each pawn's running morale shock: caught in the open, a lost standard. Discipline reads the
/// total (<see cref="DisciplinePolicy.ComputeAll"/>) and the shock wears off on the same clock
/// as suppression, so the squad shakes and then steadies.
/// </summary>
public sealed class MoraleShockTracker
{
    /// <summary>The most shock one pawn can carry: enough to take any discipline to zero.</summary>
    public const double Max = 1.0;

    /// <summary>Shock shed per second; a 0.25 shock is gone in 25 s.</summary>
    public const double DecayPerSecond = 0.01;

    private readonly Dictionary<string, double> _byId = new Dictionary<string, double>(StringComparer.Ordinal);

    /// <summary>Adds shock to a pawn and returns his new total (capped at <see cref="Max"/>).
    /// An empty id or a non-positive amount adds nothing.</summary>
    public double Add(string? id, double amount)
    {
        if (string.IsNullOrEmpty(id)) return 0;
        _byId.TryGetValue(id!, out double v);
        // The negated test also drops NaN.
        if (!(amount > 0)) return v;
        v = Math.Min(Max, v + amount);
        _byId[id!] = v;
        return v;
    }

    public double Value(string? id)
        => id != null && _byId.TryGetValue(id, out double v) ? v : 0;

    /// <summary>Wears every pawn's shock down; pawns that reach zero are dropped.</summary>
    public void DecayAll(double elapsedSeconds)
    {
        if (!(elapsedSeconds > 0) || _byId.Count == 0) return;
        // The keys are copied, so the map is not changed while it is being walked.
        foreach (string id in new List<string>(_byId.Keys))
        {
            double v = _byId[id] - DecayPerSecond * elapsedSeconds;
            if (v <= 0) _byId.Remove(id);
            else _byId[id] = v;
        }
    }
}
