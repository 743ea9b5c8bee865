using System;
using System.Collections.Generic;

namespace RankAndFile
{
    /// <summary>
    /// Rebuilt by every Build call; Unsquadded gathers colonists whose squad is missing or not in
    /// the supplied squad list.
    /// </summary>
    public sealed class ColonistBarView
    {
        public readonly List<SquadGroupView> Squads = new List<SquadGroupView>();
        public readonly SquadGroupView Unsquadded = new SquadGroupView { SquadId = null, SquadName = "No squad" };
        public int TotalChips;
    }

    /// <summary>
    /// Pure model: which chip each colonist gets and what it is saying. No engine types, so it is unit-
    /// tested directly.
    ///
    /// Health is a 0..1 fraction. The colour ramp itself is the renderer's job; this only says where the
    /// lines are.
    /// </summary>
    public static class ColonistBarData
    {
        /// <summary>
        /// Below this a wounded colonist warns, so a wound that will put them down shows up some time before
        /// they go down.
        /// </summary>
        public const double WoundedBelow = 0.65;

        /// <summary>
        /// The first matching state wins, so a dead colonist that is also downed or wounded reads
        /// Dead only.
        /// </summary>
        public static ChipAlert AlertFor(ColonistFact f)
        {
            if (f.Dead)
            {
                return ChipAlert.Dead;
            }
            if (f.Downed)
            {
                return ChipAlert.Downed;
            }
            if (f.Breaking)
            {
                return ChipAlert.Breaking;
            }
            // Health is clamped to 0..1 first, so a NaN value fails every comparison and reads as
            // not wounded; 0.64 warns, 0.65 does not.
            if ((f.Health01 < 0d ? 0d : f.Health01 > 1d ? 1d : f.Health01) < WoundedBelow)
            {
                return ChipAlert.Wounded;
            }
            return ChipAlert.None;
        }

        /// <summary>
        /// Reuses and mutates the supplied SquadGroupView objects: their chips and captain flag are
        /// cleared and Collapsed is reset each call.
        /// </summary>
        public static ColonistBarView Build(IEnumerable<ColonistFact> colonists,
            IReadOnlyList<SquadGroupView> squadsInOrder, ICollection<string> collapsedSquadIds)
        {
            var view = new ColonistBarView();
            var bySquad = new Dictionary<string, SquadGroupView>();

            if (squadsInOrder != null)
            {
                foreach (var g in squadsInOrder)
                {
                    // A null group, one with no id, or a repeated id is skipped; only the first
                    // group with a given id receives chips.
                    if (g == null || string.IsNullOrEmpty(g.SquadId) || bySquad.ContainsKey(g.SquadId))
                    {
                        continue;
                    }
                    g.Collapsed = collapsedSquadIds != null && collapsedSquadIds.Contains(g.SquadId);
                    g.Chips.Clear();
                    g.CaptainDown = false;
                    bySquad[g.SquadId] = g;
                    view.Squads.Add(g);
                }
            }

            if (colonists != null)
            {
                foreach (var f in colonists)
                {
                    // Colonists without an id get no chip and are not counted in TotalChips.
                    if (string.IsNullOrEmpty(f.AgentId))
                    {
                        continue;
                    }
                    var chip = new ChipView
                    {
                        AgentId = f.AgentId,
                        Name = f.Name,
                        FullName = f.FullName,
                        IsCaptain = f.IsCaptain,
                        IsDrillMaster = f.IsDrillMaster,
                        IsSecond = f.IsSecond,
                        Selected = f.Selected,
                        Alert = AlertFor(f),
                    };
                    SquadGroupView target;
                    if (string.IsNullOrEmpty(f.SquadId) || !bySquad.TryGetValue(f.SquadId, out target))
                    {
                        target = view.Unsquadded;
                    }
                    target.Chips.Add(chip);
                    view.TotalChips++;
                    if (f.IsCaptain)
                    {
                        // Only a captain in trouble changes the squad head's look.
                        if (chip.Alert == ChipAlert.Downed || chip.Alert == ChipAlert.Dead)
                        {
                            // Stays true once set, so any downed or dead captain in the squad
                            // marks the head, even if another captain is fine.
                            target.CaptainDown = true;
                        }
                    }
                }
            }

            return view;
        }
    }
}
