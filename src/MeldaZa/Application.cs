/*
 * Startup entry point that picks one of three paths. It relaunches the app bundle when running
 * under the bundled runtime after an update, installs a staged update, or does a normal startup.
 * The install path swaps the bundle's Contents folder with the staged one through two temporary
 * directories, then starts the new executable and exits. If any step throws, it tries to put the
 * old Contents back and logs the error.
 */
using System;
using System.Diagnostics;
using System.IO;

using Base;

namespace MeldaZa
{
	public class Application
	{
		// Duplicate logic from ZalleRoLib until we have a common location that can be used both early and late in the startup
		static void display_fatal_error(string title, string message, Exception e) {
			// Only writes two warnings to the log and shows nothing to the user, so each caller
			// rethrows to abort the install.
			Log.WriteWarning("exception: {0}", e);
			Log.WriteWarning("title: {0}, message: {1}", title, message);
        }

        static void Main(string[] args)
		{
			string title = "ZalleRo";
			// The bundle root is two levels above the startup path, so /A/X.app/Contents/MacOS
			// gives /A/X.app.
			string app0 = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.Combine(Base.Utils.ApplicationStartupPath, ".."), ".."));
			// A staged bundle at this location is what selects the install path below.
			string app1 = System.IO.Path.Combine(app0, "Contents/ZalleRoHelper.app/update");
			
			// If we're in a ZalsabexMono process because an update has just happened,
			// relaunch the actual application code, as we can't run from ZalsabexMono's bundle
			// (things like Spark won't work)
			string approonmono = app0 + "/Contents/ZalsabexMono";
			if( System.Environment.GetEnvironmentVariable("MONO_DIR") == approonmono ) {
				// The variable is cleared before Process.Start, which passes on the current
				// environment to the process it starts.
				System.Environment.SetEnvironmentVariable("MONO_DIR", null);
				System.Diagnostics.Process.Start("open", "-a \"" + app0 + "\"");
				System.Environment.Exit(0);
			}

			//ZalleRo was restarted to install an update.  Move things into place
			else if (System.IO.Directory.Exists(app1)) {
				// Declared outside the try so the outer catch can tell whether the old Contents
				// was set aside; it stays null if its creation fails.
				DirectoryInfo oldtmp = null;
				try {
					DirectoryInfo newtmp;
					try {
						oldtmp = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "oldtmp" + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName())));
					} catch(Exception e) {
						display_fatal_error("Cannot launch " + title, "Application install post-update failed (982374). Please install the latest software at http://vendor.example/", e);
						throw;
					}

					try {
						newtmp = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "newtmp" + System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName())));
					} catch(Exception e) {
						display_fatal_error("Cannot launch " + title, "Application install post-update failed (893472). Please install the latest software at http://vendor.example/", e);
						throw;
					}

					try {
						// The non-recursive Delete only succeeds once the staged Contents has been
						// moved out and the folder is empty.
						System.IO.Directory.Move(System.IO.Path.Combine(app1, "Contents"), System.IO.Path.Combine(newtmp.FullName, "Contents"));
						System.IO.Directory.Delete(app1);
					} catch(Exception e) {
						display_fatal_error("Cannot launch " + title, "Application install post-update failed (1892731). Please install the latest software at http://vendor.example/", e);
						throw;
					}

					try {
						// The old Contents is moved away before the new one moves in, because
						// Directory.Move needs a destination that does not exist yet.
						System.IO.Directory.Move(System.IO.Path.Combine(app0, "Contents"), System.IO.Path.Combine(oldtmp.FullName, "Contents"));
					} catch(Exception e) {
						display_fatal_error("Cannot launch " + title, "Application install post-update failed (3928342). Please install the latest software at http://vendor.example/", e);
						throw;
					}

					try {
						System.IO.Directory.Move(System.IO.Path.Combine(newtmp.FullName, "Contents"), System.IO.Path.Combine(app0, "Contents"));
					} catch(Exception e) {
						display_fatal_error("Cannot launch " + title, "Application install post-update failed (8348322). Please install the latest software at http://vendor.example/", e);
						throw;
					}

					// Start without the shell so we stay in the same process flow in the debugger
					new System.Diagnostics.Process
						() {StartInfo = {FileName = System.IO.Path.Combine(app0, "Contents/MacOS/" + title), UseShellExecute = false, CreateNoWindow = false}}.Start();

					// Both folders should be empty after the moves, and a failed cleanup does not
					// stop the exit.
					try {
						System.IO.Directory.Delete(newtmp.FullName);
						System.IO.Directory.Delete(oldtmp.FullName);
					} catch {}

					// Exiting here keeps this process from reaching the normal startup.
					System.Environment.Exit(0);
				} catch(Exception e) {
					try {
						if (System.IO.Directory.Exists(app1))
							System.IO.Directory.Delete(app1);
						// A restore is only tried if the temporary folder for the old Contents was
						// created.
						if (oldtmp != null) {
							System.IO.Directory.Delete(app0);
							System.IO.Directory.Move(oldtmp.FullName, app0);
						}
					} catch {}
					display_fatal_error("Cannot launch " + title, "Application install post-update failed (9387421). Please install the latest software at http://vendor.example/", e);
				}
			}

			else {
				//Normal startup
				Eldelin.App.Main(args);
			}
		}
	}
}
