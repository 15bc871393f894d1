/*
 * Turns messages into timestamped lines that Log.Write appends, under one lock, to log.txt in a
 * per-instance folder of local application data. Lines are echoed to the console only when the
 * switches that DebugBits.Init reads were given; until Init runs both switches are false, so lines
 * go only to the file.
 */
using System;
using System.IO;

namespace Base
{
    public static class Debug
    {
        public static bool IsLogToConsole;
        public static bool IsColorConsole;

        public static void WriteInfo(string msg)
        {
            Log.Write("INFO", ConsoleColor.Gray, msg);
        }
    }

    public static class DebugBits
    {
        // Reads the logging switches from this process's command line.
        public static void Init()
        {
            var args = Environment.GetCommandLineArgs();
            // IndexOf returns -1 when a switch is absent, and index 0 holds the program's own
            // path, so only a later argument turns a switch on.
            Debug.IsLogToConsole = Array.IndexOf(args, "-logtoconsole") > 0;
            Debug.IsColorConsole = Array.IndexOf(args, "-colorconsole") > 0;
        }
    }

    public static class Log
    {
        static readonly object s_lock = new object();

        public static void WriteError(string msg)
        {
            Write("ERROR", ConsoleColor.Red, msg);
        }

        public static void WriteWarning(string format, params object[] args)
        {
            Write("WARNING", ConsoleColor.Yellow, string.Format(format, args));
        }

        // One line a message, appended to the log file in the user's local application data, and
        // to the console when asked for.
        internal static void Write(string level, ConsoleColor color, string msg)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, msg);
            // The lock keeps each line whole and each colour change paired with its reset when
            // threads log at once.
            lock (s_lock)
            {
                // With -app=Kitchen the folder name gains "_Kitchen", so instances started under
                // different names keep separate logs.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Utils.AppName + Utils.AppNameModifier);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "log.txt"), line + Environment.NewLine);
                if (!Debug.IsLogToConsole)
                    return;
                if (Debug.IsColorConsole)
                    Console.ForegroundColor = color;
                Console.WriteLine(line);
                if (Debug.IsColorConsole)
                    Console.ResetColor();
            }
        }
    }
}
