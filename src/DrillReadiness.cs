using System;
using System.Globalization;

namespace RankAndFile
{
    // The squad page's drill line: how many of the squad have been drilled, in what, and the
    // soonest drill hours among them.
    public struct DrillReadiness
    {
        public int Drilled;
        public int Total;
        public double SoonestHours;
        public string Focus;     // "Bayonet", or "Mixed", or null when none are drilled

        public string Line
        {
            get
            {
                // Focus and Total are not read when nobody is drilled.
                if (Drilled == 0) return "NOT DRILLED";
                // The whole line is upper-cased, so a focus name "Bayonet" shows as "BAYONET".
                return ("DRILLED " + Drilled + "/" + Total + " · " + Focus + " · "
                        + SoonestHours.ToString("0.0", CultureInfo.InvariantCulture) + "H").ToUpperInvariant();
            }
        }
    }
}
