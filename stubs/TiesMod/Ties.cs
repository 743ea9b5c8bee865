// Stand-in for the social-ties mod (another mod the game can load beside Rank and File): a plain
// replacement that keeps opinions and bonds between the pawns of the stand-in game and publishes
// its surface "ashforge.social/ties@1" on the capability table (AppDomain data
// "ashforge.native.capabilities") with the entries Opinion(a, b) -> int (-100..100, what a thinks
// of b) and Bonded(a, b) -> bool. Pawns of one faction who spend time near each other warm to each
// other; a hit from one lowers the other's opinion of him. When a pawn dies, those bonded to him
// grieve (a timed mood) - the personal grief this mod carries.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;
using AshForge.ModLoader;

namespace TiesMod
{
    /// <summary>The ties mod's class: the loader constructs it and calls Init like any mod's.</summary>
    public sealed class SocialTiesMod : IAshForgeModContext
    {
        public void Init(ModContext ctx)
        {
            Ties.Publish();
            ctx.ScheduleEvery(60, Ties.Warm);
            ctx.Subscribe("DamageDealt", e => Ties.Hurt(e.Data as DamageDealtEvent));
            ctx.Subscribe("PawnDied", e => Ties.Grieve((e.Data as PawnDiedEvent)?.Pawn));
        }
    }

    public static class Ties
    {
        const string CapabilitiesKey = "ashforge.native.capabilities", SurfaceKey = "ashforge.social/ties@1";
        public const int BondAt = 20;
        const float NearMetres = 6f;

        static readonly Dictionary<(Agent, Agent), int> opinion = new();
        static readonly MoodEffectDec grief = new() { DecName = "Ties_Grief", Label = "lost a bonded friend", MoodOffset = -0.15f, DurationHours = 24f };

        internal static void Publish()
        {
            var domain = AppDomain.CurrentDomain;
            if (domain.GetData(CapabilitiesKey) is not Dictionary<string, Func<object>> table)
                domain.SetData(CapabilitiesKey, table = new Dictionary<string, Func<object>>());
            opinion.Clear();
            var surface = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["Opinion"] = (Func<object, object, int>)Opinion,
                ["Bonded"] = (Func<object, object, bool>)Bonded,
            };
            lock (table) table[SurfaceKey] = () => surface;
        }

        public static int Opinion(object a, object b) =>
            a is Agent x && b is Agent y && opinion.TryGetValue((x, y), out int v) ? v : 0;

        public static bool Bonded(object a, object b) => Opinion(a, b) >= BondAt && Opinion(b, a) >= BondAt;

        static void Add(Agent a, Agent b, int by) =>
            opinion[(a, b)] = Math.Clamp(Opinion(a, b) + by, -100, 100);

        /// <summary>Once a game minute: living pawns of one faction within a few metres warm to each other.</summary>
        internal static void Warm()
        {
            var all = World.Active?.ActiveMap?.GetSpawnedEntities<Human>().Where(h => !h.IsDeadOrDowned).ToList();
            if (all == null) return;
            foreach (var a in all)
                foreach (var b in all)
                    if (a != b && a.Faction == b.Faction && (a.PositionWorld - b.PositionWorld).Length() <= NearMetres) Add(a, b, 1);
        }

        /// <summary>A hit from a pawn (or his weapon) sours the victim on him.</summary>
        internal static void Hurt(DamageDealtEvent e)
        {
            var by = e?.Source is Weapon w ? w.Wielder : e?.Source as Agent;
            if (e?.Target != null && by != null && by != e.Target) Add(e.Target, by, -5);
        }

        /// <summary>Everyone bonded to the dead grieves.</summary>
        internal static void Grieve(Agent dead)
        {
            if (dead?.Map == null) return;
            foreach (var h in dead.Map.GetSpawnedEntities<Human>().Where(h => h != dead && !h.Health.IsDead && Bonded(h, dead)).ToList())
            {
                h.Mood?.AddTimedMoodEffect(grief, grief.DurationHours);
                Console.WriteLine("[ties] " + h.ShortNameOrLabel + " grieves for " + dead.ShortNameOrLabel + ".");
            }
        }
    }
}
