/*
 * Turns one SquadRosterData snapshot into calls on an IPanelBuilder: a banner, readouts, notes,
 * choices, buttons and member rows. Every interactive element is tagged with a string action id
 * for the caller to act on. Build stacks the sections in one builder; BuildColumns spreads the
 * same sections over a head builder and three column builders. Both draw only the head when the
 * snapshot has no squad, and nothing at all when any argument is null. No state is kept, so each
 * call works only from the data passed in.
 */
using System;
using System.Collections.Generic;

namespace RankAndFile
{
	/// <summary>
	/// The roster panel's contents, with no rendering in them. It talks to whatever
	/// <see cref="IPanelBuilder"/> it is handed, so it runs without Godot.
	///
	/// <para>Button actions are plain ids, dispatched by <see cref="SquadRosterPanel"/>
	/// back into the caller's action handler.</para>
	/// </summary>
	public static class SquadRosterLayout
	{
		public const string ActionCycleStance = "stance.cycle";
		public const string ActionCycleFormation = "formation.cycle";
		public const string ActionToggleFormationHold = "formation.hold";
		public const string ActionCycleDoctrine = "doctrine.cycle";
		public const string ActionReissueDoctrine = "doctrine.reissue";
		public const string ActionCycleDrillFocus = "drill.focus";
		public const string ActionBeginDrill = "drill.begin";
		public const string ActionEndDrill = "drill.end";
		public const string ActionBindHotkey = "hotkey.bind";
		public const string ActionDisband = "squad.disband";
		public const string ActionAppointAide = "aide.appoint";
		/// <summary>
		/// The member's AgentId is appended directly after this prefix to form each row's select
		/// action (see Members).
		/// </summary>
		public const string ActionSelectPrefix = "member.select:";
		/// <summary>
		/// A position action carries the prefix, the position's integer value, a colon, then the
		/// member id.
		/// </summary>
		public const string ActionPositionPrefix = "position.set:";

		/// <summary>The action id that sets one member's position.</summary>
		public static string PositionAction(SquadPosition position, string memberId)
		{
			// For example, a position whose enum value is 2 and member "a7" gives
			// "position.set:2:a7".
			return ActionPositionPrefix + (int)position + ":" + memberId;
		}

		/// <summary>Splits a position action back into its parts; false for any other action id.</summary>
		public static bool TryParsePosition(string actionId, out SquadPosition position, out string memberId)
		{
			// Defaults are set first so both out values are assigned on every false return.
			position = SquadPosition.Rifleman;
			memberId = null;
			if (actionId == null || !actionId.StartsWith(ActionPositionPrefix, StringComparison.Ordinal))
				return false;
			// For "position.set:2:a7", rest is "2:a7" and colon is 1.
			string rest = actionId.Substring(ActionPositionPrefix.Length);
			// IndexOf finds the first colon, so a member id that itself contains colons is kept
			// whole.
			int colon = rest.IndexOf(':');
			int value;
			// A colon at index 0 means the number is empty; a colon at the end means the member id
			// is empty. Both are rejected, as is a number that does not parse.
			if (colon <= 0 || colon == rest.Length - 1
				|| !int.TryParse(rest.Substring(0, colon), out value))
				return false;
			position = (SquadPosition)value;
			memberId = rest.Substring(colon + 1);
			// Only the five named positions count as valid. Any other parsed number returns false,
			// even though position and memberId have already been filled in.
			return position == SquadPosition.Rifleman || position == SquadPosition.Medic
				|| position == SquadPosition.Support || position == SquadPosition.Assault
				|| position == SquadPosition.Marksman;
		}

		public const string AssignLabel = "Assign";

		// Laid out in three columns, not one list:
		// Column 1 - command and orders.
		// Column 2 - doctrine, drill and squad administration.
		// Column 3 - members.
		public static void Build(IPanelBuilder ui, SquadRosterData d)
		{
			// A null builder or null data draws nothing.
			if (ui == null || d == null) return;
			Head(ui, d);
			// Without a squad, the head alone carries the panel, showing the reason note.
			if (!d.HasSquad) return;
			Command(ui, d);
			Orders(ui, d);
			Doctrine(ui, d);
			Drill(ui, d);
			Members(ui, d);
			Admin(ui, d);
		}

		/// <summary>
		/// The column split differs from Build in two ways. Command and Orders go left, Doctrine,
		/// Drill and Admin go to the middle, and Members goes right. Admin is therefore drawn
		/// before Members here, but after it in Build.
		/// </summary>
		public static void BuildColumns(IPanelBuilder top, IPanelBuilder left,
			IPanelBuilder middle, IPanelBuilder right, SquadRosterData d)
		{
			if (top == null || left == null || middle == null || right == null || d == null) return;
			Head(top, d);
			if (!d.HasSquad) return;
			Command(left, d);
			Orders(left, d);
			Doctrine(middle, d);
			Drill(middle, d);
			Admin(middle, d);
			Members(right, d);
		}

		public static void Head(IPanelBuilder ui, SquadRosterData d)
		{
			if (!d.HasSquad)
			{
				ui.Banner("Squad roster", "Squad", null, 0, Rank.None);
				// Falls back to "No squad." when the snapshot gives no reason.
				ui.Note(d.NoSquadReason ?? "No squad.", NoteKind.Info);
				return;
			}
			// For example, a veteran squad on Hold in Line reads "Squad roster · veteran unit ·
			// Hold · Line".
			string sub = "Squad roster"
				+ (d.IsVeteran ? " · veteran unit" : "")
				+ " · " + d.StanceName + " · " + d.Formation;
			// The control-group tag appears in the banner only when a hotkey is bound (Hotkey
			// above 0).
			ui.Banner(sub, d.SquadName, d.Hotkey > 0 ? "CG " + d.HotkeyCaption : null,
				0, Rank.None);
			// Three index-aligned arrays: labels, values and captions. Until the squad is veteran,
			// the Engagements caption shows progress such as "2 of 3".
			ui.Readouts(
				new[] { "Members", "Engagements", "Readiness", "Control group" },
				new[] { d.Members.Count.ToString(),
						d.Battles.ToString(),
						d.AverageDiscipline.ToString("0.00"),
						d.HotkeyCaption },
				new[] { null,
						d.IsVeteran ? "veteran" : d.Battles + " of " + 3,
						"discipline",
						null });
		}

		public static void Command(IPanelBuilder ui, SquadRosterData d)
		{
			ui.SubHeader("Command");
			// A leaderless squad shows a dash in place of the captain's rank and name.
			ui.Row("Captain", d.Leaderless ? "— leaderless"
				: RankInfo.Name(d.CaptainRank) + " " + d.CaptainName);
			ui.Meter("Readiness", d.AverageDiscipline, d.AverageDiscipline.ToString("0.00"));
			// Only the first matching case is shown: leaderless, an aide still in the squad, an
			// aide who has left, a successor by rank, or nobody ranked.
			if (d.Leaderless)
			{
				ui.Note("No captain. The squad runs on the raw discipline floor "
					+ "— promote someone and set them as captain.", NoteKind.Warn);
			}
			else if (d.AideName != null && d.AideInSquad)
			{
				ui.Note(d.AideName + " is " + d.CaptainName
					+ "'s appointed aide. If the captain falls, " + d.AideName
					+ " takes the squad, the colony takes the news one rank easier, and "
					+ "any foreign decorations pass down at reduced grade.", NoteKind.Good);
			}
			else if (d.AideName != null)
			{
				// The appointment is stale: the person named is no longer in this squad. Say so
				// rather than quietly falling back to the rank order under a label that promised
				// someone else.
				ui.Note(d.AideName + " was appointed aide but is no longer in this squad, so "
					+ "nobody would take over. Appoint someone who is in it.", NoteKind.Warn);
			}
			else if (d.SuccessorName != null)
			{
				ui.Note("No aide appointed. If " + d.CaptainName + " falls, "
					+ RankInfo.Name(d.SuccessorRank) + " " + d.SuccessorName
					+ " is the highest-ranked left standing — but that is an observation, "
					+ "not a succession. Select them and appoint them to make it one.",
					NoteKind.Warn);
			}
			else
			{
				ui.Note("No other officer in this squad — losing the captain leaves nobody "
					+ "ranked in it.", NoteKind.Warn);
			}
			// Offered only when there is a captain. The button is disabled, with the given reason,
			// when the captain is the sole member.
			if (!d.Leaderless) ui.ActionButton(ActionAppointAide,
				"Appoint selected member as aide",
				// With only the captain in the squad there is nobody to appoint.
				d.Members.Count > 1, "there is nobody in this squad but the captain");
			Medic(ui, d);
			// A veteran unit gets the veteran note; otherwise progress toward 3 engagements
			// appears only once at least one has been fought.
			if (d.IsVeteran)
				ui.Note("A named veteran unit. They have come through " + d.Battles
					+ " engagement(s) together, and it shows.", NoteKind.Good);
			else if (d.Battles > 0)
				ui.Note(d.Battles + " of " + 3
					+ " engagements toward becoming a veteran unit.", NoteKind.Info);
			if (d.ChainOfCommand)
				ui.Note("Chain of Command active — a dedicated Drill Master is steadying the "
					+ "whole colony.", NoteKind.Good);
		}

		/// <summary>
		/// Who treats the squad's wounded; nothing at all when the studied doctrine
		/// offers no medic.
		/// </summary>
		private static void Medic(IPanelBuilder ui, SquadRosterData d)
		{
			// With no medic available from the doctrine, nothing about medics is drawn.
			if (!d.MedicsAvailable) return;
			if (d.MedicName != null)
			{
				ui.Note(d.MedicName + " is the squad medic. Only they have the Treat wounded "
					+ "button, unless they are down.", NoteKind.Good);
				return;
			}
			ui.Note("No squad medic. Each soldier here has their own Treat wounded button.",
				NoteKind.Info);
		}

		public static void Orders(IPanelBuilder ui, SquadRosterData d)
		{
			ui.SubHeader("Orders");
			ui.Choice("Stance", d.StanceName, ActionCycleStance);
			// The formation name gains " (off)" while hold formation is turned off, matching the
			// toggle below.
			ui.Choice("Formation", d.Formation + (d.FormationOff ? " (off)" : ""),
				ActionCycleFormation);
			ui.Choice("Hold formation", d.FormationOff ? "Off — move them by hand" : "On",
				ActionToggleFormationHold);
			ui.Note(d.StanceBlurb, NoteKind.Info);
		}

		public static void Doctrine(IPanelBuilder ui, SquadRosterData d)
		{
			ui.SubHeader("Loadout doctrine");
			ui.Choice("Doctrine", d.DoctrineName, ActionCycleDoctrine);
			ui.Note(d.DoctrineBlurb, NoteKind.Info);
			ui.ActionButton(ActionReissueDoctrine, "Re-issue from stockpile");
		}

		public static void Drill(IPanelBuilder ui, SquadRosterData d)
		{
			ui.SubHeader("Drill");
			// The focus is fixed once a drill has begun.
			ui.Choice("Focus", d.DrillFocusName, ActionCycleDrillFocus, !d.DrillRunning,
				"a drill is running — its focus is fixed until it ends");
			// Exactly one drill button appears: End while a drill is running, Begin otherwise.
			if (d.DrillRunning)
			{
				ui.Note("A drill is running.", NoteKind.Good);
				ui.ActionButton(ActionEndDrill, "End drill");
				return;
			}
			ui.ActionButton(ActionBeginDrill, "Drill this squad");
		}

		public static void Members(IPanelBuilder ui, SquadRosterData d)
		{
			ui.SubHeader("Members");
			for (int i = 0; i < d.Members.Count; i++)
			{
				SquadMemberView m = d.Members[i];
				// Each row carries its own select action and the position choices built for that
				// member.
				ui.Member(ActionSelectPrefix + m.AgentId, m.Tag, m.Name, m.Duties,
					m.Discipline, m.IsCaptain, AssignLabel, PositionChoices(d, m));
			}
			// An empty squad gets a warning in place of the Assign hint.
			if (d.Members.Count == 0) ui.Note("Nobody in this squad.", NoteKind.Warn);
			else ui.Note("Assign gives a soldier a position. Hover one in the list "
				+ "to see what it does.", NoteKind.Info);
		}

		/// <summary>
		/// The positions offered beneath each member. Medic only where the studied
		/// doctrine offers one.
		/// </summary>
		private static MemberChoice[] PositionChoices(SquadRosterData d, SquadMemberView m)
		{
			// Entries go in a fixed order: Rifleman, Medic if available, Support, Assault,
			// Marksman. That makes four or five choices.
			var choices = new List<MemberChoice>();
			choices.Add(PositionChoice(m, SquadPosition.Rifleman,
				"Rifleman: fills the formation's middle slots and carries the squad doctrine's weapon."));
			if (d.MedicsAvailable)
				choices.Add(PositionChoice(m, SquadPosition.Medic,
					"Medic: goes to the wounded nearby without being told, and carries the squad "
					+ "doctrine's weapon. One per squad."));
			// When RolesAvailable is set, a second tooltip line describing the role's behaviour is
			// appended after a newline.
			choices.Add(PositionChoice(m, SquadPosition.Support,
				"Support: takes the formation's last slots: the rear rank, or the far end of a "
				+ "single line. Carries a rifle and two extra magazines."
				+ (d.RolesAvailable ? "\nHolds ground and, with no shot, fires on the enemy's "
					+ "position to keep their heads down. A Charge order brings them, walking at "
					+ "the rear." : "")));
			choices.Add(PositionChoice(m, SquadPosition.Assault,
				"Assault: takes the formation's first slots, closest to the front. Prefers a "
				+ "close-range weapon." + (d.RolesAvailable
					? "\nFirst in when the squad advances or charges, and closes on the enemy "
					  + "across open ground." : "")));
			choices.Add(PositionChoice(m, SquadPosition.Marksman,
				"Marksman: takes the formation's last slots, as Support does. Prefers the "
				+ "longest-range weapon." + (d.RolesAvailable
					? "\nHolds ground and picks targets by the threat they pose, not how "
					  + "close they are. A Charge order brings them, walking at the rear."
					: "")));
			return choices.ToArray();
		}

		private static MemberChoice PositionChoice(SquadMemberView m, SquadPosition position,
			string tooltip)
		{
			// Current marks the member's present position, so the builder can highlight it; Label
			// is the enum name.
			return new MemberChoice {
				ActionId = PositionAction(position, m.AgentId),
				Label = position.ToString(),
				Current = m.Position == position,
				Tooltip = tooltip
			};
		}
		public static void Admin(IPanelBuilder ui, SquadRosterData d)
		{
			ui.SubHeader("Squad");
			// Enabled only while no control group is bound (Hotkey is 0); otherwise the caption
			// names the bound group.
			ui.ActionButton(ActionBindHotkey, "Bind to next free control group",
				d.Hotkey == 0, "already bound to " + d.HotkeyCaption);
			ui.ActionButton(ActionDisband, "Disband squad");
		}
	}
}
