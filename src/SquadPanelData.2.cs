using System;
using System.Collections.Generic;
using System.Linq;

namespace RankAndFile
{
    /// <summary>
    /// What the squad page shows, decided with the engine out of the picture.
    ///
    /// The one rule is that a pawn stands in one place: the record that names him, else Unassigned.
    /// A column without its leader is said to be without one, rather than promoted to hide it.
    /// </summary>
    public sealed class PanelColumn
    {
        public string SquadId;   // null for the column of unassigned pawns
        public string Name;
        public string CaptainId;
        public int Hotkey;
        public readonly List<PatchView> Patches = new List<PatchView>();
        public readonly List<string> Honours = new List<string>();
        public int Battles;
        public bool Veteran;
        public string Stance;
        public string Formation;
        public string Doctrine;
        public int Cap;          // 0 = none
        // Capacity as "3/4"; null when there is no limit to show.
        public string Strength
        { get { return IsUnassigned || Cap <= 0 ? null : Members.Count + "/" + Cap; } }
        public bool OverStrength { get { return !IsUnassigned && Cap > 0 && Members.Count > Cap; } }

        public readonly List<PanelPawn> Members = new List<PanelPawn>();
        public readonly List<string> Warnings = new List<string>();
        public bool IsUnassigned { get { return SquadId == null; } }
    }

    public static class SquadPanelData
    {
        /// patchesOf / honoursOf / capOf let the caller supply the badges, honours and capacity of
        /// each record; without patchesOf the badges are computed from the record itself.
        public static List<PanelColumn> Build(IEnumerable<SquadRecord> squads, IList<PanelPawn> pawns,
                                              Func<Stance, string> stanceName = null,
                                              Func<SquadRecord, string> doctrineName = null,
                                              Func<SquadRecord, List<PatchView>> patchesOf = null,
                                              Func<SquadRecord, List<string>> honoursOf = null,
                                              Func<SquadRecord, int> capOf = null)
        {
            var byId = new Dictionary<string, PanelPawn>(StringComparer.Ordinal);
            // The first pawn with a given id wins and later duplicates are dropped; pawns with a
            // null or empty id never reach any column.
            foreach (var p in pawns ?? new List<PanelPawn>())
                if (!string.IsNullOrEmpty(p.Id) && !byId.ContainsKey(p.Id)) byId[p.Id] = p;

            var listed = new HashSet<string>(StringComparer.Ordinal);
            var columns = new List<PanelColumn>();

            // Ordered by NaturalKey, so "Squad 2" comes before "Squad 10"; squads with equal keys
            // keep their input order because OrderBy is stable.
            foreach (var sq in (squads ?? System.Linq.Enumerable.Empty<SquadRecord>())
                     .OrderBy(x => NaturalKey(x.Name), StringComparer.Ordinal))
            {
                var col = new PanelColumn
                {
                    SquadId = sq.Id, Name = sq.Name, CaptainId = sq.CaptainId, Hotkey = sq.Hotkey,
                    Cap = capOf != null ? capOf(sq) : 0,
                    Battles = sq.Battles, Veteran = sq.IsVeteran,
                    Stance = stanceName != null ? stanceName(sq.Stance) : sq.Stance.ToString(),
                    Formation = sq.Formation.ToString(),
                    Doctrine = doctrineName != null ? doctrineName(sq) : sq.Doctrine.ToString(),
                };
                col.Patches.AddRange(patchesOf != null ? patchesOf(sq) : SquadPatches.For(sq));
                if (honoursOf != null) col.Honours.AddRange(honoursOf(sq) ?? new List<string>());
                // listed.Add fails for a pawn already placed, so a pawn named by two records
                // appears only in the first squad in display order. Ids with no matching pawn are
                // skipped.
                foreach (var id in sq.MemberIds)
                    if (byId.TryGetValue(id, out var p) && listed.Add(id)) col.Members.Add(p);

                // Sorted after the members are collected, so a captain who is not among them is
                // simply not pinned to the top.
                Order(col.Members, sq.CaptainId);
                // The warning is about the record's captain id only; a captain id naming a pawn
                // who is absent raises no warning.
                if (string.IsNullOrEmpty(sq.CaptainId)) col.Warnings.Add("No leader");
                if (col.Members.Count == 0) col.Warnings.Add("Empty");
                // Only possible with a positive Cap, so a squad without capOf never warns here.
                if (col.OverStrength)
                    col.Warnings.Add("Over strength " + col.Strength + " — takes no one new");
                columns.Add(col);
            }

            // The column that is not really a squad: every pawn the record does not name.
            var loose = new PanelColumn { SquadId = null, Name = "Unassigned" };
            // Iterates the deduplicated map, so every valid pawn lands in exactly one column,
            // Unassigned included.
            foreach (var p in byId.Values)
                if (!listed.Contains(p.Id)) loose.Members.Add(p);
            Order(loose.Members, null);
            // Unassigned is always last and always present, even when it has no members.
            columns.Add(loose);
            return columns;
        }

        /// <summary>
        /// Drill readiness for one column: how many members are drilled, the soonest drill hours among
        /// them and their focus ("Mixed" when they differ). Its Line reads "DRILLED 2/4 · BAYONET · 5.8H"
        /// when some have been drilled, else "NOT DRILLED".
        /// </summary>
        public static DrillReadiness Readiness(PanelColumn c)
        {
            var r = new DrillReadiness();
            if (c == null) return r;
            r.Total = c.Members.Count;
            DrillFocus? focus = null;
            bool mixed = false;
            foreach (var m in c.Members)
            {
                if (!m.Drilled) continue;
                // The first drilled member seeds the minimum, since SoonestHours starts at 0 and
                // would otherwise always win.
                r.SoonestHours = r.Drilled == 0 ? m.DrillHours : System.Math.Min(r.SoonestHours, m.DrillHours);
                r.Drilled++;
                if (focus == null) focus = m.DrillFocus;
                else if (focus != m.DrillFocus) mixed = true;
            }
            // focus is non-null here because Drilled > 0 means at least one member set it.
            r.Focus = r.Drilled == 0 ? null : (mixed ? "Mixed" : DrillCatalog.Get(focus.Value).Name);
            return r;
        }

        /// <summary>
        /// Order: the captain first, then higher RankOrder, then higher Grade among non-officers
        /// only, then name ignoring case.
        /// </summary>
        static void Order(List<PanelPawn> list, string captainId)
        {
            list.Sort((a, b) =>
            {
                bool ca = a.Id == captainId, cb = b.Id == captainId;
                if (ca != cb) return ca ? -1 : 1;
                if (a.RankOrder != b.RankOrder) return b.RankOrder.CompareTo(a.RankOrder);
                if (!a.IsOfficer && !b.IsOfficer && a.Grade != b.Grade)
                    return b.Grade.CompareTo(a.Grade);
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// Sorting "Squad 10" ahead of "Squad 9" is as wrong here as anywhere else.
        public static string NaturalKey(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                if (char.IsDigit(s[i]))
                {
                    int j = i;
                    while (j < s.Length && char.IsDigit(s[j])) j++;
                    // Digit runs are padded to 8 so they compare by length first: "9" becomes
                    // "00000009" and sorts before "00000010". A run longer than 8 digits is kept
                    // as is and can sort out of numeric order.
                    sb.Append(s.Substring(i, j - i).PadLeft(8, '0'));
                    i = j;
                }
                else { sb.Append(char.ToLowerInvariant(s[i])); i++; }
            }
            return sb.ToString();
        }

        /// <summary>True when the two ids name different squads (empty = unassigned).</summary>
        public static bool IsMove(string fromSquadId, string toSquadId)
        {
            // Null and empty both mean unassigned, so null to "" is not a move.
            return !string.Equals(fromSquadId ?? "", toSquadId ?? "", StringComparison.Ordinal);
        }

        /// A squad name that is not already taken.
        public static string NextName(IEnumerable<string> existing)
        {
            var taken = new HashSet<string>(existing ?? System.Linq.Enumerable.Empty<string>(),
                                            StringComparer.OrdinalIgnoreCase);
            // Picks the lowest free number, so deleting "Squad 2" makes it available again. The
            // check ignores case, so "squad 1" also takes "Squad 1".
            for (int n = 1; n < 1000; n++)
            {
                string candidate = "Squad " + n;
                if (!taken.Contains(candidate)) return candidate;
            }
            // Returned only when "Squad 1" through "Squad 999" are all taken, and may itself be
            // taken.
            return "Squad";
        }
    }
}
