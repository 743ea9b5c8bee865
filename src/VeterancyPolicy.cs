namespace RankAndFile
{
    /// <summary>
    /// Pure veterancy rules: when an engagement counts, when a squad
    /// graduates to a veteran unit, who is bonded, and the line that
    /// announces a graduation.
    /// </summary>
    public static class VeterancyPolicy
    {
        /// <summary>Engagements a squad must walk out of before it graduates.</summary>
        public const int BattlesToGraduate = 3;
        /// <summary>
        /// When false, any engagement the squad came out of with survivors
        /// counts, won or not; true restores the wins-only rule.
        /// </summary>
        public const bool WonBattlesOnly = false;
        /// <summary>
        /// This is a plain constant value; it is not read anywhere in this class.
        /// </summary>
        public const double VeteranDiscipline = 0.05;

        /// <summary>
        /// Does this engagement count toward graduation? Only when some
        /// member came through it; total wipes never count.
        /// </summary>
        public static bool Counts(bool won, bool anyMemberSurvived)
        {
            // A total wipe never counts, even under a won flag.
            if (!anyMemberSurvived) return false;
            // While WonBattlesOnly is false, any engagement with survivors counts, so won alone
            // does not decide it.
            return won || !WonBattlesOnly;
        }

        /// <summary>
        /// Latch rule: would THIS engagement graduate the squad? Pure. The
        /// first one that crosses the bar latches; once latched it never
        /// re-evaluates.
        /// </summary>
        public static bool Graduates(int battlesAfter, bool alreadyVeteran)
        {
            // The test is >= rather than ==, so a count that jumps past 3 still graduates, but
            // only while the squad is not yet a veteran.
            return !alreadyVeteran && battlesAfter >= BattlesToGraduate;
        }

        /// <summary>
        /// Bonded: shared the captain's squad, and that squad is a veteran
        /// unit. Pure.
        /// </summary>
        public static bool IsBonded(bool sharedTheCaptainsSquad, bool squadIsVeteran)
        {
            return sharedTheCaptainsSquad && squadIsVeteran;
        }

        /// <summary>Bonded grief applies to a bonded member with no other ties present.</summary>
        public static bool UseBondedGrief(bool bonded, bool tiesPresent)
        {
            // Bonded grief stands aside whenever other ties are present, even for a bonded member.
            return bonded && !tiesPresent;
        }

        /// <summary>The announcement line for a squad's graduation.</summary>
        public static string GraduationLine(string squadName, int battles)
        {
            // A null name falls back to "The squad"; the battles count is printed as given.
            return (squadName ?? "The squad") + " is a veteran unit after "
                + battles + " engagement(s) — they hold together now in a way they did not.";
        }
    }
}
