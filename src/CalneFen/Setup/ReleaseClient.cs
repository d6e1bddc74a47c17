/*
 * Downloads, checks and stages release manifests and packages over HTTPS for setup. The route is
 * fixed per instance: if a physical Ethernet or Wi-Fi IPv4 adapter is found, gateway traffic goes
 * through that adapter, either over a hand-built TLS socket or an HttpWebRequest bound to its
 * address. After the first route-level network failure, the instance switches for good to the
 * ordinary system route. Each download walks an ordered list of candidate URLs (gateway, alternate
 * port, CDN, origin), resumes from the bytes already on disk, and may split large files into
 * parallel byte ranges that are joined afterwards. Components and the updater are hashed after
 * download and fully downloaded again once if the SHA-256 does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CalneFen.Setup
{
    /// <summary>
    /// Instances are not interchangeable: each one picks its adapter once in the constructor and
    /// keeps its own one-way fallback flag. Two clients in one process can therefore use different
    /// routes, while sharing the static LastRouteDescription.
    /// </summary>
    internal sealed class ReleaseClient
    {
        /// <summary>
        /// Retries per URL for resumable downloads and for each byte range; DownloadAttemptLimit
        /// picks between these values. With the non-Wine delay of 750 ms times the attempt number,
        /// twelve attempts wait at most 750 × (1 + … + 11) = 49.5 s in total between retries.
        /// </summary>
        private const int WindowsMaximumDownloadAttempts = 12;
        private const int WineMaximumDownloadAttempts = 12;
        /// <summary>
        /// CDN hosts get only three attempts, so a failing CDN hands over to the next candidate URL
        /// quickly instead of spending the full retry budget.
        /// </summary>
        private const int CdnMaximumDownloadAttempts = 3;
        /// <summary>
        /// Number of full downloads tried per component or updater before a SHA-256 mismatch is
        /// treated as final.
        /// </summary>
        private const int MaximumIntegrityAttempts = 2;
        /// <summary>
        /// Each range worker needs at least 4 MiB of the file. CalculateEffectiveRangeWorkers
        /// halves the worker count until this holds.
        /// </summary>
        private const long MinimumRangeSegmentBytes = 4L * 1024L * 1024L;
        /// <summary>
        /// Upper bound for parallel range workers. It is also the clamp applied by
        /// DownloadComponent and DeletePartialDownload, so part-file names never use a worker count
        /// above 8.
        /// </summary>
        private const int MaximumRangeWorkers = 8;
        /// <summary>
        /// Level and option number passed to the Winsock setsockopt call so that outgoing IPv4
        /// packets are pinned to one interface index, whatever the routing table says.
        /// </summary>
        private const int IpProtoIp = 0;
        private const int IpUnicastIf = 31;

        internal const string RoutePolicy = "russia-gateway-physical-lan-first-system-vpn-fallback-no-proxy";

        /// <summary>
        /// Case-insensitive allow-list of component ids. ValidateManifest rejects any manifest
        /// component whose id is not in this set.
        /// </summary>
        private static readonly HashSet<string> SupportedComponentIds = new HashSet<string>(
            new[] { "launcher", "agent", "castle-town", "boss-ch1", "boss-ch2", "boss-ch3", "boss-ch4", "boss-ch5" },
            StringComparer.OrdinalIgnoreCase);

        private static string RussiaGatewayHost => ReleaseEnvironment.GatewayHost;

        private static int RussiaGatewayPort => ReleaseEnvironment.GatewayPort;

        /// <summary>
        /// Snapshot of the adapter chosen at construction: its IPv4 address (used as the local bind
        /// address), its IPv4 interface index (used for setsockopt), and its name (used only in
        /// route descriptions).
        /// </summary>
        private sealed class PhysicalAdapter
        {
            public IPAddress Address;
            public int InterfaceIndex;
            public string Name;
        }

        /// <summary>
        /// Carries the numeric status parsed by hand from a raw-socket response. Its Status is
        /// ProtocolError, and IsRouteFailure excludes this type explicitly, so an HTTP error from
        /// the gateway never switches the route. IsTransient reads HttpStatus to decide on retries.
        /// </summary>
        private sealed class PhysicalHttpException : WebException
        {
            public readonly int HttpStatus;

            public PhysicalHttpException(int status, string message)
                : base(message, null, WebExceptionStatus.ProtocolError, null)
            {
                this.HttpStatus = status;
            }
        }

        /// <summary>
        /// Gates every local-file path. Local manifests and local packages throw
        /// InvalidOperationException unless this is true.
        /// </summary>
        private readonly bool allowLocal;
        /// <summary>
        /// Null on Wine/Mono or when no usable adapter exists; in both cases systemFallbackEnabled
        /// starts true. Assigned only in the constructor and read without a lock.
        /// </summary>
        private readonly PhysicalAdapter physicalAdapter;
        /// <summary>
        /// Static, so it is shared by all instances; the last writer wins. It is written from the
        /// constructor, under routeLock in CreateRequest and the fallback switch, and without the
        /// lock after a physical download succeeds, possibly from range worker threads.
        /// </summary>
        internal static string LastRouteDescription { get; private set; }
        /// <summary>
        /// One-way switch from physical routing to the system route. It is written under routeLock
        /// but read without the lock in DownloadOnce and DownloadParallelRanges, hence volatile.
        /// </summary>
        private volatile bool systemFallbackEnabled;
        private int physicalRouteFailures;

        /// <summary>
        /// A null URI or a non-CDN host falls through to the platform limit. Both platform limits
        /// are currently 12, so only the CDN check changes the result.
        /// </summary>
        private static int DownloadAttemptLimit(Uri uri)
        {
            if (uri != null && ReleaseEnvironment.IsCdnReleaseHost(uri))
            {
                return CdnMaximumDownloadAttempts;
            }

            return WineMonoCertificateTrust.IsWineMono
                ? WineMaximumDownloadAttempts
                : WindowsMaximumDownloadAttempts;
        }

        /// <summary>
        /// Winsock option call. Used only on the physical raw-socket paths, which are never reached
        /// under Wine/Mono because no adapter is selected there.
        /// </summary>
        [DllImport("ws2_32.dll", SetLastError = true)]
        private static extern int setsockopt(IntPtr socket, int level, int optionName, ref int optionValue, int optionLength);

        /// <summary>
        /// Serialises the route decision in CreateRequest against the fallback switch, so a request
        /// never binds to the adapter after another thread has enabled the system route.
        /// </summary>
        private readonly object routeLock = new object();

        /// <summary>
        /// Adapter discovery runs once per instance. The chosen route is logged immediately so that
        /// setup logs show the route even if nothing is downloaded.
        /// </summary>
        public ReleaseClient(bool allowLocalManifest)
        {
            allowLocal = allowLocalManifest;
            physicalAdapter = WineMonoCertificateTrust.IsWineMono
                ? null
                : SelectPhysicalAdapter();
            systemFallbackEnabled = physicalAdapter == null;
            LastRouteDescription = WineMonoCertificateTrust.IsWineMono
                ? "russia-gateway/wine-system-route"
                : physicalAdapter == null
                    ? "russia-gateway/system-vpn-fallback:no-physical-lan"
                    : "russia-gateway/physical-direct:" + physicalAdapter.Name + "/" +
                      physicalAdapter.Address;
            SetupLog.Write("Маршрут загрузки: " + LastRouteDescription);
            // These ServicePointManager settings are process-wide. They force TLS 1.2 for every
            // later HttpWebRequest and raise the per-host connection limit to at least 15, enough
            // for up to eight parallel range requests plus ordinary downloads.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 15);
        }

        /// <summary>
        /// Convenience overload with no SHA-256 pin on the downloaded manifest.
        /// </summary>
        public ReleaseManifest LoadManifest(string source, string stagingDirectory)
        {
            return LoadManifest(source, stagingDirectory, null);
        }

        /// <summary>
        /// Returns the first manifest that downloads, matches the optional SHA-256 pin, passes
        /// signature/trust parsing and passes ValidateManifest. It leaves a copy named
        /// manifest.json in stagingDirectory. The local branch is only reachable when source names
        /// an existing file.
        /// </summary>
        public ReleaseManifest LoadManifest(string source, string stagingDirectory, string expectedSha256)
        {
            string localPath;
            if (TryLocalPath(source, out localPath))
            {
                if (!allowLocal)
                {
                    throw new InvalidOperationException("Локальный манифест разрешён только в режиме локальной проверки.");
                }
                // The local file is copied into staging first and the staged copy is parsed, so
                // the staged manifest.json matches exactly what was checked.
                File.Copy(localPath, Path.Combine(stagingDirectory, "manifest.json"), true);
                string localJson = File.ReadAllText(Path.Combine(stagingDirectory, "manifest.json"), Encoding.UTF8);
                ReleaseManifest manifest = ReleaseManifestTrust.ParseAndVerify(localJson, allowLocal && localPath != null);
                ValidateManifest(manifest);
                return manifest;
            }
            Exception lastError = null;
            int sourceIndex = 0;
            // ManifestCandidates is a lazy iterator, so RequireHttps runs on the first MoveNext of
            // this foreach. That call sits outside the try, so a non-HTTPS or disallowed source
            // throws straight out instead of being logged as a failed candidate.
            foreach (Uri manifestUri in ManifestCandidates(source))
            {
                // Each candidate gets its own file (manifest.0.json, manifest.1.json, …). A failed
                // candidate never leaves bytes that a later candidate would resume from, because
                // Download resumes from any existing file.
                string candidatePath = Path.Combine(stagingDirectory, "manifest." + sourceIndex + ".json");
                try
                {
                    Download(manifestUri, candidatePath, -1, "манифест", null);
                    // When a pin is given, the raw bytes must hash to it before parsing. A
                    // mismatch counts as a candidate failure and the next source is tried.
                    if (!string.IsNullOrWhiteSpace(expectedSha256) &&
                        !Hashing.EqualsHex(Hashing.Sha256(candidatePath), expectedSha256)) {
                        throw new InvalidDataException("SHA-256 staged target-манифеста не совпал.");
                    }
                    string downloadedJson = File.ReadAllText(candidatePath, Encoding.UTF8);
                    ReleaseManifest downloadedManifest = ReleaseManifestTrust.ParseAndVerify(downloadedJson, false);
                    ValidateManifest(downloadedManifest);
                    // manifest.json is overwritten only after parsing and validation succeed, so a
                    // failed later candidate cannot replace an accepted one.
                    File.Copy(candidatePath, Path.Combine(stagingDirectory, "manifest.json"), true);
                    if (sourceIndex > 0)
                    {
                        SetupLog.Write("CDN-манифест недоступен; манифест получен с текущего origin-источника.");
                    }
                    return downloadedManifest;
                }
                catch (Exception error)
                {
                    lastError = error;
                    SetupLog.Write("Источник манифеста " + manifestUri.Host + " не прошёл проверку: " + SetupError.Describe(error));
                    // Best-effort removal; deletion errors are swallowed so the loop can go on to
                    // the next source.
                    TryDelete(candidatePath);
                }
                sourceIndex++;
            }
            // Carries only the last candidate's error as the inner exception. It stays null when
            // the candidate list is empty.
            throw new IOException(
                "Не удалось получить проверенный манифест с CDN и текущего источника обновлений.",
                lastError);
        }

        public string DownloadComponent(string manifestSource, ReleaseComponent component, string stagingDirectory, Action<string> progress, Action<string, long, long> transferProgress)
        {
            return DownloadComponent(manifestSource, component, stagingDirectory, progress, transferProgress, 1);
        }

        /// <summary>
        /// The worker count is clamped to 1..8 before it reaches ComponentCache.Get, which receives
        /// a delegate that downloads into the destination path it supplies.
        /// </summary>
        public string DownloadComponent(string manifestSource, ReleaseComponent component, string stagingDirectory, Action<string> progress, Action<string, long, long> transferProgress, int rangeWorkers)
        {
            return ComponentCache.Get(
                component,
                destination => DownloadComponentAt(
                    manifestSource,
                    component,
                    destination,
                    progress,
                    transferProgress,
                    Math.Max(1, Math.Min(MaximumRangeWorkers, rangeWorkers))));
        }

        /// <summary>
        /// Transport retries happen inside DownloadAsset, so any exception from it ends this method
        /// at once with an IOException naming the component. Only a hash mismatch triggers the
        /// second full attempt. Between attempts every partial and part file is removed, so the
        /// retry starts from zero instead of resuming corrupt bytes.
        /// </summary>
        private string DownloadComponentAt(string manifestSource, ReleaseComponent component, string destination, Action<string> progress, Action<string, long, long> transferProgress, int rangeWorkers)
        {
            for (int attempt = 1; attempt <= MaximumIntegrityAttempts; attempt++)
            {
                try
                {
                    DownloadAsset(manifestSource, component.url, component.size, destination, "компонент " + component.id, progress, transferProgress, rangeWorkers);
                }
                catch (Exception error)
                {
                    throw new IOException("Компонент " + component.id + ": " + SetupError.Describe(error), error);
                }
                // Hashing time is logged as its own metric, separate from network time.
                Stopwatch hashWatch = Stopwatch.StartNew();
                string actual = Hashing.Sha256(destination);
                hashWatch.Stop();
                LogMetric("verify-package-sha256", "component " + component.id, component.size, hashWatch.Elapsed);
                if (Hashing.EqualsHex(actual, component.sha256))
                {
                    return destination;
                }
                SetupLog.Write("SHA-256 компонента " + component.id + " не совпал (попытка " +
                    attempt + "/" + MaximumIntegrityAttempts + "). Повторная полная загрузка.");
                try
                {
                    // Without this cleanup, ResumeOffset would see a complete-size file and the
                    // next attempt would skip the download entirely.
                    DeletePartialDownload(destination, rangeWorkers);
                }
                catch (Exception error)
                {
                    throw new IOException("Не удалось удалить повреждённый компонент " + component.id + ".", error);
                }
            }
            throw new InvalidDataException("Не совпал SHA-256 компонента " + component.id + " после повторной полной загрузки.");
        }

        /// <summary>
        /// Same integrity loop as for components, but always single-stream, since DownloadAsset is
        /// called with its default of one range worker. Only the destination file needs deleting
        /// before a retry.
        /// </summary>
        public string DownloadUpdater(string manifestSource, ReleaseAsset asset, string stagingDirectory, Action<string> progress, Action<string, long, long> transferProgress)
        {
            string destination = Path.Combine(stagingDirectory, "SoulchainUpdater.exe");
            for (int attempt = 1; attempt <= MaximumIntegrityAttempts; attempt++)
            {
                DownloadAsset(manifestSource, asset.url, asset.size, destination, "обновлятор", progress, transferProgress);
                if (Hashing.EqualsHex(Hashing.Sha256(destination), asset.sha256))
                {
                    return destination;
                }
                SetupLog.Write("SHA-256 обновлятора не совпал (попытка " + attempt + "/" +
                    MaximumIntegrityAttempts + "). Повторная полная загрузка.");
                try
                {
                    File.Delete(destination);
                }
                catch (Exception error)
                {
                    throw new IOException("Не удалось удалить повреждённый обновлятор.", error);
                }
            }
            throw new InvalidDataException("Не совпал SHA-256 файла updater_survey.exe после повторной полной загрузки.");
        }

        /// <summary>
        /// Two sources: files next to a local manifest (local mode only) or the ordered HTTPS
        /// candidate list. Remote success returns from inside the loop, so the size check at the
        /// end runs only after a local copy.
        /// </summary>
        private void DownloadAsset(string manifestSource, string assetUrl, long expectedSize, string destination, string label, Action<string> progress, Action<string, long, long> transferProgress, int rangeWorkers = 1)
        {
            string localManifestPath;
            if (TryLocalPath(manifestSource, out localManifestPath))
            {
                if (!allowLocal)
                {
                    throw new InvalidOperationException("Локальные пакеты разрешены только в режиме локальной проверки.");
                }
                string fileName = assetUrl;
                Uri assetUri;
                // A local manifest may still use absolute asset URLs. They must be HTTPS on an
                // allowed host, and only the last path segment is used to find the file beside the
                // manifest.
                if (Uri.TryCreate(assetUrl, UriKind.Absolute, out assetUri))
                {
                    if (!string.Equals(assetUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                        !IsSupportedReleaseHost(assetUri))
                    {
                        throw new InvalidDataException("Локальный релиз ссылается на неподдерживаемый удалённый сервер.");
                    }
                    fileName = Path.GetFileName(assetUri.AbsolutePath);
                }
                string source = SafePath.Under(Path.GetDirectoryName(localManifestPath), fileName);
                progress("Чтение: " + label + " из локального релиза...");
                CopyWithLimit(source, destination, expectedSize, label, transferProgress);
            }
            else
            {
                Exception lastError = null;
                int sourceIndex = 0;
                // Candidates share one destination file, so a later source resumes from the bytes
                // an earlier source left behind. That is why a mid-file source switch is only
                // logged, not cleaned up.
                foreach (Uri uri in AssetCandidates(manifestSource, assetUrl))
                {
                    try
                    {
                        if (sourceIndex > 0)
                        {
                            // sourceIndex 1 means the first candidate failed and 2 or more means a
                            // later one failed; the log wording changes accordingly.
                            SetupLog.Write("Источник " + (sourceIndex == 1 ? "по умолчанию" : "резервный") +
                                " не отдал " + label + "; продолжаем через следующий " +
                                "разрешённый HTTPS-источник с сохранённых диапазонов.");
                        }
                        DownloadAssetFromUri(uri, expectedSize, destination, label, progress, transferProgress, rangeWorkers);
                        return;
                    }
                    catch (Exception error)
                    {
                        lastError = error;
                        SetupLog.Write("Загрузка " + label + " через разрешённый источник " +
                            uri.Host + ":" + uri.Port + " не завершилась: " + SetupError.Describe(error));
                    }
                    sourceIndex++;
                }
                throw new IOException(
                    "Не удалось скачать " + label + " ни через CDN, ни через текущий origin-источник.",
                    lastError);
            }
            // Guards the local copy, which has no retry loop. CopyStream allows at most one byte
            // over expectedSize, so an exact length check is still needed here.
            if (expectedSize > 0 && new FileInfo(destination).Length != expectedSize)
            {
                throw new InvalidDataException("Получен неверный размер файла: " + label + ".");
            }
        }

        /// <summary>
        /// Picks the transport for one candidate URL and logs throughput per transport and host
        /// kind.
        /// </summary>
        private void DownloadAssetFromUri(Uri uri, long expectedSize, string destination, string label, Action<string> progress, Action<string, long, long> transferProgress, int rangeWorkers)
        {
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !IsSupportedReleaseHost(uri))
            {
                throw new InvalidDataException("Файлы релиза должны загружаться только через российский HTTPS-шлюз.");
            }
            progress("Загрузка: " + label +
                (ReleaseEnvironment.IsCdnReleaseHost(uri)
                    ? " через Yandex CDN..."
                    : " через текущий origin-источник..."));
            Stopwatch transportWatch = Stopwatch.StartNew();
            int effectiveWorkers = CalculateEffectiveRangeWorkers(rangeWorkers, expectedSize);
            string transportKind;
            // Parallel ranges are used only for a fresh start (no file, or an empty one). If bytes
            // already exist, a single resumable stream continues from them, because ranges cannot
            // reuse a contiguous prefix.
            if (effectiveWorkers > 1 &&
                (!File.Exists(destination) || new FileInfo(destination).Length == 0))
            {
                transportKind = "parallel-range";
                DownloadParallelRanges(
                    uri,
                    destination,
                    expectedSize,
                    label,
                    transferProgress,
                    effectiveWorkers);
            }
            else
            {
                transportKind = "single-resumable";
                Download(uri, destination, expectedSize, label, transferProgress);
                // After a single-stream success, part files left by an earlier parallel attempt
                // with the same worker count are removed.
                if (effectiveWorkers > 1)
                {
                    DeleteRangeParts(RangePartPaths(destination, effectiveWorkers));
                }
            }
            transportWatch.Stop();
            // The phase name combines transport and host kind, for example
            // network-parallel-range-cdn or network-single-resumable-origin.
            LogMetric(
                "network-" + transportKind +
                (ReleaseEnvironment.IsCdnReleaseHost(uri) ? "-cdn" : "-origin"),
                label,
                expectedSize,
                transportWatch.Elapsed);
            if (expectedSize > 0 && new FileInfo(destination).Length != expectedSize)
            {
                throw new InvalidDataException("Получен неверный размер файла: " + label + ".");
            }
        }

        /// <summary>
        /// Splits the file into equal-sized byte ranges, downloads them concurrently into separate
        /// part files, then joins them. On any failure it stitches the longest contiguous prefix
        /// into destination and continues with one resumable stream, so finished work is kept.
        /// </summary>
        private void DownloadParallelRanges(Uri uri, string destination, long expectedSize, string label, Action<string, long, long> transferProgress, int workers)
        {
            if (transferProgress == null) transferProgress = delegate { };
            // At least two workers, since one range would just be a slower single stream.
            workers = Math.Max(2, Math.Min(MaximumRangeWorkers, workers));
            // The route is read once, so all workers use the same route even if another thread
            // enables the fallback during the run.
            bool useSystemRoute = systemFallbackEnabled;
            string[] parts = new string[workers];
            long[] completed = new long[workers];
            object progressLock = new object();
            for (int i = 0; i < workers; i++)
            {
                parts[i] = RangePartPath(destination, workers, i);
                // Integer division spreads any remainder toward later ranges. For size 10 and 3
                // workers the ranges are 0-2, 3-5 and 6-9, so sizes 3, 3 and 4.
                long start = expectedSize * i / workers;
                long end = (expectedSize * (i + 1) / workers) - 1;
                // Part files from an interrupted earlier run are resumed, so the first progress
                // report already includes their bytes.
                completed[i] = ResumeOffset(parts[i], end - start + 1);
            }
            transferProgress(label, completed.Sum(), expectedSize);
            Exception failure = null;
            try
            {
                try
                {
                    // Each worker derives its bounds from its index with the same formula as
                    // above, so part i always holds the same bytes across runs with the same
                    // worker count.
                    Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers }, index =>
                    {
                        long start = expectedSize * index / workers;
                        long end = (expectedSize * (index + 1) / workers) - 1;
                        DownloadRange(uri, parts[index], start, end, expectedSize, label, useSystemRoute,
                            (_, done, __) =>
                            {
                                lock (progressLock)
                                {
                                    completed[index] = done;
                                    long sum = 0;
                                    foreach (long value in completed) sum += value;
                                    transferProgress(label, sum, expectedSize);
                                }
                            });
                    });
                }
                catch (AggregateException error)
                {
                    // A single worker failure is rethrown unwrapped, so logs and FindWebException
                    // see the real exception and not an AggregateException.
                    AggregateException flattened = error.Flatten();
                    if (flattened.InnerExceptions.Count == 1) throw flattened.InnerExceptions[0];
                    throw;
                }
                // Joining checks each part's exact length first, so a short part raises the
                // ReceiveFailure WebException below instead of producing a wrong file.
                AssembleRangeParts(parts, destination, expectedSize, workers);
                EnsureCompleteDownload(destination, expectedSize, label);
                DeleteRangeParts(parts);
                SetupLog.Write("Параллельная загрузка " + label + " завершена: " + workers + " диапазона.");
            }
            catch (Exception error)
            {
                failure = error;
            }
            // Any failure, including a join or size error, leads to the single-stream fallback. If
            // a network route failure is found anywhere in the exception chain, the physical route
            // is disabled first, so the fallback uses the system route.
            if (failure != null)
            {
                WebException webError = FindWebException(failure);
                if (webError != null) EnableSystemFallbackAfterRouteFailure(webError);
                // This overwrites destination with the joined leading bytes. Download then resumes
                // from that length through ResumeOffset.
                var fallbackBytes = BuildContiguousFallbackPrefix(parts, destination, expectedSize, workers);
                SetupLog.Write("Параллельная загрузка " + label + " недоступна (" +
                    SetupError.Describe(failure) + "). Используется обычная докачка с " +
                    fallbackBytes + " байта.");
                // Part files are deleted only after the fallback succeeds. If it throws, they stay
                // on disk and the exception leaves this method.
                Download(uri, destination, expectedSize, label, transferProgress);
                DeleteRangeParts(parts);
            }
        }

        /// <summary>
        /// Downloads one inclusive byte range into its part file, resuming from the part's current
        /// length on every attempt. The progress it reports counts bytes within the segment, not
        /// within the whole file.
        /// </summary>
        private void DownloadRange(Uri uri, string destination, long start, long end, long fullSize, string label, bool useSystemRoute, Action<string, long, long> transferProgress)
        {
            Exception lastError = null;
            int attemptLimit = DownloadAttemptLimit(uri);
            for (int attempt = 1; attempt <= attemptLimit; attempt++)
            {
                try
                {
                    long segmentTotal = end - start + 1;
                    // Recomputed on each attempt, because a failed attempt may have appended
                    // bytes. A part longer than its segment is deleted by ResumeOffset and
                    // restarted.
                    long segmentOffset = ResumeOffset(destination, segmentTotal);
                    transferProgress(label, segmentOffset, segmentTotal);
                    // A part that is already full needs no request. The method then returns after
                    // one progress report.
                    if (segmentOffset != segmentTotal)
                    {
                        // The request starts after the bytes already saved. For segment 3-5 with
                        // one byte on disk it asks for 4-5.
                        long resumedStart = start + segmentOffset;
                        if (!useSystemRoute && IsDirectGateway(uri))
                        {
                            DownloadRangePhysical(uri, destination, resumedStart, end, fullSize, label, transferProgress, segmentOffset, segmentTotal);
                        }
                        else
                        {
                            DownloadRangeSystem(uri, destination, resumedStart, end, fullSize, label, transferProgress, segmentOffset, segmentTotal);
                        }
                    }
                    return;
                }
                catch (WebException error)
                {
                    // A dead LAN interface is not transient. Let the caller switch
                    // all workers to the system route before retrying any range.
                    if (!useSystemRoute && IsRouteFailure(error)) throw;
                    // InvalidDataException and other non-WebException errors are not caught, so a
                    // bad Content-Range ends the whole parallel run at once.
                    if (!IsTransient(error) || attempt == attemptLimit) throw;
                    lastError = error;
                    if (error.Response != null) error.Response.Dispose();
                    Thread.Sleep(RetryDelayMilliseconds(attempt));
                }
            }
            throw lastError ?? new IOException("Не удалось скачать диапазон " + label + ".");
        }

        /// <summary>
        /// Range request through HttpWebRequest and the route chosen in CreateRequest. The part
        /// file is appended to when resuming and created fresh otherwise.
        /// </summary>
        private void DownloadRangeSystem(Uri uri, string destination, long start, long end, long fullSize, string label, Action<string, long, long> transferProgress, long segmentOffset, long segmentSize)
        {
            HttpWebRequest request = CreateRequest(uri);
            request.AddRange(start, end);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                RequireRangeResponse(uri, response.StatusCode, response.ResponseUri, response.Headers[HttpResponseHeader.ContentRange], start, end, fullSize);
                using (Stream responseStream = response.GetResponseStream())
                using (FileStream output = new FileStream(destination, segmentOffset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // initialTotal is the resumed offset, so CopyStream's size limit covers the
                    // whole segment and not just this response.
                    CopyStream(responseStream, output, segmentSize, label, transferProgress, segmentOffset);
                }
            }
            EnsureCompleteDownload(destination, segmentSize, label);
        }

        /// <summary>
        /// Same hand-built TLS request as DownloadOncePhysical, with a closed range and stricter
        /// error handling. InvalidDataException passes through unwrapped here, so a protocol
        /// mismatch is not mistaken for a route failure.
        /// </summary>
        private void DownloadRangePhysical(Uri uri, string destination, long start, long end, long fullSize, string label, Action<string, long, long> transferProgress, long segmentOffset, long segmentSize)
        {
            PhysicalAdapter adapter = physicalAdapter;
            if (adapter == null) throw new WebException("Физический Ethernet/Wi-Fi недоступен.", WebExceptionStatus.ConnectFailure);
            try
            {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                {
                    // Binding to the adapter's address picks the source IP. The setsockopt call
                    // that follows also pins the outgoing interface, which the bind alone may not
                    // do.
                    client.Client.Bind(new IPEndPoint(adapter.Address, 0));
                    // The IPv4 form of this socket option takes the interface index in network
                    // byte order, hence the conversion.
                    int ifIndex = IPAddress.HostToNetworkOrder(adapter.InterfaceIndex);
                    if (setsockopt(client.Client.Handle, IpProtoIp, IpUnicastIf, ref ifIndex, 4) != 0)
                        throw new SocketException(Marshal.GetLastWin32Error());
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 60000;
                    client.NoDelay = true;
                    // The gateway host must be an IPv4 literal. Any other value makes
                    // IPAddress.Parse throw, and that error becomes a ConnectFailure WebException
                    // below.
                    Task connect = client.ConnectAsync(IPAddress.Parse(RussiaGatewayHost), RussiaGatewayPort);
                    // Connect gets 8 s. A timeout or a non-connected client becomes a
                    // SocketException, which the catch-all wraps as a route failure.
                    if (!connect.Wait(8000) || !client.Connected)
                        throw new SocketException((int)SocketError.TimedOut);
                    using (SslStream tls = new SslStream(client.GetStream(), false))
                    {
                        tls.AuthenticateAsClient(RussiaGatewayHost, null,
                            System.Security.Authentication.SslProtocols.Tls12, false);
                        // Connection: close lets the body end at socket close. Accept-Encoding:
                        // identity keeps the bytes exactly as stored on the server, which the hash
                        // and Content-Range checks rely on.
                        string requestText =
                            "GET " + uri.PathAndQuery + " HTTP/1.1\r\n" +
                            "Host: " + RussiaGatewayHost + ":" + RussiaGatewayPort + "\r\n" +
                            "User-Agent: Deltarune Survey Online/0.1.0-beta.253\r\n" +
                            ReleaseAccessCredential.RawHeaders() +
                            "Accept-Encoding: identity\r\n" +
                            "Range: bytes=" + start + "-" + end + "\r\n" +
                            "Connection: close\r\n\r\n";
                        byte[] request = Encoding.ASCII.GetBytes(requestText);
                        tls.Write(request, 0, request.Length);
                        tls.Flush();
                        Dictionary<string, string> headers;
                        int status = ReadHttpHeader(tls, out headers);
                        string contentRange;
                        headers.TryGetValue("content-range", out contentRange);
                        // The request URI is passed as the response URI, because no redirect can
                        // happen on a raw socket. Only status and Content-Range are really checked
                        // here.
                        RequireRangeResponse(uri, (HttpStatusCode)status, uri, contentRange, start, end, fullSize);
                        // The range body is read as plain bytes. This path does not decode chunked
                        // transfer encoding.
                        using (FileStream output = new FileStream(destination,
                            segmentOffset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            CopyStream(tls, output, segmentSize, label, transferProgress, segmentOffset);
                        }
                    }
                }
                EnsureCompleteDownload(destination, segmentSize, label);
            }
            catch (PhysicalHttpException)
            {
                throw;
            }
            catch (WebException)
            {
                throw;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new WebException("Физический Ethernet/Wi-Fi не смог загрузить диапазон.", error,
                    WebExceptionStatus.ConnectFailure, null);
            }
        }

        /// <summary>
        /// Requires 206, a response URI matching the request, and an exact Content-Range. For start
        /// 4, end 5 and full size 10 the only accepted value is "bytes 4-5/10", ignoring case.
        /// </summary>
        private static void RequireRangeResponse(Uri requested, HttpStatusCode status, Uri responseUri, string contentRange,
            long start, long end, long fullSize)
        {
            if (status != HttpStatusCode.PartialContent)
                throw new InvalidDataException("Сервер не поддержал параллельную загрузку диапазонов.");
            if (!IsExpectedResponseUri(requested, responseUri))
                throw new InvalidDataException("Диапазон релиза был перенаправлен за пределы разрешённого сервера.");
            string expected = "bytes " + start + "-" + end + "/" + fullSize;
            if (!string.Equals(contentRange, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Сервер вернул неверный диапазон параллельной загрузки.");
        }

        /// <summary>
        /// Structural checks done after trust parsing. They cover schema 1, an exact product name,
        /// a non-empty version and component list, a complete updater entry if one is present, and
        /// for each component non-empty fields, a 64-character SHA-256 (length only) and a positive
        /// size.
        /// </summary>
        private static void ValidateManifest(ReleaseManifest manifest)
        {
            if (manifest == null || manifest.schema != 1)
            {
                throw new InvalidDataException("Версия схемы манифеста релиза не поддерживается.");
            }
            if (!string.Equals(manifest.product, "Deltarune Survey Online", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Манифест релиза относится к другому продукту.");
            }
            if (string.IsNullOrWhiteSpace(manifest.version) || manifest.components == null || manifest.components.Count == 0)
            {
                throw new InvalidDataException("Манифест релиза заполнен не полностью.");
            }
            if (manifest.updater != null &&
                (string.IsNullOrWhiteSpace(manifest.updater.version) ||
                 string.IsNullOrWhiteSpace(manifest.updater.url) ||
                 string.IsNullOrWhiteSpace(manifest.updater.sha256) ||
                 manifest.updater.sha256.Length != 64 ||
                 manifest.updater.size <= 0))
            {
                throw new InvalidDataException("В манифесте не полностью описан обновлятор.");
            }
            // Ids are compared without case, so "Agent" and "agent" count as a duplicate.
            HashSet<string> componentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseComponent component in manifest.components)
            {
                if (component == null || string.IsNullOrWhiteSpace(component.id) || string.IsNullOrWhiteSpace(component.version) ||
                    string.IsNullOrWhiteSpace(component.url) || string.IsNullOrWhiteSpace(component.sha256) ||
                    component.sha256.Length != 64 || component.size <= 0)
                {
                    throw new InvalidDataException("В манифесте не полностью описан компонент релиза.");
                }
                if (!SupportedComponentIds.Contains(component.id))
                {
                    throw new InvalidDataException("Неизвестный компонент релиза: " + component.id);
                }
                if (!componentIds.Add(component.id))
                {
                    throw new InvalidDataException("Компонент релиза указан дважды: " + component.id);
                }
            }
        }

        /// <summary>
        /// Accepts only an absolute HTTPS URI on an allowed release host and returns the parsed
        /// URI. Used for manifest sources and, through AssetCandidates, as the base for asset URLs.
        /// </summary>
        private static Uri RequireHttps(string source)
        {
            Uri uri;
            if (!Uri.TryCreate(source, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !IsSupportedReleaseHost(uri))
            {
                throw new InvalidDataException("Манифест релиза должен загружаться только через российский HTTPS-шлюз.");
            }
            return uri;
        }

        /// <summary>
        /// Orders manifest sources. A gateway source yields itself, then its alternate port, then
        /// its CDN mirror. A CDN source yields the origin, the configured origin, and only then the
        /// CDN URL itself. An allowed host that is neither gateway nor CDN yields nothing, so
        /// LoadManifest ends with its IOException.
        /// </summary>
        private static IEnumerable<Uri> ManifestCandidates(string source)
        {
            Uri primary = RequireHttps(source);
            // The set removes URLs that resolve to the same absolute URI, so no source is tried
            // twice.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ReleaseEnvironment.IsGatewayReleaseHost(primary) && seen.Add(primary.AbsoluteUri))
            {
                yield return primary;
                Uri alternate;
                if (TryGetAlternateGatewayReleaseUrl(primary, out alternate) && seen.Add(alternate.AbsoluteUri))
                {
                    yield return alternate;
                }

                Uri cdnMirror;
                if (ReleaseEnvironment.TryGetCdnReleaseUrl(primary, out cdnMirror) &&
                    seen.Add(cdnMirror.AbsoluteUri))
                {
                    yield return cdnMirror;
                }
                yield break;
            }
            if (ReleaseEnvironment.IsCdnReleaseHost(primary))
            {
                Uri fallback;
                if (ReleaseEnvironment.TryGetOriginReleaseUrl(primary, out fallback) && seen.Add(fallback.AbsoluteUri))
                {
                    yield return fallback;
                }
                if (ReleaseEnvironment.TryGetConfiguredOriginReleaseUrl(primary, out fallback) &&
                    seen.Add(fallback.AbsoluteUri))
                {
                    yield return fallback;
                }
                if (seen.Add(primary.AbsoluteUri))
                {
                    yield return primary;
                }
            }
        }

        /// <summary>
        /// Orders asset sources based on where the manifest came from. Asset URLs are resolved
        /// against the manifest URI first, so relative asset paths inherit the manifest's host and
        /// port.
        /// </summary>
        private static IEnumerable<Uri> AssetCandidates(string manifestSource, string assetUrl)
        {
            Uri manifestUri = RequireHttps(manifestSource);
            Uri primary = new Uri(manifestUri, assetUrl);
            // An absolute asset URL on a disallowed host is rewritten to a fixed HTTPS mirror host
            // only when its path has the canonical release layout. Otherwise
            // NormalizeCanonicalReleaseAsset throws.
            if (!IsSupportedReleaseHost(primary)) primary = NormalizeCanonicalReleaseAsset(primary);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ReleaseEnvironment.IsGatewayReleaseHost(manifestUri))
            {
                Uri gatewayMirror = primary;
                // With a gateway manifest, a CDN-hosted asset is first tried on the manifest's own
                // gateway host and port with the same path and query, keeping the gateway first in
                // line.
                if (ReleaseEnvironment.IsCdnReleaseHost(gatewayMirror))
                {
                    UriBuilder mirrorBuilder = new UriBuilder(manifestUri);
                    mirrorBuilder.Path = primary.AbsolutePath;
                    mirrorBuilder.Query = primary.Query;
                    gatewayMirror = mirrorBuilder.Uri;
                }
                if (ReleaseEnvironment.IsGatewayReleaseHost(gatewayMirror) && seen.Add(gatewayMirror.AbsoluteUri))
                {
                    yield return gatewayMirror;
                }
                Uri alternateMirror;
                if (TryGetAlternateGatewayReleaseUrl(gatewayMirror, out alternateMirror) &&
                    seen.Add(alternateMirror.AbsoluteUri))
                {
                    yield return alternateMirror;
                }

                // Never depend on one first-party host for a fresh install.
                Uri cdnMirror;
                if (ReleaseEnvironment.TryGetCdnReleaseUrl(gatewayMirror, out cdnMirror) &&
                    seen.Add(cdnMirror.AbsoluteUri))
                {
                    yield return cdnMirror;
                }
                yield break;
            }
            // With a CDN manifest, gateway assets keep the gateway-first order, and CDN assets try
            // the origin sources before the CDN itself, the same as ManifestCandidates.
            if (ReleaseEnvironment.IsCdnReleaseHost(manifestUri))
            {
                if (ReleaseEnvironment.IsGatewayReleaseHost(primary))
                {
                    if (seen.Add(primary.AbsoluteUri))
                    {
                        yield return primary;
                    }
                    Uri alternate;
                    if (TryGetAlternateGatewayReleaseUrl(primary, out alternate) && seen.Add(alternate.AbsoluteUri))
                    {
                        yield return alternate;
                    }
                    Uri cdnMirror;
                    if (ReleaseEnvironment.TryGetCdnReleaseUrl(primary, out cdnMirror) && seen.Add(cdnMirror.AbsoluteUri))
                    {
                        yield return cdnMirror;
                    }
                }
                if (ReleaseEnvironment.IsCdnReleaseHost(primary))
                {
                    Uri fallback;
                    if (ReleaseEnvironment.TryGetOriginReleaseUrl(primary, out fallback) && seen.Add(fallback.AbsoluteUri))
                    {
                        yield return fallback;
                    }
                    if (ReleaseEnvironment.TryGetConfiguredOriginReleaseUrl(primary, out fallback) &&
                        seen.Add(fallback.AbsoluteUri))
                    {
                        yield return fallback;
                    }
                    if (seen.Add(primary.AbsoluteUri))
                    {
                        yield return primary;
                    }
                }
                yield break;
            }
            // Any other manifest host yields just the resolved asset URL.
            if (seen.Add(primary.AbsoluteUri))
            {
                yield return primary;
            }
        }

        /// <summary>
        /// Swaps between port 443 and the configured gateway port on the same host. A gateway URL
        /// on 443 gets the configured port, and any other port gets 443. When the configured port
        /// is itself 443, no alternate exists and the method returns false.
        /// </summary>
        private static bool TryGetAlternateGatewayReleaseUrl(Uri current, out Uri alternate)
        {
            alternate = null;
            if (!ReleaseEnvironment.IsGatewayReleaseHost(current)) return false;
            int primary = ReleaseEnvironment.GatewayPort;
            int port = current.Port == 443 ? primary : 443;
            if (port == current.Port) return false;
            UriBuilder builder = new UriBuilder(current);
            builder.Port = port;
            alternate = builder.Uri;
            return ReleaseEnvironment.IsGatewayReleaseHost(alternate);
        }

        /// <summary>
        /// Keeps path and query, and replaces scheme, host and port with HTTPS on a fixed mirror
        /// host at port 443. Only paths accepted by IsCanonicalReleaseAssetPath get through.
        /// </summary>
        private static Uri NormalizeCanonicalReleaseAsset(Uri candidate)
        {
            if (candidate == null || !IsCanonicalReleaseAssetPath(candidate.AbsolutePath))
            {
                throw new InvalidDataException("Файлы релиза должны загружаться только через российский HTTPS-шлюз.");
            }
            UriBuilder normalized = new UriBuilder(Uri.UriSchemeHttps, "release-mirror.example", 443, candidate.AbsolutePath);
            normalized.Query = candidate.Query;
            return normalized.Uri;
        }

        private static bool IsCanonicalReleaseAssetPath(string path)
        {
            string[] segments = (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length != 5 ||
                !string.Equals(segments[0], "soulchain-public", StringComparison.Ordinal) ||
                !string.Equals(segments[1], "releases", StringComparison.Ordinal) ||
                !string.Equals(segments[2], "versions", StringComparison.Ordinal))
            {
                return false;
            }
            string version = segments[3];
            // The prefix is 11 characters, so a length above 12 requires at least two characters
            // after it. "0.1.0-beta.253" (14) passes and "0.1.0-beta.7" (12) is rejected.
            if (!version.StartsWith("0.1.0-beta.", StringComparison.Ordinal) || version.Length <= 12)
            {
                return false;
            }
            string file = segments[4];
            if (file != "launcher.zip" && file != "agent.zip" && file != "castle-town.zip" &&
                file != "boss-ch1.zip" && file != "boss-ch2.zip" && file != "boss-ch3.zip" &&
                file != "boss-ch4.zip" && file != "boss-ch5.zip" && file != "updater_survey.exe")
            {
                return false;
            }
            // After the prefix only digits, dots and hyphens are allowed.
            foreach (char value in version.Substring("0.1.0-beta.".Length))
            {
                if ((value < '0' || value > '9') && value != '.' && value != '-') return false;
            }
            return true;
        }

        /// <summary>
        /// Removes every trace of an earlier attempt so the next one starts from byte zero. A
        /// failure to delete the main file is fatal. Leftovers are then removed best-effort.
        /// </summary>
        private static void DeletePartialDownload(string destination, int rangeWorkers)
        {
            try
            {
                if (File.Exists(destination)) File.Delete(destination);
            }
            catch (Exception error)
            {
                throw new IOException("Не удалось атомарно переключить источник загрузки.", error);
            }
            DeleteRangeParts(RangePartPaths(destination, Math.Max(1, Math.Min(MaximumRangeWorkers, rangeWorkers))));
            try
            {
                string parent = Path.GetDirectoryName(destination);
                string fileName = Path.GetFileName(destination);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                {
                    // The wildcard catches part files made with any worker count. Names carry the
                    // count, so parts from a different split would not be found through
                    // RangePartPaths alone.
                    DeleteRangeParts(Directory.GetFiles(parent, fileName + ".range-v2-*.part"));
                    DeleteRangeParts(new[] { destination + ".assembling", destination + ".fallback" });
                }
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Treats file: URIs and plain existing paths as local and returns the full path. A file:
        /// URI that names a missing file returns false, so the caller takes the remote path, and
        /// RequireHttps rejects it there.
        /// </summary>
        private static bool TryLocalPath(string source, out string path)
        {
            path = null;
            if (string.IsNullOrWhiteSpace(source)) return false;
            Uri uri;
            if (Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.IsFile)
            {
                path = Path.GetFullPath(uri.LocalPath);
                return File.Exists(path);
            }
            if (File.Exists(source))
            {
                path = Path.GetFullPath(source);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Retries DownloadOnce on transient WebExceptions. Each retry resumes from the file's
        /// current length, and the delay grows with the attempt number.
        /// </summary>
        private void Download(Uri uri, string destination, long expectedSize, string label = "загрузка", Action<string, long, long> transferProgress = null)
        {
            Exception lastError = null;
            int attemptLimit = DownloadAttemptLimit(uri);
            for (int attempt = 1; attempt <= attemptLimit; attempt++)
            {
                try
                {
                    DownloadOnce(uri, destination, expectedSize, label, transferProgress);
                    return;
                }
                catch (WebException error)
                {
                    // The route switch is checked before the transient check, so a physical route
                    // failure flips to the system route even on the last attempt. A later call
                    // then starts on the system route.
                    EnableSystemFallbackAfterRouteFailure(error);
                    if (!IsTransient(error) || attempt == attemptLimit) throw;
                    lastError = error;
                    if (error.Response != null) error.Response.Dispose();
                    SetupLog.Write("Загрузка " + label + " оборвалась (попытка " +
                        attempt + "/" + attemptLimit +
                        "). Продолжаем с последнего принятого байта.");
                    Thread.Sleep(RetryDelayMilliseconds(attempt));
                }
            }
            throw lastError ?? new IOException("Не удалось скачать " + label + ".");
        }

        /// <summary>
        /// One resumable attempt. It goes over the raw physical socket for a direct gateway URL
        /// while the fallback is off, and through HttpWebRequest otherwise.
        /// </summary>
        private void DownloadOnce(Uri uri, string destination, long expectedSize, string label, Action<string, long, long> transferProgress)
        {
            long resumeFrom = ResumeOffset(destination, expectedSize);
            // A file that already has the expected length counts as done without any network
            // request. With an unknown size (≤ 0) this shortcut never applies.
            if (expectedSize > 0 && resumeFrom == expectedSize) return;
            if (IsDirectGateway(uri) && !systemFallbackEnabled)
            {
                DownloadOncePhysical(uri, destination, expectedSize, label, transferProgress);
                return;
            }
            HttpWebRequest request = CreateRequest(uri);
            // An open-ended range (bytes=N-) asks only for the missing tail.
            if (resumeFrom > 0) request.AddRange(resumeFrom);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
                        throw new WebException("Сервер релизов вернул HTTP " + (int)response.StatusCode + ".");
                    if (!IsExpectedResponseUri(uri, response.ResponseUri))
                        throw new InvalidDataException("Загрузка релиза была перенаправлена за пределы разрешённого HTTPS-сервера.");
                    // Appending requires both a resume offset and a 206 reply whose Content-Range
                    // starts at that offset. A 200 reply means the server sent the whole file, so
                    // the local file is rewritten from zero.
                    bool append = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    string contentRange = response.Headers[HttpResponseHeader.ContentRange];
                    if (append)
                    {
                        if (string.IsNullOrWhiteSpace(contentRange) ||
                            !contentRange.StartsWith("bytes " + resumeFrom + "-", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Сервер вернул неверный диапазон докачки.");
                        }
                    }
                    if (!append) resumeFrom = 0;
                    using (Stream responseStream = response.GetResponseStream())
                    using (FileStream output = new FileStream(destination, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // If the manifest size is unknown, the response's Content-Length becomes
                        // the limit. When that is also absent (-1), CopyStream falls back to its 2
                        // GiB cap.
                        CopyStream(responseStream, output,
                            expectedSize > 0 ? expectedSize : response.ContentLength, label,
                            transferProgress, resumeFrom);
                    }
                    EnsureCompleteDownload(destination, expectedSize, label);
                }
            }
            catch (WebException error)
            {
                // 401 and 403 become UnauthorizedAccessException. Since that is not a
                // WebException, Download does not retry it and it reaches the caller directly.
                HttpWebResponse httpResponse = error.Response as HttpWebResponse;
                if (httpResponse != null &&
                    (httpResponse.StatusCode == HttpStatusCode.Unauthorized ||
                     httpResponse.StatusCode == HttpStatusCode.Forbidden))
                {
                    httpResponse.Dispose();
                    throw new UnauthorizedAccessException(
                        "Код доступа к закрытой бете отсутствует, неверен или отозван.",
                        error);
                }
                throw;
            }
        }

        /// <summary>
        /// Performs the HTTP/1.1 GET by hand over TLS on a socket tied to the physical adapter,
        /// always aimed at the configured gateway address and port. Only the path and query of uri
        /// are used.
        /// </summary>
        private void DownloadOncePhysical(Uri uri, string destination, long expectedSize, string label, Action<string, long, long> transferProgress)
        {
            long resumeFrom = ResumeOffset(destination, expectedSize);
            if (expectedSize > 0 && resumeFrom == expectedSize) return;
            PhysicalAdapter adapter = physicalAdapter;
            if (adapter == null) throw new WebException("Физический Ethernet/Wi-Fi недоступен.", WebExceptionStatus.ConnectFailure);
            try
            {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                {
                    client.Client.Bind(new IPEndPoint(adapter.Address, 0));
                    int ifIndex = IPAddress.HostToNetworkOrder(adapter.InterfaceIndex);
                    if (setsockopt(client.Client.Handle, IpProtoIp, IpUnicastIf, ref ifIndex, 4) != 0)
                        throw new SocketException(Marshal.GetLastWin32Error());
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 60000;
                    client.NoDelay = true;
                    Task connect = client.ConnectAsync(IPAddress.Parse(RussiaGatewayHost), RussiaGatewayPort);
                    if (!connect.Wait(8000) || !client.Connected)
                        throw new SocketException((int)SocketError.TimedOut);
                    // TLS 1.2 only. The gateway host is the name sent for certificate validation,
                    // with no client certificates and no revocation check.
                    using (SslStream tls = new SslStream(client.GetStream(), false))
                    {
                        tls.AuthenticateAsClient(RussiaGatewayHost, null,
                            System.Security.Authentication.SslProtocols.Tls12, false);
                        string requestText =
                            "GET " + uri.PathAndQuery + " HTTP/1.1\r\n" +
                            "Host: " + RussiaGatewayHost + ":" + RussiaGatewayPort + "\r\n" +
                            "User-Agent: Deltarune Survey Online/0.1.0-beta.253\r\n" +
                            ReleaseAccessCredential.RawHeaders() +
                            "Accept-Encoding: identity\r\n" +
                            "Connection: close\r\n\r\n";
                        // The Range line is placed right after the Accept-Encoding line by string
                        // replacement, so it only appears when bytes are already on disk.
                        if (resumeFrom > 0) requestText = requestText.Replace("Accept-Encoding: identity\r\n", "Accept-Encoding: identity\r\nRange: bytes=" + resumeFrom + "-\r\n");
                        byte[] request = Encoding.ASCII.GetBytes(requestText);
                        tls.Write(request, 0, request.Length);
                        tls.Flush();
                        Dictionary<string, string> headers;
                        int status = ReadHttpHeader(tls, out headers);
                        // Statuses other than 200 or 206 keep their number in
                        // PhysicalHttpException. IsTransient then retries 408, 425, 429 and 5xx,
                        // and every other code fails at once.
                        if (status != 200 && status != 206)
                        {
                            // Numeric HTTP status is safe to expose, but raw
                            // response headers and URLs must never enter UI text.
                            throw new PhysicalHttpException(status,
                                "Сервер релизов вернул HTTP " + status + ".");
                        }
                        // A missing or unparsable Content-Length leaves -1, which means "unknown"
                        // to CopyStream.
                        long contentLength = -1;
                        string length;
                        if (headers.TryGetValue("content-length", out length)) long.TryParse(length, out contentLength);
                        string transfer;
                        // A chunked reply is decoded by CopyChunked. Any other body is read until
                        // the connection closes, which Connection: close makes the end of the
                        // body.
                        bool chunked = headers.TryGetValue("transfer-encoding", out transfer) && transfer.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool append = resumeFrom > 0 && status == 206;
                        if (append)
                        {
                            string contentRange;
                            if (!headers.TryGetValue("content-range", out contentRange) ||
                                !contentRange.StartsWith("bytes " + resumeFrom + "-", StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException("Сервер вернул неверный диапазон докачки.");
                            }
                        }
                        if (!append) resumeFrom = 0;
                        using (FileStream output = new FileStream(destination, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            if (chunked) CopyChunked(tls, output, expectedSize, label, transferProgress, resumeFrom);
                            else CopyStream(tls, output, expectedSize > 0 ? expectedSize : contentLength,
                                label, transferProgress, resumeFrom);
                        }
                        EnsureCompleteDownload(destination, expectedSize, label);
                    }
                }
                // Set only after a complete, size-checked transfer, so the description reflects a
                // route that actually delivered data.
                LastRouteDescription = "russia-gateway/physical-direct:" + adapter.Name + "/" + adapter.Address;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (PhysicalHttpException)
            {
                // Keep the HTTP status; do not reclassify 401/403/429/5xx
                // as a physical transport failure.
                throw;
            }
            catch (WebException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new WebException("Физический Ethernet/Wi-Fi не смог подключиться к российскому шлюзу.", error,
                    WebExceptionStatus.ConnectFailure, null);
            }
        }

        /// <summary>
        /// Reads one byte at a time up to the blank line, so no body bytes are consumed and the
        /// same stream can be handed to the body copy. Header names are case-insensitive, and a
        /// repeated header keeps its last value.
        /// </summary>
        private static int ReadHttpHeader(Stream stream, out Dictionary<string, string> headers)
        {
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (MemoryStream header = new MemoryStream())
            {
                int state = 0;
                while (state < 4)
                {
                    int current = stream.ReadByte();
                    if (current < 0) throw new EndOfStreamException("Ответ сервера завершился до заголовка.");
                    header.WriteByte((byte)current);
                    // Headers over 128 KiB are rejected, so a server that never sends the blank
                    // line cannot grow memory without bound.
                    if (header.Length > 131072) throw new InvalidDataException("Заголовок ответа сервера слишком большой.");
                    // state counts progress through CR LF CR LF. A CR in any state other than 2
                    // resets to state 1, so "\r\r\n\r\n" still ends correctly, and any other byte
                    // resets to 0.
                    if (state == 0 && current == 13) state = 1;
                    else if (state == 1 && current == 10) state = 2;
                    else if (state == 2 && current == 13) state = 3;
                    else if (state == 3 && current == 10) state = 4;
                    else state = current == 13 ? 1 : 0;
                }
                string[] lines = Encoding.ASCII.GetString(header.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The code is the second space-separated token, e.g. "HTTP/1.1 206 Partial
                // Content" gives 206.
                string[] status = lines[0].Split(' ');
                int code;
                if (status.Length < 2 || !int.TryParse(status[1], out code))
                    throw new InvalidDataException("Сервер вернул неверную строку статуса HTTP.");
                for (int i = 1; i < lines.Length; i++)
                {
                    int colon = lines[i].IndexOf(':');
                    // Lines without a colon, or with the colon first, are skipped, including the
                    // two empty strings left by the final CRLFCRLF.
                    if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
                return code;
            }
        }

        /// <summary>
        /// Decodes HTTP/1.1 chunked encoding. Each hex size line is followed by that many bytes and
        /// a CRLF, and a zero-size chunk ends the body, after which trailer lines are read and
        /// discarded.
        /// </summary>
        private static void CopyChunked(Stream input, Stream output, long expectedSize, string label, Action<string, long, long> transferProgress, long initialTotal = 0)
        {
            if (transferProgress == null) transferProgress = delegate { };
            // The same limit rule as CopyStream. The count starts at the resume offset, so the
            // limit applies to the whole file.
            long limit = expectedSize > 0 ? expectedSize + 1 : 2147483648L;
            long total = initialTotal;
            byte[] buffer = new byte[1048576];
            transferProgress(label, total, expectedSize);
            while (true)
            {
                string line = ReadAsciiLine(input);
                int semi = line.IndexOf(';');
                if (semi >= 0) line = line.Substring(0, semi);
                int size;
                // Chunk extensions after ';' are dropped. Sizes are parsed into an int, so a chunk
                // size above int.MaxValue is rejected as damaged.
                if (!int.TryParse(line.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size) || size < 0)
                    throw new InvalidDataException("Сервер вернул повреждённый фрагмент загрузки.");
                if (size == 0)
                {
                    // Trailer headers are read up to the empty line so the stream ends at a
                    // message boundary.
                    while (ReadAsciiLine(input).Length > 0) { }
                    break;
                }
                int remaining = size;
                while (remaining > 0)
                {
                    int read = input.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    if (read <= 0) throw new EndOfStreamException("Фрагмент загрузки завершился раньше времени.");
                    total += read;
                    if (total > limit) throw new InvalidDataException("Загружаемый файл релиза оказался больше заявленного размера.");
                    output.Write(buffer, 0, read);
                    remaining -= read;
                    transferProgress(label, total, expectedSize);
                }
                // Every chunk's data must be followed by exactly CR LF.
                if (input.ReadByte() != 13 || input.ReadByte() != 10)
                    throw new InvalidDataException("Сервер вернул неверный разделитель фрагментов.");
            }
            output.Flush();
        }

        /// <summary>
        /// Returns one CRLF-terminated line without its terminator. A bare CR not followed by LF is
        /// an error, and a line of 8192 bytes or more is rejected.
        /// </summary>
        private static string ReadAsciiLine(Stream stream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                while (true)
                {
                    int current = stream.ReadByte();
                    if (current < 0) throw new EndOfStreamException("Ответ сервера завершился раньше времени.");
                    if (current == 13)
                    {
                        if (stream.ReadByte() != 10) throw new InvalidDataException("Сервер неверно завершил строку ответа.");
                        return Encoding.ASCII.GetString(buffer.ToArray());
                    }
                    if (buffer.Length >= 8192) break;
                    buffer.WriteByte((byte)current);
                }
                throw new InvalidDataException("Строка ответа сервера слишком большая.");
            }
        }

        /// <summary>
        /// Builds every HttpWebRequest used here. The route is chosen fresh on each call, so
        /// requests made after the fallback switch stop binding to the adapter.
        /// </summary>
        private HttpWebRequest CreateRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Never let a host-level proxy, VPN or TUN hijack the release path.
            if (IsDirectGateway(uri)) request.Proxy = null;
            // Re-read and bind the route for every request. The first physical connection failure
            // permanently enables the system route.
            lock (routeLock)
            {
                if (systemFallbackEnabled)
                {
                    // The bind delegate lives on the ServicePoint, which is shared by requests to
                    // the same host and port. A delegate set by an earlier physical request must
                    // be cleared here, or it would keep binding to the adapter.
                    request.ServicePoint.BindIPEndPointDelegate = null;
                    LastRouteDescription = physicalAdapter == null
                        ? "russia-gateway/system-vpn-fallback:no-physical-lan"
                        : "russia-gateway/system-vpn-fallback:physical-route-failed";
                }
                else
                {
                    ConfigureRoute(request);
                }
            }
            request.UserAgent = "Deltarune Survey Online/0.1.0-beta.253";
            if (WineMonoCertificateTrust.IsWineMono)
            {
                // On Wine/Mono, certificate validation goes to a dedicated callback instead of the
                // default store check.
                request.ServerCertificateValidationCallback =
                    WineMonoCertificateTrust.ValidateReleaseServerCertificate;
            }
            ReleaseAccessCredential.Apply(request);
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Redirects are not followed, so a 3xx reaches the status checks in DownloadOnce.
            // Those checks accept only 200 and 206 from the requested host.
            request.AllowAutoRedirect = false;
            request.KeepAlive = true;
            // Wine/Mono gets 120 s for both connect and read/write. Elsewhere the whole request
            // has 60 s and each read or write 30 s.
            request.Timeout = WineMonoCertificateTrust.IsWineMono ? 120000 : 60000;
            request.ReadWriteTimeout = WineMonoCertificateTrust.IsWineMono ? 120000 : 30000;
            return request;
        }

        /// <summary>
        /// Linear backoff outside Wine: attempt 3 waits 2250 ms. Under Wine the wait doubles per
        /// attempt and is capped: 1000, 2000, 4000, 8000, then 15000 ms from the fifth attempt
        /// onward (16000 capped).
        /// </summary>
        private static int RetryDelayMilliseconds(int completedAttempt)
        {
            if (!WineMonoCertificateTrust.IsWineMono)
            {
                return 750 * completedAttempt;
            }
            int exponent = Math.Max(0, Math.Min(4, completedAttempt - 1));
            return Math.Min(15000, 1000 * (1 << exponent));
        }

        /// <summary>
        /// Hooks for tests. They expose constants and private steps without changing behaviour,
        /// except EnableSystemFallbackForTest, which sets the fallback flag without taking the lock
        /// or logging.
        /// </summary>
        internal static int DownloadAttemptLimitForTest(bool wineMono)
        {
            return wineMono ? WineMaximumDownloadAttempts : WindowsMaximumDownloadAttempts;
        }

        internal static int CdnDownloadAttemptLimitForTest()
        {
            return CdnMaximumDownloadAttempts;
        }

        internal HttpWebRequest CreateRequestForTest(Uri uri)
        {
            return CreateRequest(uri);
        }

        internal void EnableSystemFallbackForTest()
        {
            systemFallbackEnabled = true;
        }

        internal void DownloadForTest(Uri uri, string destination)
        {
            Download(uri, destination, -1, "проверка маршрута", null);
        }
        internal void DownloadPhysicalForTest(Uri uri, string destination)
        {
            DownloadOncePhysical(uri, destination, -1, "проверка физического маршрута", null);
        }

        internal void DownloadParallelRangesForTest(Uri uri, string destination, long expectedSize, int workers)
        {
            DownloadParallelRanges(uri, destination, expectedSize, "проверка диапазонов", null, workers);
        }

        internal static string RangePartPathForTest(string destination, int workers, int index)
        {
            return RangePartPath(destination, workers, index);
        }

        internal static long RangeResumeOffsetForTest(string destination, long expectedSize)
        {
            return ResumeOffset(destination, expectedSize);
        }

        internal static long BuildContiguousFallbackPrefixForTest(
            string[] parts,
            string destination,
            long expectedSize,
            int workers)
        {
            return BuildContiguousFallbackPrefix(
                parts,
                destination,
                expectedSize,
                workers);
        }

        internal static int CalculateEffectiveRangeWorkersForTest(int requestedWorkers, long expectedSize)
        {
            return CalculateEffectiveRangeWorkers(requestedWorkers, expectedSize);
        }

        /// <summary>
        /// Binds the request's ServicePoint to the adapter's address, so the OS sends the
        /// connection from that IP. The null-adapter branch fails the request and records an
        /// unavailable-LAN route description.
        /// </summary>
        private void ConfigureRoute(HttpWebRequest request)
        {
            PhysicalAdapter adapter = physicalAdapter;
            if (adapter == null)
            {
                LastRouteDescription = "russia-gateway/physical-lan-unavailable";
                throw new InvalidOperationException(
                    "Физическое Ethernet/Wi-Fi-подключение недоступно. " +
                    "Подключитесь к локальной сети и повторите обновление Soulchain.");
            }
            // Port 0 lets the OS pick the local port. The same endpoint is returned on every
            // retry.
            request.ServicePoint.BindIPEndPointDelegate = delegate(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
            {
                return new IPEndPoint(adapter.Address, 0);
            };
            LastRouteDescription = "russia-gateway/physical-direct:" + adapter.Name + "/" + adapter.Address;
        }

        private static bool IsSupportedReleaseHost(Uri uri)
        {
            return ReleaseEnvironment.IsAllowedReleaseHost(uri);
        }

        internal static bool IsSupportedReleaseUriForTest(Uri uri)
        {
            return uri != null && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                IsSupportedReleaseHost(uri);
        }

        internal static Uri RequireReleaseUriForTest(string source)
        {
            return RequireHttps(source);
        }

        /// <summary>
        /// True only for a gateway host on the configured gateway port. The alternate gateway URL
        /// on 443 is therefore not "direct": it skips the raw-socket path, and its proxy setting
        /// stays unchanged.
        /// </summary>
        private static bool IsDirectGateway(Uri uri)
        {
            return ReleaseEnvironment.IsGatewayReleaseHost(uri) && uri.Port == RussiaGatewayPort;
        }

        /// <summary>
        /// Accepts a response URI only over HTTPS with identical path and query. Direct gateway
        /// requests also accept any gateway host on the same port, and other requests need the same
        /// allowed host and port.
        /// </summary>
        private static bool IsExpectedResponseUri(Uri requested, Uri response)
        {
            if (requested == null || response == null ||
                !string.Equals(response.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.Equals(response.AbsolutePath, requested.AbsolutePath, StringComparison.Ordinal) ||
                !string.Equals(response.Query, requested.Query, StringComparison.Ordinal))
            {
                return false;
            }
            if (IsDirectGateway(requested))
            {
                return ReleaseEnvironment.IsGatewayReleaseHost(response) &&
                    response.Port == requested.Port;
            }
            return IsSupportedReleaseHost(requested) &&
                string.Equals(response.Host, requested.Host, StringComparison.OrdinalIgnoreCase) &&
                response.Port == requested.Port;
        }

        internal static bool IsExpectedResponseUriForTest(Uri requested, Uri response)
        {
            return IsExpectedResponseUri(requested, response);
        }

        /// <summary>
        /// The network-level statuses that switch the route. HTTP errors are excluded, both
        /// PhysicalHttpException and HttpWebRequest ProtocolError responses.
        /// </summary>
        private static bool IsRouteFailure(WebException error)
        {
            if (error is PhysicalHttpException) return false;
            return error.Status == WebExceptionStatus.Timeout ||
                error.Status == WebExceptionStatus.ConnectFailure ||
                error.Status == WebExceptionStatus.ConnectionClosed ||
                error.Status == WebExceptionStatus.ReceiveFailure ||
                error.Status == WebExceptionStatus.SendFailure ||
                error.Status == WebExceptionStatus.KeepAliveFailure ||
                error.Status == WebExceptionStatus.NameResolutionFailure;
        }

        /// <summary>
        /// Searches the exception, any aggregated inner exceptions, and the InnerException chain
        /// depth-first, and returns the first WebException found. It returns null at the end of the
        /// chain.
        /// </summary>
        private static WebException FindWebException(Exception error)
        {
            WebException direct = error as WebException;
            if (direct != null) return direct;
            AggregateException aggregate = error as AggregateException;
            if (aggregate != null)
            {
                foreach (Exception inner in aggregate.Flatten().InnerExceptions)
                {
                    WebException found = FindWebException(inner);
                    if (found != null) return found;
                }
            }
            return error == null ? null : FindWebException(error.InnerException);
        }

        /// <summary>
        /// A one-way switch: the first route failure enables the system route for this instance,
        /// and later failures change nothing. Non-route errors such as HTTP statuses return at
        /// once.
        /// </summary>
        private void EnableSystemFallbackAfterRouteFailure(WebException error)
        {
            if (!IsRouteFailure(error)) return;
            lock (routeLock)
            {
                if (!systemFallbackEnabled)
                {
                    physicalRouteFailures++;
                    systemFallbackEnabled = true;
                    LastRouteDescription = "russia-gateway/system-vpn-fallback:physical-route-failed";
                    SetupLog.Write("Прямое соединение через Ethernet/Wi-Fi прервалось; включён резервный системный маршрут. " +
                        "Докачка продолжится с принятого байта.");
                }
            }
        }

        /// <summary>
        /// Picks one IPv4 address on an up Ethernet or Wi-Fi adapter that has an IPv4 default
        /// gateway and an IPv4 interface index. Any error during enumeration returns null, which
        /// means "use the system route".
        /// </summary>
        private static PhysicalAdapter SelectPhysicalAdapter()
        {
            try
            {
                NetworkInterface best = null;
                IPAddress bestAddress = null;
                int bestIndex = 0;
                int bestScore = int.MinValue;
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in adapters)
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                        adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
                    // Name and description are lowercased and checked together against tunnel, VPN
                    // and virtualisation keywords, so adapters that match are never chosen as the
                    // physical route.
                    string text = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
                    if (text.Contains("tun") || text.Contains("tap") || text.Contains("vpn") ||
                        text.Contains("wintun") || text.Contains("wireguard") || text.Contains("amnezia") ||
                        text.Contains("happ") || text.Contains("sing-box") || text.Contains("xray") ||
                        text.Contains("cloudflare") || text.Contains("warp") || text.Contains("virtual") ||
                        text.Contains("vmware") || text.Contains("hyper-v") || text.Contains("vethernet") ||
                        text.Contains("wsl") || text.Contains("zerotier") || text.Contains("tailscale")) continue;
                    IPInterfaceProperties properties;
                    try { properties = adapter.GetIPProperties(); }
                    catch { continue; }
                    bool hasGateway = false;
                    // Requires a non-zero IPv4 gateway, which keeps out adapters that are up but
                    // cannot reach beyond their local link.
                    foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                    {
                        if (gateway.Address != null && gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !gateway.Address.Equals(IPAddress.Any)) { hasGateway = true; break; }
                    }
                    if (!hasGateway) continue;
                    IPv4InterfaceProperties ipv4;
                    try { ipv4 = properties.GetIPv4Properties(); }
                    catch { continue; }
                    if (ipv4 == null) continue;
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        IPAddress candidate = unicast.Address;
                        if (candidate == null || candidate.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(candidate)) continue;
                        byte firstOctet = candidate.GetAddressBytes()[0];
                        // Skips every address whose first octet is 169, which covers the 169.254
                        // link-local range that a host assigns itself when address configuration
                        // fails.
                        if (firstOctet == 169) continue;
                        // Score is 300 plus one point per 10 Mbit/s of link speed, capped at 100.
                        // 100 Mbit/s scores 310 and 1 Gbit/s or more scores 400.
                        int score = 300;
                        if (adapter.Speed > 0) score += (int)Math.Min(100, adapter.Speed / 10000000L);
                        // Only a strictly higher score replaces the current best, so between equal
                        // adapters the first one enumerated wins, along with its first qualifying
                        // address.
                        if (score <= bestScore) continue;
                        best = adapter;
                        bestAddress = candidate;
                        bestIndex = ipv4.Index;
                        bestScore = score;
                    }
                }
                return best == null ? null : new PhysicalAdapter { Name = best.Name, Address = bestAddress, InterfaceIndex = bestIndex };
            }
            catch { return null; }
        }

        /// <summary>
        /// Decides whether a retry may help. HTTP 408, 425, 429 and 5xx are transient whether they
        /// came from the raw socket or from HttpWebRequest. Without an HTTP status, the same
        /// network statuses that count as route failures are transient.
        /// </summary>
        private static bool IsTransient(WebException error)
        {
            PhysicalHttpException physicalHttp = error as PhysicalHttpException;
            if (physicalHttp != null)
            {
                return physicalHttp.HttpStatus == 408 ||
                    physicalHttp.HttpStatus == 425 ||
                    physicalHttp.HttpStatus == 429 ||
                    physicalHttp.HttpStatus >= 500;
            }
            HttpWebResponse response = error.Response as HttpWebResponse;
            if (response != null)
            {
                int code = (int)response.StatusCode;
                return code == 408 || code == 425 || code == 429 || code >= 500;
            }
            return error.Status == WebExceptionStatus.Timeout ||
                error.Status == WebExceptionStatus.ConnectFailure ||
                error.Status == WebExceptionStatus.ConnectionClosed ||
                error.Status == WebExceptionStatus.ReceiveFailure ||
                error.Status == WebExceptionStatus.SendFailure ||
                error.Status == WebExceptionStatus.KeepAliveFailure ||
                error.Status == WebExceptionStatus.NameResolutionFailure;
        }

        /// <summary>
        /// Local-mode copy. The destination is always recreated, and the same size cap as for
        /// network copies applies.
        /// </summary>
        private static void CopyWithLimit(string source, string destination, long expectedSize, string label, Action<string, long, long> transferProgress)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                CopyStream(input, output, expectedSize, label, transferProgress);
            }
        }

        /// <summary>
        /// Turns a short file into a ReceiveFailure WebException, which IsTransient and
        /// IsRouteFailure both accept, so a truncated transfer is retried and resumed. A size of
        /// zero or less skips the check.
        /// </summary>
        internal static void EnsureCompleteDownload(string destination, long expectedSize, string label)
        {
            if (expectedSize > 0)
            {
                long actual = File.Exists(destination) ? new FileInfo(destination).Length : 0;
                if (actual != expectedSize)
                {
                    throw new WebException(
                        "Загрузка " + label + " оборвалась: получено " + actual + " из " + expectedSize + " байт.",
                        WebExceptionStatus.ReceiveFailure);
                }
            }
        }

        /// <summary>
        /// Copies in 1 MiB blocks and reports running totals that include bytes already on disk.
        /// </summary>
        private static void CopyStream(Stream input, Stream output, long expectedSize, string label, Action<string, long, long> transferProgress, long initialTotal = 0)
        {
            if (transferProgress == null) transferProgress = delegate { };
            // The cap is expectedSize + 1, so a reply one byte too long still passes here and is
            // caught by the exact length checks that follow. An unknown size caps the file at 2
            // GiB.
            long limit = expectedSize > 0 ? expectedSize + 1 : 2147483648L;
            byte[] buffer = new byte[1048576];
            long total = initialTotal;
            transferProgress(label, total, expectedSize);
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > limit) throw new InvalidDataException("Загружаемый файл релиза оказался больше заявленного размера.");
                output.Write(buffer, 0, read);
                transferProgress(label, total, expectedSize);
            }
            output.Flush();
        }

        /// <summary>
        /// Returns how many bytes of destination can be kept. A missing or empty file gives 0, and
        /// a file no longer than expectedSize gives its length. Every other case deletes the file
        /// and gives 0, including any non-empty file when the size is unknown. File errors also
        /// give 0.
        /// </summary>
        private static long ResumeOffset(string destination, long expectedSize)
        {
            try
            {
                if (!File.Exists(destination)) return 0;
                long current = new FileInfo(destination).Length;
                if (current <= 0) return 0;
                if (expectedSize > 0 && current <= expectedSize) return current;
                File.Delete(destination);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// The name includes the worker count and index, e.g. "pkg.zip.range-v2-w4-2.part". Part
        /// files from runs with different splits never mix, because boundaries depend on the worker
        /// count.
        /// </summary>
        private static string RangePartPath(string destination, int workers, int index)
        {
            return destination + ".range-v2-w" + workers + "-" + index + ".part";
        }

        /// <summary>
        /// Joins the parts in order into a ".assembling" file, then replaces destination by delete
        /// and move. A half-joined file never takes the destination name, and the parts stay on
        /// disk if joining fails.
        /// </summary>
        private static void AssembleRangeParts(string[] parts, string destination, long expectedSize, int workers)
        {
            string tempDestination = destination + ".assembling";
            try { if (File.Exists(tempDestination)) File.Delete(tempDestination); } catch { }
            try
            {
                // CreateNew after the delete above means a leftover temp file that could not be
                // deleted makes this throw, instead of appending to stale bytes.
                using (FileStream output = new FileStream(tempDestination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    for (int i = 0; i < workers; i++)
                    {
                        long start = expectedSize * i / workers;
                        long end = (expectedSize * (i + 1) / workers) - 1;
                        EnsureCompleteDownload(parts[i], end - start + 1, "диапазон " + (i + 1));
                        using (FileStream input = new FileStream(parts[i], FileMode.Open, FileAccess.Read, FileShare.Read))
                            input.CopyTo(output, 1048576);
                    }
                }
                EnsureCompleteDownload(tempDestination, expectedSize, "собранный компонент");
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(tempDestination, destination);
            }
            catch
            {
                try { if (File.Exists(tempDestination)) File.Delete(tempDestination); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Builds the longest contiguous prefix from the parts: each full part, then the saved
        /// bytes of the first partial part, stopping there. With sizes 3, 3 and 4, where part 0 is
        /// full and part 1 holds 2 bytes, the prefix is 5 bytes and part 2 is ignored even if
        /// complete.
        /// </summary>
        private static long BuildContiguousFallbackPrefix(string[] parts, string destination, long expectedSize, int workers)
        {
            string temp = destination + ".fallback";
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            long prefix = 0;
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                for (int i = 0; i < workers; i++)
                {
                    long start = expectedSize * i / workers;
                    long end = (expectedSize * (i + 1) / workers) - 1;
                    long segmentSize = end - start + 1;
                    long resumable = ResumeOffset(parts[i], segmentSize);
                    // An empty or missing part ends the prefix. ResumeOffset also deletes a part
                    // longer than its segment, so such a part ends it too.
                    if (resumable <= 0) break;
                    using (FileStream input = new FileStream(parts[i], FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] buffer = new byte[1048576];
                        long remaining = resumable;
                        while (remaining > 0)
                        {
                            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                            if (read <= 0) throw new EndOfStreamException("Диапазон fallback завершился раньше времени.");
                            output.Write(buffer, 0, read);
                            remaining -= read;
                            prefix += read;
                        }
                    }
                    if (resumable < segmentSize) break;
                }
            }
            // The prefix replaces destination, so Download's ResumeOffset resumes exactly after
            // it. A zero-length prefix leaves an empty file, and the next download starts from
            // zero.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temp, destination);
            return prefix;
        }

        /// <summary>
        /// Best-effort cleanup: blank names are skipped, and deletion errors are ignored so one
        /// locked file does not stop the rest.
        /// </summary>
        private static void DeleteRangeParts(IEnumerable<string> parts)
        {
            foreach (string part in parts)
            {
                try { if (!string.IsNullOrWhiteSpace(part) && File.Exists(part)) File.Delete(part); }
                catch { }
            }
        }

        private static IEnumerable<string> RangePartPaths(string destination, int workers)
        {
            for (int i = 0; i < workers; i++) yield return RangePartPath(destination, workers, i);
        }

        /// <summary>
        /// Clamps to 1..8, then halves while any worker would get less than 4 MiB. For 20 MiB and 8
        /// requested workers, 8 becomes 4 (20 MiB is not less than 16 MiB), so 4 workers. For 5 MiB
        /// it goes 8, 4, 2, 1. An unknown size (≤ 0) always ends at 1.
        /// </summary>
        private static int CalculateEffectiveRangeWorkers(int requestedWorkers, long expectedSize)
        {
            int workers = Math.Max(1, Math.Min(MaximumRangeWorkers, requestedWorkers));
            while (workers > 1 && expectedSize < workers * MinimumRangeSegmentBytes) workers = workers / 2;
            return workers;
        }

        /// <summary>
        /// Writes one pipe-separated metric line. '|' in the label becomes '/' so fields stay
        /// separable. Negative sizes are logged as 0, and the elapsed time has a 1 ms floor so the
        /// rate stays finite. For example, 104857600 bytes in 4 s gives MiBps=25.00.
        /// </summary>
        private static void LogMetric(string phase, string label, long bytes, TimeSpan elapsed)
        {
            double seconds = Math.Max(0.001, elapsed.TotalSeconds);
            double megabytesPerSecond = (Math.Max(0L, bytes) / 1048576.0) / seconds;
            SetupLog.Write("RELEASE_METRIC|phase=" + phase + "|label=" + label.Replace('|', '/') +
                "|bytes=" + Math.Max(0L, bytes) + "|elapsedMs=" + Math.Round(elapsed.TotalMilliseconds) +
                "|MiBps=" + megabytesPerSecond.ToString("F2", CultureInfo.InvariantCulture));
        }
    }
}
