using System;

namespace RankAndFile;

/// <summary>One step of a drill: the clip to play and for how many seconds.</summary>
public sealed class DrillStep
{
    public readonly string Clip;
    public readonly double Seconds;

    public DrillStep(string clip, double seconds)
    {
        Clip = clip;
        Seconds = seconds;
    }
}

/// <summary>
/// A drill as two lists of steps: the opening and the circuit.
/// </summary>
public sealed class DrillProgram
{
    public readonly DrillStep[] Opening;
    public readonly DrillStep[] Circuit;

    public DrillProgram(DrillStep[] opening, DrillStep[] circuit)
    {
        // Null lists become empty arrays so callers can iterate without checks. The steps
        // themselves are not validated.
        Opening = opening ?? Array.Empty<DrillStep>();
        Circuit = circuit ?? Array.Empty<DrillStep>();
    }
}
