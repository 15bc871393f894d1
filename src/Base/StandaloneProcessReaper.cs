/*
 * Keeps a locked list of processes, filled by ChildProcess.Start when EnableProcessReaper is set
 * and emptied by ChildProcess.Dispose, and kills what is left when the domain exits or an
 * exception goes unhandled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Base
{
    /// <summary>
    /// Kills, when this program exits, every child handed to it that still runs.
    /// </summary>
    public class StandaloneProcessReaper
    {
        readonly List<Process> _children = new List<Process>();

        public StandaloneProcessReaper()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => KillAll();
            AppDomain.CurrentDomain.UnhandledException += (s, e) => KillAll();
        }

        public void Add(Process p)
        {
            lock (_children)
                _children.Add(p);
        }

        public void Remove(Process p)
        {
            lock (_children)
                _children.Remove(p);
        }

        void KillAll()
        {
            lock (_children)
            {
                foreach (var p in _children)
                {
                    try
                    {
                        // Killing a process that already ended throws; the empty catch lets the
                        // loop go on to the rest.
                        p.Kill();
                    }
                    catch { }
                }
            }
        }
    }
}
