/*
 * Scales a human's carried-mass stat by the move-speed modifiers of the formation pace trait
 * whenever that human has the trait.
 */
using Ascent.AI;
using Ascent.Entities;
using HarmonyLib;

namespace RankAndFile
{
    /// <summary>
    /// A Harmony postfix, so it runs after the stat's own value has been computed and can change
    /// the result.
    /// </summary>
    [HarmonyPatch(typeof(StatWorker_CarriedMass), "GetValueFor")]
    internal static class Raf_PaceSpeedPatch
    {
        private static TraitDec _pace;
        private static bool _looked;

        private static void Postfix(Entity entity, ref float __result)
        {
            try
            {
                var h = entity as Human;
                if (h == null)
                {
                    return;
                }
                // The trait definition is looked up only once; if it is missing then, the patch
                // does nothing for the rest of the session.
                if (!_looked)
                {
                    _looked = true;
                    _pace = Dec.Database<TraitDec>.Get(FormationMotion.PaceTrait);
                }
                if (_pace == null || !h.Traits.HasTrait(_pace))
                {
                    return;
                }
                foreach (var mod in _pace.StatMods)
                {
                    // Each move-speed modifier listed on the trait multiplies the result.
                    if (mod.Key == StatDecOf.MoveSpeed)
                    {
                        __result *= mod.Value;
                    }
                }
            }
            catch
            {
                // Speed is not worth breaking the game with.
            }
        }
    }
}
