/*
 * Locates the Steam install of one app by its app id and checks a previously recorded game root
 * against Steam's own registration. A quick pass gathers Steam roots from environment variables,
 * Linux home folders, removable-media mounts, the registry and Program Files, expands each through
 * libraryfolders.vdf, and probes every library's appmanifest in parallel. If that finds nothing
 * matching, a pool of threads walks every ready drive looking for folders that contain steamapps.
 * Both public entry points run under an in-process lock plus a named cross-process mutex, so only
 * one probe runs at a time. Paths are normalized throughout so that set lookups and equality
 * checks compare like with like.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalneFen.Setup {
    /// <summary>
    /// Stateless apart from the shared lock; every result is recomputed from disk, registry and
    /// environment on each call.
    /// </summary>
    internal static class SteamLocator {
        // Steam app id for DELTARUNE. Registration authority is Steam's appmanifest
        // ACF, not merely the presence of Steam's common DELTARUNE directory.
        private const string DeltaruneAppId = "1671210";
        // Bounded number of concurrent discovery workers. The lock prevents one
        // setup build from running a second concurrent probe.
        private const int DiscoveryWorkers = 5;
        /// <summary>
        /// Taken before the named mutex in WithDiscoveryLock, so threads of one process queue here
        /// and only one of them at a time waits on the mutex.
        /// </summary>
        private static readonly object DiscoveryLock = new object();

        /// <summary>
        /// Used only by IsVolumeMountPoint; the call succeeds only for paths that are volume mount
        /// points.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool GetVolumeNameForVolumeMountPoint(
            string volumeMountPoint,
            StringBuilder volumeName,
            int volumeNameSize
        );

        /// <summary>
        /// Returns the first registered game root found in any library, or null; a null expected
        /// root makes MatchesExpectedRoot accept any candidate.
        /// </summary>
        public static string FindDeltarune() {
            return WithDiscoveryLock(() => {
                return FindDeltaruneCore(null);
            });
        }

        // A prior install counts only if its recorded root is still a
        // Steam-registered DELTARUNE app in its own library OR a fresh full
        // discovery finds that exact root. The common/DELTARUNE directory shape
        // is never sole authority.
        public static bool IsRegisteredDeltaruneInstall(string gameRoot) {
            // A path that cannot be normalized is reported as not registered instead of throwing.
            if (string.IsNullOrWhiteSpace(gameRoot)) return false;
            string normalizedGameRoot;
            try { normalizedGameRoot = NormalizeHostPath(gameRoot); }
            catch { return false; }

            return WithDiscoveryLock(() => {
                // Cheap check first: treat the path as library/steamapps/common/dir and read only
                // that library's manifest.
                var resolved = ResolveSelectedRegisteredDeltarune(normalizedGameRoot);
                if (!string.IsNullOrWhiteSpace(resolved)
                    && string.Equals(normalizedGameRoot, Normalize(resolved), StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
                // Full discovery constrained to this exact root, so a match elsewhere on disk does
                // not count.
                var rediscovered = FindDeltaruneCore(normalizedGameRoot);
                return !string.IsNullOrWhiteSpace(rediscovered);
            });
        }

        /// <summary>
        /// Runs action while holding both the monitor lock and the named mutex, and returns its
        /// result.
        /// </summary>
        private static T WithDiscoveryLock<T>(Func<T> action) {
            lock (DiscoveryLock) {
                // A named mutex also serializes separate processes.
                using (var processLock = new Mutex(false, "Local\\SoulchainSteamDiscovery.v3")) {
                    var acquired = false;
                    try {
                        // An abandoned mutex is still owned by this thread once the exception is
                        // thrown, so it is treated as acquired and released later.
                        try { acquired = processLock.WaitOne(); }
                        catch (AbandonedMutexException) { acquired = true; }
                        return action();
                    } finally {
                        // ReleaseMutex is only valid for the owning thread, hence the guard for a
                        // wait that never succeeded.
                        if (acquired) processLock.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// expectedRoot null means "any registered install"; otherwise only that exact root counts
        /// as found.
        /// </summary>
        private static string FindDeltaruneCore(string expectedRoot) {
            // Fast path: Steam's library list. Only a registered-root match for
            // the expected root ends it; otherwise every disk is searched.
            var found = FindInKnownLibraries(expectedRoot);
            // The disk walk runs only when no library matched, so on a typical machine the slow
            // path is skipped.
            return !string.IsNullOrWhiteSpace(found)
                ? found
                : FindOnAllDisks(expectedRoot);
        }

        // First pass: walk down from each Steam root. Library probing is
        // parallelized with bounded concurrency and only exact-root matches stop
        // the fast path. Duplicate library paths are normalized and deduplicated.
        private static string FindInKnownLibraries(string expectedRoot) {
            var libraries = new List<string>();
            var seenLibraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // FindSteamRoots and FindLibraries are consumed eagerly here; an I/O or access error
            // stops collection but keeps the libraries already gathered.
            try {
                foreach (var steamRoot in FindSteamRoots()) {
                    foreach (var library in FindLibraries(steamRoot)) {
                        string lib;
                        try { lib = Normalize(library); }
                        catch { continue; }
                        // The set holds normalized paths, so "D:\Lib" and "d:\lib\" collapse to
                        // one entry before probing.
                        if (seenLibraries.Add(lib)) libraries.Add(lib);
                    }
                }
            } catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // No libraries means nothing to probe; the caller then falls back to the disk walk.
            if (libraries.Count == 0) return null;

            string found = null;
            using (var cancellation = new CancellationTokenSource()) {
                try {
                    // Libraries are probed with at most DiscoveryWorkers parallel iterations;
                    // which match wins depends on timing, not list order.
                    Parallel.ForEach(
                        libraries,
                        new ParallelOptions { MaxDegreeOfParallelism = DiscoveryWorkers, CancellationToken = cancellation.Token },
                        (library, state) => {
                            var candidate = ResolveRegisteredDeltarune(library);
                            if (!MatchesExpectedRoot(candidate, expectedRoot)) return;
                            // Keeps only the first match; later matches from other iterations
                            // leave found unchanged.
                            Interlocked.CompareExchange(ref found, candidate, null);
                            // Cancelling the token makes Parallel.ForEach throw
                            // OperationCanceledException, which is caught below and found is
                            // returned as set.
                            cancellation.Cancel();
                            state.Stop();
                        }
                    );
                } catch (OperationCanceledException) { }
            }
            return found;
        }

        // Fallback: worker threads seed from each ready drive root and walk
        // every reachable directory. Reparse-point directories other than
        // volume mount points are pruned (never descended) to avoid symlink
        // loops and off-disk storage.
        private static string FindOnAllDisks(string expectedRoot) {
            // One normalized root per ready drive; with none there is nothing to walk.
            var seeds = GetSearchRoots();
            if (seeds.Count == 0) return null;

            var queue = new ConcurrentQueue<string>();
            // Records every directory ever queued so that no directory is processed twice across
            // threads.
            var queued = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            foreach (var seed in seeds) {
                if (queued.TryAdd(seed, 0)) queue.Enqueue(seed);
            }
            if (queue.IsEmpty) return null;

            // The semaphore count tracks queued items, so a worker waits until a directory is
            // ready instead of spinning on an empty queue.
            using (var workSignal = new SemaphoreSlim(queue.Count))
            using (var cancellation = new CancellationTokenSource()) {
                // pending counts directories queued but not yet finished; it reaches zero only
                // when the whole tree is done.
                var pending = queue.Count;
                string found = null;
                var threads = new List<Thread>();
                ThreadStart worker = () => {
                    while (!cancellation.IsCancellationRequested) {
                        // Wait times out after 250 ms so idle workers recheck whether all work is
                        // finished or cancellation was requested.
                        if (!workSignal.Wait(250)) {
                            if (Volatile.Read(ref pending) == 0) return;
                            continue;
                        }

                        string directory;
                        if (!queue.TryDequeue(out directory)) continue;
                        try {
                            if (cancellation.IsCancellationRequested) break;
                            // Each directory is checked as a possible Steam library before its
                            // children are queued.
                            var candidate = ResolveSearchDirectory(directory);
                            if (MatchesExpectedRoot(candidate, expectedRoot)) {
                                Interlocked.CompareExchange(ref found, candidate, null);
                                cancellation.Cancel();
                                // break leaves the loop, but the finally block still decrements
                                // pending for this directory.
                                break;
                            }
                            foreach (var child in EnumerateSearchChildren(directory)) {
                                if (cancellation.IsCancellationRequested) break;
                                if (!queued.TryAdd(child, 0)) continue;
                                // pending is raised before the child is queued and signalled, so
                                // it cannot fall to zero while a child is still waiting.
                                Interlocked.Increment(ref pending);
                                queue.Enqueue(child);
                                workSignal.Release();
                            }
                        } finally {
                            // Example: one seed C:\ gives pending 1; finding three children raises
                            // it to 4 and finishing C:\ lowers it to 3. The worker that brings it
                            // to 0 cancels the token so every worker stops.
                            if (Interlocked.Decrement(ref pending) == 0) cancellation.Cancel();
                        }
                    }
                };

                // Exactly DiscoveryWorkers threads share the one queue, semaphore and counter.
                for (var i = 0; i < DiscoveryWorkers; i++) {
                    var thread = new Thread(worker);
                    // Background threads do not keep the process alive if it exits while a walk is
                    // running.
                    thread.IsBackground = true;
                    thread.Name = "SoulchainSteamDiscovery-" + (i + 1);
                    threads.Add(thread);
                    thread.Start();
                }
                // Waits for all workers, so found is final once returned.
                foreach (var thread in threads) thread.Join();
                return found;
            }
        }

        // Ready drives with a root directory, including mapped network drives.
        private static List<string> GetSearchRoots() {
            var roots = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (var drive in DriveInfo.GetDrives()) {
                    try {
                        // Drives that are not ready (such as an empty removable drive) or that
                        // have no root directory are skipped; an error on one drive skips only
                        // that drive.
                        if (!drive.IsReady || drive.DriveType == DriveType.NoRootDirectory) continue;
                        var root = Normalize(drive.RootDirectory.FullName);
                        if (seen.Add(root)) roots.Add(root);
                    } catch { }
                }
            } catch { }
            return roots;
        }

        /// <summary>
        /// Returns a registered game root when directory is a library or a steamapps folder,
        /// otherwise null; for example D:\Games\steamapps probes the library D:\Games.
        /// </summary>
        private static string ResolveSearchDirectory(string directory) {
            try {
                var name = Path.GetFileName(
                    directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.Equals(name, "steamapps", StringComparison.OrdinalIgnoreCase)) {
                    var libraryRoot = Directory.GetParent(directory);
                    return libraryRoot == null ? null : ResolveRegisteredDeltarune(libraryRoot.FullName);
                }
                var steamapps = Path.Combine(directory, "steamapps");
                // A directory that holds a steamapps child is probed as a library itself.
                return Directory.Exists(steamapps) ? ResolveRegisteredDeltarune(directory) : null;
            } catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
        }

        private static IEnumerable<string> EnumerateSearchChildren(string directory) {
            // Directories pruned by name, and reparse points other than volume mount points, are
            // not listed at all.
            if (IsPrunedDirectory(directory) || HasReparsePoint(directory) && !IsVolumeMountPoint(directory)) {
                yield break;
            }
            var name = Path.GetFileName(
                directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // A steamapps folder was already resolved as a library by ResolveSearchDirectory, so
            // its contents are not walked.
            if (string.Equals(name, "steamapps", StringComparison.OrdinalIgnoreCase)) {
                 yield break;
            }
            string[] children;
            // An unreadable directory yields no children, and the walk continues elsewhere.
            try { children = Directory.GetDirectories(directory); }
            catch (UnauthorizedAccessException) { yield break; }
            catch (IOException) { yield break; }
            foreach (var child in children) {
                if (IsPrunedDirectory(child)) continue;
                if (HasReparsePoint(child) && !IsVolumeMountPoint(child)) continue;
                string normalized;
                // Children are normalized so that the queued set deduplicates them with the same
                // keys as the seeds.
                try { normalized = Normalize(child); }
                catch { continue; }
                yield return normalized;
            }
        }

        /// <summary>
        /// Returns true for system folder names that are skipped by the walk, and also when the
        /// name cannot be read.
        /// </summary>
        private static bool IsPrunedDirectory(string path) {
            string name;
            try {
                name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar));
            } catch { return true; }
            return string.Equals(name, "Windows", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "System Volume Information", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Recovery", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Config.Msi", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasReparsePoint(string path) {
            try {
                var attrs = File.GetAttributes(path);
                return (attrs & FileAttributes.ReparsePoint) != 0;
            } catch { return true; }
        }

        private static bool IsVolumeMountPoint(string path) {
            // Volume mount points exist only on hosts with a backslash separator; elsewhere the
            // answer is always false.
            if (Path.DirectorySeparatorChar != '\\') return false;
            try {
                // The Win32 call expects a trailing backslash, so separators are unified and one
                // is appended.
                var root = path.TrimEnd('\\', '/').Replace('/', '\\') + "\\";
                var volumeName = new StringBuilder(50);
                return GetVolumeNameForVolumeMountPoint(root, volumeName, volumeName.Capacity);
            } catch { return false; }
        }

        private static bool MatchesExpectedRoot(string candidate, string expectedRoot) {
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            // With no expected root, any non-blank candidate counts as a match.
            if (string.IsNullOrWhiteSpace(expectedRoot)) return true;
            try { return string.Equals(Normalize(candidate), Normalize(expectedRoot), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Lazy sequence of existing, deduplicated Steam roots, yielded in a fixed order:
        /// compatibility client path, Linux home roots, removable-media libraries, registry values,
        /// then Program Files (x86).
        /// </summary>
        private static IEnumerable<string> FindSteamRoots() {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string p;
            // Read from the environment variable STEAM_COMPAT_CLIENT_INSTALL_PATH, kept only when
            // it names an existing directory.
            p = TryNormalizeExistingDirectory(Environment.GetEnvironmentVariable("STEAM_COMPAT_CLIENT_INSTALL_PATH"));
            if (!string.IsNullOrWhiteSpace(p) && roots.Add(p)) yield return p;

            // Native Linux Steam/Proton: Wine maps the host file system to Z:, and
            // the game files live under the Linux user's .steam/.local/share Steam roots.
            foreach (var linuxHome in FindLinuxHomeDirectories()) {
                foreach (var relative in new[] {
                    ".steam/root",
                    ".steam/steam",
                    ".steam/debian-installation",
                    ".local/share/Steam",
                    ".var/app/com.valvesoftware.Steam/.local/share/Steam",
                    ".var/app/com.valvesoftware.Steam/data/Steam",
                    "snap/steam/common/.local/share/Steam",
                }) {
                    // For example, home /home/deck with .steam/root becomes
                    // /home/deck/.steam/root, and on a backslash host NormalizeHostPath turns it
                    // into Z:\home\deck\.steam\root.
                    p = TryNormalizeExistingDirectory(CombineHostPath(linuxHome, relative));
                    if (!string.IsNullOrWhiteSpace(p) && roots.Add(p)) yield return p;
                }
            }

            // These mount folders already contain steamapps; as roots they are also probed for
            // libraryfolders.vdf by FindLibraries.
            foreach (var library in FindSteamDeckMountLibraries()) {
                if (roots.Add(library)) yield return library;
            }

            // Steam's registry install path values.
            foreach (var registryKey in new[] {
                "HKEY_CURRENT_USER\\Software\\Valve\\Steam|SteamPath",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Valve\\Steam|InstallPath",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Valve\\Steam|InstallPath",
            }) {
                string path = null;
                try {
                    // Each entry is "key path|value name"; a missing key or value yields null and
                    // the entry is skipped.
                    var parts = registryKey.Split('|');
                    var raw = Microsoft.Win32.Registry.GetValue(parts[0], parts[1], null);
                    path = raw as string;
                    if (!string.IsNullOrWhiteSpace(path)) path = NormalizeHostPath(path);
                } catch { }
                // A registry path is yielded only after normalization and only when the directory
                // exists.
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && roots.Add(path)) yield return path;
            }

            var programX86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
            if (Directory.Exists(programX86) && roots.Add(programX86)) yield return programX86;
        }

        // Steam library folders can live on any drive. Follow Steam's own
        // libraryfolders.vdf list.
        private static IEnumerable<string> FindLibraries(string steamRoot) {
            var result = new List<string>();
            try {
                AddLibrary(result, steamRoot);
                var vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf)) {
                    var text = File.ReadAllText(vdf);
                    // Matches "path" entries and captures the quoted value.
                    foreach (Match m in Regex.Matches(text, "\\\"path\\\"\\s+\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase)) {
                        AddLibrary(result, m.Groups[1].Value);
                    }
                    // libraryfolders.vdf also has compatibility entries such as "0" "D:\\SteamLibrary".
                    foreach (Match m in Regex.Matches(text, "^\\s*\\\"[0-9]+\\\"\\s+\\\"([^\\\"]+)\\\"\\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)) {
                        // Multiline anchors make this match only whole lines of the form
                        // "<number>" "<path>".
                        AddLibrary(result, m.Groups[1].Value);
                    }
                }
            } catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            return result;
        }

        private static void AddLibrary(List<string> result, string encodedPath) {
            if (string.IsNullOrWhiteSpace(encodedPath)) return;
            string path;
            // VDF text escapes backslashes, so "D:\\\\Lib" read from the file becomes D:\Lib
            // before normalization.
            try { path = NormalizeHostPath(encodedPath.Replace("\\\\", "\\")); }
            catch { return; }
            if (!Directory.Exists(path)) return;
            // Compared after normalization so the same folder listed twice in different forms is
            // added once.
            if (result.Exists(p => string.Equals(Normalize(p), path, StringComparison.OrdinalIgnoreCase))) return;
            result.Add(path);
        }

        // Verify this library's appmanifest for DELTARUNE, then validate the
        // game root it names.
        private static string ResolveRegisteredDeltarune(string library) {
            try {
                var manifest = Path.Combine(library, "steamapps", "appmanifest_" + DeltaruneAppId + ".acf");
                if (!File.Exists(manifest)) return null;
                var text = File.ReadAllText(manifest);
                // The manifest's own appid must equal the id in its file name.
                if (!string.Equals(ReadAcfValue(text, "appid"), DeltaruneAppId, StringComparison.Ordinal)) return null;
                // The manifest must belong to Steam's public universe.
                if (!string.Equals(ReadAcfValue(text, "universe"), "1", StringComparison.Ordinal)) return null;
                int stateFlags;
                // StateFlags must parse, be nonzero and have bit 0 clear; for example 4 passes,
                // while 0, 1025 or a non-number is rejected.
                if (!int.TryParse(ReadAcfValue(text, "StateFlags"), out stateFlags) || stateFlags == 0
                    || (stateFlags & 1) != 0) {
                    return null;
                }
                var installDir = ReadAcfValue(text, "installdir");
                if (string.IsNullOrWhiteSpace(installDir)
                    || Path.IsPathRooted(installDir)
                    || installDir == "."
                    || installDir == ".."
                    || installDir.IndexOf(Path.DirectorySeparatorChar) >= 0
                    || installDir.IndexOf(Path.AltDirectorySeparatorChar) >= 0) {
                    // Rejects empty, rooted, dot or multi-segment values so the path cannot leave
                    // steamapps\common.
                    return null; // Steam's ACF contract is one library-relative child component, not traversal
                }
                var root = Path.Combine(library, "steamapps", "common", installDir);
                // The candidate root is passed to SafePath.ValidateGameRoot and its result is
                // returned as is.
                return SafePath.ValidateGameRoot(root, true);
            } catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Works only for paths shaped library\steamapps\common\dir; for example
        /// E:\Lib\steamapps\common\Game probes the library E:\Lib.
        /// </summary>
        private static string ResolveSelectedRegisteredDeltarune(string gameRoot) {
            try {
                var gameDirectory = new DirectoryInfo(gameRoot);
                var common = gameDirectory.Parent;
                var steamapps = common == null ? null : common.Parent;
                if (common == null || steamapps == null
                    || !string.Equals(common.Name, "common", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(steamapps.Name, "steamapps", StringComparison.OrdinalIgnoreCase)) {
                    return null;
                }
                var libraryRoot = steamapps.Parent;
                if (libraryRoot == null) return null;
                var resolved = ResolveRegisteredDeltarune(libraryRoot.FullName);
                // The manifest must name this same folder; a library whose manifest points to
                // another installdir does not confirm gameRoot.
                return !string.IsNullOrWhiteSpace(resolved)
                    && string.Equals(Normalize(resolved), Normalize(gameRoot), StringComparison.OrdinalIgnoreCase)
                    ? resolved
                    : null;
            } catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
        }

        // Native Linux Steam keeps SteamPath as ~/.local/share/Steam. Candidate
        // homes come from the environment, the Steam Deck default and the
        // entries under /home.
        private static IEnumerable<string> FindLinuxHomeDirectories() {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in new[] {
                Environment.GetEnvironmentVariable("HOME"),
                Environment.GetEnvironmentVariable("WINEHOMEDIR"),
                HomeForUser(Environment.GetEnvironmentVariable("USER")),
                HomeForUser(Environment.GetEnvironmentVariable("LOGNAME")),
                "/home/deck",
            }) {
                var normalized = TryNormalizeExistingDirectory(candidate);
                if (!string.IsNullOrWhiteSpace(normalized) && result.Add(normalized)) yield return normalized;
            }
            // Each child of /home is offered as a home, after the environment-based candidates.
            var homeRoot = TryNormalizeExistingDirectory("/home");
            if (string.IsNullOrWhiteSpace(homeRoot)) yield break;
            string[] homes;
            try { homes = Directory.GetDirectories(homeRoot); }
            catch { yield break; }
            foreach (var home in homes) {
                var normalized = TryNormalizeExistingDirectory(home);
                if (!string.IsNullOrWhiteSpace(normalized) && result.Add(normalized)) yield return normalized;
            }
        }

        // Safe subset of SteamOS external-storage mounts: libraries directly
        // below /run/media/<user>.
        private static IEnumerable<string> FindSteamDeckMountLibraries() {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var user in new[] {
                Environment.GetEnvironmentVariable("USER"),
                Environment.GetEnvironmentVariable("LOGNAME"),
                "deck",
            }) {
                // User names failing IsSafeUnixUser are not placed into a path.
                if (!IsSafeUnixUser(user)) continue;
                var mediaRoot = TryNormalizeExistingDirectory("/run/media/" + user);
                if (string.IsNullOrWhiteSpace(mediaRoot)) continue;
                string[] children;
                try { children = Directory.GetDirectories(mediaRoot); }
                catch { continue; }
                foreach (var child in children) {
                    var normalized = TryNormalizeExistingDirectory(child);
                    if (string.IsNullOrWhiteSpace(normalized)
                        || !Directory.Exists(Path.Combine(normalized, "steamapps"))
                        || !result.Add(normalized)) continue;
                    yield return normalized;
                }
            }
        }

        /// <summary>
        /// Returns null when the name is blank or fails the character pattern, so no path is built
        /// from it.
        /// </summary>
        private static string HomeForUser(string user) {
            if (!IsSafeUnixUser(user)) return null;
            return "/home/" + user;
        }

        private static bool IsSafeUnixUser(string user) {
            // Allows only letters, digits, dot, underscore and hyphen; a slash or space fails the
            // match.
            return !string.IsNullOrWhiteSpace(user) && Regex.IsMatch(user, "^[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant);
        }

        // Unix-shaped separators are intentional on Steam Deck/Wine. Do not
        // Path.Combine a Linux absolute path on Windows: it would inject a
        // drive/backslash dialect into the same logical key across the boundary.
        private static string CombineHostPath(string root, string relative) {
            // Joins with a forward slash whatever the host, so the result can still be mapped by
            // NormalizeHostPath.
            if (string.IsNullOrWhiteSpace(root)) return null;
            return root.TrimEnd('/', '\\') + "/" + relative;
        }

        /// <summary>
        /// Returns a normalized path only when it exists as a directory; blank input, normalization
        /// errors and missing folders all give null.
        /// </summary>
        private static string TryNormalizeExistingDirectory(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try {
                var normalized = NormalizeHostPath(value);
                return Directory.Exists(normalized) ? normalized : null;
            } catch { return null; }
        }

        private static string NormalizeHostPath(string path) {
            // A shell may already have expanded an unquoted -game $HOME/path. On Linux,
            // map POSIX absolutes through host Wine's Z: namespace before Windows Path
            // normalization, whose native IO would otherwise resolve them to C:\home.
            var value = path.Trim().Trim('"');
            var home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrWhiteSpace(home)) {
                if (value.Equals("$HOME", StringComparison.Ordinal) || value.StartsWith("$HOME/", StringComparison.Ordinal)) {
                    // Substring(5) drops "$HOME"; with HOME=/home/deck, "$HOME/games" becomes
                    // "/home/deck/games". "$HOMEX" is left as is.
                    value = home.TrimEnd('/', '\\') + value.Substring(5);
                }
            }
            if (Path.DirectorySeparatorChar == '\\' && value.StartsWith("/", StringComparison.Ordinal)) {
                // On a backslash host, /home/deck becomes Z:\home\deck.
                value = "Z:" + value.Replace('/', '\\');
            }
            return Normalize(value);
        }

        /// <summary>
        /// Produces the comparison key used everywhere here: an absolute path without trailing
        /// separators.
        /// </summary>
        private static string Normalize(string path) {
            var fullPath = Path.GetFullPath(path);
            var root = Path.GetPathRoot(fullPath);
            // A bare root keeps its separator, since "C:" without it would mean the current
            // directory of drive C.
            if (!string.IsNullOrWhiteSpace(root) && string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase)) return root;
            // For example D:\Lib\ becomes D:\Lib.
            return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Returns the first quoted value whose quoted key matches name, ignoring case; for
        /// "installdir"  "Game" it returns Game, and it returns null when there is no match or the
        /// value is empty.
        /// </summary>
        private static string ReadAcfValue(string text, string name) {
            var match = Regex.Match(text, "\\\"" + Regex.Escape(name) + "\\\"\\s+\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
