/*
 * Fixed catalogue of officer perks: eight nodes in four trees of two tiers each. Each tier-1 node
 * needs level 1 and nothing else, and each tier-2 node needs level 4 and the tier-1 node of its
 * own tree. Effects hold label and value text for display, while AuraStats pair a stat name with a
 * multiplier; the two tactician nodes carry no AuraStats. Get finds a node by id, Tree lists one
 * tree's nodes in catalogue order, and TreeBlurb gives a tree's summary text. PerkEconomy,
 * PerkPlan and PerkRespec read prerequisites, levels and tiers from here.
 */
using System.Collections.Generic;

namespace RankAndFile;

/// <summary>
/// One perk as shown and checked by the perk code; it holds no state about who has taken it.
/// </summary>
public sealed class PerkNode
{
	public string Id;

	public string Name;

	public string Description;

	public string TreeId;

	public string TreeName;

	public int Tier;

	public int RequiredLevel;

	/// <summary>
	/// Id of the node that must be held, or staged in PerkPlan, before this one; null means no
	/// prerequisite.
	/// </summary>
	public string PrereqId;

	public string TraitDecName;

	/// <summary>
	/// Both arrays default to empty rather than null, so nodes without entries can still be
	/// iterated.
	/// </summary>
	public (string Label, string Value)[] Effects = new(string, string)[0];

	/// <summary>
	/// A factor of 1.1 is a 10% rise and 0.85 a 15% cut, matching the Effects text.
	/// </summary>
	public (string Stat, double Factor)[] AuraStats = new(string, double)[0];

	public PerkNode(string id, string name, string treeId, string treeName, int tier, int requiredLevel, string prereqId, string traitDecName, string description)
	{
		Id = id;
		Name = name;
		TreeId = treeId;
		TreeName = treeName;
		Tier = tier;
		RequiredLevel = requiredLevel;
		PrereqId = prereqId;
		TraitDecName = traitDecName;
		Description = description;
	}
}
public static class PerkCatalog
{
	/// <summary>
	/// The four tree ids, each matching a TreeId used in All.
	/// </summary>
	public static readonly string[] TreeOrder = new string[4] { "marksman", "warblade", "warden", "tactician" };

	public static readonly IReadOnlyList<PerkNode> All = new List<PerkNode>
	{
		new PerkNode("steady_hand", "Steady Hand", "marksman", "Marksman", 1, 1, null, "RankAndFile_Perk_SteadyHand", "The officer settles before the shot and places rounds where they mean to.")
		{
			Effects = new(string, string)[1] { ("Shooting accuracy", "+10%") },
			AuraStats = new(string, double)[1] { ("ShootingAccuracy", 1.1) }
		},
		new PerkNode("deadeye", "Deadeye", "marksman", "Marksman", 2, 4, "steady_hand", "RankAndFile_Perk_Deadeye", "The officer finds the target and stays on it, firing while others are still aiming.")
		{
			Effects = new(string, string)[2]
			{
				("Aiming time", "−15%"),
				("Tracking a moving target", "+20%")
			},
			AuraStats = new(string, double)[2]
			{
				("AimTime", 0.85),
				("TrackingChance", 1.2)
			}
		},
		new PerkNode("bladework", "Bladework", "warblade", "Warblade", 1, 1, null, "RankAndFile_Perk_Bladework", "Close quarters become a drill: the officer's strikes land where a wild swing would glance off.")
		{
			Effects = new(string, string)[1] { ("Melee hit chance", "+15%") },
			AuraStats = new(string, double)[1] { ("MeleeHitChance", 1.15) }
		},
		new PerkNode("berserk_edge", "Berserker's Edge", "warblade", "Warblade", 2, 4, "bladework", "RankAndFile_Perk_BerserkEdge", "The officer commits everything to the first blow and looks for the gap in the armour.")
		{
			Effects = new(string, string)[2]
			{
				("Melee damage", "+20%"),
				("Melee critical chance", "+25%")
			},
			AuraStats = new(string, double)[2]
			{
				("MeleeDamageBonus", 1.2),
				("MeleeCritChance", 1.25)
			}
		},
		new PerkNode("ironside", "Ironside", "warden", "Warden", 1, 1, null, "RankAndFile_Perk_Ironside", "The officer keeps moving through hits that would drop others, and is harder to hit.")
		{
			Effects = new(string, string)[2]
			{
				("Evasion", "+15%"),
				("Pain felt", "−15%")
			},
			AuraStats = new(string, double)[2]
			{
				("Evasion", 1.15),
				("PainSensitivity", 0.85)
			}
		},
		new PerkNode("bulwark", "Bulwark", "warden", "Warden", 2, 4, "ironside", "RankAndFile_Perk_Bulwark", "The officer turns aside blows that should have landed, and mends faster.")
		{
			Effects = new(string, string)[2]
			{
				("Parry chance", "+25%"),
				("Healing rate", "+15%")
			},
			AuraStats = new(string, double)[2]
			{
				("ParryChance", 1.25),
				("HealRate", 1.15)
			}
		},
		new PerkNode("quartermaster", "Quartermaster", "tactician", "Tactician", 1, 1, null, "RankAndFile_Perk_Quartermaster", "Orders come faster under this officer: their Command pool refills half again as quickly.")
		{
			Effects = new(string, string)[1] { ("Command regenerates", "50% faster") }
		},
		new PerkNode("field_cmdr", "Field Commander", "tactician", "Tactician", 2, 4, "quartermaster", "RankAndFile_Perk_FieldCommander", "This officer's presence carries further: more of the squad counts as under command.")
		{
			Effects = new(string, string)[1] { ("Aura radius", "+3 tiles") }
		}
	};

	/// <summary>
	/// Null or unknown ids fall to the default arm and get an empty string.
	/// </summary>
	public static string TreeBlurb(string treeId)
	{
		return treeId switch
		{
			"marksman" => "Shooting: steadier aim, quicker on target — for the officer, and a share for the squad in their aura.", 
			"warblade" => "Up close: landing blows, and making them count — the officer's, and a share for the squad in their aura.", 
			"warden" => "Staying in the fight: harder to hit, slower to drop, quicker to heal — the officer's, and a share for the squad.", 
			"tactician" => "Command itself: more orders, and a presence that carries further.", 
			_ => "", 
		};
	}

	/// <summary>
	/// Linear scan of All; a null or unknown id gives null, which the callers report as an invalid
	/// perk.
	/// </summary>
	public static PerkNode Get(string id)
	{
		if (id == null)
		{
			return null;
		}
		foreach (PerkNode item in All)
		{
			if (item.Id == id)
			{
				return item;
			}
		}
		return null;
	}

	/// <summary>
	/// Lazy: nodes are yielded as the caller iterates, and an unknown id yields nothing.
	/// </summary>
	public static IEnumerable<PerkNode> Tree(string treeId)
	{
		foreach (PerkNode item in All)
		{
			if (item.TreeId == treeId)
			{
				yield return item;
			}
		}
	}
}
