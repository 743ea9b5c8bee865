using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>Classifies a faction's display name into one of three award forms. Declared
    /// factions use their declaration; everyone else classifies by whole words in the name and
    /// falls to Pragmatic.</summary>
    public static class FactionArchetypePolicy
    {
        public const FactionArchetype Default = FactionArchetype.Pragmatic;

        static readonly Dictionary<string, FactionArchetype> _declared =
            new Dictionary<string, FactionArchetype>(StringComparer.OrdinalIgnoreCase)
            {
                // The vanilla starting factions — pirates and road gangs, not servers.
                { "Scavengers", FactionArchetype.Pragmatic },
                { "Raiders", FactionArchetype.Pragmatic }
            };

        // Curated word lists, kept short on purpose: each entry has to beat "when in doubt,
        // Pragmatic", which is the safe side when classification is wrong.
        static readonly string[] _militaryWords =
            { "remnant", "remnants", "legion", "militia", "army", "guard", "regiment", "battalion", "corps", "marines" };
        static readonly string[] _ideologicalWords =
            { "order", "church", "cult", "creed", "collective", "institute", "academy", "covenant", "faithful" };

        /// <summary>Substrates (a loader, another mod) declare their factions' archetypes.</summary>
        public static void Declare(string displayName, FactionArchetype archetype)
        {
            if (string.IsNullOrEmpty(displayName)) return;
            // Later declarations overwrite earlier ones; keys compare case-insensitively.
            _declared[displayName] = archetype;
        }

        /// <summary>Resets the declaration table to the defaults above.</summary>
        internal static void ResetDeclarations()
        {
            // After clearing, the two vanilla defaults are put back, so the table is never left
            // empty.
            _declared.Clear();
            _declared["Scavengers"] = FactionArchetype.Pragmatic;
            _declared["Raiders"] = FactionArchetype.Pragmatic;
        }

        public static FactionArchetype Classify(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return Default;
            // A declaration wins over any word in the name.
            if (_declared.TryGetValue(displayName, out var declared)) return declared;

            string lower = displayName.ToLowerInvariant();
            // Military words are tested first, so a name holding both kinds, such as "Guard
            // Order", classifies as FormalMilitary.
            foreach (var word in _militaryWords)
                if (ContainsWord(lower, word)) return FactionArchetype.FormalMilitary;
            foreach (var word in _ideologicalWords)
                if (ContainsWord(lower, word)) return FactionArchetype.Ideological;
            return Default;
        }

        // Whole-word match ("order" must not hit "border"): no letter may come directly before
        // or after the match.
        static bool ContainsWord(string haystack, string word)
        {
            int start = 0;
            while (true)
            {
                int i = haystack.IndexOf(word, start, StringComparison.Ordinal);
                if (i < 0) return false;
                bool leftOk = i == 0 || !char.IsLetter(haystack[i - 1]);
                int end = i + word.Length;
                bool rightOk = end >= haystack.Length || !char.IsLetter(haystack[end]);
                if (leftOk && rightOk) return true;
                // Restarting one character past the last hit lets "bordering order" still find its
                // second, whole-word "order".
                start = i + 1;
            }
        }
    }
}
