using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// An officer's fixed deck of tactic cards (a tactic can go in any slot;
    /// the Command keys read as tabletop cards).
    /// CaptainRecord.DeckSlots holds one tactic id per slot (SlotKeys order,
    /// "" = empty); this resolves what the record turns out to mean.
    /// </summary>
    public static class TacticLoadout
    {
        /// <summary>The deck's card keys, in slot order.</summary>
        public static readonly string[] SlotKeys = { "F", "Z", "H", "J", "K", "L" };
        public static int SlotCount => SlotKeys.Length;

        /// <summary>The deck as ids, fixed length: entries that name no tactic
        /// or repeat read empty, keeping the first occurrence; empty slots then
        /// fill from the catalog.</summary>
        public static string[] Slots(CaptainRecord rec)
        {
            var slots = new string[SlotCount];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (rec != null)
                for (var i = 0; i < rec.DeckSlots.Count && i < SlotCount; i++)
                {
                    var id = rec.DeckSlots[i];
                    // seen.Add fails on a repeat, so only the first copy of a duplicated id keeps
                    // its slot.
                    if (!string.IsNullOrEmpty(id) && TacticCatalog.Get(id) != null && seen.Add(id))
                        slots[i] = id;
                }
            // Empty slots auto-fill from the catalog, in catalog order, skipping
            // ids already placed.
            var si = 0;
            foreach (var def in TacticCatalog.All)
            {
                if (seen.Contains(def.Id)) continue;
                while (si < SlotCount && slots[si] != null) si++;
                // With nine tactics and six slots, filling stops once the deck is full, so some
                // tactics are left out.
                if (si >= SlotCount) break;
                slots[si] = def.Id;
                seen.Add(def.Id);
            }
            return slots;
        }

        /// <summary>
        /// Returns -1 when the tactic is not in the resolved deck, including the auto-filled slots.
        /// </summary>
        public static int SlotOf(CaptainRecord rec, string tacticId) =>
            Array.IndexOf(Slots(rec), tacticId);

        /// <summary>Assigns a tactic to a card (in-world deck editing — the
        /// Command window's Manage mode): whatever held that slot moves to the
        /// tactic's old slot. False for an unknown tactic or a bad slot.</summary>
        public static bool Assign(CaptainRecord rec, string tacticId, int slot)
        {
            if (rec == null || TacticCatalog.Get(tacticId) == null ||
                slot < 0 || slot >= SlotCount) return false;
            var slots = Slots(rec);
            var from = Array.IndexOf(slots, tacticId);
            // Placing a tactic in the slot it already holds is a no-op and reports false.
            if (from == slot) return false;
            var displaced = slots[slot];
            slots[slot] = tacticId;
            // A swap: the displaced tactic moves to the tactic's old slot; if the tactic was not
            // in the deck, the displaced one simply drops out.
            if (from >= 0) slots[from] = displaced;
            rec.DeckSlots.Clear();
            // The record is rewritten in full with all six resolved slots, so auto-filled choices
            // become fixed from then on.
            foreach (var s in slots) rec.DeckSlots.Add(s ?? "");
            return true;
        }

        /// <summary>The orders-menu action id for a deck card: "slot:{tactic}:{slot}".
        /// Tactics appear in SEVERAL cards' menus, so the id carries which card
        /// it keys — else whichever slot matched first (the first menu row)
        /// would always win, whichever key was pressed. Legacy "tac:{id}" ids
        /// no longer resolve.</summary>
        public static string ActionId(string tacticId, int slot) => "slot:" + tacticId + ":" + slot;

        /// <summary>Splits an orders-menu id back into (tactic, slot). False for
        /// anything else (including legacy "tac:" ids, which no longer resolve).</summary>
        public static bool TryParseAction(string actionId, out string tacticId, out int slot)
        {
            tacticId = null; slot = -1;
            if (string.IsNullOrEmpty(actionId) || !actionId.StartsWith("slot:", StringComparison.Ordinal)) return false;
            // The last colon is used so the slot number is split off even if a tactic id contains
            // a colon.
            var colon = actionId.LastIndexOf(':');
            // A colon at index 5 or earlier leaves an empty tactic id, so "slot::3" is rejected.
            if (colon <= 5) return false;
            tacticId = actionId.Substring(5, colon - 5);
            // The slot is not range-checked here; callers must bound it against SlotCount.
            return int.TryParse(actionId.Substring(colon + 1), out slot);
        }
    }
}
