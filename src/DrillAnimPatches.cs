/*
 * Drives drill animation through Harmony patches on the animation tree and the rig. Clips are
 * installed when the tree dec loads, and each tree is tracked with its agent when it initializes.
 * Each UpdateParams prefix then checks the drill and either sets the action type and time or sets
 * the weapon aim and fire fields. Every such write also stores a per-agent RifleState stamped with
 * the process frame. The two rig patches read that state only while it is at most two frames old:
 * one puts the rifle in the hand, the other places it on the socket and fires the volley effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Godot;
using HarmonyLib;

namespace RankAndFile;

/// <summary>
/// The drilled soldier's body wears the book's clips: the drill clips are installed into the
/// Humanoid tree when its dec loads, each tree remembers its agent, and while the drill runs a
/// soldier who watches from his drill spot is put into his clip. During the fire line and the
/// socketed clips the rifle is held in the hand, placed on the clip's socket, and the volleys
/// flash and sound.
/// </summary>
internal static class DrillAnimPatches
{
    /// <summary>
    /// Written once per tree at Initialize. HasDrill is true only for a Human whose tree dec holds
    /// at least one action key with the drill prefix, after clips were installed; PlayDrill ignores
    /// every other tree.
    /// </summary>
    private sealed class TreeInfo
    {
        public Agent Agent;

        public bool HasDrill;
    }

    /// <summary>
    /// Keyed weakly, so an entry disappears with its tree and needs no removal.
    /// </summary>
    private static readonly ConditionalWeakTable<AgentAnimationTree, TreeInfo> Trees = new();

    /// <summary>
    /// Snapshot written by PlayDrill each frame a socketed or fire-line clip plays, and read by
    /// RifleInHand and PlaceRifle for the same agent.
    /// </summary>
    private sealed class RifleState
    {
        public string Clip;

        public float Seek;

        public ulong Frame;

        public bool Training;

        public Weapon Real;

        /// <summary>
        /// Stays -1 for socketed clips, so Volley never flashes for them; only FireLine sets a
        /// count.
        /// </summary>
        public int Volley = -1;
    }

    private static readonly ConditionalWeakTable<Agent, RifleState> Rifles = new();

    /// <summary>
    /// The state counts only if written within the last two process frames. For example, written at
    /// frame 100, it holds through frame 102 and is dropped at 103, so the rig returns to normal
    /// soon after PlayDrill stops writing.
    /// </summary>
    private static bool TryRifle(Agent a, out RifleState st)
    {
        st = null;
        return a != null && Rifles.TryGetValue(a, out st) && st.Clip != null
            && Godot.Engine.GetProcessFrames() - st.Frame <= 2;
    }

    /// <summary>
    /// The training rifle is used only when the drill asks for it and both TrainingRifle fields are
    /// loaded; otherwise the real long gun is used. False means neither is available, and callers
    /// then leave the animation state untouched.
    /// </summary>
    private static bool TryDrillRifle(Human h, string id, DrillDriver drill,
        out bool training, out Weapon real)
    {
        training = drill.UsesTrainingRifle(id) && TrainingRifle.Dec != null
            && TrainingRifle.Original != null;
        real = training ? null : LongGun(h);
        return training || real != null;
    }

    /// <summary>The book's rifle while the men drill with it, else the held piece.</summary>
    private static WeaponDec Look(RifleState st) =>
        st.Training ? TrainingRifle.Original : st.Real?.WeaponDec;

    /// <summary>
    /// The piece the soldier can drill with: the primary weapon, if it is holstered as a rifle
    /// and takes ammunition.
    /// </summary>
    private static Weapon LongGun(Agent a)
    {
        var w = a?.Inventory?.PrimaryWeapon;
        return w != null && w.WeaponDec.HolsterType == WeaponHolsterType.RiflePrimary
            && w.WeaponDec.Ammo != null
            ? w
            : null;
    }

    /// <summary>
    /// Callers guarantee that real is non-null whenever training is false. The weapon is fully
    /// drawn and equipping is cleared, and an attack animation is requested only while fire is
    /// above zero.
    /// </summary>
    private static void FireLine(Human h, ref AnimStateData state, double into,
        double stepSeconds, bool training, Weapon real)
    {
        DrillChoreography.FirePose(into, stepSeconds,
            out var aim, out var fire, out var volley);

        var wd = training ? TrainingRifle.Original : real.WeaponDec;
        state.WeaponAnimType = wd.AnimationType;
        state.WeaponDraw = 1f;
        state.EquipType = null;
        state.AimTime = aim;
        state.AttackType = fire > 0f ? FireAnim(wd) : null;
        state.AttackTime = fire;
        Rifles.AddOrUpdate(h, new RifleState
        {
            Clip = DrillChoreography.FireLine,
            Seek = 0f,
            Frame = Godot.Engine.GetProcessFrames(),
            Training = training,
            Real = real,
            Volley = volley
        });
    }

    /// <summary>
    /// Returns the animation of the first ranged attack, or null when the weapon has none, which
    /// leaves AttackType null.
    /// </summary>
    private static AttackAnimType FireAnim(WeaponDec wd)
    {
        foreach (var a in wd.Attacks)
            if (a is RangedAttackData ra)
                return ra.Animation;
        return null;
    }

    /// <summary>
    /// Static for the session, so each key warns at most once no matter how many rigs fail.
    /// </summary>
    private static readonly HashSet<string> warned = new();

    private static void Once(string key, string msg)
    {
        if (warned.Add(key)) Log.Warn(msg);
    }

    [HarmonyPatch(typeof(AnimTreeDec), "PostLoad")]
    internal static class InstallClips
    {
        private static void Postfix(AnimTreeDec __instance)
        {
            // A failure here is logged and swallowed, so the dec still loads and the drill simply
            // has no clips.
            try { DrillAnimations.InstallAll(__instance, Log.Info); }
            catch (Exception e)
            {
                Log.Warn("[drill-anim] install failed (drill plays no animations): " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(AgentAnimationTree), "Initialize")]
    internal static class RememberTree
    {
        private static void Postfix(AgentAnimationTree __instance, Agent agent, AnimTreeDec dec)
        {
            try
            {
                bool hasDrill = agent is Human && dec != null && DrillAnimations.Installed
                    && dec.Actions.Keys.Any(k => k != null
                        && k.DecName.StartsWith(DrillAnimations.TypePrefix, StringComparison.Ordinal));
                Trees.AddOrUpdate(__instance, new TreeInfo { Agent = agent, HasDrill = hasDrill });
            }
            catch (Exception e)
            {
                Log.Warn("[drill-anim] tree not tracked: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(AgentAnimationTree), "UpdateParams")]
    internal static class PlayDrill
    {
        private static bool _failed;

        /// <summary>
        /// The prefix returns void, so Drive's result is discarded and the original UpdateParams
        /// always runs on the edited state. After one exception, _failed stops Drive on every tree
        /// for the rest of the session.
        /// </summary>
        private static void Prefix(AgentAnimationTree __instance, ref AnimStateData state)
        {
            try { Drive(__instance, ref state); }
            catch (Exception e)
            {
                _failed = true;
                Log.Warn("[drill-anim] trigger disabled this session: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static bool Drive(AgentAnimationTree __instance, ref AnimStateData state)
        {
            // The drill never overrides an action the game already requested, nor a downed or dead
            // body.
            if (_failed || state.ActionType != null || state.IsDowned || state.IsDead) return false;

            var drill = TacticalRuntime.Drill;
            if (drill == null || !drill.Running) return false;

            if (!Trees.TryGetValue(__instance, out var info) || !info.HasDrill
                || info.Agent is not Human h) return false;

            if (h.ActiveTask is not TaskWatch || h.Posture.IsChangingPosture || Facer.IsTurning(h))
                return false;

            var id = RankAndFileMod.IdOf(h);
            // The squared planar distance is compared with 1.0, so the soldier must stand within
            // one unit of his spot.
            if (!drill.TrySpot(id, out var spot) || TacticalRuntime.PosOf(h).PlanarDistanceSq(spot) > 1.0)
                return false;

            if (!drill.TryClip(id, out var clip, out var into, out var step)) return false;

            // The fire line drives aim and attack instead of an action. It returns true even
            // without a rifle, which then leaves the state unchanged.
            if (DrillChoreography.IsFireLine(clip))
            {
                if (TryDrillRifle(h, id, drill, out var fireTraining, out var fireReal))
                    FireLine(h, ref state, into, step, fireTraining, fireReal);
                return true;
            }

            var type = DrillAnimations.TypeOf(clip);
            // The clip needs both an installed action type and a loaded animation.
            if (type == null || !DrillAnimations.Clips.TryGetValue(clip, out var anim)) return false;

            bool socketed = DrillAnimations.HasSocket(clip);
            bool training = false;
            Weapon real = null;
            // A socketed clip with no usable rifle plays nothing at all.
            if (socketed && !TryDrillRifle(h, id, drill, out training, out real)) return true;

            state.ActionType = type;
            // Also stored as RifleState.Seek; TrySocket later clamps it to 0..1 and samples the
            // socket at that point.
            state.ActionTime = DrillChoreography.Seek(clip, into, anim.Length);
            // Non-socketed clips write no RifleState, so any rifle placement expires within two
            // frames.
            if (socketed)
                Rifles.AddOrUpdate(h, new RifleState
                {
                    Clip = clip,
                    Seek = state.ActionTime,
                    Frame = Godot.Engine.GetProcessFrames(),
                    Training = training,
                    Real = real
                });
            return true;
        }
    }

    [HarmonyPatch(typeof(RigNode), "GetCurrentAttachments")]
    internal static class RifleInHand
    {
        private static void Postfix(RigNode __instance, ref AttachmentData __result)
        {
            try
            {
                if (!TryRifle(__instance.TrackedAgent, out var st)) return;
                // With the training rifle, the shoulder slot is emptied so the real gun is not
                // also shown on the back.
                if (st.Training)
                {
                    __result.RightShoulderWeapon = null;
                    return;
                }

                var real = st.Real;
                // The real rifle moves to the hand only when the hand is empty. It is then cleared
                // from the shoulder so it does not appear twice.
                if (real == null || __result.HeldWeapon != null) return;
                __result.HeldWeapon = real;
                if (__result.RightShoulderWeapon == real)
                    __result.RightShoulderWeapon = null;
            }
            catch (Exception e)
            {
                Once("attach", "[drill-anim] rifle attach skipped: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(RigNode), "_Process")]
    internal static class PlaceRifle
    {
        // The rig's attachment container; the held piece sits under its "RightEquip/Container".
        private static readonly AccessTools.FieldRef<RigNode, Node3D> Attachments =
            AccessTools.FieldRefAccess<RigNode, Node3D>("attachmentContainer");

        // The socket bone resolved once per skeleton.
        private static readonly ConditionalWeakTable<Skeleton3D, object> BoneIdx = new();

        // The training rifle's render, one per rig, reused every frame.
        private static readonly ConditionalWeakTable<RigNode, MeshInstance3D> TrainingRenders = new();

        // The last volley count seen per rig, so each volley flashes and sounds once.
        private static readonly ConditionalWeakTable<RigNode, object> LastVolley = new();

        /// <summary>
        /// Read only so the training render can copy the body's render layers.
        /// </summary>
        private static readonly AccessTools.FieldRef<RigNode, MeshInstance3D[]> BodyRenders =
            AccessTools.FieldRefAccess<RigNode, MeshInstance3D[]>("bodyRenders");

        private static void Postfix(RigNode __instance)
        {
            try
            {
                bool holding = TryRifle(__instance.TrackedAgent, out var st);
                // Runs before the early return, so a training render is freed as soon as the drill
                // stops or switches to the real gun.
                if (!holding || !st.Training) DropTrainingRender(__instance);
                if (!holding) return;

                var container = Attachments(__instance)?.GetNodeOrNull<Node3D>("RightEquip/Container");
                var skeleton = __instance.Skeleton;
                if (container == null || skeleton == null) return;

                // The real rifle is taken as the container's last child, where the held weapon
                // from RifleInHand is expected to be.
                Node3D rifle = st.Training
                    ? TrainingRender(__instance, container)
                    : container.GetChildCount() > 0
                        ? container.GetChild(container.GetChildCount() - 1) as Node3D
                        : null;
                if (rifle == null) return;

                // Clips without a socket leave the rifle at the grip. Volley effects run only on
                // this path.
                if (!DrillAnimations.TrySocket(st.Clip, st.Seek, out var socket))
                {
                    rifle.Transform = Transform3D.Identity;
                    Volley(__instance, st, rifle);
                    return;
                }

                // The index is cached boxed per skeleton, -1 included, so both the lookup and the
                // warning happen once per skeleton.
                int bone = (int)BoneIdx.GetValue(skeleton, s =>
                {
                    int idx = s.FindBone("HandAttachment_R");
                    if (idx < 0) idx = s.FindBone("HandAttachment.R");
                    if (idx < 0)
                        Once("bone", "[drill-anim] no HandAttachment_R bone on the rig — rifle left at the grip");
                    return idx;
                });
                if (bone < 0) return;

                var hand = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(bone);
                // Converting hand times socket from world space into the container's local space
                // gives the rifle a world transform of hand times socket.
                rifle.Transform = container.GlobalTransform.AffineInverse() * hand * socket;
            }
            catch (Exception e)
            {
                Once("place", "[drill-anim] rifle placement skipped: " + e.Message);
            }
        }

        private static Node3D TrainingRender(RigNode rig, Node3D container)
        {
            // The cached render is reused only while it is still alive and still under this
            // container; otherwise a new one is built.
            if (TrainingRenders.TryGetValue(rig, out var render) && GodotObject.IsInstanceValid(render)
                && render.GetParent() == container)
                return render;

            render = TrainingRifle.MakeRender();
            if (render == null)
            {
                Once("render", "[drill-anim] training rifle has no mesh - nothing in the hand");
                return null;
            }

            var bodies = BodyRenders(rig);
            // The first body render's layers are copied so the rifle is drawn on the same
            // visibility layers as the body.
            if (bodies != null && bodies.Length != 0 && bodies[0] != null)
                render.Layers = bodies[0].Layers;
            container.AddChild(render);
            TrainingRenders.AddOrUpdate(rig, render);
            return render;
        }

        private static void DropTrainingRender(RigNode rig)
        {
            if (!TrainingRenders.TryGetValue(rig, out var render)) return;
            // The table entry is removed even if the node was already freed elsewhere.
            TrainingRenders.Remove(rig);
            if (GodotObject.IsInstanceValid(render))
                render.QueueFree();
        }

        private static void Volley(RigNode rig, RifleState st, Node3D rifle)
        {
            int last = LastVolley.TryGetValue(rig, out var prev) ? (int)prev : -1;
            // The table is updated on every call. For example, after volleys 2 and 3 the effect
            // plays once for 3, and going from -1 to 0 also plays.
            LastVolley.AddOrUpdate(rig, st.Volley);
            if (st.Volley < 0 || st.Volley == last) return;

            var wd = Look(st);
            var agent = rig.TrackedAgent;
            if (wd == null || agent?.Map == null) return;

            // The muzzle is offset in the rifle's local space, and only the first ranged attack's
            // sounds play.
            var muzzle = rifle.GlobalTransform.TranslatedLocal(wd.MuzzleOffset);
            agent.Map.VFXSpawnManager.SpawnVFX("MuzzleFlashVFX", muzzle);
            foreach (var attack in wd.Attacks)
            {
                if (attack is RangedAttackData ranged)
                {
                    ranged.FiringSound?.PlayAt(muzzle.Origin);
                    ranged.TailSound?.PlayAt(muzzle.Origin);
                    return;
                }
            }
        }
    }
}
