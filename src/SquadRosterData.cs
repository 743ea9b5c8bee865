using System;
using System.Collections.Generic;
using System.Globalization;

namespace RankAndFile
{
    /// <summary>One member's UI-ready row.</summary>
    public sealed class SquadMemberView
    {
        public string AgentId;
        public string Name;          // the host's name for the member, or the agent id as a fallback
        public Rank Rank;            // NCO badge rank; None for privates/vacant
        public EnlistedGrade Grade;  // the enlisted grade in its own right
        public bool IsCaptain, IsDrillMaster, IsDrilled;
        public double Discipline;    // 0..1, colony-calibrated
        public SuppressionLevel Suppression;

        /// <summary>Readable roster line: the captain, drill master and drilled marks and suppression, or else the rank/grade name.</summary>
        public string Duties
        {
            get
            {
                var bits = new List<string>();
                if (IsCaptain) bits.Add("captain");
                if (IsDrillMaster) bits.Add("drill master");
                if (IsDrilled) bits.Add("drilled");
                if (Suppression != SuppressionLevel.Calm) bits.Add(Suppression.ToString().ToLowerInvariant());
                if (bits.Count > 0) return string.Join(" · ", bits);
                // Shown only when there are no duty marks, so a captain's row shows "captain"
                // without the rank name; Summary always leads with the rank.
                return Rank != Rank.None ? RankInfo.Name(Rank) : EnlistedGrades.Name(Grade);
            }
        }

        /// <summary>Short badge for the member's grade/rank.</summary>
        public string Tag { get { return Rank != Rank.None ? RankInfo.Tag(Rank) : EnlistedGrades.Tag(Grade); } }

        public string Summary
        {
            get
            {
                string s = Rank == Rank.None ? EnlistedGrades.Name(Grade) : RankInfo.Name(Rank);
                if (IsCaptain) s += " · captain";
                if (IsDrillMaster) s += " · drill master";
                if (IsDrilled) s += " · drilled";
                if (Suppression != SuppressionLevel.Calm) s += " · " + Suppression.ToString().ToLowerInvariant();
                return s;
            }
        }
    }

    /// <summary>
    /// Everything the Squad modal renders, derived from the owning squad's record and the captain
    /// registry. Pure — the host builds it with plain delegates from whatever math it already has (its discipline
    /// lens, its drill-service sets, its suppression map), so this stays engine-light and testable.
    /// </summary>
    public sealed class SquadRosterData
    {
        public bool HasSquad;            // false ⇒ only NoSquadReason is meaningful
        public string NoSquadReason;
        public string SquadId, SquadName;
        public Stance Stance;
        public FormationShape Formation;
        public bool FormationOff;        // player-owned "leave my drill alone" switch
        public Doctrine Doctrine;
        public int Hotkey;               // 0 unbound, else 1..10 (10 = Ctrl+0)
        public bool Leaderless;          // no captain recorded, or the captain id resolves to no member
        public string CaptainName;
        public Rank CaptainRank;
        public string SuccessorName;     // the highest-rank non-captain member, a stand-in for a real succession model
        public Rank SuccessorRank;
        public string AideId, AideName;  // the captain's recorded aide (command chain; null when none)
        public bool AideInSquad;         // the aide is a member of this squad
        public int Battles;               // engagements credited to this squad
        public bool IsVeteran;            // the veterancy meter crossed its threshold
        public DrillFocus DrillFocus;  // what the squad's first Drill slot drills for
        public bool DrillRunning;      // the squad's Drill grid has something switched on
        public bool ChainOfCommand;    // the player's switch (command chain)
        public string CustomDoctrineName;   // the attached Custom's name, or null when on a built-in

        public readonly List<SquadMemberView> Members = new List<SquadMemberView>();

        public string StanceName { get { return StanceCatalog.Get(Stance).Name; } }
        public string StanceBlurb { get { return StanceCatalog.Get(Stance).Blurb; } }
        public string DoctrineName { get { return CustomDoctrineName ?? DoctrineCatalog.Get(Doctrine).Name; } }   // an attached Custom stands in for the built-in
        public string DoctrineBlurb { get { return DoctrineCatalog.Get(Doctrine).Blurb; } }
        public string DrillFocusName { get { return DrillCatalog.Get(DrillFocus).Name; } }
        /// <summary>
        /// Key 10 displays as Ctrl+0; 0 or any out-of-range value shows "unbound".
        /// </summary>
        public string HotkeyCaption { get { return Hotkey < 1 || Hotkey > 10 ? "unbound" : "Ctrl+" + (Hotkey == 10 ? "0" : Hotkey.ToString(CultureInfo.InvariantCulture)); } }

        /// <summary>Mean discipline across the members (0 when there are none) — the squad readout.</summary>
        public double AverageDiscipline
        {
            get
            {
                if (Members.Count == 0) return 0;
                double t = 0; for (int i = 0; i < Members.Count; i++) t += Members[i].Discipline;
                return t / Members.Count;
            }
        }

        public static SquadRosterData None(string reason) { return new SquadRosterData { HasSquad = false, NoSquadReason = reason }; }

        /// <summary>
        /// Compose the modal's data. nameOf/disciplineOf/isDrilled/suppressionOf are OPTIONAL delegates the host supplies
        /// with its own math (null/throw ⇒ safe defaults). gradeOf is the host's grade read (null ⇒ Private), consulted
        /// only for members without a registry record.
        /// </summary>
        public static SquadRosterData Build(SquadRecord squad, CaptainRegistry registry, Func<string, string> nameOf,
                                            Func<string, double> disciplineOf, Func<string, bool> isDrilled,
                                            Func<string, SuppressionLevel> suppressionOf,
                                            DrillFocus drillFocus, bool drillRunning,
                                            bool chainOfCommand, Func<string, EnlistedGrade> gradeOf = null)
        {
            if (squad == null) return None("No squad — select a colonist who is in one.");
            var d = new SquadRosterData { HasSquad = true, SquadId = squad.Id, SquadName = squad.Name, Stance = squad.Stance,
                                          Formation = squad.Formation, FormationOff = squad.FormationOff,
                                          Doctrine = squad.Doctrine, Hotkey = squad.Hotkey, Battles = squad.Battles, IsVeteran = squad.IsVeteran,
                                          DrillFocus = drillFocus, DrillRunning = drillRunning,
                                          ChainOfCommand = chainOfCommand };
            for (int i = 0; i < squad.MemberIds.Count; i++)
            {
                string id = squad.MemberIds[i];
                if (string.IsNullOrEmpty(id)) continue;
                CaptainRecord rec = null;
                if (registry != null) registry.TryGet(id, out rec);
                d.Members.Add(new SquadMemberView
                {
                    AgentId = id,
                    Name = Safe(nameOf, id) ?? id,
                    Rank = rec != null ? rec.Rank : Rank.None,
                    Grade = rec == null && gradeOf != null ? SafeGrade(gradeOf, id) : EnlistedGrade.Private,
                    IsCaptain = id == squad.CaptainId,
                    IsDrillMaster = rec != null && rec.Role == Role.DrillMaster,
                    IsDrilled = SafeBool(isDrilled, id),
                    Discipline = SafeDouble(disciplineOf, id),
                    Suppression = SafeSuppression(suppressionOf, id)
                });
            }
            // Captain bound by id, not by name.
            for (int i = 0; i < d.Members.Count; i++)
                if (d.Members[i].IsCaptain) { d.CaptainName = d.Members[i].Name; d.CaptainRank = d.Members[i].Rank; }
            // Leaderless also covers a CaptainId naming someone not in MemberIds, since no row
            // matches it.
            d.Leaderless = string.IsNullOrEmpty(squad.CaptainId) || d.CaptainName == null;
            // The command chain: captain's recorded aide, resolved even when the aide is NOT in this
            // squad.
            CaptainRecord capRec;
            if (!string.IsNullOrEmpty(squad.CaptainId) && registry != null && registry.TryGet(squad.CaptainId, out capRec)
                && capRec != null && !string.IsNullOrEmpty(capRec.AideId))
            {
                d.AideId = capRec.AideId;
                // AideName can be null (a null result or a throw from nameOf) even when AideId is
                // set; unlike member rows there is no id fallback.
                d.AideName = Safe(nameOf, capRec.AideId);
                for (int i = 0; i < d.Members.Count; i++)
                    if (d.Members[i].AgentId == capRec.AideId) { d.AideInSquad = true; break; }
            }
            // Successor proxy: highest-rank non-captain member.
            for (int i = 0; i < d.Members.Count; i++)
            {
                SquadMemberView m = d.Members[i];
                // Unranked members, i.e. without a registry record or with Rank.None, are never
                // successors; the name stays null when nobody is ranked.
                if (m.IsCaptain || m.Rank == Rank.None) continue;
                // A strict greater-than means that among equal ranks the earliest member in list
                // order is kept.
                if (d.SuccessorName == null || RankInfo.Order(m.Rank) > RankInfo.Order(d.SuccessorRank))
                { d.SuccessorName = m.Name; d.SuccessorRank = m.Rank; }
            }
            return d;
        }

        /// <summary>
        /// Every delegate call goes through a wrapper that swallows exceptions, so one faulty host
        /// lookup degrades a single field instead of failing the whole modal.
        /// </summary>
        private static string Safe(Func<string, string> f, string id) { try { return f != null ? f(id) : null; } catch { return null; } }
        /// <summary>
        /// This is only reached when gradeOf is non-null, so unlike the others it does not check
        /// for null.
        /// </summary>
        private static EnlistedGrade SafeGrade(Func<string, EnlistedGrade> f, string id) { try { return f(id); } catch { return EnlistedGrade.Private; } }
        private static bool SafeBool(Func<string, bool> f, string id) { try { return f != null && f(id); } catch { return false; } }
        private static double SafeDouble(Func<string, double> f, string id) { try { return f != null ? f(id) : 0; } catch { return 0; } }
        private static SuppressionLevel SafeSuppression(Func<string, SuppressionLevel> f, string id)
        { try { return f != null ? f(id) : SuppressionLevel.Calm; } catch { return SuppressionLevel.Calm; } }
    }
}
