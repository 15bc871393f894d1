using System;
using System.Diagnostics;
using System.Linq;

namespace Base
{
    public static class Restart
    {
        /// <summary>
        /// Starts this program again with this process's arguments; the new instance takes over
        /// once this one has exited (see App.GetAppLock).
        /// </summary>
        public static void RestartAppAfterShutdown()
        {
            var args = Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"");
            Process.Start(new ProcessStartInfo(Utils.ApplicationStartupExePath, string.Join(" ", args)) { UseShellExecute = false });
        }
    }
}
