using System;
using System.Linq;
using System.Reflection;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using HarmonyLib;

namespace RankAndFile;

// The group-draft: drafting or undrafting one selected player colonist on the home map
// flips the rest of the selected player colonists the same way. It hooks the draft
// setter on the type of Agent.Combat, resolved by NAME ("Drafted", then "IsDrafted"), and
// degrades to a logged no-op when the field or setter is missing. A missing 'owner'
// field fails soft: the setter keeps working, only the guard goes dead.
internal static class DraftGuard
{
    /// <summary>
    /// Setting the others' drafted state re-enters this postfix. The per-thread flag stops those
    /// nested calls from spreading further.
    /// </summary>
    [ThreadStatic] static bool _propagating;
    static FieldInfo? _ownerField;

    public static void Install(Harmony harmony)
    {
        try
        {
            FieldInfo? combat = AccessTools.Field(typeof(Agent), "Combat");
            Type? ceType = combat?.FieldType;
            if (ceType is null) { Log.Warn("[squad] Agent.Combat not found — draft guard not installed."); return; }
            _ownerField = AccessTools.Field(ceType, "owner");
            // "Drafted" is tried first, and "IsDrafted" only if it has no setter.
            var setter = AccessTools.PropertySetter(ceType, "Drafted") ?? AccessTools.PropertySetter(ceType, "IsDrafted");
            if (setter is null) { Log.Warn("[squad] draft setter not found — draft guard not installed."); return; }
            var post = new HarmonyMethod(typeof(DraftGuard).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic)!);
            harmony.Patch(setter, postfix: post);
            Log.Info($"[squad] draft guard installed on {ceType.Name}.{setter.Name} (undraft cleanup + T group-draft).");
        }
        catch (Exception e) { Log.Warn($"[squad] draft guard install failed: {e.GetType().Name} — {e.Message}"); }
    }

    /// <summary>
    /// Is the human on the active world's home map? Any failure reads as no.
    /// </summary>
    static bool IsOnHomeMap(Human human)
    {
        try
        {
            return human != null && human.Map != null && human.Map == World.Active?.HomeMap;
        }
        catch { return false; }
    }

    static void Postfix(object __instance, object[] __args)
    {
        try
        {
            // With no owner field, or an owner that is not a Human, the setter runs unhooked.
            if (_ownerField?.GetValue(__instance) is not Human human) return;
            // The new value is the setter's argument. A missing or non-bool argument reads as
            // false.
            bool value = __args is { Length: > 0 } && __args[0] is bool b && b;
            if (_propagating) return;

            // Only player colonists on the home map, and only when the flipped colonist is
            // part of the current selection — a flip from anywhere else is left alone.
            if (human.Faction != FactionDecOf.Player) return;
            if (!IsOnHomeMap(human)) return;
            var picked = Selection.Entities.OfType<Human>()
                .Where(h => h.Faction == FactionDecOf.Player).ToList();
            // Only a flip of a selected colonist spreads to the rest.
            if (!picked.Any(h => ReferenceEquals(h, human))) return;   // flip arrived from outside the selection

            // The rest of the selection that is not yet in the new state and can take orders.
            var toFlip = picked.Where(h => !ReferenceEquals(h, human) &&
                    h.Combat.IsDrafted != value && h.CanAcceptOrders).ToList();
            if (toFlip.Count == 0) return;
            _propagating = true;
            try
            {
                // The finally block clears the flag even if a setter throws, so later drafts still
                // spread.
                foreach (var h in toFlip) h.Combat.IsDrafted = value;
            }
            finally { _propagating = false; }
        }
        catch (Exception e) { Log.Warn($"[squad] draft guard error: {e.Message}"); }
    }
}
