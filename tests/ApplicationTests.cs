/*
 * Each test lays the build out inside a bundle X.app/Contents/MacOS, runs ZalleRo.exe directly
 * under mono and expects it to exit with code 0. The checks then look at folders moved, lines
 * logged and which helper started. Moved-out bundles land under Root because Setup sets TMPDIR
 * there.
 */
using System.IO;
using Xunit;

namespace ZalleRo.Tests
{
    // The macOS entry paths of MeldaZa.Application, on a bundle X.app laid out from the build.
    public class ApplicationTests
    {
        [Fact]
        public void StagedBundleUpdateIsMovedIntoPlaceAndItsLauncherStarted()
        {
            using (var s = new Setup("X.app/Contents/MacOS"))
            {
                // A complete copy of MacOS plus a "new" marker file forms a staged Contents
                // folder.
                var staged = Path.Combine(s.Root, "X.app/Contents/ZalleRoHelper.app/update/Contents");
                Directory.CreateDirectory(Path.Combine(staged, "MacOS"));
                foreach (var file in Directory.GetFiles(s.Dir))
                    File.Copy(file, Path.Combine(staged, "MacOS", Path.GetFileName(file)));
                File.WriteAllText(Path.Combine(staged, "new"), "");

                var p = s.Start("ZalleRo.exe", "x");
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
                // The marker arriving in X.app/Contents shows the staged Contents replaced the
                // bundle's own.
                Assert.True(File.Exists(Path.Combine(s.Root, "X.app/Contents/new")));
                Assert.False(Directory.Exists(Path.Combine(s.Root, "X.app/Contents/ZalleRoHelper.app")));
                // The replaced bundle ends up in an oldtmp folder under Root that still holds the
                // old ZalleRo.exe.
                Assert.Contains(Directory.GetDirectories(s.Root, "oldtmp*"), d => File.Exists(Path.Combine(d, "Contents/MacOS/ZalleRo.exe")));
                s.WaitFor("ZalleRoHelper.exe");
                // The launcher is started without the x argument, so the helper's start line lacks
                // it.
                Assert.Equal(0, s.Count("ZalleRoHelper.exe x"));
            }
        }

        [Fact]
        public void BrokenStagedUpdateIsLoggedAndRemovedAndNothingStarts()
        {
            using (var s = new Setup("X.app/Contents/MacOS"))
            {
                var update = Path.Combine(s.Root, "X.app/Contents/ZalleRoHelper.app/update");
                // An empty update folder has no Contents to move in.
                Directory.CreateDirectory(update);

                var p = s.Start("ZalleRo.exe");
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
                var log = s.Log();
                // InRange with 0 as its lower bound requires the warning to be present, and its
                // upper bound requires it to come before the line holding "(9387421)".
                Assert.InRange(log.IndexOf("WARNING title: Cannot launch ZalleRo, message: Application install post-update failed (1892731)"), 0, log.IndexOf("(9387421)"));
                Assert.False(Directory.Exists(update));
                Assert.True(File.Exists(Path.Combine(s.Dir, "ZalleRo.exe")));
                // No helper line at all, so nothing was started after the failure.
                Assert.Equal(0, s.Count(".exe"));
            }
        }

        [Fact]
        public void BundledRuntimeRelaunchesThroughOpen()
        {
            using (var s = new Setup("X.app/Contents/MacOS"))
            {
                // The copied "open" sits first on PATH below, so the relaunch runs it instead of
                // the system's one.
                File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "open"), Path.Combine(s.Root, "open"));

                var p = s.Start("ZalleRo.exe", "x", "MONO_DIR=" + Path.Combine(s.Root, "X.app/Contents/ZalsabexMono"),
                    "PATH=" + s.Root + ":" + System.Environment.GetEnvironmentVariable("PATH"));
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
                s.WaitFor("ZalleRoHelper.exe");
                // The relaunch through open drops the x argument, as the start line shows.
                Assert.Equal(0, s.Count("ZalleRoHelper.exe x"));
            }
        }
    }
}
