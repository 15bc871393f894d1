using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleRo.Tests
{
    /// <summary>
    /// A folder laid out as the build output, with a HOME of its own, where a test runs ZalleRo
    /// under mono and reads what the processes print; disposing it ends all that it started.
    /// </summary>
    sealed class Setup : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "zalleRo-" + Guid.NewGuid().ToString("N"));
        public readonly string Dir;
        public readonly string Home;
        readonly List<Tuple<DateTime, string>> _lines = new List<Tuple<DateTime, string>>();
        readonly HashSet<int> _used = new HashSet<int>();
        Process _last;

        public Setup(string dir = "app", params string[] leaveOut)
        {
            Dir = Path.Combine(Root, dir);
            Home = Path.Combine(Root, "home");
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"));
            var files = new[] { "ZalleRo.exe", "ZalleRo.Tests.exe", "RAATServer.exe", "ZalleRoHelper.exe", "icon.ico", "ZalleRo" };
            foreach (var f in files.Except(leaveOut))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(Dir, f));
        }

        public string Log(string app = "ZalleRo")
        {
            return File.ReadAllText(Path.Combine(Home, ".local/share", app, "log.txt"));
        }

        // Runs an exe of the folder as `mono EXE ARGS`; env holds NAME=VALUE pairs. From now on
        // WaitFor reads only what this process (and what it starts) prints.
        public Process Start(string exe, string args = "", params string[] env)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Root;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            foreach (var e in env)
                info.EnvironmentVariables[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
            lock (_lines)
                _used.UnionWith(Enumerable.Range(0, _lines.Count));
            _last = Process.Start(info);
            _last.OutputDataReceived += (s, e) =>
            {
                lock (_lines)
                {
                    if (e.Data != null && s == _last)
                        _lines.Add(Tuple.Create(DateTime.Now, e.Data));
                    Monitor.PulseAll(_lines);
                }
            };
            _last.BeginOutputReadLine();
            return _last;
        }

        /// <summary>
        /// Waits for the first line not yet waited for that holds text, and gives the time it came.
        /// </summary>
        public DateTime WaitFor(string text, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            lock (_lines)
                for (;;)
                {
                    for (int i = 0; i < _lines.Count; i++)
                        if (_lines[i].Item2.Contains(text) && _used.Add(i))
                            return _lines[i].Item1;
                    Assert.True(DateTime.Now < end, "No line holds '" + text + "' in:\n" + string.Join("\n", _lines.Select(l => l.Item2)));
                    Monitor.Wait(_lines, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero);
                }
        }

        public int Count(string text)
        {
            lock (_lines)
                return _lines.Count(l => l.Item2.Contains(text));
        }

        public void Send(string line)
        {
            _last.StandardInput.WriteLine(line);
        }

        // Whether a process whose command line holds this file of the folder runs; kill ends them.
        public bool Runs(string file, bool kill = false)
        {
            return Find(Path.Combine(Dir, file), kill);
        }

        static bool Find(string pattern, bool kill)
        {
            var p = Process.Start(kill ? "pkill" : "pgrep", (kill ? "-9 -f \"" : "-f \"") + pattern + "\"");
            p.WaitForExit();
            return p.ExitCode == 0;
        }

        public void Dispose()
        {
            while (Find(Root, true))
                Thread.Sleep(200);
            try
            {
                Directory.Delete(Root, true);
            }
            catch { }
        }
    }
}
