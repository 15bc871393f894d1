using System;
using System.IO;
using System.Linq;

namespace Base
{
    public static class Utils
    {
        // Until SetApplicationName is called, the name and title are those of the running exe.
        public static string AppName = Path.GetFileNameWithoutExtension(ApplicationStartupExePath);
        public static string AppTitle = AppName;

        // "_NAME" when started with -app=NAME, else empty; it sets instances apart (lock, log folder).
        public static readonly string AppNameModifier = Environment.GetCommandLineArgs()
            .Where(a => a.StartsWith("-app=")).Select(a => "_" + a.Substring(5)).LastOrDefault() ?? "";

        public static void SetApplicationName(string name, string title)
        {
            AppName = name;
            AppTitle = title;
        }

        // This assembly is the program, whichever process loaded it.
        public static string ApplicationStartupExePath
        {
            get { return typeof(Utils).Assembly.Location; }
        }

        public static string ApplicationStartupPath
        {
            get { return Path.GetDirectoryName(ApplicationStartupExePath); }
        }

        /// <summary>
        /// Full path of a file shipped in the program's folder; null when it is not there, unless
        /// required, which throws instead.
        /// </summary>
        public static string PathForResource(string name, bool required)
        {
            var path = Path.Combine(ApplicationStartupPath, name);
            if (File.Exists(path))
                return path;
            if (required)
                throw new FileNotFoundException("Missing resource", path);
            return null;
        }

        public static void Exit(int code)
        {
            Environment.Exit(code);
        }
    }
}
