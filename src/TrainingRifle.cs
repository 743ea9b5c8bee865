namespace RankAndFile;

using System;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;

/// <summary>
/// The trainee rifle: a craftable item that takes the hunting rifle's looks,
/// tinted matte black, and is craftable at the SMITHING BENCH.
/// </summary>
internal static class TrainingRifle
{
    public const string RifleDec = "RankAndFile_TrainingRifle";
    public const string Station = "SmithingBench";
    public const string LooksLike = "HuntingRifle";

    /// <summary>Matte black — near-black with a little warmth, not a void.</summary>
    private static readonly Color Tint = new(0.17f, 0.17f, 0.18f, 1f);

    /// <summary>
    /// Null until the dec database has loaded this entry, so every caller must handle null.
    /// </summary>
    internal static ItemDec? Dec => global::Dec.Database<ItemDec>.Get(RifleDec);
    internal static WeaponDec? Original => global::Dec.Database<WeaponDec>.Get(LooksLike);

    /// <summary>How many we have: every Training Rifle item in the active map, summed.</summary>
    internal static int Stock()
    {
        var dec = Dec;
        var map = World.Active?.ActiveMap;
        if (dec == null || map == null) return 0;
        // Sums stack counts, so a stack of five counts as five rifles; items on other maps are not
        // counted.
        return ItemUtility.GetAllItems(map)
            .Where(i => i != null && i.ItemDec == dec)
            .Sum(i => i.StackCount);
    }

    /// <summary>
    /// A 3-D render for the deck, built from the registered dec's own mesh;
    /// null when it has none.
    /// </summary>
    internal static MeshInstance3D? MakeRender()
    {
        if (Dec?.Renderer is not MeshRendererProps mr || mr.Mesh == null) return null;
        var node = new MeshInstance3D { Name = "RaFTrainingRifle", Mesh = mr.Mesh };
        // The material instance is only used when a material is set; otherwise any override on the
        // node is cleared.
        node.MaterialOverride = mr.Material != null ? mr.MaterialInstance.Item1 : null;
        return node;
    }

    /// <summary>The game's rifle look, in matte black: clone the albedo, re-tint the clone.</summary>
    private static void Dress(ItemDec dec)
    {
        // The looks are read from the ItemDec database, while Original reads the WeaponDec one;
        // both use the same name.
        var record = global::Dec.Database<ItemDec>.Get(LooksLike);
        if (record == null)
        {
            Log.Warn("[training-rifle] no HuntingRifle to copy the looks of");
            return;
        }

        if (dec.Renderer is MeshRendererProps mine
            && record.Renderer is MeshRendererProps theirs
            && theirs.Material != null)
        {
            // The material is duplicated before tinting so the hunting rifle's own material keeps
            // its colour.
            var material = (Material)theirs.Material.Duplicate(false);
            // Only BaseMaterial3D exposes an albedo; other material kinds are used untinted.
            if (material is BaseMaterial3D b) b.AlbedoColor = Tint;
            mine.Material = material;
        }

        dec.Icon = Darken(record.Icon);
        Log.Info("[training-rifle] dressed from HuntingRifle (blacked out)");
    }

    /// <summary>
    /// Darkens the icon pixel by pixel; the original comes back when it
    /// cannot be read or converted.
    /// </summary>
    private static Texture2D? Darken(Texture2D? icon)
    {
        if (icon == null) return null;
        try
        {
            var image = icon.GetImage();
            if (image == null) return icon;
            // Compressed images cannot be edited per pixel, so they are decompressed and converted
            // to RGBA8 first.
            if (image.IsCompressed()) image.Decompress();
            image.Convert(Image.Format.Rgba8);
            for (int y = 0; y < image.GetHeight(); y++)
                for (int x = 0; x < image.GetWidth(); x++)
                {
                    var p = image.GetPixel(x, y);
                    // Each channel is scaled to about a third, blue slightly less cut, alpha kept;
                    // e.g. a pixel of (1, 1, 1) becomes (0.3, 0.3, 0.32).
                    image.SetPixel(x, y,
                        new Color(p.R * 0.3f, p.G * 0.3f, p.B * 0.32f, p.A));
                }
            return ImageTexture.CreateFromImage(image);
        }
        catch (Exception ex)
        {
            Log.Warn("[training-rifle] icon not darkened: " + ex.Message);
            return icon;
        }
    }

    /// <summary>Looks, set while the prototype is loading and before anything is built from it.</summary>
    [HarmonyPatch(typeof(ItemDec), nameof(ItemDec.PostLoad))]
    internal static class Looks
    {
        private static void Postfix(ItemDec __instance)
        {
            try
            {
                // Runs for every item dec loaded, so the name check keeps all other items
                // untouched.
                if (__instance.DecName == RifleDec) Dress(__instance);
            }
            catch (Exception ex) { Log.Warn("[training-rifle] looks not applied: " + ex.Message); }
        }
    }

    /// <summary>
    /// Craftable at the smithing bench: appended once in the station's
    /// PostLoad, provided the rifle's dec carries a recipe.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStationDec), nameof(CraftingStationDec.PostLoad))]
    internal static class Craftable
    {
        private static void Postfix(CraftingStationDec __instance)
        {
            try
            {
                if (__instance.DecName != Station) return;
                var dec = TrainingRifle.Dec;
                if (dec == null) { Log.Warn("[training-rifle] no RankAndFile_TrainingRifle dec — not craftable"); return; }
                if (dec.Recipe == null) { Log.Warn("[training-rifle] RankAndFile_TrainingRifle has no recipe — not craftable"); return; }
                // The containment check keeps the entry single if PostLoad runs more than once.
                if (!__instance.Craftables.Contains(dec)) __instance.Craftables.Add(dec);
                Log.Info($"[training-rifle] craftable at the SmithingBench ({__instance.Craftables.Count} items there)");
            }
            catch (Exception ex) { Log.Warn("[training-rifle] station entry skipped: " + ex.Message); }
        }
    }
}
