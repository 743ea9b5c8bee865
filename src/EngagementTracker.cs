using System;

namespace RankAndFile;

/// Watches a fight from first sight to its end so it can be scored. It starts when a hostile is first seen
/// and ends when the caller grades it.
public sealed class EngagementTracker
{
    /// The hostile count at which a fight counts as major.
    public const int MajorFightHostiles = 6;

    int _friendlyStrength, _friendlyCasualties, _officersCaptured, _officersExecuted;
    bool _alliedPresent, _defendedAlliedSite, _standardHeld, _major;
    bool _captainSurvived;
    bool _alliedOfficerSurvived;
    int _hostiles;

    /// Once the standard is down, the fight no longer counts it as held.
    public void NoteStandardsIntact(bool stillStanding) { if (!stillStanding) _standardHeld = false; }

    public bool Active { get; private set; }

    public void Begin(int friendlyStrength, int hostileCount, bool alliedUnitsPresent,
                      bool defendedAlliedSite, bool standardHeld)
    {
        Active = true;
        _friendlyStrength = Math.Max(0, friendlyStrength);
        _friendlyCasualties = 0;
        _officersCaptured = 0;
        _officersExecuted = 0;
        _alliedPresent = alliedUnitsPresent;
        _defendedAlliedSite = defendedAlliedSite;
        _standardHeld = standardHeld;
        // The major flag only ever turns on. NoteHostiles can set it later but nothing clears it.
        _major = hostileCount >= MajorFightHostiles;
        _hostiles = Math.Max(0, hostileCount);
        _captainSurvived = true;
        _alliedOfficerSurvived = true;
    }

    /// Forget a fight without scoring it.
    public void Abandon() => Active = false;

    /// The PEAK hostile count this fight reached, not the first count it saw; it never lowers.
    public void NoteHostiles(int seen) { if (Active && seen > _hostiles) { _hostiles = seen; if (seen >= MajorFightHostiles) _major = true; } }

    /// Raise the friendly strength committed to the fight; it never lowers.
    public void NoteCommitted(int committedSoFar) { if (Active && committedSoFar > _friendlyStrength) _friendlyStrength = committedSoFar; }

    public void OnFriendlyDied(bool wasOurCaptain)
    {
        if (!Active) return;
        _friendlyCasualties++;
        if (wasOurCaptain) _captainSurvived = false;
    }

    public void OnAlliedOfficerDied()
    {
        if (!Active) return;
        _alliedOfficerSurvived = false;
    }

    public void NoteAlliedPresence() { if (Active) _alliedPresent = true; }

    public void OnEnemyOfficerCaptured() { if (Active) _officersCaptured++; }
    public void OnEnemyOfficerExecuted() { if (Active) _officersExecuted++; }

    /// Grade the fight and end it.
    public EngagementReport End(bool won)
    {
        var report = new EngagementReport
        {
            Won = won,
            AlliedUnitsPresent = _alliedPresent,
            DefendedAlliedSite = _defendedAlliedSite,
            FriendlyStrength = _friendlyStrength,
            FriendlyCasualties = _friendlyCasualties,
            StandardHeld = _standardHeld,
            EnemyOfficersCaptured = _officersCaptured,
            EnemyOfficersExecuted = _officersExecuted,
            PlayerCaptainSurvived = _captainSurvived,
            AlliedOfficerSurvived = _alliedOfficerSurvived,
            MajorFight = _major,
            HostileStrength = _hostiles,
        };
        Active = false;
        return report;
    }
}
