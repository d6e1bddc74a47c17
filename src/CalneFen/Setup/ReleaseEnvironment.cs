/*
 * Chooses between the beta and public release environments and derives server addresses, ports and
 * folders from that choice. It also checks signed release manifests against an embedded RSA public
 * key. The choice lives in one static field, set at type load from an environment variable and
 * later by Initialize or Select. Most other members reread and revalidate the embedded
 * configuration for that field on every call. Release URLs are translated between the fixed CDN
 * host and the gateway host named by the configuration, and a URL is accepted only if it matches
 * one of those. A manifest is verified by checking the signature over its payload, parsing that
 * payload and comparing it field by field with the outer manifest; EnforceAntiRollback then
 * refuses older release sequences or key epochs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CalneFen.Setup
{
    internal static class ReleaseEnvironment
    {
        /// <summary>
        /// With this false, InitialEnvironment and Select accept only public, and an unset
        /// environment variable defaults to public.
        /// </summary>
        public static readonly bool TesterLauncher = false;
        /// <summary>
        /// Runs during static initialization, after TesterLauncher is assigned. A bad
        /// SOULCHAIN_ENVIRONMENT value therefore makes the first use of this class throw a
        /// TypeInitializationException wrapping the InvalidDataException.
        /// </summary>
        private static string selected = InitialEnvironment();
        internal const string UpdateCdnHost = "updates-cdn.example";
        private const int UpdateCdnPort = 443;
        /// <summary>
        /// Set only by EnableConfiguredRouteForTests. It lets RequireAvailable pass for a disabled
        /// configuration, and nothing in this class clears it again.
        /// </summary>
        private static bool allowDisabledConfiguredRouteForTests;
        public static string Current { get { return selected; } }
        /// <summary>
        /// Public maps to 18781; the only other accepted value, beta, maps to 18780.
        /// </summary>
        public static int LocalBridgePort { get { return selected == "public" ? 18781 : 18780; } }
        public static string LocalApi { get { return "http://127.0.0.1:" + LocalBridgePort; } }
        public static string GatewayHost { get { RequireAvailable(); return new Uri(ReadConfiguration(selected).apiBaseUrl).Host; } }
        public static int GatewayPort { get { RequireAvailable(); return new Uri(ReadConfiguration(selected).apiBaseUrl).Port; } }
        public static string ApiPrefix { get { RequireAvailable(); return new Uri(ReadConfiguration(selected).apiBaseUrl).AbsolutePath.TrimEnd('/'); } }
        public static string ManifestUrl { get { RequireAvailable(); return ReadConfiguration(selected).manifestUrl; } }
        public static string OriginManifestUrl { get { RequireAvailable(); return ReadConfiguration(selected).manifestUrl; } }
        public static string UserDataRoot { get { return UserDataRootFor(selected); } }
        /// <summary>
        /// The path has no environment segment, so beta and public share this one cache folder.
        /// </summary>
        public static string ComponentCacheRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvaren", "Soulchain", "cache", "sha256"); } }

        // Bootstrap must not guess which single-server client to update.  An
        // unset variable is the historical public invocation; beta is selected
        // only by its dedicated launcher or an explicit switch before any setup
        // logic runs.
        private static string InitialEnvironment()
        {
            string value = Environment.GetEnvironmentVariable("SOULCHAIN_ENVIRONMENT");
            // An unset or empty variable selects this build's default.
            if (string.IsNullOrEmpty(value)) return TesterLauncher ? "beta" : "public";
            // Rejects any name other than beta or public, and rejects beta unless this is the
            // tester build.
            if ((value != "beta" && value != "public") || (!TesterLauncher && value != "public"))
                throw new InvalidDataException("Неверное окружение процесса Soul Chain.");
            return value;
        }

        /// <summary>
        /// Parses the build-embedded JSON for the named environment and throws unless its schema,
        /// names and account rules fit that environment. Beta must have registration disabled and
        /// no account creation; public must be open with account creation. URLs are validated only
        /// when enabled is true. Nothing is cached, so every caller triggers a fresh parse.
        /// </summary>
        private static Configuration ReadConfiguration(string name)
        {
            if (name != "beta" && name != "public") throw new InvalidDataException("Неизвестное окружение.");
            string text = name == "beta" ? SoulchainBuildInfo.BetaConfiguration : SoulchainBuildInfo.PublicConfiguration;
            // SOULCHAIN_GATEWAY (host:port) points the configured gateway at another server, such as a local stand-in.
            string gateway = Environment.GetEnvironmentVariable("SOULCHAIN_GATEWAY");
            // Textual replacement on the raw JSON before parsing, so the override reaches every
            // URL that contains that host:port and still has to pass the HTTPS and host checks
            // below.
            if (!string.IsNullOrWhiteSpace(gateway)) text = text.Replace("203.0.113.10:8443", gateway.Trim());
            var configuration = new JavaScriptSerializer().Deserialize<Configuration>(text);
            // A null result, a schema other than 1 or an environment field naming the other
            // environment all throw.
            if (configuration == null || configuration.schema != 1 || configuration.environment != name)
                throw new InvalidDataException("Повреждена конфигурация окружения лаунчера.");
            if (configuration.databaseEnvironment != name || configuration.installNamespace != name ||
                (name == "beta" && (configuration.registrationMode != "disabled" || configuration.accountCreation)) ||
                (name == "public" && (configuration.registrationMode != "open" || !configuration.accountCreation)))
                throw new InvalidDataException("Повреждён контракт аккаунтов выбранного окружения.");
            if (configuration.enabled)
            {
                Uri api, manifest;
                if (!Uri.TryCreate(configuration.apiBaseUrl, UriKind.Absolute, out api) || api.Scheme != "https" ||
                    !Uri.TryCreate(configuration.manifestUrl, UriKind.Absolute, out manifest) ||
                    manifest.Scheme != "https" || !IsAllowedReleaseHost(manifest, api) ||
                    !string.IsNullOrEmpty(api.UserInfo) || !string.IsNullOrEmpty(manifest.UserInfo))
                    throw new InvalidDataException("API и канал обновлений должны использовать разрешённые HTTPS-серверы.");
            }
            return configuration;
        }
        /// <summary>
        /// Still throws for an unknown name or a malformed configuration; only the enabled flag is
        /// returned.
        /// </summary>
        public static bool IsAvailable(string environment) { return ReadConfiguration(environment).enabled; }
        /// <summary>
        /// For a disabled environment these return an empty string or zero instead of throwing,
        /// unlike the selected-environment properties.
        /// </summary>
        public static string HostFor(string environment) { var c = ReadConfiguration(environment); return c.enabled ? new Uri(c.apiBaseUrl).Host : ""; }
        public static int PortFor(string environment) { var c = ReadConfiguration(environment); return c.enabled ? new Uri(c.apiBaseUrl).Port : 0; }
        public static string ManifestUrlFor(string environment) { var c = ReadConfiguration(environment); return c.enabled ? c.manifestUrl : ""; }
        public static string OriginManifestUrlFor(string environment) { var c = ReadConfiguration(environment); return c.enabled ? c.manifestUrl : ""; }

        internal static bool TryGetOriginReleaseUrl(Uri cdnUri, out Uri originUri)
        {
            // Builds the origin URL on port 443 rather than on the configured manifest port.
            return TryGetOriginReleaseUrl(cdnUri, UpdateCdnPort, out originUri);
        }

        // Maps a CDN release URL to the selected environment's origin, using the
        // port declared by its configured manifest URL.
        internal static bool TryGetConfiguredOriginReleaseUrl(Uri cdnUri, out Uri originUri)
        {
            var configuration = ReadConfiguration(selected);
            Uri configuredOrigin;
            // An unparsable manifest URL yields false with a null result instead of throwing.
            if (!Uri.TryCreate(configuration.manifestUrl, UriKind.Absolute, out configuredOrigin)) { originUri = null; return false; }
            return TryGetOriginReleaseUrl(cdnUri, configuredOrigin.Port, out originUri);
        }

        private static bool TryGetOriginReleaseUrl(Uri cdnUri, int port, out Uri originUri)
        {
            originUri = null;
            if (!IsCdnReleaseHost(cdnUri)) return false;
            var selectedConfiguration = ReadConfiguration(selected);
            Uri selectedManifest;
            if (!Uri.TryCreate(selectedConfiguration.manifestUrl, UriKind.Absolute, out selectedManifest)) return false;
            var builder = new UriBuilder(selectedManifest)
            {
                Port = port,
                Path = cdnUri.AbsolutePath,
                Query = cdnUri.Query
            };
            originUri = builder.Uri;
            return IsGatewayReleaseHost(originUri);
        }

        /// <summary>
        /// Reverse mapping: an HTTPS URL on the gateway host, at the API port or at 443, is
        /// rewritten to the CDN host on 443 with the same path and query.
        /// </summary>
        internal static bool TryGetCdnReleaseUrl(Uri originUri, out Uri cdnUri)
        {
            cdnUri = null;
            if (!IsGatewayReleaseHost(originUri)) return false;
            var builder = new UriBuilder(Uri.UriSchemeHttps, UpdateCdnHost, UpdateCdnPort, originUri.AbsolutePath) { Query = originUri.Query };
            cdnUri = builder.Uri;
            return IsCdnReleaseHost(cdnUri);
        }

        internal static bool IsCdnReleaseHost(Uri uri)
        {
            // Requires an exact scheme, host and port match and no embedded credentials; a null
            // URI gives false.
            return uri != null &&
                   string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(uri.Host, UpdateCdnHost, StringComparison.OrdinalIgnoreCase) &&
                   uri.Port == UpdateCdnPort &&
                   string.IsNullOrEmpty(uri.UserInfo);
        }

        /// <summary>
        /// Compares against the selected environment's apiBaseUrl, so the result follows Select.
        /// Port 443 is accepted alongside the API port. The new Uri call throws if apiBaseUrl is
        /// not a valid absolute URI.
        /// </summary>
        internal static bool IsGatewayReleaseHost(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            var selectedConfiguration = ReadConfiguration(selected);
            var api = new Uri(selectedConfiguration.apiBaseUrl);
            return string.Equals(uri.Host, api.Host, StringComparison.OrdinalIgnoreCase) &&
                   (uri.Port == api.Port || uri.Port == UpdateCdnPort);
        }

        internal static bool IsAllowedReleaseHost(Uri uri)
        {
            return IsCdnReleaseHost(uri) || IsGatewayReleaseHost(uri);
        }

        /// <summary>
        /// Used while a configuration is being validated, so it takes the API URL as an argument.
        /// Calling IsGatewayReleaseHost here would call ReadConfiguration again and recurse.
        /// </summary>
        private static bool IsAllowedReleaseHost(Uri manifest, Uri api)
        {
            if (IsCdnReleaseHost(manifest)) return true;
            return manifest != null && api != null &&
                   string.Equals(manifest.Host, api.Host, StringComparison.OrdinalIgnoreCase) &&
                   (manifest.Port == api.Port || manifest.Port == UpdateCdnPort);
        }

        /// <summary>
        /// A later --environment argument overrides an earlier one and the variable. A trailing
        /// --environment with no value throws. A blank result falls back to the build default.
        /// Example: args --environment public select public even if the variable is set.
        /// </summary>
        public static void Initialize(string[] args)
        {
            string value = Environment.GetEnvironmentVariable("SOULCHAIN_ENVIRONMENT");
            for (int index = 0; index < args.Length; index++)
                if (args[index] == "--environment") { if (++index >= args.Length) throw new InvalidDataException("Не указано окружение выпуска."); value = args[index]; }
            Select(!string.IsNullOrWhiteSpace(value) ? value : (TesterLauncher ? "beta" : "public"));
        }

        /// <summary>
        /// Checks the name, the build permission and the enabled flag in that order before changing
        /// anything, so any failure keeps the previous selection. On success it writes the variable
        /// back for this process, which child processes inherit, and then runs the one-time beta
        /// import.
        /// </summary>
        public static void Select(string value)
        {
            if (value != "beta" && value != "public") throw new InvalidDataException("Неизвестное окружение Soul Chain.");
            if (!TesterLauncher && value != "public") throw new InvalidDataException("Публичный лаунчер не поддерживает тестовый сервер.");
            if (!IsAvailable(value)) throw new InvalidOperationException(value == "beta" ? "Тестовый сервер Soul Chain временно недоступен. Установка и запуск бета-версии остановлены." : "Публичный сервер Soul Chain ещё не открыт. Автоматический переход на beta не выполняется.");
            selected = value;
            Environment.SetEnvironmentVariable("SOULCHAIN_ENVIRONMENT", value);
            ImportLegacyBetaState();
        }

        // The public launcher never reads or inherits the beta user-data root.
        // One explicit, local-only migration preserves tester state without
        // making later public account creation or selection beta-dependent.
        private static void ImportLegacyBetaState()
        {
            // Only beta imports; a public selection never copies anything from the old shared
            // folder.
            if (selected != "beta") return;
            // The old location is the folder that also contains the environments subfolder of
            // every user data root.
            string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvaren", "Soulchain");
            Directory.CreateDirectory(UserDataRoot);
            string marker = Path.Combine(UserDataRoot, ".legacy-beta-imported");
            // The marker limits the import to once per beta user data root, even when no source
            // files existed.
            if (File.Exists(marker)) return;
            foreach (string name in new[] { "session.dpapi", "launcher.ini" })
            {
                string source = Path.Combine(legacy, name);
                string target = Path.Combine(UserDataRoot, name);
                // An existing target is never overwritten, and a missing source is skipped.
                if (!File.Exists(target) && File.Exists(source)) File.Copy(source, target, false);
            }
            // Written only after the loop, so a failing copy leaves no marker and the import is
            // retried on the next Select.
            File.WriteAllText(marker, "beta");
        }

        public static void RequireAvailable()
        {
            // The test flag bypasses only the enabled check; ReadConfiguration still throws on a
            // malformed configuration.
            if (!IsAvailable(selected) && !allowDisabledConfiguredRouteForTests)
                throw new InvalidOperationException("Выбранный сервер Soul Chain ещё не настроен.");
        }

        internal static void EnableConfiguredRouteForTests()
        {
            allowDisabledConfiguredRouteForTests = true;
        }
        /// <summary>
        /// gameRoot is combined as given, and the selected name picks the subfolder.
        /// </summary>
        public static string InstallRoot(string gameRoot) { return Path.Combine(gameRoot, "SoulChain", "environments", selected); }

        public static bool HasInstalledState(string gameRoot)
        {
            if (string.IsNullOrWhiteSpace(gameRoot)) return false;
            // A relative gameRoot is resolved against the current directory before the
            // current.json check.
            return File.Exists(Path.Combine(InstallRoot(Path.GetFullPath(gameRoot)),
                "current.json"));
        }
        public static string LegacyBetaInstallRoot(string gameRoot)
        {
            return Path.Combine(gameRoot, "SoulChain");
        }

        /// <summary>
        /// Creates the beta and public folders under environments plus a ready marker holding a
        /// round-trip UTC timestamp; no files are moved. Once the marker exists, later calls only
        /// ensure that the public folder is present.
        /// </summary>
        public static void MigrateLegacyBetaInstall(string gameRoot)
        {
            string legacy = LegacyBetaInstallRoot(gameRoot);
            string environments = Path.Combine(legacy, "environments");
            string legacyBeta = Path.Combine(environments, "beta");
            string ready = Path.Combine(legacyBeta, ".layout-v2-ready");
            if (File.Exists(ready))
            {
                Directory.CreateDirectory(Path.Combine(environments, "public"));
                return;
            }
            Directory.CreateDirectory(legacyBeta);
            Directory.CreateDirectory(Path.Combine(environments, "public"));
            File.WriteAllText(ready, DateTime.UtcNow.ToString("o") + "|fresh-environment");
        }

        // Retires the v1 beta runtime only after a valid beta v2 install exists.
        // The public root remains untouched.
        public static void TryCleanupLegacyBetaInstall(string gameRoot)
        {
            if (selected != "beta") return;
            string newBeta = InstallRoot(gameRoot);
            // Both current.json and versions must already exist in the new beta root before
            // anything old is removed.
            if (!File.Exists(Path.Combine(newBeta, "current.json")) || !Directory.Exists(Path.Combine(newBeta, "versions"))) return;
            string legacyRoot = LegacyBetaInstallRoot(gameRoot);
            // These names sit directly under the old root next to environments, which is not in
            // the list, so the new layout is left in place.
            foreach (var relative in new[] { "current.json", "versions", "runtime", "backups", "qa-backups" })
            {
                string legacyPath = Path.Combine(legacyRoot, relative);
                try
                {
                    // Attributes are reset first because deletion fails on read-only entries. A
                    // failure on one entry is swallowed so the remaining entries are still tried
                    // and a later call can retry.
                    if (File.Exists(legacyPath)) { File.SetAttributes(legacyPath, FileAttributes.Normal); File.Delete(legacyPath); }
                    else if (Directory.Exists(legacyPath)) { NormalizeAttributes(legacyPath); Directory.Delete(legacyPath, true); }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Clears flags such as read-only on every file, then every subdirectory, then the root,
        /// ignoring each individual failure.
        /// </summary>
        private static void NormalizeAttributes(string root)
        {
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
            foreach (string directory in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(directory, FileAttributes.Directory); } catch { }
            try { File.SetAttributes(root, FileAttributes.Directory); } catch { }
        }

        public static string UserDataRootFor(string environment)
        {
            if (environment != "beta" && environment != "public") throw new InvalidDataException("Неизвестное окружение Soul Chain.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvaren", "Soulchain", "environments", environment);
        }
        public static void RequireManifest(ReleaseManifest manifest)
        {
            // Ordinal comparison with the selected name; a manifest for the other environment, or
            // one with no environment, throws.
            if (manifest == null || !string.Equals(manifest.environment, selected, StringComparison.Ordinal)) throw new InvalidDataException("Окружение подписанного выпуска не совпадает с выбранным сервером.");
        }

        /// <summary>
        /// Shape of the embedded environment JSON that ReadConfiguration deserializes and
        /// validates.
        /// </summary>
        private sealed class Configuration
        {
            public int schema { get; set; }
            public string environment { get; set; }
            public bool enabled { get; set; }
            public string registrationMode { get; set; }
            public bool accountCreation { get; set; }
            public string databaseEnvironment { get; set; }
            public string installNamespace { get; set; }
            public string apiBaseUrl { get; set; }
            public string manifestUrl { get; set; }
        }
    }

    /// <summary>
    /// url is not compared in SameComponent, so it is not bound to the signature the way id,
    /// version, size and sha256 are.
    /// </summary>
    internal sealed class ReleaseComponent { public string id { get; set; } public string version { get; set; } public string url { get; set; } public string sha256 { get; set; } public long size { get; set; } }
    /// <summary>
    /// Checks a manifest's detached signature with one embedded RSA public key and compares the
    /// signed payload against the outer manifest fields.
    /// </summary>
    internal static class ReleaseManifestTrust
    {
        internal const string Algorithm = "RSA4096-SHA256-PKCS1-v1_5";
        internal const string KeyId = "e75264224f9e934b0f808879e068f692b1ab1b2da22861d7337bba372c0cd5e1";
        internal const int KeyEpoch = 1;
        private const string Modulus = "og5GvPSwZhpymDE07XCUyaMlh+INSA2dw3ZgGidH+ajXznbz8+Mwxm7KVbauR7DJx2F4VytWjm4dOyFmfp/fhoezccfX69ONotUHjSB4X7Drn5Fk4Wk6vxHRYDNbj2ugBi9+a9/8AZ5tf/nGkXba/uKvox3CMuPQDApxZ01x/JTRQe51bwhYfpUcaIL4CLqvT5dr/iUZJCqbboDl3juJmqVYUZfe1UwN09gaQCceNk71jINVqlHcsfs3dyYwRUCoVXqPmSCbvlGyaXGOvxmM9+wh5a1ZXT0yFkSzP+eVLXipE5GBzGxl5W0AdQdmJiPEbw88Qo7JsfUb0WviFGmemAjCoF1jmVFpJgLI5XhkkkbSOvQoRqpzYO0+D687UU6r2KYfOGMj4+LW+mVj43fXqHBWVRrF638E+M+tfT8Y1OHtpH/s+Xhpbx1Ya0+OYoeAK+VYkfVJKdHuljbPN+d6lbnUyOuk3MPQ7LJo8fzGd7tHN6kzQ/OCwxT5ufg7z2nTP55WtQn4uufoDiQbfvi6KOLd6umggapPQ0KwTk1cZ2/HKVpgEUEnhEBKW1NNvCw9qHwYgxQZHOCSUhXqoMKBMtcWy+K6/O/9vl6mJxsHUNUZMaSSFFr5sOXNvpuBAMRk+5L+QKGd0KbUPPQ3jluRVujl8sARbtSZgdB1mziMoNk=";
        private const string Exponent = "AQAB";
        /// <summary>
        /// Upper bound on the decoded payload: 1 MiB.
        /// </summary>
        private const int MaximumPayloadBytes = 1024 * 1024;

        internal static ReleaseManifest ParseAndVerify(string json, bool allowUnsignedLocal)
        {
            // Parse errors here come straight from JsonFile and are not wrapped.
            ReleaseManifest manifest = JsonFile.Parse<ReleaseManifest>(json);
            Verify(manifest, allowUnsignedLocal);
            return manifest;
        }

        /// <summary>
        /// Checks run in order: integrity block identity, base64 decoding and size limits, an RSA
        /// PKCS#1 v1.5 SHA-256 signature over the raw payload bytes, then parsing the payload and
        /// comparing it with the outer fields. A manifest without an integrity block passes only
        /// when allowUnsignedLocal is true, and then nothing else is checked.
        /// </summary>
        internal static void Verify(ReleaseManifest manifest, bool allowUnsignedLocal)
        {
            if (manifest == null) throw new InvalidDataException("Манифест релиза отсутствует.");
            if (manifest.integrity == null)
            {
                if (!allowUnsignedLocal) throw new InvalidDataException("Манифест релиза не имеет обязательной цифровой подписи.");
                return;
            }
            ReleaseIntegrity integrity = manifest.integrity;
            if (integrity.schema != 1 || !string.Equals(integrity.algorithm, Algorithm, StringComparison.Ordinal) ||
                !Hashing.EqualsHex(integrity.keyId, KeyId) || integrity.keyEpoch != KeyEpoch || integrity.releaseSequence <= 0)
                throw new InvalidDataException("Манифест подписан неизвестным или неподдерживаемым ключом.");
            byte[] payload;
            byte[] signature;
            try
            {
                // A null payload or value decodes to zero bytes and is rejected by the size check
                // below.
                payload = Convert.FromBase64String(integrity.payload ?? "");
                signature = Convert.FromBase64String(integrity.value ?? "");
            }
            catch (FormatException ex) { throw new InvalidDataException("Цифровая подпись манифеста повреждена.", ex); }
            // 512 bytes is the signature length of a 4096-bit RSA key, matching Algorithm.
            if (payload.Length == 0 || payload.Length > MaximumPayloadBytes || signature.Length != 512)
                throw new InvalidDataException("Цифровая подпись манифеста имеет недопустимый размер.");
            using (var key = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's persistent key container
                // store.
                key.PersistKeyInCsp = false;
                key.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(Modulus),
                    Exponent = Convert.FromBase64String(Exponent)
                });
                using (var sha256 = SHA256.Create())
                {
                    if (!key.VerifyData(payload, sha256, signature))
                        throw new InvalidDataException("Цифровая подпись манифеста не совпала.");
                }
            }
            SignedRelease signed;
            // Payload bytes are read as UTF-8 JSON; any parse error is rewrapped so callers see
            // InvalidDataException.
            try { signed = JsonFile.Parse<SignedRelease>(Encoding.UTF8.GetString(payload)); }
            catch (Exception ex) { throw new InvalidDataException("Подписанная часть манифеста повреждена.", ex); }
            MatchSignedFields(manifest, signed);
        }

        /// <summary>
        /// Unsigned manifests are not checked here. The required sequence is the larger of the
        /// stored trusted sequence and the installed version's sequence. Example: installed
        /// 0.1.0-beta.12 with stored 10 requires 12, so 11 is rejected and 12 is accepted. A key
        /// epoch lower than the trusted one is rejected regardless of sequence.
        /// </summary>
        internal static void EnforceAntiRollback(ReleaseManifest manifest, string installedVersion,
            int trustedKeyEpoch, int highestTrustedReleaseSequence)
        {
            if (manifest == null || manifest.integrity == null) return;
            int installedSequence = ParseReleaseSequence(installedVersion);
            int required = Math.Max(highestTrustedReleaseSequence, installedSequence);
            if (trustedKeyEpoch > manifest.integrity.keyEpoch)
                throw new InvalidDataException("Отклонён релиз, подписанный устаревшим поколением ключа.");
            if (manifest.integrity.releaseSequence < required)
                throw new InvalidDataException("Отклонена попытка отката на старый подписанный релиз.");
        }

        /// <summary>
        /// Only a version of the form 0.1.0-beta.N, where N is positive plain digits, yields N.
        /// Signs, spaces, other prefixes and values beyond int range give 0, as do null and blank
        /// input.
        /// </summary>
        internal static int ParseReleaseSequence(string version)
        {
            int sequence;
            if (string.IsNullOrWhiteSpace(version) || !version.StartsWith("0.1.0-beta.", StringComparison.Ordinal) ||
                !int.TryParse(version.Substring("0.1.0-beta.".Length),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out sequence) || sequence <= 0)
                return 0;
            return sequence;
        }

        /// <summary>
        /// gameBuild must also be non-empty. releaseSequence must agree in three places: the
        /// integrity block, the signed payload and the version string. Because Verify already
        /// rejects sequences of zero or less, a version that parses to 0 can never match.
        /// </summary>
        private static void MatchSignedFields(ReleaseManifest manifest, SignedRelease signed)
        {
            if (signed == null || signed.schema != 1 || signed.updater == null || signed.components == null)
                throw new InvalidDataException("Подписанная структура манифеста заполнена не полностью.");
            if (!string.Equals(signed.product, manifest.product, StringComparison.Ordinal))
                throw new InvalidDataException("Подписанное имя продукта не совпадает с манифестом.");
            if (!string.Equals(signed.environment, manifest.environment, StringComparison.Ordinal))
                throw new InvalidDataException("Окружение выпуска не совпадает с цифровой подписью.");
            if (!string.Equals(signed.version, manifest.version, StringComparison.Ordinal))
                throw new InvalidDataException("Подписанная версия не совпадает с манифестом.");
            if (string.IsNullOrWhiteSpace(manifest.gameBuild) || !string.Equals(signed.gameBuild, manifest.gameBuild, StringComparison.Ordinal))
                throw new InvalidDataException("Подписанная версия игрового билда не совпадает с манифестом.");
            if (!string.Equals(signed.publishedUtc, manifest.publishedUtc, StringComparison.Ordinal))
                throw new InvalidDataException("Подписанное время публикации не совпадает с манифестом.");
            if (signed.keyEpoch != manifest.integrity.keyEpoch || signed.releaseSequence != manifest.integrity.releaseSequence ||
                signed.releaseSequence != ParseReleaseSequence(manifest.version))
                throw new InvalidDataException("Подписанная последовательность релиза не совпадает с версией.");
            if (manifest.updater == null || !SameAsset(manifest.updater, signed.updater))
                throw new InvalidDataException("Подписанные метаданные обновлятора не совпадают с манифестом.");
            if (!SameStagedTarget(manifest.stagedTarget, signed.stagedTarget))
                throw new InvalidDataException("Подписанный staged target не совпадает с манифестом.");
            // Both lists are sorted by id so JSON order does not matter; a missing outer list
            // counts as empty.
            List<ReleaseComponent> manifestComponents = (manifest.components ?? new List<ReleaseComponent>())
                .OrderBy(item => item.id, StringComparer.Ordinal).ToList();
            List<SignedComponent> signedComponents = signed.components.OrderBy(item => item.id, StringComparer.Ordinal).ToList();
            if (manifestComponents.Count != signedComponents.Count)
                throw new InvalidDataException("Список компонентов не совпадает с цифровой подписью.");
            for (int index = 0; index < manifestComponents.Count; index++)
            {
                ReleaseComponent actual = manifestComponents[index];
                SignedComponent expected = signedComponents[index];
                if (!SameComponent(actual, expected))
                    throw new InvalidDataException("Компонент " + actual.id + " не совпадает с цифровой подписью.");
            }
        }

        private static bool SameAsset(ReleaseAsset actual, SignedAsset expected) =>
            string.Equals(actual.version, expected.version, StringComparison.Ordinal) &&
            actual.revision == expected.revision && actual.size == expected.size &&
            Hashing.EqualsHex(actual.sha256, expected.sha256);

        private static bool SameComponent(ReleaseComponent actual, SignedComponent expected) =>
            actual != null && expected != null && string.Equals(actual.id, expected.id, StringComparison.Ordinal) &&
            string.Equals(actual.version, expected.version, StringComparison.Ordinal) && actual.size == expected.size &&
            Hashing.EqualsHex(actual.sha256, expected.sha256);

        private static bool SameStagedTarget(ReleaseStagedTarget actual, SignedStagedTarget expected)
        {
            // Both absent counts as a match; only one absent counts as a mismatch.
            if (actual == null || expected == null) return actual == null && expected == null;
            return string.Equals(actual.version, expected.version, StringComparison.Ordinal) &&
                   string.Equals(actual.url, expected.url, StringComparison.Ordinal) &&
                   Hashing.EqualsHex(actual.sha256, expected.sha256);
        }

        /// <summary>
        /// Deserialized from the signed payload; only fields present here can be compared against
        /// the outer manifest.
        /// </summary>
        private sealed class SignedRelease
        {
            public string environment { get; set; }
            public int schema { get; set; }
            public string product { get; set; }
            public string version { get; set; }
            public string gameBuild { get; set; }
            public string publishedUtc { get; set; }
            public int keyEpoch { get; set; }
            public int releaseSequence { get; set; }
            public SignedAsset updater { get; set; }
            public SignedStagedTarget stagedTarget { get; set; }
            public List<SignedComponent> components { get; set; }
        }

        private sealed class SignedStagedTarget
        {
            public string version { get; set; }
            public string url { get; set; }
            public string sha256 { get; set; }
        }

        private sealed class SignedAsset
        {
            public string version { get; set; }
            public int revision { get; set; }
            public string sha256 { get; set; }
            public long size { get; set; }
        }

        private sealed class SignedComponent
        {
            public string id { get; set; }
            public string version { get; set; }
            public string sha256 { get; set; }
            public long size { get; set; }
        }
    }
    /// <summary>
    /// payload carries the base64 signed JSON, and value carries the base64 signature over those
    /// exact bytes.
    /// </summary>
    internal sealed class ReleaseIntegrity { public int schema { get; set; } public string algorithm { get; set; } public string keyId { get; set; } public string payload { get; set; } public string value { get; set; } public int keyEpoch { get; set; } public int releaseSequence { get; set; } }
    internal sealed class ReleaseStagedTarget { public string version { get; set; } public string url { get; set; } public string sha256 { get; set; } }
    /// <summary>
    /// publishedAt and notes have no signed counterpart, so Verify does not compare them.
    /// </summary>
    internal sealed class ReleaseManifest
    {
        public string environment { get; set; }
        public int schema { get; set; } public string product { get; set; } public string version { get; set; } public string gameBuild { get; set; }
        public string publishedUtc { get; set; } public string publishedAt { get; set; } public ReleaseAsset updater { get; set; }
        public ReleaseStagedTarget stagedTarget { get; set; } public List<string> notes { get; set; } public List<ReleaseComponent> components { get; set; } public ReleaseIntegrity integrity { get; set; }
    }
}
