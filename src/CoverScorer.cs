using System;

namespace RankAndFile;

/// <summary>One tile a soldier could take cover on, with the sight checks already answered.</summary>
public struct CoverCandidate
{
    public Pos At;
    /// <summary>A man standing here is hidden from every threat.</summary>
    public bool HiddenStanding;
    /// <summary>A man crouching here is hidden from every threat.</summary>
    public bool HiddenCrouching;
    /// <summary>Something here breaks the threats' line of sight (at least to a prone man).</summary>
    public bool BreaksLos;

    public CoverCandidate(Pos at, bool hiddenStanding, bool hiddenCrouching, bool breaksLos)
    {
        At = at;
        HiddenStanding = hiddenStanding;
        HiddenCrouching = hiddenCrouching;
        BreaksLos = breaksLos;
    }
}

/// <summary>
/// The pure half of seeking cover: which cover is best, whether to run for it or go to ground, and how
/// low to get once there. No Ascent type: DecisionNode_SeekCover gathers the scene facts and
/// acts on the answer.
/// </summary>
public static class CoverScorer
{
    /// <summary>Score lost per tile of run from where he stands: the run is the exposed part.</summary>
    public const double RunCost = 0.25;
    /// <summary>Score lost per tile from his formation slot.</summary>
    public const double SlotCost = 0.15;
    /// <summary>Under fire, with going prone where he stands enough to hide him, he runs only
    /// for cover this close.</summary>
    public const double PinnedRunTiles = 2.0;

    /// <summary>
    /// How well the tile hides him, from 3 (hidden standing) down to 0 (hides nothing), times
    /// the stance's cover weight, less the run to it and its distance from his slot. Higher is
    /// better. For example, crouch cover 2 tiles off at weight 1, on the slot: 2 − 0.5 = 1.5.
    /// </summary>
    public static double Score(CoverCandidate c, Pos formPos, Pos slot, double coverWeight)
    {
        double hides = c.HiddenStanding ? 3 : c.HiddenCrouching ? 2 : c.BreaksLos ? 1 : 0;
        return hides * coverWeight
               - RunCost * Math.Sqrt(c.At.PlanarDistanceSq(formPos))
               - SlotCost * Math.Sqrt(c.At.PlanarDistanceSq(slot));
    }

    /// <summary>
    /// Run for the best cover, drop prone where he stands, or do nothing. Nothing when nobody
    /// sees him or the stance does not lean on cover. The run allowed is the drill's
    /// <paramref name="maxRun"/> scaled down by a light cover weight (an advancing squad does not
    /// go far for it); under fire, a man whom going prone would hide runs only for cover close
    /// by. With no cover in reach he goes to ground. <paramref name="bestDist"/> is −1 for none.
    /// </summary>
    public static CoverAction Decide(bool exposedFire, double coverWeight, bool proneHides,
        bool haveBest, double bestDist, bool underFire, double maxRun)
    {
        if (!exposedFire || coverWeight <= 0) return CoverAction.None;
        double reach = maxRun * Math.Min(1.0, coverWeight);
        if (underFire && proneHides) reach = Math.Min(reach, PinnedRunTiles);
        if (haveBest && bestDist >= 0 && bestDist <= reach) return CoverAction.Move;
        return CoverAction.GoProneHere;
    }

    /// <summary>As high as the cover still hides him: standing, else crouched, else prone.</summary>
    public static CoverPosture PostureFor(CoverCandidate c)
        => c.HiddenStanding ? CoverPosture.Stand : c.HiddenCrouching ? CoverPosture.Crouch : CoverPosture.Prone;
}
