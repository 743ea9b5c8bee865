// Stand-in for the captives mod (another mod the game can load beside Rank and File, which reaches
// it only by reflection): a plain replacement with the public API `AshChains.CaptiveState` (All,
// IsCaptive, Capture, ModeOf, SetMode, IsUnrecruitable) and `AshChains.PrisonerMode`, keeping the
// captives of the stand-in game. A downed, living, non-colonist pawn can be taken captive; a
// captive is held, interrogated, or worked on to recruit (after RecruitHours game hours he joins
// the colony). Raid leaders never turn: asking to recruit one leaves his mode as it was.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;
using AshForge.ModLoader;

namespace AshChains
{
    public enum PrisonerMode { Hold, Recruit, Interrogate }

    /// <summary>The captives mod's class: the loader constructs it and calls Init like any mod's.</summary>
    public sealed class ChainsMod : IAshForgeModContext
    {
        public void Init(ModContext ctx)
        {
            CaptiveState.Clear();
            ctx.ScheduleEvery(60, () => CaptiveState.Work(60));
            ctx.AddDevCommand("Captives", "Take downed hostiles captive", () =>
            {
                var map = World.Active?.ActiveMap;
                var taken = map == null ? new List<Agent>() : map.GetSpawnedEntities<Agent>().Where(CaptiveState.Capture).ToList();
                Console.WriteLine("[chains] took " + taken.Count + " captive(s)" + (taken.Count > 0 ? ": " + string.Join(", ", taken.Select(a => a.ShortNameOrLabel)) : "") + ".");
            });
            ctx.AddDevCommand("Captives", "Interrogate every captive", () =>
            {
                foreach (var c in CaptiveState.All.ToList()) CaptiveState.SetMode(c, PrisonerMode.Interrogate);
                Console.WriteLine("[chains] " + CaptiveState.All.Count + " captive(s) under interrogation.");
            });
        }
    }

    public static class CaptiveState
    {
        public const double RecruitHours = 6;

        sealed class Captive { public PrisonerMode Mode; public double Worked; }
        static readonly Dictionary<Agent, Captive> captives = new();

        /// <summary>Every living captive.</summary>
        public static IReadOnlyList<Agent> All => captives.Keys.Where(a => !a.Health.IsDead).ToList();

        public static bool IsCaptive(Agent a) => a != null && captives.ContainsKey(a);

        /// <summary>Takes a downed, living pawn who is not the colony's captive; true when taken.</summary>
        public static bool Capture(Agent a)
        {
            if (a == null || IsCaptive(a) || a.Faction == FactionDecOf.Player || a.Health == null || a.Health.IsDead || !a.Health.IsDowned) return false;
            captives[a] = new Captive();
            return true;
        }

        public static PrisonerMode ModeOf(Agent a) => a != null && captives.TryGetValue(a, out var c) ? c.Mode : PrisonerMode.Hold;

        /// <summary>Sets a captive's treatment; recruiting one who never turns is refused.</summary>
        public static void SetMode(Agent a, PrisonerMode mode)
        {
            if (a == null || !captives.TryGetValue(a, out var c)) return;
            if (mode == PrisonerMode.Recruit && IsUnrecruitable(a)) return;
            if (c.Mode != mode) c.Worked = 0;
            c.Mode = mode;
        }

        /// <summary>A raid's leader never joins his captors.</summary>
        public static bool IsUnrecruitable(Agent a) =>
            (a as Human)?.ArchetypeDec?.DecName?.EndsWith("Leader", StringComparison.Ordinal) == true;

        internal static void Clear() => captives.Clear();

        /// <summary>Game seconds of work on the captives: the dead are dropped, recruits turn in time.</summary>
        internal static void Work(double seconds)
        {
            foreach (var (a, c) in captives.ToList())
            {
                if (a.Health.IsDead) { captives.Remove(a); continue; }
                if (c.Mode != PrisonerMode.Recruit) continue;
                c.Worked += seconds / 3600.0;
                if (c.Worked < RecruitHours) continue;
                captives.Remove(a);
                a.ChangeFaction(FactionDecOf.Player);
                Console.WriteLine("[chains] " + a.ShortNameOrLabel + " has joined the colony.");
            }
        }
    }
}
