/*
 * Developer console commands for a colony mod: spawning test colonists; forcing mood, needs and
 * mental states; dropping gear; killing, treating and drafting pawns; citing foreign medals;
 * placing a bed; and gathering read-only facts for a captain card. Most commands find a player
 * colonist by case-insensitive nickname through PlayerHumans and NickOf, act on the first match,
 * report through Info, and Warn when nothing matches. DevKill and DevKillHostiles share LethalHit,
 * and DevCite resolves its colonist through FindIdByNick before handing a medal to
 * GrantForeignAward. The state these methods read lives in _foreign, _squads and _registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using AshForge.ModLoader;
using Dec;
using Godot;

namespace RankAndFile;

public sealed partial class RankAndFileMod : IAshForgeModContext
{
    /// <summary>
    /// Spawns WanderingScavengers groups and turns their humans into player colonists until want is
    /// reached, placing each group beside the first living colonist on the active map.
    /// </summary>
    private void SpawnTestColonists(int want)
    {
        Map map = World.Active?.ActiveMap;
        if (map == null) { Warn("no active map."); return; }
        AgentGroupDec dec = Database<AgentGroupDec>.Get("WanderingScavengers");
        if (dec == null) { Warn("WanderingScavengers group dec did not resolve."); return; }

        Human anchor = PlayerHumans().FirstOrDefault(h => h != null && !IsDeadOrDowned(h) && h.Map == map);
        if (anchor == null) { Warn("no living colonist to spawn near."); return; }
        Vector3I home = anchor.PositionWorld.ToMapSpace();

        int spawned = 0, groups = 0;
        // The post-increment caps the loop at 40 SpawnGroup calls, so it ends even if groups keep
        // yielding no humans; a null group stops it at once.
        while (spawned < want && groups++ < 40)
        {
            AgentGroup group = map.AgentGroupManager.SpawnGroup(dec, map);
            if (group == null) break;
            // A guard objective holds the group near the anchor tile rather than letting it follow
            // its own group behaviour; the box corner sits 24 tiles below the anchor in Y.
            group.Objective = new Objective_GuardArea
            {
                Bounds = new AabbI(new Vector3I(home.X, home.Y - 24, home.Z), new Vector3I(16, 48, 16))
            };
            var positions = new List<(Vector3I, Direction)>();
            for (int i = 0; i < 5; i++)
                positions.Add((new Vector3I(home.X + 4 + ((spawned + i) % 10), home.Y, home.Z + 4 + ((spawned + i) / 10) * 2), default(Direction)));
            var agents = group.SpawnAgents(dec, map, positions, "dev colonist");
            foreach (Agent a in agents)
            {
                // Only Human agents switch to the player faction and count toward want; any other
                // agents keep their group's faction.
                if (a is Human h)
                {
                    a.ChangeFaction(FactionDecOf.Player);
                    spawned++;
                }
                // Stops as soon as want is met, so the last group's remaining agents stay as they
                // spawned.
                if (spawned >= want) break;
            }
        }
        Info($"[dev] spawned {spawned} test colonist(s); colony now {ColonistCount()}.");
    }
    private void DevSetMood(string nick, double value)
    {
        foreach (Human h in PlayerHumans()) if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase))
        {
            // currentMood is a non-public field reached by reflection; if MoodTracker has no field
            // by that name, GetField returns null and only a warning is logged.
            FieldInfo f = typeof(MoodTracker).GetField("currentMood", BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null || h.Mood == null) { Warn("mood field not found."); return; }
            // The cast matters because FieldInfo.SetValue does not convert a boxed double into a
            // float field.
            f.SetValue(h.Mood, (float)value);
            // Reading CurrentMood back shows whether the public property reflects the written
            // field.
            Info($"[dev] {nick} mood → {value:0.##} (reads {h.Mood.CurrentMood:0.##}).");
            return;
        }
        Warn($"no colonist nicknamed '{nick}'.");
    }
    private void DevUndress(string nick)
    {
        foreach (Human h in PlayerHumans()) if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase))
        {
            Inventory inv = h.Inventory;
            // The cast gives both sides of ?? the type Item, so the first worn apparel wins and
            // the primary weapon is the fallback. A null inventory leaves worn null and leads to
            // the warning.
            Item worn = (Item)inv?.EquippedApparel.FirstOrDefault() ?? inv?.PrimaryWeapon;
            if (worn == null) { Warn($"{nick} has nothing to drop."); return; }
            bool ok = inv.TryDropItem(worn, true, false);
            Info($"[dev] {nick} dropped {worn} → {ok}");
            return;
        }
        Warn($"no colonist nicknamed '{nick}'.");
    }
    /// <summary>
    /// a[0] is the command word, a[1] the nickname, a[2] an optional tier and a[3..] an optional
    /// faction id. For example, "cite Ash 5 red hand" clamps the tier to 3 and looks for faction
    /// "red hand".
    /// </summary>
    private void DevCite(string[] a, string medalOverride = null)
    {
        string id = a.Length > 1 ? FindIdByNick(a[1]) : null;
        if (id == null) { Warn("[dev] cite: no colonist by that name."); return; }
        int tier = 1;
        if (a.Length > 2 && int.TryParse(a[2], out int parsed)) tier = Math.Max(1, Math.Min(3, parsed));
        // A medal override turns off faction-id parsing, so the faction falls back to the first
        // candidate that accepts relationship change.
        string want = medalOverride == null && a.Length > 3 ? string.Join(" ", a.Skip(3)) : null;            // an explicit faction id, optional

        List<AwardingFaction> candidates = ForeignServiceAdapter.AwardCandidates();
        Info("[dev] cite candidates: " + string.Join(", ",
            candidates.Select(c => $"{c.FactionId}({c.Archetype}, standing {c.Standing}{(c.AcceptsRelationshipChange ? "" : ", immovable")})")));
        AwardingFaction pick = want != null
            ? candidates.FirstOrDefault(c => string.Equals(c.FactionId, want, StringComparison.OrdinalIgnoreCase))
            : candidates.FirstOrDefault(c => c.AcceptsRelationshipChange);
        // An empty match is caught through the FactionId of the picked value.
        if (string.IsNullOrEmpty(pick.FactionId)) { Warn("[dev] cite: no such faction among the candidates."); return; }

        // start from deeds this colonist has NOT been cited for, so a repeat cite moves on to
        // another medal instead of colliding on one they already hold; fall back to the first
        // medal of the archetype only when every deed of theirs here is already held.
        ForeignMedal medal = null;
        // Ids of medals this colonist already holds, compared ordinally, so the deed scan can skip
        // them.
        HashSet<string> held = new(_foreign.AwardsOf(id).Select(r => r.MedalId), StringComparer.Ordinal);
        ForeignMedal fallback = null;
        // Deeds are scanned in enum declaration order; fallback remembers the first medal the
        // archetype has for any deed.
        foreach (ForeignDeed d in Enum.GetValues(typeof(ForeignDeed)))
        {
            if (d == ForeignDeed.None) continue;
            ForeignMedal m = ForeignMedalCatalog.MedalFor(pick.Archetype, d);
            if (m == null) continue;
            fallback = fallback ?? m;
            if (!held.Contains(m.MedalId)) { medal = m; break; }
        }
        medal = medal ?? fallback;
        // An override replaces whatever the scan chose without checking held medals; an unknown id
        // leaves medal null and triggers the warning below.
        if (medalOverride != null) medal = ForeignMedalCatalog.ById(medalOverride);
        if (medal == null) { Warn($"[dev] cite: no medal for archetype {pick.Archetype}."); return; }

        // GrantForeignAward returns false when the registry refuses the award, and only then is
        // this warning shown.
        if (!GrantForeignAward(id, NameOf(PawnById(id)), pick.FactionId, medal,
                (AwardTier)tier, "dev cite", ForeignServiceAdapter.NowTicks()))
            Warn("[dev] cite: the registry refused it (already held at that grade?) — try another tier.");
    }
    /// <summary>
    /// Kills a human by nickname, searching both player and non-player humans, or resolves visitorN
    /// to a visitor's nickname first.
    /// </summary>
    private void DevKill(string nick)
    {
        // Living non-hostile non-player humans, used to resolve visitorN.
        List<Human> visitors = NonPlayerHumans().Where(v => !IsHostileToPlayer(v.Faction) && !IsDeadOrDowned(v)).ToList();

        // `kill visitor1` — the 1st non-hostile visitor by distance to the nearest colonist
        if (nick != null && nick.StartsWith("visitor", StringComparison.OrdinalIgnoreCase) && int.TryParse(nick.Substring(7), out int vn) && vn >= 1)
        {
            List<Human> col = PlayerHumans().Where(c => c != null).ToList();
            // Each visitor is ranked by squared distance to its closest colonist; with no
            // colonists at all, no visitor can be ranked and pick stays null.
            Human pick = col.Count == 0 ? null : visitors.OrderBy(v => col.Min(c => c.PositionWorld.DistanceSquaredTo(v.PositionWorld))).Skip(vn - 1).FirstOrDefault();
            if (pick == null) { Warn($"[dev] no {nick}"); return; }
            Info($"[dev] {nick} = {NickOf(pick)} ({pick.Faction?.DecName})");
            nick = NickOf(pick);
        }
        // Player humans come first, so a colonist who shares a visitor's nickname is the one hit.
        foreach (Human h in PlayerHumans().Concat(NonPlayerHumans()))
            if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase))
            { LethalHit(h, nick); return; }
        Warn($"no colonist nicknamed '{nick}'.");
    }
    /// <summary>
    /// Queues a tend-injuries task from one colonist to another; with duplicate nicknames the last
    /// match wins, and one colonist can be both medic and patient.
    /// </summary>
    private void DevTreat(string medicNick, string patientNick)
    {
        Human medic = null, patient = null;
        foreach (Human h in PlayerHumans()) if (h != null)
        {
            if (string.Equals(NickOf(h), medicNick, StringComparison.OrdinalIgnoreCase)) medic = h;
            if (string.Equals(NickOf(h), patientNick, StringComparison.OrdinalIgnoreCase)) patient = h;
        }
        if (medic == null || patient == null) { Warn("[dev] treat <medic> <patient>: colonist not found."); return; }

        Task t = new TaskTendInjuries(medic, patient);
        // CanComplete is only reported; the task is enqueued whatever it returns.
        bool ok = t.CanComplete();
        medic.Tasks.Enqueue(t, true);
        Info($"[dev] {medicNick} ordered to treat {patientNick} (CanComplete={ok}, patient downed={patient.Health.IsDowned}).");
    }

    // insta-kill every living hostile human on the map
    private void DevKillHostiles()
    {
        List<Human> hostiles = HostileHumans();
        if (hostiles.Count == 0) { Warn("[dev] killhostiles: no hostile humans on the map."); return; }
        foreach (Human h in hostiles)
        {
            // Skips humans already dead so each one takes at most one lethal hit per call.
            if (h == null || h.Health.IsDead) continue;
            LethalHit(h, NameOf(h));
        }
    }

    // deal just past what the weakest body part can take, through the typed damage path
    private void LethalHit(Human h, string label)
    {
        // Finds the body part with the least health left and deals one more than that as blunt
        // damage, so the hit goes through the normal typed damage path.
        ComplexHealthTracker ht = h.Health as ComplexHealthTracker;
        if (ht == null) { Warn("not a body-part health model."); return; }
        string weakest = null;
        float fewest = float.MaxValue;
        foreach (string part in ht.Props.Body.AllParts.Keys)
        {
            // Remaining health is the scaled maximum minus the damage taken. For example, a head
            // at 10 with 4 damage has 6 left and an untouched hand at 5 has 5, so the hand takes
            // 6.
            float left = ht.GetScaledMaxHealthFor(part) - ht.GetTotalDamageFor(part);
            if (left < fewest) { fewest = left; weakest = part; }
        }
        DamageTypeDec blunt = Database<DamageTypeDec>.Get("Blunt");
        h.Health.Damage(new DamageData { Amount = fewest + 1f, Type = blunt, HitPart = weakest, ReportLabel = "RaF dev" });
        // dead is read back from the health tracker, because whether losing that part kills
        // depends on the health model.
        Info($"[dev] {label} hit in {weakest} for {fewest + 1f:0.0} → dead={h.Health.IsDead}");
    }
    private void DevMental(string nick, string state)
    {
        foreach (Human h in PlayerHumans()) if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase))
        {
            // The literal "end" ends the current state; any other word is looked up as a
            // MentalStateDec name.
            if (state == "end") { h.Mental.EndMentalState(); Info($"[dev] {nick} mental state ended."); return; }
            MentalStateDec dec = Database<MentalStateDec>.Get(state);
            if (dec == null) { Warn($"no mental state '{state}'."); return; }
            h.Mental.StartMentalState(dec);
            Info($"[dev] {nick} → {state} (in state={h.Mental.InMentalState}).");
            return;
        }
        Warn($"no colonist nicknamed '{nick}'.");
    }

    // `need <nick> <need> <value>` — value is normalized 0..1
    private void DevNeed(string nick, string need, double value)
    {
        foreach (Human h in PlayerHumans()) if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase))
        {
            NeedDec d = Database<NeedDec>.Get(need);
            // The need has to be declared on this agent's dec, since its Max is read from there.
            if (d == null || !h.AgentDec.Needs.ContainsKey(d)) { Warn($"no need '{need}' on {nick}."); return; }
            float max = h.AgentDec.Needs[d].Max;
            float cur = h.Needs.GetNormalizedValue(d);
            // Adds the gap to the target, scaled by Max. For example, Max 100, current 0.3 and
            // target 0.8 add 50, assuming the normalized value scales linearly with Max; the
            // target is not clamped here.
            h.Needs.AddValue(d, (float)((value - cur) * max));
            Info($"[dev] {nick} {need} → {h.Needs.GetNormalizedValue(d):0.00}");
            return;
        }
        Warn($"no colonist nicknamed '{nick}'.");
    }

    // `bed <nick>` — place a sleeping spot two tiles beside the colonist
    private void DevBed(string nick)
    {
        foreach (Human h in PlayerHumans()) if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase))
        {
            EntityDec dec = Database<EntityDec>.Get("SleepingSpot");
            if (dec == null) { Warn("SleepingSpot dec not found."); return; }
            Entity e = dec.MakeEntity();
            Vector3I m = h.PositionWorld.ToMapSpace();
            // The offset is applied in map space (+2 on X) and converted back to world space; the
            // spot goes onto the active map.
            e.Spawn(World.Active.ActiveMap, new Vector3I(m.X + 2, m.Y, m.Z).ToWorldSpace(), true);
            Info($"[dev] sleeping spot placed beside {nick}.");
            return;
        }
        Warn($"no colonist nicknamed '{nick}'.");
    }

    private void DevAttack(string nick)
    {
        foreach (Human h in PlayerHumans()) if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase))
        {
            Agent threat = TacticalRuntime.NearestThreat(h);
            if (threat == null) { Warn("no hostile on the map — `raid` first."); return; }
            // The colonist is drafted before the target is set; the logged distance is the square
            // root of the squared distance.
            h.Combat.IsDrafted = true;
            h.Combat.SetAttackTarget(threat);
            Info($"[dev] {nick} drafted and targeting {threat.ShortNameOrLabel} at {Math.Sqrt(threat.PositionWorld.DistanceSquaredTo(h.PositionWorld)):0}m.");
            return;
        }
        Warn($"no colonist nicknamed '{nick}'.");
    }
    // captain card facts, read-only; a failure is logged and the facts gathered so far are returned
    private RafCardFacts RafCardFactsFor(Human h)
    {
        // Discipline starts as NaN so a colonist without a squad reads differently from one with
        // zero discipline.
        RafCardFacts f = new() { Discipline = double.NaN };
        try
        {
            string id = IdOf(h);
            SquadRecord squad = _squads?.SquadOf(id);
            if (squad != null)
            {
                f.HasSquad = true;
                f.SquadName = squad.Name;
                // Captaincy is decided by comparing the squad's CaptainId with this colonist's id.
                f.IsCaptainOfSquad = squad.CaptainId == id;
                f.Stance = squad.Stance.ToString();
                f.Formation = squad.Formation.ToString();
                f.Doctrine = DoctrineAdapter.EffectiveOf(squad).Name;
                f.SquadBattles = squad.Battles;
                f.SquadVeteran = squad.IsVeteran;
                f.Discipline = TacticalRuntime.DisciplineOf(h, squad);
            }
            f.Suppression = TacticalRuntime.SuppressionOf(h).ToString();
            f.MoraleShock = TacticalRuntime.Shock.Value(id);

            // Officers with a captain record get rank, level and command values; everyone else
            // gets an enlisted grade derived from their combat action count.
            if (_registry != null && _registry.TryGet(id, out CaptainRecord rec))
            {
                f.IsOfficer = true;
                f.Rank = RankInfo.Name(rec.Rank);
                f.Level = rec.Level;
                // Only the fraction into the current level is kept; the out values are discarded.
                f.XpFraction = Leveling.FractionIntoLevel(rec.CaptaincyXp, out int _, out double _, out double _);
                f.CommandCurrent = rec.CommandCurrent;
                f.CommandMax = CommandPolicy.MaxFor(rec);
            }
            else
            {
                int actions = CombatActionsOf(id);
                f.Enlisted = EnlistedGrades.Name(EnlistedGrades.For(actions));
                f.EnlistedToNext = EnlistedGrades.ToNext(actions);
            }
        }
        catch (Exception ex) { Log.Warn($"[bar] card facts failed: {ex.Message}"); }
        // Because of the try/catch, the facts filled before an exception are still returned.
        return f;
    }
    // resolve a spawned colonist by nickname to its body id, or null if not present.
    private string FindIdByNick(string nick)
    {
        // Returns the id of the first colonist whose nickname matches, ignoring case.
        foreach (Human h in PlayerHumans())
            if (h != null && string.Equals(NickOf(h), nick, StringComparison.OrdinalIgnoreCase)) return IdOf(h);
        return null;
    }
}
