// The `trigger TEXT` line: the mod reads its dev trigger file (log/dev_trigger.txt under its log
// folder, one command a line) every 120 game ticks; this writes TEXT there (" ; " separates
// commands) and runs game ticks until the mod has read it.
using System;
using System.IO;
using Ascent.Worlds;

namespace Example
{
    public static class Trigger
    {
        public static string FilePath => Path.Combine(Path.GetTempPath(), "rankandfile", "dev_trigger.txt");

        public static void Run(Session session, string text)
        {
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
