/*
 * Provides the shared plumbing for the setup executable: a cross-process single-instance lock, an
 * append-only setup log, a bag of parsed options, self-relocation of the running executable into a
 * staging folder, human-readable size formatting, and a stable hashed device identifier. The lock
 * must be acquired with Acquire and released by disposing the returned object. TryRelaunch starts
 * a copy of the current executable with the original arguments plus a marker flag. The device
 * identifier is computed once per process from the registry machine GUID and the system volume
 * serial, then cached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalneFen.Setup
{
    /// <summary>
    /// Wraps a mutex so only one holder proceeds at a time; Dispose releases ownership and closes
    /// the handle.
    /// </summary>
    internal sealed class SetupInstanceLock : IDisposable
    {
        private readonly System.Threading.Mutex mutex;
        private bool ownsMutex;

        private SetupInstanceLock(System.Threading.Mutex instance, bool owns)
        {
            mutex = instance;
            ownsMutex = owns;
        }

        /// <summary>
        /// Tries a named mutex in the session-local namespace; if creating it is refused, falls
        /// back to an unnamed mutex, which is visible only through this handle.
        /// </summary>
        public static SetupInstanceLock Acquire(int timeoutMilliseconds)
        {
            System.Threading.Mutex instance;

            try
            {
                instance = new System.Threading.Mutex(false, "Local\\SoulChainInstallerUpdater.v2");
            }
            catch (System.Security.SecurityException)
            {
                instance = new System.Threading.Mutex(false);
            }
            catch (UnauthorizedAccessException)
            {
                instance = new System.Threading.Mutex(false);
            }

            bool owns = false;
            try
            {
                // Clamping keeps a negative timeout from reaching WaitOne, where -1 means wait
                // forever; for example -5 becomes 0, a single immediate check.
                owns = instance.WaitOne(Math.Max(0, timeoutMilliseconds));
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // An abandoned mutex was left by an owner that exited without releasing it; the
                // wait still hands ownership to this thread, so it counts as acquired.
                owns = true;
            }

            // A null result means another holder kept the mutex past the timeout, so callers must
            // check for null before using the lock.
            if (!owns)
            {
                instance.Dispose();
                return null;
            }

            return new SetupInstanceLock(instance, true);
        }

        public void Dispose()
        {
            // The flag is cleared before releasing so a second Dispose does not release again;
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex, and that is ignored here.
            if (ownsMutex)
            {
                ownsMutex = false;
                try
                {
                    mutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
            }
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Appends lines to a log under the local data root; the lock serializes writers in this
    /// process and every failure is swallowed, so logging never interrupts setup.
    /// </summary>
    internal static class SetupLog
    {
        private static readonly object Sync = new object();

        public static string LogPath
        {
            get { return Path.Combine(AppPaths.LocalDataRoot, "logs", "setup.log"); }
        }

        public static void Write(string line)
        {
            try
            {
                lock (Sync)
                {
                    string directory = Path.GetDirectoryName(LogPath);
                    Directory.CreateDirectory(directory);
                    // The directory is recreated on each write in case it was removed;
                    // UTF8Encoding(false) writes no byte order mark.
                    File.AppendAllText(LogPath, line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Mutable holder for setup settings; unset properties keep their defaults of null, false or
    /// zero.
    /// </summary>
    internal sealed class SetupOptions
    {
        public string GameRoot { get; set; }
        public string ManifestSource { get; set; }
        public string ExpectedManifestSha256 { get; set; }
        public bool Quiet { get; set; }
        public bool CheckOnly { get; set; }
        public bool AllowUnsignedLocalManifest { get; set; }
        public bool WaitForGameExit { get; set; }
        public int WaitBootstrapPid { get; set; }
        public int WaitLauncherPid { get; set; }
        public bool RelaunchLauncher { get; set; }
        public bool LaunchAfterUpdate { get; set; }
        public bool LicenseAccepted { get; set; }
        public bool AutoInstall { get; set; }
        public bool SelfRelocated { get; set; }
        public string ProgressFile { get; set; }
        public int EmbeddedLauncherPid { get; set; }
    }

    internal static class SetupSelfRelocation
    {
        /// <summary>
        /// Returns false when the game root fails validation, the process path cannot be read, or
        /// the running executable is not one of the two expected launchers in that root; otherwise
        /// it starts a copy and returns true.
        /// </summary>
        public static bool TryRelaunch(string[] args, string gameRoot)
        {
            string resolvedGameRoot;
            string currentProcessPath;

            try
            {
                resolvedGameRoot = SafePath.ValidateGameRoot(gameRoot, true);
                currentProcessPath = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
            }
            catch
            {
                return false;
            }

            // Both sides are full paths and compared case-insensitively, matching Windows file
            // name rules.
            string expectedLauncher = Path.GetFullPath(Path.Combine(resolvedGameRoot, "SOUL CHAIN.exe"));
            string expectedGameLauncher = Path.GetFullPath(Path.Combine(resolvedGameRoot, "DELTARUNE.exe"));
            if (!String.Equals(currentProcessPath, expectedLauncher, StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(currentProcessPath, expectedGameLauncher, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string stagingDirectory = AppPaths.CreateStagingDirectory();
            string helperPath = Path.Combine(stagingDirectory, "SOUL CHAIN SETUP.exe");
            // The copy runs from the staging folder, so the executable inside the game root is no
            // longer the running image; exceptions from the copy or the start are not caught.
            File.Copy(currentProcessPath, helperPath, true);

            StringBuilder argumentsBuilder = new StringBuilder();
            foreach (string arg in args)
            {
                if (argumentsBuilder.Length > 0)
                {
                    argumentsBuilder.Append(' ');
                }
                // Each argument is requoted for the Windows command line, and the marker flag goes
                // last; for args {"a b"} the result is the quoted argument, a space, then
                // --self-relocated.
                argumentsBuilder.Append(WindowsArguments.Quote(arg));
            }
            if (argumentsBuilder.Length > 0)
            {
                argumentsBuilder.Append(' ');
            }
            argumentsBuilder.Append("--self-relocated");

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = helperPath;
            startInfo.Arguments = argumentsBuilder.ToString();
            startInfo.WorkingDirectory = resolvedGameRoot;
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
            return true;
        }
    }

    internal static class SizeText
    {
        /// <summary>
        /// Negative sizes clamp to 0, then the value is divided by 1024 up to three times with
        /// byte, kilobyte, megabyte and gigabyte suffixes; for example 1536 becomes 1.5 and prints
        /// "1.50 КБ" using the current culture's decimal separator.
        /// </summary>
        public static string Format(long bytes)
        {
            double value = Math.Max(0, bytes);
            string suffix = "Б";
            if (value >= 1024d)
            {
                value /= 1024d;
                suffix = "КБ";
            }
            if (value >= 1024d)
            {
                value /= 1024d;
                suffix = "МБ";
            }
            if (value >= 1024d)
            {
                value /= 1024d;
                suffix = "ГБ";
            }
            // Under 10 shows two decimals, under 100 one, otherwise none; sizes of 1024 GB or more
            // stay in gigabytes.
            return value.ToString(value >= 100 ? "0" : value >= 10 ? "0.0" : "0.00") + " " + suffix;
        }
    }

    /// <summary>
    /// Lazy with true is thread-safe, so Build runs at most once per process and every caller sees
    /// the same string.
    /// </summary>
    internal static class SoulchainDeviceIdentity
    {
        private static readonly Lazy<string> Cached = new Lazy<string>(Build, true);

        public static string Value
        {
            get { return Cached.Value; }
        }

        private static string Build()
        {
            string machineGuid = ReadMachineGuid();
            uint serial = ReadSystemVolumeSerial();
            // NUL separators keep the fields apart; the serial is always eight uppercase hex
            // digits, e.g. 0x1A2B becomes "00001A2B".
            string material = "soulchain-hwid-v1\0" +
                              machineGuid.Trim().ToLowerInvariant() + "\0" +
                              serial.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);

            // Only when both sources are missing is the machine name added, so such machines still
            // get differing identifiers.
            if (String.IsNullOrWhiteSpace(machineGuid) && serial == 0)
            {
                material += "\0fallback\0" + Environment.MachineName.Trim().ToLowerInvariant();
            }

            using (SHA256 sha = SHA256.Create())
            {
                string encoded = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(material)));
                // The 32-byte hash encodes to 44 Base64 characters ending in one '='; trimming and
                // swapping '+' and '/' leaves a 43-character URL-safe string.
                string urlSafe = encoded.TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return urlSafe;
            }
        }

        private static string ReadMachineGuid()
        {
            // The 64-bit view is tried first so a 32-bit process still reaches the native value;
            // access or IO errors move on to the next view, and an empty string means neither view
            // had one.
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                    {
                        object value = key == null ? null : key.GetValue("MachineGuid", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        string text = value == null ? "" : Convert.ToString(value);
                        if (!String.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                    }
                }
                catch (System.Security.SecurityException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }
            return "";
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationW(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int fileSystemNameSize);

        /// <summary>
        /// Reads the serial of the volume holding the Windows folder; 0 is returned on any handled
        /// failure and Build treats it as missing.
        /// </summary>
        private static uint ReadSystemVolumeSerial()
        {
            try
            {
                string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string root = Path.GetPathRoot(windowsFolder);
                var volumeName = new StringBuilder(261);
                var fileSystemName = new StringBuilder(261);
                uint serial;
                uint maxComponent;
                uint flags;
                if (!String.IsNullOrEmpty(root) &&
                    GetVolumeInformationW(root, volumeName, volumeName.Capacity, out serial, out maxComponent, out flags, fileSystemName, fileSystemName.Capacity))
                {
                    return serial;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (ArgumentException)
            {
            }
            return 0;
        }
    }
}
