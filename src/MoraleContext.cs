namespace RankAndFile;

/// What a formation's morale is judged on: who still commands, how many have fallen, and the colours.
public struct MoraleContext
{
    public bool OfficerAlive;
    public bool SecondAlive;
    public double CasualtyFraction;   // clamped to 0..1
    public ColoursState Colours;

    public MoraleContext(bool officerAlive, bool secondAlive, double casualtyFraction, ColoursState colours = ColoursState.None)
    {
        OfficerAlive = officerAlive;
        SecondAlive = secondAlive;
        // Clamping here means every consumer, such as BreakCheck, can assume the value is in 0..1.
        CasualtyFraction = casualtyFraction < 0 ? 0 : casualtyFraction > 1 ? 1 : casualtyFraction;
        Colours = colours;
    }
}
