/*
 * Defines the immutable shape of a tactic card and the fixed set of nine tactics the game offers,
 * looked up by id. TacticEngine reads each definition's cost, cooldown, XP and minimum rank when
 * checking and casting, and TacticLoadout draws its deck and fills empty slots from the catalog's
 * order.
 */
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>A card's definition (Command cost + cooldown).</summary>
    public sealed class TacticDef
    {
        public readonly string Id;
        public readonly string Name;
        public readonly double CommandCost;     // Command consumed on cast
        public readonly double CooldownSeconds; // per-tactic cooldown
        public readonly double XpOnCast;        // the officer's XP for orchestrating
        public readonly Rank MinRank;           // unlock level (palette gating)
        public readonly string Description;

        /// <summary>
        /// Arguments run cost, cooldown, XP, in that order, so the three numbers in each catalog
        /// entry below read as Command cost, cooldown seconds and XP on cast.
        /// </summary>
        public TacticDef(string id, string name, double cost, double cooldown,
            double xp, Rank minRank, string desc)
        {
            Id = id; Name = name; CommandCost = cost; CooldownSeconds = cooldown;
            XpOnCast = xp; MinRank = minRank; Description = desc;
        }
    }

    /// <summary>The tactics.</summary>
    public static class TacticCatalog
    {
        /// <summary>
        /// Focus Fire costs 8 Command, then waits 8 seconds before it can be cast again, and grants
        /// 8 XP; any Corporal or higher may use it.
        /// </summary>
        public static readonly TacticDef FocusFire =
            new TacticDef("focus_fire", "Focus Fire", 8, 8, 8, Rank.Corporal,
                "Concentrate squad fire on the officer's target.");
        public static readonly TacticDef FallBack =
            new TacticDef("fall_back", "Fall Back", 8, 20, 10, Rank.Corporal,
                "Break contact: the squad falls back by bounds, half covering while half move.");
        /// <summary>
        /// Needs Sergeant or above, so CheckCast refuses it for a Corporal with a RankTooLow result
        /// whatever Command they hold.
        /// </summary>
        public static readonly TacticDef Rally =
            new TacticDef("rally", "Rally", 15, 30, 20, Rank.Sergeant,
                "Steady the squad — shed suppression and shore up nerve.");
        public static readonly TacticDef SuppressingVolley =
            new TacticDef("suppressing_volley", "Suppressing Volley", 25, 25, 25, Rank.Sergeant,
                "Pour fire on a position to pin whoever holds it.");
        public static readonly TacticDef SetAmbush =
            new TacticDef("set_ambush", "Set Ambush", 18, 40, 18, Rank.Sergeant,
                "Set the squad to hold fire in cover until the enemy is close.");
        /// <summary>
        /// The one tactic gated at Captain; each of the others unlocks at Corporal or Sergeant.
        /// </summary>
        public static readonly TacticDef Charge =
            new TacticDef("charge", "Charge", 25, 35, 25, Rank.Captain,
                "Order an aggressive advance to close the distance.");
        public static readonly TacticDef Flank =
            new TacticDef("flank", "Flank", 18, 30, 18, Rank.Sergeant,
                "Pin the enemy from the front while a pair works round his side under cover.");
        /// <summary>
        /// Guard Post and Patrol share the cheapest numbers in the catalog (4 Command, 5 s, 2 XP),
        /// suiting orders that are toggled on and off.
        /// </summary>
        public static readonly TacticDef GuardPost =
            new TacticDef("guard_post", "Guard Post", 4, 5, 2, Rank.Corporal,
                "Each man holds the ground where he stands, and goes back to it after a fight. Again to stand down.");
        public static readonly TacticDef Patrol =
            new TacticDef("patrol", "Patrol", 4, 5, 2, Rank.Corporal,
                "Click the points of a round, then the key again to set out. Again while they patrol to stand down.");

        /// <summary>Every tactic — the pool the operator's card deck
        /// (TacticLoadout) is drawn from (the loadout may take any of them,
        /// not a fixed three).</summary>
        public static readonly IReadOnlyList<TacticDef> All = new[] {
            FocusFire, FallBack, Rally, SuppressingVolley, SetAmbush, Charge, Flank, GuardPost, Patrol };

        /// <summary>Looks a tactic up by id; null when none matches.</summary>
        public static TacticDef Get(string id)
        {
            // A null id matches nothing; otherwise the ids are compared exactly, case included,
            // and the first catalog entry with that id is returned.
            if (id == null) return null;
            for (var i = 0; i < All.Count; i++)
                if (All[i].Id == id) return All[i];
            return null;
        }
    }
}
