using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Godot;

namespace RankAndFile;

/// <summary>
/// The aura driver. Each scan polls every player pawn, resolves which drafted
/// pawns sit inside a drafted captain's command aura, keeps the under-command
/// and perk-aura traits in sync, and periodically refreshes the presence moods.
/// Failures degrade to a logged no-op.
/// </summary>
public sealed class AuraDriver
{
    private readonly CaptainRegistry _registry;
    /// <summary>
    /// Set to true before the sweep runs, so a sweep that throws is not retried on later scans.
    /// </summary>
    private bool _swept;   // one-shot at the first scan; see SweepSavedAuraTraits

    /// <summary>Pawn ids holding the under-command trait after the previous scan.</summary>
    private readonly HashSet<string> _auraUnion = new HashSet<string>();
    // (pawn id → set of perk-aura trait dec names) currently applied.
    private readonly Dictionary<string, HashSet<string>> _perkShares = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

    /// <summary>The in-game-second anchor for the last presence refresh (NaN until the first).</summary>
    private double _lastPresenceAt = double.NaN;
    private const double PresenceRefreshFraction = 0.5;
    private const double PresenceMoodHours = MoodPolicy.PresenceRefreshHours;
    private const double LossMoodHours = MoodPolicy.LossDurationHours;
    private const string ChainOfCommandMoodDec = MoodPolicy.ChainOfCommandDec;

    public AuraDriver(CaptainRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>Poll aura state for every player pawn and keep traits in sync.</summary>
    public void Scan()
    {
        try
        {
            if (!_swept)
            {
                _swept = true;
                SweepSavedAuraTraits();
            }
            // Read before the early return so the refresh anchor advances even on scans that do
            // nothing else.
            bool presenceDue = PresenceDue();
            bool draftedNow = AnyPlayerDrafted();
            // Skipping is safe only when nothing is drafted and no traits are held. Otherwise the
            // scan must run so the Leave diffs can strip stale traits.
            if (!draftedNow && _auraUnion.Count == 0 && _perkShares.Count == 0 && !presenceDue)
                return;   // nothing drafted, nothing applied, no refresh due

            // Undrafted pawns are mapped too, so traits can still be removed from a pawn who was
            // just undrafted.
            var byId = new Dictionary<string, Human>(StringComparer.Ordinal);
            var members = new List<AuraCandidate>();
            foreach (var h in RankAndFileMod.PlayerHumans())
            {
                var id = RankAndFileMod.IdOf(h);
                if (id == null) continue;
                byId[id] = h;
                if (draftedNow && IsDrafted(h))
                    members.Add(new AuraCandidate(id, ToPos(h.PositionWorld)));
            }

            var desired = new HashSet<string>(StringComparer.Ordinal);
            // (captain, influenced pawn ids) for every drafted captain with an aura.
            var auras = new List<(CaptainRecord Rec, IEnumerable<string> Inside)>();
            // Rank and presence come from every living captain, drafted or not. Only the aura
            // needs the captain to be drafted.
            Rank topRank = Rank.None;   // highest rank of a living captain
            bool anyListed = false;     // a living captain is present
            foreach (var rec in _registry.All)
            {
                // A captain whose pawn is not among the player humans counts as not living and is
                // ignored here.
                if (rec.AgentId == null || !byId.TryGetValue(rec.AgentId, out var h)) continue;
                anyListed = true;
                if (RankInfo.Order(rec.Rank) > RankInfo.Order(topRank)) topRank = rec.Rank;

                // A drafted captain who is not retraining projects his aura.
                if (!draftedNow || !IsDrafted(h) || PerkRespec.IsRetraining(rec, RankAndFileMod.GameClockSeconds()))
                    continue;
                var spec = AuraSpecs.For(rec);
                // An unranked captain has zero radius and adds nothing to the desired set or to
                // the perk auras.
                if (spec.Radius <= 0.0) continue;
                var memberIds = StandardField.Members(
                    rec.AgentId, ToPos(h.PositionWorld), spec.Radius,
                    StructureAdapter.StandardsForOfficer(rec.AgentId), members, StructureAdapter.IsMast).ToList();
                desired.UnionWith(memberIds);
                auras.Add((rec, memberIds));
            }

            // The union over all captains is diffed, so a pawn moving between two overlapping
            // auras keeps the trait and is not re-applied.
            var result = AuraField.Diff(desired, _auraUnion);
            foreach (var id in result.Enter)
            {
                if (byId.TryGetValue(id, out var h)) RankAndFileMod.ApplyTrait(h, AuraSpecs.UnderCommandDec);
            }
            foreach (var id in result.Leave)
            {
                if (byId.TryGetValue(id, out var h)) RemoveTrait(h, AuraSpecs.UnderCommandDec);
            }
            // Applied state is replaced by desired, even for ids whose pawn was missing, so the
            // next diff compares against what was intended.
            _auraUnion.Clear();
            _auraUnion.UnionWith(desired);

            // Perk auras: each influenced pawn receives the perks of the captain governing him.
            var perkDesired = PerkAura.Desired(auras, pid => _registry.TryGet(pid, out var cr) ? cr : null);
            var pdiff = PerkAura.Diff(perkDesired, _perkShares);
            foreach (var rem in pdiff.RemoveList)
                if (byId.TryGetValue(rem.Item1, out var h)) RemoveTrait(h, rem.Item2);
            foreach (var add in pdiff.AddList)
                if (byId.TryGetValue(add.Item1, out var h)) RankAndFileMod.ApplyTrait(h, add.Item2);
            // Held state is rebuilt as copies so later edits to perkDesired cannot alter it.
            _perkShares.Clear();
            foreach (var kv in perkDesired)
            {
                _perkShares[kv.Key] = new HashSet<string>(kv.Value, StringComparer.Ordinal);
            }

            // Presence mood: while a living captain is present, the colony gets the
            // mood of the highest rank, refreshed once per refresh window.
            if (anyListed && presenceDue)
            {
                // A null dec for the top rank means that rank grants no presence mood.
                string decName = MoodPolicy.PresenceDecFor(topRank);
                if (decName != null)
                    foreach (var kv in byId)
                        ApplyMood(kv.Value, decName, PresenceMoodHours);
            }
            if (presenceDue && _registry != null && _registry.HasDedicatedDrillMaster())
                foreach (var kv in byId)
                    ApplyMood(kv.Value, ChainOfCommandMoodDec, PresenceMoodHours);
        }
        catch (Exception ex)
        {
            Log.Warn($"[aura] scan failed (non-fatal): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Consume a captain-loss event. Maps the captain's rank to a loss mood,
    /// applies it to every colonist (bonded mourners via
    /// <paramref name="isBondedMourner"/>), then removes the record.
    /// </summary>
    /// <param name="succeeded">
    /// True when an aide took over the command; the loss rank is then derived by
    /// the succession policy, and a null result means the colony grieves nothing.
    /// </param>
    public void OnCaptainLost(string captainId, bool succeeded,
        Func<string, bool> isBondedMourner)
    {
        try
        {
            // An unknown id is ignored, so a repeated loss event for the same captain does
            // nothing.
            if (!_registry.TryGet(captainId, out var rec)) return;
            var lossRank = SuccessionPolicy.EffectiveLossRank(rec.Rank, succeeded);
            // A null loss rank removes the record and applies no mood.
            if (lossRank == null)
            {
                _registry.Remove(captainId);
                Log.Info($"[aura] {rec.Rank} lost, but an aide took over — the colony carries no loss.");
                return;
            }

            if (isBondedMourner == null)
                Log.Warn("[aura] no bonding predicate supplied — grieving everyone as unbonded.");

            int bonded = 0, unbonded = 0;
            foreach (var h in RankAndFileMod.PlayerHumans())
            {
                var hid = RankAndFileMod.IdOf(h);
                // An empty id or a missing predicate counts the pawn as unbonded.
                bool isBonded = !string.IsNullOrEmpty(hid) && isBondedMourner != null && isBondedMourner(hid);
                string decName = MoodPolicy.LossDecFor(lossRank.Value, isBonded);
                if (decName != null)
                {
                    ApplyMood(h, decName, LossMoodHours);
                    if (isBonded) bonded++; else unbonded++;
                }
            }
            // The record is removed only after the moods are applied, because the moods need its
            // rank.
            _registry.Remove(captainId);   // don't let loss state linger
            Log.Info($"[aura] captain lost ({rec.Rank}{(succeeded ? $", succeeded — grieved as {lossRank.Value}" : "")}) — {unbonded} colonist(s) mourning, {bonded} who served with them.");
        }
        catch (Exception ex)
        {
            Log.Warn($"[aura] loss handling failed: {ex.Message}");
        }
    }

    /// <summary>
    /// In-game-second gate for the presence refresh. The first reading, and any
    /// reading that goes backward (a reload), re-anchors and is due at once.
    /// </summary>
    private bool PresenceDue()
    {
        double now = RankAndFileMod.GameClockSeconds();
        // A NaN clock leaves the anchor untouched, so the first readable second still counts as a
        // first reading.
        if (double.IsNaN(now))
            return false;   // clock unreadable: skip (next scan retries)
        // A clock that goes backward re-anchors, otherwise a reload would wait out the old gap.
        if (double.IsNaN(_lastPresenceAt) || now < _lastPresenceAt)
        {
            _lastPresenceAt = now;
            return true;
        }
        // Anchor 1000 makes 1399 not due and 1400 due, after which the anchor moves to 1400.
        if (now - _lastPresenceAt < PresenceRefreshGameSeconds)
            return false;
        _lastPresenceAt = now;
        return true;
    }

    /// <summary>Is any player pawn drafted?</summary>
    private static bool AnyPlayerDrafted()
    {
        try
        {
            foreach (var h in RankAndFileMod.PlayerHumans())
                if (IsDrafted(h)) return true;
        }
        catch { /* treated as nobody drafted */ }
        return false;
    }

    private static bool IsDrafted(Human h)
    {
        try
        {
            return h?.Combat is CombatSettings cs && cs.IsDrafted;
        }
        catch { return false; }
    }

    /// <summary>
    /// Removes the under-command and perk-aura traits a save carried in; runs once
    /// at the first scan so the scan's diff re-applies whatever is actually in range.
    /// </summary>
    private void SweepSavedAuraTraits()
    {
        try
        {
            int swept = 0;
            foreach (var h in RankAndFileMod.PlayerHumans())
            {
                if (h?.Traits == null) continue;
                // Iterates over a copy because RemoveTrait changes the trait collection during the
                // loop.
                foreach (var td in new List<TraitDec>(h.Traits.GetAllTraits()))
                {
                    string name = td?.DecName;
                    if (name == null) continue;
                    if (name == AuraSpecs.UnderCommandDec
                        || name.StartsWith("RankAndFile_PerkAura_", StringComparison.Ordinal))
                    {
                        RemoveTrait(h, name);
                        swept++;
                    }
                }
            }
            if (swept > 0)
                Log.Info($"[aura] cleared {swept} aura trait(s) a save carried in; the next scan re-applies whatever is in range.");
        }
        catch (Exception ex) { Log.Warn($"[aura] saved-trait sweep skipped: {ex.Message}"); }
    }

    private static Pos ToPos(Godot.Vector3 v) => new Pos(v.X, v.Y, v.Z);

    /// <summary>Removes a trait from the pawn if it holds it, then recalculates stats.</summary>
    private static void RemoveTrait(Human pawn, string traitDecName)
    {
        try
        {
            // A dec name with no database entry is skipped quietly.
            var dec = Dec.Database<TraitDec>.Get(traitDecName);
            if (dec == null) return;
            var traits = pawn.Traits;
            if (traits != null && traits.HasTrait(dec))
            {
                traits.RemoveTrait(dec);
                // Stats are recalculated only when a trait was actually removed.
                pawn.Stats?.Recalculate();
            }
        }
        catch (Exception ex) { Log.Warn($"[aura] remove trait skipped: {ex.Message}"); }
    }

    /// <summary>Adds a timed mood effect through the pawn's mood tracker.</summary>
    private static void ApplyMood(Human pawn, string moodDecName, double durationHours)
    {
        try
        {
            var dec = Dec.Database<MoodEffectDec>.Get(moodDecName);
            if (dec == null)
            {
                Log.Info($"mood dec '{moodDecName}' not authored yet — skipping.");
                return;
            }
            var mood = pawn.Mood;
            if (mood == null) return;
            // The hours are passed as float, so very long durations lose precision.
            mood.AddTimedMoodEffect(dec, (float)durationHours);
        }
        catch (Exception ex) { Log.Warn($"[aura] mood apply skipped: {ex.Message}"); }
    }

    private static readonly double PresenceRefreshGameSeconds = 400.0;
}
