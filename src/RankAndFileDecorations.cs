using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Godot;
using AoA.Content;
using AoA.Peep.Roles;
using UI.Event;

namespace RankAndFile
{
    // ============================================================
    // Band 8: the watchmaker's ribbon rack and the squad's honours.
    //
    // Pure decision logic for the watchmaker's ribbon rack and squad honours.
    // ============================================================
    /// <summary>
    /// A member's own ribbon counts, medals and tallies.
    /// </summary>
    public sealed class ServiceRecord
    {
        public readonly Dictionary<string, int> Ribbons = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly HashSet<string> Medals = new HashSet<string>(StringComparer.Ordinal);
        public int CaptainEngagements;
        /// <summary>
        /// Holds the focus value last passed to AfterDrill, which overwrites it each time. It stays
        /// -1 until the first drill.
        /// </summary>
        public int DrillFocus = -1;     // the pip this unit trained; -1 none
        public int RibbonCount(string id) => Ribbons.TryGetValue(id, out var n) ? n : 0;
        /// <summary>
        /// Sums the Discipline of every medal held. An id with no catalogue entry adds 0 instead of
        /// failing.
        /// </summary>
        public double MedalDiscipline() { double d = 0; foreach (var id in Medals) d += DecorationCatalog.Get(id)?.Discipline ?? 0; return d; }
    }

    /// <summary>
    /// One battle honour on a squad's record: where, at what odds, and its name.
    /// </summary>
    public sealed class BattleHonour
    {
        public string When;
        public string Name;
        public int Friendly;
        public int Hostile;
    }

    /// <summary>
    /// A squad's own standing: its unbroken run, its patches and its honours.
    /// </summary>
    public sealed class SquadDecorations
    {
        public int UnbrokenEngagements;
        public readonly HashSet<string> Patches = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<BattleHonour> Honours = new List<BattleHonour>();
    }

    /// <summary>
    /// A squad's end-of-engagement facts, with what each member did.
    /// </summary>
    public sealed class SquadFacts
    {
        public string SquadId, SquadName;
        public string When;            // the encounter's date/place, for honours
        public bool Won, Major, AnyBreak, AtOwnStandard;
        public int Friendly, Hostile;  // the squad size(s): the odds
        public int SquadCasualties;    // anyone lost for good, own squad
        public readonly List<MemberFacts> Members = new List<MemberFacts>();
    }

    /// <summary>
    /// One line of an engagement's results. Count is the running total for a ribbon, the squad's
    /// honour count for an honour, and 1 for a medal or patch.
    /// </summary>
    public struct Award
    {
        public AwardKind Kind;
        public string Id, Name, HolderId, HolderName;
        public int Count;   // nth earning of a repeatable ribbon
        /// <summary>True for every award that is not a ribbon.</summary>
        public bool Major => Kind != AwardKind.Ribbon;
        public override string ToString() => HolderName + ": " + Name + (Kind == AwardKind.Ribbon && Count > 1 ? " (x" + Count + ")" : "");
    }

    public static class DecorationRules
    {
        /// <summary>Kills per Marksman device.</summary>
        public const int KillsPerMarksman = 10;
        /// <summary>Captained engagements completed per Command device.</summary>
        public const int CommandEngagements = 3;
        /// <summary>Unbroken engagements needed for the Unbroken patch.</summary>
        public const int UnbrokenNeeded = 5;
        /// <summary>The tile distance a Sharpshooter kill counts at.</summary>
        public const double SharpshooterTiles = 40;
        /// <summary>Hostile fighters per friendly that let an Iron Line stand.</summary>
        public const double OutnumberedRatio = 2.0;
        public const double UnbrokenDiscipline = 0.03;
        /// <summary>The squad patch ids.</summary>
        public const string Unbroken = "unbroken", NoOneLeftBehind = "no_one_left_behind",
            Holdfast = "holdfast", DrilledUnit = "drilled_unit";
        /// <summary>Cap on an honour's name.</summary>
        public const int MaxHonourName = 32;
        public const int PerksForTreePatch = 3;

        /// <summary>
        /// Adds one to the holder's count of a ribbon and returns the award.
        /// </summary>
        static Award Give(ServiceRecord r, string ribbonId, MemberFacts m)
        {
            // The count is raised before the award is built, so Count is the new total: a first
            // earning reads 1. The id must be in the catalogue, because Get returns null and .Name
            // is read without a check.
            r.Ribbons[ribbonId] = r.RibbonCount(ribbonId) + 1;
            return new Award
            {
                Kind = AwardKind.Ribbon, Id = ribbonId,
                Name = DecorationCatalog.Get(ribbonId).Name,
                HolderId = m.Id, HolderName = m.Name, Count = r.Ribbons[ribbonId],
            };
        }

        /// <summary>
        /// The one place a medal enters a record. Add returns false on the
        /// second earning, so a repeat is inert.
        /// </summary>
        static bool Medal(ServiceRecord r, string id, MemberFacts m, List<Award> into)
        {
            // A medal already held adds nothing to the list and leaves the record as it was.
            if (!r.Medals.Add(id)) return false;
            into.Add(new Award { Kind = AwardKind.Medal, Id = id,
                Name = DecorationCatalog.Get(id).Name,
                HolderId = m.Id, HolderName = m.Name, Count = 1 });
            return true;
        }

        /// <summary>
        /// Everything one engagement earns, in a stable order: each member's
        /// ribbons and medals, then the squad's patches and, for a won major
        /// engagement, a battle honour.
        /// </summary>
        public static List<Award> AfterEngagement(SquadFacts f, Func<string, ServiceRecord> recordOf, SquadDecorations squad)
        {
            var awards = new List<Award>();
            if (f == null || recordOf == null || squad == null) return awards;

            // The Friendly > 0 test stops an empty or unknown squad size from counting as
            // outnumbered. For example, 5 friendly against 10 hostile qualifies and 5 against 9
            // does not.
            var outnumbered = f.Friendly > 0 && f.Hostile >= OutnumberedRatio * f.Friendly;
            // Counted once over all members, including those whose record lookup returns null,
            // before anything is awarded.
            var standing = f.Members.Count(m => m.Standing);

            foreach (var m in f.Members)
            {
                // A member with no record earns nothing here but still counts toward standing and
                // Members.Count.
                var r = recordOf(m.Id);
                if (r == null) continue;
                if (m.Alive) awards.Add(Give(r, DecorationCatalog.CombatAction, m));
                IndividualMerit(r, m, f.Won, awards);

                // A living captain earns Command every third engagement he leads
                if (m.IsCaptain && m.Alive)
                {
                    // Only engagements led by a captain who lived are counted, so a captain who
                    // falls does not advance his count.
                    r.CaptainEngagements++;
                    // Fires on the 3rd, 6th, 9th and later led engagements. Each firing gives
                    // another Command ribbon.
                    if (r.CaptainEngagements % CommandEngagements == 0)
                        awards.Add(Give(r, DecorationCatalog.Command, m));
                }
                // The result of Medal is ignored on purpose. On a second qualifying win the medal
                // is not given again.
                if (f.Won && outnumbered && m.Alive) Medal(r, "iron_line", m, awards);
                // Needs at least two members, so a lone soldier who wins never counts as the last
                // one standing.
                if (f.Won && m.Standing && standing == 1 && f.Members.Count >= 2)
                    Medal(r, "last_standing", m, awards);
            }

            // An engagement without a break, with someone alive, extends the
            // unbroken run.
            if (!f.AnyBreak)
            {
                // This method never resets the run on a break. It leaves the count where it was. A
                // fight where every member died does not extend the run.
                if (f.Members.Any(m => m.Alive))
                {
                    squad.UnbrokenEngagements++;
                    // The run keeps growing past five. PatchFor grants the patch only the first
                    // time.
                    if (squad.UnbrokenEngagements >= UnbrokenNeeded)
                        PatchFor(squad, Unbroken, "Unbroken", f, awards);
                }
            }
            // Members.Count > 0 stops an empty squad from earning the patch just because it had
            // zero casualties.
            if (f.Won && f.Major && f.SquadCasualties == 0 && f.Members.Count > 0)
                PatchFor(squad, NoOneLeftBehind, "No One Left Behind", f, awards);
            if (f.Won && f.AtOwnStandard)
                PatchFor(squad, Holdfast, "Holdfast", f, awards);

            // Won majors only: a battle honour named from its place and odds.
            if (f.Won && f.Major)
            {
                var h = new BattleHonour
                {
                    When = f.When ?? "",
                    Friendly = f.Friendly, Hostile = f.Hostile,
                };
                h.Name = HonourName(h);
                // A name already on the squad's honours gets a numeral.
                var repeats = squad.Honours.Count(x => x.Name == h.Name
                    || x.Name.StartsWith(h.Name + " (", StringComparison.Ordinal));
                if (repeats > 0) h.Name += " (" + Roman(repeats + 1) + ")";
                squad.Honours.Add(h);
                awards.Add(new Award { Kind = AwardKind.Honour, Id = "honour",
                    Name = h.Name, HolderId = f.SquadId, HolderName = f.SquadName,
                    Count = squad.Honours.Count });
            }

            return awards;
        }

        /// <summary>
        /// A soldier's own ribbons, independent of any squad patch: the wound
        /// ribbon for a living man who was downed, then Marksman devices,
        /// Sharpshooter and, in a won fight, the Ash Cross.
        /// </summary>
        static void IndividualMerit(ServiceRecord r, MemberFacts m, bool won, List<Award> o)
        {
            if (m.Alive && m.DownedThisFight) o.Add(Give(r, DecorationCatalog.Wound, m));
            // Integer division, so 25 kills allow 2 devices. The loop catches up on every device
            // owed in one call, and never removes devices when the kill count falls.
            while (r.RibbonCount(DecorationCatalog.Marksman) < m.TotalKills / KillsPerMarksman)
                o.Add(Give(r, DecorationCatalog.Marksman, m));
            // Repeatable: every fight with a kill at 40 tiles or more adds another Sharpshooter
            // ribbon.
            if (m.LongestKillTiles >= SharpshooterTiles)
                o.Add(Give(r, DecorationCatalog.Sharpshooter, m));
            if (won && m.KilledEnemyOfficer) Medal(r, "ash_cross", m, o);
        }

        /// <summary>
        /// A single member's own ribbons from a fight outside any squad engagement.
        /// </summary>
        public static List<Award> AfterSoloEngagement(MemberFacts m, bool won, ServiceRecord r)
        {
            var awards = new List<Award>();
            if (r != null) IndividualMerit(r, m, won, awards);
            return awards;
        }

        static void PatchFor(SquadDecorations s, string id, string name, SquadFacts f, List<Award> into)
        {
            // A patch already held yields no award, so each patch appears at most once per squad.
            if (!s.Patches.Add(id)) return;
            into.Add(new Award { Kind = AwardKind.Patch, Id = id, Name = name,
                HolderId = f.SquadId, HolderName = f.SquadName, Count = 1 });
        }

        /// <summary>
        /// Builds the numeral greedily from X, IX, V, IV and I. For example, 14 gives "XIV". An n
        /// of zero or less gives an empty string.
        /// </summary>
        static string Roman(int n)
        {
            var sb = new StringBuilder();
            foreach (var (v, s) in new[] { (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
                while (n >= v) { sb.Append(s); n -= v; }
            return sb.ToString();
        }

        /// <summary>UI-only rename of an earned honour - labelled, never mechanical.</summary>
        public static string RenameHonour(SquadDecorations s, int index, string name)
        {
            // Returns null, and changes nothing, when the squad is null or the index is out of
            // range.
            if (s == null || index < 0 || index >= s.Honours.Count) return null;
            var h = s.Honours[index];
            // Strips the unit and record separators, the pipe and line breaks, so the stored name
            // contains none of them.
            var clean = (name ?? "")
                .Replace('\u001F', ' ').Replace('\u001E', ' ').Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ')
                .Trim();
            while (clean.Contains("  ")) clean = clean.Replace("  ", " ");
            // Cut to 32 characters, then trimmed again so the cut does not leave a trailing space.
            if (clean.Length > MaxHonourName) clean = clean.Substring(0, MaxHonourName).TrimEnd();
            // A blank or all-separator name falls back to the generated name instead of leaving
            // the honour unnamed.
            h.Name = clean.Length == 0 ? HonourName(h) : clean;
            return h.Name;
        }

        /// <summary>The device's name from its stamp: "WHITE SHEEP HILL · WON 95 VS 110".</summary>
        public static string HonourName(BattleHonour h)
        {
            // Only the text before the first '·' is kept. A When of null or empty gives just the
            // verb and the odds.
            var head = (h.When ?? "").Split('·')[0].Trim().ToUpperInvariant();
            // Equal odds read as WON. For example, 95 friendly against 110 hostile gives "HELD 95
            // VS 110".
            var verb = h.Hostile > h.Friendly ? "HELD " : "WON ";
            return (head.Length > 0 ? head + " · " : "") + verb + h.Friendly + " VS " + h.Hostile;
        }

        /// <summary>
        /// Records the trained drill's pip and gives the drill ribbon.
        /// </summary>
        public static Award? AfterDrill(ServiceRecord r, string id, string name, int focus)
        {
            if (r == null) return null;
            r.DrillFocus = focus;
            // A new drill's pip replaces the old one, but the ribbon count keeps adding up.
            return Give(r, DecorationCatalog.Drill, new MemberFacts { Id = id, Name = name });
        }

        /// <summary>An enemy boss's standard was captured.</summary>
        public static Award? AfterColoursTaken(ServiceRecord r, string id, string name)
        {
            return r == null ? (Award?)null : Give(r, DecorationCatalog.ColoursTaken, new MemberFacts { Id = id, Name = name });
        }

        /// <summary>A casualty was treated and lived (see <see cref="LifesaverLedger"/>).</summary>
        public static Award? AfterLifesaver(ServiceRecord r, string id, string name)
        {
            return r == null ? (Award?)null : Give(r, DecorationCatalog.Lifesaver, new MemberFacts { Id = id, Name = name });
        }

        /// <summary>A pinned man held his ground.</summary>
        public static Award? AfterPinnedHeld(ServiceRecord r, string id, string name)
        {
            return r == null ? (Award?)null : Give(r, DecorationCatalog.SteadyUnderFire, new MemberFacts { Id = id, Name = name });
        }

        /// <summary>One-time: reaching Commander grants the star once.</summary>
        public static Award? AfterPromotedCommander(ServiceRecord r, string id, string name)
        {
            if (r == null) return null;
            var awards = new List<Award>();
            // awards[0] is read only when Medal returned true, which is the only case where it
            // added an entry.
            return Medal(r, "commanders_star", new MemberFacts { Id = id, Name = name }, awards) ? (Award?)awards[0] : null;
        }

        /// <summary>
        /// A squad patch no member earns alone: at least two members, every
        /// one holding a drill ribbon. Granted once.
        /// </summary>
        public static bool CheckDrilledUnit(SquadDecorations s, IEnumerable<ServiceRecord> members)
        {
            // Null records are dropped before counting, so they neither make up the two members
            // nor block the patch.
            var list = members?.Where(x => x != null).ToList() ?? new List<ServiceRecord>();
            if (s == null || list.Count < 2 || list.Any(r => r.RibbonCount(DecorationCatalog.Drill) == 0)) return false;
            // Add returns false once the patch is held, so the patch reports true only on the call
            // that grants it.
            return s.Patches.Add(DrilledUnit);
        }

        /// <summary>
        /// The tree ids worn at least three times, deduplicated and alphabetical.
        /// </summary>
        public static List<string> TreePatches(IEnumerable<string> captainTreeIds)
        {
            // Counts each id across the whole sequence. For example, ids a, b, a, a give ["a"].
            return (captainTreeIds ?? Enumerable.Empty<string>()).GroupBy(t => t)
                .Where(g => g.Count() >= PerksForTreePatch).Select(g => g.Key).OrderBy(t => t, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>
    /// Notes which medics treated which patients, and pays out once a
    /// patient's state is known: a patient who is up credits every medic
    /// who treated him, any other settled state drops the note.
    /// </summary>
    public sealed class LifesaverLedger
    {
        readonly Dictionary<string, HashSet<string>> _medicsByPatient = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        readonly HashSet<string> _noted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// How many casualties are on somebody's notes right now.
        /// </summary>
        public int Pending => _medicsByPatient.Count;
        public bool NoteTreated(string medicId, string patientId, long episode = 0)
        {
            if (string.IsNullOrEmpty(medicId) || string.IsNullOrEmpty(patientId) || medicId == patientId) return false;
            // A medic and patient pair is noted only once per episode. The same pair in a new
            // episode reaches the medic set, which still rejects the medic while the patient is
            // pending.
            if (!_noted.Add(medicId + "|" + patientId + "|" + episode)) return false;
            if (!_medicsByPatient.TryGetValue(patientId, out var medics))
                _medicsByPatient[patientId] = medics = new HashSet<string>(StringComparer.Ordinal);
            // True only when this medic is newly on the patient's notes.
            return medics.Add(medicId);
        }
        public List<(string medicId, string patientId)> Resolve(Func<string, PatientState> stateOf)
        {
            var due = new List<(string, string)>();
            if (stateOf == null) return due;
            // The keys are copied first because entries are removed during the loop.
            foreach (var patientId in _medicsByPatient.Keys.ToList())
            {
                var state = stateOf(patientId);
                if (state == PatientState.Down) continue;    // not settled yet: hold
                if (state == PatientState.Up)
                    foreach (var medicId in _medicsByPatient[patientId]) due.Add((medicId, patientId));
                _medicsByPatient.Remove(patientId);
            }
            return due;
        }
    }
}
