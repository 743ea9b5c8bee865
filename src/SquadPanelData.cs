using System;
using System.Collections.Generic;
using System.Globalization;

namespace RankAndFile
{
    /// <summary>
    /// One member row of the squad panel — no game assembly. Rank drives the tag: a
    /// rank member shows his rank tag, any other his enlistment grade.
    /// </summary>
    public sealed class SquadMemberView
    {
        public string AgentId;
        public string Name;
        public Rank Rank;                 // None for enlisted soldiers (grade-labelled)
        public EnlistedGrade Grade;       // enlistment grade when he holds no rank
        public bool IsCaptain;
        public bool IsDrillMaster;

        /// <summary>His battlefield position. The captain is not a position:
        /// see <see cref="IsCaptain"/>.</summary>
        public SquadPosition Position;

        public bool IsDrilled;
        public double Discipline;         // 0..1 normalised

        public SuppressionLevel Suppression;

        /// <summary>
        /// Here the medic is a Position value, unlike SquadRecord, which keeps MedicId apart from
        /// Positions.
        /// </summary>
        public bool IsMedic { get { return Position == SquadPosition.Medic; } }

        public string Duties
        {
            get
            {
                var parts = new List<string>();
                if (IsCaptain) parts.Add("captain");
                // A captain with no position shows only "captain". Any other member always shows
                // his position, even "none".
                if (!IsCaptain || Position != SquadPosition.None) parts.Add(Position.ToString().ToLowerInvariant());
                if (IsDrillMaster) parts.Add("drill master");
                if (IsDrilled) parts.Add("drilled");
                if (Suppression != SuppressionLevel.Calm) parts.Add(Suppression.ToString().ToLowerInvariant());
                return string.Join(" · ", parts);
            }
        }

        public string Tag
        {
            get
            {
                // The rank tag wins, and the grade is used only when Rank is None.
                return Rank != Rank.None
                    ? RankInfo.Tag(Rank)
                    : EnlistedGrades.Tag(Grade);
            }
        }

        public string Summary
        {
            get
            {
                // The name follows the same rule as Tag.
                string s = Rank == Rank.None ? EnlistedGrades.Name(Grade) : RankInfo.Name(Rank);
                if (IsCaptain) s += " · captain";
                if (IsDrillMaster) s += " · drill master";
                if (Position != SquadPosition.None) s += " · " + Position.ToString().ToLowerInvariant();
                if (IsDrilled) s += " · drilled";
                if (Suppression != SuppressionLevel.Calm) s += " · " + Suppression.ToString().ToLowerInvariant();
                return s;
            }
        }
    }

    /// <summary>
    /// The squad panel's read model: the membership and the command headline
    /// (stance / doctrine / captain, successor, aide, medic). <see cref="HasSquad"/>
    /// false is the empty state — a colonist selected who is not in any squad.
    ///
    /// <para>
    /// Pure: built from a squad record (or null), a CaptainRegistry, and small
    /// delegates (name, discipline, drilled, suppression, grade) the caller backs
    /// with the game's data.</para>
    /// </summary>
    public sealed class SquadRosterData
    {
        public bool HasSquad;
        public string NoSquadReason;             // set (HasSquad false) when there is none

        public string SquadId;
        public string SquadName;
        public Stance Stance;
        public FormationShape Formation;
        public bool FormationOff;        // the player declined the shape for this squad
        public Doctrine Doctrine;
        public int Hotkey;             // is bound; 0 when not

        // Command structure.
        public bool Leaderless;        // no captain designated (or designated but not resolvable)
        public string CaptainName;
        public Rank CaptainRank;
        public string SuccessorName;
        public Rank SuccessorRank;
        public string AideId;
        public string AideName;
        public bool AideInSquad;       // the aide is also a member of this squad

        // The name of the squad's medic, or null when none is designated.
        public string MedicName;
        // Whether medics are enabled at all, independent of the member list.
        public bool MedicsAvailable;

        // Whether positions are enabled at all, independent of the member list.
        public bool RolesAvailable;

        // Battlefield progression: the squad's credited engagements, and whether it has graduated.
        public int Battles;
        public bool IsVeteran;

        // Drill focus: what the panel renders as the current focus, and whether a drill is running.
        public DrillFocus DrillFocus;
        public bool DrillRunning;
        public bool ChainOfCommand;    // whether chain of command is on

        // A player-authored doctrine's name wins over the catalog; null when none.
        public string CustomDoctrineName;

        public readonly List<SquadMemberView> Members = new List<SquadMemberView>();

        /// <summary>Stance name.</summary>
        public string StanceName { get { return StanceCatalog.Get(Stance).Name; } }
        /// <summary>Stance blurb.</summary>
        public string StanceBlurb { get { return StanceCatalog.Get(Stance).Blurb; } }
        public string DoctrineName { get { return CustomDoctrineName ?? DoctrineCatalog.Get(Doctrine).Name; } }
        public string DoctrineBlurb { get { return DoctrineCatalog.Get(Doctrine).Blurb; } }
        public string DrillFocusName { get { return DrillCatalog.Get(DrillFocus).Name; } }

        /// <summary>Hotkey label: "Ctrl+N", or "unbound".</summary>
        public string HotkeyCaption
        {
            get
            {
                // For example, hotkey 3 shows "Ctrl+3", hotkey 10 shows "Ctrl+0", and 0 shows
                // "unbound".
                return Hotkey < 1 || Hotkey > 10
                    ? "unbound"
                    : "Ctrl+" + (Hotkey == 10 ? "0" : Hotkey.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Average member discipline, 0..1 (0 when empty).</summary>
        public double AverageDiscipline
        {
            get
            {
                // An empty squad returns 0 to avoid dividing by zero.
                if (Members.Count == 0) return 0;
                double sum = 0;
                for (int i = 0; i < Members.Count; i++) sum += Members[i].Discipline;
                return sum / Members.Count;
            }
        }

        /// <summary>The empty state.</summary>
        public static SquadRosterData None(string reason)
        {
            // Every other field stays at its default.
            return new SquadRosterData { HasSquad = false, NoSquadReason = reason };
        }

        /// <summary>
        /// Build from a squad (or null = none). <paramref name="registry"/> /
        /// <paramref name="gradeOf"/> may be null. The delegates supply
        /// per-member name / discipline / drilled / suppression and may return
        /// null/0/false — the view degrades but never throws.
        /// </summary>
        public static SquadRosterData Build(
            SquadRecord squad, CaptainRegistry registry,
            Func<string, string> nameOf,
            Func<string, double> disciplineOf,
            Func<string, bool> isDrilled,
            Func<string, SuppressionLevel> suppressionOf,
            DrillFocus drillFocus,
            bool drillRunning,
            bool chainOfCommand,
            Func<string, EnlistedGrade> gradeOf = null, bool medicsAvailable = false, bool rolesAvailable = false)
        {
            if (squad == null)
                return None("No squad — select a colonist who is in one.");

            var d = new SquadRosterData
            {
                HasSquad = true,
                SquadId = squad.Id, SquadName = squad.Name,
                Stance = squad.Stance, Formation = squad.Formation,
                FormationOff = squad.FormationOff,
                Doctrine = squad.Doctrine, Hotkey = squad.Hotkey,
                Battles = squad.Battles, IsVeteran = squad.IsVeteran,
                DrillFocus = drillFocus, DrillRunning = drillRunning,
                ChainOfCommand = chainOfCommand, MedicsAvailable = medicsAvailable, RolesAvailable = rolesAvailable
            };

            for (int i = 0; i < squad.MemberIds.Count; i++)
            {
                string pawnId = squad.MemberIds[i];
                // Empty ids get no row, so row count can be lower than MemberIds.Count.
                if (string.IsNullOrEmpty(pawnId)) continue;

                CaptainRecord rec = null;
                // With no registry, every member is unranked and none is a drill master.
                if (registry != null) registry.TryGet(pawnId, out rec);

                // Name falls back to the id, so a built row never has a null name. The grade is
                // asked only when the registry has no record for him, and a member with a record
                // keeps the default grade.
                var m = new SquadMemberView
                {
                    AgentId = pawnId,
                    Name = Safe(nameOf, pawnId) ?? pawnId,
                    // Rank first, else the enlistment grade, else untagged.
                    Rank = rec != null ? rec.Rank : Rank.None,
                    Grade = (rec == null && gradeOf != null) ? SafeGrade(gradeOf, pawnId) : default(EnlistedGrade),
                    IsCaptain = pawnId == squad.CaptainId,
                    IsDrillMaster = rec != null && rec.Role == Role.DrillMaster,
                    Position = squad.PositionOf(pawnId),
                    IsDrilled = SafeBool(isDrilled, pawnId),
                    Discipline = SafeDouble(disciplineOf, pawnId),
                    Suppression = SafeSuppression(suppressionOf, pawnId)
                };
                d.Members.Add(m);
            }

            // Medic: walk the built members (already name-resolved).
            for (int i = 0; i < d.Members.Count; i++)
            {
                SquadMemberView m = d.Members[i];
                // If several rows show Medic, the last one in member order supplies the name.
                if (m.IsMedic) d.MedicName = m.Name;
            }

            for (int i = 0; i < d.Members.Count; i++)
            {
                SquadMemberView m = d.Members[i];
                // CaptainName stays null when no row matches CaptainId.
                if (m.IsCaptain)
                {
                    d.CaptainName = m.Name;
                    d.CaptainRank = m.Rank;
                }
            }
            // The squad is leaderless when no captain is designated or the designated one has no
            // member row.
            d.Leaderless = string.IsNullOrEmpty(squad.CaptainId) || d.CaptainName == null;

            // The captain's aide, and whether he serves in this squad too.
            CaptainRecord captainRec;
            if (!string.IsNullOrEmpty(squad.CaptainId) && registry != null
                && registry.TryGet(squad.CaptainId, out captainRec) && captainRec != null
                && !string.IsNullOrEmpty(captainRec.AideId))
            {
                d.AideId = captainRec.AideId;
                // Unlike member names there is no fallback to the id here, so AideName may be null
                // while AideId is set.
                d.AideName = Safe(nameOf, captainRec.AideId);
                for (int i = 0; i < d.Members.Count; i++)
                {
                    // An aide who serves elsewhere still shows, with AideInSquad false.
                    if (d.Members[i].AgentId == captainRec.AideId) { d.AideInSquad = true; break; }
                }
            }

            // Successor: the highest-ranked member other than the captain.
            for (int i = 0; i < d.Members.Count; i++)
            {
                var member = d.Members[i];
                if (member.IsCaptain) continue;
                // Enlisted members are never successors, so the successor stays null when no other
                // member holds a rank.
                if (member.Rank == Rank.None) continue;   // enlisted never succeeds
                // The null check makes the first ranked member win outright. After that only a
                // strictly higher order replaces him, so among equal ranks the earliest member
                // wins.
                if (d.SuccessorName == null || RankInfo.Order(member.Rank) > RankInfo.Order(d.SuccessorRank))
                {
                    d.SuccessorName = member.Name;
                    d.SuccessorRank = member.Rank;
                }
            }

            return d;
        }

        private static string Safe(Func<string, string> f, string id)
        {
            // A delegate that throws is treated as returning null, so one bad lookup never breaks
            // the panel.
            try { return f != null ? f(id) : null; } catch { return null; }
        }
        private static EnlistedGrade SafeGrade(Func<string, EnlistedGrade> f, string id)
        {
            // There is no null check here because Build calls this only when gradeOf is non-null.
            // A throw falls back to Private.
            try { return f(id); } catch { return EnlistedGrade.Private; }
        }
        private static bool SafeBool(Func<string, bool> f, string id)
        {
            try { return f != null && f(id); } catch { return false; }
        }
        private static double SafeDouble(Func<string, double> f, string id)
        {
            try { return f != null ? f(id) : 0.0; } catch { return 0.0; }
        }
        private static SuppressionLevel SafeSuppression(Func<string, SuppressionLevel> f, string id)
        {
            try { return f != null ? f(id) : SuppressionLevel.Calm; } catch { return SuppressionLevel.Calm; }
        }
    }
}
