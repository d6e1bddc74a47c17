/*
 * Entry point for the launcher executable. Main checks the command-line switches and picks one
 * mode: repairing version access, probing whether a first install is needed, running the uninstall
 * window, running the installer, or opening the launcher window after a Steam license check.
 * Game-folder discovery tries arguments, the environment, Steam registry paths, library files and
 * drive scans, and accepts a folder only when the expected game files are there. A named mutex
 * keeps one launcher window per session, and later starts send an activation line over a named
 * pipe that a background thread passes to the form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalneFen.Setup;
using Microsoft.Win32;

internal static class SoulchainLauncherProgram {
    /// <summary>
    /// Pipe name used by SendActivation in a second instance and by StartActivationServer in the
    /// running one; both sides must use the same name for activation to reach the window.
    /// </summary>
    const string ActivationPipe = "SoulchainLauncher.v2";

    [STAThread]
    private static int Main(string[] args) {
        try {
            // Runs before any switch is examined, so every mode sees an initialized release
            // environment; a failure here shows its message and ends the process with exit code 7.
            ReleaseEnvironment.Initialize(args);
        } catch (Exception error) {
            MessageBox.Show(error.Message, "SOUL CHAIN - LAUNCHER", MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
            return 7;
        }
        // Switches are matched case-insensitively anywhere in args and tested in a fixed order:
        // repair, then probe, then uninstall. Each returns before the install or launcher paths.
        if (args.Any(argument => String.Equals(argument, "--repair-version-access",
                                              StringComparison.OrdinalIgnoreCase))) {
            try {
                var repairOptions = CommandLine.Parse(args);
                // Returns exit code 0 on success. An exception is logged rather than shown and
                // becomes exit code 6.
                UnifiedInstallEngine.RepairVersionAccess(repairOptions.GameRoot);
                return 0;
            } catch (Exception repairError) {
                SetupLog.Write("ЛАУНЧЕР: восстановление доступа завершилось ошибкой: " + repairError);
                return 6;
            }
        }
        if (args.Any(argument => String.Equals(argument, "--probe-initial-install",
                                              StringComparison.OrdinalIgnoreCase))) {
            // Probe mode shows no UI: exit code 20 means a first install is needed and 0 means it
            // is not.
            return RequiresInitialInstall(args) ? 20 : 0;
        }
        if (args.Any(argument => String.Equals(argument, "--uninstall-all",
                                              StringComparison.OrdinalIgnoreCase))) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ArgumentValue gives an empty string when the switch is missing; the form rejects a
            // blank root once work starts.
            string root = ArgumentValue(args, "--game-root");
            int waitPid;
            // The parse result is ignored, so a missing or non-numeric pid leaves waitPid at 0,
            // which the form treats as nothing to wait for.
            int.TryParse(ArgumentValue(args, "--wait-launcher-pid"), out waitPid);
            Application.Run(new SoulchainUninstallForm(root, waitPid));
            return 0;
        }
        if (RequiresInitialInstall(args)) {
            SetupOptions installOptions = CommandLine.Parse(args);
            // The relaunch is attempted only when the options do not report an already relocated
            // process; if TryRelaunch succeeds, this process exits with 0.
            if (!installOptions.SelfRelocated &&
                SetupSelfRelocation.TryRelaunch(args, installOptions.GameRoot)) {
                return 0;
            }
            // The updater's ready event is set only after the relaunch decision, so a process that
            // hands off to a relaunched copy returns without setting it.
            SignalExternalUpdaterReady(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // If access is refused, the process exits with code 8. The second argument is true
            // only for non-quiet runs.
            if (!SoulchainLauncherForm.EnsureBetaInstallationAccess(installOptions, !installOptions.Quiet)) {
                return 8;
            }
            // Waits up to 30000 ms for the setup instance lock; a null result ends with exit code
            // 2.
            using (SetupInstanceLock installerLock = SetupInstanceLock.Acquire(30000))
            {
                if (installerLock == null) {
                    return 2;
                }
                // Quiet and check-only runs return the command-line runner's code without a
                // window. Otherwise the setup form's message loop runs until it closes.
                if (installOptions.Quiet || installOptions.CheckOnly) {
                    return CommandLine.RunQuiet(installOptions);
                }
                Application.Run(new SetupForm(false, installOptions));
                return 0;
            }
        }
        // Reached only when no first install is needed. The root found here is null if every
        // search fails, and it is passed to the license gate unchanged.
        string gameRoot = ResolveGameRootForLicense(args);
        try {
            // Only SteamLicenseRequiredException is handled here, giving a stop message and exit
            // code 5; any other exception leaves Main.
            SteamLicenseGate.RequireActiveLicense(gameRoot);
        } catch (SteamLicenseRequiredException) {
            Application.EnableVisualStyles();
            MessageBox.Show("КУПИТЕ ОФИЦИАЛЬНУЮ ЛИЦЕНЗИЮ DELTARUNE В STEAM", "SOUL CHAIN",
                            MessageBoxButtons.OK, MessageBoxIcon.Stop);
            return 5;
        }
        bool created;
        // The mutex is initially owned, so created tells whether this process made it. If it
        // already existed, a fixed activation message goes to the running instance and this
        // process exits with 0.
        using (var mutex = new Mutex(true, @"Local\SoulChainLauncher", out created)) {
            if (!created) {
                SendActivation(args);
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new SoulchainLauncherForm(args)) {
                // The listener starts before Application.Run, so it is present for the whole life
                // of the window, and it stops once the form is disposed.
                StartActivationServer(form);
                Application.Run(form);
            }
            // Keeps the mutex reachable until the message loop has ended, so it is not collected
            // and released while the window is open.
            GC.KeepAlive(mutex);
            return 0;
        }
    }

    /// <summary>
    /// Search order: an explicit --game-root, then the collected candidate roots, then a
    /// depth-limited manifest scan of each drive, then the executable's folder and its parents.
    /// Returns null if none of them holds the game files.
    /// </summary>
    private static string ResolveGameRootForLicense(string[] args) {
        for (int i = 0; i + 1 < args.Length; i++) {
            if (String.Equals(args[i], "--game-root", StringComparison.OrdinalIgnoreCase)) {
                // An explicit root wins at once and is returned as a full path.
                return Path.GetFullPath(args[i + 1]);
            }
        }
        // Candidates are added in priority order and de-duplicated by AddLicenseRoot, so the loop
        // below returns the earliest-added valid root.
        var roots = new List<string>();
        AddLicenseRoot(roots, Environment.GetEnvironmentVariable("DELTARUNE_HOME"));
        AddLicenseRoot(roots, AppDomain.CurrentDomain.BaseDirectory);
        AddLicenseRoot(roots, @"C:\Program Files (x86)\Steam\steamapps\common\DELTARUNE");
        AddLicenseRoot(roots, @"C:\Program Files\Steam\steamapps\common\DELTARUNE");
        // Each Steam registry key may hold SteamPath or InstallPath. A missing key or value gives
        // null, which AddSteamLicenseRoots ignores.
        string[] registryKeys = {
            @"HKEY_CURRENT_USER\Software\Valve\Steam",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam"
        };
        foreach (string registryKey in registryKeys) {
            AddSteamLicenseRoots(roots,
                Registry.GetValue(registryKey, "SteamPath", null) as string);
            AddSteamLicenseRoots(roots,
                Registry.GetValue(registryKey, "InstallPath", null) as string);
        }
        try {
            // Up to five drives are probed at once, so writes to the shared list go through the
            // lock in AddLicenseRoot, and the order of drive-derived candidates can vary between
            // runs.
            Parallel.ForEach(DriveInfo.GetDrives().Where(d => d.IsReady),
                new ParallelOptions { MaxDegreeOfParallelism = 5 }, drive => {
                AddLicenseRoot(roots, Path.Combine(drive.RootDirectory.FullName,
                                                    "Steam", "steamapps", "common", "DELTARUNE"));
                AddLicenseRoot(roots, Path.Combine(drive.RootDirectory.FullName,
                                                    "SteamLibrary", "steamapps", "common",
                                                    "DELTARUNE"));
                try {
                    // Only top-level folders whose name contains "steam" in any case are expanded,
                    // for example D:\SteamGames or E:\MySteam.
                    foreach (string rootDirectory in Directory.EnumerateDirectories(drive.RootDirectory.FullName)) {
                        string directoryName = Path.GetFileName(rootDirectory);
                        if (directoryName.IndexOf("steam", StringComparison.OrdinalIgnoreCase) >= 0) {
                            AddSteamLicenseRoots(roots, rootDirectory);
                        }
                    }
                } catch (UnauthorizedAccessException) {
                } catch (IOException) {
                }
            });
        } catch (IOException) {
        }
        foreach (string root in roots) {
            if (LooksLikeDeltaruneRoot(root)) {
                return root;
            }
        }
        try {
            // This second pass runs only when no candidate matched. It crawls each drive for the
            // app manifest and collects valid matches in a thread-safe bag.
            var discovered = new ConcurrentBag<string>();
            Parallel.ForEach(DriveInfo.GetDrives().Where(d => d.IsReady),
                new ParallelOptions { MaxDegreeOfParallelism = 5 }, drive => {
                foreach (string manifest in FindSteamManifests(drive.RootDirectory.FullName, 8)) {
                    // The folder holding the manifest is the steamapps folder, so adding common
                    // and the game folder name gives the install path.
                    DirectoryInfo steamApps = Directory.GetParent(manifest);
                    string library = steamApps == null ? null : steamApps.FullName;
                    var candidate = library == null ? null
                        : Path.Combine(library, "common", "DELTARUNE");
                    if (candidate != null && LooksLikeDeltaruneRoot(candidate)) {
                        discovered.Add(candidate);
                    }
                }
            });
            // The bag has no order, so when several drives hold valid installs, which one is
            // returned is not fixed.
            foreach (string root in discovered) {
                if (LooksLikeDeltaruneRoot(root)) {
                    return root;
                }
            }
        } catch (IOException) {
        }
        // The last resort walks up from the executable's folder to the drive root, for example
        // X\game\tools, then X\game, then X.
        var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory
            .TrimEnd(Path.DirectorySeparatorChar));
        while (current != null) {
            if (LooksLikeDeltaruneRoot(current.FullName)) {
                return current.FullName;
            }
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. Depth 0 is the start folder, and entries deeper
    /// than maxDepth are dropped when popped rather than when pushed.
    /// </summary>
    static IEnumerable<string> FindSteamManifests(string start, int maxDepth) {
        var results = new List<string>();
        var queue = new Stack<Tuple<string, int>>();
        queue.Push(Tuple.Create(start, 0));
        while (queue.Count > 0) {
            var item = queue.Pop();
            string path = item.Item1;
            int depth = item.Item2;
            if (depth > maxDepth) {
                continue;
            }
            // Trailing separators are trimmed, so a drive root such as C:\ gives an empty name and
            // is never taken for an excluded folder.
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar,
                                                        Path.AltDirectorySeparatorChar));
            // These system folders are skipped by name at any depth, which also prunes their whole
            // subtree because their children are never pushed.
            if (name.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
                || name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            // An unreadable folder is skipped without error, along with its manifest check and its
            // children; the walk goes on with the rest of the stack.
            try {
                string manifest = Path.Combine(path, "appmanifest_1671210.acf");
                if (File.Exists(manifest)) {
                    results.Add(manifest);
                }
                foreach (string child in Directory.EnumerateDirectories(path)) {
                    queue.Push(Tuple.Create(child, depth + 1));
                }
            } catch (UnauthorizedAccessException) {
            } catch (IOException) {
            }
        }
        return results;
    }

    /// <summary>
    /// A folder counts as a game root only when data.win, the main executable and the
    /// chapter5_windows folder all exist. Null or blank input returns false before any disk access.
    /// </summary>
    static bool LooksLikeDeltaruneRoot(string root) {
        return !String.IsNullOrWhiteSpace(root)
            && File.Exists(Path.Combine(root, "data.win"))
            && File.Exists(Path.Combine(root, "DELTARUNE.exe"))
            && Directory.Exists(Path.Combine(root, "chapter5_windows"));
    }

    /// <summary>
    /// Guards the shared roots list, because AddLicenseRoot is called from parallel drive workers.
    /// </summary>
    static readonly object LicenseRootsLock = new object();

    /// <summary>
    /// Adds the default library under the given Steam folder, then every library path listed in its
    /// libraryfolders.vdf. A missing or unreadable file stops after the default library.
    /// </summary>
    static void AddSteamLicenseRoots(List<string> roots, string steamRoot) {
        if (String.IsNullOrWhiteSpace(steamRoot)) {
            return;
        }
        string expanded = steamRoot.Replace('/', '\\');
        AddLicenseRoot(roots, Path.Combine(expanded, "steamapps", "common", "DELTARUNE"));
        string libraryFile = Path.Combine(expanded, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(libraryFile)) {
            return;
        }
        string text;
        try {
            text = File.ReadAllText(libraryFile);
        } catch {
            return;
        }
        // Captures the value of each "path" entry. Values keep the file's doubled backslashes,
        // which are collapsed to single ones before combining.
        foreach (Match match in Regex.Matches(text, "\\\"path\\\"\\s*\\\"([^\\\"]+)\\\"",
                                              RegexOptions.IgnoreCase)) {
            AddLicenseRoot(roots, Path.Combine(match.Groups[1].Value.Replace("\\\\", "\\"),
                                               "steamapps", "common", "DELTARUNE"));
        }
    }

    /// <summary>
    /// Trims spaces and quotes and resolves a full path, then appends it unless an equal path is
    /// already present, ignoring case. Paths that fail to resolve are dropped silently.
    /// </summary>
    static void AddLicenseRoot(List<string> roots, string root) {
        if (String.IsNullOrWhiteSpace(root)) {
            return;
        }
        try {
            string full = Path.GetFullPath(root.Trim().Trim('"'));
            // The existence check and the add happen under one lock, so two workers cannot both
            // add the same path.
            lock (LicenseRootsLock) {
                if (!roots.Exists(item =>
                    String.Equals(item, full, StringComparison.OrdinalIgnoreCase))) {
                    roots.Add(full);
                }
            }
        } catch {
        }
    }

    /// <summary>
    /// Returns the value after the first matching switch, or an empty string when the switch is
    /// absent or is the last argument.
    /// </summary>
    static string ArgumentValue(string[] args, string name) {
        for (int i = 0; i + 1 < args.Length; i++) {
            if (String.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) {
                return args[i + 1];
            }
        }
        return "";
    }

    /// <summary>
    /// Handshake with an external updater. When --ready-event is given, its name must match a
    /// recognized pattern or an ArgumentException is thrown, and OpenExisting throws if no such
    /// event exists.
    /// </summary>
    private static void SignalExternalUpdaterReady(string[] args) {
        string eventName = ArgumentValue(args, "--ready-event");
        if (String.IsNullOrWhiteSpace(eventName)) {
            return;
        }
        if (!IsRecognizedUpdaterReadyEvent(eventName)) {
            throw new ArgumentException("Неверный канал готовности обновления.");
        }
        using (var readyEvent = EventWaitHandle.OpenExisting(eventName)) {
            readyEvent.Set();
        }
        // Only the part up to and including the last dot is logged, which leaves out the unique
        // token.
        SetupLog.Write("UPDATER_HANDOFF_READY|event=" +
            eventName.Substring(0, eventName.LastIndexOf('.') + 1));
    }

    /// <summary>
    /// There are two accepted prefixes, and each must be followed by nothing but a GUID in 32-digit
    /// N form.
    /// </summary>
    private static bool IsRecognizedUpdaterReadyEvent(string eventName) {
        return HasUpdaterReadyEventPrefix(eventName, @"Local\SoulchainUpdateReady.") ||
               HasUpdaterReadyEventPrefix(eventName, @"Local\SoulchainUpdaterReady.");
    }

    private static bool HasUpdaterReadyEventPrefix(string eventName, string prefix) {
        if (!eventName.StartsWith(prefix, StringComparison.Ordinal)) {
            return false;
        }
        string token = eventName.Substring(prefix.Length);
        Guid parsed;
        // A token such as 32 hex digits passes. Braces, hyphens or any other length fail the
        // length check before parsing.
        return token.Length == 32 &&
               Guid.TryParseExact(token, "N", out parsed);
    }

    /// <summary>
    /// An explicit --game-root that has data.win, chapter1_windows and chapter5_windows is judged
    /// by its installed state. Otherwise the executable's folder and its parents are searched for
    /// data.win and chapter5_windows.
    /// </summary>
    private static bool RequiresInitialInstall(string[] args) {
        for (int i = 0; i + 1 < args.Length; i++) {
            if (String.Equals(args[i], "--game-root", StringComparison.OrdinalIgnoreCase)) {
                string root = Path.GetFullPath(args[i + 1]).TrimEnd(Path.DirectorySeparatorChar);
                if (!File.Exists(Path.Combine(root, "data.win"))
                    || !Directory.Exists(Path.Combine(root, "chapter1_windows"))
                    || !Directory.Exists(Path.Combine(root, "chapter5_windows"))) {
                    // A given root without the game files does not by itself mean an install is
                    // needed: the loop stops and falls through to the parent-folder search.
                    break;
                }
                return !ReleaseEnvironment.HasInstalledState(root);
            }
        }
        var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory
            .TrimEnd(Path.DirectorySeparatorChar));
        while (current != null) {
            if (File.Exists(Path.Combine(current.FullName, "data.win"))
                && Directory.Exists(Path.Combine(current.FullName, "chapter5_windows"))) {
                return !ReleaseEnvironment.HasInstalledState(current.FullName);
            }
            current = current.Parent;
        }
        // If no game folder is found anywhere up the tree, a first install is required.
        return true;
    }

    /// <summary>
    /// Best-effort: waits at most 1000 ms for the running instance's pipe and writes one ACTIVATE
    /// line. Any failure, including a timeout, is swallowed.
    /// </summary>
    static void SendActivation(string[] args) {
        try {
            using (var client = new NamedPipeClientStream(".", ActivationPipe,
                        PipeDirection.Out)) {
                client.Connect(1000);
                var bytes = Encoding.UTF8.GetBytes("ACTIVATE\n");
                client.Write(bytes, 0, bytes.Length);
                client.Flush();
            }
        } catch {
        }
    }

    /// <summary>
    /// The pipe allows one instance. Each loop iteration accepts one connection, reads a single
    /// line and closes it, so clients are served one after another.
    /// </summary>
    static void StartActivationServer(SoulchainLauncherForm form) {
        var thread = new Thread(delegate() {
            while (!form.IsDisposed) {
                try {
                    using (var server = new NamedPipeServerStream(ActivationPipe,
                            PipeDirection.In, 1, PipeTransmissionMode.Byte,
                            PipeOptions.None)) {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server, Encoding.UTF8, false,
                                                            256, true)) {
                            // Messages are compared exactly after trimming. ACTIVATE and
                            // EXIT_FOR_UPDATE are run on the UI thread through BeginInvoke, and
                            // any other text is ignored.
                            string message = (reader.ReadLine() ?? "").Trim();
                            if (String.Equals(message, "ACTIVATE", StringComparison.Ordinal)) {
                                form.BeginInvoke(new MethodInvoker(delegate() {
                                    form.ActivateFromBootstrap();
                                }));
                            } else if (String.Equals(message, "EXIT_FOR_UPDATE",
                                                    StringComparison.Ordinal)) {
                                form.BeginInvoke(new MethodInvoker(delegate() {
                                    form.ExitForVerifiedUpdate();
                                }));
                            }
                        }
                    }
                } catch (IOException) {
                } catch (ObjectDisposedException) {
                    break;
                } catch (InvalidOperationException) {
                    continue;
                }
            }
        });
        // A background thread, so the blocking WaitForConnection never keeps the process alive
        // after the window closes.
        thread.IsBackground = true;
        thread.Name = "Soulchain launcher activation";
        thread.Start();
    }
}

/// <summary>
/// Uninstall window with a label and a progress bar. It starts removal when first shown and will
/// not close until progress reaches 100.
/// </summary>
internal sealed class SoulchainUninstallForm : Form {
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool MoveFileEx(string existing, string replacement, int flags);
    /// <summary>
    /// MoveFileEx flag that defers the operation until restart; with a null destination, this
    /// schedules deletion.
    /// </summary>
    const int MoveFileDelayUntilReboot = 0x00000004;

    private readonly string gameRoot;
    private readonly int launcherPid;
    private readonly Label detail;
    private readonly ProgressBar progress;

    internal SoulchainUninstallForm(string root, int waitPid) {
        gameRoot = root;
        launcherPid = waitPid;
        Text = "SOUL CHAIN - УДАЛЕНИЕ";
        ClientSize = new System.Drawing.Size(620, 190);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = System.Drawing.Color.FromArgb(25, 28, 33);
        ForeColor = System.Drawing.Color.White;
        detail = new Label();
        detail.SetBounds(28, 30, 564, 64);
        detail.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
        detail.Text = "ПОДГОТОВКА УДАЛЕНИЯ…";
        progress = new ProgressBar();
        progress.SetBounds(28, 116, 564, 28);
        progress.Minimum = 0;
        progress.Maximum = 100;
        Controls.Add(detail);
        Controls.Add(progress);
        // Work starts on Shown rather than in the constructor, so the window handle exists before
        // the worker calls BeginInvoke.
        Shown += (sender, e) => BeginUninstall();
        // Closing is cancelled while progress is below 100. Both completion paths set 100 before
        // calling Close, so only they can close the window.
        FormClosing += (sender, e) => {
            if (progress.Value < 100) {
                e.Cancel = true;
            }
        };
    }

    private void BeginUninstall() {
        ThreadPool.QueueUserWorkItem(delegate(object state) {
            try {
                if (String.IsNullOrWhiteSpace(gameRoot)) {
                    throw new DirectoryNotFoundException("Не указана папка DELTARUNE.");
                }
                // Waits up to 15000 ms for the launcher process to exit. A pid that no longer
                // exists throws ArgumentException, which is treated as the process being gone.
                if (launcherPid > 0) {
                    try {
                        using (Process launcher = Process.GetProcessById(launcherPid)) {
                            launcher.WaitForExit(15000);
                        }
                    } catch (ArgumentException) {
                    }
                }
                // ReportProgress is passed as the callback and may be called from this worker
                // thread, which is why it marshals its own updates.
                UnifiedInstallEngine.UninstallAll(gameRoot, ReportProgress);
                ScheduleSelfCleanup();
                BeginInvoke(new MethodInvoker(delegate() {
                    progress.Value = 100;
                    detail.Text = "SOUL CHAIN УДАЛЁН. ПРОВЕРКА ПЕРЕДАНА STEAM.";
                    MessageBox.Show(this,
                        "Soul Chain удалён. Команда проверки DELTARUNE передана Steam. Дождитесь завершения проверки в Steam перед запуском игры.",
                        "SOUL CHAIN", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }));
            } catch (Exception error) {
                SetupLog.Write("УДАЛЕНИЕ SOUL CHAIN: " + error);
                try {
                    BeginInvoke(new MethodInvoker(delegate() {
                        progress.Value = 100;
                        detail.Text = "УДАЛЕНИЕ НЕ ЗАВЕРШЕНО";
                        MessageBox.Show(this, error.Message, "SOUL CHAIN - УДАЛЕНИЕ",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Close();
                    }));
                } catch (InvalidOperationException) {
                }
            }
        });
    }

    private void ReportProgress(int percent, string text) {
        try {
            BeginInvoke(new MethodInvoker(delegate() {
                // Percent is clamped to 0..100, so 120 shows as 100 and -5 as 0. Blank text falls
                // back to a default status line.
                progress.Value = Math.Max(0, Math.Min(100, percent));
                detail.Text = String.IsNullOrWhiteSpace(text) ? "УДАЛЕНИЕ SOUL CHAIN…" : text;
            }));
        } catch (InvalidOperationException) {
        }
    }

    /// <summary>
    /// Schedules deletion at reboot only when running as SoulchainUninstall.exe in a folder named
    /// by an N-form GUID directly under the temp SoulchainUninstall folder, for example
    /// TEMP\SoulchainUninstall\&lt;32 hex digits&gt;\SoulchainUninstall.exe. Any other location is
    /// left alone.
    /// </summary>
    private static void ScheduleSelfCleanup() {
        var executable = Path.GetFullPath(Application.ExecutablePath);
        var directory = Path.GetDirectoryName(executable);
        var allowedRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(),
                                                        "SoulchainUninstall"));
        Guid token;
        if (!String.IsNullOrEmpty(directory)
            && String.Equals(Path.GetFileName(executable), "SoulchainUninstall.exe",
                            StringComparison.OrdinalIgnoreCase)
            && String.Equals(Path.GetDirectoryName(directory), allowedRoot,
                            StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(Path.GetFileName(directory), "N", out token)) {
            // The executable is queued before its folder, so the file is already gone when the
            // folder's deletion runs at reboot.
            MoveFileEx(executable, null, MoveFileDelayUntilReboot);
            if (!String.IsNullOrEmpty(directory)) {
                MoveFileEx(directory, null, MoveFileDelayUntilReboot);
            }
        }
    }
}
