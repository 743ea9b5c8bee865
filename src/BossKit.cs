using System;
using System.Collections.Generic;
using Ascent.Entities;
using Dec;

namespace RankAndFile
{
    /// <summary>
    /// The officer's kit: the strongest head and torso pieces the decs offer, read by layer
    /// from the dec database.
    /// </summary>
    internal static class BossKit
    {
        /// <summary>
        /// The strongest Head piece and the strongest Torso piece in the dec database, by the
        /// same protection sum DoctrineAdapter.ProtectionOfPublic uses everywhere else.
        /// </summary>
        public static List<ApparelDec> BestArmour()
        {
            // The kit is filled only after the loop, so an exception anywhere in the scan returns
            // it empty.
            var kit = new List<ApparelDec>();
            try
            {
                ApparelDec bestHead = null;
                ApparelDec bestTorso = null;
                double bestHeadScore = 0, bestTorsoScore = 0;
                foreach (var dec in Database<ApparelDec>.List)
                {
                    if (dec == null || dec.Layers == null) continue;
                    double score = DoctrineAdapter.ProtectionOfPublic(dec);
                    // Pieces with no positive protection never enter the kit, so the kit can hold
                    // 0, 1 or 2 pieces.
                    if (score <= 0) continue;
                    bool head = dec.Layers.Contains(ApparelLayer.HeadProtection);
                    bool torso = dec.Layers.Contains(ApparelLayer.TorsoProtection);
                    // A piece on both layers competes for torso only when it does not beat the
                    // best head. On equal scores the earlier dec is kept.
                    if (head && score > bestHeadScore) { bestHeadScore = score; bestHead = dec; }
                    else if (torso && score > bestTorsoScore) { bestTorsoScore = score; bestTorso = dec; }
                }
                // Torso goes in first, then head.
                if (bestTorso != null) kit.Add(bestTorso);
                if (bestHead != null) kit.Add(bestHead);
            }
            catch (Exception e) { Log.Warn("[officer] boss kit lookup failed: " + e.Message); }
            return kit;
        }

        /// <summary>Apply the officer trait (if any) and add each kit piece the outfit does not
        /// already hold.</summary>
        public static void Equip(Human h, string traitDecName, List<ApparelDec> kit)
        {
            if (h == null) return;
            try
            {
                // The trait is applied before the outfit checks, so a pawn without a loadout still
                // gets it.
                if (!string.IsNullOrEmpty(traitDecName)) RankAndFileMod.ApplyTrait(h, traitDecName);
                if (kit == null || h.Loadout == null || h.Loadout.Outfit == null) return;
                foreach (var dec in kit)
                {
                    if (dec == null) continue;
                    // Calling Equip again adds nothing twice. An exception stops the remaining
                    // pieces.
                    if (h.Loadout.Outfit.Contains(dec)) continue;
                    h.Loadout.AddApparelToOutfit(dec);
                }
            }
            catch (Exception e)
            {
                Log.Warn("[officer] could not equip " + RankAndFileMod.IdOf(h) + ": " + e.Message);
            }
        }
    }
}
