/*
 * Formats each message as a level-tagged line, prints it to the console, then appends it to a log
 * file in a temp-folder subdirectory, swallowing every failure so logging never throws into
 * callers.
 */
using System;
using System.IO;

namespace RankAndFile;

internal static class Log
{
    static readonly object Gate = new();

    public static void Info(string msg) => Write("INFO", msg, null);
    public static void Warn(string msg) => Write("WARN", msg, null);
    public static void Error(string msg, Exception ex = null) => Write("ERROR", msg, ex);

    internal static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rankandfile");
        // Runs on every call and does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    static void Write(string level, string msg, Exception ex)
    {
        var line = "[" + level + "] " + msg + (ex == null ? "" : " :: " + ex);
        try { Console.WriteLine("RankAndFile " + line); } catch { }
        try
        {
            // Serialises appends across threads in this process.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(Dir(), "rankandfile.log"), line + Environment.NewLine);
            }
        }
        catch { }
    }
}
