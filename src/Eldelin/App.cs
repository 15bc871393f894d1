/*
 * Runs a Windows tray application that keeps two helper executables alive and shows their state in
 * the tray menu. Main takes a machine-wide named-event lock, builds the tray UI, then starts a
 * background thread and the WinForms message loop. That thread first applies any pending "_new"
 * executables, then queues one endless worker per child process. Each worker marks its slot good
 * when the child is up, and on exit kills and clears it, checks for updates and retries after a
 * delay. All status text goes through InvokeOnMainThread so menu items are only touched on the UI
 * thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using Microsoft.Win32;

using Base;
using Debug = Base.Debug;

namespace Eldelin
{
    public class App
    {
        /// <summary>
        /// Pause after a child exits before the worker loop starts it again; 2 gives a 2000 ms
        /// sleep in the done action.
        /// </summary>
        const int RESTART_DELAY_SECONDS = 2;

        /// <summary>
        /// Sizes both _p and the per-slot good flags; slot 0 is the RAATServer worker and slot 1
        /// the ZalleRoHelper worker.
        /// </summary>
        const int PROCESS_COUNT = 2;

        /// <summary>
        /// Kept in a static field so the named event stays open, and the single-instance lock held,
        /// for the life of the process.
        /// </summary>
        static EventWaitHandle s_event;

        /// <summary>
        /// Set by the constructor to the most recently built App.
        /// </summary>
        public static App Instance;
        string[] _argv;

        // UI.
        MyForm _win;
        /// <summary>
        /// Tray icon and its menu; both are disposed by GuiQuit before any exit path.
        /// </summary>
        NotifyIcon _systrayicon;
        ContextMenu _systraymenu;
        /// <summary>
        /// First, disabled menu entry whose text SetStatus rewrites.
        /// </summary>
        MenuItem _statusitem;
        MenuItem _launchitem;

        public class MyForm : System.Windows.Forms.Form
        {
            /// <summary>
            /// Reading Handle forces the window handle to exist, which BeginInvoke in
            /// InvokeOnMainThread needs before background threads post to it.
            /// </summary>
            public MyForm()
            {
                IntPtr h = Handle; // Just force creation.
            }
        }

        [STAThread]
        public static void Main(string[] argv)
        {
            // The order matters: the instance lock is taken before any UI or child process, and
            // the reaper is set before any ChildProcess starts.
            Utils.SetApplicationName("ZalleRo", "ZalleRo");
            GetAppLock();

            ChildProcess.ProcessReaper = new StandaloneProcessReaper();

            DebugBits.Init();

            // Visual styles are enabled before the App constructor creates its form and menus.
            GuiSystemInit();
            GuiSystemRun(new App(argv), argv);
        }

        /// <summary>
        /// Live child process per slot, or null when none is running; written by the worker threads
        /// and read by both quit actions.
        /// </summary>
        ChildProcess[] _p = new ChildProcess[PROCESS_COUNT];

        public App(string[] argv)
        {
            _argv = argv;
            Instance = this;
            GuiInit();
        }

        /// <summary>
        /// Runs on the UI thread before Application.Run, so the background thread's BeginInvoke
        /// calls queue up and run once the message loop starts.
        /// </summary>
        void Init()
        {
            new Thread(goer) { IsBackground = true }.Start();
        }

        void goer()
        {
            // Pending updates are applied before anything starts; a successful swap quits and
            // relaunches without launching children.
            if (UpdateExists())
            {
                ActionQuitForRelaunch();
                return;
            }

            var lockobj = new object();
            // One flag per slot; both are read and written only inside lockobj so the two workers
            // never update status at once.
            var allgood = new bool[PROCESS_COUNT];

            // Set main UI status.
            InvokeOnMainThread(() =>
            {
                SetStatus("Initializing");
            });

            // Function for displaying status.
            var status = new Action(() => {
                // Builds one character per slot, 'o' for good and '.' for not, e.g. slot 0 up and
                // slot 1 down gives "Not Running (o.)".
                string s = "";
                for (int n = 0; n < allgood.Length; n++)
                {
                    if (!allgood[n])
                        s = s + '.';
                    else
                        s = s + 'o';
                }
                if (allgood.All(x => x))
                {
                    InvokeOnMainThread(() =>
                    {
                        SetStatus("Running");
                    });
                }
                else
                {
                    InvokeOnMainThread(() =>
                    {
                        SetStatus(string.Format("Not Running ({0})", s));
                    });
                }
            });

            // Called when a worker's child ends: clears the slot's flag, kills and disposes the
            // process with errors ignored, nulls the slot, and relaunches if an update file
            // appeared.
            var done = new Action<int>((w) =>
            {
                lock (lockobj)
                {
                    allgood[w] = false;
                    status();
                    if (_p[w] != null)
                    {
                        try
                        {
                            _p[w].Kill();
                        }
                        catch { }
                        try
                        {
                            _p[w].Dispose();
                        }
                        catch { }
                        _p[w] = null;
                    }

                    if (UpdateExists())
                        ActionQuitForRelaunch();
                }
                // The delay sleeps outside the lock so the other worker can still report its state
                // meanwhile.
                Thread.Sleep(RESTART_DELAY_SECONDS * 1000);
            });

            // Marks a slot running and refreshes the status text under the same lock as done.
            var good = new Action<int>((w) =>
            {
                lock (lockobj)
                {
                    allgood[w] = true;
                    status();
                }
            });

            // Start RAATServer in a process.

            var paths = new[]{FindRAATServer(),FindZalleRoHelper()};
            // Either missing executable stops setup here with a status message, and no worker is
            // started.
            if (paths[0] == null)
            {
                // Can't happen.
                // Maybe a corrupt build/distro?
                InvokeOnMainThread(() =>
                {
                    SetStatus("Corrupt Build (1)");
                });
                return;
            }

            if (paths[1] == null)
            {
                // Can't happen.
                // Maybe a corrupt build/distro?
                InvokeOnMainThread(() =>
                {
                    SetStatus("Corrupt Build (2)");
                });
                return;
            }

            // This one is special because the process lives on the
            // RAATServer to manage.

            ThreadPool.QueueUserWorkItem((a) =>
            {
                // Endless loop: any exception from the connect/start call is swallowed and the
                // slot goes through done, then the loop tries again.
                for (;;)
                {
                    int w = 0;
                    try
                    {
                        // The callback marks slot 0 good when the server was either reached or
                        // started; any other status leaves it not good, and the process handle
                        // comes back through _p[0].
                        RAATServer.ConnectOrStartAndWaitForExit(paths[w], string.Join(" ", _argv).Trim(), (s) =>
                        {
                            if (s == RAATStartStatus.Connected)
                                good(w);
                            else if (s == RAATStartStatus.Started)
                                good(w);
                        },out _p[w]);
                    }
                    catch { }
                    done(w);
                }
            });

            // This one is straightforward because we just need the process
            // to remain running.

            ThreadPool.QueueUserWorkItem((a) =>
            {
                for (;;)
                {
                    int w = 1;
                    try
                    {
                        // A fresh ChildProcess is made on every pass, since done disposes and
                        // nulls the previous one.
                        var pr = _p[w] = new ChildProcess();

                        pr.StartInfo.FileName = paths[w];
                        var arg = string.Join(" ", _argv).Trim();
                        // Substring(1) drops the modifier's first character, so a modifier of
                        // "_beta" would append " -app=beta".
                        if (!string.IsNullOrEmpty(Utils.AppNameModifier))
                            arg += " -app=" + Utils.AppNameModifier.Substring(1);
                        // Console logging flags are passed on to the child so it logs the same way
                        // as this process.
                        if (Debug.IsLogToConsole || Debug.IsColorConsole)
                        {
                            if (Debug.IsLogToConsole)
                                arg += " -logtoconsole";
                            if (Debug.IsColorConsole)
                                arg += " -colorconsole";
                        }
                        pr.StartInfo.Arguments = arg;
                        pr.StartInfo.UseShellExecute = false;
                        pr.StartInfo.CreateNoWindow = true;
                        pr.StartInfo.EnableProcessReaper = true;

                        Debug.WriteInfo("Starting " + paths[w]);
                        pr.Start();

                        // Consider it good.
                        good(w);

                        // Blocks this pool thread until the child exits, then done handles cleanup
                        // and the delay.
                        pr.WaitForExit();
                    }
                    catch { }
                    done(w);
                }
            });
        }

        /// <summary>
        /// Kills every live child, ignoring failures, removes the tray icon, then exits with code
        /// 0.
        /// </summary>
        public void ActionQuit()
        {
            for (int n = 0; n < _p.Length; n++)
            {
                if (_p[n] != null)
                {
                    try
                    {
                        _p[n].Kill();
                    }
                    catch { }
                }
            }

            GuiQuit();
            Utils.Exit(0);
        }

        /// <summary>
        /// Same teardown as ActionQuit, but asks Restart to relaunch the app after shutdown before
        /// exiting.
        /// </summary>
        void ActionQuitForRelaunch()
        {
            for (int n = 0; n < _p.Length; n++)
            {
                if (_p[n] != null)
                {
                    try
                    {
                        _p[n].Kill();
                    }
                    catch { }
                }
            }

            GuiQuit();
            Restart.RestartAppAfterShutdown();
            Utils.Exit(0);
        }

        /// <summary>
        /// The loop body runs 49 times, since retries is decremented before each test, with a 100
        /// ms pause between tries, so about 4.9 seconds of waiting before giving up.
        /// </summary>
        static void GetAppLock()
        {
            int retries = 50;

            while (--retries != 0)
            {
                bool created;
                // Whichever process first creates this name holds the lock; the modifier suffix
                // gives each app variant its own lock.
                s_event = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\ZalleRo#Startup" + Utils.AppNameModifier, out created);
                if (created)
                    return;
                // Another instance owns the name, so this handle is released before retrying,
                // letting a closing instance free it.
                s_event.Dispose();
                Thread.Sleep(100);
            }

            Log.WriteError("Failed to acquire exclusive lock");
            // Exits with code 10 when the lock could not be taken.
            Utils.Exit(10);
        }

        /// <summary>
        /// Writes to a menu item, so callers on other threads must go through InvokeOnMainThread.
        /// </summary>
        public void SetStatus(string msg)
        {
            _statusitem.Text = "ZalleRo Status: " + msg;
        }

        /// <summary>
        /// Looks for the bundled executable first, then a debug build three directories above the
        /// startup path; returns null when neither file exists.
        /// </summary>
        string FindRAATServer()
        {
            var path = Utils.PathForResource("RAATServer.exe", false);
            if (!File.Exists(path))
                path = Path.Combine(Utils.ApplicationStartupPath, "../../../RAATServer/bin/debug/RAATServer.exe");
            if (!File.Exists(path))
                path = null;
            return path;
        }

        /// <summary>
        /// Same search order as FindRAATServer, for the helper executable.
        /// </summary>
        string FindZalleRoHelper()
        {
            var path = Utils.PathForResource("ZalleRoHelper.exe", false);
            if (!File.Exists(path))
                path = Path.Combine(Utils.ApplicationStartupPath, "../../../ZalleRoHelper/bin/debug/ZalleRoHelper.exe");
            if (!File.Exists(path))
                path = null;
            return path;
        }

        string GetExtraArgs()
        {
            return "";
        }

        /// <summary>
        /// For each file the order is: delete _old, rename the current file to _old, then move _new
        /// into place. If any step throws, the method returns at once, true if an earlier file was
        /// already swapped, and swaps that already succeeded remain in place.
        /// </summary>
        bool UpdateExists()
        {
            bool changed = false;
            var path = Path.Combine(Utils.ApplicationStartupPath, "ZalleRo.exe");
            if (File.Exists(path + "_new"))
            {
                try
                {
                    File.Delete(path + "_old");
                }
                catch
                {
                    return false;
                }

                try
                {
                    File.Move(path, path + "_old");
                }
                catch
                {
                    return false;
                }

                try
                {
                    File.Move(path + "_new", path);
                }
                catch
                {
                    return false;
                }

                changed = true;
            }

            path = Path.Combine(Utils.ApplicationStartupPath, "ZalleRoHelper.exe");
            if (File.Exists(path + "_new"))
            {
                try
                {
                    File.Delete(path + "_old");
                }
                catch
                {
                    return changed;
                }

                try
                {
                    File.Move(path, path + "_old");
                }
                catch
                {
                    return changed;
                }

                try
                {
                    File.Move(path + "_new", path);
                }
                catch
                {
                    return changed;
                }

                changed = true;
            }

            path = Path.Combine(Utils.ApplicationStartupPath, "RAATServer.exe");
            if (File.Exists(path + "_new"))
            {
                // Every process named RAATServer is killed before its file is renamed, not only
                // the one this app started, since a running image usually cannot be moved.
                foreach (var p in Process.GetProcessesByName("RAATServer"))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch { }
                }

                try
                {
                    File.Delete(path + "_old");
                }
                catch
                {
                    return changed;
                }

                try
                {
                    File.Move(path, path + "_old");
                }
                catch
                {
                    return changed;
                }

                try
                {
                    File.Move(path + "_new", path);
                }
                catch
                {
                    return changed;
                }

                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Launch at login means the per-user Run key holds a ZalleRo value equal to this exe's
        /// path exactly.
        /// </summary>
        public bool LaunchAtLogin
        {
            get
            {
                var ourpath = Utils.ApplicationStartupExePath;

                try
                {
                    // A missing key or value makes the comparison or cast fail or differ, and the
                    // getter then reports false.
                    using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    {
                        if (((string)key.GetValue("ZalleRo")) == ourpath)
                            return true;
                    }
                }
                catch
                {
                }

                return false;
            }

            set
            {
                var ourpath = Utils.ApplicationStartupExePath;

                // Enabling writes this exe's path; disabling deletes the value, and false makes a
                // missing value not an error.
                if (value)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                            key.SetValue("ZalleRo", ourpath);
                    }
                    catch (Exception e)
                    {
                        // Registry failures are only printed, so the menu check mark can differ
                        // from the registry afterwards.
                        Console.WriteLine(e.ToString());
                    }
                }
                else
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                            key.DeleteValue("ZalleRo", false);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }
        }

        public void GuiInit()
        {
            _win = new MyForm();

            _systraymenu = new ContextMenu();

            var tm = new MenuItem() { Text = "ZalleRo" };
            // This entry is kept so SetStatus can change its text; being disabled, it cannot be
            // clicked.
            _statusitem = tm;
            tm.Enabled = false;
            _systraymenu.MenuItems.Add(tm);

            tm = new MenuItem() { Text = "-" };
            _systraymenu.MenuItems.Add(tm);

            tm = new MenuItem() { Text = "Launch at startup?" };
            _launchitem = tm;
            // The check mark starts from the current registry state.
            tm.Checked = LaunchAtLogin;
            tm.Click += (a, s) =>
            {
                // The new state is the inverse of the check mark, written to the registry and then
                // shown in the menu.
                bool e = !_launchitem.Checked;
                this.LaunchAtLogin = e;
                _launchitem.Checked = e;
            };
            _systraymenu.MenuItems.Add(tm);

            tm = new MenuItem() { Text = "-" };
            _systraymenu.MenuItems.Add(tm);

            tm = new MenuItem() { Text = "Quit" };
            tm.Click += (a, s) => { ActionQuit(); };
            _systraymenu.MenuItems.Add(tm);

            _systrayicon = new NotifyIcon();
            _systrayicon.ContextMenu = _systraymenu;
            _systrayicon.Text = Utils.AppTitle;
            _systrayicon.Visible = true;

            // The icon is set only when the resource path is not null; otherwise the tray entry
            // has no icon.
            var iconpath = Utils.PathForResource("icon.ico", false);
            if (iconpath != null)
            {
                _systrayicon.Icon = new Icon(iconpath);
            }
        }

        public void GuiQuit()
        {
            // Disposing the NotifyIcon removes it from the tray, so it does not linger after the
            // process exits.
            _systrayicon.Dispose();
            _systraymenu.Dispose();
        }

        private static void GuiSystemInit()
        {
            Application.EnableVisualStyles();
        }

        private static void GuiSystemRun(App app, string[]argv)
        {
            app.Init();
            // Runs the message loop with no main form; it ends only when one of the quit actions
            // calls Utils.Exit.
            Application.Run();
        }

        public void InvokeOnMainThread(Action a)
        {
            // Posts the action to the UI thread and returns at once without waiting for it to run.
            _win.BeginInvoke(a);
        }
    }
}
