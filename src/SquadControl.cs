using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HarmonyLib;
using AshForge.ModLoader;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Ascent.Maps;
using Ascent.UI;
using Ascent.AI;

namespace RankAndFile
{
    // Squad control: draft a squad at once, and attack or march like a squad.
    //
    // THE CONTROLS
    // ─────────────────────────────────────────────────────────────────────
    //   Drag over ground  - select the men you have drafted inside the box (a click is
    //                       the one-tile case and means the same thing)
    //   Ctrl + A          - select the drafted men of every squad you lead
    //   T                 - draft the whole selection at once
    //   Ctrl + 1 to 0     - select squad 1-9 and 10
    //   Ctrl+Shift+digit  - add that squad to what is already selected
    //   Alt + digit       - bind what is selected to that key
    //   Right-click       - order the drafted selection: move or attack


    internal static class SquadControl
    {
        private static SquadRoster _roster;

        public static void Install(ModContext ctx, SquadRoster roster)
        {
            _roster = roster;
            SquadSettings.Declare(ctx);

            Harmony harmony = new Harmony("ashforge.rankandfile.squadcontrol");
            // PatchAll applies every Harmony-attributed class in this assembly, including the
            // right-click patch below, not only what this file installs.
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            DraftGuard.Install(harmony);

            ctx.OnGameTick(OnGameTick);
            Log.Info("[squad] control layer installed (multi-select, box, Ctrl+A, T group-draft, Ctrl+1-0 squad select / Ctrl+Shift+digit adds / Alt+digit binds).");
        }

        /// <summary>
        /// Swaps the roster without patching or subscribing again. Install must not be called twice
        /// for that.
        /// </summary>
        public static void Rebind(SquadRoster roster) { _roster = roster; }

        internal static SquadRoster Roster { get { return _roster; } }

        private static void OnGameTick(GameTickData e)
        {
            // A pending identity write is released on a later tick than the one that set it.
            if (World.Active != null) IdentityBridge.ReleaseWritten();

            // Ticks from any other source stop here. The abandoned-identity release is tried on
            // those ticks only when no world is loaded.
            if (!(e.Source is MouseModeSelect)) // input is read only on the select mode's tick
            {
                if (World.Active == null) IdentityBridge.ReleaseIfAbandoned(); // quit to the menu
                return;
            }

            SquadInput.Tick();
        }

        // Every living player human on the active map.
        internal static IEnumerable<Human> PlayerHumans()
        {
            Map map = World.Active?.ActiveMap;
            if (map == null) return Enumerable.Empty<Human>();
            return map.GetSpawnedEntities<Human>()
                .Where(h => h.Faction == FactionDecOf.Player);
        }
    }

    // ── Right-click order ────────────────────────────────────────────────────
    // Enemy under the cursor and a drafted selection: attack it (and Alt forces
    // it). Ground: the group marches, in formation or spread in a grid round the
    // clicked tile, falling back to the clicked point if a spot cannot be reached.
    // No drafted man selected: vanilla handles the click.
    [HarmonyPatch(typeof(MouseModeSelect), "OnRightMouseReleased")]
    internal static class Raf_CommandAllPatch
    {
        /// <summary>
        /// These private game methods are reached by reflection. Their out parameters come back in
        /// the argument arrays passed to Invoke.
        /// </summary>
        private static readonly System.Reflection.MethodInfo MITryGetTile =
            AccessTools.Method(typeof(MouseMode), "TryGetPointerTile");

        private static readonly System.Reflection.MethodInfo MIRaycast =
            AccessTools.Method(typeof(MouseMode), "PerformMouseRaycast");

        private static bool Prefix(MouseModeSelect __instance)
        {
            try
            {
                List<Human> drafted = Selection.Entities.OfType<Human>()
                    .Where(h => h.Faction == FactionDecOf.Player && h.Combat.IsDrafted)
                    .ToList();

                // Returning true lets the original handler run. Returning false skips it.
                if (drafted.Count == 0) return true; // no drafted man: vanilla

                // Shift leaves the order to vanilla.
                if (Godot.Input.IsPhysicalKeyPressed(Godot.Key.Shift)) return HandToVanilla(drafted);

                // WHERE: the clicked tile, when there is one.
                object[] pointerArgs = { null };
                bool hasTile = (bool)MITryGetTile.Invoke(__instance, pointerArgs);
                TileData dest = hasTile ? (TileData)pointerArgs[0] : null;
                // Without a tile the target stays at the origin. It is used only inside the
                // hasTile branch below.
                Vector3 target = hasTile ? dest.Coordinates.ToWorldSpace() : default(Vector3);
                float groundY = hasTile ? target.Y : 0f;

                // The last two slots are out parameters filled by the raycast. The ground height
                // narrows the pick.
                object[] raycastArgs = { groundY, null, null };
                Entity onCursor = MIRaycast.Invoke(__instance, raycastArgs) as Entity;
                bool alt = Input.IsPhysicalKeyPressed(Key.Alt);

                Agent hostile = onCursor as Agent;
                var enemy = (hostile != null && hostile.Faction != FactionDecOf.Player) ? hostile : null;

                // 1) Somebody hostile under the cursor, or Alt on any outsider: attack.
                if (enemy != null && (IsHostile(enemy, drafted[0]) || alt))
                {
                    int used = 0;
                    foreach (Human h in drafted)
                    {
                        TaskFight task = new TaskFight(h, enemy);
                        // A man whose fight task cannot complete is simply left out. Any one
                        // success takes the click.
                        if (task.CanComplete()) { h.Tasks.Enqueue(task, true); used++; }
                    }
                    if (used > 0) return false; // attack ordered: vanilla has nothing left to do
                    return HandToVanilla(drafted); // nobody could attack
                }

                // 2) Anything else under the cursor: vanilla handles it.
                if (onCursor != null) return HandToVanilla(drafted);

                // 3) Ground: the group marches.
                if (hasTile)
                {
                    if (dest.EntitiesOnTile != null && dest.EntitiesOnTile.Any(t => t is Item))
                        return HandToVanilla(drafted); // vanilla handles items on the tile

                    // One offset per drafted man, in the same order as drafted, so offsets[i]
                    // belongs to drafted[i].
                    Vector3[] offsets = GroupOffsets(drafted, target);

                    // Every man takes his own slot; when he cannot reach it, he goes to the
                    // clicked point instead.
                    int moved = 0;
                    for (int i = 0; i < drafted.Count; i++)
                    {
                        TaskMove move = new TaskMove(drafted[i], target + offsets[i], false, false);
                        if (!move.CanComplete())
                            move = new TaskMove(drafted[i], target, false, false); // fall back to the click
                        // A man with neither spot reachable keeps his current orders.
                        if (!move.CanComplete()) continue;

                        drafted[i].Tasks.Enqueue(move, true);
                        moved++;
                    }

                    if (moved > 0) return false;
                    return HandToVanilla(drafted);
                }

                // 4) No tile under the cursor: vanilla.
                return HandToVanilla(drafted);
            }
            catch (Exception e)
            {
                Log.Warn("[squad] CommandAll error: " + e.Message);
                return true; // fall through to vanilla on any error
            }
        }

        // Leaves the click to the game's own handling.
        private static bool HandToVanilla(List<Human> drafted) { return true; }

        private static bool IsHostile(Agent agent, Human reference)
        {
            try
            {
                return !agent.Health.IsDowned
                    && World.Active.FactionManager
                        .GetRelationship(agent.Faction, reference.Faction) == FactionRelationship.Hostile;
            }
            catch { return false; }
        }

        // Where each drafted man should stand, relative to the point he was ordered
        // to. When the selection is exactly one squad with its formation on, the captain
        // takes the clicked point and everyone else his formation slot, turned to face
        // the direction of travel.
        //
        // Anything else falls back to the plain grid below.
        private static Vector3[] GroupOffsets(List<Human> humans, Vector3 destination)
        {
            try
            {
                SquadRoster roster = SquadControl.Roster;
                if (roster != null)
                {
                    SquadRecord squad = null;
                    bool oneSquad = true;
                    foreach (Human h in humans)
                    {
                        SquadRecord mine = roster.SquadOf(RankAndFileMod.IdOf(h));
                        if (mine == null) { oneSquad = false; break; }
                        if (squad == null) squad = mine;
                        else if (squad.Id != mine.Id) { oneSquad = false; break; }
                    }

                    if (oneSquad && squad != null && !squad.FormationOff)
                    {
                        List<Human> ordered = OrderCaptainFirst(humans, squad.CaptainId);
                        // One slot for each man other than the first, in ordered.
                        Pos[] slots = FormationLayout.Offsets(squad.Formation, ordered.Count - 1);

                        // The facing runs from the first ordered man to the click. That is the
                        // captain when he is in the selection, otherwise whoever was selected
                        // first.
                        Vector3 c = ordered[0].PositionWorld;
                        double yaw = FormationField.FacingYaw(new Pos(c.X, 0, c.Z),
                                                              new Pos(destination.X, 0, destination.Z));

                        // Captain at the clicked point; everyone else in his slot.
                        Vector3[] inOrder = new Vector3[humans.Count];
                        // The first ordered man takes the clicked point itself.
                        inOrder[0] = Vector3.Zero;
                        for (int i = 1; i < ordered.Count; i++)
                        {
                            Pos r = FormationField.Rotate(slots[i - 1], yaw);
                            inOrder[i] = new Vector3((float)r.X, 0f, (float)r.Z);
                        }
                        // The caller walks the men in selection order, so the offsets are
                        // handed back in that order.
                        return ReorderToInput(humans, ordered, inOrder);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("[squad] formation offsets fell back to grid: " + e.Message);
            }
            return Grid(humans.Count);
        }

        private static List<Human> OrderCaptainFirst(List<Human> humans, string captainId)
        {
            List<Human> rest = new List<Human>(humans.Count);
            Human capt = captainId != null ? humans.FirstOrDefault(h => RankAndFileMod.IdOf(h) == captainId) : null;
            if (capt != null) rest.Add(capt);
            foreach (Human h in humans) if (h != capt) rest.Add(h);
            return rest;
        }

        private static Vector3[] ReorderToInput(List<Human> input, List<Human> ordered, Vector3[] orderedOffsets)
        {
            Vector3[] result = new Vector3[input.Count];
            for (int i = 0; i < input.Count; i++)
            {
                // Every selected man appears in ordered, so the index is always found. The bounds
                // check falls back to the clicked point.
                int at = ordered.IndexOf(input[i]);
                result[i] = at >= 0 && at < orderedOffsets.Length ? orderedOffsets[at] : Vector3.Zero;
            }
            return result;
        }

        private static Vector3[] Grid(int n)
        {
            Vector3[] offsets = new Vector3[n];
            // For example, with n = 5: cols = 3 and rows = 2, giving x offsets −1, 0, 1 and z
            // offsets −0.5 and 0.5, one unit apart. With n = 0 the result is empty.
            int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n)));
            int rows = (int)Math.Ceiling((double)n / cols);
            for (int i = 0; i < n; i++)
            {
                int col = i % cols;
                int row = i / cols;
                offsets[i] = new Vector3((col - (cols - 1) / 2f) * 1.0f, 0f,
                                         (row - (rows - 1) / 2f) * 1.0f);
            }
            return offsets;
        }
    }
}
