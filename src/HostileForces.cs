/*
 * Models an enemy detachment as a map of member states keyed by id with ordinal comparison, plus
 * an officer id and a second-in-command id. Deaths feed casualty and commander state into a morale
 * context. ResolveBreakChecks uses that context to roll each eligible member into fleeing, berserk
 * or holding. The engine is not touched: the caller supplies ids, veterancy and the roll for each
 * member.
 */
using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// One member of an enemy detachment, in evaluator terms.
    /// </summary>
    public sealed class HostileMemberState
    {
        /// <summary>
        /// Key in the member map; Add overwrites any earlier state that has the same id.
        /// </summary>
        public string Id;
        public double Veterancy01;
        public bool IsGuard;
        public bool Dead;
        public bool Fleeing;
        public bool Berserk;
    }

    /// <summary>
    /// A hostile detachment (officer + subordinates) and its breaking state.
    /// Holds no engine reference — the caller supplies member states and a roll source.
    /// </summary>
    public sealed class HostileForce
    {
        private readonly Dictionary<string, HostileMemberState> _members = new Dictionary<string, HostileMemberState>(StringComparer.Ordinal);
        /// <summary>
        /// Passed to each break check, both when computing the chance and when resolving the roll.
        /// </summary>
        public OfficerRuleset Rules = new OfficerRuleset();
        public string OfficerId;
        public string SecondId;
        public int Tier;
        public string BossName;
        public ColoursState Colours;

        public IReadOnlyCollection<HostileMemberState> Members { get { return _members.Values; } }

        public int Total { get { return _members.Count; } }

        /// <summary>
        /// Returns null and stores nothing for an empty id. Re-adding an existing id replaces its
        /// state and clears the dead, fleeing and berserk flags.
        /// </summary>
        public HostileMemberState Add(string id, double veterancy01, bool isGuard)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            var s = new HostileMemberState { Id = id, Veterancy01 = Clamp01(veterancy01), IsGuard = isGuard };
            _members[id] = s;
            return s;
        }

        public void SetOfficer(string id, double veterancy01)
        {
            OfficerId = id;
            Add(id, veterancy01, false);
        }

        /// <summary>
        /// The second-in-command is stored as a guard, while the officer is not.
        /// </summary>
        public void SetSecond(string id, double veterancy01)
        {
            SecondId = id;
            Add(id, veterancy01, true);
        }

        public void MarkDead(string id)
        {
            HostileMemberState s;
            if (id != null && _members.TryGetValue(id, out s))
            {
                s.Dead = true;
            }
        }

        public int DeadCount
        {
            // Counted anew on every read.
            get { var n = 0; foreach (var s in _members.Values) if (s.Dead) n++; return n; }
        }

        public int AliveCount { get { return _members.Count - DeadCount; } }

        public bool OfficerAlive { get { return IsAlive(OfficerId); } }
        public bool SecondAlive { get { return IsAlive(SecondId); } }

        /// <summary>
        /// For example, 3 dead out of 12 gives 0.25; an empty force gives 0.
        /// </summary>
        public double CasualtyFraction
        {
            get { return _members.Count > 0 ? (double)DeadCount / _members.Count : 0.0; }
        }

        public MoraleContext Context()
        {
            return new MoraleContext(OfficerAlive, SecondAlive, CasualtyFraction, Colours);
        }

        /// <summary>
        /// Command passes to the second only while the officer is dead, and becomes null once both
        /// are dead.
        /// </summary>
        public string CurrentCommanderId()
        {
            if (OfficerAlive) return OfficerId;
            if (SecondAlive) return SecondId;
            return null;
        }

        /// <summary>
        /// Resolve a morale check for every non-dead, non-fleeing, non-commander member against current force state.
        /// A routed member skips its check this cycle. rollFor(id) returns this cycle's 0..1 roll.
        /// </summary>
        public BreakSweep ResolveBreakChecks(Func<string, double> rollFor)
        {
            var sweep = new BreakSweep();
            if (rollFor == null)
            {
                return sweep;
            }
            // The context and the commander are taken once, before the loop, so flights during
            // this sweep do not change anyone else's odds until the next call.
            var ctx = Context();
            var commanderId = CurrentCommanderId();
            foreach (var s in _members.Values)
            {
                // Berserk members are not skipped, so a later sweep can still make them flee.
                if (s.Dead || s.Fleeing || s.Id == commanderId)
                {
                    continue;
                }
                sweep.Checked++;
                var chance = BreakCheck.Chance(ctx, s.Veterancy01, s.IsGuard, Rules);
                var outcome = BreakCheck.Resolve(chance, rollFor(s.Id), Rules);
                if (outcome == BreakOutcome.Flee)
                {
                    s.Fleeing = true;
                    sweep.Fled++;
                }
                else if (outcome == BreakOutcome.Berserk)
                {
                    s.Berserk = true;
                    sweep.Berserked++;
                }
                else
                {
                    sweep.Held++;
                }
            }
            return sweep;
        }

        private bool IsAlive(string id)
        {
            HostileMemberState s;
            return id != null && _members.TryGetValue(id, out s) && !s.Dead;
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
