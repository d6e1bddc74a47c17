/*
 * Turns setup arguments into SetupOptions and runs an unattended check or install, reporting
 * through the console, the log and an optional progress file. Parse fills defaults and finds a
 * game root when none is given. RunQuiet builds the install engine, retries once after an elevated
 * access repair, maps the result to an exit code and can restart the launcher. WriteProgress
 * publishes each step by atomically replacing a small file inside the game root.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CalneFen.Setup {
 internal static class CommandLine {
  public static SetupOptions Parse(string[] args) {
   // A flag that takes a value matches only when another argument follows; otherwise it falls
   // through and is ignored, like any unrecognised argument. A repeated flag overwrites the
   // earlier value.
   var options = new SetupOptions { ManifestSource = ProductInfo.DefaultManifestUrl };
   for(int i = 0; i < args.Length; i++) {
    string arg = args[i];
    if(arg == "--game-path" && i + 1 < args.Length) options.GameRoot = args[++i];
    else if(arg == "--manifest" && i + 1 < args.Length) options.ManifestSource = args[++i];
    else if(arg == "--manifest-sha256" && i + 1 < args.Length) options.ExpectedManifestSha256 = args[++i];
    else if(arg == "--quiet") options.Quiet = true;
    else if(arg == "--check") options.CheckOnly = true;
    else if(arg == "--allow-local-manifest") options.AllowUnsignedLocalManifest = true;
    else if(arg == "--accepted") options.LicenseAccepted = true;
    else if(arg == "--auto-install") options.AutoInstall = true;
    else if(arg == "--launch-after-update") options.LaunchAfterUpdate = true;
    else if(arg == "--self-relocated") options.SelfRelocated = true;
    else if(arg == "--progress-file" && i + 1 < args.Length) options.ProgressFile = args[++i];
    else if(arg == "--relaunch-launcher") options.RelaunchLauncher = true;
    else if(arg == "--wait-launcher-pid" && i + 1 < args.Length) {
     int pid;
     // The value is consumed even when it is not a number, and in that case the option keeps its
     // default.
     if(Int32.TryParse(args[++i], out pid)) options.WaitLauncherPid = pid;
    } else if(arg == "--launcher-pid" && i + 1 < args.Length) {
     int launcherPid;
     if(Int32.TryParse(args[++i], out launcherPid)) options.EmbeddedLauncherPid = launcherPid;
    } else if(arg == "--wait-bootstrap-pid" && i + 1 < args.Length) {
     int pid;
     if(Int32.TryParse(args[++i], out pid)) options.WaitBootstrapPid = pid;
    }
   }
    // Without --game-path, the folder holding this executable wins if it passes game-root
    // validation; otherwise the locator result is used, which may be null.
    if(String.IsNullOrWhiteSpace(options.GameRoot)) {
      string adjacentGameRoot = FindAdjacentGameRoot();
      options.GameRoot = adjacentGameRoot ?? SteamLocator.FindDeltarune();
    }
   return options;
  }

  /// <summary>
  /// Returns null on any failure, including a folder that fails validation, so Parse falls back to
  /// the locator.
  /// </summary>
  private static string FindAdjacentGameRoot() {
   try {
    string executable = Process.GetCurrentProcess().MainModule.FileName;
    string folder = Path.GetDirectoryName(Path.GetFullPath(executable));
    return SafePath.ValidateGameRoot(folder, true);
   } catch { return null; }
  }

  /// <summary>
  /// Exit codes: 10 when a check finds an update, 0 on success or when a check finds none, 1 on any
  /// exception.
  /// </summary>
  public static int RunQuiet(SetupOptions options) {
   UnifiedInstallEngine engine;
   try {
    WriteProgress(options, 0, "ПРОВЕРКА МАНИФЕСТА РЕЛИЗА…");
    engine = new UnifiedInstallEngine(
     options.GameRoot,
     options.ManifestSource,
     (percent, detail) => {
      // Engine progress is clamped to 0–100, so 130 becomes 100 and -5 becomes 0. This keeps -1
      // for the error written in the outer catch.
      int safePercent = Math.Max(0, Math.Min(100, percent));
      string text = detail ?? "";
      Console.WriteLine(text);
      SetupLog.Write(text);
      WriteProgress(options, safePercent, text);
    },
    options.AllowUnsignedLocalManifest,
    true,
    false,
    options.ExpectedManifestSha256);
   UnifiedUpdateResult result;
   bool elevationAttempted = false;
   for(;;) {
    try {
     result = options.CheckOnly
      ? engine.Check(true)
      : engine.Install();
     break;
    } catch(UnauthorizedAccessException) {
     // Elevation is tried at most once, never for a check, and not when already running as
     // administrator. In those cases, or when the repair fails, the original access error goes to
     // the outer catch.
     if(options.CheckOnly || elevationAttempted || Elevation.IsAdministrator()) throw;
     elevationAttempted = true;
     SetupLog.Write("ОБНОВЛЯТОР: доступ к папке версий закрыт, запрашивается UAC для однократного ремонта ACL.");
     WriteProgress(options, 0, "РАЗРЕШЕНИЕ ДОСТУПА К ПАПКЕ ОБНОВЛЕНИЙ…");
     if(!Elevation.RepairVersionAccess(options.GameRoot)) throw;
     // The loop then calls Install again on the same engine.
     SetupLog.Write("ОБНОВЛЯТОР: доступ восстановлен, повторяется установка уже проверенного релиза.");
    }
   }
   if(options.CheckOnly && result.UpdateAvailable) return 10;
   string final = options.CheckOnly
    ? "ОБНОВЛЕНИЙ НЕТ"
    : "ОБНОВЛЕНИЕ УСТАНОВЛЕНО";
   Console.WriteLine(final);
   SetupLog.Write(final);
   WriteProgress(options, 100, final);
   // This is still inside the outer try, so an exception while stopping or starting the launcher
   // gives exit code 1 after 100% was already reported.
   if(!options.CheckOnly && options.RelaunchLauncher)
    RelaunchInstalledLauncher(options.GameRoot, options.LaunchAfterUpdate);
   return 0;
  } catch(Exception exception) {
   WriteProgress(options, -1, SetupError.ForDialog(exception));
   Console.Error.WriteLine(SetupError.ForDialog(exception));
   Console.Error.WriteLine(exception.ToString());
   SetupLog.Write("ERROR " + exception);
   return 1;
  }
 }

  private static void RelaunchInstalledLauncher(string gameRoot, bool launchAfterUpdate) {
   string normalizedGameRoot = SafePath.ValidateGameRoot(gameRoot, true);
   LauncherUpdateHandoff.StopOwnedLaunchers(normalizedGameRoot, 0);
   LauncherUpdateHandoff.Launch(normalizedGameRoot, launchAfterUpdate);
  }

  /// <summary>
  /// Writes only when the requested file is exactly launcher-update.progress in the
  /// .survey_renvaren_program folder of the validated game root, compared case-insensitively. Any
  /// other path is silently skipped.
  /// </summary>
  private static void WriteProgress(SetupOptions options, int percent, string message) {
   if(String.IsNullOrWhiteSpace(options.ProgressFile) ||
    String.IsNullOrWhiteSpace(options.GameRoot)) return;
   try {
    string root = Path.Combine(
     SafePath.ValidateGameRoot(options.GameRoot, true), ".survey_renvaren_program");
    string expected = SafePath.Under(root, "launcher-update.progress");
    string requested = Path.GetFullPath(options.ProgressFile);
    if(!String.Equals(expected, requested, StringComparison.OrdinalIgnoreCase)) return;
    Directory.CreateDirectory(root);
    // Format: the percent on the first line, then the message as Base64 of its UTF-8 bytes with no
    // BOM. For example, 42 and "OK" give "42\nT0s=".
    string encodedMessage = Convert.ToBase64String(
     System.Text.Encoding.UTF8.GetBytes(message ?? ""));
    // The process id in the temporary name gives each process its own temp file before the atomic
    // replace.
    string temp = expected + ".new-" + Process.GetCurrentProcess().Id;
    File.WriteAllText(temp, percent + "\n" + encodedMessage,
     new System.Text.UTF8Encoding(false));
    AtomicFile.Replace(temp, expected);
   } catch {
    // A failed progress write must never change the outcome of the installation.
   }
  }
 }
}
