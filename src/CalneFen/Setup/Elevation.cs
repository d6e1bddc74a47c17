/*
 * Detects administrator rights and starts elevated copies of the current executable through the
 * Windows runas verb. Relaunch starts a full install run and returns at once. RepairVersionAccess
 * starts an access-repair run and blocks until it exits, reporting success only for exit code 0.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace CalneFen.Setup {
 internal static class Elevation {
  public static bool IsAdministrator() {
   using(var identity = WindowsIdentity.GetCurrent())
    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
  }

  /// <summary>
  /// Returns true as soon as the elevated process starts. A Win32Exception, which includes the user
  /// declining the UAC prompt, returns false. The new process always gets --accepted and
  /// --auto-install, and each path and hash is quoted for the Windows command line.
  /// </summary>
  public static bool Relaunch(string gameRoot, string manifest, bool allowLocal, bool updaterMode, bool relaunchLauncher = false,
   string expectedManifestSha256 = null, bool launchAfterUpdate = false) {
   try {
    var arguments = new StringBuilder();
    arguments.Append("--game-path ").Append(WindowsArguments.Quote(gameRoot));
    arguments.Append(" --manifest ").Append(WindowsArguments.Quote(manifest));
    if(allowLocal) arguments.Append(" --allow-local-manifest");
    if(updaterMode) arguments.Append(" --updater-ui");
    if(relaunchLauncher) arguments.Append(" --relaunch-launcher");
    if(!string.IsNullOrWhiteSpace(expectedManifestSha256)) arguments.Append(" --manifest-sha256 ").Append(WindowsArguments.Quote(expectedManifestSha256));
    if(launchAfterUpdate) arguments.Append(" --launch-after-update");
    arguments.Append(" --accepted --auto-install");
    Process.Start(new ProcessStartInfo {
     FileName = Process.GetCurrentProcess().MainModule.FileName,
     Arguments = arguments.ToString(),
     Verb = "runas",
     UseShellExecute = true
    });
    return true;
   } catch(Win32Exception) {
    return false;
   }
  }

  /// <summary>
  /// Any exception, not only Win32Exception, yields false. RunQuiet then rethrows its original
  /// access error.
  /// </summary>
  public static bool RepairVersionAccess(string gameRoot) {
   try {
    string executable = Process.GetCurrentProcess().MainModule.FileName;
    var arguments = new StringBuilder();
    arguments.Append("--environment ")
     .Append(WindowsArguments.Quote(ReleaseEnvironment.Current));
    arguments.Append(" --repair-version-access --game-path ")
     .Append(WindowsArguments.Quote(gameRoot));
    var info = new ProcessStartInfo {
     FileName = executable,
     Arguments = arguments.ToString(),
     WorkingDirectory = Path.GetDirectoryName(executable),
     Verb = "runas",
     UseShellExecute = true
    };
    using(Process process = Process.Start(info)) {
     if(process == null) return false;
     process.WaitForExit();
     return process.ExitCode == 0;
    }
   } catch(Win32Exception) {
    return false;
   } catch {
    return false;
   }
  }
 }
}
