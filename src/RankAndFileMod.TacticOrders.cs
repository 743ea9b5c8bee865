using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Hosting;
using Ascent.Input;
using Ascent.Maps;
using Ascent.Rendering.Entities;
using Ascent.UI;
using Ascent.UI.Sidebars;
using Ascent.Worlds;
using AshForge.ModLoader;
using AshHarmony;
using dec;
using Godot;
using HarmonyLib;
using Label = Godot.Label;
using Vec3i = Ascent.Utility.Vec3i;

namespace RankAndFile;

public sealed partial class RankAndFileMod : IAshForgeModContext
{
	/// <summary>Spawned, drafted player-faction humans on the active map.</summary>
	private static int PlayerCombatants()
	{
		try
		{
			Map? map = World.Active?.ActiveMap;
			if (map is null) return 0;
			var n = 0;
			foreach (Human h in map.GetSpawnedEntities<Human>())
			{
				if (h is not null && h.Faction == FactionDecOf.Player && h.Combat is not null && h.Combat.IsDrafted) n++;
			}
			return n;
		}
		catch (Exception ex)
		{
			Log.Warn("[fs] combatant count failed: " + ex.Message);
			return 0;
		}
	}

	/// <summary>An allied human on this map — a faction that is neither the player's nor
	/// hostile to it.</summary>
	private static bool AlliedUnitsOnMap()
	{
		try
		{
			Map? map = World.Active?.ActiveMap;
			if (map is null) return false;
			foreach (Human h in map.GetSpawnedEntities<Human>())
			{
				if (h is null || h.Faction is null || h.Faction == FactionDecOf.Player) continue;
				// The first non-player human whose faction is not hostile counts as allied. A
				// faction whose relationship check throws counts as not hostile, and therefore as
				// allied.
				if (!IsHostileToPlayer(h.Faction)) return true;
			}
			return false;
		}
		catch (Exception ex)
		{
			Log.Warn("[fs] allied presence check failed: " + ex.Message);
			return false;
		}
	}

	/// <summary>Whether a faction is hostile to the player's.</summary>
	private static bool IsHostileToPlayer(FactionDec f)
	{
		try
		{
			World? world = World.Active;
			return world is not null && f is not null
				&& world.FactionManager.GetRelationship(f, FactionDecOf.Player) == FactionRelationship.Hostile;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>Kill the first hostile officer still alive — a test handle: watch the shock,
	/// the second in command and the morale sweep.</summary>
	private void KillHostileOfficer()
	{
		// The first force in list order with a live officer is the one taken.
		HostileForce? f = _officers.Forces.FirstOrDefault(f => f.OfficerAlive);
		if (f is null) { Warn("no hostile force with a live officer — form one first."); return; }
		_officers.OnHostileDied(f.OfficerId);
		Info("hostile officer down. " + (f.SecondAlive ? "The 2IC steps up — shock blunted." : "No 2IC — full shock.") + " Watch the morale sweep (or run it now).");
	}

	/// <summary>Report the selected colonist's squad, stance, discipline and suppression.</summary>
	private void TacticsReadoutSelected()
	{
		Human? h = SelectedPlayerHuman();
		if (h is null) { Warn("select a colonist first."); return; }
		string id = IdOf(h);
		SquadRecord? squad = _squads.SquadOf(id);
		double frac = _suppression.FractionOf(id);
		Rank rank = Rank.None; int level = 0;
		if (_registry.TryGet(id, out CaptainRecord rec)) { rank = rec.Rank; level = rec.Level; }
		SuppressionLevel sl = _suppression.LevelOf(id, rank, level);
		if (squad is null)
		{
			// frac is scaled by 100 to give the displayed percentage.
			Info(NameOf(h) + ": no squad — suppression " + sl + " (" + (int)(frac * 100.0) + "%).");
			return;
		}
		double disc = TacticalRuntime.DisciplineOf(h, squad);
		Info(NameOf(h) + " — squad " + squad.Name + " [" + StanceCatalog.Get(squad.Stance).Name + "/" + squad.Formation + "/" + DoctrineAdapter.EffectiveOf(squad).Name + "], discipline " + disc.ToString("0.00") + (DisciplinePolicy.HoldsUnderFire(disc) ? " (holds)" : " (green)") + ", suppression " + sl + " (" + (int)(frac * 100.0) + "%).");
	}

	/// <summary>The first selected player-faction human (drafted or not), or null.</summary>
	private static Human? SelectedPlayerHuman()
	{
		try
		{
			return Ascent.UI.Selection.Entities.OfType<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
		}
		catch { return null; }
	}

	/// <summary>Every spawned player-faction human on the current map. Empty if the world or
	/// map is missing.</summary>
	internal static IEnumerable<Human> PlayerHumans()
	{
		try
		{
			Map? map = World.Active?.ActiveMap;
			return map is null ? Enumerable.Empty<Human>() : map.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player);
		}
		catch { return Enumerable.Empty<Human>(); }
	}

	/// <summary>The current placard facts: every spawned player-faction human, with rank, squad
	/// and the live derived states. Read-only — it schedules no work and moves no pawn.</summary>
	private List<ColonistFact> BuildColonistFacts()
	{
		var list = new List<ColonistFact>();
		try
		{
			// Captain records are indexed by id once, so each colonist lookup below is constant
			// time. If two records share an id, the later one wins.
			var recordsById = new Dictionary<string, CaptainRecord>(StringComparer.Ordinal);
			foreach (CaptainRecord r in _registry.All)
				if (r is not null && !string.IsNullOrEmpty(r.AgentId)) recordsById[r.AgentId] = r;
			foreach (Human h in PlayerHumans())
			{
				if (h is null) continue;
				string pid = IdOf(h);
				if (string.IsNullOrEmpty(pid)) continue;
				recordsById.TryGetValue(pid, out CaptainRecord rec);
				list.Add(new ColonistFact
				{
					AgentId = pid,
					Name = NickOf(h),
					FullName = FullNameOf(h),
					SquadId = _squads.SquadOf(pid)?.Id,
					IsCaptain = rec is not null && RankInfo.AtLeast(rec.Rank, Rank.Sergeant),
					IsDrillMaster = rec is not null && rec.Role == Role.DrillMaster,
					IsSecond = false,
					Selected = Ascent.UI.Selection.IsSelected(h),
					Downed = h.IsDeadOrDowned,
					Dead = h.Health.IsDead,
					Breaking = MoodPolicy.IsBreaking(SafeMood(h)),
					Health01 = SafeHealth01(h),
					Drafted = SafeDraftedOf(h),
					Mood = SafeMood(h),
					WorkSpeed = SafeWorkSpeed(h),
					RankLevel = rec is not null ? RankInfo.Order(rec.Rank) : 0,
					RankPips = rec is not null ? RankInfo.BarPips(rec.Rank) : 0,
					RankName = rec is not null && RankInfo.IsCommissioned(rec.Rank) ? RankInfo.Name(rec.Rank) : null,
					SquadName = _squads.SquadOf(pid)?.Name,
				});
				// _moodProbed.Add is true only on an id's first sighting, so each colonist's mood
				// is logged once rather than every rebuild.
				if (_moodProbed.Add(pid))
				{
					try { Log.Info("[probe] mood " + NickOf(h) + ": current=" + h.Mood?.CurrentMood.ToString("0.###") + " target=" + h.Mood?.GetTargetMood().ToString("0.###")
						+ " workSpeed=" + h.Mood?.WorkSpeedModifier.ToString("0.###") + " drafted=" + (h.Combat is not null && h.Combat.IsDrafted)); }
					catch (Exception ex) { Log.Info("[probe] mood read failed: " + ex.Message); }
				}
			}
		}
		catch (Exception ex)
		{
			Log.Warn("[bar] colonist scan failed: " + ex.Message);
		}
		return list;
	}

	private static bool SafeDraftedOf(Human h)
	{
		try { return h?.Combat is not null && h.Combat.IsDrafted; }
		catch { return false; }
	}

	/// <summary>The mood tracker's <c>WorkSpeedModifier</c>; NaN when the tracker is absent.</summary>
	private static double SafeWorkSpeed(Human h)
	{
		try { return h?.Mood is not null ? h.Mood.WorkSpeedModifier : double.NaN; }
		catch { return double.NaN; }
	}

	/// <summary>Every squad's id, ascending — shortest first, ordinal within equal length.</summary>
	private List<string> SquadOrderIds()
	{
		var ids = new List<string>();
		try
		{
			foreach (SquadRecord s in _squads.All)
				if (s is not null && !string.IsNullOrEmpty(s.Id)) ids.Add(s.Id);
		}
		catch
		{
		}
		// Sorting by length first orders ids like "2" before "10". Ids of equal length are then
		// compared ordinally.
		ids.Sort((a, b) => a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length));
		return ids;
	}

	/// <summary>Open the report card on the colonist with this id. Skipped when the pawn is
	/// gone.</summary>
	private void OpenSheetById(string agentId)
	{
		Human? h = PawnById(agentId);
		if (h is not null) ShowSheet(h);
	}

	/// <summary>CURRENT mood from the colonist's live tracker; NaN when the tracker
	/// is absent.</summary>
	private static double SafeMood(Human h)
	{
		try { return h?.Mood is not null ? h.Mood.CurrentMood : double.NaN; }
		catch { return double.NaN; }
	}

	/// <summary>Health ratio in [0..1]; pawns without a health object read as fine (1).</summary>
	private static double SafeHealth01(Human h)
	{
		try
		{
			if (h?.Health is null) return 1.0;
			double r = h.Health.HealthRatio;
			if (double.IsNaN(r)) return 1.0;
			// The ratio is clamped into [0, 1]. For example, 1.2 reads as 1 and -0.1 reads as 0.
			// NaN reads as full health.
			return r < 0.0 ? 0.0 : (r > 1.0 ? 1.0 : r);
		}
		catch { return 1.0; }
	}

	/// <summary>Every squad's id, name and captain's name for the panel's per-group bar.</summary>
	private List<SquadGroupView> BuildSquadGroups()
	{
		var list = new List<SquadGroupView>();
		try
		{
			foreach (SquadRecord s in _squads.All)
			{
				if (s is null || string.IsNullOrEmpty(s.Id)) continue;
				list.Add(new SquadGroupView { SquadId = s.Id, SquadName = s.Name,
					CaptainName = string.IsNullOrEmpty(s.CaptainId) ? null : NameOf(PawnById(s.CaptainId)) });
			}
		}
		catch (Exception ex)
		{
			Log.Warn("[bar] squad scan failed: " + ex.Message);
		}
		return list;
	}

	/// <summary>The kill-zone range of the Ambush stance.</summary>
	private static double AmbushKillZoneM => AmbushGate.KillRangeFor(Stance.Ambush);

	/// <summary>The Ambush order: the officer's party holds fire until the enemy is inside
	/// the kill zone or they come under fire.</summary>
	private string? AmbushOrdered(string officerId)
	{
		Human? officer = PawnById(officerId);
		SquadRecord? squad = _squads.SquadOf(officerId);
		List<Human> pawns = FallBackParty(officerId, officer);
		string name = officer is not null ? NickOf(officer) : "the officer";
		if (pawns.Count == 0)
			return "Set Ambush: nobody drafted in " + name + "'s squad.";
		string? refusal = CoreLink.HoldFire(pawns, AmbushKillZoneM);
		if (refusal is null)
			Info(name + "'s " + (squad is not null ? squad.Name : "men") + " hold fire (" + pawns.Count
				+ ") — the ambush springs when the enemy is " + AmbushKillZoneM.ToString("0") + " m out, "
				+ "or they come under fire.");
		return refusal is null ? null : "Set Ambush: " + refusal;
	}

	/// <summary>The Ambush stance's standing tick: a squad in the Ambush stance whose ready
	/// men are not all holding fire, and which is not in contact, is set to hold fire again.</summary>
	private void AmbushStanceTick()
	{
		// Without the core linked, hold fire cannot be applied, so the standing tick does nothing.
		if (!CoreLink.Linked) return;
		foreach (SquadRecord s in _squads.All)
		{
			if (s.Stance != Stance.Ambush) continue;
			// Only men who are drafted, spawned and neither dead nor downed count. A squad with
			// none of them is left alone this tick.
			var pawns = s.MemberIds.Select(PawnById).Where(h => h is not null
				&& !h.IsDeadOrDowned && h.IsSpawned
				&& h.Combat is not null && h.Combat.IsDrafted).ToList();
			if (pawns.Count == 0) continue;
			// A squad already fully holding fire is skipped, so HoldFire is not reapplied and the
			// log is not repeated every tick.
			if (pawns.All(CoreLink.HoldingFire)) continue;
			// A squad in contact is not reset to hold fire. That lets a sprung ambush keep firing.
			if (TacticalRuntime.InContact(s)) continue;
			if (CoreLink.HoldFire(pawns, AmbushKillZoneM) is not null) continue;
			Log.Info("[tac] " + s.Name + " (Ambush stance) waits in ambush: holding fire, kill zone " + AmbushKillZoneM.ToString("0")
				+ " m (" + pawns.Count + ")");
		}
	}

	// ----------------------------------------------------------- Fall Back ---

	/// <summary>The Fall Back key: arm a mouse mode whose click marks where to fall back to;
	/// pressed again while armed, the party falls straight back from the enemy.</summary>
	private void FallBackKey(Human officer)
	{
		if (officer is null || _command is null) return;
		// Second press while the mark-pick is armed: fall straight back.
		if (FallBackMouseMode.PickingFor(officer))
		{
			// The mode is reset before the cast so the pick flow is closed even if the cast is
			// refused.
			Mouse.ResetMode();
			OrderFallBack(officer, null);
			return;
		}
		string id = IdOf(officer);
		// Gate and party are checked before arming the mouse mode. If nobody can fall back, or the
		// tactic is on cooldown, no pick is offered and nothing is spent.
		TacticResult gate = _registry.TryGet(id, out CaptainRecord rec)
			? TacticEngine.CheckCast(rec, TacticCatalog.FallBack, _command.CooldownsFor(id))
			: TacticResult.Fail(TacticStatus.NotOfficer, "not an officer");
		if (!gate.Succeeded) { Warn("tactic refused — " + gate.Reason); return; }
		if (FallBackParty(id, officer).Count == 0)
		{
			Warn("Fall Back: nobody drafted in " + NickOf(officer) + "'s squad to fall back.");
			return;
		}
		Mouse.SetMode(new FallBackMouseMode(officer, OrderFallBack));
		Info(NickOf(officer) + ": click where to fall back to — Z again to fall straight back "
			+ "from the enemy, right-click to cancel.");
	}

	/// <summary>Cast Fall Back with this target point for this cast only. <c>null</c> means
	/// no mark.</summary>
	private void OrderFallBack(Human officer, Vector3? to)
	{
		// _fallBackTo lives only for the length of this cast. FallBackOrdered reads it while
		// TryCast runs, and the finally block clears it, so a refused or throwing cast cannot leak
		// this mark into a later Fall Back.
		_fallBackTo = to;
		try
		{
			TacticResult cast = _command.TryCast(IdOf(officer), TacticCatalog.FallBack.Id);
			if (!cast.Succeeded) Warn("tactic refused — " + cast.Reason);
		}
		finally { _fallBackTo = null; }
	}

	/// <summary>The officer's own squad's ready men and the officer himself, plus ready
	/// unsquadded player humans within <see cref="FallBackNearM"/> of the officer.</summary>
	private List<Human> FallBackParty(string officerId, Human? officer)
	{
		static bool Ready(Human? h)
			=> h is not null && !h.IsDeadOrDowned && h.IsSpawned
				&& h.Combat is not null && h.Combat.IsDrafted;
		SquadRecord? squad = _squads.SquadOf(officerId);
		List<string> ids = squad is not null ? squad.MemberIds.ToList() : new List<string>();
		// The officer is counted even when he is not listed in his own squad, or has no squad at
		// all. An unsquadded officer still leads himself plus nearby stragglers.
		if (!ids.Contains(officerId)) ids.Add(officerId);
		var pawns = ids.Select(PawnById).Where(Ready).ToList();
		// Stragglers are gathered only around a spawned officer, because distance is measured from
		// his world position. A despawned officer's party is just his ready squadmates.
		if (officer is not null && officer.IsSpawned)
			foreach (Human h in PlayerHumans())
			{
				// Only unsquadded humans are added, so no other squad's men are pulled into this
				// order. The Contains check stops the officer or a squadmate from being added
				// twice.
				if (Ready(h) && !pawns.Contains(h) && _squads.SquadOf(IdOf(h)) is null
					&& h.PositionWorld.DistanceTo(officer.PositionWorld) <= FallBackNearM)
					pawns.Add(h);
			}
		return pawns;
	}

	/// <summary>Fall Back: the party stands down and falls back by bounds, to the marked point
	/// or away from the enemy.</summary>
	private string? FallBackOrdered(string officerId)
	{
		Human? officer = PawnById(officerId);
		SquadRecord? squad = _squads.SquadOf(officerId);
		List<Human> pawns = FallBackParty(officerId, officer);
		string name = officer is not null ? NickOf(officer) : "the officer";
		if (pawns.Count == 0)
			return "Fall Back: nobody drafted in " + name + "'s squad to fall back.";
		// Stragglers are counted as the unsquadded members other than the officer himself. An
		// officer with no squad is not reported as a straggler.
		int straggler = pawns.Count(h => _squads.SquadOf(IdOf(h)) is null && IdOf(h) != officerId);
		// Falling back replaces any standing order.
		CoreLink.StandDown(pawns);
		string? refusal = CoreLink.Withdraw(pawns, _fallBackTo);
		if (refusal is null)
			Info(name + "'s " + (squad is not null ? squad.Name : "men")
				+ " fall back by bounds (" + pawns.Count
				+ (straggler > 0 ? ", " + straggler + " unsquadded with them" : "") + ") "
				+ (_fallBackTo.HasValue ? "to the marked point" : "away from the enemy")
				+ ": half cover while half move.");
		return refusal is null ? null : "Fall Back: " + refusal;
	}

	/// <summary>Before each cast: Fall Back and Patrol run their own mouse flows, Patrol and
	/// Guard Post pressed again stand the party down, and tactics that need the core, men or
	/// an enemy are refused. True = nothing was spent, skip the engine's cast.</summary>
	private bool BeforeCast(Human officer, string tacticId)
	{
		if (officer is null) return false;
		// Fall Back and Patrol always return true. The engine's cast is skipped, and the real cast
		// happens later through OrderFallBack or OrderPatrol once the player has marked the
		// ground.
		if (tacticId == TacticCatalog.FallBack.Id)
		{
			FallBackKey(officer);
			return true;
		}
		List<Human> pawns = FallBackParty(IdOf(officer), officer);
		string name = NickOf(officer);
		if (tacticId == TacticCatalog.Patrol.Id)
		{
			// Pressing Patrol while any man of the party is patrolling stands the whole party
			// down. It does not start a new round, and no cast is spent.
			if (pawns.Any(CoreLink.Patrolling))
			{
				Info(name + "'s men come off patrol (" + pawns.Count(CoreLink.Patrolling) + ").");
				CoreLink.StandDown(pawns);
				return true;
			}
			PatrolKey(officer, pawns);
			return true;
		}
		// Guard Post works as a toggle in the same way: if anyone in the party is guarding, the
		// press stands the whole party down instead of casting.
		if (tacticId == TacticCatalog.GuardPost.Id && pawns.Any(CoreLink.Guarding))
		{
			Info(name + "'s men stand down from their post (" + pawns.Count(CoreLink.Guarding) + ").");
			CoreLink.StandDown(pawns);
			return true;
		}
		bool needsEnemy = tacticId == TacticCatalog.Charge.Id
			|| tacticId == TacticCatalog.Flank.Id
			|| tacticId == TacticCatalog.SuppressingVolley.Id;
		// Focus Fire does not need the core, so it gets its own empty-party and no-target checks.
		// Without them the cast would be spent and then fail in FocusFireOrdered.
		if (tacticId == TacticCatalog.FocusFire.Id)
		{
			if (pawns.Count == 0)
			{
				Warn("Focus Fire: nobody drafted in " + name + "'s squad — nothing spent.");
				return true;
			}
			if (TargetOf(officer) is null)
			{
				Warn("Focus Fire: no enemy on the map — nothing spent.");
				return true;
			}
		}
		// Guard Post needs the core but not an enemy. Charge, Flank and Volley need both, so the
		// core and party checks run before the enemy lookup.
		bool needsCore = needsEnemy || tacticId == TacticCatalog.GuardPost.Id;
		if (needsCore && !CoreLink.Linked)
		{
			Warn((TacticCatalog.Get(tacticId)?.Name ?? tacticId) + " needs the AshForge Combat Core.");
			return true;
		}
		if (needsCore && pawns.Count == 0)
		{
			Warn((TacticCatalog.Get(tacticId)?.Name ?? tacticId) + ": nobody drafted in " + name
				+ "'s squad.");
			return true;
		}
		if (needsEnemy && TargetOf(officer) is null)
		{
			Warn((TacticCatalog.Get(tacticId)?.Name ?? tacticId) + ": no enemy on the map — nothing spent.");
			return true;
		}
		// False lets the engine cast and spend the tactic. Every refusal above returns true so
		// that nothing is spent.
		return false;
	}

	private static Agent? TargetOf(Human officer)
	{
		try
		{
			if (officer.Combat?.AttackTarget is Agent a && !a.IsDeadOrDowned
				&& a.Faction != FactionDecOf.Player)
				return a;
		}
		catch { }
		// An explicit attack target is used only if it is alive and not player-faction. Otherwise,
		// or if reading it throws, the nearest threat is used, which may itself be null.
		return TacticalRuntime.NearestThreat(officer);
	}

	/// <summary>Company phrasing for a party-wide tactic's line.</summary>
	private string PartyName(string officerId, out Human? officer, out List<Human> pawns)
	{
		officer = PawnById(officerId);
		SquadRecord? squad = _squads.SquadOf(officerId);
		pawns = FallBackParty(officerId, officer);
		return (officer is not null ? NickOf(officer) : "the officer") + "'s "
			+ (squad is not null ? squad.Name : "men");
	}

	/// <summary>Focus Fire: every man of the party who can reach the target gets an attack
	/// task on it. Refused when there is no target or nobody can reach it.</summary>
	private string? FocusFireOrdered(string officerId)
	{
		string name = PartyName(officerId, out Human? officer, out List<Human> pawns);
		Agent? t = officer is not null ? TargetOf(officer) : null;
		if (t is null)
			return "Focus Fire: no enemy to fire on";
		CoreLink.StandDown(pawns);
		int sent = 0;
		foreach (Human h in pawns)
		{
			if (h is null || h.IsDeadOrDowned) continue;
			try
			{
				var job = new TaskFight(h, t);
				// CanComplete filters out men who cannot reach the target. Only enqueued tasks
				// count toward sent, so "3 of 5" means two men got no task.
				if (!job.CanComplete()) continue; // out of reach or otherwise unassignable: no task
				h.Tasks.Enqueue(job, true);
				sent++;
			}
			catch { }
		}
		// If nobody could be tasked, the order is returned as a refusal message, even though
		// StandDown has already run on the party.
		if (sent == 0) return "Focus Fire: nobody can reach " + t.ShortNameOrLabel;
		Info(name + " focus fire on " + t.ShortNameOrLabel + " (" + sent
			+ (sent < pawns.Count ? " of " + pawns.Count : "") + ").");
		return null;
	}

	/// <summary>Rally: every living man of the party who is suppressed has his suppression
	/// relieved.</summary>
	private string? RallyOrdered(string officerId)
	{
		string name = PartyName(officerId, out Human? officer, out List<Human> pawns);
		SuppressionTracker? sup = TacticalRuntime.Suppression;
		int steadied = 0;
		foreach (Human h in pawns)
		{
			// Downed but living men can still be rallied. Only the dead are skipped here, unlike
			// the party filter, which drops downed men entirely.
			if (h is null || h.Health.IsDead) continue;
			string pid = IdOf(h);
			if (sup is not null && sup.ValueOf(pid) > 0.0)
			{
				sup.Relieve(pid);
				steadied++;
			}
		}
		Info(name + " rally" + (steadied > 0
			? ": " + steadied + (steadied == 1 ? " man" : " men") + " steadied (suppression shed)."
			: " — nobody was suppressed; rallies are boosted."));
		return null;
	}

	/// <summary>Charge: the whole party advances on the enemy at once.</summary>
	private string? ChargeOrdered(string officerId)
	{
		string name = PartyName(officerId, out Human? officer, out List<Human> pawns);
		CoreLink.StandDown(pawns);
		string? refusal = CoreLink.Charge(pawns);
		// Advancing men are counted after Charge, by their core job. Men the core could not put on
		// "advance" are reported as busy.
		int advancing = pawns.Count(h => CoreLink.CoreJob(h) == "advance");
		if (refusal is null)
			Info(name + " charge (" + advancing + (advancing < pawns.Count ? " of " + pawns.Count + ": the rest are busy" : "")
				+ "): all at once, on the enemy.");
		return refusal is null ? null : "Charge: " + refusal;
	}

	/// <summary>Suppressing Volley: the party puts suppressing fire on the target for
	/// <see cref="VolleySeconds"/>.</summary>
	private string? VolleyOrdered(string officerId)
	{
		string name = PartyName(officerId, out Human? officer, out List<Human> pawns);
		Agent? t = officer is not null ? TargetOf(officer) : null;
		// With no target, Suppress is never called and the order is refused. The null-forgiving t!
		// below is reached only when refusal is null, and that requires a target.
		string? refusal = t is null ? "no enemy to fire on" : CoreLink.Suppress(pawns, t, VolleySeconds);
		if (refusal is null)
			Info(name + " put a suppressing volley on " + t!.ShortNameOrLabel + " (" + VolleySeconds.ToString("0") + " s).");
		return refusal is null ? null : "Suppressing Volley: " + refusal;
	}

	/// <summary>Flank: the party flanks the target, or the nearest enemy.</summary>
	private string? FlankOrdered(string officerId)
	{
		string name = PartyName(officerId, out Human? officer, out List<Human> pawns);
		Agent? t = officer is not null ? TargetOf(officer) : null;
		CoreLink.StandDown(pawns);
		string? refusal = CoreLink.Flank(pawns, t);
		if (refusal is null)
			Info(name + " flank " + (t is not null ? t.ShortNameOrLabel : "the nearest enemy") + " (" + pawns.Count + ").");
		return refusal is null ? null : "Flank: " + refusal;
	}

	/// <summary>Guard Post: the party holds its post; Guard Post again stands it down
	/// (see <see cref="BeforeCast"/>).</summary>
	private string? GuardOrdered(string officerId)
	{
		string name = PartyName(officerId, out Human? officer, out List<Human> pawns);
		CoreLink.StandDown(pawns);
		string? refusal = CoreLink.Guard(pawns);
		// Men are counted after Guard, so the line reports how many actually took the post rather
		// than the party size.
		int men = pawns.Count(CoreLink.Guarding);
		if (refusal is null)
			Info(name + " hold their post (" + men + (men < pawns.Count ? " of " + pawns.Count : "")
				+ (men < pawns.Count ? ": the rest are busy — pinned, wounded or tending a man" : "")
				+ ") — Guard Post again to stand down.");
		return refusal is null ? null : "Guard Post: " + refusal;
	}

	// ------------------------------------------------------ Patrol / round ---

	/// <summary>The Patrol key: arm a mouse mode that collects the points of the round; pressed
	/// again while armed, the party sets out on them.</summary>
	private void PatrolKey(Human officer, List<Human> party)
	{
		// Second press while the mode is armed: set out on the marked round.
		PatrolMouseMode? armed = PatrolMouseMode.PickingFor(officer);
		if (armed is not null)
		{
			// Copy the points before ResetMode clears the mode.
			if (armed.Points.Count < 2)
			{
				Warn("Patrol: click at least two points of the round first.");
				return;
			}
			// The points are copied into a new list before ResetMode. This keeps the round that
			// OrderPatrol receives independent of the mouse mode once the mode is torn down.
			var points = armed.Points.ToList();
			Mouse.ResetMode();
			OrderPatrol(officer, points);
			return;
		}
		if (!CoreLink.Linked)
		{
			Warn("Patrol needs the AshForge Combat Core.");
			return;
		}
		string id = IdOf(officer);
		TacticResult gate = _registry.TryGet(id, out CaptainRecord rec)
			? TacticEngine.CheckCast(rec, TacticCatalog.Patrol, _command.CooldownsFor(id))
			: TacticResult.Fail(TacticStatus.NotOfficer, "not an officer");
		if (!gate.Succeeded) { Warn("tactic refused — " + gate.Reason); return; }
		if (party.Count == 0)
		{
			Warn("Patrol: nobody drafted in " + NickOf(officer) + "'s squad.");
			return;
		}
		Mouse.SetMode(new PatrolMouseMode(officer));
		Info(NickOf(officer) + ": click the points of the round, then the Patrol key again to set out — right-click to cancel.");
	}

	/// <summary>Cast Patrol with the collected round for this cast only.</summary>
	private void OrderPatrol(Human officer, List<Vector3> points)
	{
		// Same pattern as OrderFallBack. PatrolOrdered reads _patrolPoints during TryCast, and the
		// finally block clears it. A Patrol cast reached any other way finds null and is refused
		// with "no round marked".
		_patrolPoints = points;
		try
		{
			TacticResult cast = _command.TryCast(IdOf(officer), TacticCatalog.Patrol.Id);
			if (!cast.Succeeded) Warn("tactic refused — " + cast.Reason);
		}
		finally { _patrolPoints = null; }
	}

	/// <summary>Patrol: set the party out on the marked round (Patrol again calls it off through
	/// <see cref="BeforeCast"/>, not here).</summary>
	private string? PatrolOrdered(string officerId)
	{
		string name = PartyName(officerId, out Human? officer, out List<Human> pawns);
		if (_patrolPoints is null || _patrolPoints.Count < 2)
			return "Patrol: no round marked.";
		CoreLink.StandDown(pawns);
		string? refusal = CoreLink.Patrol(pawns, _patrolPoints);
		// Men are counted after Patrol in the same way, so only those actually set out are
		// reported.
		int patrolling = pawns.Count(CoreLink.Patrolling);
		if (refusal is null)
			Info(name + " set out on a " + _patrolPoints.Count + "-point round (" + patrolling
				+ (patrolling < pawns.Count ? " of " + pawns.Count : "")
				+ ") — Patrol again to bring them in.");
		return refusal is null ? null : "Patrol: " + refusal;
	}
}
