/*
 * Each test builds a fresh Setup folder, runs the Driver (ZalleRo.Tests.exe) or the program itself
 * under mono, and checks what is printed, logged and left on disk. Menu lines come from the
 * Driver. Each helper prints its file name and arguments when it starts, so a line like
 * "RAATServer.exe x" proves that helper was started with x.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ZalleRo.Tests
{
    // The jobs of the tray program, run through the Driver as ZalleRo.exe runs them.
    public class AppTests
    {
        /// <summary>
        /// The menu's tail as the Driver prints it: "-" items are separators, and the startup item
        /// has no "*" while unchecked.
        /// </summary>
        const string Menu = "|-|Launch at startup?|-|Quit";

        // Kills a helper, then sees the status go down and, 2 s later, up again.
        static void KillAndSeeItRestarted(Setup s, string helper, string slots)
        {
            s.Runs(helper, kill: true);
            // The slots string is ".o" when RAATServer.exe is killed and "o." when
            // ZalleRoHelper.exe is, so each position follows one helper.
            var down = s.WaitFor("ZalleRo Status: Not Running (" + slots + ")");
            // The bound is 1.5 s rather than 2 s to leave slack for polling and timestamps.
            Assert.True(s.WaitFor("ZalleRo Status: Running") - down >= TimeSpan.FromSeconds(1.5));
        }

        [Fact]
        public void StartShowsTheMenuAndRunsOnceBothHelpersAreUp()
        {
            using (var s = new Setup())
            {
                s.Start("ZalleRo.Tests.exe", "x");
                s.WaitFor("ZalleRo Status: Running" + Menu);
                s.WaitFor("RAATServer.exe x");
                s.WaitFor("ZalleRoHelper.exe x");
            }
        }

        [Fact]
        public void RAATServerIsAttachedToWhenRunningAndStartedAgainAfterItEnds()
        {
            using (var s = new Setup())
            {
                s.Start("RAATServer.exe", "before");
                s.WaitFor("RAATServer.exe before");
                s.Start("ZalleRo.Tests.exe", "x");
                s.WaitFor("ZalleRo Status: Running");
                s.WaitFor("ZalleRoHelper.exe x");
                Thread.Sleep(1000);
                // The RAATServer started first prints before this Start, so zero "x" lines after a
                // second's wait shows the program attached to it instead of starting another.
                Assert.Equal(0, s.Count("RAATServer.exe x"));

                // Once the attached server dies, the program starts its own, which now carries x.
                KillAndSeeItRestarted(s, "RAATServer.exe", ".o");
                s.WaitFor("RAATServer.exe x");
            }
        }

        [Fact]
        public void HelperGetsTheArgumentsAndIsRestartedAfterItEnds()
        {
            using (var s = new Setup())
            {
                s.Start("ZalleRo.Tests.exe", "-app=Kitchen -logtoconsole");
                s.WaitFor("ZalleRo Status: Running");
                s.WaitFor("RAATServer.exe -app=Kitchen -logtoconsole");
                // RAATServer gets the arguments once, while ZalleRoHelper gets them twice in a
                // row.
                s.WaitFor("ZalleRoHelper.exe -app=Kitchen -logtoconsole -app=Kitchen -logtoconsole");

                KillAndSeeItRestarted(s, "ZalleRoHelper.exe", "o.");
                s.WaitFor("ZalleRoHelper.exe -app=Kitchen");
            }
        }

        [Fact]
        public void MissingHelperShowsCorruptBuildAndStartsNothing()
        {
            foreach (var missing in new[] { "RAATServer.exe", "ZalleRoHelper.exe" })
                using (var s = new Setup("app", missing))
                {
                    s.Start("ZalleRo.Tests.exe", "x");
                    // The status code expected is 1 when RAATServer.exe is missing and 2 when
                    // ZalleRoHelper.exe is missing.
                    s.WaitFor("ZalleRo Status: Corrupt Build (" + (missing == "RAATServer.exe" ? 1 : 2) + ")");
                    Thread.Sleep(1000);
                    // ".exe x" matches either helper's start line, so a count of zero means
                    // neither was started.
                    Assert.Equal(0, s.Count(".exe x"));
                }
        }

        [Fact]
        public void LaunchAtStartupSetsAndRemovesTheRunValue()
        {
            using (var s = new Setup())
            {
                // Mono keeps the registry as files under HOME, and the Run key's values land in
                // this file.
                var values = Path.Combine(s.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
                var p = s.Start("ZalleRo.Tests.exe");
                s.WaitFor("Launch at startup?|");
                s.Send("Launch at startup?");
                s.WaitFor("Launch at startup?*|");
                s.Send("Quit");
                Assert.True(p.WaitForExit(10000));
                Assert.Contains("\"ZalleRo\"", File.ReadAllText(values));
                // The value points at ZalleRo.exe in the folder, not at the Driver exe that ran.
                Assert.Contains(Path.Combine(s.Dir, "ZalleRo.exe"), File.ReadAllText(values));

                // The second run reads the saved value, so the item starts checked and clicking it
                // removes the value.
                p = s.Start("ZalleRo.Tests.exe");
                s.WaitFor("Launch at startup?*|");
                s.Send("Launch at startup?");
                s.WaitFor("Launch at startup?|");
                s.Send("Quit");
                Assert.True(p.WaitForExit(10000));
                Assert.DoesNotContain("\"ZalleRo\"", File.ReadAllText(values));
            }
        }

        [Fact]
        public void QuitKillsTheHelpersAndExitsZero()
        {
            using (var s = new Setup())
            {
                var p = s.Start("ZalleRo.Tests.exe");
                s.WaitFor("ZalleRo Status: Running");
                s.Send("Quit");
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(0, p.ExitCode);
                Assert.False(s.Runs("RAATServer.exe"));
                Assert.False(s.Runs("ZalleRoHelper.exe"));
            }
        }

        [Fact]
        public void HelpersDoNotOutliveZalleRo()
        {
            using (var s = new Setup())
            {
                var p = s.Start("ZalleRo.Tests.exe");
                s.WaitFor("ZalleRo Status: Running");
                // Closing stdin makes the Driver quit the GUI and exit with code 1 without the
                // menu's Quit, so only the reaper's exit handler can end the helpers.
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(10000));
                Assert.False(s.Runs("RAATServer.exe"));
                Assert.False(s.Runs("ZalleRoHelper.exe"));
            }
        }

        [Fact]
        public void StagedUpdateIsSwappedInBeforeAnyHelperStartsThenZalleRoRelaunches()
        {
            using (var s = new Setup())
            {
                File.Copy(Path.Combine(s.Dir, "ZalleRoHelper.exe"), Path.Combine(s.Dir, "ZalleRoHelper.exe_new"));
                var p = s.Start("ZalleRo.exe", "x");
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
                // Swapping the staged file happens before any helper starts, so this run prints no
                // start line.
                Assert.Equal(0, s.Count(".exe x"));
                Assert.True(File.Exists(Path.Combine(s.Dir, "ZalleRoHelper.exe_old")));
                Assert.False(File.Exists(Path.Combine(s.Dir, "ZalleRoHelper.exe_new")));
                s.WaitFor("ZalleRoHelper.exe x");
            }
        }

        [Fact]
        public void UpdateStagedWhileRunningIsSwappedInAtTheNextHelperRestart()
        {
            using (var s = new Setup())
            {
                var p = s.Start("ZalleRo.Tests.exe", "x");
                s.WaitFor("ZalleRo Status: Running");
                s.WaitFor("RAATServer.exe x");
                File.Copy(Path.Combine(s.Dir, "RAATServer.exe"), Path.Combine(s.Dir, "RAATServer.exe_new"));
                // Killing the helper triggers a restart, at which the staged RAATServer.exe_new is
                // swapped in and the program exits to relaunch.
                s.Runs("ZalleRoHelper.exe", kill: true);
                Assert.True(p.WaitForExit(20000));
                Assert.True(File.Exists(Path.Combine(s.Dir, "RAATServer.exe_old")));
                s.WaitFor("RAATServer.exe x");
            }
        }

        [Fact]
        public void LogLinesReachTheLogFileAndTheConsoleOnlyWhenAsked()
        {
            using (var s = new Setup())
            {
                s.Start("ZalleRo.Tests.exe");
                s.WaitFor("ZalleRo Status: Running");
                Assert.Contains("INFO Starting " + Path.Combine(s.Dir, "ZalleRoHelper.exe"), s.Log());
                // Without -logtoconsole the lines go only to the log file, never to stdout.
                Assert.Equal(0, s.Count("INFO"));

                // This Start resets what WaitFor reads, so the line seen below comes from the new
                // process's console.
                s.Start("ZalleRo.Tests.exe", "-logtoconsole");
                s.WaitFor("INFO Starting " + Path.Combine(s.Dir, "ZalleRoHelper.exe"));
            }
        }
    }
}
