using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RankAndFile
{
    /// <summary>
    /// The battlefield squads a commander assembles from the colonists he leads.
    /// A squad groups bodies under his command: <b>stance</b> (what they do while
    /// waiting), <b>captain</b> (who leads them), <b>formation</b> (how they stand),
    /// <b>doctrine</b>, <b>positions</b>, a medic, a hotkey and a flag.
    ///
    /// <para>
    /// This is the pure, injectable half of the feature. A roster holds records
    /// keyed by an opaque squad id; each record holds member ids as plain
    /// strings. It knows nothing about the game, so it tests without one.
    /// </para>
    ///
    /// <para>
    /// One source of truth, keyed by the stable squad id, saved as one blob
    /// behind one <see cref="Header"/> whose survival IS the round trip.
    /// </para>
    /// </summary>
    public sealed class SquadRoster
    {
        /// <summary>Blob header; survival of this line is the whole version check.</summary>
        public const string Header = "rankandfile.squads.v1";

        // Unit/record separators of the save blob.
        private const char FS = '\u001F';
        /// <summary>
        /// FS separates the columns of a squad line and RS separates the items inside one column
        /// (members, positions). A value that contains either character would shift every later
        /// column, which is why Clean strips them.
        /// </summary>
        private const char RS = '\u001E';

        // Squad id -> record. StringComparer.Ordinal: ids are plain
        // case-sensitive strings.
        private readonly Dictionary<string, SquadRecord> _byId =
            new Dictionary<string, SquadRecord>(StringComparer.Ordinal);

        // Reverse index: colonist id -> squad id, so SquadOf is O(1) and
        // AddMember can move a colonist already in another squad.
        private readonly Dictionary<string, string> _squadOfPawn =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // Monotonic id source. Never reused, so a stale disband cannot hit a
        // new squad.
        private int _seq = 1;

        /// <summary>Every squad in the roster.</summary>
        public IReadOnlyCollection<SquadRecord> All { get { return _byId.Values; } }

        /// <summary>How many squads the roster holds.</summary>
        public int Count { get { return _byId.Count; } }

        /// <summary>Look up the squad record with the given id. False when absent;
        /// <paramref name="rec"/> is null then.</summary>
        public bool TryGet(string squadId, out SquadRecord rec)
        {
            // A null id is looked up as "", so the call returns false instead of throwing.
            return _byId.TryGetValue(squadId ?? "", out rec);
        }

        /// <summary>The squad a colonist is in, or null when he is in none.</summary>
        public SquadRecord SquadOf(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return null;
            string sid;
            if (!_squadOfPawn.TryGetValue(pawnId, out sid)) return null;
            SquadRecord rec;
            // If the index points at an id that has no record, rec stays null and the colonist
            // counts as in no squad.
            _byId.TryGetValue(sid, out rec);
            return rec;
        }

        /// <summary>The record for <paramref name="squadId"/>, or null when
        /// absent.</summary>
        public SquadRecord Get(string squadId)
        {
            SquadRecord rec;
            return _byId.TryGetValue(squadId ?? "", out rec) ? rec : null;
        }
        
        /// <summary>The squad bound to <paramref name="hotkey"/> (1–10), or null
        /// when none.</summary>
        public SquadRecord ByHotkey(int hotkey)
        {
            // The range matches BindHotkey's. This is a linear scan, and because BindHotkey keeps
            // each key on at most one squad, the first match is the only one.
            if (hotkey < 1 || hotkey > 10) return null;
            foreach (var r in _byId.Values)
                if (r.Hotkey == hotkey) return r;
            return null;
        }
        
        /// <summary>Create an empty squad. The name is caller data and never
        /// changes the id, so two players typing the same name still get two
        /// distinct squads.</summary>
        public SquadRecord Create(string name)
        {
            // Monotonic, never reused: a stale disband cannot hit a new squad.
            string id = "sq" + _seq.ToString(CultureInfo.InvariantCulture);
            // The counter moves on after every mint. Deserialize resets it to one past the highest
            // loaded "sq" number, so ids stay unique across a reload.
            _seq++;
            // An empty name falls back to the id, so the fourth squad created unnamed is called
            // "sq4".
            var rec = new SquadRecord(id, string.IsNullOrEmpty(name) ? id : name);
            _byId[id] = rec;
            return rec;
        }

        /// <summary>Rename a squad; false when it does not exist.</summary>
        public bool Rename(string squadId, string name)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            // This uses the same id fallback as Create, so a squad never has an empty name.
            rec.Name = string.IsNullOrEmpty(name) ? rec.Id : name;
            return true;
        }

        /// <summary>Disband a squad: its members go ungrouped. Returns the record
        /// as it was (null when absent).</summary>
        public SquadRecord Disband(string squadId)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return null;
            // The reverse-index entries are dropped before the record so that SquadOf reports
            // these colonists as ungrouped. The returned record still lists its MemberIds.
            foreach (string pid in rec.MemberIds) _squadOfPawn.Remove(pid);
            _byId.Remove(rec.Id);
            return rec;
        }

        /// <summary>Add a colonist to a squad. A colonist already in another
        /// squad is moved. False only when the squad does not exist or the pawn
        /// id is empty. Capacity is the <i>caller's</i> rule:
        /// <see cref="AddMember(string,string,int)"/> takes the cap explicitly.</summary>
        public bool AddMember(string squadId, string pawnId)
        {
            SquadRecord rec;
            if (string.IsNullOrEmpty(pawnId) ||
                !_byId.TryGetValue(squadId ?? "", out rec)) return false;

            string from;
            if (_squadOfPawn.TryGetValue(pawnId, out from))
            {
                if (from == rec.Id) return true;      // already here: no-op
                // The move goes through RemoveMember, which also clears any captaincy, medic post
                // or position the colonist held in the old squad.
                RemoveMember(pawnId);                  // move, never duplicate
            }
            rec.MemberIds.Add(pawnId);
            _squadOfPawn[pawnId] = rec.Id;
            return true;
        }

        /// <summary>Add with an explicit member cap. False when the squad is already
        /// at <paramref name="cap"/> (and the pawn is not already in it).</summary>
        public bool AddMember(string squadId, string pawnId, int cap)
        {
            SquadRecord rec;
            if (string.IsNullOrEmpty(pawnId) || !_byId.TryGetValue(squadId ?? "", out rec)) return false;
            // The cap is checked only for newcomers, so a colonist already in the squad passes at
            // any size. With cap 4 and 4 members a fifth is refused, and a cap of 0 or less
            // refuses every newcomer.
            if (!rec.MemberIds.Contains(pawnId) && rec.MemberIds.Count >= cap) return false;
            return AddMember(squadId, pawnId);
        }

        /// <summary>Take a colonist out of his squad, and out of any captain, medic
        /// or position in it: a departed member never lingers in a billet he no longer
        /// holds. False when he is in no squad or the id is null or empty.</summary>
        public bool RemoveMember(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return false;
            string sid;
            if (!_squadOfPawn.TryGetValue(pawnId, out sid)) return false;
            _squadOfPawn.Remove(pawnId);
            SquadRecord rec;
            // The index entry is dropped and true is returned even if the squad record is already
            // gone.
            if (_byId.TryGetValue(sid, out rec))
            {
                rec.MemberIds.Remove(pawnId);
                // The roles are cleared here so that no captain, medic or position ever names a
                // non-member.
                if (rec.CaptainId == pawnId) rec.CaptainId = null;
                if (rec.MedicId == pawnId) rec.MedicId = null;
                rec.Positions.Remove(pawnId);
            }
            return true;
        }

        /// <summary>Designate a squad's medic. Empty <paramref name="pawnId"/> clears
        /// the designation. False when the squad does not exist, or the colonist is not
        /// one of its members: <see cref="AddMember(string,string)"/> adds a body, this
        /// only promotes one already there.</summary>
        public bool SetMedic(string squadId, string pawnId)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            // Clearing needs no membership check, so it also works after the medic has left.
            if (string.IsNullOrEmpty(pawnId))
            {
                rec.MedicId = null;
                return true;
            }
            if (!rec.MemberIds.Contains(pawnId)) return false;
            rec.MedicId = pawnId;
            // The billet and the role are one assignment: a medic holds no other position.
            rec.Positions.Remove(pawnId);
            return true;
        }
        
        /// <summary>
        /// Assigns a battlefield position to a squad member. <see cref="SquadPosition.Medic"/>
        /// goes through <see cref="SetMedic"/>; <see cref="SquadPosition.None"/> clears the
        /// member's position.
        /// </summary>
        /// <param name="squadId">The unique identifier for the squad record.</param>
        /// <param name="pawnId">The unique identifier for the colonist (pawn).</param>
        /// <param name="position">The position to assign.</param>
        /// <returns><see langword="true"/> if the squad exists, contains the pawn and the position was set or cleared; otherwise, <see langword="false"/>.</returns>
        public bool SetPosition(string squadId, string pawnId, SquadPosition position)
        {
            
            // Every check runs before any change, so a false return leaves the record untouched.
            if (!_byId.TryGetValue(squadId ?? "", out SquadRecord rec)
                || string.IsNullOrEmpty(pawnId)
                || !rec.MemberIds.Contains(pawnId)) {
                return false;
            }

            // The medic is its own billet.
            if (position == SquadPosition.Medic)
                return SetMedic(squadId, pawnId);

            // A member holding a position is not also the squad's medic.
            if (rec.MedicId == pawnId) rec.MedicId = null;

            // The medic clear above runs first, so setting None on the current medic also removes
            // his medic designation.
            if (position == SquadPosition.None) {
                rec.Positions.Remove(pawnId);
            }
            else {
                rec.Positions[pawnId] = position;
            }
            
            return true;
        }

        /// <summary>
        /// Designates the squad captain. A captain is a member: naming one adds him if
        /// he is not already in; empty <paramref name="pawnId"/> clears the designation.
        /// False only when the squad does not exist.
        /// </summary>
        public bool SetCaptain(string squadId, string pawnId)
        {
            SquadRecord rec;
            
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            if (string.IsNullOrEmpty(pawnId)) { rec.CaptainId = null; return true; }

            // a captain is a member: naming one adds him if he is not already in (no member can lead a squad he is not fighting in)
            AddMember(rec.Id, pawnId);
            // The AddMember above may have moved him out of another squad, and that drops any
            // captaincy, medic post or position he held there. With a non-empty id and an existing
            // squad it always succeeds.
            rec.CaptainId = pawnId;
            return true;
        }

        /// <summary>Set a squad's catalog doctrine; clears any custom doctrine.</summary>
        public bool SetDoctrine(string squadId, Doctrine doctrine)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            // Clearing the custom id lets the panel's DoctrineName fall back to the catalog name.
            rec.Doctrine = doctrine; rec.CustomDoctrineId = null; return true;
        }

        // A player doctrine keyed by id (CustomDoctrineId); catalog doctrines
        // keep their enum in Doctrine.
        public bool SetCustomDoctrine(string squadId, string customId)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            rec.CustomDoctrineId = string.IsNullOrEmpty(customId) ? null : customId; return true;
        }

        /// <summary>Set the squad's emblem; empty clears it. Returns false if the
        /// squad isn't in the roster.</summary>
        public bool SetEmblem(string squadId, string emblemKey)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            rec.Emblem = string.IsNullOrEmpty(emblemKey) ? null : emblemKey; return true;
        }

        /// <summary>Paint the squad's flag — cloth body and trim, each on its own.
        /// Per-colour: pass <c>null</c> to leave one alone, empty to wipe it back to
        /// the default, a "#RRGGBB" to set it. Returns false only when the squad does
        /// not exist.</summary>
        public bool SetFlagColours(string squadId, string cloth, string trim)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            // Null leaves a colour as it is, and empty stores null, which means the default.
            if (cloth != null) rec.FlagCloth = cloth.Length == 0 ? null : EmblemRules.CleanHex(cloth);
            if (trim != null) rec.FlagTrim = trim.Length == 0 ? null : EmblemRules.CleanHex(trim);
            return true;
        }

        /// <summary>Change how the emblem sits on the flag and what the trim is made of —
        /// per-value: pass <c>null</c> to leave one alone, empty to reset it, a value to
        /// set it (cleaned by <see cref="EmblemRules.CleanTrimStyle"/> /
        /// <see cref="EmblemRules.CleanScale"/> / <see cref="EmblemRules.CleanShift"/> /
        /// <see cref="EmblemRules.CleanHex"/>). A scale of 100 or less than 1 resets it.
        /// Returns false only when the squad does not exist.</summary>
        public bool SetEmblemStyle(string squadId, string trimStyle, int? scale, int? shift, string tint)
        {
            if (!_byId.TryGetValue(squadId ?? "", out SquadRecord rec)) return false;
            if (trimStyle != null) rec.TrimStyle = trimStyle.Length == 0 ? null : EmblemRules.CleanTrimStyle(trimStyle);
            // Both 100 and non-positive scales are stored as 0; only other values go through
            // CleanScale. For example, 100 becomes 0 and 140 becomes CleanScale(140).
            if (scale.HasValue) rec.EmblemScale = (scale.Value == 100 || scale.Value <= 0) ? 0 : EmblemRules.CleanScale(scale.Value);
            if (shift.HasValue) rec.EmblemShift = EmblemRules.CleanShift(shift.Value);
            if (tint != null) rec.EmblemTint = tint.Length == 0 ? null : EmblemRules.CleanHex(tint);
            return true;
        }

        /// <summary>
        /// The stance is stored as given. Only Deserialize maps out-of-range numbers to Hold.
        /// </summary>
        public bool SetStance(string squadId, Stance stance)
        {
            SquadRecord rec;

            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;

            rec.Stance = stance;
            return true;
        }

        /// <summary>
        /// Sets formation-off.
        /// </summary>
        /// <param name="squadId">squad id</param>
        /// <param name="off">off</param>
        /// <returns>returns false when squad id is not found</returns>
        public bool SetFormationOff(string squadId, bool off)
        {
            // TryGet maps a null id to "", so this fails cleanly.
            if(!TryGet(squadId, out var sq)) return false;

            sq.FormationOff = off;
            return true;
        }

        /// <summary>
        /// Set the squad's formation. False when the squad isn't in the roster.
        /// </summary>
        /// <param name="squadId">squad id</param>
        /// <param name="shape">shape given</param>
        /// <returns>returns false when squad id is not found</returns>
        public bool SetFormation(string squadId, FormationShape shape)
        {
            SquadRecord rec;

            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;

            rec.Formation = shape;
            return true;
        }


        /// <summary>
        /// Credits an engagement to this squad when <see cref="VeterancyPolicy"/> counts it.
        /// Returns true only when this record crossed the veteran threshold.
        /// </summary>
        /// <param name="squadId">squad</param>
        /// <param name="won">win flag</param>
        /// <param name="anyMemberSurvived">whether any member survived the encounter</param>
        /// <returns>true when the squad has just become veteran</returns>
        public bool CreditEngagement(string squadId, bool won, bool anyMemberSurvived)
        {
            SquadRecord squad;
            if (!TryGet(squadId, out squad)) return false;

            // An engagement that does not count leaves Battles unchanged.
            if (!VeterancyPolicy.Counts(won, anyMemberSurvived)) return false;

            squad.Battles++;

            // Nothing here ever clears IsVeteran, so true is returned only on the call that sets
            // it.
            if (!VeterancyPolicy.Graduates(squad.Battles, squad.IsVeteran)) return false;

            squad.IsVeteran = true;
            return true;
        }

        /// <summary>Bind a hotkey (1–10) to a squad, or 0 to clear. A squad that held
        /// the same hotkey loses it.</summary>
        public bool BindHotkey(string squadId, int hotkey)
        {
            SquadRecord rec;
            if (!_byId.TryGetValue(squadId ?? "", out rec)) return false;
            if (hotkey == 0)
            {
                rec.Hotkey = 0;
                return true;
            }
            // A non-zero value outside 1–10 is refused and the current binding stays.
            if (hotkey < 1 || hotkey > 10) return false;
            foreach (var other in _byId.Values)
                if (other.Hotkey == hotkey && other.Id != rec.Id) other.Hotkey = 0;
            rec.Hotkey = hotkey;
            return true;
        }
        
        /// <summary>
        /// Serializes the squad roster to a string.
        /// </summary>
        /// <param name="mapPawnId">a pawn mapping function to convert a colonist id to the saved id</param>
        /// <returns>the header line followed by one line per squad that has members</returns>
        public string Serialize(Func<string, string> mapPawnId = null)
        {
            var sb = new StringBuilder(256);
            // The header comes first because Deserialize returns an empty roster unless the
            // trimmed first line equals it.
            sb.Append(Header).Append('\n');
            foreach (var rec in _byId.Values)
            {
                // Translate once per squad; an unresolved id drops the
                // member rather than corrupting a line.
                var members = new List<string>(rec.MemberIds.Count);
                foreach (string pid in rec.MemberIds)
                {
                    // A mapper that returns null or empty drops that member from the line.
                    string mapped = mapPawnId != null ? mapPawnId(pid) : pid;
                    if (!string.IsNullOrEmpty(mapped)) members.Add(mapped);
                }
                // A squad with no mapped members is not written at all, so its name, hotkey, flag
                // and veterancy do not survive the round trip.
                if (members.Count == 0) continue; // nothing survived — drop the whole squad

                string captain = string.IsNullOrEmpty(rec.CaptainId) ? null : rec.CaptainId;
                // The captain is mapped on his own. A null result is written as an empty column,
                // which loads as no captain.
                if (mapPawnId != null && captain != null) captain = mapPawnId(captain);

                // One squad per line: 0-5 identity header, 6 members, 7+ attributes.
                sb.Append(rec.Id ?? "").Append(FS);
                sb.Append(rec.Name ?? "").Append(FS);
                sb.Append(captain ?? "").Append(FS);
                // Enums are written as ints, and Deserialize maps values out of range back to Hold
                // and Line.
                sb.Append((int)rec.Stance).Append(FS);
                sb.Append((int)rec.Formation).Append(FS);
                sb.Append(rec.Hotkey.ToString(CultureInfo.InvariantCulture)).Append(FS);
                // All members share column 6, joined by RS.
                for (int m = 0; m < members.Count; m++)
                {
                    if (m > 0) sb.Append(RS);
                    sb.Append(members[m]);
                }
                // Deserialize reads columns by index, so this order is fixed and any new field
                // must be appended after the last one.
                sb.Append(FS).Append((int)rec.Doctrine);                                          // index 7 Doctrine
                sb.Append(FS).Append(rec.Battles.ToString(CultureInfo.InvariantCulture));         // index 8 Battles
                sb.Append(FS).Append(rec.IsVeteran ? "1" : "0");                                   // index 9 IsVeteran
                sb.Append(FS).Append(KitToString(rec.Kit));                                        // index 10 Kit
                sb.Append(FS).Append(rec.AutoMaintain ? "1" : "0");                                // index 11
                sb.Append(FS).Append(Clean(rec.CustomDoctrineId));                                 // index 12
                sb.Append(FS).Append(KitToString(rec.ForeignCitations));                           // index 13
                sb.Append(FS).Append(rec.FormationOff ? "1" : "0");                                // index 14
                sb.Append(FS).Append(Clean(rec.Emblem));                                           // index 15 Emblem
                sb.Append(FS).Append(Clean(rec.FlagCloth));                                        // index 16 FlagCloth
                sb.Append(FS).Append(Clean(rec.FlagTrim));                                         // index 17 FlagTrim
                sb.Append(FS).Append(Clean(rec.TrimStyle));                                        // index 18 TrimStyle
                sb.Append(FS).Append(rec.EmblemScale.ToString(CultureInfo.InvariantCulture));     // index 19 EmblemScale
                sb.Append(FS).Append(rec.EmblemShift.ToString(CultureInfo.InvariantCulture));     // index 20 EmblemShift
                sb.Append(FS).Append(Clean(rec.EmblemTint));                                       // index 21 EmblemTint
                string medic = string.IsNullOrEmpty(rec.MedicId) ? null : rec.MedicId;
                if (mapPawnId != null && medic != null) medic = mapPawnId(medic);
                // The medic is mapped like the captain, and a null result leaves the column empty.
                sb.Append(FS).Append(medic ?? "");                                                  // index 22 MedicId
                bool firstPosition = true;
                sb.Append(FS);                                                                      // index 23 Positions
                foreach (var kv in rec.Positions)
                {
                    string mapped = mapPawnId != null ? mapPawnId(kv.Key) : kv.Key;
                    if (string.IsNullOrEmpty(mapped)) continue;
                    if (!firstPosition) sb.Append(RS);
                    firstPosition = false;
                    // Each position token is the enum int followed directly by the id, e.g. 2 and
                    // "p7" give "2p7". The reader takes only the first character as the position,
                    // so positions round-trip only while their values are single digits.
                    sb.Append((int)kv.Value).Append(mapped);
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        // Removes the separator and line-break characters from a value.
        private static string Clean(string v)     
        {
            // Null and empty both give "", so the column is present but blank.
            if (string.IsNullOrEmpty(v)) return "";
            var sb = new StringBuilder(v.Length);
            foreach (char ch in v)
                if (ch != FS && ch != RS && ch != '\n' && ch != '\r') sb.Append(ch);
            return sb.ToString();
        }
        
        /// <summary>
        /// Rebuild a roster from a blob written by <see cref="Serialize"/>.
        /// </summary>
        /// <param name="blob">parse string</param>
        /// <param name="mapPawnId">conversion from a saved id to a colonist id</param>
        /// <returns>deserialized squad roster; empty on a missing or foreign header</returns>
        public static SquadRoster Deserialize(
            string blob,
            Func<string, string>? mapPawnId = null)
        {
            var roster = new SquadRoster();
            // A null or empty blob gives an empty roster whose next id is "sq1".
            if (string.IsNullOrEmpty(blob))
                return roster;

            var lines = blob.Split('\n');
            // Trim lets a header line ending in "\r" still match.
            if (lines.Length == 0 || lines[0].Trim() != Header)
                return roster;                       // empty roster on bad header

            int maxSeq = 0;
            for (int li = 1; li < lines.Length; li++)
            {
                string ln = lines[li];
                // The trailing '\n' written by Serialize leaves an empty last element, which is
                // skipped here.
                if (ln.Length == 0) continue;
                string[] cols = ln.Split(FS);
                // The first six columns are required; a line missing them or its id is dropped
                // whole.
                if (cols.Length < 6 || string.IsNullOrEmpty(cols[0]))
                    continue; // malformed line, skip

                // An empty column means no captain, and a mapper returning null or empty also ends
                // as no captain.
                string captain = cols[2].Length == 0 ? null : cols[2];
                if (mapPawnId != null && captain != null) captain = mapPawnId(captain);

                var rec = new SquadRecord
                {
                    Id = cols[0],
                    Name = cols[1].Length == 0 ? cols[0] : cols[1],
                    CaptainId = string.IsNullOrEmpty(captain) ? null : captain,
                    Stance = ParseStance(cols[3]),
                    Formation = ParseFormation(cols[4]),
                    Hotkey = ClampHotkey(ParseInt(cols[5]))
                };

                // Each later column is read only if the line has it, so a shorter line loads the
                // missing fields at their defaults.
                if (cols.Length >= 8) rec.Doctrine = DoctrineCatalog.Parse(ParseInt(cols[7]));   // 7: Doctrine
                if (cols.Length >= 9)                                                             // 8: Battles
                {
                    int battles = ParseInt(cols[8]);
                    // A negative count is stored as 0.
                    rec.Battles = battles < 0 ? 0 : battles;
                }
                if (cols.Length >= 10) rec.IsVeteran = cols[9] == "1";                            // 9: IsVeteran
                if (cols.Length >= 11) KitFromString(cols[10], rec.Kit);                          // 10: Kit
                if (cols.Length >= 12) rec.AutoMaintain = cols[11] == "1";                        // 11: AutoMaintain
                if (cols.Length >= 13 && cols[12].Length > 0) rec.CustomDoctrineId = cols[12];   // 12: CustomDoctrineId
                if (cols.Length >= 14)                                                            // 13: ForeignCitations
                {
                    KitFromString(cols[13], rec.ForeignCitations);
                    rec.ForeignCitations.Remove("");
                }
                if (cols.Length >= 15) rec.FormationOff = cols[14] == "1";                        // 14: FormationOff
                if (cols.Length >= 16 && cols[15].Length > 0) rec.Emblem = cols[15];              // 15: Emblem
                if (cols.Length >= 17) rec.FlagCloth = EmblemRules.CleanHex(cols[16]);            // 16: FlagCloth
                if (cols.Length >= 18) rec.FlagTrim = EmblemRules.CleanHex(cols[17]);             // 17: FlagTrim
                if (cols.Length >= 19 && cols[18].Length > 0) rec.TrimStyle = EmblemRules.CleanTrimStyle(cols[18]); // 18: TrimStyle
                if (cols.Length >= 20)                                                            // 19: EmblemScale
                {
                    int scale = ParseInt(cols[19]);
                    rec.EmblemScale = scale <= 0 ? 0 : EmblemRules.CleanScale(scale);
                }
                if (cols.Length >= 21) rec.EmblemShift = EmblemRules.CleanShift(ParseInt(cols[20])); // 20: EmblemShift
                if (cols.Length >= 22) rec.EmblemTint = EmblemRules.CleanHex(cols[21]);           // 21: EmblemTint

                // 6: members, in their saved order; a colonist already claimed by an earlier squad stays there.
                if (cols.Length >= 7 && cols[6].Length > 0)
                {
                    // Members are read in saved order, and the first squad to claim a colonist
                    // keeps him. A later line listing him again loses him.
                    foreach (string tok in cols[6].Split(RS))
                    {
                        if (tok.Length == 0) continue;
                        string m = mapPawnId != null ? mapPawnId(tok) : tok;
                        if (!string.IsNullOrEmpty(m) && !roster._squadOfPawn.ContainsKey(m))
                        {
                            rec.MemberIds.Add(m);
                            roster._squadOfPawn[m] = rec.Id;
                        }
                    }
                }

                // 22: MedicId — only a real member.
                if (cols.Length >= 23 && cols[22].Length > 0)
                {
                    // This runs after the members are loaded because the medic must already be one
                    // of them.
                    string medic = mapPawnId != null ? mapPawnId(cols[22]) : cols[22];
                    if (!string.IsNullOrEmpty(medic) && rec.MemberIds.Contains(medic)) rec.MedicId = medic;
                }

                // 23: Positions — a digit followed by the member id; only real, non-medic members.
                if (cols.Length >= 24 && cols[23].Length > 0)
                {
                    // Positions are read after the medic, so the medic is never also given a
                    // position.
                    foreach (string tok in cols[23].Split(RS))
                    {
                        if (tok.Length < 2) continue;
                        // Only one character is read. A non-digit gives a value outside the
                        // accepted three and the token is skipped, as are Medic and None.
                        var position = (SquadPosition)(tok[0] - '0');
                        if (position != SquadPosition.Support && position != SquadPosition.Assault
                            && position != SquadPosition.Marksman) continue;
                        string raw = tok.Substring(1);
                        string pid = mapPawnId != null ? mapPawnId(raw) : raw;
                        if (!string.IsNullOrEmpty(pid) && pid != rec.MedicId && rec.MemberIds.Contains(pid))
                            rec.Positions[pid] = position;
                    }
                }

                // A captain is a member: an unclaimed captain joins; one claimed by another squad is dropped.
                if (!string.IsNullOrEmpty(rec.CaptainId) && !roster._squadOfPawn.ContainsKey(rec.CaptainId))
                {
                    // The captain joins only after the medic and positions are read, so a captain
                    // added here holds neither.
                    rec.MemberIds.Add(rec.CaptainId);
                    roster._squadOfPawn[rec.CaptainId] = rec.Id;
                }
                else if (!string.IsNullOrEmpty(rec.CaptainId) && roster._squadOfPawn[rec.CaptainId] != rec.Id)
                {
                    // This branch runs only when the index already holds the captain, so the
                    // indexer lookup above cannot throw.
                    rec.CaptainId = null;
                }

                // A later line with the same id replaces the earlier record.
                roster._byId[rec.Id] = rec;
                int parsed = SeqSuffix(rec.Id);
                // For example, loading sq3 and sq7 leaves maxSeq at 7, so the next Create mints
                // "sq8".
                if (parsed > maxSeq) maxSeq = parsed;
            }

            // A hotkey belongs to one squad: later duplicates are unbound.
            var seenHotkeys = new HashSet<int>();
            foreach (var sq in roster._byId.Values)
            {
                // HashSet.Add returns false for a key already seen, and that squad's hotkey is
                // then cleared.
                if (sq.Hotkey != 0 && !seenHotkeys.Add(sq.Hotkey)) sq.Hotkey = 0;
            }
            roster._seq = maxSeq + 1;
            return roster;
        }

        // The number after "sq" in a minted id, or 0 for any other id.
        private static int SeqSuffix(string id)
        {
            // Only "sq" followed by an integer counts, so "sq12" gives 12 while "sq" and "alpha"
            // give 0.
            if (id == null || id.Length < 3 || id[0] != 's' || id[1] != 'q') return 0;
            return int.TryParse(id.Substring(2), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out int s) ? s : 0;
        }

        private static Stance ParseStance(string s)
        {
            int v = ParseInt(s);
            // Unparsable text parses as 0, and values outside 0–5 fall back to Hold.
            return (v < 0 || v > 5) ? Stance.Hold : (Stance)v;
        }
        private static FormationShape ParseFormation(string s)
        {
            int v = ParseInt(s);
            // Values outside 0–3 fall back to Line.
            return (v < 0 || v > 3) ? FormationShape.Line : (FormationShape)v;
        }
        /// <summary>
        /// Write a kit as "type=count" pairs sorted by type and joined by ';'. A count
        /// of -1 is written "all"; empty types and zero counts are skipped.
        /// </summary>
        internal static string KitToString(System.Collections.Generic.IDictionary<string, int>? kit)
        {
            if (kit == null || kit.Count == 0) return "";
            var keys = new System.Collections.Generic.List<string>();
            foreach (var kv in kit)
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value != 0)
                    keys.Add(kv.Key + "=" + (kv.Value == -1 ? "all" : kv.Value.ToString(CultureInfo.InvariantCulture)));
            // The ordinal sort makes equal kits always write equal text, e.g. {b:2, a:-1} gives
            // "a=all;b=2".
            keys.Sort(StringComparer.Ordinal);
            return string.Join(";", keys);
        }
        
        /// <summary>Rebuild a kit written by <see cref="KitToString"/> into
        /// <paramref name="into"/>.</summary>
        internal static void KitFromString(string raw, System.Collections.Generic.IDictionary<string, int> into)
        {
            if (string.IsNullOrEmpty(raw) || into == null) return;
            foreach (string tok in raw.Split(';'))
            {
                int eq = tok.IndexOf('=');
                // Tokens with no '=' or an empty type are skipped.
                if (eq <= 0) continue;
                string kind = tok.Substring(0, eq);
                string val = tok.Substring(eq + 1);
                // -1 is the "all" wire spelling; 0/absent never stores.
                int n = val == "all" ? -1 : ParseInt(val);
                // Zero, unparsable counts and negatives other than -1 are dropped. A type that
                // appears twice keeps its last count.
                if (n == -1 || n > 0) into[kind] = n;
            }
        }

        /// <summary>
        /// A hotkey outside 1–10 loads as unbound.
        /// </summary>
        private static int ClampHotkey(int v) => (v < 1 || v > 10) ? 0 : v;
        private static int ParseInt(string s) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    }
}
