using System;
using System.Diagnostics;
using System.Threading;

namespace Base
{
    /// <summary>
    /// A helper process of this program: one it starts, or one already running that it attaches to.
    /// </summary>
    public class ChildProcess : IDisposable
    {
        public class Info
        {
            public string FileName;
            public string Arguments;
            public bool UseShellExecute;
            public bool CreateNoWindow;
            // When set, the process is handed to ProcessReaper on start.
            public bool EnableProcessReaper;
        }

        public static StandaloneProcessReaper ProcessReaper;

        public readonly Info StartInfo = new Info();
        Process _process;

        public ChildProcess()
        {
        }

        internal ChildProcess(Process running)
        {
            _process = running;
        }

        public void Start()
        {
            _process = Process.Start(new ProcessStartInfo(StartInfo.FileName, StartInfo.Arguments)
            {
                UseShellExecute = StartInfo.UseShellExecute,
                CreateNoWindow = StartInfo.CreateNoWindow,
            });
            if (StartInfo.EnableProcessReaper && ProcessReaper != null)
                ProcessReaper.Add(_process);
        }

        public void WaitForExit()
        {
            _process.WaitForExit();
            // Mono returns at once for a process that it did not start, so that one is polled.
            while (!_process.HasExited)
                Thread.Sleep(500);
        }

        public void Kill()
        {
            _process.Kill();
        }

        public void Dispose()
        {
            if (ProcessReaper != null)
                ProcessReaper.Remove(_process);
            _process.Dispose();
        }
    }
}
