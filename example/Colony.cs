// The start's colony on the stand-in game: a home map, eight colonists of the player's faction with
// hunting rifles, a few items (some tagged for the mod's heavy-kit slots), and one hostile faction
// that raids can come from. Also the pawn listing, selection and the save menu calls the lines use.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Example
{
    public static class Colony
    {
        static readonly string[] Names = { "Ada", "Bram", "Cora", "Dov", "Esme", "Finn", "Greta", "Hale" };

        /// <summary>The hostile faction a raid comes from.</summary>
        public const string HostileFaction = "Raiders";

        // Items laid out by the stockpile: the game's materials and the tagged heavy kit.
        static readonly (string Dec, int Count)[] Stock =
        {
            ("Steel", 60), ("Components", 12), ("Cloth", 30),
            ("HuntingRifle", 2), ("HeavyMachineGun", 1), ("RocketLauncher", 1), ("PlateArmor", 2), ("SupplyCart", 1),
        };

        public static void Start(int seed)
        {
            var world = World.CreateNew(seed);
            var map = world.HomeMap;
            var rifle = global::Dec.Database<WeaponDec>.Get("HuntingRifle");
            for (int i = 0; i < Names.Length; i++)
            {
                var h = map.SpawnHuman(Names[i], FactionDecOf.Player, new Vector3I(28 + (i % 4) * 2, 0, 30 + (i / 4) * 2));
                h.GiveWeapon(rifle, 2);
            }
            for (int i = 0; i < Stock.Length; i++)
            {
                var dec = global::Dec.Database<ItemDec>.Get(Stock[i].Dec);
                if (dec == null) { Console.WriteLine("[example] no item dec " + Stock[i].Dec); continue; }
                map.SpawnItem(dec, new Vector3I(24 + i, 0, 24), Stock[i].Count);
            }
            var hostile = global::Dec.Database<FactionDec>.Get(HostileFaction);
            if (hostile == null) Console.WriteLine("[example] no faction dec " + HostileFaction);
            else world.FactionManager.GetOrInitializeFaction(hostile);
            Console.WriteLine($"[example] colony started: {Humans().Count()} colonists on a {map.Width}x{map.Depth} home map, "
                + $"{ItemUtility.GetAllItems(map).Count()} items, hostile faction {hostile?.DecName ?? "none"}.");
        }

        public static IEnumerable<Agent> Agents() =>
            World.Active?.ActiveMap?.GetSpawnedEntities<Agent>() ?? Enumerable.Empty<Agent>();

        public static IEnumerable<Human> Humans() => Agents().OfType<Human>();

        public static string NameOf(Agent a) => a is Human h ? h.Name.First : a.ShortNameOrLabel;

        public static void Select(List<Human> humans)
        {
            Selection.Clear();
            foreach (var h in humans) Selection.Select(h);
        }

        public static string Describe(Agent a)
        {
            var w = a.Inventory?.PrimaryWeapon;
            var p = a.PositionWorld;
            string state = a.Health == null ? "?" : a.Health.IsDead ? "dead" : a.Health.IsDowned ? "downed" : $"health {a.Health.HealthRatio:P0}";
            return $"{NameOf(a),-8} {a.Faction?.DecName,-10} {state,-12} {(a.Combat?.IsDrafted == true ? "drafted" : "undrafted"),-9} "
                + $"{(w != null ? w.ShortNameOrLabel + " " + w.CurrentAmmo : "unarmed"),-18} at ({p.X:0.#}, {p.Z:0.#})"
                + (a.ActiveTask != null ? " " + a.ActiveTask.GetType().Name : "")
                + (Selection.IsSelected(a) ? " [selected]" : "");
        }

        public static void Save(string file) => SaveMenu.SaveTo(file);

        public static void Load(string file) => SaveMenu.LoadFrom(file);
    }
}
