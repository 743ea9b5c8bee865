using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RankAndFile
{
    /// <summary>
    /// SquadRoster — pure, the player's named groups. Zero Unity/Godot imports: the host owns
    /// membership side effects at the boundary, this class owns who is in what, who leads, and which order stance the
    /// squad takes — and it round-trips exactly.
    /// </summary>
    public sealed class SquadRoster
    {
        /// <summary>
        /// Written as the first line of every save; Deserialize returns an empty roster unless the
        /// first line, trimmed, equals this exactly, so changing it orphans every existing save.
        /// </summary>
        public const string Header = "rankandfile.squads.v1";
        /// <summary>
        /// Field separator between columns of one record. Clean strips it from free-text fields,
        /// since a stray one would shift every later column on load.
        /// </summary>
        private const char SqFS = '\u001F';
        private const char SqRS = '\u001E';

        private readonly Dictionary<string, SquadRecord> _byId = new Dictionary<string, SquadRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse index pawn → squad id. It must mirror every MemberIds list exactly; AddMember,
        /// RemoveMember and Disband update both sides together, and that is what keeps a pawn in at
        /// most one squad.
        /// </summary>
        private readonly Dictionary<string, string> _squadOfPawn = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Next id suffix to mint. Deserialize resets it to one past the highest "sqN" loaded, so a
        /// new squad never reuses a saved id.
        /// </summary>
        private int _seq = 1;

        public IReadOnlyCollection<SquadRecord> All { get { return _byId.Values; } }
        public int Count { get { return _byId.Count; } }

        public bool TryGet(string squadId, out SquadRecord rec) { return _byId.TryGetValue(squadId ?? "", out rec); }

        /// <summary>The squad a pawn is in, or null when it's in none ("ungrouped" is not a squad).</summary>
        public SquadRecord SquadOf(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return null;
            string sid;
            if (!_squadOfPawn.TryGetValue(pawnId, out sid)) return null;
            SquadRecord rec; _byId.TryGetValue(sid, out rec);
            return rec;
        }

        public SquadRecord Get(string squadId)
        {
            SquadRecord rec;
            return _byId.TryGetValue(squadId ?? "", out rec) ? rec : null;
        }

        /// <summary>The squad bound to hotkey +1..+10 (10 = Ctrl+0), or null. There is at most one — Bind steals the key.</summary>
        public SquadRecord ByHotkey(int hotkey)
        {
            if (hotkey < 1 || hotkey > 10) return null;
            // Linear scan is enough: BindHotkey and Deserialize keep each key on at most one
            // record, so the first match is the only match.
            foreach (var kv in _byId) if (kv.Value.Hotkey == hotkey) return kv.Value;
            return null;
        }

        /// <summary>Mint a new squad id ("sq1", "sq2", …) around an existing display name.</summary>
        public SquadRecord Create(string name)
        {
            string id = "sq" + _seq.ToString(CultureInfo.InvariantCulture);
            _seq++;
            // A null or empty name falls back to the id, so a squad always has a non-empty display
            // name.
            var rec = new SquadRecord(id, string.IsNullOrEmpty(name) ? id : name);
            _byId[id] = rec;
            return rec;
        }

        public bool Rename(string squadId, string name)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            rec.Name = string.IsNullOrEmpty(name) ? rec.Id : name;
            return true;
        }

        /// <summary>Disband: removes the squad and frees every member. Returning members anywhere is the caller's job.</summary>
        public SquadRecord Disband(string squadId)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return null;
            foreach (var pid in rec.MemberIds) _squadOfPawn.Remove(pid);
            _byId.Remove(rec.Id);
            return rec;
        }

        /// <summary>Add a pawn to a squad. A pawn is in at most ONE squad: it is pulled out of whatever squad it was in, and
        /// when it was captain that captaincy is vacated (never handed on to a member).</summary>
        public bool AddMember(string squadId, string pawnId)
        {
            SquadRecord rec;
            if (string.IsNullOrEmpty(pawnId) || !_byId.TryGetValue(squadId ?? "", out rec)) return false;
            string from;
            if (_squadOfPawn.TryGetValue(pawnId, out from))
            {
                // Returning early here matters: falling through would call RemoveMember on this
                // very squad and vacate its captaincy on a harmless re-add.
                if (from == rec.Id) return true;          // already a member — nothing to do
                RemoveMember(pawnId);                     // leaves `from` (captaincy vacates with it)
            }
            // Order matters: the old squad is left before this one is joined, so _squadOfPawn
            // never points at two squads.
            rec.MemberIds.Add(pawnId);
            _squadOfPawn[pawnId] = rec.Id;
            return true;
        }

        /// <summary>Add under a size ceiling — a transfer never pushes a squad past the rifleman cap. Re-adding an
        /// existing member is always allowed.</summary>
        public bool AddMember(string squadId, string pawnId, int cap)
        {
            SquadRecord rec;
            if (string.IsNullOrEmpty(pawnId) || !_byId.TryGetValue(squadId ?? "", out rec)) return false;
            // Re-adding an existing member skips the cap, so a squad already over the cap can
            // still be "re-added" to. A cap of 0 or less blocks every new member.
            if (!rec.MemberIds.Contains(pawnId) && rec.MemberIds.Count >= cap) return false;
            return AddMember(squadId, pawnId);
        }

        /// <summary>Pull a pawn out of whatever squad it is in. Captaincy vacates — it is never silently inherited.</summary>
        public bool RemoveMember(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return false;
            string sid;
            if (!_squadOfPawn.TryGetValue(pawnId, out sid)) return false;
            _squadOfPawn.Remove(pawnId);
            SquadRecord rec;
            if (_byId.TryGetValue(sid, out rec))
            {
                rec.MemberIds.Remove(pawnId);
                // The captain is cleared, never handed on; SquadRosterData then reports the squad
                // as Leaderless.
                if (rec.CaptainId == pawnId) rec.CaptainId = null;
            }
            return true;
        }

        /// <summary>Set (or clear, with null) the squad's captain. The captain must be a member — naming a non-member adds
        /// them first; there is NO auto-replacement on death/removal (the roster only records who wears the role).</summary>
        public bool SetCaptain(string squadId, string pawnId)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            if (string.IsNullOrEmpty(pawnId)) { rec.CaptainId = null; return true; }
            // This moves the pawn out of any other squad first. If it was captain there, that
            // squad loses its captain.
            AddMember(rec.Id, pawnId);
            rec.CaptainId = pawnId;
            return true;
        }

        public bool SetDoctrine(string squadId, Doctrine doctrine)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            // A built-in pick always drops any attached custom doctrine. SetCustomDoctrine does
            // not touch Doctrine, so the built-in stays as the fallback.
            rec.Doctrine = doctrine;         // built-in pick ⇒ no custom doctrine attached
            rec.CustomDoctrineId = null;
            return true;
        }

        /// <summary>Attach a drill Custom, or clear it with a null/empty id to return to the built-in
        /// Doctrine baseline.</summary>
        public bool SetCustomDoctrine(string squadId, string customId)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            rec.CustomDoctrineId = string.IsNullOrEmpty(customId) ? null : customId;
            return true;
        }

        /// <summary>Player-owned unit identity. Pure label — no mechanical effect.
        /// Null/empty clears it.</summary>
        public bool SetEmblem(string squadId, string emblemKey)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            rec.Emblem = string.IsNullOrEmpty(emblemKey) ? null : emblemKey;
            return true;
        }

        /// <summary>Per-company FLAG COLOUR — the cloth and trim colours for this company. Each argument is
        /// independent (a null leaves that half untouched, an empty string clears it); other input goes through the hex
        /// cleaner. Pure label: no mechanical effect, order-safe.</summary>
        public bool SetFlagColours(string squadId, string cloth, string trim)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            if (cloth != null) rec.FlagCloth = cloth.Length == 0 ? null : EmblemRules.CleanHex(cloth);
            if (trim  != null) rec.FlagTrim  = trim.Length  == 0 ? null : EmblemRules.CleanHex(trim);
            return true;
        }

        /// <summary>Tint and trim STYLE of the company colours: the trim edge geometry, the tint scale and
        /// shift, and the tint colour. Each argument is independent (null leaves that field untouched); empty or default
        /// input clears the field back to the house default. Order-safe.</summary>
        public bool SetEmblemStyle(string squadId, string trimStyle, int? scale, int? shift, string tint)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            if (trimStyle != null) rec.TrimStyle = trimStyle.Length == 0 ? null : EmblemRules.CleanTrimStyle(trimStyle);
            // 100 and anything at or below zero both store 0, the house default. For example,
            // scale 100 → 0 and scale 250 → whatever CleanScale yields.
            if (scale.HasValue)    rec.EmblemScale = scale.Value == 100 || scale.Value <= 0
                                                   ? 0 : EmblemRules.CleanScale(scale.Value);
            if (shift.HasValue)    rec.EmblemShift = EmblemRules.CleanShift(shift.Value);
            if (tint  != null)     rec.EmblemTint  = tint.Length == 0 ? null : EmblemRules.CleanHex(tint);
            return true;
        }

        public bool SetStance(string squadId, Stance stance)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            rec.Stance = stance;
            return true;
        }

        /// <summary>The player's "leave my drill alone" switch. Pure flag — order-safe.</summary>
        public bool SetFormationOff(string squadId, bool off)
        {
            SquadRecord rec;
            if (!TryGet(squadId, out rec)) return false;
            rec.FormationOff = off;
            return true;
        }

        public bool SetFormation(string squadId, FormationShape shape)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            rec.Formation = shape;
            return true;
        }

        /// <summary>Credit one finished engagement to a squad's veterancy meter, when the policy counts it,
        /// graduating per <see cref="VeterancyPolicy"/>. Returns whether THIS call graduated it. Pure.</summary>
        public bool CreditEngagement(string squadId, bool won, bool anyMemberSurvived)
        {
            SquadRecord rec;
            if (!TryGet(squadId, out rec)) return false;
            // An engagement the policy does not count leaves Battles unchanged.
            if (!VeterancyPolicy.Counts(won, anyMemberSurvived)) return false;
            rec.Battles++;
            // Graduates gets the current IsVeteran value, so the policy can refuse to graduate
            // twice; true is returned only on the graduating call.
            if (!VeterancyPolicy.Graduates(rec.Battles, rec.IsVeteran)) return false;
            rec.IsVeteran = true;
            return true;
        }

        /// <summary>Bind a squad to a hotkey (+1..+10, 10 = Ctrl+0), or clear it with 0. The key is OWNED: binding one
        /// squad to a key another one holds displaces the other (at most one squad per key, so Ctrl+1 never ambiguates).</summary>
        public bool BindHotkey(string squadId, int hotkey)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            if (hotkey == 0) { rec.Hotkey = 0; return true; }
            if (hotkey < 1 || hotkey > 10) return false;
            foreach (var kv in _byId)
                if (kv.Value.Hotkey == hotkey && kv.Value.Id != rec.Id) kv.Value.Hotkey = 0;
            rec.Hotkey = hotkey;
            return true;
        }

        // ---------------------------------------------------------------------------------------------------------------
        // Persistence — versioned, tolerant load. mapPawnId translates stored agent ids to live pawn ids (the save's
        // identity seam); an id that doesn't resolve is simply dropped.
        // ---------------------------------------------------------------------------------------------------------------

        public string Serialize(Func<string, string> mapPawnId = null)
        {
            var sb = new StringBuilder(256);
            sb.Append(Header).Append('\n');
            foreach (var rec in _byId.Values)
            {
                // No live members, no record: an empty squad has nothing worth remembering.
                var members = new List<string>(rec.MemberIds.Count);
                foreach (var pid in rec.MemberIds)
                {
                    string sp = mapPawnId != null ? mapPawnId(pid) : pid;
                    if (!string.IsNullOrEmpty(sp)) members.Add(sp);
                }
                // A squad whose members all fail to map is skipped entirely, together with its
                // name, hotkey and colours, so it is gone after a reload.
                if (members.Count == 0) continue;
                string cap = string.IsNullOrEmpty(rec.CaptainId) ? null : rec.CaptainId;
                // A captain that maps to null or empty is written as an empty column and loads as
                // no captain.
                if (mapPawnId != null && cap != null) cap = mapPawnId(cap);
                sb.Append(rec.Id ?? "").Append(SqFS);
                sb.Append(Clean(rec.Name)).Append(SqFS);
                sb.Append(cap ?? "").Append(SqFS);
                sb.Append((int)rec.Stance).Append(SqFS);
                sb.Append((int)rec.Formation).Append(SqFS);
                sb.Append(rec.Hotkey.ToString(CultureInfo.InvariantCulture)).Append(SqFS);
                // Members are joined with SqRS inside column 6. Column order is the format: load
                // reads tail fields by fixed index, so new fields may only be appended at the end.
                for (int i = 0; i < members.Count; i++) { if (i > 0) sb.Append(SqRS); sb.Append(members[i]); }
                // Writing always emits every tail field; the version notes mark which load index
                // each one occupies (7 onward).
                sb.Append(SqFS).Append((int)rec.Doctrine);                                 // v2 tail field
                sb.Append(SqFS).Append(rec.Battles.ToString(CultureInfo.InvariantCulture)); // v3 tail
                sb.Append(SqFS).Append(rec.IsVeteran ? "1" : "0");                         // v3 tail
                sb.Append(SqFS).Append(KitToString(rec.Kit));                              // v5 tail (Kit)
                sb.Append(SqFS).Append(rec.AutoMaintain ? "1" : "0");                      // v6 tail (Auto-drill)
                sb.Append(SqFS).Append(Clean(rec.CustomDoctrineId));                       // v7 tail (the shared Doctrine)
                sb.Append(SqFS).Append(KitToString(rec.ForeignCitations));                 // v8 tail (scoping)
                sb.Append(SqFS).Append(rec.FormationOff ? "1" : "0");                      // v9 tail (player-owned)
                sb.Append(SqFS).Append(Clean(rec.Emblem));                                 // v10 tail (player-owned)
                sb.Append(SqFS).Append(Clean(rec.FlagCloth));                              // v13 tail (per-company flag cloth)
                sb.Append(SqFS).Append(Clean(rec.FlagTrim));                               // v13 tail (per-company flag trim)
                sb.Append(SqFS).Append(Clean(rec.TrimStyle));                              // v14 tail (trim edge geometry)
                sb.Append(SqFS).Append(rec.EmblemScale.ToString(CultureInfo.InvariantCulture)); // v14 tail (tint scale)
                sb.Append(SqFS).Append(rec.EmblemShift.ToString(CultureInfo.InvariantCulture)); // v14 tail (tint shift)
                sb.Append(SqFS).Append(Clean(rec.EmblemTint));                             // v14 tail (tint colour)
                sb.Append('\n');
            }
            return sb.ToString();
        }

        private static string Clean(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            var sb = new StringBuilder(v.Length);
            foreach (char c in v)                   // strip the reserved separators
                if (c != SqFS && c != SqRS && c != '\n' && c != '\r') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Tolerant load. A missing/skewed header yields an empty roster. Tail fields a record doesn't carry keep
        /// their defaults, and squad ids stay forward-compatible ("sq7" resumes after the highest loaded suffix).</summary>
        public static SquadRoster Deserialize(string blob, Func<string, string> mapPawnId = null)
        {
            var roster = new SquadRoster();
            if (string.IsNullOrEmpty(blob)) return roster;
            var lines = blob.Split('\n');
            // Any other header, older or newer, yields an empty roster rather than a partial
            // parse.
            if (lines.Length == 0 || lines[0].Trim() != Header) return roster;
            int maxSuffix = 0;
            for (int li = 1; li < lines.Length; li++)
            {
                string line = lines[li];
                if (line.Length == 0) continue;
                var cols = line.Split(SqFS);
                // Fewer than six columns, or no id, drops the line; the first six are mandatory.
                if (cols.Length < 6 || string.IsNullOrEmpty(cols[0])) continue;
                string cap = cols[2].Length == 0 ? null : cols[2];
                if (mapPawnId != null && cap != null) cap = mapPawnId(cap);
                var rec = new SquadRecord
                {
                    Id = cols[0],
                    Name = cols[1].Length == 0 ? cols[0] : cols[1],
                    CaptainId = string.IsNullOrEmpty(cap) ? null : cap,
                    Stance = ParseStance(cols[3]),
                    Formation = ParseFormation(cols[4]),
                    Hotkey = ClampHotkey(ParseInt(cols[5]))
                };
                if (cols.Length >= 8) rec.Doctrine = DoctrineCatalog.Parse(ParseInt(cols[7]));
                if (cols.Length >= 9) { int b = ParseInt(cols[8]); rec.Battles = b < 0 ? 0 : b; }  // v3 tail
                if (cols.Length >= 10) rec.IsVeteran = cols[9] == "1";                             // v3 tail
                if (cols.Length >= 11) KitFromString(cols[10], rec.Kit);                           // v5 tail (Kit)
                if (cols.Length >= 12) rec.AutoMaintain = cols[11] == "1";                         // v6 tail (Auto-drill)
                if (cols.Length >= 13 && cols[12].Length > 0) rec.CustomDoctrineId = cols[12];     // v7 tail (the shared Doctrine)
                // An empty key cannot come out of KitFromString, so this Remove only guards
                // against an entry already in the dictionary.
                if (cols.Length >= 14) { KitFromString(cols[13], rec.ForeignCitations); rec.ForeignCitations.Remove(""); }   // v8 tail (scoping)
                if (cols.Length >= 15) rec.FormationOff = cols[14] == "1";                          // v9 tail (player-owned flag)
                if (cols.Length >= 16 && cols[15].Length > 0) rec.Emblem = cols[15];                // v10 tail (player-owned identity)
                if (cols.Length >= 17) rec.FlagCloth = EmblemRules.CleanHex(cols[16]);              // v13 tail (per-company cloth override)
                if (cols.Length >= 18) rec.FlagTrim  = EmblemRules.CleanHex(cols[17]);              // v13 tail (per-company trim override)
                if (cols.Length >= 19 && cols[18].Length > 0) rec.TrimStyle = EmblemRules.CleanTrimStyle(cols[18]);   // v14 tail
                // Load mirrors SetEmblemStyle for non-positive values (→ 0). Unlike
                // SetEmblemStyle, a stored 100 is passed to CleanScale rather than forced to 0.
                if (cols.Length >= 20) { int es = ParseInt(cols[19]); rec.EmblemScale = es <= 0 ? 0 : EmblemRules.CleanScale(es); }   // v14 tail — 0 = house default
                if (cols.Length >= 21)rec.EmblemShift = EmblemRules.CleanShift(ParseInt(cols[20]));// v14 tail
                if (cols.Length >= 22)rec.EmblemTint = EmblemRules.CleanHex(cols[21]);              // v14 tail
                if (cols.Length >= 7 && cols[6].Length > 0)
                {
                    var ids = cols[6].Split(SqRS);
                    foreach (var id in ids)
                    {
                        if (id.Length == 0) continue;
                        string sp = mapPawnId != null ? mapPawnId(id) : id;
                        // First claim wins: a pawn listed in an earlier record keeps that
                        // membership, and later records skip it, keeping the one-squad-per-pawn
                        // rule.
                        if (string.IsNullOrEmpty(sp) || roster._squadOfPawn.ContainsKey(sp)) continue;
                        rec.MemberIds.Add(sp);
                        roster._squadOfPawn[sp] = rec.Id;
                    }
                }
                // Members are loaded before this check on purpose, so a captain who is in this
                // record's own member list is recognised as already belonging here.
                if (!string.IsNullOrEmpty(rec.CaptainId) && !roster._squadOfPawn.ContainsKey(rec.CaptainId))
                {
                    rec.MemberIds.Add(rec.CaptainId);                       // captain always belongs to its own squad
                    roster._squadOfPawn[rec.CaptainId] = rec.Id;
                }
                else if (!string.IsNullOrEmpty(rec.CaptainId) && roster._squadOfPawn[rec.CaptainId] != rec.Id)
                    rec.CaptainId = null;                                    // captain already a member of another squad
                // A duplicate id on a later line replaces the earlier record in _byId. Pawns it
                // already claimed still point at that id in _squadOfPawn.
                roster._byId[rec.Id] = rec;
                int suffix = SeqSuffix(rec.Id);
                if (suffix > maxSuffix) maxSuffix = suffix;
            }
            // Hotkeys are owned by at most one record: a doubly-claimed key (hand-edited file) is cleared on the
            // later record rather than left ambiguous — never corrupt, just unbound.
            var boundKeys = new HashSet<int>();
            // Dictionary order follows insertion, i.e. file order here, so the earlier line keeps
            // a contested key.
            foreach (var rec in roster._byId.Values)
                if (rec.Hotkey != 0 && !boundKeys.Add(rec.Hotkey)) rec.Hotkey = 0;
            // Ids that are not "sqN" count as 0, so a roster of only such ids restarts at sq1.
            roster._seq = maxSuffix + 1;
            return roster;
        }

        /// <summary>The numeric tail of a squad id ("sq12" → 12); 0 for anything else.</summary>
        private static int SeqSuffix(string id)
        {
            // Only the exact lowercase prefix "sq" counts. The remainder goes through
            // int.TryParse, so "sq-3" gives -3, which never raises maxSuffix.
            if (id == null || id.Length < 3 || id[0] != 's' || id[1] != 'q') return 0;
            int n;
            return int.TryParse(id.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        /// <summary>
        /// Out-of-range numbers fall back to Hold or Line instead of casting to an undefined enum
        /// value. The bounds must track the enum sizes.
        /// </summary>
        private static Stance ParseStance(string s) { int v = ParseInt(s); return v < 0 || v > 5 ? Stance.Hold : (Stance)v; }
        private static FormationShape ParseFormation(string s) { int v = ParseInt(s); return v < 0 || v > 3 ? FormationShape.Line : (FormationShape)v; }

        /// <summary>The per-Kit org table flattened for the save: "defId=target;defId=target", entries sorted by ordinal string
        /// compare (stable across a round-trip), -1 written as "all". Zero entries are left out.</summary>
        internal static string KitToString(IDictionary<string, int> kit)
        {
            if (kit == null || kit.Count == 0) return "";
            var keys = new List<string>();
            // -1 means "all". Other negative values are written out, but KitFromString drops them
            // on load; zero is never written.
            foreach (var kv in kit) if (!string.IsNullOrEmpty(kv.Key) && kv.Value != 0) keys.Add(kv.Key + "=" + (kv.Value == SquadRecord.KitAll
                                                                                                               ? "all" : kv.Value.ToString(CultureInfo.InvariantCulture)));
            // Sorting makes the output independent of dictionary order, so identical kits
            // serialise to identical text.
            keys.Sort(StringComparer.Ordinal);
            return string.Join(";", keys);
        }

        internal static void KitFromString(string raw, IDictionary<string, int> into)
        {
            if (string.IsNullOrEmpty(raw) || into == null) return;
            foreach (var pair in raw.Split(';'))
            {
                int eq = pair.IndexOf('=');
                // An entry with no '=' or an empty key is skipped; on a duplicate key the later
                // entry wins.
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq);
                string v = pair.Substring(eq + 1);
                // Unparsable targets parse as 0 and are dropped with the zeros and negatives.
                int target = v == "all" ? SquadRecord.KitAll : ParseInt(v);
                if (target == SquadRecord.KitAll || target > 0) into[key] = target;
            }
        }

        /// <summary>
        /// Any stored value outside 1..10 loads as unbound.
        /// </summary>
        private static int ClampHotkey(int v) { return v < 1 || v > 10 ? 0 : v; }
        private static int ParseInt(string s)
        {
            int v;
            // Null, blank or malformed text parses as 0; callers rely on 0 as their "absent"
            // value.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
