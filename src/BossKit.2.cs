/*
 * Picks the best-protecting body shell and head pieces from all apparel definitions and puts them,
 * with an optional trait, on a human's outfit. Any exception in either step is logged as a warning
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using Ascent.Entities;
using Dec;

namespace RankAndFile
{
    internal static class BossKit
    {
        /// <summary>
        /// Scores every apparel definition by public protection, skips any scoring zero or less,
        /// and keeps the highest head item and the highest outer-shell item. Ties keep the first
        /// item met, since only a strictly higher score replaces it. The result lists body first,
        /// then head, with zero, one or two entries.
        /// </summary>
        public static List<ApparelDec> BestArmour()
        {
            List<ApparelDec> list = new List<ApparelDec>();
            try
            {
                ApparelDec bodyBest = null, headBest = null;
                double bodyScore = 0, headScore = 0;
                foreach (ApparelDec a in Database<ApparelDec>.List)
                {
                    if (a == null || a.Layers == null) continue;
                    double pp = DoctrineAdapter.ProtectionOfPublic(a);
                    if (pp <= 0) continue;
                    bool head = a.Layers.Contains(ApparelLayer.HeadApparel);
                    bool body = a.Layers.Contains(ApparelLayer.OShellApparel);
                    // An item on both layers is judged as head first; it can win the body slot
                    // only if it fails to beat the current head score.
                    if (head && pp > headScore) { headScore = pp; headBest = a; }
                    else if (body && pp > bodyScore) { bodyScore = pp; bodyBest = a; }
                }
                if (bodyBest != null) list.Add(bodyBest);
                if (headBest != null) list.Add(headBest);
            }
            catch (Exception e) { Log.Warn("[officer] boss kit lookup failed: " + e.Message); }
            return list;
        }

        public static void Equip(Human h, string traitDecName, List<ApparelDec> kit)
        {
            if (h == null) return;
            try
            {
                // The trait is applied before the loadout checks, so a human with no outfit still
                // gets the trait.
                if (!string.IsNullOrEmpty(traitDecName)) RankAndFileMod.ApplyTrait(h, traitDecName);
                if (kit == null || h.Loadout == null || h.Loadout.Outfit == null) return;
                // Items already in the outfit are skipped, so equipping twice does not add
                // duplicates.
                foreach (ApparelDec a in kit)
                    if (a != null && !h.Loadout.Outfit.Contains(a)) h.Loadout.AddApparelToOutfit(a);
            }
            catch (Exception e) { Log.Warn("[officer] could not equip " + RankAndFileMod.IdOf(h) + ": " + e.Message); }
        }
    }
}
