using System;
using System.IO;
using System.Reflection;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RankAndFile.Tests;

/// The mod booted once per test run the way the example boots it (the loader patches the game
/// with Harmony at Init, so a second boot in one process would patch twice). Tests drive it with
/// the example's own lines and read what was printed.
public static class Game
{
    static Session? session;
    static string boot = "";
    static string startSave = "";
    // Whether the start's colonist card reads the decorations book the awards write.
    static bool decorTied;
    static PropertyInfo Decor => typeof(RankAndFileMod).GetProperty("Decor", BindingFlags.NonPublic | BindingFlags.Static)!;

    public static Session Session
    {
        get
        {
            if (session == null)
            {
                Godot.OS.UserDataDir = Path.Combine(Path.GetTempPath(), "raf-tests-" + Environment.ProcessId);
                var s = new Session();
                boot = Capture(() => s.Start());
                startSave = Path.Combine(Godot.OS.UserDataDir, "start.xml");
                Capture(() => s.Handle("save " + startSave));
                session = s;
                decorTied = ReferenceEquals(Decor.GetValue(null), typeof(RankAndFileMod).GetField("_decor", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(RecordsDev.Mod));
            }
            return session;
        }
    }

    /// Puts the game back as the start left it, through the game's own load of the save written
    /// right after the boot (the colony, and every record of the mod through its save slots),
    /// then runs the 120 ticks in which the colonist bar is first built. What the mod keeps in memory
    /// through a load is put back as the start had it: its count of the session's raids (each raid
    /// lands a few tiles along the edge from the last, so every test's first raid lands where the
    /// start's would) and its per-squad contact answers, stamped by the game clock that the load
    /// turns back (an answer from a later time would be reused for a new squad of the same id),
    /// and the card's decorations book, which a load ties to the live one, apart if the start had it so.
    public static void Fresh()
    {
        var mod = RecordsDev.Mod;
        mod.GetType().GetField("_raidsSpawned", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(mod, 0);
        ((System.Collections.IDictionary)mod.GetType().Assembly.GetType("RankAndFile.TacticalRuntime")!
            .GetField("_contactAsked", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        Run("load " + startSave);
        if (!decorTied) Decor.SetValue(null, new DecorationBook());
        Run("tick 120");
    }

    /// What the start printed (the loader's and Init's lines).
    public static string BootLog { get { _ = Session; return boot; } }

    /// Runs the example's lines and returns what they printed.
    public static string Run(params string[] lines)
    {
        var s = Session;
        return Capture(() => { foreach (var l in lines) s.Handle(l); });
    }

    static string Capture(Action act)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { act(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }
}
