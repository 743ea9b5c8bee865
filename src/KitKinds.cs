using System;
using System.Collections.Generic;
using System.Text;

namespace RankAndFile
{
    /// <summary>
    /// A kind of equipment a squad member may be issued. The mod owns the labels, so the page can
    /// say "Heavy armour" rather than "RaF_HeavyArmor".
    /// </summary>
    public static class KitKinds
    {
        public sealed class Kind
        {
            public string Id;
            public string Label;
            public string RafTag;
            /// <summary>
            /// Keywords must already be lowercase letters and digits, since only the tags are
            /// normalised before comparison.
            /// </summary>
            public string[] Keywords;                               // matched against normalised tags (lowercase)
            public bool Weapons; public bool Apparel;
            public bool Reserved;                                   // show it, do not offer it
        }

        public static readonly Kind[] All = new[]
        {
            new Kind { Id = "heavy_weapon", Label = "Heavy weapon", RafTag = "RaF_HeavyWeapon",
                       Keywords = new[] { "heavyweapon", "machinegun", "lmg", "hmg" }, Weapons = true },
            new Kind { Id = "launcher",     Label = "Launcher",     RafTag = "RaF_Launcher",
                       Keywords = new[] { "launcher", "rocket", "grenadelauncher", "mortar" }, Weapons = true },
            new Kind { Id = "heavy_armor",  Label = "Heavy armour", RafTag = "RaF_HeavyArmor",
                       Keywords = new[] { "heavyarmor", "heavyarmour", "powerarmor" }, Apparel = true },
            new Kind { Id = "vehicle",      Label = "Vehicle",      RafTag = "RaF_Vehicle",
                       Keywords = new string[0], Reserved = true },
        };

        /// <summary>
        /// Does a piece carry this kind's tag? The kind's own tag, else any tag whose text contains
        /// one of its keywords, compared letters and digits only, lower-cased.
        /// </summary>
        public static bool Matches(Kind k, System.Collections.Generic.IEnumerable<string> tags, bool isWeapon, bool isApparel)
        {
            if (k == null || k.Reserved || tags == null) return false;
            // An apparel-only kind is not satisfied by a rifle that happens to be tagged for it.
            if (k.Weapons && !isWeapon && !k.Apparel) return false;
            if (k.Apparel && !isApparel && !k.Weapons) return false;
            string a = Norm(k.RafTag);
            foreach (var raw in tags)
            {
                string t = Norm(raw);
                if (t.Length == 0) continue;
                if (t == a) return true;
                if (k.Keywords != null)
                    foreach (var kw in k.Keywords)
                        if (t == kw || t.Contains(kw)) return true;
            }
            return false;
        }

        static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            // Drops everything but letters and digits, so "RaF_HeavyArmor" becomes "rafheavyarmor"
            // and matches regardless of separators or case.
            foreach (var ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }
    }
}
