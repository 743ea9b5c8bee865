using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ascent.Entities;
using Dec;
using Godot;

namespace RankAndFile;

/// <summary>
/// The drill book's clips: recorded animations turned into ordinary <see cref="Animation"/>
/// resources, one per clip, and installed into the Humanoid tree's library, each under the
/// <c>ActionAnimType</c> dec named <c>RankAndFile_Drill_</c> + the clip's file name, so the
/// tree plays them through the existing action request path.
///
/// File format (<c>.rafanim</c>):
/// <code>
///   magic   "RAFANIM1"        (8 bytes, ASCII)
///   version int32             (1 = plain, 2 = plain + rifle-socket section)
///   fps     float32
///   frames  int32             (≥ 2)
///   bones   int32             (≥ 1)
///   per bone: UTF-8 length (uint16) + name bytes
///   frames × hips position (float32 x3)
///   frames × bones × rotation quaternion (float32 x4, x y z w)
///   version 2 only: frames × rifle-socket transform
///     (float32 position x3, rotation quaternion x4, normalized on read)
/// </code>
/// The library resource is named <c>RaFDrill_</c> + the clip's file name.
/// </summary>
public static class DrillAnimations
{
    public const string Extension = ".rafanim";
    public const string ResourcePrefix = "RaFDrill_";

    private const string Magic = "RAFANIM1";

    private static readonly Dictionary<string, Animation> clips =
        new(StringComparer.OrdinalIgnoreCase);

    // Clips that ship a rifle-socket section, in the clip's own normalized time — the
    // mod holds its long gun there.
    private static readonly Dictionary<string, Transform3D[]> sockets =
        new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyDictionary<string, Animation> Clips => clips;

    public static int LoadAll(string dir, Action<string> log)
    {
        // Both tables are emptied first, even when the folder is missing, so clips from an earlier
        // load never linger.
        clips.Clear();
        sockets.Clear();
        if (dir == null || !Directory.Exists(dir))
        {
            log?.Invoke("[drill-anim] no clip folder: " + (dir ?? "(null)"));
            return 0;
        }

        // Clip names compare case-insensitively, so files differing only in case share one entry.
        foreach (var file in Directory.GetFiles(dir, "*" + Extension))
        {
            var clipName = Path.GetFileNameWithoutExtension(file);
            try
            {
                // Read throws before returning, so a bad file adds neither a clip nor a socket.
                clips[clipName] = Read(file, ResourcePrefix + clipName, out var socket);
                if (socket != null)
                    sockets[clipName] = socket;
            }
            catch (Exception e)
            {
                log?.Invoke("[drill-anim] skipped " + clipName + ": " + e.Message);
            }
        }

        log?.Invoke("[drill-anim] " + clips.Count + " clip(s) from " + dir);
        return clips.Count;
    }

    public static Animation Read(string path, string resourceName, out Transform3D[] socket)
    {
        socket = null;
        using var r = new BinaryReader(File.OpenRead(path));
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != Magic)
            throw new InvalidDataException("not a .rafanim file");

        int version = r.ReadInt32();
        if (version != 1 && version != 2)
            throw new InvalidDataException("unsupported version " + version);
        var fps = r.ReadSingle();
        var frames = r.ReadInt32();
        var bones = r.ReadInt32();
        // A 31-frame clip at 30 fps has Length 30/30 = 1.0 s, and its last key sits at exactly 1.0
        // s.
        if (frames < 2 || bones < 1 || fps <= 0f)
            throw new InvalidDataException("empty clip");

        var names = new string[bones];
        for (int b = 0; b < bones; b++)
            names[b] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));

        var anim = new Animation
        {
            ResourceName = resourceName,
            Length = (frames - 1) / fps,
            Step = 1f / fps
        };

        int rootTrack = anim.AddTrack(Animation.TrackType.Position3D);
        // Only the hips get a position track; every other bone is rotation-only.
        anim.TrackSetPath(rootTrack, "HumanRig/Skeleton3D:DEF-Hips");
        for (int f = 0; f < frames; f++)
            anim.PositionTrackInsertKey(rootTrack, f / fps,
                new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));

        var tracks = new int[bones];
        for (int b = 0; b < bones; b++)
        {
            tracks[b] = anim.AddTrack(Animation.TrackType.Rotation3D);
            anim.TrackSetPath(tracks[b], "HumanRig/Skeleton3D:" + names[b]);
        }
        // Loop order must match the file: frame-major, with all bones of one frame before the
        // next.
        for (int f = 0; f < frames; f++)
            for (int b = 0; b < bones; b++)
                anim.RotationTrackInsertKey(tracks[b], f / fps,
                    new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));

        if (version == 2)
        {
            // Every frame must be in the file — a short read fails here, never half-applies.
            socket = new Transform3D[frames];
            for (int f = 0; f < frames; f++)
            {
                var origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var basis = new Quaternion(
                    r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())
                    .Normalized();
                socket[f] = new Transform3D(new Basis(basis), origin);
            }
        }

        return anim;
    }

    public static bool HasSocket(string clip) => clip != null && sockets.ContainsKey(clip);

    /// <summary>
    /// Samples the clip's rifle socket at the given normalized time, blending between the
    /// two neighbouring frames.
    /// </summary>
    public static bool TrySocket(string clip, float seek, out Transform3D t)
    {
        t = Transform3D.Identity;
        if (clip == null || !sockets.TryGetValue(clip, out var frames)
            || frames.Length == 0) return false;

        // Seek is a fraction of the clip, not seconds. With 5 frames, seek 0.6 gives seekF 2.4, i0
        // 2, i1 3 and alpha 0.4. Seek 1 gives i0 = i1 = 4 and alpha 0.
        var seekF = Math.Clamp(seek, 0f, 1f) * (frames.Length - 1);
        int i0 = Math.Min((int)seekF, frames.Length - 1);
        int i1 = Math.Min(i0 + 1, frames.Length - 1);
        float alpha = seekF - i0;

        t = new Transform3D(
            new Basis(frames[i0].Basis.GetRotationQuaternion()
                .Slerp(frames[i1].Basis.GetRotationQuaternion(), alpha)),
            frames[i0].Origin.Lerp(frames[i1].Origin, alpha));
        return true;
    }

    /// <summary>
    /// The action type installed for each drill clip's name.
    /// </summary>
    private static readonly Dictionary<string, ActionAnimType> types =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool Installed { get; private set; }

    public static ActionAnimType TypeOf(string clip) =>
        clip != null && types.TryGetValue(clip, out var t) ? t : null;

    public static void InstallAll(AnimTreeDec dec, Action<string> log)
    {
        // PostLoad runs for every tree dec. Other trees return before types is cleared, so they
        // never wipe the Humanoid install.
        if (dec == null || dec.DecName != TreeDecName) return;

        types.Clear();
        // Reset so a reload with no matching decs reports nothing installed.
        Installed = false;
        var missing = new List<string>();
        foreach (var kv in clips)
        {
            // No such dec ⇒ nothing dec-driven can ever request this clip, and
            // installing it would just be dead weight in a library nobody reads.
            var t = Database<ActionAnimType>.Get(TypePrefix + kv.Key);
            if (t == null) { missing.Add(kv.Key); continue; }
            Install(dec, t, kv.Value);
            types[kv.Key] = t;
        }

        Installed = types.Count > 0;
        log?.Invoke("[drill-anim] " + types.Count + " clip(s) in the Humanoid tree" +
            (missing.Count > 0
                ? "; no ActionAnimType dec for: " + string.Join(", ", missing)
                : ""));
    }

    public const string TypePrefix = "RankAndFile_Drill_";
    public const string TreeDecName = "Humanoid";

    /// <summary>
    /// Maps the action type to the clip in the tree dec and (re)adds the clip to the
    /// tree's animation library.
    /// </summary>
    public static void Install(AnimTreeDec dec, ActionAnimType type, Animation anim)
    {
        if (dec == null || type == null || anim == null) return;
        dec.Actions[type] = anim;
        // Removed first so a reload leaves just the new resource under that name.
        if (dec.AnimLibrary.HasAnimation(anim.ResourceName))
            dec.AnimLibrary.RemoveAnimation(anim.ResourceName);
        dec.AnimLibrary.AddAnimation(anim.ResourceName, anim);
    }
}
