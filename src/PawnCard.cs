/*
 * Static helpers that turn a pawn's figures into card text, tones and chart geometry. EstimateDps
 * and SpreadMrad reduce weapon and shooter stats to single numbers. The row builders turn a
 * RafCardFacts snapshot into lists of CardRow. ExpectedThrough averages armour over body parts,
 * and SparkPoints and BarHeights scale series into drawing coordinates. The methods share no
 * mutable state; numbers are formatted with the invariant culture so cards read the same under any
 * locale, and the builders reuse Pct for percentage text.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RankAndFile;

public static class PawnCard
{
	public struct ArmorLayer
	{
		public double Armor;

		public double Coverage;

		public double Condition;
	}

	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Floor on the aim part of a firing cycle, so the cycle in EstimateDps is never shorter than
	/// this and never zero.
	/// </summary>
	public const double MinCycleSeconds = 0.5;

	public const double DisciplineHoldsAt = 0.5;

	/// <summary>
	/// Burst damage divided by cycle time; when ammo is tracked, reload time is spread over the
	/// bursts in one magazine. Example: damage 10, one projectile, burst 3, delay 0.1, aim 1.0,
	/// recoil 0.2 and control 1 give an aim share of 0.6, a cycle of 2×0.1+max(0.6, 0.5)=0.8 s and
	/// 30 per burst, so 37.5; with a 30-round magazine and a 2 s reload, 10 cycles give
	/// 300/(8+2)=30.
	/// </summary>
	public static double EstimateDps(double damage, int projectiles, int burst, double delayBetweenShots, double aimTime, double baseRecoil, double recoilControl, int magazine, double reload, bool usesAmmo)
	{
		if (damage <= 0.0 || double.IsNaN(damage))
		{
			return 0.0;
		}
		if (projectiles < 1)
		{
			projectiles = 1;
		}
		if (burst < 1)
		{
			burst = 1;
		}
		if (recoilControl <= 0.0 || double.IsNaN(recoilControl))
		{
			recoilControl = 1.0;
		}
		// More recoil per burst spends more of the aim time each cycle, capped at the full aim
		// time.
		double aimShare = System.Math.Min(1.0, burst * System.Math.Max(0.0, baseRecoil) / recoilControl);
		double cycleSeconds = (burst - 1) * System.Math.Max(0.0, delayBetweenShots) + System.Math.Max(aimShare * System.Math.Max(0.0, aimTime), MinCycleSeconds);
		double burstDamage = (double)burst * projectiles * damage;
		if (!usesAmmo || magazine <= 0)
		{
			return burstDamage / cycleSeconds;
		}
		// A magazine smaller than one burst still counts as one whole cycle.
		double cycles = System.Math.Max(1.0, (double)magazine / burst);
		return cycles * burstDamage / (cycles * cycleSeconds + System.Math.Max(0.0, reload));
	}

	/// <summary>
	/// Sway times posture, divided by accuracy and scaled by 1000; sway 0.002, posture 1.5 and
	/// accuracy 1.2 give 2.5. Non-positive or NaN accuracy counts as 1.
	/// </summary>
	public static double SpreadMrad(double baseSway, double postureMod, double shootingAccuracy)
	{
		if (shootingAccuracy <= 0.0 || double.IsNaN(shootingAccuracy))
		{
			shootingAccuracy = 1.0;
		}
		return System.Math.Max(0.0, baseSway) * System.Math.Max(0.0, postureMod) / shootingAccuracy * 1000.0;
	}

	/// <summary>
	/// A negative reserve drops the spare part: (5, 30, -1) gives "5/30", and (5, 30, 60) gives
	/// "5/30 · 60 spare".
	/// </summary>
	public static string Ammo(int current, int magazine, int reserve)
	{
		string text = current.ToString(Inv) + "/" + magazine.ToString(Inv);
		if (reserve < 0)
		{
			return text;
		}
		return text + " · " + reserve.ToString(Inv) + " spare";
	}

	/// <summary>
	/// Bad when magazine and reserve are both empty. Warn when the reserve is exactly zero or the
	/// magazine is under a quarter full; with 30 rounds, 7 warns (28 &lt; 30) and 8 does not.
	/// </summary>
	public static CardTone AmmoTone(int current, int magazine, int reserve)
	{
		if (current <= 0 && reserve <= 0)
		{
			return CardTone.Bad;
		}
		if (reserve == 0 || (magazine > 0 && current * 4 < magazine))
		{
			return CardTone.Warn;
		}
		return CardTone.Normal;
	}

	/// <summary>
	/// Math.Round rounds halves to even, so 0.125 shows as "12%".
	/// </summary>
	public static string Pct(double v)
	{
		if (double.IsNaN(v))
		{
			return "?";
		}
		return System.Math.Round(v * 100.0).ToString(Inv) + "%";
	}

	public static List<CardRow> SquadRows(RafCardFacts f)
	{
		List<CardRow> list = new List<CardRow>
		{
			CardRow.H("SQUAD")
		};
		if (!f.HasSquad)
		{
			list.Add(CardRow.R("Squad", "none", CardTone.Muted));
			return list;
		}
		list.Add(CardRow.R("Squad", (f.SquadName ?? "?") + (f.IsCaptainOfSquad ? " (leads)" : "") + (f.SquadVeteran ? " · veteran" : ""), CardTone.Normal));
		list.Add(CardRow.R("Orders", (f.Stance ?? "?") + " · " + (f.Formation ?? "?") + " · " + (f.Doctrine ?? "?"), CardTone.Normal));
		return list;
	}

	/// <summary>
	/// Unlike the other builders this adds no heading row. It returns an empty list when discipline
	/// is NaN and suppression is empty.
	/// </summary>
	public static List<CardRow> ResolveRows(RafCardFacts f)
	{
		List<CardRow> list = new List<CardRow>();
		// NaN discipline hides the row.
		if (!double.IsNaN(f.Discipline))
		{
			list.Add(CardRow.R("Discipline", Pct(f.Discipline) + ((f.Discipline >= DisciplineHoldsAt) ? " · holds under fire" : " · may break under fire"), (f.Discipline < DisciplineHoldsAt) ? CardTone.Warn : CardTone.Normal));
		}
		if (!string.IsNullOrEmpty(f.Suppression))
		{
			// Exact, case-sensitive match: "Pinned" is Bad, "Shaken" is Warn, and any other text
			// is Normal.
			CardTone tone = ((!(f.Suppression == "Pinned")) ? ((!(f.Suppression == "Shaken")) ? CardTone.Normal : CardTone.Warn) : CardTone.Bad);
			list.Add(CardRow.R("Suppression", f.Suppression, tone));
		}
		return list;
	}

	public static List<CardRow> ServiceRows(RafCardFacts f)
	{
		List<CardRow> list = new List<CardRow>
		{
			CardRow.H("SERVICE")
		};
		if (f.IsOfficer)
		{
			list.Add(CardRow.R("Rank", (f.Rank ?? "?") + " · level " + f.Level.ToString(Inv) + " (" + Pct(f.XpFraction) + " to next)", CardTone.Normal));
			if (f.CommandMax > 0.0)
			{
				// Both sides are floored, so 3.7 of 10 reads "3 / 10".
				list.Add(CardRow.R("Command", System.Math.Floor(f.CommandCurrent).ToString(Inv) + " / " + System.Math.Floor(f.CommandMax).ToString(Inv), CardTone.Normal));
			}
		}
		else
		{
			list.Add(CardRow.R("Rank", f.EnlistedLine(), CardTone.Muted));
		}
		if (f.HasSquad)
		{
			list.Add(CardRow.R("Battles", f.SquadBattles.ToString(Inv) + " with " + (f.SquadName ?? "the squad"), CardTone.Normal));
		}
		return list;
	}

	/// <summary>
	/// Pain and part damage are fractions where 1 means downed or lost, and values at or below
	/// 0.005 are skipped. The remaining parts sort from worst down, and only the first maxParts are
	/// listed. Five hurt parts with maxParts 3 give three rows plus "+2 more part(s) hurt".
	/// </summary>
	public static List<CardRow> WoundRows(double pain, double bleedRate, string bleedOut, IList<KeyValuePair<string, double>> partDamage, int maxParts = 3)
	{
		List<CardRow> list = new List<CardRow>
		{
			CardRow.H("WOUNDS")
		};
		bool anyRow = false;
		if (pain > 0.005)
		{
			anyRow = true;
			// Bands: under 0.35 is Normal, under 0.75 is Warn, otherwise Bad; 0.4 reads "40% of
			// downed".
			list.Add(CardRow.R("Pain", Pct(pain) + ((pain >= 1.0) ? " · downed" : " of downed"), (pain < 0.35) ? CardTone.Normal : ((pain < 0.75) ? CardTone.Warn : CardTone.Bad)));
		}
		if (bleedRate > 0.0)
		{
			anyRow = true;
			list.Add(CardRow.R("Bleeding", string.IsNullOrEmpty(bleedOut) ? "yes" : ("bleeds out in " + bleedOut), CardTone.Bad));
		}
		List<KeyValuePair<string, double>> hurt = new List<KeyValuePair<string, double>>();
		if (partDamage != null)
		{
			foreach (KeyValuePair<string, double> item in partDamage)
			{
				if (item.Value > 0.005)
				{
					hurt.Add(item);
				}
			}
		}
		hurt.Sort((KeyValuePair<string, double> a, KeyValuePair<string, double> b) => b.Value.CompareTo(a.Value));
		for (int i = 0; i < hurt.Count && i < maxParts; i++)
		{
			anyRow = true;
			double value = hurt[i].Value;
			list.Add(CardRow.R(hurt[i].Key, Pct(value) + " damaged" + ((value >= 0.75) ? " · near lost" : ""), (value < 0.4) ? CardTone.Normal : ((value < 0.75) ? CardTone.Warn : CardTone.Bad)));
		}
		if (hurt.Count > maxParts)
		{
			list.Add(CardRow.R("", "+" + (hurt.Count - maxParts).ToString(Inv) + " more part(s) hurt", CardTone.Muted));
		}
		if (!anyRow)
		{
			list.Add(CardRow.R("", "unhurt", CardTone.Muted));
		}
		return list;
	}

	/// <summary>
	/// Average share of a hit that gets through, over all parts, times 1 minus resist. For each
	/// layer in turn, 0.5^(pen/armour) counts as stopped. The rest passes, halved when the armour
	/// is at least the penetration, and both results are blended by coverage. Pen 10 against armour
	/// 10 at full coverage passes 0.25 and leaves pen 5 for the next layer, so layer order matters.
	/// A null part counts as fully through.
	/// </summary>
	public static double ExpectedThrough(double penetration, IList<IList<ArmorLayer>> layersPerPart, double resist = 0.0)
	{
		if (layersPerPart == null || layersPerPart.Count == 0)
		{
			return System.Math.Max(0.0, 1.0 - resist);
		}
		double sum = 0.0;
		foreach (IList<ArmorLayer> part in layersPerPart)
		{
			double through = 1.0;
			double pen = System.Math.Max(0.0, penetration);
			if (part != null)
			{
				foreach (ArmorLayer layer in part)
				{
					// Condition at or above 0.8 keeps full armour; below that, armour falls in
					// proportion, so condition 0.4 halves it.
					double armor = layer.Armor * System.Math.Max(0.0, System.Math.Min(1.0, layer.Condition / 0.8));
					double coverage = System.Math.Max(0.0, System.Math.Min(1.0, layer.Coverage));
					if (armor <= 0.0 || coverage <= 0.0)
					{
						continue;
					}
					double stopped = System.Math.Pow(0.5, pen / armor);
					double passed = (1.0 - stopped) * ((armor >= pen) ? 0.5 : 1.0);
					through *= 1.0 - coverage + coverage * passed;
					pen *= 1.0 - coverage + coverage * stopped;
				}
			}
			sum += through;
		}
		return sum / layersPerPart.Count * System.Math.Max(0.0, 1.0 - resist);
	}

	/// <summary>
	/// Spreads values evenly from x 0 to w and maps lo..hi onto y from h down to 0. NaN counts as
	/// lo, and out-of-range values are clamped. Three values at w 100 land at x 0, 50 and 100.
	/// Empty input, or hi not above lo, returns no points, which avoids dividing by zero.
	/// </summary>
	public static List<(double X, double Y)> SparkPoints(IList<double> values, double w, double h, double lo, double hi)
	{
		List<(double, double)> list = new List<(double, double)>();
		int count = ((values != null) ? values.Count : 0);
		if (count == 0 || hi <= lo)
		{
			return list;
		}
		for (int i = 0; i < count; i++)
		{
			double v = (double.IsNaN(values[i]) ? lo : System.Math.Max(lo, System.Math.Min(hi, values[i])));
			double x = ((count == 1) ? w : (i * w / (count - 1)));
			double y = h - (v - lo) / (hi - lo) * h;
			list.Add((x, y));
		}
		return list;
	}

	/// <summary>
	/// Scales each value against the largest, so [2, 4, -1] at h 10 gives [5, 10, 0]; if no value
	/// is positive, every height is 0.
	/// </summary>
	public static List<double> BarHeights(IList<double> values, double h)
	{
		List<double> list = new List<double>();
		double max = 0.0;
		if (values != null)
		{
			foreach (double v in values)
			{
				if (v > max)
				{
					max = v;
				}
			}
		}
		if (values != null)
		{
			foreach (double v in values)
			{
				list.Add((max <= 0.0) ? 0.0 : (System.Math.Max(0.0, v) / max * h));
			}
		}
		return list;
	}
}
