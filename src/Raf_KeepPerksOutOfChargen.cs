using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Dec;
using HarmonyLib;

namespace RankAndFile
{
    /// <summary>
    /// Our perks are earned by commissioning and are never base-genome traits. Chargen can still roll
    /// them, so after <see cref="TraitTracker.Initialize"/> every trait carrying our prefix is stripped
    /// and each one replaced with a weighted vanilla trait.
    /// </summary>
    [HarmonyPatch(typeof(TraitTracker), nameof(TraitTracker.Initialize))]
    internal static class Raf_KeepPerksOutOfChargen
    {
        internal const string OwnedPrefix = "RankAndFile_";

        private static bool _warned;

        private static void Postfix(TraitTracker __instance)
        {
            try
            {
                // Every exit of this postfix happens before or inside the try, so a throw anywhere
                // only logs and leaves the rolled traits.
                if (__instance == null) return;

                // Ordinal prefix match, so culture settings can't change which traits count as
                // ours.
                List<TraitDec> ours = __instance.GetAllTraits()
                    .Where(t => t != null && t.DecName != null && t.DecName.StartsWith(OwnedPrefix, StringComparison.Ordinal))
                    .ToList();
                if (ours.Count == 0) return;

                // Removal happens before the pool is built, so the stripped traits no longer block
                // conflict checks on their replacements.
                foreach (TraitDec t in ours) __instance.RemoveTrait(t);

                // Replace each roll we removed with a <i>vanilla</i> trait, weighted by SelectionWeight.
                int restored = 0;
                for (int i = 0; i < ours.Count; i++)
                {
                    // The pool is rebuilt on every pass, so a trait just added (and anything
                    // clashing with it) drops out before the next pick.
                    List<TraitDec> pool = Database<TraitDec>.List
                        .Where(t => t != null
                                    && t.DecName != null
                                    && !t.DecName.StartsWith(OwnedPrefix, StringComparison.Ordinal)
                                    // Skip ones the pawn already has or that clash with what it has.
                                    && !__instance.HasTrait(t)
                                    && !__instance.HasConflictingTrait(t))
                        .ToList();
                    // If the pool runs dry, the pawn ends up with fewer traits than it rolled, and
                    // restored counts only those actually added.
                    if (pool.Count == 0) break;

                    TraitDec pick = WeightedPick(pool);
                    if (pick == null) break;
                    __instance.AddTrait(pick);
                    restored++;
                }

                // A static flag, so the notice logs once per process for the first pawn only;
                // later counts go unreported.
                if (!_warned)
                {
                    _warned = true;
                    Log.Info($"[chargen] guard active — Rank and File traits are earned, not rolled. "
                             + $"Stripped {ours.Count} and restored {restored} vanilla trait(s) on the first "
                             + "pawn that hit it. Logged once per session.");
                }
            }
            catch (Exception ex)
            {
                // If the guard itself breaks, the pawn keeps whatever rolled.
                Log.Warn($"[chargen] guard failed (pawn keeps its rolled traits): {ex.GetType().Name} — {ex.Message}");
            }
        }

        private static TraitDec WeightedPick(List<TraitDec> pool)
        {
            double total = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                float w = pool[i].SelectionWeight;
                // Zero, negative and NaN weights are left out of the total, and the same test is
                // repeated below so the two passes agree.
                if (w > 0f && !float.IsNaN(w)) total += w;
            }
            if (total <= 0) return null;

            // Godot's global RNG.
            double roll = Godot.GD.Randf() * total;
            for (int i = 0; i < pool.Count; i++)
            {
                float w = pool[i].SelectionWeight;
                if (w <= 0f || float.IsNaN(w)) continue;
                roll -= w;
                if (roll <= 0) return pool[i];
            }
            // Only reached through float rounding when the roll sits right at total; it returns
            // the last item even if its weight is zero.
            return pool[pool.Count - 1];
        }
    }
}
