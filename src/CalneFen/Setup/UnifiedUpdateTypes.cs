/*
 * Checks that the root executables match the signed launcher loader, carries the results of update
 * checks, and starts a separate update host process to apply a deferred file replacement.
 * UpdateHostLauncher builds the host's command line with WindowsArguments.Quote and passes this
 * process's id as --wait-pid. The bootstrap variants add manifest, progress and relaunch options
 * to the same command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalneFen.Setup
{
internal static class UnifiedRootShimContract
{
    internal static readonly string[] Names = new string[] { "DELTARUNE.exe", "SOUL CHAIN.exe" };

    /// <summary>
    /// Finds the single launcher entry whose signed and installed paths are both DELTARUNE.exe,
    /// then calls verifyFile for every name in Names with that entry's size and hash, so both root
    /// executables must equal the signed loader. SingleOrDefault throws if more than one entry
    /// matches. A missing entry, blank hash or non-positive size throws InvalidDataException before
    /// any file is checked.
    /// </summary>
    internal static void Verify(string gameRoot, IEnumerable<InstalledAttestedFile> launcherFiles,
        Action<string, string, long, string> verifyFile)
    {
        if (string.IsNullOrWhiteSpace(gameRoot)) { throw new ArgumentException("Не указан каталог игры.", "gameRoot"); }
        if (launcherFiles == null) { throw new InvalidDataException("Не найдена карта компонента launcher."); }
        if (verifyFile == null) { throw new ArgumentNullException("verifyFile"); }
        InstalledAttestedFile file = launcherFiles.SingleOrDefault(delegate(InstalledAttestedFile value)
        {
            return value != null &&
                   string.Equals(value.signedPath, "DELTARUNE.exe", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(value.installedPath, "DELTARUNE.exe", StringComparison.OrdinalIgnoreCase);
        });
        if (file == null || string.IsNullOrWhiteSpace(file.sha256) || file.size <= 0)
        {
            throw new InvalidDataException("Компонент launcher не содержит подписанный корневой загрузчик.");
        }
        foreach (string name in Names) { verifyFile(gameRoot, name, file.size, file.sha256); }
    }
}
internal sealed class UpdateCheckResult
{
    public ReleaseManifest Manifest { get; set; }
    public InstalledState State { get; set; }
    public List<ReleaseComponent> Pending { get; set; }
}

internal sealed class UnifiedUpdateResult
{
    public bool UpdateAvailable { get; set; }
    public string Version { get; set; }
    public int ComponentCount { get; set; }
    public bool LauncherChanged { get; set; }
}

internal static class UpdateHostLauncher
{
    /// <summary>
    /// Accepts exactly one deferred replacement; any other count, including zero, throws before the
    /// host executable is looked for.
    /// </summary>
    public static void Start(IList<DeferredReplacement> replacements, string gameRoot)
    {
        if (replacements.Count != 1) { throw new InvalidOperationException("Получено неверное число отложенных обновлений."); }
        StartCore(replacements[0], gameRoot, null, false, false);
    }

    public static void StartBootstrap(DeferredReplacement replacement, string gameRoot, string manifest, bool allowLocal)
    {
        StartCore(replacement, gameRoot, manifest, allowLocal, true);
    }

    public static void StartBootstrap(DeferredReplacement replacement, string gameRoot, string manifest, bool allowLocal, string progressFile, int embeddedLauncherPid, bool relaunchLauncher)
    {
        StartCore(replacement, gameRoot, manifest, allowLocal, true, progressFile, embeddedLauncherPid, relaunchLauncher);
    }

    /// <summary>
    /// Requires survey_renvaren_program_update_host.exe in gameRoot. Every path and the hash are
    /// quoted, so a null manifest becomes an empty quoted argument. Bootstrap flags are appended
    /// only when relaunch is true: --quiet is added only together with a progress file, and a
    /// non-positive launcher pid is left out.
    /// </summary>
    private static void StartCore(DeferredReplacement replacement, string gameRoot, string manifest, bool allowLocal, bool relaunch, string progressFile = null, int embeddedLauncherPid = 0, bool relaunchLauncher = false)
    {
        string updateHost = Path.Combine(gameRoot, "survey_renvaren_program_update_host.exe");
        if (!File.Exists(updateHost)) { throw new FileNotFoundException("Не найден служебный модуль обновления.", updateHost); }
        string arguments = "--wait-pid " + Process.GetCurrentProcess().Id + " --game-root " + WindowsArguments.Quote(gameRoot) + " --source " + WindowsArguments.Quote(replacement.Source) + " --target " + WindowsArguments.Quote(replacement.Destination) + " --sha256 " + WindowsArguments.Quote(replacement.Sha256);
        if (relaunch)
        {
            arguments += " --relaunch --manifest " + WindowsArguments.Quote(manifest) + " --accepted --auto-install";
            if (allowLocal) { arguments += " --allow-local-manifest"; }
            if (!string.IsNullOrWhiteSpace(progressFile)) { arguments += " --quiet --progress-file " + WindowsArguments.Quote(progressFile); }
            if (embeddedLauncherPid > 0) { arguments += " --launcher-pid " + embeddedLauncherPid; }
            if (relaunchLauncher) { arguments += " --relaunch-launcher"; }
        }
        ProcessStartInfo startInfo = new ProcessStartInfo { FileName = updateHost, Arguments = arguments, WorkingDirectory = gameRoot, UseShellExecute = false, CreateNoWindow = true };
        // Starts the host without waiting for it; disposing the Process object releases only this
        // side's handle, and the host keeps running.
        using (Process.Start(startInfo)) { }
    }
}
}
