using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RankAndFile;

/// <summary>
/// A standard's key: its position rounded to whole cells, "x,z".
/// </summary>
public static class StandardKey
{
    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.5 → "2" and 3.5 → "4". Positions
    /// differing by under half a cell can share a key.
    /// </summary>
    public static string Of(Pos p)
        => Math.Round(p.X).ToString("0", CultureInfo.InvariantCulture) + ","
           + Math.Round(p.Z).ToString("0", CultureInfo.InvariantCulture);
}

/// <summary>
/// The book that remembers which squad walks under which standard: one
/// standard per squad, one squad per standard. Pure state, saved as text.
/// </summary>
public sealed class StandardBook
{
    public const string Header = "rankandfile.standards.v1";

    public int PendingTrophies;

    /// <summary>
    /// The two maps must always mirror each other. Every change here updates both, which is what
    /// enforces one standard per squad and one squad per standard.
    /// </summary>
    private readonly Dictionary<string, string> _keyBySquad =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _squadByKey =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public int Count => _keyBySquad.Count;

    public IEnumerable<KeyValuePair<string, string>> Claims => _keyBySquad;

    public string? KeyOf(string? squadId)
    {
        string? key;
        if (squadId == null || !_keyBySquad.TryGetValue(squadId, out key)) return null;
        return key;
    }

    public string? OwnerOf(string? key)
    {
        string? squadId;
        if (key == null || !_squadByKey.TryGetValue(key, out squadId)) return null;
        return squadId;
    }

    public string? OwnerOf(Pos p) => OwnerOf(StandardKey.Of(p));

    /// <summary>
    /// Claims a standard for a squad. Fails if another squad owns it; a squad's
    /// previous standard is released and reported through <paramref name="released"/>.
    /// </summary>
    public bool Claim(string? squadId, string? key, out string released)
    {
        // released stays "" whenever no previous standard was dropped, including on failure.
        released = "";
        if (string.IsNullOrEmpty(squadId) || string.IsNullOrEmpty(key)) return false;
        string? owner = OwnerOf(key);
        if (owner != null && owner != squadId) return false;
        // Re-claiming the squad's own standard succeeds and releases nothing.
        if (owner == squadId) return true;
        string? previous = KeyOf(squadId);
        if (previous != null)
        {
            // The old reverse entry is removed before the forward entry is overwritten. Otherwise
            // the old key would still report this squad as owner.
            _squadByKey.Remove(previous);
            released = previous;
        }
        _keyBySquad[squadId] = key;
        _squadByKey[key] = squadId;
        return true;
    }

    public bool Release(string? squadId)
    {
        string? key = KeyOf(squadId);
        if (key == null) return false;
        // The key was found, so squadId is non-null here.
        _keyBySquad.Remove(squadId!);
        _squadByKey.Remove(key);
        return true;
    }

    /// <summary>The nearest standard nobody owns, if there is one.</summary>
    public bool NearestUnowned(Pos from, IEnumerable<Pos>? standards, out Pos nearest)
    {
        // When nothing qualifies, nearest stays equal to from and the method returns false. On
        // equal distances, the first standard seen is kept.
        nearest = from;
        bool found = false;
        double best = double.MaxValue;
        foreach (Pos st in standards ?? Enumerable.Empty<Pos>())
        {
            if (OwnerOf(st) != null) continue;
            double dist = st.PlanarDistanceSq(from);
            if (dist < best)
            {
                best = dist;
                nearest = st;
                found = true;
            }
        }
        return found;
    }

    /// <summary>Standards a squad may project from: unowned ones and its own.</summary>
    public List<Pos> ProjectableFor(string? squadId, IEnumerable<Pos>? standards)
    {
        var list = new List<Pos>();
        foreach (Pos st in standards ?? Enumerable.Empty<Pos>())
        {
            string? owner = OwnerOf(st);
            // A null squad sees only unowned standards.
            if (owner == null || (squadId != null && owner == squadId)) list.Add(st);
        }
        return list;
    }

    public bool OwnStandard(string? squadId, IEnumerable<Pos>? standards, out Pos own)
    {
        own = default;
        string? key = KeyOf(squadId);
        if (key == null) return false;
        foreach (Pos st in standards ?? Enumerable.Empty<Pos>())
        {
            // Matching is by rounded key, so any position that rounds to the claimed cell counts
            // as the squad's own.
            if (StandardKey.Of(st) == key)
            {
                own = st;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Drops claims whose squad is gone or whose standard is no longer planted.
    /// Returns the claims of live squads that lost their standard.
    /// </summary>
    public List<(string, string)> Reconcile(ICollection<string>? plantedKeys,
        ICollection<string>? liveSquadIds)
    {
        var lost = new List<(string, string)>();
        // The claims are copied first because entries are removed while looping.
        foreach (KeyValuePair<string, string> claim in _keyBySquad.ToList())
        {
            // A null collection skips that check. With both null, nothing is dropped.
            bool squadGone = liveSquadIds != null && !liveSquadIds.Contains(claim.Key);
            bool standardGone = plantedKeys != null && !plantedKeys.Contains(claim.Value);
            if (!squadGone && !standardGone) continue;
            _keyBySquad.Remove(claim.Key);
            _squadByKey.Remove(claim.Value);
            // Only live squads that lost their standard are reported, as (squadId, key). Claims of
            // vanished squads disappear silently.
            if (!squadGone) lost.Add((claim.Key, claim.Value));
        }
        return lost;
    }

    public string Serialize()
    {
        var sb = new StringBuilder(Header).Append('\n');
        // The trophy line is written only when the count is positive, so zero and negative counts
        // read back as 0.
        if (PendingTrophies > 0)
            sb.Append("#T|").Append(PendingTrophies).Append('\n');
        // Sorting gives the same text for the same claims, whatever the insertion order.
        foreach (KeyValuePair<string, string> claim in _keyBySquad.OrderBy(x => x.Key, StringComparer.Ordinal))
            sb.Append(claim.Key.Replace('|', '/').Replace('\n', ' ')).Append('|').Append(claim.Value).Append('\n');
        return sb.ToString();
    }

    public static StandardBook Deserialize(string? blob)
    {
        var book = new StandardBook();
        if (string.IsNullOrEmpty(blob)) return book;
        string[] lines = blob.Split('\n');
        // A wrong or missing header yields an empty book. Trim tolerates a trailing "\r".
        if (lines.Length == 0 || lines[0].Trim() != Header) return book;
        for (int i = 1; i < lines.Length; i++)
        {
            string[] parts = lines[i].Split('|');
            if (parts.Length == 2 && parts[0] == "#T")
                int.TryParse(parts[1], out book.PendingTrophies);
            else if (parts.Length == 2 && parts[0].Length != 0 && parts[1].Length != 0)
                book.Claim(parts[0], parts[1], out _);
        }
        return book;
    }
}

/// <summary>
/// Standards and constructed structures: their names and radii.
/// </summary>
public static class StructurePolicy
{
    public const string SquadStandardDec = "RankAndFile_SquadStandard";
    public const string RallyMastDec     = "RankAndFile_RallyMast";
    public const string CommandHQDec     = "RankAndFile_CommandHQ";

    public const double HqRegenMultiplier = 1.35;

    public static bool IsStandard(string? decName)
        => decName == SquadStandardDec || decName == RallyMastDec;

    /// <summary>
    /// The regen multiplier for a tile: 1.35 with a Command HQ in it,
    /// otherwise 1.0.
    /// </summary>
    public static double HqRegenFactor(bool hqPresent)
        => hqPresent ? HqRegenMultiplier : 1.0;

    /// <summary>The mast's radius as a share of the squad's.</summary>
    public const double MastRadiusFactor = 1.0;

    /// <summary>The standard's radius as a share of the squad's.</summary>
    public const double StandardRadiusFactor = 0.75;

    /// <summary>The standard's radius for a given squad radius.</summary>
    public static double StandardRadius(double auraRadius)
    {
        // With aura radius 8, a standard reaches 6.
        if (auraRadius <= 0) return 0;
        return auraRadius * StandardRadiusFactor;
    }

    /// <summary>
    /// The radius with the factor chosen by kind: standard 0.75 of the
    /// squad's, mast equal to it.
    /// </summary>
    public static double StandardRadius(double auraRadius, bool mast)
    {
        if (auraRadius <= 0) return 0;
        // With aura radius 8, a mast reaches 8 and a standard 6.
        return auraRadius * (mast ? MastRadiusFactor : StandardRadiusFactor);
    }
}

/// <summary>
/// The response field: members inside the captain's radius, plus anyone
/// inside a standard's radius.
/// </summary>
public static class StandardField
{
    public static System.Collections.Generic.HashSet<string> Members(
        string? captainId, Pos captainAt, double auraRadius,
        System.Collections.Generic.IEnumerable<Pos>? standards,
        System.Collections.Generic.IEnumerable<AuraCandidate> candidates,
        Func<Pos, bool>? isMast = null)
    {
        System.Collections.Generic.HashSet<string> set =
            AuraField.Members(captainId, captainAt, auraRadius, candidates);
        if (standards == null) return set;
        // Each standard carries its own radius: the mast's is the squad's,
        // the standard's is the smaller share.
        if (StructurePolicy.StandardRadius(auraRadius) <= 0) return set;
        foreach (Pos st in standards)
        {
            double r = StructurePolicy.StandardRadius(auraRadius,
                isMast != null && isMast(st));
            // The set merges the results, so someone in range of several sources is counted once.
            foreach (string id in AuraField.Members(captainId, st, r, candidates))
                set.Add(id);
        }
        return set;
    }
}

/// <summary>
/// Designated-aide succession.
/// </summary>
public static class SuccessionPolicy
{
    /// <summary>
    /// Who takes the squad when the captain falls: the designated aide, and
    /// only if it is alive AND still a member.
    /// </summary>
    public static string? Successor(string? aideId, bool aideAlive, bool aideInSquad)
    {
        // All three conditions must hold. Otherwise nobody succeeds, regardless of rank.
        if (string.IsNullOrEmpty(aideId)) return null;
        if (!aideAlive) return null;
        if (!aideInSquad) return null;
        return aideId;
    }

    /// <summary>
    /// The rank the colony registers the loss at: one rank lower after a
    /// succession, the real rank otherwise.
    /// </summary>
    public static Rank? EffectiveLossRank(Rank fallen, bool succeeded)
    {
        if (!succeeded) return fallen;
        switch (fallen)
        {
            case Rank.Commander:    return Rank.Captain;
            case Rank.Captain:      return Rank.Lieutenant;
            case Rank.Lieutenant:   return Rank.StaffSergeant;
            case Rank.StaffSergeant:return Rank.Sergeant;
            case Rank.Sergeant:     return Rank.Corporal;
            // Ranks not listed, Corporal included, give null, so there is no lower rank to
            // register.
            default:                return null;
        }
    }

    /// <summary>"[A] takes over [S]. [F] had named an aide, and the squad knew who that was."</summary>
    public static string SuccessionLine(string? fallenName, string aideName, string? squadName)
        => aideName + " takes over " + squadName + ". "
           + fallenName + " had named an aide, and the squad knew who that was.";

    /// <summary>"[S] has no one to take over from [F] — no aide was appointed."</summary>
    public static string NoSuccessorLine(string? fallenName, string? squadName)
        => squadName + " has no one to take over from "
           + fallenName + " — no aide was appointed.";
}

/// <summary>
/// Per-pawn suppression accrued during an engagement.
/// </summary>
public sealed class SuppressionState
{
    public double Value;
}

/// <summary>
/// Pure suppression policy. Never reads game types.
/// </summary>
public static class SuppressionPolicy
{
    public const double Max = 100.0;

    /// <summary>Suppression a near miss adds at intensity 1.</summary>
    public const double NearMissAccrual = 18.0;
    public const double DecayPerSecond = 8.0;

    /// <summary>
    /// Above this the pawn is SHAKEN; above <see cref="PinnedThreshold"/> it is
    /// PINNED. Both scale with resilience.
    /// </summary>
    public const double ShakenThreshold = 35.0;
    public const double PinnedThreshold = 70.0;

    /// <summary>
    /// How resilient a pawn is to suppression: 1 plus 0.05 per
    /// <see cref="RankInfo.Steadiness"/> and 0.01 per Captaincy level. Higher
    /// resilience raises both thresholds. Level is clamped to 0–20 here, not
    /// trusted from the caller.
    /// </summary>
    public static double Resilience(Rank rank, int captaincyLevel)
    {
        // For example, -5 reads as 0 and 30 reads as 20, so level adds at most 0.2.
        int lvl = captaincyLevel < 0 ? 0 : (captaincyLevel > Leveling.MaxLevel ? Leveling.MaxLevel : captaincyLevel);
        return 1.0 + 0.05 * RankInfo.Steadiness(rank) + 0.01 * lvl;
    }

    public static void Decay(SuppressionState s, double dt)
    {
        if (s == null || dt <= 0) return;
        // At 8 per second, 50 falls to 34 after 2 s. It never drops below 0.
        s.Value -= DecayPerSecond * dt;
        if (s.Value < 0) s.Value = 0;
    }

    /// <summary>
    /// Add the suppression a near miss inflicts, capped at the maximum. A
    /// non-positive intensity counts as 1.
    /// </summary>
    public static void AddNearMiss(SuppressionState s, double intensity)
    {
        if (s == null) return;
        if (intensity <= 0) intensity = 1.0;
        // Intensity 1.5 adds 27. A capped state stays at 100.
        s.Value += NearMissAccrual * intensity;
        if (s.Value > Max) s.Value = Max;
    }

    /// <summary>
    /// The level an accrued value reads at, given the pawn's resilience. Both
    /// thresholds are scaled by the same factor.
    /// </summary>
    public static SuppressionLevel LevelOf(double value, Rank rank, int captaincyLevel)
    {
        double k = Resilience(rank, captaincyLevel);
        // Pinned is checked first because its threshold is the higher one. Since AddNearMiss caps
        // at 100, a resilience above about 1.43 (100/70) means near misses alone never pin.
        if (value >= PinnedThreshold * k) return SuppressionLevel.Pinned;
        if (value >= ShakenThreshold * k) return SuppressionLevel.Shaken;
        return SuppressionLevel.Calm;
    }

    /// <summary>The accrued value as a 0..1 fraction of <see cref="Max"/>.</summary>
    public static double Fraction(double value)
    {
        if (value <= 0) return 0.0;
        if (value >= Max) return 1.0;
        return value / Max;
    }
}

/// <summary>
/// Suppression per pawn, keyed by string id. When the read/add/clear
/// callbacks are set, values go through them instead of the local store.
/// </summary>
public sealed class SuppressionTracker
{
    private readonly Dictionary<string, SuppressionState> _byId =
        new Dictionary<string, SuppressionState>(StringComparer.Ordinal);

    /// <summary>Reads a pawn's suppression from outside; <c>null</c> uses the local store.</summary>
    public Func<string, double>? ReadThrough;

    /// <summary>Adds a near miss outside; <c>null</c> uses the local store.</summary>
    public Action<string, double>? AddThrough;

    /// <summary>Clears a pawn's suppression outside, used by <see cref="Relieve"/>.</summary>
    public Action<string>? ClearThrough;

    public SuppressionState? Get(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        SuppressionState? s;
        // An unknown id creates a zero entry, so merely reading through Get makes the pawn
        // tracked.
        if (!_byId.TryGetValue(id!, out s))
        {
            s = new SuppressionState();
            _byId[id!] = s;
        }
        return s;
    }

    public double ValueOf(string? id)
    {
        if (ReadThrough != null)
        {
            // A throwing reader reads as 0. ValueOf never creates a local entry.
            try { return id == null ? 0 : ReadThrough(id); }
            catch { return 0; }
        }
        SuppressionState? s;
        return (id != null && _byId.TryGetValue(id, out s)) ? s!.Value : 0;
    }

    public void AddNearMiss(string? id, double intensity)
    {
        if (AddThrough != null)
        {
            // Empty or null ids are ignored, and an exception from the outside store is swallowed.
            if (!string.IsNullOrEmpty(id))
            {
                try { AddThrough(id!, intensity); } catch { }
            }
            return;
        }
        SuppressionState? s = Get(id);
        if (s != null) SuppressionPolicy.AddNearMiss(s, intensity);
    }

    public void DecayAll(double dt) => DecayAll(dt, null);

    /// <summary>
    /// Decays every tracked pawn, with each one's rate scaled by
    /// <paramref name="rateMult"/> over its id. A non-positive or failing
    /// multiplier reads as 1.0. Pawns that reach zero are dropped.
    /// </summary>
    public void DecayAll(double dt, Func<string, double>? rateMult)
    {
        if (dt <= 0 || _byId.Count == 0) return;
        List<string>? clear = null;
        // The keys are copied and removals deferred, so the map is not changed while it is being
        // walked.
        var ids = new List<string>(_byId.Keys);
        for (int i = 0; i < ids.Count; i++)
        {
            SuppressionState s = _byId[ids[i]];
            double mult = 1.0;
            if (rateMult != null)
            {
                try { mult = rateMult(ids[i]); } catch { mult = 1.0; }
                // The negated test also turns NaN into 1.0. For example, dt 0.5 with a multiplier
                // of 2 decays 8.
                if (!(mult > 0)) mult = 1.0;
            }
            // Only the local store decays here. Values held behind ReadThrough are not touched.
            SuppressionPolicy.Decay(s, dt * mult);
            if (s.Value <= 0) (clear ?? (clear = new List<string>())).Add(ids[i]);
        }
        if (clear != null)
            for (int i = 0; i < clear.Count; i++) _byId.Remove(clear[i]);
    }

    public SuppressionLevel LevelOf(string? id, Rank rank, int captaincyLevel)
        => SuppressionPolicy.LevelOf(ValueOf(id), rank, captaincyLevel);

    public double FractionOf(string? id)
        => SuppressionPolicy.Fraction(ValueOf(id));

    public void Clear() => _byId.Clear();

    /// <summary>
    /// Relieves one pawn's accrued suppression outright — through
    /// <see cref="ClearThrough"/> when reads go outside, else from the local store.
    /// </summary>
    public void Relieve(string? id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // This branches on ReadThrough, not ClearThrough. When reads go outside, the local entry
        // is left as it is.
        if (ReadThrough != null)
        {
            try { ClearThrough?.Invoke(id!); } catch { }
            return;
        }
        _byId.Remove(id!);
    }

    /// <summary>The number of pawns currently tracked.</summary>
    public int TrackedCount => _byId.Count;
}
