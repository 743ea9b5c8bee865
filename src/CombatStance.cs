/*
 * Reads and sets the player's combat stance for the colony and for each colonist through CoreLink,
 * and carries those choices through a save. Serialize writes the colony stance, or "-", followed
 * by key=stance lines. Stage parses such a blob into pending state on load, and Tick applies it
 * once CoreLink reports stance control available: the colony first, then each colonist as they are
 * found. Clear discards anything still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ascent;
using Ascent.Entities;
using Ascent.Utilities;
using Godot;

namespace RankAndFile
{
    /// <summary>
    /// The player's combat stance (aggressive / defensive / neutral) for the colony and per colonist, read and set
    /// through CoreLink. Saved choices are staged on load and re-applied once stance control is available.
    /// </summary>
    internal static class CombatStance
    {
        internal static readonly string[] Names = { "aggressive", "defensive", "neutral" };
        private static Dictionary<string, string> _pending;
        private static string _pendingColony;
        private static bool _colonyPending;

        /// <summary>
        /// Capitalises the first letter: "defensive" gives "Defensive", and null or empty gives "".
        /// </summary>
        internal static string Label(string s) => string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>Sets the colony stance and resets every colonist's own stance.</summary>
        internal static string SetColony(string stance)
        {
            // CoreLink returns an error message or null; on error the colonists' stances are left
            // untouched.
            string err = CoreLink.SetColonyStance(stance);
            if (err != null) return err;
            foreach (Human h in RankAndFileMod.PlayerHumans()) CoreLink.SetStance(h, null);
            return null;
        }

        internal static string Serialize(System.Func<string, string> toKey)
        {
            var b = new StringBuilder();
            b.Append(CoreLink.ColonyStance() ?? "-").Append('\n');
            foreach (Human h in RankAndFileMod.PlayerHumans())
            {
                string s = CoreLink.OwnStanceOf(h);
                if (s == null) continue;
                string key = toKey(RankAndFileMod.IdOf(h));
                // A key containing '=' or a newline would break the line format, so that colonist
                // is not saved.
                if (string.IsNullOrEmpty(key) || key.IndexOf('=') >= 0 || key.IndexOf('\n') >= 0) continue;
                b.Append(key).Append('=').Append(s).Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Always resets pending state and marks the colony stance for re-application, even for an
        /// empty blob, in which case the staged colony stance is null.
        /// </summary>
        internal static void Stage(string blob, System.Func<string, string> fromKey)
        {
            _pending = new Dictionary<string, string>(StringComparer.Ordinal);
            _pendingColony = null; _colonyPending = true;
            if (string.IsNullOrEmpty(blob)) return;
            string[] lines = blob.Split('\n');
            // A "-" or blank first line leaves the staged colony stance null.
            if (lines.Length != 0 && lines[0].Trim() != "-" && lines[0].Trim().Length > 0) _pendingColony = lines[0].Trim();
            foreach (string line in lines.Skip(1))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it are ignored; the empty string after a
                // trailing newline ends up here.
                if (eq <= 0) continue;
                string id = fromKey(line.Substring(0, eq).Trim());
                if (!string.IsNullOrEmpty(id)) _pending[id] = line.Substring(eq + 1).Trim();
            }
        }

        internal static void Clear()
        {
            _pending = null;
            _pendingColony = null;
            _colonyPending = false;
        }

        /// <summary>
        /// Does nothing until stance control is available. Each colonist's staged stance is applied
        /// once and then removed, and colonists not yet present keep theirs for later ticks.
        /// </summary>
        internal static void Tick()
        {
            if (!CoreLink.StanceAvailable) return;
            if (_colonyPending)                                // staged on load
            {
                CoreLink.SetColonyStance(_pendingColony);
                _colonyPending = false;
            }
            if (_pending == null || _pending.Count == 0) return;
            foreach (Human h in RankAndFileMod.PlayerHumans())
            {
                string id = RankAndFileMod.IdOf(h);
                if (id == null || !_pending.TryGetValue(id, out string s)) continue;
                CoreLink.SetStance(h, s);
                _pending.Remove(id);
            }
        }
    }
}
