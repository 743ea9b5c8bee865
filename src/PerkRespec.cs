/*
 * Removes taken perks at a price. Quote checks a request and works out which perks go, the XP
 * debt, and when cooldown and retraining end, without changing anything. Apply runs the same quote
 * and writes it to the record. RespecAt, in seconds, drives both time windows, and PayDebt later
 * draws the debt down from earned XP.
 */
using System.Collections.Generic;

namespace RankAndFile;

public struct RespecQuote
{
	public RespecStatus Status;

	public string Reason;

	public List<string> Removed;

	public double XpDebt;

	public double CooldownEnds;

	public double RetrainingEnds;

	public bool Succeeded => Status == RespecStatus.Ok;
}
public static class PerkRespec
{
	public const int DebtLevels = 2;

	public const double RetrainingDays = 2.0;

	public const double CooldownDays = 10.0;

	public const double SecondsPerDay = 86400.0;

	/// <summary>
	/// XP between the level and two levels higher; the level is clamped to 0..18, so the upper
	/// level is at most 20.
	/// </summary>
	public static double DebtPerPerk(int level)
	{
		int lvl = System.Math.Max(0, System.Math.Min(level, 18));
		return Leveling.XpForLevel(lvl + DebtLevels) - Leveling.XpForLevel(lvl);
	}

	public static bool IsRetraining(CaptainRecord rec, double now)
	{
		if (rec != null && !double.IsNaN(rec.RespecAt) && !double.IsNaN(now))
		{
			// A NaN RespecAt means the officer has never retrained.
			return now < rec.RespecAt + RetrainingDays * SecondsPerDay;
		}
		return false;
	}

	public static bool OnCooldown(CaptainRecord rec, double now)
	{
		if (rec != null && !double.IsNaN(rec.RespecAt) && !double.IsNaN(now))
		{
			return now < rec.RespecAt + CooldownDays * SecondsPerDay;
		}
		return false;
	}

	/// <summary>
	/// Grows the list while walking it: each added id is scanned for held nodes that name it as
	/// prerequisite, so removing ironside also removes a held bulwark. Returns an empty list when
	/// the perk is not held.
	/// </summary>
	public static List<string> Cascade(CaptainRecord rec, string perkId)
	{
		List<string> list = new List<string>();
		if (rec == null || perkId == null || !rec.PerkIds.Contains(perkId))
		{
			return list;
		}
		list.Add(perkId);
		for (int i = 0; i < list.Count; i++)
		{
			foreach (PerkNode item in PerkCatalog.All)
			{
				if (item.PrereqId == list[i] && rec.PerkIds.Contains(item.Id) && !list.Contains(item.Id))
				{
					list.Add(item.Id);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Checks run in this order, and the first failure wins. Debt is charged for each removed perk,
	/// dependents included.
	/// </summary>
	public static RespecQuote Quote(CaptainRecord rec, string perkId, double now, bool inFight)
	{
		if (rec == null)
		{
			return Fail(RespecStatus.NotFound, "not an officer");
		}
		PerkNode perkNode = PerkCatalog.Get(perkId);
		if (perkNode == null)
		{
			return Fail(RespecStatus.InvalidPerk, "unknown perk");
		}
		if (!rec.PerkIds.Contains(perkNode.Id))
		{
			return Fail(RespecStatus.NotTaken, "not taken");
		}
		if (inFight)
		{
			return Fail(RespecStatus.InFight, "not during a fight");
		}
		if (OnCooldown(rec, now))
		{
			// Remaining cooldown in days: retrained at 0 and asked at 9.5 days leaves 0.5, shown
			// as "12 hours".
			double days = (rec.RespecAt + CooldownDays * SecondsPerDay - now) / SecondsPerDay;
			return Fail(RespecStatus.Cooldown, "retrained recently — again in " + DaysText(days));
		}
		List<string> list = Cascade(rec, perkNode.Id);
		return new RespecQuote
		{
			Status = RespecStatus.Ok,
			Removed = list,
			XpDebt = DebtPerPerk(rec.Level) * list.Count,
			CooldownEnds = now + CooldownDays * SecondsPerDay,
			RetrainingEnds = now + RetrainingDays * SecondsPerDay
		};
	}

	public static RespecQuote Apply(CaptainRecord rec, string perkId, double now, bool inFight)
	{
		RespecQuote result = Quote(rec, perkId, now, inFight);
		if (!result.Succeeded)
		{
			return result;
		}
		foreach (string item in result.Removed)
		{
			rec.PerkIds.Remove(item);
		}
		rec.RespecXpDebt += result.XpDebt;
		// A NaN time is stored as 0, so the record no longer reads as never retrained.
		rec.RespecAt = (double.IsNaN(now) ? 0.0 : now);
		return result;
	}

	/// <summary>
	/// Returns the XP left after paying debt. With a debt of 300, earning 500 leaves 200 and clears
	/// the debt; earning 100 leaves 0 and a debt of 200.
	/// </summary>
	public static double PayDebt(CaptainRecord rec, double amount)
	{
		if (rec == null || amount <= 0.0 || rec.RespecXpDebt <= 0.0)
		{
			return amount;
		}
		double paid = System.Math.Min(rec.RespecXpDebt, amount);
		rec.RespecXpDebt -= paid;
		if (rec.RespecXpDebt < 1E-06)
		{
			rec.RespecXpDebt = 0.0;
		}
		return amount - paid;
	}

	/// <summary>
	/// Rounds up. Under a day it shows hours, at least 1, so 0.01 days reads "1 hour"; 2.1 days
	/// reads "3 days".
	/// </summary>
	public static string DaysText(double days)
	{
		if (days < 1.0)
		{
			int hours = System.Math.Max(1, (int)System.Math.Ceiling(days * 24.0));
			return hours + ((hours == 1) ? " hour" : " hours");
		}
		int whole = (int)System.Math.Ceiling(days);
		return whole + ((whole == 1) ? " day" : " days");
	}

	/// <summary>
	/// Removed is an empty list, not null, so callers can iterate it on failure too.
	/// </summary>
	private static RespecQuote Fail(RespecStatus s, string why)
	{
		return new RespecQuote
		{
			Status = s,
			Reason = why,
			Removed = new List<string>()
		};
	}
}
