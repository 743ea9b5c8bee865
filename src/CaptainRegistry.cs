/*
 * Keeps the colony's officer records in one dictionary keyed by agent id, and every rank, role, XP
 * and perk change goes through it. CheckPromote decides whether a rank change is allowed;
 * TryPromote runs that check before changing anything, so callers can preview a promotion without
 * side effects. Drill master, XP and perk calls look up the same records and change them in place,
 * handing the perk and respec rules to PerkEconomy and PerkRespec. Serialize and Deserialize turn
 * the whole registry into a versioned, line-based text blob and back. The blob does not include
 * the Rules object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RankAndFile
{
    public sealed class CaptainRegistry
    {
        /// <summary>
        /// Written as the first line of every blob. Deserialize compares the trimmed first line to
        /// it and returns an empty registry when they differ.
        /// </summary>
        public const string Header = "rankandfile.captains.v1";
        /// <summary>
        /// Control characters are used as separators so ordinary text ids and numbers can sit in
        /// fields without escaping.
        /// </summary>
        private const char FS = '\x1F';
        private const char RS = '\x1E';

        /// <summary>
        /// Holds at most one record per agent id, compared ordinally. Holding a record is what
        /// makes a pawn an officer here.
        /// </summary>
        private readonly Dictionary<string, CaptainRecord> _byId =
            new Dictionary<string, CaptainRecord>(StringComparer.Ordinal);

        /// <summary>
        /// Caps and gates read by CheckPromote. Deserialize does not restore it, so a loaded
        /// registry starts with a fresh RankRuleset.
        /// </summary>
        public RankRuleset Rules = new RankRuleset();

        /// <summary>
        /// A live view of the dictionary's values, not a copy, so it reflects later promotions and
        /// removals.
        /// </summary>
        public IReadOnlyCollection<CaptainRecord> All =>
            _byId.Values;

        public int Count => _byId.Count;

        // ---- Queries ----

        public bool TryGet(string agentId, out CaptainRecord rec) =>
            _byId.TryGetValue(agentId ?? "", out rec);

        /// <summary>
        /// A null id gives false rather than throwing.
        /// </summary>
        public bool IsOfficer(string agentId) => agentId != null && _byId.ContainsKey(agentId);

        /// <summary>
        /// Each of the three tier counters scans every record, so a cap check costs one pass over
        /// the registry.
        /// </summary>
        public int CountCaptainTier()
        {
            int n = 0;
            foreach (var c in _byId.Values)
                if (RankInfo.IsCaptainTier(c.Rank)) n++;
            return n;
        }

        public int CountLieutenants()
        {
            int n = 0;
            foreach (var c in _byId.Values)
                if (RankInfo.IsLieutenant(c.Rank)) n++;
            return n;
        }

        public int CountLowerTier()
        {
            int n = 0;
            foreach (var c in _byId.Values)
                if (RankInfo.IsLowerTier(c.Rank)) n++;
            return n;
        }

        // ---- Promotion ----

        /// <summary>Pure eligibility check (no mutation): level gate, research
        /// lock and rank caps.</summary>
        public PromoteResult CheckPromote(string agentId, Rank toRank, int colonists, bool captainResearchDone)
        {
            // Checks run in order: missing input, no-op, level gate, then the cap for the tier
            // being entered. The first failure is returned.
            if (string.IsNullOrEmpty(agentId)) return PromoteResult.Fail(PromoteStatus.NotFound, "no pawn selected");
            if (toRank == Rank.None) return PromoteResult.Fail(PromoteStatus.InvalidRank, "pick a rank to promote to");

            // An agent with no record counts as Rank.None and level 0, so a first promotion is
            // checked like any other.
            _byId.TryGetValue(agentId, out var cur);
            var from = cur?.Rank ?? Rank.None;
            // Moving to the same rank always succeeds, before any gate or cap is looked at.
            if (from == toRank) return PromoteResult.Ok(); // no-op

            // A cap applies only when the agent enters a tier it is not already in. Moves inside a
            // tier and demotions out of it skip the caps. Example: with a cap of 3 and three
            // captain-tier officers, a fourth promotion fails with "3/3 captains", but moving one
            // of those three to another captain-tier rank passes.
            bool upCaptain = RankInfo.IsCaptainTier(toRank) && !RankInfo.IsCaptainTier(from);
            bool upLt     = RankInfo.IsLieutenant(toRank) && !RankInfo.IsLieutenant(from);
            bool upLower  = RankInfo.IsLowerTier(toRank) && !RankInfo.IsLowerTier(from);

            // Level gates sit in front of the caps.
            if (toRank == Rank.StaffSergeant)
            {
                // The Staff Sergeant gate applies even when the rank is not a tier entry, so a
                // reassignment to it still needs the level.
                int lv = cur?.Level ?? 0;
                if (lv < Rules.StaffSergeantMinLevel)
                    return PromoteResult.Fail(PromoteStatus.LevelTooLow,
                        $"Staff Sergeant needs Captaincy level {Rules.StaffSergeantMinLevel} (now {lv})");
            }

            // Only the first matching branch is checked, in the order captain, lieutenant, lower
            // tier.
            if (upCaptain)
            {
                if (Rules.CaptainResearchGated && !captainResearchDone)
                    return PromoteResult.Fail(PromoteStatus.CaptainResearchLocked,
                        "Captain rank is locked — complete the Officer Commission research first");
                // The captain cap depends on colony size and research state. The current count
                // must be strictly below it to allow one more.
                int cap = Rules.MaxCaptains(colonists, captainResearchDone);
                if (CountCaptainTier() >= cap)
                    return PromoteResult.Fail(PromoteStatus.CaptainCapReached,
                        $"{CountCaptainTier()}/{cap} captains — grow the colony or commission a lieutenant instead");
            }
            else if (upLt)
            {
                // Lieutenants share the captain research lock and fail with the same status.
                if (Rules.CaptainResearchGated && !captainResearchDone)
                    return PromoteResult.Fail(PromoteStatus.CaptainResearchLocked,
                        "Lieutenant is a commission — complete the Officer Commission research first");
                int cap = Rules.MaxLieutenants(colonists, captainResearchDone);
                if (CountLieutenants() >= cap)
                    return PromoteResult.Fail(PromoteStatus.LieutenantCapReached,
                        $"{CountLieutenants()}/{cap} lieutenants — grow the colony");
            }
            else if (upLower)
            {
                // The lower-tier cap takes only the colony size, with no research flag.
                int cap = Rules.MaxLowerTier(colonists);
                if (CountLowerTier() >= cap)
                    return PromoteResult.Fail(PromoteStatus.LowerTierCapReached,
                        $"{CountLowerTier()}/{cap} NCOs — the lower-tier cap is full");
            }

            return PromoteResult.Ok();
        }

        /// <summary>Validate + apply. Also handles demotions.</summary>
        public PromoteResult TryPromote(string agentId, Rank toRank, int colonists, bool captainResearchDone)
        {
            // The pure check runs first, so a failure leaves the registry untouched. A passing
            // check also guarantees agentId is not null or empty.
            var check = CheckPromote(agentId, toRank, colonists, captainResearchDone);
            if (!check.Succeeded) return check;

            // A pawn without a record is added with the new rank. An existing record is changed in
            // place, which covers demotions as well.
            if (!_byId.TryGetValue(agentId, out var cur))
                _byId[agentId] = cur = new CaptainRecord(agentId, toRank);
            else
                cur.Rank = toRank;

            // Can't keep the drill-master role below sergeant — it lapses.
            if (cur.Role == Role.DrillMaster && !RankInfo.CanHoldDrillMaster(cur.Rank))
                cur.Role = Role.None;

            // Unlike the check's no-op case, this path always writes the rank, even when it is
            // unchanged.
            return PromoteResult.Ok();
        }

        /// <summary>Remove an officer's record entirely.</summary>
        public CaptainRecord Remove(string agentId)
        {
            // Returns the removed record so the caller can still read its data, or null when there
            // was none.
            if (agentId == null) return null;
            _byId.TryGetValue(agentId, out var rec);
            if (rec != null) _byId.Remove(agentId);
            return rec;
        }

        // ---- Drill master assignment (single colony-wide role) ----

        public bool TryAssignDrillMaster(string agentId, out string reason)
        {
            reason = null;
            // A null id is looked up as an empty key, so it fails as "not an officer".
            if (!_byId.TryGetValue(agentId ?? "", out var rec))
            {
                reason = "that pawn is not an officer";
                return false;
            }
            if (!RankInfo.CanHoldDrillMaster(rec.Rank))
            {
                reason = "Drill Master must be a Sergeant or above";
                return false;
            }
            // Every current holder is cleared before the new one is set, so after a successful
            // call exactly one record holds the role. If this pawn already held it, it simply
            // keeps it.
            foreach (var c in _byId.Values)
                if (c.Role == Role.DrillMaster) c.Role = Role.None;
            rec.Role = Role.DrillMaster;
            return true;
        }

        public bool ClearDrillMaster(string agentId)
        {
            // Returns false, and changes nothing, when the pawn is unknown or is not the current
            // drill master.
            if (!_byId.TryGetValue(agentId ?? "", out var rec) || rec.Role != Role.DrillMaster)
                return false;
            rec.Role = Role.None;
            return true;
        }

        public CaptainRecord DrillMaster()
        {
            // Returns the first holder found. This matters only if a loaded blob gave the role to
            // more than one record.
            foreach (var c in _byId.Values)
                if (c.Role == Role.DrillMaster) return c;
            return null;
        }

        /// <summary>True when the drill master is a lower-tier NCO.</summary>
        public bool HasDedicatedDrillMaster()
        {
            var dm = DrillMaster();
            return dm != null && RankInfo.IsLowerTier(dm.Rank);
        }

        // ---- Captaincy XP / levelling ----

        /// <summary>Grant Captaincy XP to an officer; may raise multiple levels.
        /// Unknown officer: inert. Any respec debt is paid off first — see
        /// <see cref="PerkRespec"/>.</summary>
        public XpGrant GrantXp(string agentId, double amount)
        {
            // An unknown officer gets a default XpGrant, with every field zero, and nothing
            // changes.
            if (!_byId.TryGetValue(agentId ?? "", out var rec)) return default;
            int oldLevel = rec.Level;
            int oldPoints = Leveling.PerkPointsAt(oldLevel);
            // The offer is recorded clamped at zero, before any debt is paid, so DebtPaid is
            // whatever PayDebt took from it.
            double offered = amount > 0 ? amount : 0;
            // What PayDebt returns is the XP left to bank. Example: offering 50 with PayDebt
            // returning 30 adds 30 XP and reports DebtPaid 20.
            amount = PerkRespec.PayDebt(rec, amount);
            rec.CaptaincyXp += amount > 0 ? amount : 0;
            // Level is recomputed from total XP, so one grant can skip several levels.
            // PointsGained is then the difference in perk points between the old and new level.
            rec.Level = Leveling.LevelFor(rec.CaptaincyXp);
            return new XpGrant
            {
                OldLevel = oldLevel,
                NewLevel = rec.Level,
                PointsGained = Leveling.PerkPointsAt(rec.Level) - oldPoints,
                DebtPaid = offered - (amount > 0 ? amount : 0),
            };
        }

        // ---- Perks ----

        /// <summary>Take a perk if the catalog knows it and
        /// <see cref="PerkEconomy"/> allows it. <c>taken</c> is set to the
        /// catalog node on success.</summary>
        public PerkResult TryTakePerk(string agentId, string perkId, out PerkNode taken)
        {
            taken = null;
            if (!_byId.TryGetValue(agentId ?? "", out var rec))
                return PerkResult.Fail(PerkStatus.NotFound, "not an officer");
            // The stored id is the catalog node's Id, not the raw perkId argument.
            var node = PerkCatalog.Get(perkId);
            if (node == null) return PerkResult.Fail(PerkStatus.InvalidPerk, "unknown perk");

            // Eligibility, such as points and prerequisites, is left to PerkEconomy. Its failure
            // result is passed back as is, and nothing is added.
            var check = PerkEconomy.CanTake(rec, node);
            if (!check.Succeeded) return check;

            rec.PerkIds.Add(node.Id);
            taken = node;
            return PerkResult.Ok();
        }

        /// <summary>Re-spec: retire one perk to take another — see
        /// <see cref="PerkRespec"/> for the rule.</summary>
        public RespecQuote TryRespec(string agentId, string perkId, double now, bool inFight)
        {
            // The record may be null for an unknown agent. It is still passed on, and
            // PerkRespec.Apply decides what that returns.
            _byId.TryGetValue(agentId ?? "", out var rec);
            return PerkRespec.Apply(rec, perkId, now, inFight);
        }

        // ---- Persistence ----

        /// <summary>
        /// Serialize to a save-safe string: one record per line, fields joined
        /// by the unit separator (0x1F), list items by the record separator
        /// (0x1E). <c>mapPawnId</c> lets a wrapper transform the pawn id and
        /// the aide id; a record whose pawn id maps to null or empty is dropped.
        /// </summary>
        public string Serialize(Func<string, string> mapPawnId = null)
        {
            var sb = new System.Text.StringBuilder(256);
            sb.Append(Header).Append('\n');
            foreach (var c in _byId.Values)
            {
                // A record whose id maps to null or empty is left out of the blob.
                string pid = mapPawnId != null ? mapPawnId(c.AgentId) : c.AgentId;
                if (string.IsNullOrEmpty(pid)) continue; // unmapped/dropped: don't persist garbage
                string aid = c.AideId;
                // With a mapper, an empty aide becomes null, which is written as an empty field.
                // Without a mapper, the aide is written unchanged.
                if (mapPawnId != null) aid = string.IsNullOrEmpty(c.AideId) ? null : mapPawnId(c.AideId);
                sb.Append(pid).Append(FS);
                // Rank and role are written as their integer values. Doubles use the "R"
                // round-trip format with invariant culture, so they read back exactly on any
                // locale.
                sb.Append(((int)c.Rank).ToString(CultureInfo.InvariantCulture)).Append(FS);
                sb.Append(((int)c.Role).ToString(CultureInfo.InvariantCulture)).Append(FS);
                sb.Append(c.CaptaincyXp.ToString("R", CultureInfo.InvariantCulture)).Append(FS);
                sb.Append(c.Level.ToString(CultureInfo.InvariantCulture)).Append(FS);
                sb.Append(c.SquadId ?? "").Append(FS);
                // Field 7: aide.
                sb.Append(aid ?? "").Append(FS);
                for (int i = 0; i < c.PerkIds.Count; i++)
                {
                    if (i > 0) sb.Append(RS);
                    sb.Append(c.PerkIds[i]);
                }
                sb.Append(FS); // field 8: perk list
                sb.Append(c.CommandCurrent.ToString("R", CultureInfo.InvariantCulture));
                sb.Append(FS); // field 9: command-econ current
                for (int i = 0; i < c.DeckSlots.Count; i++)
                {
                    if (i > 0) sb.Append(RS);
                    sb.Append(c.DeckSlots[i]);
                }
                sb.Append(FS); // field 10: equipped deck slots
                // Field 11 is the respec XP debt. Every record ends up with 12 fields, joined by
                // 11 separators.
                sb.Append(c.RespecXpDebt.ToString("R", CultureInfo.InvariantCulture)).Append(FS);
                sb.Append(c.RespecAt.ToString("R", CultureInfo.InvariantCulture)); // field 12
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static CaptainRegistry Deserialize(string blob, Func<string, string> mapPawnId = null)
        {
            var reg = new CaptainRegistry();
            // A null or empty blob, or one with the wrong header, gives an empty registry instead
            // of an error.
            if (string.IsNullOrEmpty(blob)) return reg;
            var lines = blob.Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header) return reg;
            for (int li = 1; li < lines.Length; li++)
            {
                var line = lines[li];
                if (line.Length == 0) continue;
                var f = line.Split(FS);
                // Lines with fewer than 7 fields or an empty id are skipped. Fields 8 to 12 are
                // optional, so records written with fewer fields still load.
                if (f.Length < 7 || string.IsNullOrEmpty(f[0])) continue;
                string pid = mapPawnId != null ? mapPawnId(f[0]) : f[0];
                // The mapper turns a saved id back into a live one. A null or empty result drops
                // the record.
                if (string.IsNullOrEmpty(pid)) continue; // unmapped link: keep nothing
                string aide = f[6].Length == 0 ? null : f[6];
                // Aide refs are mapped through the wrapper as well.
                if (mapPawnId != null && aide != null) aide = mapPawnId(aide);
                var rec = new CaptainRecord
                {
                    AgentId = pid,
                    Rank = ParseRank(f[1]),
                    Role = ParseRole(f[2]),
                    CaptaincyXp = ParseDouble(f[3]),
                    Level = ParseInt(f[4]),
                    SquadId = f[5].Length == 0 ? null : f[5],
                    AideId = aide,
                };
                // Empty list items are skipped, so an empty perk field loads as an empty list.
                if (f.Length >= 8 && f[7].Length > 0)
                    foreach (var id in f[7].Split(RS))
                        if (id.Length > 0) rec.PerkIds.Add(id);
                if (f.Length >= 9) rec.CommandCurrent = ParseDouble(f[8]);
                if (f.Length >= 10)
                    foreach (var id in f[9].Split(RS))
                        if (id.Length > 0) rec.DeckSlots.Add(id);
                // Debt and respec time are read only when both fields are present.
                if (f.Length >= 12) // shorter records keep defaults
                {
                    // Debt is clamped to zero or more, so a bad or negative value loads as 0.
                    rec.RespecXpDebt = Math.Max(0, ParseDouble(f[10]));
                    // An unparsable respec time becomes NaN, not 0 like the other numbers.
                    rec.RespecAt = double.TryParse(f[11],
                        System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var at) ? at : double.NaN;
                }
                // If two lines map to the same id, the later one overwrites the earlier.
                reg._byId[rec.AgentId] = rec;
            }
            return reg;
        }

        private static Rank ParseRank(string s)
        {
            int v = ParseInt(s);
            // Values outside 0 to 6, and unparsable text (read as 0 first), fall back as shown.
            // Out-of-range values become Rank.None.
            return (v < 0 || v > 6) ? Rank.None : (Rank)v;
        }

        private static Role ParseRole(string s)
        {
            int v = ParseInt(s);
            // Only 0 and 1 are kept. Any other value becomes Role.None.
            return (v < 0 || v > 1) ? Role.None : (Role)v;
        }

        private static int ParseInt(string s)
        {
            // Unparsable text, including an empty field, reads as 0.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static double ParseDouble(string s)
        {
            // Unparsable text, including an empty field, reads as 0.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
