// Stand-in for the mental-states mod (another mod the game can load beside Rank and File): a plain
// replacement that publishes its surface "ashforge.mind/mental-state@1" on the capability table
// (AppDomain data "ashforge.native.capabilities") with the entry
// TryEnter(pawn, state, reason, extra) -> bool, which puts a pawn of the stand-in game into one of
// its registered mental states ("Panicked": runs from the nearest hostile; "Berserk": fights the
// nearest living human, friend or foe). A dead or downed pawn, an unknown state, or a pawn already
// in a state at least as strong is refused (false).
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using AshForge.ModLoader;

namespace MindMod
{
    /// <summary>The mental-states mod's class: the loader constructs it and calls Init like any mod's.</summary>
    public sealed class MentalStatesMod : IAshForgeModContext
    {
        public void Init(ModContext ctx) => Mind.Publish();
    }

    public static class Mind
    {
        const string CapabilitiesKey = "ashforge.native.capabilities", SurfaceKey = "ashforge.mind/mental-state@1";

        // The registered states, strongest last.
        static readonly Dictionary<string, (MentalStateDec Dec, int Strength)> states = new(StringComparer.Ordinal)
        {
            ["Panicked"] = (new MentalStateDec { DecName = "Mind_Panicked", Label = "panicked", Worker = typeof(MentalStateWorker_Flee), DurationHours = 1f }, 1),
            ["Berserk"] = (new MentalStateDec { DecName = "Mind_Berserk", Label = "berserk", Worker = typeof(BerserkWorker), DurationHours = 1f }, 2),
        };

        internal static void Publish()
        {
            var domain = AppDomain.CurrentDomain;
            if (domain.GetData(CapabilitiesKey) is not Dictionary<string, Func<object>> table)
                domain.SetData(CapabilitiesKey, table = new Dictionary<string, Func<object>>());
            var surface = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["TryEnter"] = (Func<object, string, string, object, bool>)TryEnter,
            };
            lock (table) table[SurfaceKey] = () => surface;
        }

        /// <summary>Enters the named state on the pawn; false when refused.</summary>
        public static bool TryEnter(object pawn, string state, string reason, object extra)
        {
            if (pawn is not Agent a || a.IsDeadOrDowned || a.Mental == null || state == null || !states.TryGetValue(state, out var s)) return false;
            var now = a.Mental.State;
            if (now != null && StrengthOf(now) >= s.Strength) return false;
            a.Mental.StartMentalState(s.Dec);
            Console.WriteLine("[mind] " + a.ShortNameOrLabel + " is " + s.Dec.Label + (string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")") + ".");
            return a.Mental.State == s.Dec;
        }

        // A state of another mod counts as strong as the strongest here.
        static int StrengthOf(MentalStateDec dec) => states.Values.FirstOrDefault(x => x.Dec == dec) is var f && f.Dec != null ? f.Strength : int.MaxValue;
    }

    /// <summary>Fights the nearest living human on the map; with nobody left, the state ends.</summary>
    public sealed class BerserkWorker : MentalStateWorker
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            var target = agent.Map?.GetSpawnedEntities<Human>().Where(h => h != agent && !h.IsDeadOrDowned)
                .OrderBy(h => (h.PositionWorld - agent.PositionWorld).LengthSquared()).FirstOrDefault();
            if (target == null) { agent.Mental.EndMentalState(); return false; }
            task = new TaskFight(agent, target);
            return true;
        }
    }
}
