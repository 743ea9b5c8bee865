// The start: does the host game's part (a small colony on the stand-in game, the mod loaded as
// the game's loader would), then answers typed lines from standard input until `quit`.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            StandIns.Parse(args);
            var session = new Session();
            session.Start();
            session.Run(Console.In);
            return 0;
        }
    }
}
