/*
 * Helpers shared by setup and the launcher it starts. One-shot intent files in a per-user folder
 * carry a launch-after-update request and a chosen release environment across a process restart.
 * Each is written through a temp file, then read back once, matched against the game folder,
 * checked for age and deleted. LauncherUpdateHandoff finds the active version's launcher through
 * current.json, starts it, and stops running launchers from the versions folder after first asking
 * them over a named pipe to exit. The other classes hold product constants, a DPAPI-protected
 * per-user access token with the request headers built from it, JSON file helpers, and a
 * disk-space exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalneFen.Setup {
    internal static class LaunchAfterUpdateIntent {
        private const string FileName = "launch-after-update.intent";
        private const string EnvironmentFileName = "launch-environment.intent";
        /// <summary>
        /// Intents older than this are treated as stale and ignored.
        /// </summary>
        private static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(10);

        /// <summary>
        /// When set, replaces the per-user folder so tests can use their own directory.
        /// </summary>
        internal static string TestDataRoot { get; set; }

        private static string DataRoot {
            get {
                if (!string.IsNullOrWhiteSpace(TestDataRoot)) return Path.GetFullPath(TestDataRoot);
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvaren", "Soulchain");
            }
        }

        /// <summary>
        /// Writes three lines: format version "1", current UTC ticks, and the normalized game root
        /// as Base64 of its UTF-8 bytes, which keeps any path on a single line.
        /// </summary>
        public static void Request(string gameRoot) {
            var root = DataRoot;
            Directory.CreateDirectory(root);
            var final = Path.Combine(root, FileName);
            var temp = Path.Combine(root, FileName + ".new-" + Guid.NewGuid().ToString("N"));
            var content = "1\n" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(NormalizeRoot(gameRoot)));
            // Content goes to a uniquely named temp file first so a reader never sees a
            // half-written intent; the finally block removes the temp if the move did not happen.
            try {
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                if (File.Exists(final)) File.Delete(final);
                File.Move(temp, final);
            } finally {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Returns true only for a well-formed intent for this game root whose age is between minus
        /// one minute and ten minutes. Malformed files are deleted, an intent for another root is
        /// left for that root, and a matching intent is deleted whether fresh or stale, so it fires
        /// at most once.
        /// </summary>
        public static bool TryConsume(string gameRoot) {
            var intent = Path.Combine(DataRoot, FileName);
            if (!File.Exists(intent)) return false;
            var consumable = false;
            try {
                var lines = File.ReadAllLines(intent, Encoding.UTF8);
                if (lines.Length != 3 || lines[0] != "1") { consumable = true; return false; }
                long ticks;
                // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                // parse.
                if (!long.TryParse(lines[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ticks)) {
                    consumable = true;
                    return false;
                }
                byte[] encodedRoot;
                try {
                    encodedRoot = Convert.FromBase64String(lines[2]);
                } catch (FormatException) {
                    consumable = true;
                    return false;
                }
                // A blank caller root or a stored root that NormalizeRoot rejects throws
                // ArgumentException out of this method while the file is not yet marked for
                // deletion.
                var requestedRoot = NormalizeRoot(gameRoot);
                var requestedPath = NormalizeRoot(Encoding.UTF8.GetString(encodedRoot));
                if (!string.Equals(requestedRoot, requestedPath, StringComparison.OrdinalIgnoreCase)) return false;
                consumable = true;
                DateTime value;
                // Ticks beyond DateTime's range throw; the intent then returns false but is still
                // deleted, since it already matched this root.
                try { value = new DateTime(ticks, DateTimeKind.Utc); }
                catch (ArgumentOutOfRangeException) { return false; }
                var age = DateTime.UtcNow - value;
                // Up to one minute in the future is accepted to allow for clock adjustments;
                // written 12 minutes ago gives false.
                return age >= TimeSpan.FromMinutes(-1) && age <= MaximumAge;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } finally {
                if (consumable) {
                    try { File.Delete(intent); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Accepts only "beta" or "public" and writes four lines: version, UTC ticks, environment
        /// name and Base64 game root.
        /// </summary>
        public static void RequestEnvironment(string gameRoot, string environment) {
            if (environment != "beta" && environment != "public") throw new ArgumentException("Неизвестное окружение Soul Chain.");
            var root = DataRoot;
            Directory.CreateDirectory(root);
            var final = Path.Combine(root, EnvironmentFileName);
            var temp = Path.Combine(root, EnvironmentFileName + ".new-" + Guid.NewGuid().ToString("N"));
            var content = "1\n" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                environment + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(NormalizeRoot(gameRoot)));
            try {
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                if (File.Exists(final)) File.Delete(final);
                File.Move(temp, final);
            } finally {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Same matching, age and deletion rules as TryConsume, returning the stored environment
        /// name instead of true and null in every other case.
        /// </summary>
        public static string TryConsumeEnvironment(string gameRoot) {
            var intent = Path.Combine(DataRoot, EnvironmentFileName);
            if (!File.Exists(intent)) return null;
            var consumable = false;
            try {
                var lines = File.ReadAllLines(intent, Encoding.UTF8);
                if (lines.Length != 4 || lines[0] != "1") { consumable = true; return null; }
                long ticks;
                if (!long.TryParse(lines[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ticks)) { consumable = true; return null; }
                // An unknown environment name makes the file malformed, so it is deleted.
                if (lines[2] != "beta" && lines[2] != "public") { consumable = true; return null; }
                byte[] encodedRoot;
                try { encodedRoot = Convert.FromBase64String(lines[3]); }
                catch (FormatException) { consumable = true; return null; }
                if (!string.Equals(NormalizeRoot(gameRoot), NormalizeRoot(Encoding.UTF8.GetString(encodedRoot)), StringComparison.OrdinalIgnoreCase)) return null;
                consumable = true;
                DateTime value;
                try { value = new DateTime(ticks, DateTimeKind.Utc); } catch (ArgumentOutOfRangeException) { return null; }
                var age = DateTime.UtcNow - value;
                return age >= TimeSpan.FromMinutes(-1) && age <= MaximumAge ? lines[2] : null;
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } finally {
                if (consumable) {
                    try { File.Delete(intent); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Full path with trailing separators removed, so "C:\Games\X\" and "C:\Games\X" compare
        /// equal; callers compare the results without regard to case.
        /// </summary>
        private static string NormalizeRoot(string gameRoot) {
            if (string.IsNullOrWhiteSpace(gameRoot)) throw new ArgumentException("Не задана папка DELTARUNE.");
            return Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    internal static class LauncherUpdateHandoff {
        private const string ActivationPipe = "SoulchainLauncher.v2";

        internal static string RequestPath(string gameRoot) {
            return LauncherUpdateRequestMailbox.RequestPath(gameRoot);
        }

        internal static void Request(string gameRoot) {
            LauncherUpdateRequestMailbox.Request(gameRoot);
        }

        /// <summary>
        /// Reads current.json under the install root of the current environment and builds the
        /// launcher path inside that version's folder through SafePath.Under; a null result or
        /// blank version throws InvalidDataException.
        /// </summary>
        internal static string InstalledLauncher(string gameRoot) {
            var activeRoot = ReleaseEnvironment.InstallRoot(SafePath.ValidateGameRoot(gameRoot, true));
            var current = JsonFile.Read<UnifiedCurrentState>(Path.Combine(activeRoot, "current.json"));
            if (current == null || string.IsNullOrWhiteSpace(current.version)) throw new InvalidDataException("Не найдена активная версия Soul Chain.");
            var versionRoot = SafePath.Under(Path.Combine(activeRoot, "versions"), current.version);
            return SafePath.Under(versionRoot, "launcher/SoulchainLauncher.exe");
        }

        /// <summary>
        /// Passes the game root and current environment as arguments and optionally the
        /// launch-after-update flag; the using block only releases the process handle, and the
        /// launcher keeps running.
        /// </summary>
        internal static void Launch(string gameRoot, bool launchAfterUpdate = false) {
            var launcher = InstalledLauncher(gameRoot);
            if (!File.Exists(launcher)) throw new FileNotFoundException("Не найден установленный лаунчер.", launcher);
            var info = new ProcessStartInfo {
                FileName = launcher,
                Arguments = "--game-root " + WindowsArguments.Quote(gameRoot) + " --environment " + ReleaseEnvironment.Current
            };
            if (launchAfterUpdate) info.Arguments += " --launch-after-update";
            info.WorkingDirectory = Path.GetDirectoryName(launcher);
            info.UseShellExecute = true;
            using (var process = Process.Start(info)) {
                // Process.Start can return null with shell execution when no new process handle is
                // obtained, which is reported here as an IOException.
                if (process == null) throw new IOException("Windows не запустила лаунчер Soul Chain.");
            }
        }

        /// <summary>
        /// Stops every SoulchainLauncher process running from this install's versions folder,
        /// except the current process. Each gets the grace period, then a window-close request, one
        /// more second, then Kill; if it is still alive ten seconds later an IOException is thrown.
        /// </summary>
        internal static void StopOwnedLaunchers(string gameRoot, int graceMilliseconds) {
            var root = SafePath.ValidateGameRoot(gameRoot, true);
            // The trailing separator keeps a sibling folder such as "versions2" from matching the
            // prefix test.
            var expectedDirectory = Path.GetFullPath(Path.Combine(ReleaseEnvironment.InstallRoot(root), "versions")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            RequestExitForUpdate();
            foreach (var process in Process.GetProcessesByName("SoulchainLauncher")) {
                if (process.Id == Process.GetCurrentProcess().Id) {
                    process.Dispose();
                    continue;
                }
                try {
                    string found;
                    // Processes whose main module path cannot be read are skipped rather than
                    // stopped.
                    try { found = Path.GetFullPath(process.MainModule.FileName); }
                    catch (ArgumentException) { continue; }
                    catch (System.ComponentModel.Win32Exception) { continue; }
                    catch (InvalidOperationException) { continue; }
                    if (!found.StartsWith(expectedDirectory, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(Path.GetFileName(found), "SoulchainLauncher.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // A negative grace period is clamped to 0, so the window-close request is sent
                    // at once.
                    if (!process.WaitForExit(Math.Max(0, graceMilliseconds))) {
                        try { process.CloseMainWindow(); } catch { }
                    }
                    if (!process.WaitForExit(1000)) {
                        try { process.Kill(); }
                        catch (System.ComponentModel.Win32Exception) { if (!process.WaitForExit(2000)) throw; }
                    }
                    if (!process.WaitForExit(10000)) throw new IOException("Старый лаунчер Soul Chain не завершился после установки обновления.");
                } finally {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Best effort: waits up to 1.5 seconds for a launcher on the pipe, sends one line, and
        /// ignores the case where none is listening.
        /// </summary>
        private static void RequestExitForUpdate() {
            try {
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", ActivationPipe, System.IO.Pipes.PipeDirection.Out)) {
                    pipe.Connect(1500);
                    var request = Encoding.UTF8.GetBytes("EXIT_FOR_UPDATE\n");
                    pipe.Write(request, 0, request.Length);
                    pipe.Flush();
                }
            } catch (IOException) {
            } catch (TimeoutException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    internal static class LauncherUpdateRequestMailbox {
        internal static string RequestPath(string gameRoot) {
            // The path is upper-cased before hashing, so case and trailing-separator variants of
            // one root share a mailbox file.
            var normalized = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            byte[] identity;
            using (SHA256 sha = SHA256.Create()) identity = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
            // The file name is the 64-character uppercase hex form of the SHA-256 digest.
            var encoded = BitConverter.ToString(identity).Replace("-", "");
            var root = string.IsNullOrWhiteSpace(AppPaths.TestLocalDataRoot) ? ReleaseEnvironment.UserDataRoot : AppPaths.TestLocalDataRoot;
            return Path.Combine(root, "update-requests", encoded + ".request");
        }

        internal static void Request(string gameRoot) {
            var path = RequestPath(gameRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes the current UTC time in round-trip ISO 8601 form, replacing any earlier
            // request for the same root.
            File.WriteAllText(path, DateTime.UtcNow.ToString("O"), new UTF8Encoding(false));
        }
    }

    internal static class ProductInfo {
        public const string Name = "Deltarune Survey Online";
        public const string SetupVersion = "0.1.0-beta.253";
        public const int UpdaterRevision = 99;
        public const string StateDirectoryName = ".survey_renvaren_program";
        public const string LegacyStateDirectoryName = ".survey_renvaren_online";
        public const string StateFileName = "installed.json";
        public const string LocalDataCompany = "Renvaren";
        public const string LocalDataProduct = "Survey_renvaren_program";
        /// <summary>
        /// Resolved from the current release environment on every read rather than fixed at
        /// startup.
        /// </summary>
        public static string DefaultManifestUrl { get { return ReleaseEnvironment.ManifestUrl; } }
    }

    internal static class ReleaseAccessCredential {
        private static string TokenPath {
            get {
                // Creates the data folder on every access so SaveToken can write without a
                // separate check.
                Directory.CreateDirectory(ReleaseEnvironment.UserDataRoot);
                return Path.Combine(ReleaseEnvironment.UserDataRoot, "session.dpapi");
            }
        }

        public static string LoadToken() {
            return LoadTokenFor(ReleaseEnvironment.Current);
        }

        public static string LoadTokenFor(string environment) {
            // A test token set through SetTokenForTests short-circuits the file read.
            if (testToken != null) return testToken;
            try {
                var path = Path.Combine(ReleaseEnvironment.UserDataRootFor(environment), "session.dpapi");
                // DPAPI with CurrentUser scope means only the same Windows user can decrypt; a
                // missing file, failed decryption or any other error gives null.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
            } catch { return null; }
        }

        private static string testToken;
        internal static void SetTokenForTests(string value) { testToken = value; }

        public static void SaveToken(string value) {
            try {
                // Null deletes the stored token; every failure in saving or deleting is swallowed.
                if (value == null) { if (File.Exists(TokenPath)) File.Delete(TokenPath); return; }
                File.WriteAllBytes(TokenPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            } catch { }
        }
        public static void Apply(System.Net.HttpWebRequest request) {
            ApplyFor(request, ReleaseEnvironment.Current);
        }
        /// <summary>
        /// Device and environment headers are always added; for beta a stored token is required and
        /// sent as a bearer token, otherwise UnauthorizedAccessException is thrown before any
        /// request goes out.
        /// </summary>
        public static void ApplyFor(System.Net.HttpWebRequest request, string environment) {
            request.Headers["X-Soulchain-Device"] = SoulchainDeviceIdentity.Value;
            request.Headers["X-Soulchain-Environment"] = environment;
            if (environment == "beta") {
                var token = LoadTokenFor(environment);
                if (string.IsNullOrWhiteSpace(token)) throw new UnauthorizedAccessException("Войдите в аккаунт с доступом к бета-тесту до установки или обновления Soul Chain.");
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            }
        }
        /// <summary>
        /// Builds CRLF-terminated header lines for callers that write raw headers, with the
        /// Authorization line first for beta.
        /// </summary>
        public static string RawHeaders() {
            var device = "X-Soulchain-Device: " + SoulchainDeviceIdentity.Value + "\r\nX-Soulchain-Environment: " + ReleaseEnvironment.Current + "\r\n";
            if (ReleaseEnvironment.Current != "beta") return device;
            var token = LoadToken();
            if (string.IsNullOrWhiteSpace(token)) throw new UnauthorizedAccessException("Войдите в аккаунт с доступом к бета-тесту до установки или обновления Soul Chain.");
            // Only printable ASCII 33 to 126 is allowed, so the token cannot add or break header
            // lines.
            if (token.Any(ch => ch < 33 || ch > 126 || ch == '\r' || ch == '\n')) throw new InvalidDataException("Повреждён токен бета-доступа.");
            return "Authorization: Bearer " + token + "\r\n" + device;
        }
    }

    internal sealed class ReleaseAsset {
        /// <summary>
        /// Lower-case property names are the JSON keys read by JavaScriptSerializer.
        /// </summary>
        public string version { get; set; }
        public int revision { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    internal sealed class PackageFile {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    internal static class JsonFile {
        private static JavaScriptSerializer NewSerializer() {
            // Allows documents up to 32 MiB and nesting up to 128 levels.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128 };
        }

        public static T Read<T>(string path) {
            return NewSerializer().Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
        }

        public static T Parse<T>(string json) {
            return NewSerializer().Deserialize<T>(json);
        }

        /// <summary>
        /// Serializes to a ".new" file beside the target and hands it to AtomicFile.Replace,
        /// creating the folder first when the path has one.
        /// </summary>
        public static void Write<T>(string path, T value) {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var temp = path + ".new";
            File.WriteAllText(temp, NewSerializer().Serialize(value), new UTF8Encoding(false));
            AtomicFile.Replace(temp, path);
        }
    }

    internal sealed class InsufficientDiskSpaceException : IOException {
        public string DriveRoot { get; private set; }
        public long RequiredBytes { get; private set; }
        public long AvailableBytes { get; private set; }
        /// <summary>
        /// The message includes both sizes formatted by SizeText, and the raw values stay available
        /// through the properties.
        /// </summary>
        public InsufficientDiskSpaceException(string driveRoot, long requiredBytes, long availableBytes)
            : base("Недостаточно свободного места на диске " + driveRoot + ". Нужно не менее " +
                   SizeText.Format(requiredBytes) + ", доступно " + SizeText.Format(availableBytes) + ".") {
            DriveRoot = driveRoot; RequiredBytes = requiredBytes; AvailableBytes = availableBytes;
        }
    }
}
