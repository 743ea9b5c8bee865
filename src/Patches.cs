/*
 * Harmony postfixes tie the deck to the ActionBar's lifecycle: after Create the deck is built,
 * after Refresh it is refilled, and after ClearReferences its node references are dropped. Each
 * runs after the original method and logs any exception instead of letting it escape the patched
 * method.
 */
using System;
using HarmonyLib;
using Ascent.UI;

namespace RankAndFile
{
    [HarmonyPatch(typeof(ActionBar), "Create")]
    internal static class Raf_ActionBarCreatePatch
    {
        private static void Postfix()
        {
            try { CommandDeck.Build(); }
            catch (Exception ex) { Log.Warn("[deck] create hook error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(ActionBar), "Refresh")]
    internal static class Raf_ActionBarRefreshPatch
    {
        private static void Postfix()
        {
            try { CommandDeck.Refresh(); }
            catch (Exception ex) { Log.Warn("[deck] refresh hook error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(ActionBar), "ClearReferences")]
    internal static class Raf_ActionBarClearPatch
    {
        private static void Postfix()
        {
            try { CommandDeck.Drop(); }
            catch (Exception ex) { Log.Warn("[deck] clear hook error: " + ex.Message); }
        }
    }
}
