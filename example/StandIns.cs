// The other mods the start loads beside Rank and File: plain replacements under stubs/ (the
// combat core, mental states, social ties, captives), each its own mod assembly. Any of them can
// be left out so the mod's paths for an absent mod run: `--without MindMod,Chains` (or `--without
// all`) on the command line, or RAF_WITHOUT=MindMod,Chains in the environment (`--no-core` and
// RAF_NO_CORE=1 leave out CoreMod).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
    public static class StandIns
    {
        /// <summary>The stand-in mods' assembly names, in load order (all before the mod).</summary>
        public static readonly string[] Names = { "CoreMod", "MindMod", "TiesMod", "Chains" };

        /// <summary>The stand-ins left out of this start.</summary>
        public static readonly HashSet<string> Without = new(StringComparer.OrdinalIgnoreCase);

        static StandIns()
        {
            Leave(Environment.GetEnvironmentVariable("RAF_WITHOUT"));
            if (Environment.GetEnvironmentVariable("RAF_NO_CORE") == "1") Without.Add("CoreMod");
        }

        /// <summary>Reads `--without A,B` and `--no-core` from the program's arguments.</summary>
        public static void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--no-core") Without.Add("CoreMod");
                else if (args[i] == "--without" && i + 1 < args.Length) Leave(args[++i]);
                else if (args[i].StartsWith("--without=", StringComparison.Ordinal)) Leave(args[i]["--without=".Length..]);
            }
        }

        static void Leave(string list)
        {
            foreach (var n in (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (n.Equals("all", StringComparison.OrdinalIgnoreCase)) Without.UnionWith(Names);
                else if (Names.Contains(n, StringComparer.OrdinalIgnoreCase)) Without.Add(n);
                else Console.WriteLine("[example] --without: no stand-in named " + n + " (" + string.Join(", ", Names) + ")");
        }

        public static bool Loads(string name) => !Without.Contains(name);
    }
}
