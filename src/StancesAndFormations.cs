using System.Collections.Generic;

namespace RankAndFile
{
	/// <summary>
	/// One fully-resolved stance. All tactical numbers live here; apply sites read
	/// the stance and never hardcode values.
	/// </summary>
	public sealed class StanceDef
	{
		public readonly Stance Stance;
		/// <summary>Display label.</summary>
		public readonly string Name;
		/// <summary>The formation this stance defaults to.</summary>
		public readonly FormationShape DefaultFormation;
		/// <summary>
		/// Cover-seeking weight multiplier: how hard a squad on this stance leans on cover.
		/// </summary>
		public readonly double CoverWeight;
		/// <summary>Engagement reach in tiles.</summary>
		public readonly double EngageRange;
		/// <summary>True for an ambush posture that holds fire until the enemy is close.</summary>
		public readonly bool HoldFire;
		/// <summary>Aura variant id the squad wears.</summary>
		public readonly string AuraVariant;
		/// <summary>One-line sentence for the panel.</summary>
		public readonly string Blurb;

		public StanceDef(Stance stance, string name, FormationShape formation,
			double coverWeight, double engageRange, bool holdFire, string auraVariant,
			string blurb)
		{
			Stance = stance; Name = name; DefaultFormation = formation;
			CoverWeight = coverWeight; EngageRange = engageRange;
			HoldFire = holdFire; AuraVariant = auraVariant; Blurb = blurb;
		}
	}

	/// <summary>The known stance definitions. Hold is the default.</summary>
	public static class StanceCatalog
	{
		public static readonly StanceDef Hold = new StanceDef(Stance.Hold, "Hold",
			FormationShape.Line, coverWeight: 1.0, engageRange: 18, holdFire: false,
			auraVariant: "hold", blurb: "Dig in and hold ground — fire when the enemy comes into range.");

		public static readonly StanceDef Advance = new StanceDef(Stance.Advance, "Advance",
			FormationShape.Wedge, coverWeight: 0.4, engageRange: 26, holdFire: false,
			auraVariant: "advance", blurb: "Push forward in a wedge, pressing the enemy.");

		public static readonly StanceDef Skirmish = new StanceDef(Stance.Skirmish, "Skirmish",
			FormationShape.Loose, coverWeight: 0.8, engageRange: 22, holdFire: false,
			auraVariant: "skirmish", blurb: "Stay dispersed and mobile — hard to pin, hard to shell.");

		public static readonly StanceDef Bounding = new StanceDef(Stance.Bounding,
			"Bounding Overwatch", FormationShape.Column, coverWeight: 0.9, engageRange: 20,
			holdFire: false, auraVariant: "bounding", blurb: "Half the squad moves while half covers, leapfrogging forward.");

		public static readonly StanceDef Turtle = new StanceDef(Stance.Turtle, "Turtle",
			FormationShape.Line, coverWeight: 1.5, engageRange: 14, holdFire: false,
			auraVariant: "turtle", blurb: "Maximum cover, tight and dug in — short reach but hard to break.");

		public static readonly StanceDef Ambush = new StanceDef(Stance.Ambush, "Ambush",
			FormationShape.Loose, coverWeight: 1.2, engageRange: 10, holdFire: true,
			auraVariant: "ambush", blurb: "Hold fire in cover until the enemy is close, then strike together.");

		/// <summary>All six, in the panel's display order.</summary>
		public static readonly System.Collections.Generic.IReadOnlyList<StanceDef> All =
			new[] { Hold, Advance, Skirmish, Bounding, Turtle, Ambush };

		public static StanceDef Get(Stance s)
		{
			for (int i = 0; i < All.Count; i++) if (All[i].Stance == s) return All[i];
			// Any stance not in All falls back to Hold.
			return Hold;
		}

		/// <summary>The next stance in the panel's cycle order (wraps).</summary>
		public static Stance Next(Stance s)
		{
			// Relies on the Stance values being 0 to 5 in All's order; Turtle's next stance is
			// All[5], and Ambush wraps to 0.
			return (Stance)(((int)s + 1) % All.Count);
		}
	}

	/// <summary>
	/// Formation layout: shape + member count → per-slot offsets from the squad's
	/// centre. Coordinates are (x = right of heading, z = ahead of heading).
	/// </summary>
	public static class FormationLayout
	{
		/// <summary>Default slot grid spacing in tiles.</summary>
		public const double DefaultSpacing = 3.0;

		/// <summary>
		/// Ceiling on a member's slot tolerance, as a share of the grid spacing.
		/// </summary>
		public const double MaxToleranceShare = 0.45;

		/// <summary>How far, in tiles, a member may stand from their own slot.</summary>
		public const double CoverReachFromSlot = 5.0;

		/// <summary>
		/// Most places one Line rank holds, the squad's own centre counted as one.
		/// </summary>
		public const int LineMaxFront = 7;


		/// <summary>
		/// Slot tolerance in tiles: the discipline tolerance, capped at
		/// <see cref="MaxToleranceShare"/> of the spacing and floored at 0.6.
		/// </summary>
		public static double SlotTolerance(double disciplineTolerance, double spacing = DefaultSpacing)
		{
			// Example at spacing 3: the cap is 1.35, so a tolerance of 2.0 gives 1.35 and 0.3
			// gives 0.6. Below spacing 1.33 the 0.6 floor beats the cap.
			return System.Math.Max(0.6, System.Math.Min(disciplineTolerance, MaxToleranceShare * spacing));
		}

		/// <summary>
		/// Per-slot offsets for <paramref name="shape"/> with <paramref name="count"/>
		/// members, in slot order, at the default spacing.
		/// </summary>
		public static Pos[] Offsets(FormationShape shape, int count)
		{
			return Offsets(shape, count, DefaultSpacing);
		}

		/// <summary>
		/// Per-slot offsets for <paramref name="shape"/> with <paramref name="count"/>
		/// members, in slot order, at <paramref name="spacing"/>. A non-positive spacing
		/// falls back to <see cref="DefaultSpacing"/>.
		/// </summary>
		public static Pos[] Offsets(FormationShape shape, int count, double spacing)
		{
			// A count of zero or less yields no slots.
			if (count <= 0) return new Pos[0];
			if (spacing <= 0) spacing = DefaultSpacing;
			switch (shape)
			{
				case FormationShape.Line: return Line(count, spacing);
				case FormationShape.Column: return Column(count, spacing);
				case FormationShape.Wedge: return Wedge(count, spacing);
				case FormationShape.Loose: return Loose(count, spacing);
				// Unknown shapes fall back to Line.
				default: return Line(count, spacing);
			}
		}

		/// <summary>
		/// Ranks of a line, at most <see cref="LineMaxFront"/> places each counting the
		/// squad's centre. The front rank holds one less, walking outward on alternating
		/// sides; later ranks stand behind, centred, every other one shifted half a cell.
		/// </summary>
		private static Pos[] Line(int n, double sp)
		{
			var r = new Pos[n];
			// One extra place stands for the squad's centre. Example: n = 10 gives 11 places, 2
			// ranks and 6 per rank. The front rank then takes 5 slots at x = −3, +3, −6, +6, −9
			// (spacing 3), and the other 5 go to rank 1 at z = 3.
			int places = n + 1;
			int width = LineMaxFront;
			int ranks = (places + width - 1) / width;
			int perRank = (places + ranks - 1) / ranks;
			// The front rank leaves one place for the centre, so it walks outward from x = ±sp and
			// never fills x = 0.
			int first = System.Math.Min(n, perRank - 1);
			for (int s = 0; s < first; s++)
			{
				int k = s / 2 + 1;
				double side = (s % 2 == 0) ? -1 : 1;
				r[s] = new Pos(side * k * sp, 0, 0);
			}
			int s0 = first;
			int i = 1;
			while (s0 < n)
			{
				int cols = System.Math.Min(perRank, n - s0);
				// The half-cell shift applies when the count's parity matches the rank's: odd
				// counts on odd ranks, even counts on even ranks. The 5 in rank 1 above sit at x =
				// −4.5 … +7.5.
				double half = (cols % 2 == 0) == (i % 2 == 0) ? sp / 2 : 0;
				for (int j = 0; j < cols; j++)
				{
					r[s0] = new Pos((j - (cols - 1) / 2.0) * sp + half, 0, i * sp);
					s0++;
				}
				i++;
			}
			return r;
		}

		/// <summary>Single file straight ahead.</summary>
		private static Pos[] Column(int n, double sp)
		{
			var r = new Pos[n];
			// Slot 0 starts one cell from the centre, not on it.
			for (int s = 0; s < n; s++) r[s] = new Pos(0, 0, (s + 1) * sp);
			return r;
		}

		/// <summary>
		/// Arrow: a point going forward, fanning back-and-out in alternating
		/// sides (1 left, 1 right, 2 left, 2 right...).
		/// </summary>
		private static Pos[] Wedge(int n, double sp)
		{
			var r = new Pos[n];
			for (int s = 0; s < n; s++)
			{
				int k = s / 2 + 1;
				double side = (s % 2 == 0) ? -1 : 1;
				// Every slot is k cells out and k cells along; with 4 members at spacing 3 the
				// slots fall at (−3, 3), (3, 3), (−6, 6) and (6, 6), and nothing stands on the
				// centre line.
				r[s] = new Pos(side * k * sp, 0, k * sp);
			}
			return r;
		}

		/// <summary>
		/// A grid of <paramref name="cols"/> columns, centred across the heading, with
		/// rows stepping back from one cell ahead.
		/// </summary>
		private static Pos[] Loose(int n, int cols, double sp)
		{
			var r = new Pos[n];
			for (int s = 0; s < n; s++)
			{
				int col = s % cols;
				int row = s / cols;
				double x = (col - (cols - 1) / 2.0) * sp;
				double z = (row + 1) * sp;
				r[s] = new Pos(x, 0, z);
			}
			return r;
		}

		/// <summary>
		/// A roughly square grid at 1.75 times the spacing.
		/// </summary>
		private static Pos[] Loose(int n, double sp)
		{
			double cellW = sp * 1.75;
			// Example: 5 members give 3 columns at 5.25 tiles, with x = −5.25, 0, 5.25 and rows at
			// z = 5.25 and 10.5.
			int cols = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Sqrt(n)));
			return Loose(n, cols, cellW);
		}
	}
}
