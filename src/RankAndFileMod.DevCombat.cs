/*
 * Developer console tests for the squad mod, plus the periodic doctrine auto-maintenance tick. The
 * formation check walks every squad roster and reports each member's distance from its slot
 * against a discipline-derived tolerance. The arm, disarm and set-ammo commands pick pawns by the
 * keywords "all" or "hostiles" or by a comma-separated list of nicknames, then change each pawn's
 * inventory separately. The volley test records suppression and near-miss baselines, fires rounds,
 * and reports the changes after a timer. The hurt and status commands act on health trackers. The
 * tick reads the shared `_squads`, `_engagement` and `_autoMaintainAt` state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.Entities;
using Ascent.Worlds;
using AshHarmony.Interface;
using AshLoader;
using AshLoader.ModManagement;
using Dec;
using Godot;

namespace RankAndFile
{
    /// <summary>Mod "Rank and File": squads with a formation, doctrine and tactical behaviours for the game's pawns.</summary>
    public sealed partial class RankAndFileMod : AshForge.ModLoader.IAshForgeModContext
    {
        // ---- dev self-tests ----

        /// <summary>Say who is out of formation, and by how much, for every squad.</summary>
        private void DevFormCheck()
        {
            // The captain is looked up once per squad so that each member line can compare its
            // facing with the captain's.
            foreach (SquadRecord squad in _squads.All)
            {
                // The captain may be null; the member lines then print "missing" or "?" instead of
                // reading its rotation.
                Human captain = PawnById(squad.CaptainId);
                foreach (string id in squad.MemberIds)
                {
                    Human m = PawnById(id);
                    // A member id that resolves to no pawn is skipped without any output.
                    if (m == null) continue;
                    // The captain has no slot of its own, so only its drafted state and position
                    // are printed.
                    if (id == squad.CaptainId)
                    {
                        Info($"[form] {squad.Name} ({squad.Formation}) captain {NickOf(m)} drafted={m.Combat?.IsDrafted ?? false}, at {m.PositionWorld.X:0.0},{m.PositionWorld.Z:0.0}");
                        continue;
                    }
                    // When no slot can be found, the line adds context: whether hold formation is
                    // off and whether the captain is present.
                    if (!TacticalRuntime.SlotFor(m, squad, out Pos slot))
                    {
                        Info($"[form] {NickOf(m)}{(squad.FormationOff ? " (hold formation OFF)" : "")}: no slot (captain {(captain == null ? "missing" : "present")}), at {m.PositionWorld.X:0.0},{m.PositionWorld.Z:0.0}, task {m.ActiveTask?.GetType().Name ?? "-"}");
                        continue;
                    }
                    Pos pos = TacticalRuntime.PosOf(m);
                    // This is the planar distance, the square root of PlanarDistanceSq; a slot 3 m
                    // east and 4 m north of the pawn gives 5.0.
                    double d = Math.Sqrt(pos.PlanarDistanceSq(slot));
                    // The tolerance comes from member discipline, then DisciplinePolicy, then
                    // FormationLayout. "OUT" is printed only when d is strictly greater than it,
                    // so d equal to tol reads "ok".
                    double tol = FormationLayout.SlotTolerance(DisciplinePolicy.FormationTolerance(TacticalRuntime.DisciplineOf(m, squad)));
                    var level = TacticalRuntime.SuppressionOf(m);
                    // reach shows the point ReachableNear found near the slot, or NONE. The facing
                    // value is the absolute Y-rotation difference from the captain, in degrees.
                    Info($"[form] {NickOf(m)}: {d:0.0} m from slot (tolerance {tol:0.0}){(d > tol ? "  OUT" : "  ok")}, drafted={m.Combat?.IsDrafted ?? false}, sup {level}, ours={TacticalRuntime.IsOurDraftedMember(m, out _, out _)}{(m.IsDeadOrDowned ? ", DOWNED" : "")}{((m.Mental != null && m.Mental.InMentalState) ? ", MENTAL STATE" : "")}, posture {m.Posture?.GetCurrentPosture()?.DecName ?? "?"}, reach={(TacticalRuntime.ReachableNear(m, slot, out Pos reach) ? reach.X.ToString("0.0") + "," + reach.Z.ToString("0.0") : "NONE")}, slot {slot.X:0.0},{slot.Z:0.0}, at {m.PositionWorld.X:0.0},{m.PositionWorld.Z:0.0}, faces {(captain == null ? "?" : Math.Abs(Mathf.RadToDeg(Mathf.AngleDifference(m.Rotation.Y, captain.Rotation.Y))).ToString("0") + "° off the captain")}, task {m.ActiveTask?.GetType().Name ?? "-"}");
                }
            }
        }

        /// <summary>Drop one colonist's weapon — for exercising the disarmed-squad path against the live game (dev tooling).</summary>
        private void DevDisarm(string names)
        {
            // "others" means non-player humans that are not hostile. Any other string is split on
            // commas, resolved through DevPawn, and names that resolve to nothing are dropped.
            IEnumerable<Human> pawns = names == "all" ? PlayerHumans().ToList()
                : names == "hostiles" ? HostileHumans()
                : names == "others" ? NonPlayerHumans().Where(h => !HostileHumans().Contains(h)).ToList()
                : names.Split(',').Select(DevPawn).Where(x => x != null).ToList();
            foreach (Human pawn in pawns)
            {
                // The try sits around each pawn, so a failure logs a warning and the loop moves on
                // to the next pawn.
                try
                {
                    Weapon gun = pawn.Inventory?.PrimaryWeapon;
                    // A pawn with no weapon counts as dropped, so the message reads "had no
                    // weapon". Otherwise the result of TryDropItem decides.
                    bool dropped = gun == null || pawn.Inventory.TryDropItem(gun, false, true);
                    Info($"[dev] disarm {NickOf(pawn)}: {(gun == null ? "had no weapon" : dropped ? "dropped " + gun.WeaponDec.DecName : "could not drop " + gun.WeaponDec.DecName)}");
                }
                catch (Exception ex) { Warn($"[dev] disarm {NickOf(pawn)} failed: {ex.Message}"); }
            }
        }

        /// <summary>arm — put a gun in a colonist's hands and (ammo number supplied) a loan of its ammo, for exercising the armed/ready path against the live game (dev tooling).</summary>
        private void DevArm(string names, string weaponDec, int ammo)
        {
            // An unknown weapon dec prints the usage text and changes no pawn.
            WeaponDec dec = Database<WeaponDec>.Get(weaponDec);
            if (dec == null) { Warn($"arm <names|all> [WeaponDec] [ammo]: no weapon dec '{weaponDec}'"); return; }
            // The selectors are the same as for disarm, without the "others" keyword.
            IEnumerable<Human> pawns = names == "all" ? PlayerHumans().ToList()
                : names == "hostiles" ? HostileHumans()
                : names.Split(',').Select(DevPawn).Where(x => x != null).ToList();
            foreach (Human pawn in pawns)
            {
                try
                {
                    // Each pawn gets its own freshly made weapon entity.
                    var item = dec.MakeEntity() as Weapon;
                    if (item == null) { Warn($"[dev] arm: {weaponDec} did not make a Weapon"); return; }
                    // FillAmmo runs only after a successful equip, so a weapon that failed to
                    // equip is left unloaded.
                    bool equipped = pawn.Inventory.TryEquipWeapon(item, WeaponSlot.Primary, true);
                    if (equipped) item.FillAmmo();
                    int loaned = 0;
                    // Reserve ammo is added only when the equip succeeded, the dec names an ammo
                    // type, and the count is positive.
                    if (equipped && dec.Ammo != null && ammo > 0)
                    {
                        var round = dec.Ammo.MakeEntity() as Item;
                        if (round != null)
                        {
                            // The loan is measured as the change in stored quantity. If 10 are
                            // stored and 30 are asked for, 40 afterwards reports +30; if the
                            // inventory takes only 20, it reports +20.
                            int before = pawn.Inventory.GetStoredQuantity(dec.Ammo);
                            round.StackCount = ammo;
                            pawn.Inventory.TryAddToInventory(round, ammo, true);
                            loaned = pawn.Inventory.GetStoredQuantity(dec.Ammo) - before;
                        }
                    }
                    Info($"[dev] arm {NickOf(pawn)}: {(equipped ? weaponDec + " loaded" + (loaned > 0 ? ", +" + loaned + " " + dec.Ammo.DecName : "") : "could not equip " + weaponDec)}");
                }
                catch (Exception ex) { Warn($"[dev] arm {NickOf(pawn)} failed: {ex.Message}"); }
            }
        }

        /// <summary>setammo — replace a colonist's ammo reserve and loaded magazine, for exercising the combat resupply loan against the live game (dev tooling). magazine -1 leaves the magazine as it is.</summary>
        private void DevSetAmmo(string names, int reserve, int magazine)
        {
            // A negative reserve prints the usage text and stops. Zero is allowed and clears the
            // reserve.
            if (reserve < 0) { Warn("setammo <names|all|hostiles> <pack> [magazine]"); return; }
            IEnumerable<Human> pawns = names == "all" ? PlayerHumans().ToList()
                : names == "hostiles" ? HostileHumans()
                : names.Split(',').Select(DevPawn).Where(x => x != null).ToList();
            foreach (Human pawn in pawns)
            {
                try
                {
                    Weapon gun = pawn.Inventory?.PrimaryWeapon;
                    if (gun == null || gun.WeaponDec.Ammo == null) { Warn($"[dev] setammo {NickOf(pawn)}: no gun that takes ammo"); continue; }
                    // These are all stored stacks of the ammo dec this gun uses.
                    var packs = pawn.Inventory.StoredItems.Where(i => i.ItemDec == gun.WeaponDec.Ammo).ToList();
                    // A reserve of 0 destroys every stack. Otherwise the first stack is set to the
                    // reserve and the rest are destroyed. For example, stacks of 10 and 5 with a
                    // reserve of 30 become one stack of 30.
                    if (reserve == 0 || packs.Count == 0) { foreach (var p in packs) p.Destroy(); }
                    else { packs[0].StackCount = reserve; foreach (var p in packs.Skip(1)) p.Destroy(); }
                    // With no existing stack, a new ammo item of the requested size is made and
                    // added instead.
                    if (reserve > 0 && packs.Count == 0)
                    {
                        var round = gun.WeaponDec.Ammo.MakeEntity() as Item;
                        if (round != null) { round.StackCount = reserve; pawn.Inventory.TryAddToInventory(round, reserve, false); }
                    }
                    // The magazine value is clamped to MagazineSize, so 50 with a size of 30 loads
                    // 30. A magazine of -1, or a null LoadedRounds, leaves the loaded count
                    // untouched.
                    if (magazine >= 0 && LoadedRounds != null) LoadedRounds.SetValue(gun, Math.Min(magazine, gun.WeaponDec.MagazineSize));
                    Info($"[dev] setammo {NickOf(pawn)}: {gun.CurrentAmmo}/{gun.WeaponDec.MagazineSize} + {pawn.Inventory.GetStoredQuantity(gun.WeaponDec.Ammo)} {gun.WeaponDec.Ammo.DecName}");
                }
                catch (Exception ex) { Warn($"[dev] setammo {NickOf(pawn)} failed: {ex.Message}"); }
            }
        }

        /// <summary>Spawn n projectiles from the nearest hostile toward nick, passing `offset` metres to the side of them, then report near misses, suppression and health once they have flown (dev tooling).</summary>
        private void DevVolley(string nick, int n, double offset)
        {
            // The nickname is matched case-insensitively, and only against player humans.
            Human nickPawn = PlayerHumans().FirstOrDefault(x => x != null && string.Equals(NickOf(x), nick, StringComparison.OrdinalIgnoreCase));
            if (nickPawn == null) { Warn("volley <nick> [n] [offset m]"); return; }
            Agent shooter = TacticalRuntime.NearestThreat(nickPawn);
            if (shooter == null) { Warn("no hostile — `raid` first."); return; }
            // The projectile always comes from HuntingRifle's ammo, whatever the shooter carries.
            ProjectileDec projDec = Database<WeaponDec>.Get("HuntingRifle")?.Ammo?.ProjectileDec;
            if (projDec == null) { Warn("no projectile dec."); return; }
            string nickId = IdOf(nickPawn);
            // Baselines are taken before firing so the report shows the change in suppression and
            // in near misses.
            double sup0 = _suppression.ValueOf(nickId);
            int nm0 = NearMissLog.Count;
            // Both endpoints are raised 1.1 m above the pawns' positions.
            Vector3 toNick = nickPawn.PositionWorld + new Vector3(0f, 1.1f, 0f);
            Vector3 fromShooter = shooter.PositionWorld + new Vector3(0f, 1.1f, 0f);
            // Y is zeroed before normalising, so the sideways offset and the overshoot stay
            // horizontal.
            Vector3 toward = (toNick - fromShooter); toward.Y = 0f; toward = toward.Normalized();
            // side is toward turned 90° in the horizontal plane: (1,0,0) gives (0,0,1). Shifting
            // the origin and the aim point by the same amount keeps the flight path parallel at
            // the offset.
            Vector3 side = new Vector3(-toward.Z, 0f, toward.X);
            Vector3 origin = fromShooter + side * (float)offset;
            // Aim at a point beyond nick so the rounds fly on past them.
            Vector3 past = toNick + side * (float)offset + toward * 6f;
            // An n of zero or less fires nothing, but the report is still scheduled.
            for (int i = 0; i < n; i++)
            {
                Projectile p = projDec.MakeEntity() as Projectile;
                // A failed projectile make returns before the timer is created, so no report
                // follows.
                if (p == null) { Warn("projectile dec did not make a Projectile."); return; }
                p.Spawn(World.Active.ActiveMap, origin);
                p.LaunchAt(past, Vector2.Zero, shooter);
            }
            // report once the rounds have had time to fly
            ((Engine.GetMainLoop() as SceneTree).CreateTimer(1.5)).Timeout += () =>
                Info($"[dev] volley: {n} round(s) from {shooter.ShortNameOrLabel} at {Math.Sqrt(shooter.PositionWorld.DistanceSquaredTo(nickPawn.PositionWorld)):0} m, {offset:0.0} m wide of {nick} → near misses +{NearMissLog.Count - nm0}, suppression {sup0:0} → {_suppression.ValueOf(nickId):0} ({TacticalRuntime.SuppressionOf(nickPawn)}), health {nickPawn.Health.HealthRatio:0.00}");
        }

        // ---- squad doctrine auto-maintenance ----

        /// <summary>The automatic re-application tick: every opted-in squad whose AutoMaintainPolicy window has elapsed and whose DoctrineAdapter.Preview says something would change gets DoctrineAdapter.ApplyToSquad run and one Info line of why.</summary>
        private void AutoMaintainTick()
        {
            try
            {
                // With no roster there is nothing to maintain.
                if (_squads == null) return;
                // Game seconds are converted to hours, so 7200 s becomes 2.0; timestamps in
                // _autoMaintainAt use the same unit.
                double now = GameClockSeconds() / 3600.0;
                bool engaged = _engagement != null && _engagement.Active;
                // iterate a copy of the roster
                foreach (SquadRecord squad in _squads.All.ToList())
                {
                    if (!squad.AutoMaintain) continue;
                    // NaN marks a squad that has never been maintained, and Due receives it as the
                    // last time.
                    double lastAt = _autoMaintainAt.TryGetValue(squad.Id, out double seen) ? seen : double.NaN;
                    if (!AutoMaintainPolicy.Due(true, engaged, lastAt, now)) continue;
                    // The preview runs first, so squads whose doctrine would not change are not
                    // touched.
                    if (!AutoMaintainPolicy.Worthwhile(DoctrineAdapter.Preview(squad, PawnById))) continue;
                    // The timestamp is stored before applying. A squad whose apply throws is still
                    // treated as maintained now, and the outer catch then ends the tick for the
                    // remaining squads.
                    _autoMaintainAt[squad.Id] = now;
                    DoctrineAdapter.ApplyToSquad(squad, PawnById, out string summary);
                    Info($"[doctrine] auto-maintain {squad.Name} — {summary}");
                }
            }
            catch (Exception e) { Log.Warn("[doctrine] auto-maintain failed: " + e.Message); }
        }

        // ---- harm self-tests ----

        /// <summary>Report one colonist's current health, moodlets and the shock the mod is tracking for them (dev tooling).</summary>
        private void DevStatus(string nick)
        {
            // The first colonist whose nickname matches, ignoring case, is reported, and the
            // method returns.
            foreach (Human h in PlayerHumans())
            {
                if (h == null || !string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase)) continue;
                // Pain, bleeding, blood loss and injury counts exist only on ComplexHealthTracker.
                // Otherwise they print as NaN or -1.
                var tracker = h.Health as ComplexHealthTracker;
                Info($"[dev] {nick} ratio={h.Health.HealthRatio:0.00} pain={(tracker?.Pain ?? float.NaN):0.00} bleed={(tracker?.BleedRate ?? float.NaN):0.000} bloodLoss={(tracker?.BloodLoss ?? float.NaN):0.00} injuries={(tracker != null ? tracker.AllInjuries.Count() : -1)} treated={(tracker != null ? tracker.AllInjuries.Count(i => i.IsTreated) : -1)} downed={h.Health.IsDowned} dead={h.Health.IsDead} moodEffects=[{string.Join(", ", h.Mood?.TimedEffects?.Keys.Select(m => m.DecName) ?? Enumerable.Empty<string>())}] shock={TacticalRuntime.Shock.Value(IdOf(h)):0.00} posture={h.Combat?.DesiredPosture?.DecName ?? "?"}");
                return;
            }
            Warn($"no colonist nicknamed '{nick}' (dead pawns leave the list).");
        }

        /// <summary>Hurt one colonist by a known amount per hit (dev tooling): `hurt Rowan 8`, or `hurt visitor3` for the third-nearest friendly non-colonist. Without `untilDowned` it stops once health is under a quarter; with it, it keeps hitting the body part with the most health left until the game's own tracker downs the pawn.</summary>
        private void DevHurt(string nick, float amount, bool untilDowned, string typeName = null)
        {
            // Visitors are non-player humans who are neither hostile to the player nor dead or
            // downed.
            var visitors = NonPlayerHumans().Where(v => !IsHostileToPlayer(v.Faction) && !IsDeadOrDowned(v)).ToList();
            // Substring(7) strips the "visitor" prefix, so "visitor3" gives 3. A non-number, or an
            // index below 1, leaves nick to be matched as a name.
            if (nick != null && nick.StartsWith("visitor", StringComparison.OrdinalIgnoreCase) && int.TryParse(nick.Substring(7), out int idx) && idx >= 1)
            {
                var colony = PlayerHumans().Where(c => c != null).ToList();
                // Visitors are ranked by squared distance to their nearest colonist, and Skip(idx
                // - 1) takes the Nth nearest. With no colonists nobody is chosen.
                var who = colony.Count == 0 ? null : visitors.OrderBy(v => colony.Min(c => c.PositionWorld.DistanceSquaredTo(v.PositionWorld))).Skip(idx - 1).FirstOrDefault();
                if (who == null) { Warn($"[dev] no {nick}"); return; }
                Info($"[dev] {nick} = {NickOf(who)} ({who.Faction?.DecName})");
                // nick is replaced with the resolved nickname so that the loop below finds that
                // pawn.
                nick = NickOf(who);
            }
            // Colonists are searched before non-player humans, and only the first match is hurt.
            foreach (Human h in PlayerHumans().Concat(NonPlayerHumans()))
            {
                if (h == null || !string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase)) continue;
                // An unknown or missing type name falls back to the first damage type in the
                // database.
                var type = (typeName == null ? null : Database<DamageTypeDec>.Get(typeName))
                    ?? Database<DamageTypeDec>.List.FirstOrDefault();
                // Each hit is clamped to between 0.5 and 12, so 20 becomes 12 and 0.1 becomes 0.5.
                float each = Math.Max(0.5f, Math.Min(amount, 12f));
                int n = 0;
                do
                {
                    // Without untilDowned, the while condition is false, so at most one hit lands.
                    // This check skips even that hit when health is already below a quarter.
                    if (h.Health.IsDead || (!untilDowned && h.Health.CurrentHealth < h.Health.MaxHealth * 0.25f)) break;
                    string part = null;
                    // The part with the most remaining health is chosen. On a tie, the first part
                    // found is kept.
                    if (untilDowned && h.Health is ComplexHealthTracker tr)
                    {
                        float best = 0f;
                        foreach (string p in tr.Props.Body.AllParts.Keys)
                        {
                            float left = tr.GetScaledMaxHealthFor(p) - tr.GetTotalDamageFor(p);
                            if (left > best) { best = left; part = p; }
                        }
                        // Stop once even the healthiest part is within a hit of empty.
                        if (part == null || best <= each + 0.5f) break;
                    }
                    // part stays null on a simple tracker, or without untilDowned, which leaves
                    // the hit location to Damage.
                    h.Health.Damage(new DamageData { Amount = each, Type = type, HitPart = part, ReportLabel = "RaF dev" });
                    n++;
                }
                while (untilDowned && !h.Health.IsDowned && n < 120);
                // n counts the hits actually dealt, so 0 means the first check stopped the loop.
                Info($"[dev] {nick} health {h.Health.CurrentHealth:0.00}/{h.Health.MaxHealth:0.00} downed={h.Health.IsDowned} type={type?.DecName ?? "?"} after {n} hit(s).");
                return;
            }
            // This is reached only when no human's nickname matched.
            Warn($"no colonist nicknamed '{nick}'.");
        }
    }
}
