/*
 * Holds perk choices before they are committed. CanStage repeats PerkEconomy's checks but lets a
 * staged node satisfy a prerequisite and counts staged picks against the points. Unstage drops
 * dependents as well. Commit hands each staged id to the registry and then empties the plan.
 */
using System.Collections.Generic;
using System.Linq;

namespace RankAndFile;

public sealed class PerkPlan
{
	/// <summary>
	/// Ids in the order chosen; each passed CanStage when it was added.
	/// </summary>
	public readonly List<string> Staged = new List<string>();

	public int PointsLeft(CaptainRecord rec)
	{
		return PerkEconomy.PointsAvailable(rec) - Staged.Count;
	}

	public bool IsStaged(string perkId)
	{
		return Staged.Contains(perkId);
	}

	public PerkResult CanStage(CaptainRecord rec, PerkNode node)
	{
		if (node == null)
		{
			return PerkResult.Fail(PerkStatus.InvalidPerk, "unknown perk");
		}
		if (rec == null)
		{
			return PerkResult.Fail(PerkStatus.NotFound, "not an officer");
		}
		if (PerkEconomy.HasPerk(rec, node.Id))
		{
			return PerkResult.Fail(PerkStatus.AlreadyTaken, "already taken");
		}
		if (IsStaged(node.Id))
		{
			return PerkResult.Fail(PerkStatus.AlreadyTaken, "already selected — accept or reset");
		}
		// A prerequisite may be held or only staged, so steady_hand and deadeye can be picked
		// together.
		if (node.PrereqId != null && !PerkEconomy.HasPerk(rec, node.PrereqId) && !IsStaged(node.PrereqId))
		{
			PerkNode perkNode = PerkCatalog.Get(node.PrereqId);
			return PerkResult.Fail(PerkStatus.PrereqMissing, "requires " + ((perkNode != null) ? perkNode.Name : node.PrereqId));
		}
		if (rec.Level < node.RequiredLevel)
		{
			return PerkResult.Fail(PerkStatus.LevelTooLow, "requires Captaincy level " + node.RequiredLevel);
		}
		if (PointsLeft(rec) <= 0)
		{
			return PerkResult.Fail(PerkStatus.NoPoints, ((Staged.Count > 0) ? "no perk points left after your selections" : "no perk points — earn a level"));
		}
		return PerkResult.Ok();
	}

	public PerkResult Stage(CaptainRecord rec, string perkId)
	{
		PerkResult result = CanStage(rec, PerkCatalog.Get(perkId));
		if (result.Succeeded)
		{
			Staged.Add(perkId);
		}
		return result;
	}

	/// <summary>
	/// Also removes, recursively, any staged nodes that need this one; dropping steady_hand drops a
	/// staged deadeye. An id that is not staged is ignored.
	/// </summary>
	public void Unstage(string perkId)
	{
		if (!Staged.Remove(perkId))
		{
			return;
		}
		foreach (PerkNode item in PerkCatalog.All)
		{
			if (item.PrereqId == perkId && Staged.Contains(item.Id))
			{
				Unstage(item.Id);
			}
		}
	}

	public void Reset()
	{
		Staged.Clear();
	}

	public List<PerkNode> Commit(CaptainRegistry registry, string agentId, List<string> refused = null)
	{
		List<PerkNode> list = new List<PerkNode>();
		// Sorting by tier puts prerequisites before the nodes that need them, and ids missing from
		// the catalogue sort last as 9. A sorted copy is iterated, not Staged itself.
		foreach (string item in Staged.OrderBy((string i) => PerkCatalog.Get(i)?.Tier ?? 9).ToList())
		{
			PerkResult perkResult = registry.TryTakePerk(agentId, item, out var taken);
			if (perkResult.Succeeded && taken != null)
			{
				list.Add(taken);
			}
			else
			{
				refused?.Add(item + ": " + perkResult.Reason);
			}
		}
		// Cleared whether or not each take succeeded; failures reach the caller only through
		// refused.
		Staged.Clear();
		return list;
	}
}
