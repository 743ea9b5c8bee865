/*
 * Keeps combat statistics per pawn across battles and fills them from Harmony patches on the
 * game's health trackers. The Damage prefix records the harm total before the hit and marks the
 * attacker as the victim's last damager. The postfix measures the difference as damage dealt,
 * records hits and downs, and feeds suppression. The Kill patch calls Died when a pawn turns dead,
 * which credits the last marked colonist with a kill or hunt and raises ColonistKill. CloseBattle
 * folds each pawn's running battle into its history, and Serialize/Deserialize turn the ledger
 * into a text blob and back, keyed through a caller-supplied id mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ascent;
using Ascent.Entities;
using Ascent.Utilities;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace RankAndFile
{
    /// <summary>
    /// Per-pawn combat accounting that outlives a battle: hits, damage dealt and taken, downs, kills and hunts,
    /// with the last few battles kept per pawn. The last colonist to damage a pawn is credited with its death.
    /// </summary>
    public sealed class CombatLedger
    {
        /// <summary>
        /// Written as the first line of every blob; Deserialize returns an empty ledger unless the
        /// trimmed first line matches it.
        /// </summary>
        public const string Header = "rankandfile.combatlog.v1";
        /// <summary>
        /// History length per pawn; once exceeded, the oldest battles are dropped from the front of
        /// the list, both in CloseBattle and on load.
        /// </summary>
        public const int MaxBattles = 12;

        // ASCII separators instead of CSV: pawn ids may contain commas and quotes.
        private const char FS = (char)31;
        private const char RS = (char)30;
        /// <summary>
        /// Three nesting levels: FS separates a record's fields, RS separates battles, and LS
        /// separates a battle's four numbers.
        /// </summary>
        private const char LS = (char)29;

        /// <summary>
        /// Records keyed by pawn key, created lazily by Rec on the first hit, down or kill that
        /// involves the pawn.
        /// </summary>
        private readonly Dictionary<string, PawnCombatRecord> _byPawn = new Dictionary<string, PawnCombatRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a victim key to the colonist key that most recently damaged or was marked against
        /// it; OnKilled consumes the entry.
        /// </summary>
        private readonly Dictionary<string, string> _lastDamager = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Victims already handled by OnKilled, so a second death report for the same key yields no
        /// credit; nothing here removes entries.
        /// </summary>
        private readonly HashSet<string> _dead = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Distance stored by MarkAttacker for the pending credit; NaN when the attacker was
        /// unknown.
        /// </summary>
        private readonly Dictionary<string, double> _lastHitTiles = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Read-only lookup that returns null for a null or empty id or an unknown pawn, without
        /// creating a record.
        /// </summary>
        public PawnCombatRecord Get(string pawnId)
        {
            if (string.IsNullOrEmpty(pawnId)) return null;
            _byPawn.TryGetValue(pawnId, out PawnCombatRecord r);
            return r;
        }

        /// <summary>
        /// Get-or-create; callers must pass a non-empty id.
        /// </summary>
        private PawnCombatRecord Rec(string id)
        {
            if (!_byPawn.TryGetValue(id, out PawnCombatRecord r)) { r = new PawnCombatRecord(); _byPawn[id] = r; }
            return r;
        }

        /// <summary>
        /// Counts only positive, non-NaN damage. The attacker side is credited only for a colonist
        /// hitting someone else, and the victim side only for a colonist victim, so a colonist
        /// hitting another colonist updates both records.
        /// </summary>
        public void OnHit(string attackerId, bool attackerIsColonist, string victimId, double dealt, bool victimIsColonist)
        {
            if (dealt <= 0 || double.IsNaN(dealt)) return;
            if (attackerIsColonist && !string.IsNullOrEmpty(attackerId) && attackerId != victimId)
            {
                PawnCombatRecord a = Rec(attackerId);
                a.Hits++; a.Dealt += dealt; a.Current.Dealt += dealt;
                // Refreshes the kill credit but leaves any distance stored by MarkAttacker
                // unchanged.
                if (!string.IsNullOrEmpty(victimId)) _lastDamager[victimId] = attackerId;
            }
            if (victimIsColonist && !string.IsNullOrEmpty(victimId))
            {
                PawnCombatRecord v = Rec(victimId);
                v.Taken += dealt; v.Current.Taken += dealt;
            }
        }

        /// <summary>Claim credit before damage is applied, since a fatal blow reports the death during the damage call.</summary>
        public void MarkAttacker(string attackerId, bool attackerIsColonist, string victimId, double tiles = double.NaN)
        {
            if (attackerIsColonist && !string.IsNullOrEmpty(attackerId) && !string.IsNullOrEmpty(victimId) && attackerId != victimId)
            {
                _lastDamager[victimId] = attackerId;
                _lastHitTiles[victimId] = tiles;
            }
        }

        /// <summary>
        /// Callers check that the attacker is a colonist; this only rejects a missing key or a
        /// self-down.
        /// </summary>
        public void OnDowned(string attackerId, string victimId)
        {
            if (string.IsNullOrEmpty(attackerId) || attackerId == victimId) return;
            PawnCombatRecord a = Rec(attackerId);
            a.Downs++; a.Current.Downs++;
        }

        /// <returns>The colonist credited, or null.</returns>
        public string OnKilled(string victimId, bool isAnimal)
            => OnKilled(victimId, isAnimal, out _);

        /// <summary>
        /// For example, a colonist is marked on a raider and the raider then dies. The mark is
        /// removed, Kills and the current battle's Kills each rise by one, and tiles returns the
        /// distance stored at marking. An animal victim adds a Hunt instead, which the battle line
        /// does not track.
        /// </summary>
        public string OnKilled(string victimId, bool isAnimal, out double tiles)
        {
            tiles = double.NaN;
            // A false result from _dead.Add means this victim was already reported, so repeated
            // deaths cannot credit twice.
            if (string.IsNullOrEmpty(victimId) || !_dead.Add(victimId)) return null;
            if (!_lastDamager.TryGetValue(victimId, out string killer)) return null;
            _lastDamager.Remove(victimId);
            if (_lastHitTiles.TryGetValue(victimId, out double t)) { tiles = t; _lastHitTiles.Remove(victimId); }
            PawnCombatRecord a = Rec(killer);
            if (isAnimal) a.Hunts++; else { a.Kills++; a.Current.Kills++; }
            return killer;
        }

        /// <summary>
        /// Ends the current battle for every pawn. Pawns with nothing recorded keep their empty
        /// line, and the rest append it and start a fresh one; with MaxBattles at 12, a thirteenth
        /// battle pushes out the oldest.
        /// </summary>
        public void CloseBattle()
        {
            foreach (PawnCombatRecord r in _byPawn.Values)
            {
                BattleLine c = r.Current;
                if (c.Dealt <= 0 && c.Taken <= 0 && c.Kills == 0 && c.Downs == 0) continue;
                r.Battles.Add(c);
                while (r.Battles.Count > MaxBattles) r.Battles.RemoveAt(0);
                r.Current = new BattleLine();
            }
        }

        /// <summary>
        /// Writes one line per pawn: id, kills, downs, hunts, hits, dealt, taken, then the battle
        /// history; the running Current battle is not written. mapPawnId can translate keys, and a
        /// null or empty result drops that record.
        /// </summary>
        public string Serialize(Func<string, string> mapPawnId = null)
        {
            var b = new StringBuilder(Header).Append('\n');
            foreach (KeyValuePair<string, PawnCombatRecord> kv in _byPawn)
            {
                string id = mapPawnId != null ? mapPawnId(kv.Key) : kv.Key;
                if (string.IsNullOrEmpty(id)) continue;
                PawnCombatRecord r = kv.Value;
                // The FS after taken gives every record at least eight fields, the last one empty
                // when there is no history.
                b.Append(id).Append(FS).Append(I(r.Kills)).Append(FS).Append(I(r.Downs)).Append(FS).Append(I(r.Hunts))
                 .Append(FS).Append(I(r.Hits)).Append(FS).Append(D(r.Dealt)).Append(FS).Append(D(r.Taken)).Append(FS);
                for (int i = 0; i < r.Battles.Count; i++)
                {
                    if (i > 0) b.Append(RS);
                    BattleLine l = r.Battles[i];
                    // Damage goes through D, so it keeps at most three decimals: 12.3456 is
                    // written as 12.346.
                    b.Append(D(l.Dealt)).Append(LS).Append(D(l.Taken)).Append(LS).Append(I(l.Kills)).Append(LS).Append(I(l.Downs));
                }
                b.Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Lenient parser. A wrong header gives an empty ledger, short lines and unmapped ids are
        /// skipped, and unparsable numbers read as zero. If two lines map to the same id, the later
        /// totals replace the earlier ones while the battles from both lines pile up in one record.
        /// </summary>
        public static CombatLedger Deserialize(string blob, Func<string, string> mapPawnId = null)
        {
            var ledger = new CombatLedger();
            if (string.IsNullOrEmpty(blob)) return ledger;
            string[] lines = blob.Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header) return ledger;
            for (int n = 1; n < lines.Length; n++)
            {
                string[] f = lines[n].Split(FS);
                // Fewer than seven fields, including the empty string after the final newline, is
                // not a record.
                if (f.Length < 7) continue;
                string id = mapPawnId != null ? mapPawnId(f[0]) : f[0];
                if (string.IsNullOrEmpty(id)) continue;
                PawnCombatRecord r = ledger.Rec(id);
                r.Kills = PI(f[1]); r.Downs = PI(f[2]); r.Hunts = PI(f[3]); r.Hits = PI(f[4]);
                r.Dealt = PD(f[5]); r.Taken = PD(f[6]);
                if (f.Length > 7 && f[7].Length > 0)
                    foreach (string x in f[7].Split(RS))
                    {
                        string[] p = x.Split(LS);
                        if (p.Length >= 4) r.Battles.Add(new BattleLine { Dealt = PD(p[0]), Taken = PD(p[1]), Kills = PI(p[2]), Downs = PI(p[3]) });
                    }
                while (r.Battles.Count > MaxBattles) r.Battles.RemoveAt(0);
            }
            return ledger;
        }

        /// <summary>
        /// Invariant culture keeps digits and the decimal point the same whatever the player's
        /// locale, so a blob written on one machine parses on another.
        /// </summary>
        private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
        private static string D(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Parse failures fall back to zero instead of throwing.
        /// </summary>
        private static int PI(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
        private static double PD(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    /// <summary>Harmony hooks feeding the combat ledger from damage and death events.</summary>
    internal static class CombatLog
    {
        /// <summary>
        /// The one ledger every hook writes to; it is not readonly, so the whole ledger can be
        /// swapped, for example for a deserialized one.
        /// </summary>
        internal static CombatLedger Ledger = new CombatLedger();

        /// <summary>Invoked with (colonistId, victim, tiles) on a colonist's credited kill. Tiles is NaN when unknown.</summary>
        internal static Action<string, Ascent.Entities.Entity, double> ColonistKill;

        /// <summary>
        /// Accessor for the tracker's Owner field; Before and Died both find the victim through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<HealthTracker, Entity> OwnerOf = AccessTools.FieldRefAccess<HealthTracker, Entity>("Owner");

        internal const string DevLabel = "RaF dev";

        /// <summary>
        /// Colonists are keyed by the mod's id. Every other entity is keyed by its runtime identity
        /// hash with an "e:" prefix, which lasts only as long as that object. A null entity gives
        /// null.
        /// </summary>
        internal static string KeyOf(Entity e)
        {
            if (e is Human h && h.Faction == FactionDecOf.Player) return RankAndFileMod.IdOf(h);
            return e == null ? null : "e:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(e);
        }

        internal static bool IsColonist(Entity e) => e is Human h && h.Faction == FactionDecOf.Player;

        /// <summary>
        /// A weapon source resolves to its wielder, otherwise to the source if it is an agent; any
        /// exception yields null.
        /// </summary>
        internal static Agent AttackerOf(DamageData d)
        {
            try { return d.Source is Weapon w ? w.Wielder : d.Source as Agent; } catch { return null; }
        }

        /// <summary>
        /// Measures damage as accumulated harm: the sum of injury amounts for complex trackers, or
        /// missing health for others. Returns NaN on error, which makes OnHit ignore the hit.
        /// </summary>
        internal static double Total(HealthTracker t)
        {
            try
            {
                if (t is ComplexHealthTracker c) return c.AllInjuries.Sum(i => (double)i.Amount);
                return t.MaxHealth - t.CurrentHealth;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Carried from the Damage prefix to its postfix through Harmony's __state.
        /// </summary>
        internal struct State { public Entity Victim; public double Before; public bool WasDowned; public bool Skip; }

        /// <summary>
        /// Dev-labelled damage, the no-damage debug switch, a missing owner or a target that is
        /// already dead set Skip, so After does nothing.
        /// </summary>
        internal static void Before(HealthTracker t, DamageData d, out State st)
        {
            st = default;
            try
            {
                if (HealthTracker.debug_noDamage || d.ReportLabel == DevLabel) { st.Skip = true; return; }
                st.Victim = OwnerOf(t);
                if (st.Victim == null || t.IsDead) { st.Skip = true; return; }
                st.Before = Total(t);
                st.WasDowned = t.IsDowned;
                Agent a = AttackerOf(d);
                double tiles = double.NaN;
                if (a != null)
                {
                    double dx = a.PositionWorld.X - st.Victim.PositionWorld.X;
                    double dz = a.PositionWorld.Z - st.Victim.PositionWorld.Z;
                    // Horizontal distance only, ignoring height: dx 3 and dz 4 give 5 tiles.
                    tiles = System.Math.Sqrt(dx * dx + dz * dz);
                }
                // A null or non-colonist attacker makes MarkAttacker do nothing, so only colonists
                // can be credited.
                Ledger.MarkAttacker(KeyOf(a), IsColonist(a), KeyOf(st.Victim), tiles);
                // Note the hit so the near-miss check doesn't also count this round as a miss.
                if (a != null) NearMissLog.NoteHit(st.Victim, a);
            }
            catch { st.Skip = true; }
        }

        /// <summary>
        /// dealt is how much the harm total grew across the damage call: 10 before and 25 after
        /// gives 15.
        /// </summary>
        internal static void After(HealthTracker t, DamageData d, State st)
        {
            if (st.Skip) return;
            try
            {
                double dealt = Total(t) - st.Before;
                Agent a = AttackerOf(d);
                string ak = KeyOf(a), vk = KeyOf(st.Victim);
                Ledger.OnHit(ak, IsColonist(a), vk, dealt, IsColonist(st.Victim));
                // A landed hit suppresses too; without the core linked it is fed as a near miss.
                if (dealt > 0 && a != null && st.Victim is Human hv)
                {
                    // Only hostile pairs feed suppression, and only while the suppression runtime
                    // exists.
                    if (TacticalRuntime.Suppression != null && World.Active.FactionManager.GetRelationship(a.Faction, hv.Faction) == FactionRelationship.Hostile)
                    {
                        // A linked core receives the real damage; otherwise the hit becomes a near
                        // miss with intensity dealt/10 capped at 2, so 15 damage gives 1.5 and 30
                        // gives 2.
                        if (CoreLink.Linked) CoreLink.NoteHit(hv, a, dealt);
                        else TacticalRuntime.Suppression.AddNearMiss(RankAndFileMod.IdOf(hv), System.Math.Min(2.0, dealt / 10.0));
                    }
                }
                // Counts a down only when this hit took the victim from standing to downed, and
                // not when the hit killed outright.
                if (!st.WasDowned && !t.IsDead && t.IsDowned && IsColonist(a)) Ledger.OnDowned(ak, vk);
            }
            catch (Exception e) { Log.Warn("[combatlog] hit not recorded: " + e.Message); }
        }

        /// <summary>
        /// Runs from the Kill patch. The kill hook fires only for non-animal credits, and its
        /// exceptions are caught on their own so the log line still runs.
        /// </summary>
        internal static void Died(HealthTracker t)
        {
            try
            {
                Entity victim = OwnerOf(t);
                if (victim == null) return;
                // Animals are recognised by faction, not by type.
                bool isAnimal = victim is Agent ag && ag.Faction == FactionDecOf.Animals;
                string colonist = Ledger.OnKilled(KeyOf(victim), isAnimal, out double tiles);
                if (colonist != null && !isAnimal)
                {
                    try { ColonistKill?.Invoke(colonist, victim, tiles); } catch (Exception e) { Log.Warn("[combatlog] kill hook: " + e.Message); }
                }
                if (colonist != null) Log.Info("[combatlog] " + (isAnimal ? "hunt" : "kill") + " credited to " + colonist + (double.IsNaN(tiles) ? "" : " at " + tiles.ToString("0.0") + " tiles"));
            }
            catch (Exception e) { Log.Warn("[combatlog] death not recorded: " + e.Message); }
        }
    }

    /// <summary>
    /// Both tracker types share the same Before/After pair, and the prefix's State reaches the
    /// postfix through __state.
    /// </summary>
    [HarmonyPatch(typeof(ComplexHealthTracker), "Damage")]
    internal static class Raf_ComplexDamageLog
    {
        private static void Prefix(ComplexHealthTracker __instance, DamageData data, out CombatLog.State __state)
            => CombatLog.Before(__instance, data, out __state);
        private static void Postfix(ComplexHealthTracker __instance, DamageData data, CombatLog.State __state)
            => CombatLog.After(__instance, data, __state);
    }

    [HarmonyPatch(typeof(SimpleHealthTracker), "Damage")]
    internal static class Raf_SimpleDamageLog
    {
        private static void Prefix(SimpleHealthTracker __instance, DamageData data, out CombatLog.State __state)
            => CombatLog.Before(__instance, data, out __state);
        private static void Postfix(SimpleHealthTracker __instance, DamageData data, CombatLog.State __state)
            => CombatLog.After(__instance, data, __state);
    }

    // The false->true edge of IsDead fires once per death, however many times Kill is called.
    [HarmonyPatch(typeof(HealthTracker), "Kill")]
    internal static class Raf_KillLog
    {
        /// <summary>
        /// Records whether the tracker was already dead before Kill ran.
        /// </summary>
        private static void Prefix(HealthTracker __instance, out bool __state) => __state = __instance.IsDead;
        private static void Postfix(HealthTracker __instance, bool __state)
        {
            if (!__state && __instance.IsDead) CombatLog.Died(__instance);
        }
    }
}
