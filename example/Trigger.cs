// The `trigger TEXT` line: the mod reads its dev trigger file (log/dev_trigger.txt under its log
// folder, one command a line) every 120 game ticks; this writes TEXT there (" ; " separates
// commands) and runs game ticks until the mod has read it. The mod's log folder sits under the
// temp folder, which every game on this machine shares; so that no other running game reads this
// one's file, the first trigger moves this process's temp folder (TMPDIR) to a folder of its own.
using System;
using System.IO;
using Ascent.Worlds;

namespace Example
{
    public static class Trigger
    {
        public static string FilePath => Path.Combine(Path.GetTempPath(), "rankandfile", "dev_trigger.txt");
        static bool own;

        public static void Run(Session session, string text)
        {
            if (!own)
            {
                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raf-game-" + Environment.ProcessId)).FullName;
                Environment.SetEnvironmentVariable("TMPDIR", dir);
                own = true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, text.Replace(" ; ", "\n") + "\n");
            int n = 0;
            while (File.Exists(FilePath) && n++ < 240)
            {
                World.Active?.Tick();
                session.Tree.Step(World.TickSeconds);
            }
            Console.WriteLine(File.Exists(FilePath) ? "the mod did not read the trigger file" : $"trigger read after {n} tick(s), tick {World.Active?.Ticks}");
        }
    }
}
