/*
 * Drives a running session from a text file. Each call looks for a trigger file in the log folder,
 * reads all of its lines, deletes it, and then dispatches each remaining line by its first
 * space-separated token. A line may go to a dev helper, a registry or squad call, a UI window or
 * an inline readout. Arguments are positional tokens, and a missing or unparseable number falls
 * back to a per-command default; floating-point tokens parse with the invariant culture, so "0.5"
 * reads the same on every locale. Results and usage hints go out through Info and Warn, and an
 * exception from one line is logged and the loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RankAndFile;

/// <summary>
/// Reads <c>log/dev_trigger.txt</c> one command per line and runs it, so a session can be driven
/// without a Godot console. The file is deleted as it is read; a missing file costs one File.Exists
/// per poll. An unknown or failing command is a warning.
/// </summary>
public sealed partial class RankAndFileMod
{
	/// <summary>
	/// Takes no arguments and returns quietly when the file is absent or the log folder cannot be
	/// resolved, so repeated calls cost little. Lines run in file order, top to bottom, so a later
	/// command sees the effects of an earlier one in the same file.
	/// </summary>
	void RunDevTrigger()
	{
		string path;
		// Any exception while resolving the log folder or probing for the file is swallowed here,
		// so that case returns with no warning and changes nothing.
		try
		{
			path = Path.Combine(Log.Dir(), "dev_trigger.txt");
			if (!File.Exists(path)) return;
		}
		catch
		{
			return;
		}
		string[] lines;
		try
		{
			// The file is read before it is deleted, so a successful pass consumes it once and the
			// next call finds nothing to repeat. If the read fails, nothing is deleted and the
			// file waits for a later call. If the delete fails after a good read, the warning is
			// logged and none of the lines run.
			lines = File.ReadAllLines(path);
			File.Delete(path);
		}
		catch (Exception e)
		{
			Log.Warn($"[dev] trigger unreadable: {e.Message}");
			return;
		}
		foreach (var raw in lines)
		{
			// Lines are trimmed first, so indented commands and trailing spaces still match the
			// case labels.
			var line = raw.Trim();
			// Blank lines and lines starting with '#' are skipped, which lets a trigger file carry
			// comments.
			if (line.Length == 0 || line.StartsWith("#")) continue;
			// The split is on single spaces, so doubled spaces give empty tokens: "hurt  Ana"
			// yields ["hurt", "", "Ana"], and a[1] is the empty string.
			var a = line.Split(' ');
			// Each line has its own try, so an exception from any command is logged together with
			// the line text and the next line still runs.
			try
			{
				// The line is logged before dispatch, so a command that throws still shows in the
				// log as attempted.
				Log.Info($"[dev] trigger: {line}");
				switch (a[0])
				{
					case "spawn_colonists":
						// spawn_colonists [n]: n defaults to 10 when absent or not an integer, so
						// "spawn_colonists x" spawns 10.
						SpawnTestColonists(a.Length > 1 && int.TryParse(a[1], out var n) ? n : 10);
						break;
					case "setmood":
						// setmood <pawn> [value]: the value defaults to 0.5. Under the invariant
						// culture, "0,3" does not parse as a float, so it also falls back to 0.5.
						DevSetMood(a.Length > 1 ? a[1] : null,
							a.Length > 2 && double.TryParse(a[2], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 0.5);
						break;
					case "hurt":
						// hurt <pawn> [damage] [type]: damage defaults to 6 and the type to null,
						// with the flag false. The "down" command below calls the same helper with
						// 2, true and "Slashing".
						DevHurt(a.Length > 1 ? a[1] : null,
							a.Length > 2 && float.TryParse(a[2], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 6f,
							false, a.Length > 3 ? a[3] : null);
						break;
					case "status":
						DevStatus(a.Length > 1 ? a[1] : null);
						break;
					case "drillmaster":
						DevDrillMaster(a.Length > 1 ? a[1] : null);
						break;
					case "promote":
						// promote <pawn> [rank]: the rank token is passed as text and defaults to
						// "Sergeant".
						DevPromote(a.Length > 1 ? a[1] : null, a.Length > 2 ? a[2] : "Sergeant");
						break;
					case "xp":
						// The pawn and the amount (default 300) are both resolved before the pawn
						// is checked; a missing pawn only warns with the usage.
						var xpPawn = DevPawn(a.Length > 1 ? a[1] : null);
						var xpAmount = a.Length > 2 && double.TryParse(a[2], System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture, out var xpParsed) ? xpParsed : 300.0;
						if (xpPawn == null) { Warn("[dev] xp: need <pawn> [amount]"); break; }
						// GrantXp returns the old and new level and any respec debt that the grant
						// paid off. The officer check runs after the grant, and a non-officer gets
						// the "nothing granted" note: "xp Ana 150" on a private logs an unchanged
						// level with that suffix.
						var xg = _registry.GrantXp(IdOf(xpPawn), xpAmount);
						Info($"[dev] xp {a[1]} +{xpAmount}: level {xg.OldLevel} → {xg.NewLevel}"
							+ (xg.DebtPaid > 0 ? $" ({xg.DebtPaid:0} paid a respec debt)" : "")
							+ (_registry.IsOfficer(IdOf(xpPawn)) ? "" : " (not an officer: nothing granted)"));
						break;
					case "drill":
						// drill [focus] [arg]: focus defaults to 2 and the second token to the
						// empty string, never null.
						DevDrill(a.Length > 1 && int.TryParse(a[1], out var drFocus) ? drFocus : 2,
							a.Length > 2 ? a[2] : "");
						break;
					case "drillend":
						EndDrill();
						break;
					case "drillstat":
						DevDrillStat();
						break;
					case "plant":
					case "plantmast":
						// Both commands share one path; only the structure name differs. The
						// X offset defaults to 0.
						PlaceStructure(a[0] == "plantmast" ? "RankAndFile_RallyMast" : "RankAndFile_SquadStandard",
							DevPawn(a.Length > 1 ? a[1] : null),
							a.Length > 2 && float.TryParse(a[2], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out var plantOffsetX) ? plantOffsetX : 0f);
						break;
					case "stance":
						// The pawn must resolve and belong to a squad, and a third token must name
						// a Stance member, matched without regard to case; any of these failing
						// gives the same usage warning.
						var stancePawn = DevPawn(a.Length > 1 ? a[1] : null);
						var stanceSquad = stancePawn != null ? _squads.SquadOf(IdOf(stancePawn)) : null;
						if (stanceSquad == null || a.Length < 3
							|| !Enum.TryParse<Stance>(a[2], true, out var stance))
						{ Warn("stance <nick> <stance>"); break; }
						_squads.SetStance(stanceSquad.Id, stance);
						Info($"[dev] {stanceSquad.Name} stance → {stance}");
						break;
					case "select":
						// The selection is cleared first, so the named pawn ends up as the only
						// selected entity.
						var selectPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (selectPawn == null) { Warn("select <nick>"); break; }
						Ascent.UI.Selection.Clear();
						Ascent.UI.Selection.Select(selectPawn);
						Info($"[dev] selected {a[1]}");
						break;
					case "fallback":
						// Needs both a pawn and a live _command. A target exists only when both dx
						// and dz parse; otherwise fbTo stays null and the log reads "away from the
						// enemy".
						var fbPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (fbPawn == null || _command == null)
						{ Warn("fallback <nick> [dx dz]"); break; }
						System.Nullable<Godot.Vector3> fbTo = null;
						if (a.Length > 3
							&& float.TryParse(a[2], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out var fbDx)
							&& float.TryParse(a[3], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out var fbDz))
							fbTo = fbPawn.PositionWorld + new Godot.Vector3(fbDx, 0, fbDz);
						OrderFallBack(fbPawn, fbTo);
						Info($"[dev] fallback by {a[1]}" + (fbTo.HasValue ? $" to {fbTo.Value}" : " away from the enemy"));
						break;
					case "deckslot":
						// Requires four tokens, an integer slot and a registry record for the
						// pawn.
						var dsPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (dsPawn == null || a.Length < 4 || !int.TryParse(a[3], out var dsSlot)
							|| !_registry.TryGet(IdOf(dsPawn), out var dsRec))
						{ Warn("deckslot <nick> <tacticId> <slot 0-5>"); break; }
						// Assign decides what happens to an out-of-range slot. The log line guards
						// its own lookup into SlotKeys and prints "?" for a slot outside 0 to
						// SlotCount - 1.
						var dsOk = TacticLoadout.Assign(dsRec, a[2], dsSlot);
						Info($"[dev] deckslot {a[2]} → {(dsSlot >= 0 && dsSlot < TacticLoadout.SlotCount ? TacticLoadout.SlotKeys[dsSlot] : "?")}: {(dsOk ? "done" : "no change")}");
						break;
					case "cast":
						// Needs a pawn, a tactic id and a live _command before anything is cast.
						var cpPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (cpPawn == null || a.Length < 3 || _command == null)
						{ Warn("cast <nick> <tacticId>"); break; }
						// For patrol with extra tokens, each "x,z" token becomes a waypoint
						// relative to the caster's current position. Malformed tokens are dropped
						// silently, so "5,0 0,5 bad" gives a 2-point round. Patrol with no route
						// tokens falls through to the ordinary cast path.
						if (a[2] == TacticCatalog.Patrol.Id && a.Length > 3)
						{
							var route = new List<Godot.Vector3>();
							foreach (var pair in a.Skip(3))
							{
								var xy = pair.Split(',');
								if (xy.Length == 2
									&& float.TryParse(xy[0], System.Globalization.NumberStyles.Float,
										System.Globalization.CultureInfo.InvariantCulture, out var fx)
									&& float.TryParse(xy[1], System.Globalization.NumberStyles.Float,
										System.Globalization.CultureInfo.InvariantCulture, out var fz))
									route.Add(cpPawn.PositionWorld + new Godot.Vector3(fx, 0, fz));
							}
							Info($"[dev] cast patrol by {a[1]}: a {route.Count}-point round");
							OrderPatrol(cpPawn, route);
							break;
						}
						// Fall back skips BeforeCast. For any other tactic, a true result from
						// BeforeCast means it handled the request, and TryCast is not called.
						if (a[2] != TacticCatalog.FallBack.Id && BeforeCast(cpPawn, a[2]))
						{ Info($"[dev] cast {a[2]} by {a[1]}: handled before the cast (see above)"); break; }
						// The result carries either the Command spent or the refusal reason. The
						// rally bonus is printed with P0, so 0.25 shows as a whole percentage of
						// 25.
						var cast = _command.TryCast(IdOf(cpPawn), a[2]);
						Info($"[dev] cast {a[2]} by {a[1]}: {(cast.Succeeded
							? $"ok (−{cast.CommandSpent:0} Command)" : $"refused — {cast.Reason}")}"
							+ $", rally bonus now {_command.Rally.BonusOf(IdOf(cpPawn)):P0}");
						break;
					case "cite":
						// DevCite receives the whole token array. citemedal also passes the fourth
						// token as the medal, or null when it is absent.
						DevCite(a, null);
						break;
					case "citemedal":
						DevCite(a, a.Length > 3 ? a[3] : null);
						break;
					case "drillmark":
						// drillmark <pawn> [focus] [hours]: focus defaults to 2 and hours to
						// DrillPolicy.DrilledDurationHours.
						DevDrillMark(a.Length > 1 ? a[1] : null,
							a.Length > 2 && int.TryParse(a[2], out var mFocus) ? mFocus : 2,
							a.Length > 3 && double.TryParse(a[3], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out var mHours) ? mHours : DrillPolicy.DrilledDurationHours);
						break;
					case "bar":
						// Only the exact token "off" disables the bar; no token, or any other
						// token, turns it back on. Rebuild follows so the flag takes effect at
						// once.
						var barOff = a.Length > 1 && a[1] == "off";
						ColonistBar.DevDisabled = barOff;
						ColonistBar.Rebuild();
						Info($"[dev] bar {(ColonistBar.DevDisabled ? "off" : "on")}");
						break;
					case "bed":
						DevBed(a.Length > 1 ? a[1] : null);
						break;
					case "undress":
						DevUndress(a.Length > 1 ? a[1] : null);
						break;
					case "disarm":
						// disarm and setammo pass the empty string rather than null when the pawn
						// token is missing.
						DevDisarm(a.Length > 1 ? a[1] : "");
						break;
					case "setammo":
						// Both ammo counts default to -1 when absent or not integers.
						DevSetAmmo(a.Length > 1 ? a[1] : "",
							a.Length > 2 && int.TryParse(a[2], out var saFirst) ? saFirst : -1,
							a.Length > 3 && int.TryParse(a[3], out var saSecond) ? saSecond : -1);
						break;
					case "focus":
						// The null-conditional chain means a missing GameUI, viewport or focus
						// owner all print "none".
						var gRoot = Ascent.UI.GameUI.Instance;
						var focused = gRoot?.GetViewport()?.GuiGetFocusOwner();
						Info($"[dev] focus owner: {(focused == null ? "none" : $"{focused.GetPath()} [{focused.GetType().Name}]")}");
						break;
					case "kill":
						DevKill(a.Length > 1 ? a[1] : null);
						break;
					case "killhostiles":
						DevKillHostiles();
						break;
					case "attack":
						DevAttack(a.Length > 1 ? a[1] : null);
						break;
					case "cam":
						// With no nickname token, a null id goes straight to FocusPawnById.
						var camId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						FocusPawnById(camId);
						break;
					case "scout":
						DevScout(a.Length > 1 ? a[1] : null);
						break;
					case "interrogate":
						DevInterrogate();
						break;
					case "bounties":
						BountyBoard.Open(BountyBoardHostFor());
						break;
					case "bountytargets":
						DevBountyTargets();
						break;
					case "bountykill":
						DevBountyKill(a.Length > 1 ? a[1] : null);
						break;
					case "bountyreveal":
						// A null result from TryRevealBounty(true) is reported as nothing to
						// reveal.
						if (TryRevealBounty(true) == null)
							Warn("[dev] bountyreveal: nothing to reveal (two open, or no camp destination).");
						break;
					case "formforce":
						// Only the exact token "boss" sets the flag.
						FormHostileForce(a.Length > 1 && a[1] == "boss");
						break;
					case "raid":
						// The defaults are "e", a distance of 0 and "RaidersLow". The fifth token
						// picks hold or visit, and the two are exclusive because both test the
						// same token.
						SpawnRaid(a.Length > 1 ? a[1] : "e",
							a.Length > 2 && int.TryParse(a[2], out var raidDistance) ? raidDistance : 0,
							a.Length > 3 ? a[3] : "RaidersLow",
							a.Length > 4 && a[4] == "hold", a.Length > 4 && a[4] == "visit");
						break;
					case "engage":
					{
						// engage <nick> [role=nick ...] [lost]: stages an engagement, crediting the named
						// colonists with the given roles.
						var enId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						// The selection step has its own empty catch, so a failure there does not
						// stop the engagement from being staged.
						var enPawn = enId != null ? PawnById(enId) : null;
						if (enPawn != null)
						{
							try
							{
								Ascent.UI.Selection.Clear();
								Ascent.UI.Selection.Select(enPawn);
							}
							catch { }
						}
						// Tokens after the nickname are read as role=nick. Tokens with no '=' or
						// with '=' first, such as "=Ana", are skipped, and unrecognised roles are
						// ignored without a warning.
						foreach (var tag in a.Skip(2))
						{
							var eq = tag.IndexOf('=');
							if (eq <= 0) continue;
							var tagId = FindIdByNick(tag.Substring(eq + 1));
							if (tagId == null) { Warn($"[dev] no colonist '{tag.Substring(eq + 1)}'"); continue; }
							switch (tag.Substring(0, eq))
							{
								case "officer": _fightOfficerKillers.Add(tagId); break;
								case "pinned": _fightPinned.Add(tagId); break;
								case "downed": _fightDowned.Add(tagId); break;
								case "broke": _fightBroke.Add(tagId); break;
							}
						}
						// The argument is true unless a token "lost" follows the nickname: "engage
						// Ana officer=Ben lost" adds Ben to the officer-killer set and passes
						// false. The role sets are filled before this call.
						StageEngagement(a.Length <= 2 || !a.Skip(2).Contains("lost"));
						break;
					}
					case "decorstat":
					{
						var dcId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var dcPawn = dcId != null ? PawnById(dcId) : null;
						if (dcPawn == null) { Warn("[dev] decorstat: no such colonist"); break; }
						var dcSquad = _squads.SquadOf(dcId);
						// When the DecorationDiscipline delegate is unset, the term prints as NaN
						// rather than failing.
						var dcTerm = TacticalRuntime.DecorationDiscipline?.Invoke(dcId, dcSquad) ?? double.NaN;
						Info($"[dev] decorstat {a[1]}: discipline {TacticalRuntime.DisciplineOf(dcPawn, dcSquad):0.000} (decoration term {dcTerm:0.000}), medals: "
							+ (_decor.People.TryGetValue(dcId, out var dcRec) ? string.Join(",", dcRec.Medals) : "none"));
						break;
					}
					case "tostd":
						DevToStandard(a.Length > 1 ? a[1] : null);
						break;
					case "claimstd":
						DevClaimStandard(a.Length > 1 ? a[1] : null, false);
						break;
					case "smashstd":
						DevDestroyEnemyStandard();
						break;
					case "flagcolour":
						// flagcolour <nick|id> <cloth hex|-> <trim hex|->: sets the colours of the squad's
						// command flag.
						var fcid = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var fcSquad = fcid != null ? _squads.SquadOf(fcid) : null;
						// The nickname must resolve to a squad and both colour tokens must be
						// present.
						if (fcSquad == null || a.Length < 4)
						{
							Warn("flagcolour <nick> <cloth hex|-> <trim hex|->");
							break;
						}
						SetFlagColours(fcSquad.Id, a[2] == "-" ? null : a[2], a[3] == "-" ? null : a[3]);
						break;
					case "flagstyle":
						// flagstyle <nick> <style> <size> <shift> <tint>: "-" as the tint clears it.
						var fsId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var fsSquad = fsId != null ? _squads.SquadOf(fsId) : null;
						// All five arguments after the command are required.
						if (fsSquad == null || a.Length < 6)
						{
							Warn("flagstyle <nick> <trim> <size%> <shift%> <tint|->");
							break;
						}
						// ParseIntOr falls back to 100 for size and 0 for shift. A tint of "-"
						// becomes the empty string here, not null as in flagcolour.
						SetEmblemStyle(fsSquad.Id, a[2],
							ParseIntOr(a[3], 100),
							ParseIntOr(a[4], 0), a[5] == "-" ? "" : a[5]);
						break;
					case "flagpanel":
						var fpId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var fpSquad = fpId != null ? _squads.SquadOf(fpId) : null;
						// Does nothing, with no warning, when the nickname has no squad.
						if (fpSquad != null) OpenEmblemEditor(fpSquad.Id);
						break;
					case "emblem":
						// emblem <nick|id> <name|next|prev|none>: set the squad's command flag; "next"/"prev"
						// walk the library.
						var emId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var emSquad = emId != null ? _squads.SquadOf(emId) : null;
						if (emSquad == null || a.Length < 3)
						{
							Warn("emblem <nick> <name|next|prev|none>");
							break;
						}
						if (a[2] == "next" || a[2] == "prev")
						{
							// "next" steps the library by +1 and "prev" by -1.
							CycleEmblem(emSquad.Id, a[2] == "next" ? 1 : -1);
							break;
						}
						// The name match ignores case against the library entries, and the
						// library's own spelling is what gets stored.
						string emName = a[2] == "none" ? null
							: EmblemLibrary().Select(e => e.Item1).FirstOrDefault(t => string.Equals(t, a[2], StringComparison.OrdinalIgnoreCase));
						// "none" stores null and so clears the emblem. An unknown name warns with
						// the library size and leaves the squad unchanged.
						if (a[2] != "none" && emName == null)
						{
							Warn($"[dev] no emblem '{a[2]}' ({EmblemLibrary().Count} in the library)");
							break;
						}
						_squads.SetEmblem(emSquad.Id, emName);
						Info($"[dev] {emSquad.Name} emblem → {EmblemRules.Label(emName)}");
						break;
					case "releasestd":
						var claimOwner = a.Length > 1 ? a[1] : null;
						// releasestd shares DevClaimStandard with claimstd, differing only in
						// passing true.
						DevClaimStandard(claimOwner, true);
						break;
					case "breakstd":
						DevBreakStandard(a.Length > 1 ? a[1] : null);
						break;
					case "stdproj":
						// "stdproj <nick>" reports which standards the pawn projects through.
						var stdOwner = a.Length > 1 ? FindIdByNick(a[1]) : null;
						// All standards are listed, and the officer's subset is checked by
						// Contains. When no nickname resolves, the squad lookup uses "" and prints
						// "-".
						var stdAll = StructureAdapter.Standards();
						var stdMine = StructureAdapter.StandardsForOfficer(stdOwner);
						Info($"[dev] stdproj {a[1]} (squad {_squads.SquadOf(stdOwner ?? "")?.Name ?? "-"}): "
							+ $"projects through {stdMine.Count}/{stdAll.Count} standard(s): "
							+ string.Join(", ", stdAll.Select(p =>
								$"({p.X:0},{p.Z:0}) {(stdMine.Contains(p) ? $"in range of {(_squads.TryGet(Standards.OwnerOf(p) ?? "", out SquadRecord hsq) && hsq != null ? hsq.Name : "?")}" : "off every squad")}")));
						break;
					case "snipe":
						// snipe <nick> [rounds] [boss]: rounds default to 3.
						DevSnipe(a.Length > 1 ? a[1] : null,
							a.Length > 2 && int.TryParse(a[2], out var snRounds) ? snRounds : 3,
							a.Length > 3 && a[3] == "boss");
						break;
					case "expreturn":
					{
						// expreturn: pulls the player's colonists home through the expedition's own
						// LeaveExpeditionMap.
						var erWorld = Ascent.Worlds.World.Active;
						var erExp = erWorld?.ExpeditionManager?.Current;
						// Runs only while an expedition exists and is in the OnExpeditionMap
						// state; otherwise it warns.
						if (erExp == null || erExp.State != Ascent.Maps.Expedition.ExpeditionState.OnExpeditionMap)
						{
							Warn("[dev] expreturn: no active expedition.");
							break;
						}
						erExp.LeaveExpeditionMap();
						Info("[dev] expedition leaving the map (the game's own Return).");
						break;
					}
					case "expedition":
						DevExpedition(a);
						break;
					case "treat":
						DevTreat(a.Length > 1 ? a[1] : null, a.Length > 2 ? a[2] : null); break;
					case "need":
						// need <pawn> [need] [value]: the need defaults to "Food" and the value to
						// 0.05.
						DevNeed(a.Length > 1 ? a[1] : null, a.Length > 2 ? a[2] : "Food",
							a.Length > 3 && double.TryParse(a[3], System.Globalization.NumberStyles.Float,
								System.Globalization.CultureInfo.InvariantCulture, out var needValue) ? needValue : 0.05);
						break;
					case "doctrines":
						// One line reports the doctrine book (id, name, weapon or "-", outfit
						// size, spare magazines), each squad's effective doctrine key and the
						// available stock of weapons and apparel.
						Info($"[dev] book: " + string.Join(" | ", DoctrineAdapter.Book.All.Select(d =>
							$"{d.Id} '{d.Name}' {d.Weapon ?? "-"} +{d.Outfit.Count} m{d.SpareMagazines}"))
							+ " · squads: " + string.Join(", ", _squads.All.Select(q =>
								$"{q.Name}={DoctrineAdapter.EffectiveOf(q).Key}"))
							+ " · stock weapons: " + string.Join(", ", DoctrineAdapter.AvailableWeapons().Select(w => $"{w.Id}x{w.Available}"))
							+ " · stock apparel: " + string.Join(", ", DoctrineAdapter.AvailableApparel().Select(w => $"{w.Id}x{w.Available}")));
						break;
					case "traits":
						// traits <nick>: the pawn's traits and whether its cached shooting accuracy is stale.
						var trsPawn = PlayerHumans().FirstOrDefault(h =>
							string.Equals(NickOf(h), a[1], StringComparison.OrdinalIgnoreCase));
						if (trsPawn == null) { Warn("traits <nick>"); break; }
						// The cached stat is compared with a fresh calculation. A gap above 0.0001
						// is flagged: cached 0.700 against fresh 0.750 prints STALE.
						var trsCached = trsPawn.Stats.GetValue(Ascent.Entities.StatDecOf.ShootingAccuracy);
						var trsFresh = Ascent.Entities.StatDecOf.ShootingAccuracy.CalculateValueFor(trsPawn);
						Info($"[dev] {a[1]} traits=[{string.Join(", ", trsPawn.Traits.GetAllTraits().Select(t => t.DecName))}]"
							+ $" ShootingAccuracy cached={trsCached:0.000} fresh={trsFresh:0.000}"
							+ (Math.Abs(trsCached - trsFresh) > 0.0001 ? "  ⚠ STALE" : "  ok"));
						break;
					case "addtrait":
						// Applies one trait to a pawn through ApplyTrait, the same path a perk aura uses.
						var arPawn = PlayerHumans().FirstOrDefault(h =>
							string.Equals(NickOf(h), a[1], StringComparison.OrdinalIgnoreCase));
						if (arPawn == null) { Warn("addtrait <nick> <TraitDec>"); break; }
						ApplyTrait(arPawn, a[2]);
						Info($"[dev] applied {a[2]} to {a[1]} via ApplyTrait");
						break;
					case "auradump":
						// For every colonist: which aura traits they hold, whether they are drafted, and
						// their distance to the first officer.
						var dumpOwner = System.Linq.Enumerable.FirstOrDefault(PlayerHumans(),
							o => _registry.IsOfficer(IdOf(o)));
						foreach (var o in PlayerHumans())
						{
							_registry.TryGet(IdOf(o), out var dr);
							// The distance is the square root of the squared distance. It is NaN
							// when no officer exists, and the name then prints as "?".
							double dd = dumpOwner != null
								? Math.Sqrt(o.PositionWorld.DistanceSquaredTo(dumpOwner.PositionWorld)) : double.NaN;
							Info($"[dev] aura {NickOf(o)}{(dr != null ? $" ({dr.Rank})" : "")} drafted={o.Combat?.IsDrafted ?? false} {dd:0.0} m from {(dumpOwner != null ? NickOf(dumpOwner) : "?")}: "
								+ string.Join(",", TraitNames(o).Where(t =>
									t == "RankAndFile_UnderCommand" || t.Contains("PerkAura") || t.Contains("_Aura_"))));
						}
						break;
					case "kitmap":
						// kitmap <thingdef> <kind>: overrides the class→kind table for one def; with no
						// arguments, clears every override.
						if (a.Length > 2)
						{
							KitAdapter.DevKindOverride[a[1]] = a[2];
							_kitCounts = null;
							Info($"[dev] kit kind {a[1]} ≡ {a[2]} (dev only)");
						}
						else { KitAdapter.DevKindOverride.Clear(); Info("[dev] kit dev overrides cleared"); }
						break;
					case "spawnitem":
						// spawnitem <def> [count] [arg] [stack]: count and stack each default to
						// 1.
						DevSpawnItem(a.Length > 1 ? a[1] : null, a.Length > 2 && int.TryParse(a[2], out var siCount) ? siCount : 1,
							a.Length > 3 ? a[3] : null, a.Length > 4 && int.TryParse(a[4], out var siStack) ? siStack : 1);
						break;
					case "customdoc":
					{
						// customdoc <nick> <weapon|-> <mags> [apparel,...]: creates a named doctrine, gives
						// the officer's squad to it, logs the planner's preview and applies it.
						var chId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var chSquad = chId != null ? _squads.SquadOf(chId) : null;
						if (chSquad == null || a.Length < 4)
						{
							Warn("customdoc <nick> <weapon|-> <mags> [apparel,apparel]");
							break;
						}
						// The doctrine is named "Dev <weapon>". A weapon of "-" means none, and
						// magazines default to 3 when the token is not an integer.
						var chDoctrine = DoctrineAdapter.Book.Create($"Dev {a[2]}",
							a[2] == "-" ? null : a[2], int.TryParse(a[3], out var chMags) ? chMags : 3);
						// The apparel list is comma-separated, and empty entries from doubled
						// commas are dropped.
						if (a.Length > 4) chDoctrine.Outfit.AddRange(a[4].Split(',').Where(x => x.Length > 0));
						_squads.SetCustomDoctrine(chSquad.Id, chDoctrine.Id);
						var chPlan = DoctrineAdapter.Preview(chSquad, PawnById);
						Info($"[dev] custom {chDoctrine.Id} on {chSquad.Name} — preview: {DoctrinePlanner.Summary(chPlan, null)} · outfit [{string.Join(", ", chPlan.Outfit)}]");
						ApplyDoctrine(chSquad);
						break;
					}
					case "loadout":
					{
						// loadout <nick>: the pawn's loadout primary and outfit next to what it holds.
						var loPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (loPawn == null) { Warn("loadout <nick>"); break; }
						// A missing Loadout prints "-", 0 and an empty outfit list instead of
						// failing.
						var loPrimary = loPawn.Loadout?.PrimaryWeapon;
						Info($"[dev] {a[1]} loadout: primary={loPrimary?.Weapon?.DecName ?? "-"} x{loPrimary?.Quantity ?? 0} outfit=[{string.Join(", ", (loPawn.Loadout?.Outfit ?? new System.Collections.Generic.List<Ascent.Entities.ApparelDec>()).Select(o => o.DecName))}] holding={loPawn.Inventory?.PrimaryWeapon?.WeaponDec?.DecName ?? "-"}");
						break;
					}
					case "newcustom":
					{
						// newcustom <nick>: opens the squad panel with the Create form already open.
						var ncid = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var ncsq = ncid != null ? _squads.SquadOf(ncid) : null;
						if (ncsq == null) { Warn("newcustom <nick>"); break; }
						// The panel is opened only when closed; calling Toggle here could close
						// one that is already open.
						if (!SquadPanel.IsOpen) SquadPanel.Open(SquadPanelHostFor());
						SquadPanel.DevNewCustom(ncsq.Id);
						break;
					}
					case "squadpanel":
						SquadPanel.Toggle(SquadPanelHostFor());
						break;
					case "history":
						UnitHistoryWindow.Open(UnitHistoryHostFor());
						break;
					case "manual":
						// "manual welcome" opens the welcome page and stops there.
						if (a.Length > 1 && a[1] == "welcome") { FieldManualWindow.OpenWelcome(ManualHost()); break; }
						OpenManual(a.Length > 1 ? a[1] : null);
						// Pages are given 1-based and passed 0-based: "manual x 3" goes to index
						// 2.
						if (a.Length > 2 && int.TryParse(a[2], out var page)) FieldManualWindow.GoToPage(page - 1);
						break;
					case "closemanual":
						FieldManualWindow.Close();
						break;
					case "unwelcome":
						// Both the stored flag and the per-session attempt flag are reset, so the
						// welcome page is shown again.
						FieldManualWindow.Welcomed = false;
						_welcomeTried = false;
						Info("[dev] the welcome page will show again on the next tick.");
						break;
					case "closeui":
						// Closes each of the six windows in turn, with no check of whether any is
						// open.
						FieldManualWindow.Close();
						CaptainSheet.Close();
						SquadPanel.Close();
						SquadRosterPanel.Close();
						UnitHistoryWindow.Close();
						SquadEmblemWindow.Close();
						break;
					case "savegame":
					{
						// savegame [name]: saves the running game through SaveMenu.StartSaveToFile, a private
						// method found by reflection. Writes <name>.xml into the game's save folder.
						var sgName = a.Length > 1 ? a[1] : "raf-devsave";
						// The method is looked up as static and non-public; if it is not found,
						// only a warning is logged.
						var sgMethod = typeof(Ascent.UI.SaveMenu).GetMethod("StartSaveToFile",
							System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
						if (sgMethod == null) { Warn("[dev] savegame: SaveMenu.StartSaveToFile not found"); break; }
						// With a second parameter, false is passed for it.
						if (sgMethod.GetParameters().Length == 2) sgMethod.Invoke(null, new object[] { sgName + ".xml", false });
						else sgMethod.Invoke(null, new object[] { sgName + ".xml" });
						Info($"[dev] savegame: asked the game to save {sgName}.xml");
						break;
					}
					case "savefix":
						DevSaveFix();
						break;
					case "snapshot":
					{
						// snapshot [name]: writes log/<name>.txt with the mod's own save blobs, every
						// colonist's mod traits and the research state.
						var sb = new System.Text.StringBuilder();
						// Each section runs in isolation: an exception becomes a body of "!!
						// message", so one failing section still lets the snapshot finish. Each
						// section starts with a "=== name" header.
						void Part(string h, Func<string> f)
						{
							string body;
							try { body = f(); } catch (Exception e) { body = "!! " + e.Message; }
							sb.Append("=== ").Append(h).Append('\n').Append(body).Append('\n');
						}
						// The parts are written as a save writes them: with the pawn order staged.
						IdentityBridge.StageForSave();
						Part("blob", SaveBlob);
						Part("squads", SaveSquads);
						Part("foreignservice", SaveForeignService);
						Part("barorder", SaveBarOrder);
						Part("combatlog", SaveCombatLog);
						Part("drilled", SaveDrilled);
						Part("doctrines", SaveDoctrines);
						Part("history", SaveHistory);
						Part("decorations", SaveDecorations);
						Part("standards", SaveStandards);
						Part("bounties", SaveBounties);
						// Part swallows section exceptions, so the release that pairs with
						// StageForSave is reached even when a section fails.
						IdentityBridge.ReleaseStaged();
						sb.Append("=== live\n");
						// The live section is sorted by nickname. It lists each colonist's drafted
						// state and sorted trait names that start with RankAndFile; a failed trait
						// read leaves that list empty.
						foreach (var h in PlayerHumans().OrderBy(NickOf))
						{
							var names = new System.Collections.Generic.List<string>();
							try
							{
								foreach (var tr in h.Traits.GetAllTraits())
									if (tr?.DecName != null && tr.DecName.StartsWith("RankAndFile"))
										names.Add(tr.DecName);
							}
							catch { }
							names.Sort();
							sb.Append(NickOf(h)).Append(" drafted=").Append(h.Combat?.IsDrafted)
							   .Append(" traits=").Append(string.Join(",", names)).Append('\n');
						}
						// Four fixed research keys are reported, each as key:result.
						sb.Append("research=").Append(string.Join(",", new[] { "OfficerCommission",
							"FieldCommand", "RankAndFile_DrillRegimen", "RankAndFile_QuartermasterCorps" }
							.Select(r => r + ":" + ResearchComplete(r)))).Append('\n');
						// The file name defaults to "snapshot", and the file goes into the log
						// folder, replacing any earlier file with the same name.
						var spath = Path.Combine(Log.Dir(), (a.Length > 1 ? a[1] : "snapshot") + ".txt");
						File.WriteAllText(spath, sb.ToString());
						Info($"[dev] snapshot → {spath}");
						break;
					}
					case "leansurvey":
						// For every colonist: the core's lean survey at two offsets. Read-only, dev only.
						foreach (var p in PlayerHumans().ToList())
						{
							if (CoreLink.LeanSurvey == null) { Warn("leansurvey: the Combat Core is not linked"); break; }
							foreach (var off in new[] { 0.45, 0.9 })
								Info($"[lean] {NickOf(p)}: {CoreLink.LeanSurvey(p, off)}");
						}
						break;
					case "coverdebug":
						// Toggles the cover debug readout; "coverdebug off" turns it off.
						DecisionNode_SeekCover.Debug = !(a.Length > 1 && a[1] == "off");
						CoreLink.SetCoverDebug(DecisionNode_SeekCover.Debug);
						Info($"[dev] cover debug {DecisionNode_SeekCover.Debug}");
						break;
					case "coverprobe":
						// coverprobe <nick> [core]: the second flag is set only by the exact token
						// "core".
						DevCoverProbe(a.Length > 1 ? a[1] : null, a.Length > 2 && a[2] == "core");
						break;
					case "chainstest":
						DevChainsTest();
						break;
					case "dist":
						var distPawn = DevPawn(a.Length > 1 ? a[1] : null);
						// Stops silently when the pawn does not resolve; the pawn itself is
						// skipped in the distance list.
						if (distPawn == null) break;
						foreach (var o in PlayerHumans())
							if (o != distPawn)
								Info($"[dev] {a[1]} → {NickOf(o)}: {Math.Sqrt(o.PositionWorld.DistanceSquaredTo(distPawn.PositionWorld)):0.0} m");
						break;
					case "draft":
						// "draft all" drafts every colonist and "draft all off" undrafts them.
						// Otherwise the first token is a comma-separated nickname list: "draft
						// Ana,Ben off" undrafts both.
						if (a.Length > 1 && a[1] == "all")
						{
							foreach (var h in PlayerHumans().ToList())
								if (h?.Combat != null) h.Combat.IsDrafted = a.Length <= 2 || a[2] != "off";
							Info("[dev] drafted every colonist (by pawn, not nickname)");
						}
						else
							foreach (var s in (a.Length > 1 ? a[1] : "").Split(','))
							{
								var h = DevPawn(s);
								if (h?.Combat != null) { h.Combat.IsDrafted = a.Length < 3 || a[2] != "off"; Info($"[dev] {s} drafted={h.Combat.IsDrafted}"); }
							}
						break;
					case "arm":
						// "arm <nick> <weapon> [rounds]" equips a colonist directly.
						DevArm(a.Length > 1 ? a[1] : "", a.Length > 2 ? a[2] : "HuntingRifle",
							a.Length > 3 && int.TryParse(a[3], out var armRounds) ? armRounds : 60);
						break;
					case "weapons":
						// Every WeaponDec in the database is listed with its holster type and
						// animation name.
						var ws = Dec.Database<Ascent.Entities.WeaponDec>.List;
						for (int i = 0; i < ws.Length; i++)
							Info($"[dev] weapon {ws[i].DecName} holster={ws[i].HolsterType} anim={ws[i].AnimationType?.DecName}");
						break;
					case "perf":
						// The process-time monitor is in seconds and is multiplied by 1000 to
						// print milliseconds.
						Info("[dev] perf fps=" + Godot.Engine.GetFramesPerSecond().ToString("0.0")
							+ " processMs=" + (Godot.Performance.GetMonitor(Godot.Performance.Monitor.TimeProcess) * 1000.0).ToString("0.00")
							+ " colonists=" + ColonistCount()
							+ " " + ColonistBar.PerfReport());
						break;
					case "fps":
					{
						// fps: frame rate alongside the world's time scale.
						Info($"[dev] fps={Godot.Engine.GetFramesPerSecond():0.0} colonists={ColonistCount()} timeScale={Ascent.Worlds.World.Active?.Time?.TimeScale.ToString() ?? "?"}");
						break;
					}
					case "fired":
						Info($"[tac] {TacticalRuntime.FiredReport()} · in contact: "
							+ string.Join(", ", _squads.All.Select(q => $"{q.Name}={TacticalRuntime.InContact(q)}")));
						break;
					case "nearmiss":
						Info($"[dev] near misses: credited={NearMissLog.Count} rounds={NearMissLog.Rounds} segments={NearMissLog.Segments}"
							+ $" pawnsInBox={NearMissLog.Boxed} noShooter={NearMissLog.NoShooter} launches={NearMissLog.Launches}");
						break;
					case "down":
						// "down <nick> [damage type]" hurts a colonist's legs.
						DevHurt(a.Length > 1 ? a[1] : null, 2f, true, a.Length > 2 ? a[2] : "Slashing");
						break;
					case "killofficer":
					{
						// killofficer: kills whichever tracked enemy officer is on the map.
						var byIdK = HostileHumans().Where(x => x != null)
							.ToDictionary(x => IdOf(x), x => x);
						var tracked = _officers.Forces.FirstOrDefault(f => byIdK.ContainsKey(f.OfficerId));
						if (tracked == null)
						{ Warn("[dev] killofficer: no living enemy officer tracked."); break; }
						LethalHit(byIdK[tracked.OfficerId], "the enemy officer");
						break;
					}
					case "volley":
						// "volley <nick>[,<nick>] [shots] [offset m]" gets the named colonists firing at once.
						DevVolley(a.Length > 1 ? a[1] : null,
							a.Length > 2 && int.TryParse(a[2], out var vShots) ? vShots : 5,
							a.Length > 3 && double.TryParse(a[3], System.Globalization.NumberStyles.Float,
														System.Globalization.CultureInfo.InvariantCulture, out var vOffset) ? vOffset : 1.0);
						break;
					case "trstock":
						Info($"[dev] training rifles owned: {TrainingRifle.Stock()}");
						break;
					case "group":
						// "group <1-10> [bind|add]" exercises SquadInput without keystrokes.
						if (a.Length <= 1 || !int.TryParse(a[1], out var gNum) || gNum < 1 || gNum > 10)
						{ Warn("group <1-10> [bind|add]"); break; }
						if (a.Length > 2 && a[2] == "bind") SquadInput.AssignControlGroup(gNum);
						else SquadInput.SelectControlGroup(gNum, a.Length > 2 && a[2] == "add");
						break;
					case "mental":
						// The mental state defaults to "Fleeing".
						DevMental(a.Length > 1 ? a[1] : null, a.Length > 2 ? a[2] : "Fleeing");
						break;
					case "suppress":
					case "supstat":
					{
						// "suppress <nick> [n]" adds n near misses to a colonist; "supstat <nick>" only
						// reports its suppression.
						var dm = DevPawn(a.Length > 1 ? a[1] : null);
						if (dm == null) { Warn(a[0] + " <nick> [n]"); break; }
						var dmId = IdOf(dm);
						if (a[0] == "suppress")
						{
							// suppress adds n near misses (default 4), each with weight 1.0:
							// "suppress Ana 2" makes two calls. supstat skips this and only
							// reports.
							int hits = a.Length > 2 && int.TryParse(a[2], out var dn) ? dn : 4;
							for (int i = 0; i < hits; i++) _suppression.AddNearMiss(dmId, 1.0);
						}
						Info($"[dev] {a[1]} suppression {_suppression.ValueOf(dmId):0} ({TacticalRuntime.SuppressionOf(dm)})");
						break;
					}
					case "roster":
					{
						// "roster <nick>" opens the squad roster panel.
						var rid = a.Length > 1 ? FindIdByNick(a[1]) : null;
						if (rid == null) { Warn("roster <nick>"); break; }
						// The roster is built from fixed rows: the named id as a plain member,
						// "dev1" drilled, and "dev2" drilled and captain. The delegate builds
						// fresh data on each call.
						SquadRosterPanel.Open(
							() =>
							{
								var rows = new System.Collections.Generic.List<(string, System.Numerics.Vector2, bool, bool)>
								{
									(rid,   new System.Numerics.Vector2(),                 false, false),
									("dev1", new System.Numerics.Vector2(640, 900), true, false),
									("dev2", new System.Numerics.Vector2(1290, 900),               true, true),
								};
								var d = new SquadRosterData { HasSquad = true, SquadName = "Dev squad" };
								foreach (var (id, _, drilled, captain) in rows) d.Members.Add(new SquadMemberView { AgentId = id, Name = id, IsDrilled = drilled, IsCaptain = captain });
								return d;
							},
							RosterAction);
						break;
					}
					case "card":
					{
						// "card <nick>" toggles a colonist's pinned need card.
						var cid = a.Length > 1 ? FindIdByNick(a[1]) : null;
						if (cid == null) { Warn("card <nick>"); break; }
						ColonistBar.ToggleCard(cid);
						break;
					}
					case "sheet":
						var shPawn = DevPawn(a.Length > 1 ? a[1] : null);
						// Shows the sheet when the pawn resolves and warns otherwise.
						if (shPawn != null) ShowSheet(shPawn);
						else Warn("[dev] sheet: need <pawn>");
						break;
					case "sheetaction":
						var saPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (saPawn == null || a.Length < 3) { Warn("[dev] sheetaction: need <pawn> <actionId>"); break; }
						// Runs the perk action and then redraws the sheet so the result is
						// visible.
						PerkAction(saPawn, IdOf(saPawn), a[2]);
						ShowSheet(saPawn);
						Info($"[dev] sheetaction {a[2]}");
						break;
					case "perkdetail":
					{
						// "perkdetail <nick> <perkId>" opens the officer's sheet on a perk's detail.
						var pdPawn = a.Length > 1 ? DevPawn(a[1]) : null;
						if (pdPawn == null || a.Length < 3) { Warn("perkdetail <nick> <perkId>"); break; }
						// Both fields are set before ShowSheet, so the sheet opens on that perk's
						// detail.
						_perkDetailFor = IdOf(pdPawn);
						_perkDetailId = a[2];
						ShowSheet(pdPawn);
						break;
					}
					case "takeperk":
					{
						// "takeperk <nick> <perkId>": takes a perk through TryTakePerk and applies the
						// perk's trait.
						var tpPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (tpPawn == null || a.Length < 3)
						{ Warn("[dev] takeperk: need <pawn> <perkId>"); break; }
						var tpResult = _registry.TryTakePerk(IdOf(tpPawn), a[2], out var tpNode);
						// The perk's trait is applied only when the take succeeded and returned a
						// node.
						if (tpResult.Succeeded && tpNode != null) ApplyTrait(tpPawn, tpNode.TraitDecName);
						Info($"[dev] takeperk {a[1]} {a[2]}: {(tpResult.Succeeded ? "ok" : tpResult.Reason)}");
						break;
					}
					case "record":
					{
						// record <nick>: one colonist's combat record from CombatLog.Ledger.
						var rLedger = CombatLog.Ledger;
						var rWho = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var rRec = rLedger.Get(rWho);
						// Prints "none" when the ledger has no record for the colonist.
						Info($"[dev] record {(a.Length > 1 ? a[1] : "?")}: "
							+ (rRec != null
								? $"kills {rRec.Kills} downs {rRec.Downs} hunts {rRec.Hunts} hits {rRec.Hits} dealt {rRec.Dealt:0.0} taken {rRec.Taken:0.0} battles {rRec.Battles.Count}"
								: "none"));
						break;
					}
					case "guardstats":
					{
						// Each guard's screen bookkeeping, then the screen decisions overall.
						foreach (var bf in _officers.Forces)
						foreach (var bg in bf.Members.Where(m => m.IsGuard))
						{
							var bh = TacticalRuntime.HostileById(bg.Id);
							// A guard missing from either table reads as the default: (0, 0) moves
							// and 0 hits.
							DecisionNode_ScreenCaptain.Stats.TryGetValue(bg.Id, out var bs);
							_hitsLandedBy.TryGetValue(bg.Id, out var bo);
							Info($"[dev] guard {(bh != null ? NickOf(bh) : bg.Id)}{(bg.Dead ? " (dead)" : "")}: "
								+ $"screen moves {bs.Item1}, in place {bs.Item2}, hits landed {bo}, on map {bh != null}");
						}
						// The summary lists every screen-decision reason with its count, whether
						// each force's officer is on the map, and the total hits landed with the
						// number of shooters.
						Info($"[dev] screen decisions: {string.Join(", ", DecisionNode_ScreenCaptain.Why.Select(kv => $"{kv.Key}={kv.Value}"))}"
							+ $" · officer on map {string.Join(",", _officers.Forces.Select(f => (TacticalRuntime.HostileById(f.OfficerId) != null).ToString()))}"
							+ $" · hits landed by anyone: {_hitsLandedBy.Values.Sum()} across {_hitsLandedBy.Count} shooter(s)");
						break;
					}
					case "research":
						// "research [key]" completes a research project; every gate is then listed.
						if (a.Length > 1) CompleteResearch(a[1]);
						Info("[dev] gates: " + string.Join(", ", Enum.GetValues(typeof(GatedFeature)).Cast<GatedFeature>()
							.Select(g => g.ToString() + "=" + (ResearchGates.IsOpen(g) ? "open" : "LOCKED"))));
						break;
					case "unlockall":
						DevUnlockEverything();
						break;
					case "formcheck":
						DevFormCheck();
						break;
					case "respecstate":
					{
						// respecstate <nick>: prints an officer's respec record field by field.
						var rsPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (rsPawn == null || !_registry.TryGet(IdOf(rsPawn), out var rsRec))
						{ Warn("[dev] respecstate: need an officer"); break; }
						// One clock reading is used for both the retraining and the cooldown
						// checks, so they agree.
						var rsNow = GameClockSeconds();
						Info($"[dev] respecstate {NickOf(rsPawn)}: level {rsRec.Level} xp {rsRec.CaptaincyXp:0} perks [{string.Join(",", rsRec.PerkIds)}] points {PerkEconomy.PointsAvailable(rsRec)} debt {rsRec.RespecXpDebt:0} retraining {PerkRespec.IsRetraining(rsRec, rsNow)} cooldown {PerkRespec.OnCooldown(rsRec, rsNow)} traits [{string.Join(",", TraitNames(rsPawn).Where(t => t.Contains("Perk")))}] auraRadius {AuraSpecs.For(rsRec).Radius}");
						break;
					}
					case "respecage":
					{
						// respecage <nick> [days]: moves an officer's respec time back by <days>
						// (default 1).
						var rgPawn = DevPawn(a.Length > 1 ? a[1] : null);
						var rgDays = a.Length > 2 && double.TryParse(a[2], System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture, out var rgParsed) ? rgParsed : 1.0;
						// A NaN RespecAt marks an officer who has never respecced, and such an
						// officer is refused.
						if (rgPawn == null || !_registry.TryGet(IdOf(rgPawn), out var rgRec) || double.IsNaN(rgRec.RespecAt))
						{ Warn("[dev] respecage: need an officer who has respecced"); break; }
						// Moving RespecAt back ages the respec: "respecage Ana 2" subtracts 2 ×
						// SecondsPerDay.
						rgRec.RespecAt -= rgDays * PerkRespec.SecondsPerDay;
						Info($"[dev] respecage {NickOf(rgPawn)}: the respec is now {rgDays} day(s) older");
						break;
					}
					case "overwatch":
					{
						// overwatch <nick> <dx> <dz>: sets the overwatch target of a colonist, relative to
						// its position.
						var owPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (owPawn == null || a.Length < 4
							|| !float.TryParse(a[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var owDx)
							|| !float.TryParse(a[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var owDz))
							{ Warn("overwatch <nick> <dx> <dz>"); break; }
						// The target is the pawn's world position plus the offset, converted to
						// map space before it is set.
						var owTo = Ascent.Engine.VectorExtensions.ToMapSpace(owPawn.PositionWorld + new Godot.Vector3(owDx, 0, owDz));
						owPawn.Combat.SetOverwatchTarget(owTo);
						Info($"[dev] overwatch {a[1]} → {owTo}");
						break;
					}
					case "moveto":
					{
						// moveto <nick> <dx> <dz> [@nick]: enqueues a walk, optionally relative to another
						// pawn rather than the mover.
						var mvPawn = DevPawn(a.Length > 1 ? a[1] : null);
						if (mvPawn == null || a.Length < 4
							|| !float.TryParse(a[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mvDx)
							|| !float.TryParse(a[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mvDz))
							{ Warn("moveto <nick> <dx> <dz> [@nick]"); break; }
						// "@nick" makes the offset relative to that pawn. If it is missing or does
						// not resolve, the mover itself is used: "moveto Ana 2 0 @Ben" aims 2 m
						// along X from Ben.
						var mvRel = a.Length > 4 && a[4].StartsWith("@") ? DevPawn(a[4].Substring(1)) : null;
						if (mvRel == null) mvRel = mvPawn;
						var mvTo = mvRel.PositionWorld + new Godot.Vector3(mvDx, 0, mvDz);
						// The task is built from the world-space target and enqueued with true as
						// the second argument.
						mvPawn.Tasks.Enqueue(new Ascent.AI.TaskMove(mvPawn, mvTo, false, false), true);
						Info($"[dev] moveto {a[1]} → {mvTo.X:0.0},{mvTo.Z:0.0}");
						break;
					}
					case "tasks":
					{
						// tasks <n1,n2,...>: names the active task of each pawn and whether it is walking.
						foreach (var trNick in (a.Length > 1 ? a[1] : "").Split(','))
						{
							var trP = DevPawn(trNick);
							if (trP == null) continue;
							var trTask = trP.ActiveTask;
							bool trWalking = false;
							try
							{
								// The walking flag is read from a private isWalking field by
								// reflection. A missing field or a failed read leaves it false.
								var trf = trTask?.GetType().GetField("isWalking",
									System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
								if (trf != null) trWalking = (bool)trf.GetValue(trTask);
							}
							catch { }
							var trFacing = "";
							// The facing note appears only when the drill has a wanted heading for
							// the pawn. It prints the absolute angle difference in degrees and the
							// current heading.
							if (_drill != null && _drill.TryFacing(IdOf(trP), out var trWant))
								trFacing = $", facing {Math.Abs(Godot.Mathf.RadToDeg(Godot.Mathf.AngleDifference(trP.Rotation.Y, trWant))):0}° off (heading {Godot.Mathf.RadToDeg(trP.Rotation.Y):0}°)";
							Info($"[tasks] {trNick}: {trTask?.GetType().Name ?? "none"}{(trWalking ? " (WALKING)" : "")} — {trTask?.InfoReadoutString}{trFacing}");
						}
						break;
					}
					case "squads":
						// The squad count defaults to 3.
						DevSplitIntoSquads(a.Length > 1 && int.TryParse(a[1], out var split) ? split : 3);
						break;
					case "squadup":
						// The second argument defaults to "Line".
						DevSquadUp(a.Length > 1 ? a[1] : null, a.Length > 2 ? a[2] : "Line");
						break;
					case "savetest":
						DevSaveTest();
						break;
					case "intel":
						DevIntel(a);
						break;
					case "dests":
						DevDestinations();
						break;
					case "colours":
						DevColours();
						break;
					case "stations":
						DevDump.Stations();
						break;
					case "norun":
						var nrId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						if (nrId == null) { Warn("norun <nick> [off]"); break; }
						// "off" removes the colonist from NoRun and anything else adds it. The log
						// then reports membership and whether the core is linked.
						if (a.Length > 2 && a[2] == "off") CoreLink.NoRun.Remove(nrId);
						else CoreLink.NoRun.Add(nrId);
						Info($"[dev] norun {a[1]} = {CoreLink.NoRun.Contains(nrId)} (core linked: {CoreLink.Linked})");
						break;
					case "doctrine":
						// "doctrine <nick> [Assault|Marksman|...]": sets the squad's doctrine and applies it.
						var dId = a.Length > 1 ? FindIdByNick(a[1]) : null;
						var dSq = dId != null ? _squads.SquadOf(dId) : null;
						if (dSq == null) { Warn("doctrine <nick> [Assault|Marksman|...]"); break; }
						// An unknown or missing doctrine name leaves the squad's doctrine as it
						// was, but ApplyDoctrine still runs.
						if (a.Length > 2 && Enum.TryParse<Doctrine>(a[2], true, out var newDoctrine))
							_squads.SetDoctrine(dSq.Id, newDoctrine);
						ApplyDoctrine(dSq);
						break;
					case "decdump":
						// Runs only with two arguments; otherwise the line does nothing.
						if (a.Length > 2) DevDump.Dec(a[1], a[2]);
						break;
					case "holdform":
						// The same flag goes to every squad: "off" turns formation holding off for
						// all, and anything else turns it on.
						foreach (var hfSquad in _squads.All) _squads.SetFormationOff(hfSquad.Id, a.Length > 1 && a[1] == "off");
						Info($"[dev] hold formation {(a.Length > 1 && a[1] == "off" ? "OFF" : "ON")} for every squad");
						break;
					default:
						// An unrecognised first token only warns; the remaining lines still run.
						Log.Warn($"[dev] unknown trigger command: {a[0]}");
						break;
				}
			}
			catch (Exception e) { Log.Warn($"[dev] trigger '{line}' failed: {e.Message}"); }
		}
	}
}
