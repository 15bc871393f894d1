using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Base
{
    public enum RAATStartStatus
    {
        Connected,
        Started,
    }

    public static class RAATServer
    {
        /// <summary>
        /// Attaches to a running RAATServer, or starts one from path, then waits until it ends. The
        /// process is handed out before the wait, so the caller can kill it meanwhile.
        /// </summary>
        public static void ConnectOrStartAndWaitForExit(string path, string args, Action<RAATStartStatus> status, out ChildProcess process)
        {
            var running = Process.GetProcesses().FirstOrDefault(IsRAATServer);
            if (running != null)
            {
                process = new ChildProcess(running);
                status(RAATStartStatus.Connected);
            }
            else
            {
                process = new ChildProcess();
                process.StartInfo.FileName = path;
                process.StartInfo.Arguments = args;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.EnableProcessReaper = true;
                process.Start();
                status(RAATStartStatus.Started);
            }
            process.WaitForExit();
        }

        // Under Mono a managed program's process is mono itself, with the exe as first argument.
        static bool IsRAATServer(Process p)
        {
            if (p.ProcessName == "RAATServer")
                return true;
            try
            {
                var argv = File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0');
                return argv.Length > 1 && p.ProcessName.StartsWith("mono") && Path.GetFileName(argv[1]) == "RAATServer.exe";
            }
            catch
            {
                return false;
            }
        }
    }
}
