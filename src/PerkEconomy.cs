/*
 * Decides whether an officer may take a perk and reports the first failing rule as a status and
 * reason. Points available are Leveling's perk-point count for the level, less the perks already
 * held.
 */
namespace RankAndFile;

public struct PerkResult
{
	public PerkStatus Status;

	public string Reason;

	public bool Succeeded => Status == PerkStatus.Ok;

	/// <summary>
	/// Reason stays null on success.
	/// </summary>
	public static PerkResult Ok()
	{
		return new PerkResult
		{
			Status = PerkStatus.Ok,
			Reason = null
		};
	}

	public static PerkResult Fail(PerkStatus s, string reason)
	{
		return new PerkResult
		{
			Status = s,
			Reason = reason
		};
	}
}
public static class PerkEconomy
{
	public static int PointsAvailable(CaptainRecord rec)
	{
		if (rec == null)
		{
			return 0;
		}
		return Leveling.PerkPointsAt(rec.Level) - rec.PerkIds.Count;
	}

	public static bool HasPerk(CaptainRecord rec, string perkId)
	{
		if (rec == null || perkId == null)
		{
			return false;
		}
		return rec.PerkIds.Contains(perkId);
	}

	/// <summary>
	/// Checks run in a fixed order, so a perk missing both its prerequisite and the level reports
	/// the prerequisite. The missing prerequisite is named by its catalogue name, or by its raw id
	/// if the catalogue lacks it.
	/// </summary>
	public static PerkResult CanTake(CaptainRecord rec, PerkNode node)
	{
		if (node == null)
		{
			return PerkResult.Fail(PerkStatus.InvalidPerk, "unknown perk");
		}
		if (rec == null)
		{
			return PerkResult.Fail(PerkStatus.NotFound, "not an officer");
		}
		if (HasPerk(rec, node.Id))
		{
			return PerkResult.Fail(PerkStatus.AlreadyTaken, "already taken");
		}
		if (node.PrereqId != null && !HasPerk(rec, node.PrereqId))
		{
			PerkNode perkNode = PerkCatalog.Get(node.PrereqId);
			return PerkResult.Fail(PerkStatus.PrereqMissing, "requires " + ((perkNode != null) ? perkNode.Name : node.PrereqId));
		}
		if (rec.Level < node.RequiredLevel)
		{
			return PerkResult.Fail(PerkStatus.LevelTooLow, "requires Captaincy level " + node.RequiredLevel);
		}
		if (PointsAvailable(rec) <= 0)
		{
			return PerkResult.Fail(PerkStatus.NoPoints, "no perk points — earn a level");
		}
		return PerkResult.Ok();
	}
}
