using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Ascent.Engine;

namespace RankAndFile;

/// <summary>
/// Plays the mod's own audio clips, shipped as Ogg files under <c>Assets/Sounds</c>: an
/// <see cref="AudioStreamPlayer3D"/> on the <c>SFX</c> bus, parented under the main node and
/// freed when the clip ends.
/// </summary>
internal static class ModSound
{
    private static readonly Dictionary<string, AudioStream> Cache = new(StringComparer.Ordinal);
    private static readonly Random Rng = new();

    /// <summary>Sound ids already written to the log — see <see cref="Played"/>.</summary>
    private static readonly HashSet<string> Heard = new(StringComparer.Ordinal);

    /// <summary>
    /// Writes one short line per sound id per session to a log file in the temp folder.
    /// </summary>
    internal static void Played(string mod, string id)
    {
        try
        {
            // A repeated id returns before any file write, so each id costs one line per session.
            lock (Heard) { if (!Heard.Add(id)) return; }
            // I/O failures fall to the empty catch, so a failed log write never reaches the
            // caller.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashforge_sounds.log"),
                $"{DateTime.Now:HH:mm:ss} {mod} {id}{System.Environment.NewLine}");
        }
        catch { }
    }

    private static string Dir
    {
        get
        {
            try
            {
                string asm = Path.GetDirectoryName(typeof(ModSound).Assembly.Location);
                // The sounds folder sits beside the assembly's folder (Assets/Sounds next to bin
                // for bin/Raf.dll), else beside the assembly itself, as ModAssetsDir looks.
                string up = string.IsNullOrEmpty(asm) ? "" : Path.GetFullPath(Path.Combine(asm, "..", "Assets", "Sounds"));
                return up.Length == 0 || Directory.Exists(up) ? up : Path.Combine(asm, "Assets", "Sounds");
            }
            catch { return ""; }
        }
    }

    private static AudioStream Get(string id)
    {
        // Failed loads are cached as null, so a missing or broken clip is tried once per session,
        // not on every shot.
        if (Cache.TryGetValue(id, out var s)) return s;
        try
        {
            string f = Path.Combine(Dir, id + ".ogg");
            var ov = File.Exists(f) ? AudioStreamOggVorbis.LoadFromFile(f) : null;
            // Without Loop off the clip would never finish, and the player would never be freed.
            if (ov != null) ov.Loop = false;
            s = ov;
        }
        catch { s = null; }
        Cache[id] = s;
        return s;
    }

    /// <summary>
    /// One clip at a point, on the SFX bus, freed when it ends. Several takes may be given;
    /// one is drawn at random.
    /// </summary>
    internal static void Shot(Vector3 at, float volume, params string[] takes)
    {
        try
        {
            if (takes.Length == 0) return;
            var parent = GameRoot.MainNode;
            if (parent is null) return;
            // Next(n) returns 0..n-1, so every take is equally likely.
            string id = takes[Rng.Next(takes.Length)];
            var stream = Get(id);
            if (stream is null) return;
            Played("RaF", id);
            var a = new AudioStreamPlayer3D
            {
                Stream = stream,
                Bus = "SFX",
                UnitSize = 3f,
                MaxDistance = 30f,
                VolumeDb = Mathf.LinearToDb(Math.Max(0.01f, volume)),
            };
            parent.AddChild(a);
            // The global position is set after AddChild, because a global transform needs the node
            // in the tree.
            a.GlobalPosition = at;
            // Finished frees the player, so each shot leaves no node behind.
            a.Finished += a.QueueFree;
            a.Play();
        }
        catch { }
    }
}
