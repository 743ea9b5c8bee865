/*
 * Runs officers' tactics. It keeps one cooldown set per agent id and advances command, cooldowns
 * and the rally boost on each tick. TryCast checks, in order, that the agent is a registered
 * officer, that the tactic exists in the catalog, TacticEngine.CheckCast, and the optional Effect
 * hook. Only then does TacticEngine.TryCast run, followed by the XP grant, the rally start and
 * OnCast. Prune removes cooldown sets for agents that are no longer officers.
 */
using System;
using System.Collections.Generic;

namespace RankAndFile
{
    public sealed class CommandDriver
    {
        readonly CaptainRegistry _registry;
        readonly Dictionary<string, CooldownSet> _cooldowns = new Dictionary<string, CooldownSet>(StringComparer.Ordinal);
        public readonly RallyBoost Rally = new RallyBoost();

        /// <summary>
        /// Called only after a successful cast; an exception from it is logged and the cast still
        /// counts as a success.
        /// </summary>
        public Action<string, TacticDef> OnCast;

        /// <summary>
        /// Returning null lets the cast go on; any other string refuses it with that text. An
        /// exception becomes a refusal such as "Rally failed: ...". Because it runs before
        /// TacticEngine.TryCast, a refused cast grants no XP.
        /// </summary>
        public Func<string, TacticDef, string> Effect;

        public CommandDriver(CaptainRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// Creates the set lazily on first use; a null or empty id gets null and nothing is stored.
        /// </summary>
        public CooldownSet CooldownsFor(string agentId)
        {
            if (string.IsNullOrEmpty(agentId)) return null;
            CooldownSet set;
            if (!_cooldowns.TryGetValue(agentId, out set))
            {
                set = new CooldownSet();
                _cooldowns[agentId] = set;
            }
            return set;
        }

        public void Tick(double dtSeconds, bool inCombat, bool hqPresent)
        {
            // Zero or negative time steps are ignored. An exception is logged and skips the
            // remaining steps of that tick.
            if (dtSeconds <= 0d) return;
            try
            {
                foreach (CaptainRecord record in _registry.All)
                    TacticEngine.CommandTick(record, dtSeconds, inCombat, hqPresent);

                foreach (KeyValuePair<string, CooldownSet> pair in _cooldowns)
                    pair.Value.Advance(dtSeconds);

                Rally.Tick(dtSeconds);
            }
            catch (Exception ex)
            {
                Log.Warn("[command] tick failed (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public TacticResult TryCast(string agentId, string tacticId)
        {
            try
            {
                CaptainRecord record;
                if (!_registry.TryGet(agentId, out record))
                    return TacticResult.Fail(TacticStatus.NotOfficer, "not an officer");

                TacticDef def = TacticCatalog.Get(tacticId);
                if (def == null)
                    return TacticResult.Fail(TacticStatus.UnknownTactic, "unknown tactic");

                // Checked before the Effect hook, so a cast refused here never triggers the
                // effect.
                TacticResult refused = TacticEngine.CheckCast(record, def, CooldownsFor(agentId));
                if (!refused.Succeeded) return refused;

                if (Effect != null)
                {
                    string failure;
                    try { failure = Effect(agentId, def); }
                    catch (Exception ex) { failure = def.Name + " failed: " + ex.Message; }
                    if (failure != null)
                        return TacticResult.Fail(TacticStatus.Refused, failure);
                }

                double xp;
                TacticResult result = TacticEngine.TryCast(record, def, CooldownsFor(agentId), out xp);
                if (result.Succeeded && xp > 0d) _registry.GrantXp(agentId, xp);

                // The rally boost starts only for the catalog's Rally tactic id.
                if (result.Succeeded && def.Id == TacticCatalog.Rally.Id) Rally.Cast(agentId);

                if (result.Succeeded && OnCast != null)
                {
                    try { OnCast(agentId, def); }
                    catch (Exception ex) { Log.Warn("[command] " + def.Name + " effect failed: " + ex.Message); }
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Warn("[command] cast failed: " + ex.Message);
                // Any unexpected exception is reported as UnknownTactic with the text "cast
                // error".
                return TacticResult.Fail(TacticStatus.UnknownTactic, "cast error");
            }
        }

        public void Prune()
        {
            if (_cooldowns.Count == 0) return;
            // Stale ids are collected first and removed afterwards, because removing entries from
            // a Dictionary while enumerating it throws.
            List<string> stale = null;
            foreach (string agentId in _cooldowns.Keys)
                if (!_registry.IsOfficer(agentId))
                    (stale ?? (stale = new List<string>())).Add(agentId);

            if (stale != null)
                for (int i = 0; i < stale.Count; i++) _cooldowns.Remove(stale[i]);
        }
    }
}
