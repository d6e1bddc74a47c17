/*
 * Runs a loopback-only HTTP listener that forwards local game requests over TLS to one fixed
 * gateway, and answers a set of local control and status paths itself. Main parses arguments,
 * takes a per-port named mutex, picks a physical IPv4 adapter and then hands each accepted
 * connection to HandleClient on the thread pool. HandleClient either serves a /bridge-* path
 * directly or rewrites the request, opens an upstream socket through ConnectUpstream
 * (adapter-bound first, system route second), checks the server with ValidateServerCertificate,
 * and copies the response back or pumps both directions for a WebSocket upgrade. Static counters,
 * the last route label and the owner process set are shared by all connection tasks and reported
 * by the health endpoint. When not hosted, MonitorOwners ends the process once no registered owner
 * process has been alive for three seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CalneFen.Setup;

/// <summary>
/// All state sits in static fields shared by every connection task; the counters, the route label
/// and the owner set are read and written through Interlocked calls or under OwnerLock, and one
/// process serves a single listen port.
/// </summary>
internal static class SurveyOnlineBridge
{
    /// <summary>
    /// Local IPv4 address, interface index and adapter name that upstream sockets are bound to;
    /// wherever this class passes a null choice, the operating system picks the route instead.
    /// </summary>
    private sealed class AdapterChoice
    {
        public IPAddress Address;
        /// <summary>
        /// IPv4 interface index taken from GetIPv4Properties; CreateBoundClient hands it to
        /// IP_UNICAST_IF so the socket sends through this interface.
        /// </summary>
        public int InterfaceIndex;
        public string Name;
    }

    /// <summary>
    /// Level and option number handed to setsockopt in CreateBoundClient to pin a socket's outgoing
    /// IPv4 unicast traffic to one interface.
    /// </summary>
    private const int IpProtoIp = 0;
    private const int IpUnicastIf = 31;
    /// <summary>
    /// Starts at the configured bridge port and is replaced only by a valid --listen-port argument;
    /// it is also part of the mutex name and of the Host values HasLoopbackHost accepts, so bridges
    /// on different ports can run side by side.
    /// </summary>
    private static int listenPort = DefaultListenPort;
    /// <summary>
    /// Serializes log rotation and appends in Log, because many connection tasks write to the same
    /// file at once.
    /// </summary>
    private static readonly object LogLock = new object();
    /// <summary>
    /// Guards OwnerProcessIds together with the updates to lastOwnerSeenUtc made by
    /// UpdateBridgeOwner and MonitorOwners.
    /// </summary>
    private static readonly object OwnerLock = new object();
    /// <summary>
    /// Process ids registered through /bridge-owner/register; MonitorOwners drops ids whose process
    /// has exited or cannot be opened.
    /// </summary>
    private static readonly HashSet<int> OwnerProcessIds = new HashSet<int>();
    /// <summary>
    /// Start of the owner grace period; Main resets it just after the listener starts, so the first
    /// owner has about three seconds to register before a non-hosted bridge exits.
    /// </summary>
    private static DateTime lastOwnerSeenUtc = DateTime.UtcNow;
    /// <summary>
    /// Random 32-character hex value made once per process, so clients must read it again after
    /// every bridge restart; it is handed out by /bridge-health and /bridge-updater/manifest and
    /// must appear as token= on every POST control path.
    /// </summary>
    private static readonly string ControlToken = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Label of the last successful upstream connection, swapped in by ConnectUpstream with
    /// Interlocked.Exchange and read with CompareExchange for /bridge-health; it stays
    /// "not-connected" until a connection succeeds.
    /// </summary>
    private static string lastUpstreamRoute = "not-connected";
    /// <summary>
    /// Set to 1 by /bridge-updater/dismiss through Interlocked.Exchange.
    /// </summary>
    private static int updaterDismissed;
    /// <summary>
    /// WebSocket gauges: the active count rises when a tunnel starts and falls in a finally block,
    /// while the total only grows.
    /// </summary>
    private static int activeWebSockets;
    private static int totalWebSockets;
    /// <summary>
    /// Process-wide byte totals over all WebSocket tunnels, added to by PumpWebSocket; plain HTTP
    /// responses are not counted here.
    /// </summary>
    private static long totalLocalToUpstreamBytes;
    private static long totalUpstreamToLocalBytes;
    /// <summary>
    /// UTC tick stamps of the last byte pumped in each direction; zero means no traffic yet, which
    /// WriteLocalHealth reports as an age of -1.
    /// </summary>
    private static long lastLocalToUpstreamTicks;
    private static long lastUpstreamToLocalTicks;
    /// <summary>
    /// Set once in Main before the first connection is accepted; null under Wine Mono or when no
    /// adapter qualifies, in which case ConnectUpstream tries only the system route.
    /// </summary>
    private static AdapterChoice selectedAdapter;
    /// <summary>
    /// When true, Main does not start MonitorOwners, so the bridge lives as long as its host rather
    /// than its registered owners.
    /// </summary>
    private static bool hostedByLauncher;
    /// <summary>
    /// Game root from --game-root or StartHosted; HasPendingComponents and StartLauncherUpdate both
    /// fall back to the application base directory when it is empty.
    /// </summary>
    private static string installationRoot;

    /// <summary>
    /// Byte counts of one tunnel, shared by its two pump tasks; they are fields so Interlocked.Add
    /// and Interlocked.Read can take them by reference.
    /// </summary>
    private sealed class WebSocketPumpStats
    {
        public long LocalToUpstreamBytes;
        public long UpstreamToLocalBytes;
    }

    /// <summary>
    /// Outcome of one pump direction: a null Error means the source ended with a zero-length read,
    /// otherwise Error holds the exception that stopped the copy.
    /// </summary>
    private sealed class PumpResult
    {
        public string Direction;
        public long Bytes;
        public Exception Error;
    }

    /// <summary>
    /// SetLastError lets CreateBoundClient read the socket error code through
    /// Marshal.GetLastWin32Error when the option call returns nonzero.
    /// </summary>
    [DllImport("ws2_32.dll", SetLastError = true)]
    private static extern int setsockopt(
        IntPtr socket,
        int level,
        int optionName,
        ref int optionValue,
        int optionLength);

    private static int DefaultListenPort
    {
        get { return ReleaseEnvironment.LocalBridgePort; }
    }

    private static string UpstreamHost
    {
        get { return ReleaseEnvironment.GatewayHost; }
    }

    /// <summary>
    /// Parses the gateway host as an IP literal on every access, so GatewayHost must be an address
    /// rather than a DNS name; otherwise IPAddress.Parse throws inside ConnectUpstream and
    /// CertificateContainsGatewayIp.
    /// </summary>
    private static IPAddress RussiaGateway
    {
        get { return IPAddress.Parse(UpstreamHost); }
    }

    private static int RussiaGatewayPort
    { get { return ReleaseEnvironment.GatewayPort; } }

    /// <summary>
    /// Release-manifest fetches reuse the host, address and port of proxied traffic through these
    /// aliases.
    /// </summary>
    private static string ReleaseHost
    { get { return UpstreamHost; } }

    private static IPAddress ReleaseGateway
    { get { return RussiaGateway; } }

    private static int ReleaseGatewayPort
    { get { return RussiaGatewayPort; } }

    /// <summary>
    /// Prefix that JoinPath places in front of every proxied request path.
    /// </summary>
    private static string UpstreamPrefix
    { get { return ReleaseEnvironment.ApiPrefix; } }

    private static string LogDirectory
    {
        get
        {
            return Path.Combine(
                ReleaseEnvironment.UserDataRoot,
                "logs");
        }
    }

    /// <summary>
    /// Active log file; RotateLog moves it to numbered copies beside it once it reaches 5 MiB.
    /// </summary>
    private static string LogPath
    {
        get { return Path.Combine(LogDirectory, "russia-bridge.log"); }
    }

    /// <summary>
    /// Accepts exactly one of three argument forms or none: --game-root with a path, --hosted
    /// alone, or --listen-port with a number from 1024 to 65535; any other shape, or a port such as
    /// 80, returns 3. A second instance on the same port returns 0, a startup failure logs and
    /// returns 2, and otherwise the accept loop never returns.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--game-root")
        {
            installationRoot = Path.GetFullPath(args[1]);
        }
        else if (args.Length == 1 && args[0] == "--hosted")
        {
            hostedByLauncher = true;
        }
        else if (args.Length == 2 && args[0] == "--listen-port")
        {
            int parsedPort;
            if (!Int32.TryParse(args[1], out parsedPort) ||
                parsedPort < 1024 || parsedPort > 65535)
            {
                return 3;
            }
            listenPort = parsedPort;
        }
        else if (args.Length != 0)
        {
            return 3;
        }
        bool created;
        // The mutex name carries the port, so only one bridge per port runs in this session; when
        // it already exists the duplicate returns 0 instead of failing later to bind the busy
        // port.
        using (Mutex singleInstance = new Mutex(
            true,
            "Local\\DeltaruneSurveyOnlineRussiaBridge-" + listenPort,
            out created))
        {
            if (!created) return 0;
            try
            {
                // Creates the log directory before the first Log call, so a missing user data
                // folder cannot hide startup messages.
                Directory.CreateDirectory(LogDirectory);
                // Under Wine Mono no adapter is selected, leaving every upstream connection to
                // system routing.
                selectedAdapter = WineMonoCertificateTrust.IsWineMono
                    ? null
                    : SelectPhysicalAdapter();
                // The START line records the build version, the order of routes ConnectUpstream
                // will try and the chosen adapter or "system-default".
                Log(
                    "START version=2.3.9" +
                    " routePolicy=russia-gateway-physical-first-system-direct-fallback adapter=" +
                    AdapterDescription());
                TcpListener listener = new TcpListener(IPAddress.Loopback, listenPort);
                listener.Start(64);
                // Restarts the owner grace period from the moment the port is listening, not from
                // class load.
                lastOwnerSeenUtc = DateTime.UtcNow;
                // Only a standalone bridge watches owners; a hosted one is stopped by its host.
                if (!hostedByLauncher) Task.Run(delegate { MonitorOwners(); });
                while (true)
                {
                    // Each accepted client is handled on the thread pool, so one slow upstream
                    // does not block accepting the next request.
                    TcpClient client = listener.AcceptTcpClient();
                    Task.Run(delegate { HandleClient(client); });
                }
            }
            catch (Exception ex)
            {
                // Only failures while starting or accepting land here; exceptions inside
                // HandleClient tasks stay within those tasks.
                Console.Error.WriteLine(ex.ToString());
                Log("FATAL " + ex.GetType().Name + ": " + ex.Message);
                return 2;
            }
        }
    }

    /// <summary>
    /// Under Wine Mono it sets installationRoot and hostedByLauncher and runs Main in-process on a
    /// pool thread with no arguments, so the default port is used and owner monitoring is off; a
    /// nonzero result is logged. Otherwise it starts SoulchainBridge.exe from the base directory
    /// with --game-root and returns without waiting. On that path gameRoot must not be null,
    /// because Path.GetFullPath throws for null, and a missing helper or a null Process raises an
    /// exception to the caller.
    /// </summary>
    public static void StartHosted(string gameRoot = null)
    {
        if (WineMonoCertificateTrust.IsWineMono)
        {
            installationRoot = String.IsNullOrWhiteSpace(gameRoot)
                ? null
                : Path.GetFullPath(gameRoot);
            hostedByLauncher = true;
            // Main blocks forever in its accept loop on this pool thread, so the work item only
            // finishes when Main returns an error code.
            ThreadPool.QueueUserWorkItem(delegate(object unused)
            {
                int result = Main(new string[0]);
                if (result != 0)
                {
                    Log("IN_PROCESS_BRIDGE_EXIT code=" + result);
                }
            });
            return;
        }

        string helper = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "SoulchainBridge.exe");
        if (!File.Exists(helper))
        {
            throw new FileNotFoundException(
                "Отсутствует служба подключения. Восстановите лаунчер.",
                helper);
        }

        // The helper gets only --game-root, so hostedByLauncher stays false there and it runs
        // MonitorOwners; it stays alive only if an owner registers within about three seconds.
        ProcessStartInfo startInfo = new ProcessStartInfo(
            helper,
            "--game-root " + WindowsArguments.Quote(Path.GetFullPath(gameRoot)));
        startInfo.WorkingDirectory = Path.GetDirectoryName(helper);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        // Passes the current environment name to the helper through the SOULCHAIN_ENVIRONMENT
        // variable.
        startInfo.EnvironmentVariables["SOULCHAIN_ENVIRONMENT"] =
            ReleaseEnvironment.Current;
        // Disposing the Process only releases this handle; the helper keeps running on its own.
        using (Process process = Process.Start(startInfo))
        {
            if (process == null)
            {
                throw new IOException(
                    "Не удалось запустить службу подключения.");
            }
        }
    }

    private static AdapterChoice SelectPhysicalAdapter()
    {
        List<AdapterChoice> candidates = new List<AdapterChoice>();
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }
            if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
            {
                continue;
            }
            // Lower-casing the joined name and description makes the word filter case-insensitive
            // and lets it match either field.
            string name = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
            if (name.Contains("tun") || name.Contains("vpn") ||
                name.Contains("happ") || name.Contains("sing-box") ||
                name.Contains("xray") || name.Contains("virtual") ||
                name.Contains("vmware") || name.Contains("hyper-v") ||
                name.Contains("vethernet") || name.Contains("wsl"))
            {
                continue;
            }
            IPInterfaceProperties properties = adapter.GetIPProperties();
            bool hasIpv4Gateway = properties.GatewayAddresses.Any(
                gateway =>
                    gateway.Address != null &&
                    gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !gateway.Address.Equals(IPAddress.Any));
            if (!hasIpv4Gateway)
            {
                continue;
            }
            IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();
            if (ipv4 == null)
            {
                continue;
            }
            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                // 169.254.x.x is the IPv4 link-local range given when no address was assigned, so
                // such addresses are skipped along with loopback.
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(unicast.Address) &&
                    !unicast.Address.ToString()
                        .StartsWith("169.254.", StringComparison.Ordinal))
                {
                    candidates.Add(
                        new AdapterChoice
                        {
                            Address = unicast.Address,
                            InterfaceIndex = ipv4.Index,
                            Name = adapter.Name
                        });
                }
            }
        }
        // An adapter with several IPv4 addresses adds one candidate per address, and only the
        // first candidate overall is used.
        return candidates.FirstOrDefault();
    }

    /// <summary>
    /// With a choice it binds the socket to the adapter's address on an ephemeral port and sets
    /// IP_UNICAST_IF to the adapter index; a failing option call is only logged, leaving the
    /// source-address binding in place. With null the socket stays unbound. Every socket gets Nagle
    /// disabled and 30-second send and receive timeouts, which HandleClient clears for WebSocket
    /// tunnels.
    /// </summary>
    private static TcpClient CreateBoundClient(AdapterChoice choice)
    {
        TcpClient client = new TcpClient(AddressFamily.InterNetwork);
        if (choice != null)
        {
            // Port 0 lets the system choose the local port while fixing the source address to the
            // adapter.
            client.Client.Bind(new IPEndPoint(choice.Address, 0));
            // For IPv4, IP_UNICAST_IF takes the interface index in network byte order; on a
            // little-endian machine index 12 becomes 0x0C000000.
            int network = IPAddress.HostToNetworkOrder(choice.InterfaceIndex);
            if (setsockopt(
                    client.Client.Handle,
                    IpProtoIp,
                    IpUnicastIf,
                    ref network,
                    4) != 0)
            {
                // The connection still proceeds after this warning, bound only by source address.
                Log(
                    "IP_UNICAST_IF warning=" +
                    Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture));
            }
        }
        client.NoDelay = true;
        client.ReceiveTimeout = 30000;
        client.SendTimeout = 30000;
        return client;
    }

    /// <summary>
    /// Builds an ordered list of attempts: the selected adapter first when there is one, then the
    /// system default route, both aimed at the same gateway address and port. Each attempt gets
    /// three seconds to connect; the first success publishes and returns its route label, for
    /// example "physical-lan-direct:Ethernet/russia-gateway-physical:" followed by the address and
    /// port. When every attempt fails it throws an IOException carrying the last error.
    /// </summary>
    private static TcpClient ConnectUpstream(out string route)
    {
        List<Tuple<AdapterChoice, IPAddress, int, string>> plans =
            new List<Tuple<AdapterChoice, IPAddress, int, string>>();
        // The adapter-bound attempt comes first so a working physical link is preferred over
        // whatever route the system would pick.
        if (selectedAdapter != null)
        {
            plans.Add(
                Tuple.Create(
                    selectedAdapter,
                    RussiaGateway,
                    RussiaGatewayPort,
                    "russia-gateway-physical"));
        }
        plans.Add(
            Tuple.Create(
                (AdapterChoice)null,
                RussiaGateway,
                RussiaGatewayPort,
                "russia-gateway-system-direct"));

        Exception lastError = null;
        foreach (Tuple<AdapterChoice, IPAddress, int, string> plan in plans)
        {
            AdapterChoice choice = plan.Item1;
            IPAddress address = plan.Item2;
            int port = plan.Item3;
            string routeLabel = plan.Item4;
            TcpClient client = null;
            // The label prefix shows how the socket was bound, and the plan label shows which
            // attempt succeeded.
            string candidateRoute = (choice == null
                ? "system-direct/"
                : "physical-lan-direct:" + choice.Name + "/") + routeLabel;
            try
            {
                client = CreateBoundClient(choice);
                // Wait returns false after three seconds without a result, and throws if the
                // connect task faulted; both cases land in the catch and move on to the next plan.
                Task connectTask = client.ConnectAsync(address, port);
                if (!connectTask.Wait(3000) || !client.Connected)
                {
                    throw new IOException("Время ожидания подключения истекло.");
                }
                route = candidateRoute + ":" + address + ":" + port;
                // Published for /bridge-health before the socket is returned.
                Interlocked.Exchange(ref lastUpstreamRoute, route);
                return client;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // Closes the failed attempt's socket before trying the next plan so no half-open
                // socket is left behind.
                if (client != null) client.Close();
                Log(
                    "ROUTE_REJECT route=" + candidateRoute +
                    " address=" + address +
                    " reason=" + ex.GetType().Name + ":" + ex.Message);
            }
        }
        throw new IOException(
            "Российский шлюз недоступен через физический и системный прямой маршруты.",
            lastError);
    }

    /// <summary>
    /// Reads one request header from the local client and then either answers a /bridge-* path
    /// itself or forwards the request upstream. Forwarding rewrites the request line with the
    /// upstream prefix, replaces Host, Connection and X-Soulchain-Device, sends any body by
    /// Content-Length, and then either copies the response until the upstream closes or pumps both
    /// directions for a WebSocket upgrade. Any failure before response bytes reach the client
    /// becomes a 502 JSON reply, and the connection closes after a single exchange.
    /// </summary>
    private static void HandleClient(TcpClient localClient)
    {
        using (localClient)
        {
            // Set once an upstream response byte has reached the client; the catch then skips its
            // 502, so a partly sent response is not followed by a second status line.
            bool responseStarted = false;
            try
            {
                localClient.NoDelay = true;
                NetworkStream local = localClient.GetStream();
                // Reads until the blank line ending the header or 128 KiB; the returned bytes can
                // already contain part of the body.
                byte[] headerData = ReadHttpHeader(local, 131072);
                // A client that closed without sending anything is dropped without a reply.
                if (headerData == null || headerData.Length == 0) return;

                int headerEnd = FindHeaderEnd(headerData);
                // Taking headerEnd + 4 keeps the final CRLF pair, so the split below ends with
                // empty strings, which the header copy skips.
                string rawHeader = Encoding.ASCII.GetString(headerData, 0, headerEnd + 4);
                string[] lines = rawHeader.Split(new[] { "\r\n" }, StringSplitOptions.None);
                if (lines.Length == 0) return;
                // A request line such as "GET /x HTTP/1.1" splits into three parts; anything
                // shorter is dropped without a reply.
                string[] requestLine = lines[0].Split(' ');
                if (requestLine.Length < 3) return;
                string method = requestLine[0];
                string path = requestLine[1];
                // The Host check runs before every endpoint, so requests naming any other host, or
                // no Host at all, get 403 even for the health path.
                if (!HasLoopbackHost(lines))
                {
                    WriteLocalJson(
                        local,
                        403,
                        "Forbidden",
                        Encoding.UTF8.GetBytes(
                            "{\"ok\":false,\"error\":\"loopback_host_required\"}"));
                    return;
                }

                // Health and network ping need no token; the health reply itself carries the token
                // used by the control paths.
                if (path.StartsWith("/bridge-health", StringComparison.Ordinal))
                {
                    WriteLocalHealth(local);
                    return;
                }
                // Each ping opens a fresh upstream connection; if it fails, the exception reaches
                // the catch below and the client gets a 502.
                if (path.StartsWith("/bridge-network-ping", StringComparison.Ordinal))
                {
                    string routeUsed;
                    long pingMilliseconds = ProbeRussiaRoundTrip(out routeUsed);
                    WriteLocalJson(
                        local,
                        200,
                        "OK",
                        Encoding.UTF8.GetBytes(
                            "{\"ok\":true,\"pingMs\":" +
                            pingMilliseconds.ToString(CultureInfo.InvariantCulture) +
                            ",\"route\":\"" + JsonEscape(routeUsed) + "\"}"));
                    return;
                }
                // The "?" in the prefix means the path has a query string; registration also needs
                // POST and a matching token before UpdateBridgeOwner runs.
                if (path.StartsWith("/bridge-owner/register?", StringComparison.Ordinal))
                {
                    if (!String.Equals(method, "POST", StringComparison.Ordinal) ||
                        !HasControlToken(path))
                    {
                        WriteLocalJson(local, 403, "Forbidden", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"control_token_required\"}"));
                        return;
                    }
                    UpdateBridgeOwner(path, true);
                    WriteLocalHealth(local);
                    return;
                }
                if (path.StartsWith("/bridge-owner/unregister?", StringComparison.Ordinal))
                {
                    if (!String.Equals(method, "POST", StringComparison.Ordinal) ||
                        !HasControlToken(path))
                    {
                        WriteLocalJson(local, 403, "Forbidden", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"control_token_required\"}"));
                        return;
                    }
                    UpdateBridgeOwner(path, false);
                    WriteLocalHealth(local);
                    return;
                }
                // Starting an update needs POST and the token; StartLauncherUpdate reports failure
                // as false, which becomes a 503.
                if (path.StartsWith("/bridge-updater/start", StringComparison.Ordinal))
                {
                    if (!String.Equals(method, "POST", StringComparison.Ordinal) ||
                        !HasControlToken(path))
                    {
                        WriteLocalJson(local, 403, "Forbidden", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"control_token_required\"}"));
                        return;
                    }
                    bool started = StartLauncherUpdate();
                    WriteLocalJson(
                        local,
                        started ? 200 : 503,
                        started ? "OK" : "Service Unavailable",
                        Encoding.UTF8.GetBytes(started
                            ? "{\"ok\":true,\"launcher\":\"update_requested\"}"
                            : "{\"ok\":false,\"error\":\"launcher_update_start_failed\"}"));
                    return;
                }

                // Dismissal needs POST and the token and only records the flag.
                if (path.StartsWith("/bridge-updater/dismiss", StringComparison.Ordinal))
                {
                    if (!String.Equals(method, "POST", StringComparison.Ordinal) ||
                        !HasControlToken(path))
                    {
                        WriteLocalJson(local, 403, "Forbidden", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"control_token_required\"}"));
                        return;
                    }
                    Interlocked.Exchange(ref updaterDismissed, 1);
                    WriteLocalJson(local, 200, "OK", Encoding.UTF8.GetBytes("{\"ok\":true,\"dismissed\":true}"));
                    return;
                }

                // Fetches and verifies the remote manifest, decides through HasPendingComponents
                // whether an update is due, then returns the manifest with additions; any fetch or
                // verification failure becomes the generic 502.
                if (path.StartsWith("/bridge-updater/manifest", StringComparison.Ordinal))
                {
                    string remoteManifest = FetchCurrentReleaseManifest();
                    bool hasUpdate = HasPendingComponents(remoteManifest);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Dictionary<string, object> decorated =
                        serializer.DeserializeObject(remoteManifest) as
                        Dictionary<string, object>;
                    if (decorated == null)
                    {
                        throw new InvalidDataException("Манифест релиза имеет неверный формат.");
                    }
                    object remoteProduct;
                    // The remote "product" value is kept as "wireProduct" before "product" is
                    // overwritten, so callers still see what the server sent.
                    if (decorated.TryGetValue("product", out remoteProduct))
                    {
                        decorated["wireProduct"] =
                            Convert.ToString(remoteProduct);
                    }
                    decorated["product"] = "soulchain";
                    decorated["updateAvailable"] = hasUpdate;
                    // The manifest reply also hands out the control token, letting the updater UI
                    // call the POST paths.
                    decorated["controlToken"] = ControlToken;
                    WriteLocalJson(
                        local,
                        200,
                        "OK",
                        Encoding.UTF8.GetBytes(serializer.Serialize(decorated)));
                    return;
                }

                // An upgrade is detected when any header line starts with "Upgrade:" and contains
                // "websocket", ignoring case.
                bool upgradeRequested = lines.Any(
                    line => line.StartsWith("Upgrade:", StringComparison.OrdinalIgnoreCase) &&
                            line.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) >= 0);
                // Example: with prefix "/p" and path "/ws?x=1" the upstream request line names
                // "/p/ws?x=1".
                string upstreamPath = JoinPath(UpstreamPrefix, path);
                StringBuilder upstreamHeader = new StringBuilder();
                upstreamHeader.Append(requestLine[0]).Append(' ')
                    .Append(upstreamPath).Append(' ')
                    .Append(requestLine[2]).Append("\r\n");
                // Host, Connection and X-Soulchain-Device from the client are dropped and written
                // again below with bridge values, so the client cannot supply its own device
                // header.
                foreach (string line in lines.Skip(1))
                {
                    if (line.Length == 0) continue;
                    if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) continue;
                    if (line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)) continue;
                    if (line.StartsWith("X-Soulchain-Device:", StringComparison.OrdinalIgnoreCase)) continue;
                    upstreamHeader.Append(line).Append("\r\n");
                }
                // Host is set to the gateway host, which the upstream expects instead of the
                // loopback name the client used.
                upstreamHeader.Append("Host: ").Append(UpstreamHost).Append("\r\n");
                upstreamHeader.Append("X-Soulchain-Device: ")
                    .Append(SoulchainDeviceIdentity.Value)
                    .Append("\r\n");
                // "Connection: close" makes the upstream end the stream after a plain response,
                // which ends the copy loop below; upgrades keep the connection.
                upstreamHeader.Append(
                    upgradeRequested ? "Connection: Upgrade\r\n" : "Connection: close\r\n");
                upstreamHeader.Append("\r\n");

                string upstreamRoute;
                using (TcpClient upstreamTcp = ConnectUpstream(out upstreamRoute))
                {
                    if (upgradeRequested)
                    {
                        // Zero means no timeout, so an idle WebSocket is not broken by the
                        // 30-second defaults from CreateBoundClient.
                        upstreamTcp.ReceiveTimeout = 0;
                        upstreamTcp.SendTimeout = 0;
                        localClient.ReceiveTimeout = 0;
                        localClient.SendTimeout = 0;
                    }
                    // The SslStream owns the upstream network stream and closes it when disposed;
                    // certificates go through ValidateServerCertificate.
                    using (SslStream upstream = new SslStream(
                        upstreamTcp.GetStream(), false, ValidateServerCertificate))
                    {
                        // TLS 1.2 only, with the gateway host as target name and no revocation
                        // check.
                        upstream.AuthenticateAsClient(
                            UpstreamHost, null, SslProtocols.Tls12, false);
                        byte[] upstreamHeaderBytes = Encoding.ASCII.GetBytes(upstreamHeader.ToString());
                        upstream.Write(upstreamHeaderBytes, 0, upstreamHeaderBytes.Length);
                        // Body bytes that arrived together with the header are sent first, right
                        // after the rewritten header.
                        int bodyOffset = headerEnd + 4;
                        if (headerData.Length > bodyOffset)
                        {
                            upstream.Write(
                                headerData,
                                bodyOffset,
                                headerData.Length - bodyOffset);
                        }

                        // Remaining body equals Content-Length minus bytes already forwarded: for
                        // Content-Length 10000 with 1500 body bytes in the header buffer, 8500
                        // more are read in chunks of at most 4096 (4096, 4096, 308). Without
                        // Content-Length nothing more is read here.
                        int contentLength = ParseContentLength(lines);
                        int remaining = Math.Max(
                            0,
                            contentLength - Math.Max(0, headerData.Length - bodyOffset));
                        byte[] buffer = new byte[4096];
                        // Reading only up to the declared length keeps the next step from waiting
                        // on bytes the client will never send.
                        while (remaining > 0)
                        {
                            int read = local.Read(
                                buffer,
                                0,
                                Math.Min(buffer.Length, remaining));
                            if (read <= 0) throw new IOException("Тело запроса клиента завершилось раньше ожидаемого.");
                            upstream.Write(buffer, 0, read);
                            remaining -= read;
                        }
                        // Flushing pushes the whole request out before waiting for a response or
                        // starting the pumps.
                        upstream.Flush();

                        if (upgradeRequested)
                        {
                            // The active count rises only after the request is sent, and the
                            // finally below brings it back down whatever happens.
                            WebSocketPumpStats wsStats = new WebSocketPumpStats();
                            Interlocked.Increment(ref activeWebSockets);
                            Interlocked.Increment(ref totalWebSockets);
                            try
                            {
                                // The first task reads from upstream and writes to the local
                                // client with the flag false, so its bytes count as
                                // upstream-to-local whatever the variable is named; the second
                                // task carries local bytes upstream.
                                Task<PumpResult> localToUpstream = Task.Run(
                                    () => PumpWebSocket(upstream, local, false, wsStats));
                                Task<PumpResult> upstreamToLocal = Task.Run(
                                    () => PumpWebSocket(local, upstream, true, wsStats));
                                // WaitAny returns as soon as either direction ends; leaving the
                                // using blocks then disposes both streams, which makes the other
                                // pump's blocked read fail and end it.
                                PumpResult first = Task.WaitAny(localToUpstream, upstreamToLocal) == 0
                                    ? localToUpstream.Result
                                    : upstreamToLocal.Result;
                                // Logs which direction ended first, the tunnel's byte counts and
                                // either "eof" or the stopping exception.
                                Log(
                                    "WS_END direction=" + first.Direction +
                                    " route=" + upstreamRoute +
                                    " localToUpstreamBytes=" +
                                    Interlocked.Read(ref wsStats.LocalToUpstreamBytes) +
                                    " upstreamToLocalBytes=" +
                                    Interlocked.Read(ref wsStats.UpstreamToLocalBytes) +
                                    " error=" + (first.Error == null
                                        ? "eof"
                                        : first.Error.GetType().Name + ":" + first.Error.Message));
                            }
                            finally
                            {
                                Interlocked.Decrement(ref activeWebSockets);
                            }
                        }
                        else
                        {
                            // A plain response is copied until the upstream closes the stream,
                            // which "Connection: close" requests.
                            int copied;
                            while ((copied = upstream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                local.Write(buffer, 0, copied);
                                responseStarted = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The reply attempt sits in its own try because the client socket may already be
                // broken; any error writing it is ignored so the failure is still logged.
                try
                {
                    byte[] body = Encoding.ASCII.GetBytes(
                        "{\"ok\":false,\"error\":\"RUSSIA_BRIDGE_UNAVAILABLE\"}");
                    byte[] response = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 502 Bad Gateway\r\nContent-Type: application/json\r\n" +
                        "Connection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    // Only sent when no response bytes reached the client yet; otherwise the
                    // connection just closes.
                    if (!responseStarted)
                    {
                        localClient.GetStream().Write(response, 0, response.Length);
                        localClient.GetStream().Write(body, 0, body.Length);
                    }
                }
                catch { }
                Log("REQUEST_FAILED " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Copies from source to destination until the source returns zero bytes or an exception
    /// occurs, flushing after every write so small frames are not held back. Each chunk is added to
    /// the tunnel's stats, to the process totals and to the last-activity tick of the direction
    /// chosen by the flag. It never throws; the result carries the direction name, the bytes copied
    /// and any exception.
    /// </summary>
    private static PumpResult PumpWebSocket(
        Stream source,
        Stream destination,
        bool localToUpstream,
        WebSocketPumpStats stats)
    {
        long byteCount = 0;
        try
        {
            byte[] buffer = new byte[16384];
            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                destination.Write(buffer, 0, read);
                destination.Flush();
                byteCount += read;
                // One timestamp per chunk feeds the last-activity ages in /bridge-health.
                long now = DateTime.UtcNow.Ticks;
                if (localToUpstream)
                {
                    Interlocked.Add(ref stats.LocalToUpstreamBytes, read);
                    Interlocked.Add(ref totalLocalToUpstreamBytes, read);
                    Interlocked.Exchange(ref lastLocalToUpstreamTicks, now);
                }
                else
                {
                    Interlocked.Add(ref stats.UpstreamToLocalBytes, read);
                    Interlocked.Add(ref totalUpstreamToLocalBytes, read);
                    Interlocked.Exchange(ref lastUpstreamToLocalTicks, now);
                }
            }
            return new PumpResult
            {
                Direction = localToUpstream
                    ? "local-to-upstream"
                    : "upstream-to-local",
                Bytes = byteCount
            };
        }
        catch (Exception ex)
        {
            return new PumpResult
            {
                Direction = localToUpstream
                    ? "local-to-upstream"
                    : "upstream-to-local",
                Bytes = byteCount,
                Error = ex
            };
        }
    }

    /// <summary>
    /// Accumulates reads until FindHeaderEnd finds the blank line, the stream ends or the limit is
    /// reached, and returns everything read, including bytes past the header. The limit is checked
    /// before each read, so the result can exceed it by up to 4095 bytes: with 131070 bytes
    /// buffered another read of up to 4096 still happens. On end of stream or limit without a
    /// terminator it returns the partial bytes.
    /// </summary>
    private static byte[] ReadHttpHeader(Stream stream, int limit)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            byte[] buffer = new byte[4096];
            while (memory.Length < limit)
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                memory.Write(buffer, 0, read);
                // The whole buffer is copied and scanned again after each read, so a terminator
                // split across two reads is still found.
                byte[] current = memory.ToArray();
                if (FindHeaderEnd(current) >= 0) return current;
            }
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Returns the index of the first CR LF CR LF, or -1. Example: "GET / HTTP/1.1\r\n\r\n" gives
    /// 14, and 14 + 4 = 18 is the full length.
    /// </summary>
    private static int FindHeaderEnd(byte[] data)
    {
        for (int i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Null or empty paths become prefix + "/", a missing leading slash is added, and trailing
    /// slashes on the prefix are trimmed so exactly one slash joins them: prefix "/p/" and path
    /// "a?b" give "/p/a?b".
    /// </summary>
    private static string JoinPath(string prefix, string path)
    {
        if (String.IsNullOrEmpty(path)) return prefix + "/";
        if (path[0] != '/') path = "/" + path;
        return prefix.TrimEnd('/') + path;
    }

    /// <summary>
    /// Under Wine Mono the decision is delegated to WineMonoCertificateTrust. Otherwise a
    /// certificate with no policy errors is accepted; a name mismatch is forgiven when the
    /// certificate's subject alternative names hold the gateway IP; any remaining error other than
    /// chain errors rejects. With only chain errors left, each chain status must be NoError,
    /// UntrustedRoot or PartialChain, and some chain element must match the pinned SHA-256
    /// fingerprint. Example: a certificate issued to the gateway IP under a private root ends with
    /// UntrustedRoot only and is accepted only through the pin.
    /// </summary>
    private static bool ValidateServerCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors errors)
    {
        if (WineMonoCertificateTrust.IsWineMono)
        {
            return WineMonoCertificateTrust.ValidateGatewayServerCertificate(
                certificate, chain, errors);
        }
        if (certificate == null) return false;
        // The pin is only consulted when the system reports errors; a certificate the system
        // trusts for this host passes here.
        if (errors == SslPolicyErrors.None) return true;
        X509Certificate2 serverCertificate = certificate as X509Certificate2
            ?? new X509Certificate2(certificate);
        SslPolicyErrors effectiveErrors = errors;
        // The target name is the gateway's IP literal, so a certificate naming that IP in its
        // subject alternative names clears the name-mismatch flag.
        if ((effectiveErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 &&
            CertificateContainsGatewayIp(serverCertificate))
        {
            effectiveErrors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
        }
        if ((effectiveErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            return false;
        // After clearing the name flag, any error bit other than chain errors rejects outright.
        if ((effectiveErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            return false;
        if ((effectiveErrors & SslPolicyErrors.RemoteCertificateChainErrors) == 0)
            return true;
        // Chain errors without chain data cannot be checked against the pin, so they reject.
        if (chain == null || chain.ChainElements == null) return false;
        // Untrusted or incomplete chains are tolerated here because the fingerprint check below
        // decides trust; any other chain status, such as an expired certificate, rejects.
        foreach (X509ChainStatus status in chain.ChainStatus)
        {
            if (status.Status != X509ChainStatusFlags.NoError &&
                status.Status != X509ChainStatusFlags.UntrustedRoot &&
                status.Status != X509ChainStatusFlags.PartialChain)
            {
                return false;
            }
        }
        // Any element in the built chain, leaf or issuer, may carry the pinned fingerprint.
        foreach (X509ChainElement element in chain.ChainElements)
        {
            if (CertificateSha256(element.Certificate) ==
                "EE5F7ABD6981BB0255632CD8F49283451B4B18844D12040B44EE00F07B8FE2C6")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hashes the certificate's raw DER bytes; BitConverter gives uppercase hex pairs joined by
    /// dashes, which are removed to match the pinned string's format.
    /// </summary>
    private static string CertificateSha256(X509Certificate2 certificate)
    {
        using (SHA256 sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(certificate.RawData))
                .Replace("-", "");
    }

    private static bool CertificateContainsGatewayIp(X509Certificate2 certificate)
    {
        byte[] ip = RussiaGateway.GetAddressBytes();
        foreach (X509Extension extension in certificate.Extensions)
        {
            if (extension.Oid == null || extension.Oid.Value != "2.5.29.17") continue;
            byte[] data = extension.RawData;
            // The bound i + ip.Length + 1 < data.Length keeps data[i + 2 + j] inside the array;
            // for IPv4 the last byte read is at i + 5.
            for (int i = 0; i + ip.Length + 1 < data.Length; i++)
            {
                if (data[i] != 0x87 || data[i + 1] != ip.Length) continue;
                bool matches = true;
                for (int j = 0; j < ip.Length; j++)
                {
                    if (data[i + 2 + j] != ip[j])
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The first Content-Length header that parses wins; headers that fail to parse are skipped,
    /// negative values become 0, and no header at all means 0.
    /// </summary>
    private static int ParseContentLength(string[] lines)
    {
        foreach (string line in lines)
        {
            if (!line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                continue;
            int parsed;
            if (Int32.TryParse(line.Substring(line.IndexOf(':') + 1).Trim(), out parsed))
                return Math.Max(0, parsed);
        }
        return 0;
    }

    /// <summary>
    /// Builds the /bridge-health JSON from a snapshot of the owner count, WebSocket gauges, byte
    /// totals, last-activity ages, last route, adapter and control token, and writes it with
    /// Connection: close. Ages are -1 when a direction never carried traffic; a last inbound byte
    /// 2.5 seconds ago reports 2500.
    /// </summary>
    private static void WriteLocalHealth(Stream stream)
    {
        int ownerCount;
        lock (OwnerLock)
            ownerCount = OwnerProcessIds.Count;
        long now = DateTime.UtcNow.Ticks;
        long lastOutbound = Interlocked.Read(ref lastLocalToUpstreamTicks);
        long lastInbound = Interlocked.Read(ref lastUpstreamToLocalTicks);
        // Math.Max keeps the age at 0 if the wall clock moved backwards since the tick was stored.
        long outboundAgeMilliseconds = lastOutbound <= 0
            ? -1
            : Math.Max(0, (now - lastOutbound) / TimeSpan.TicksPerMillisecond);
        long inboundAgeMilliseconds = lastInbound <= 0
            ? -1
            : Math.Max(0, (now - lastInbound) / TimeSpan.TicksPerMillisecond);
        // Route and adapter text go through JsonEscape; the token is plain hex and needs no
        // escaping.
        string payload =
            "{\"ok\":true,\"bridge\":\"russia-native\",\"version\":\"2.3.9" +
            "\",\"owners\":" + ownerCount.ToString(CultureInfo.InvariantCulture) +
            ",\"environment\":\"" + ReleaseEnvironment.Current +
            "\"" +
            ",\"activeWebSockets\":" + Interlocked.CompareExchange(ref activeWebSockets, 0, 0).ToString(CultureInfo.InvariantCulture) +
            ",\"totalWebSockets\":" + Interlocked.CompareExchange(ref totalWebSockets, 0, 0).ToString(CultureInfo.InvariantCulture) +
            ",\"localToUpstreamBytes\":" + Interlocked.Read(ref totalLocalToUpstreamBytes).ToString(CultureInfo.InvariantCulture) +
            ",\"upstreamToLocalBytes\":" + Interlocked.Read(ref totalUpstreamToLocalBytes).ToString(CultureInfo.InvariantCulture) +
            ",\"lastLocalToUpstreamAgeMs\":" + outboundAgeMilliseconds.ToString(CultureInfo.InvariantCulture) +
            ",\"lastUpstreamToLocalAgeMs\":" + inboundAgeMilliseconds.ToString(CultureInfo.InvariantCulture) +
            ",\"lastUpstreamRoute\":\"" + JsonEscape(Interlocked.CompareExchange(ref lastUpstreamRoute, null, null)) +
            "\",\"adapter\":\"" + JsonEscape(AdapterDescription()) +
            "\",\"controlToken\":\"" + ControlToken + "\"}";
        byte[] body = Encoding.UTF8.GetBytes(payload);
        // Content-Length counts the UTF-8 bytes of the body, not its characters.
        byte[] header = Encoding.ASCII.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\nContent-Length: " +
            body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n");
        stream.Write(header, 0, header.Length);
        stream.Write(body, 0, body.Length);
    }



    /// <summary>
    /// Sends a GET for the given path to the gateway over the same route selection and TLS check as
    /// proxied traffic, adding the release access headers, and reads the whole response into memory
    /// until the server closes. It requires a 200 status line in HTTP/1.1 or HTTP/1.0, strips the
    /// header, removes chunked transfer framing when present and returns the body as UTF-8 text. A
    /// missing header end throws InvalidDataException and a non-200 status throws WebException.
    /// </summary>
    private static string FetchReleaseJson(string path)
    {
        string upstreamRoute;
        using (TcpClient upstreamTcp = ConnectUpstream(out upstreamRoute))
        using (SslStream upstream = new SslStream(
            upstreamTcp.GetStream(),
            false,
            ValidateServerCertificate))
        {
            upstream.AuthenticateAsClient(
                ReleaseHost,
                null,
                SslProtocols.Tls12,
                false);
            // "Accept-Encoding: identity" asks for an uncompressed body, since only chunked
            // framing is undone below; "Connection: close" lets CopyTo stop at end of stream.
            string request =
                "GET " + path + " HTTP/1.1\r\n" +
                "Host: " + ReleaseHost + "\r\n" +
                ReleaseAccessCredential.RawHeaders() +
                "Accept: application/json\r\n" +
                "Accept-Encoding: identity\r\n" +
                "Connection: close\r\n\r\n";
            byte[] requestBytes = Encoding.ASCII.GetBytes(request);
            upstream.Write(requestBytes, 0, requestBytes.Length);
            upstream.Flush();
            using (MemoryStream responseMemory = new MemoryStream())
            {
                upstream.CopyTo(responseMemory);
                byte[] response = responseMemory.ToArray();
                int headerEnd = FindHeaderEnd(response);
                if (headerEnd < 0)
                {
                    throw new InvalidDataException(
                        "В ответе с манифестом релиза отсутствует заголовок.");
                }
                // The header text excludes the final CR LF CR LF, and the status check reads only
                // its start.
                string header = Encoding.ASCII.GetString(
                    response,
                    0,
                    headerEnd);
                if (!header.StartsWith(
                        "HTTP/1.1 200 ",
                        StringComparison.Ordinal) &&
                    !header.StartsWith(
                        "HTTP/1.0 200 ",
                        StringComparison.Ordinal))
                {
                    throw new WebException(
                        "Сервер манифеста релиза вернул ошибку.");
                }
                // Body length is total length minus headerEnd minus the four terminator bytes.
                byte[] body = new byte[response.Length - headerEnd - 4];
                Buffer.BlockCopy(response, headerEnd + 4, body, 0, body.Length);
                // The leading "\r\n" in the search limits the match to a header line rather than
                // the status line.
                if (header.IndexOf(
                        "\r\nTransfer-Encoding: chunked",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    body = DecodeChunkedEntity(body);
                }
                return Encoding.UTF8.GetString(body);
            }
        }
    }

    /// <summary>
    /// Fetches the manifest from its configured URL: a CDN host is read over HTTP, any other host
    /// through the gateway path. On a transport failure it tries the matching alternate URL, origin
    /// for CDN and CDN for origin, when ReleaseEnvironment supplies one; other failures, or no
    /// alternate, rethrow the original exception. A failure of the fallback itself propagates. The
    /// text is returned only after ReleaseManifestTrust.ParseAndVerify accepts it.
    /// </summary>
    private static string FetchCurrentReleaseManifest()
    {
        Uri manifestUri = new Uri(ReleaseEnvironment.ManifestUrl);
        string json;
        try
        {
            json = ReleaseEnvironment.IsCdnReleaseHost(manifestUri)
                ? FetchCdnReleaseJson(manifestUri)
                : FetchReleaseJson(manifestUri.PathAndQuery);
        }
        catch (Exception primaryFailure)
        {
            // Only transport-type exceptions select a fallback; for example a gateway reply
            // without a header end raises InvalidDataException and is rethrown unchanged.
            if (!IsCdnTransportFailure(primaryFailure))
            {
                throw;
            }

            Uri fallbackUri;
            if (ReleaseEnvironment.IsCdnReleaseHost(manifestUri))
            {
                // The signed manifest authenticates package metadata, but its
                // transport may come from either origin or the CDN. Only a
                // transport failure selects the origin alias.
                if (!ReleaseEnvironment.TryGetOriginReleaseUrl(
                    manifestUri,
                    out fallbackUri))
                {
                    throw;
                }
                Log(
                    "CDN_MANIFEST_TRANSPORT_FAILURE_FALLING_BACK_TO_ORIGIN " +
                    primaryFailure.GetType().Name);
                json = FetchReleaseJson(fallbackUri.PathAndQuery);
            }
            else
            {
                if (!ReleaseEnvironment.TryGetCdnReleaseUrl(
                    manifestUri,
                    out fallbackUri))
                {
                    throw;
                }
                Log(
                    "ORIGIN_MANIFEST_TRANSPORT_FAILURE_FALLING_BACK_TO_CDN " +
                    primaryFailure.GetType().Name);
                json = FetchCdnReleaseJson(fallbackUri);
            }
        }
        // Verification applies to whichever source delivered the text, so the fallback cannot
        // bypass it.
        ReleaseManifestTrust.ParseAndVerify(json, false);
        return json;
    }

    /// <summary>
    /// WebException, IOException (including ConnectUpstream's "all routes failed") and
    /// AuthenticationException, which TLS raises when the handshake or the certificate check fails,
    /// count as transport failures.
    /// </summary>
    private static bool IsCdnTransportFailure(Exception ex)
    {
        return ex is WebException ||
               ex is IOException ||
               ex is AuthenticationException;
    }

    /// <summary>
    /// Accepts only URIs that ReleaseEnvironment recognises as the CDN host, then performs a direct
    /// GET with no proxy, no redirect following and 8-second timeouts, returning the body as UTF-8.
    /// </summary>
    private static string FetchCdnReleaseJson(Uri uri)
    {
        if (!ReleaseEnvironment.IsCdnReleaseHost(uri))
        {
            throw new InvalidDataException(
                "Запрошен недопустимый CDN-адрес манифеста.");
        }
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.Proxy = null;
        request.Method = "GET";
        // Redirects are not followed, so only the recognised CDN host is ever contacted by this
        // request.
        request.AllowAutoRedirect = false;
        request.Timeout = 8000;
        request.ReadWriteTimeout = 8000;
        request.Accept = "application/json";
        request.UserAgent = "SoulchainBridge/2.3.9";
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
            // Error statuses already throw WebException from GetResponse; this check also turns
            // any other non-200 status, such as an unfollowed redirect, into a WebException, so
            // both count as transport failures for the fallback.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new WebException("Yandex CDN вернул ошибку манифеста.");
            }
            using (StreamReader reader = new StreamReader(
                response.GetResponseStream(),
                Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Opens a fresh upstream connection and TLS session, sends a small GET to the gateway's health
    /// path and times from sending the request until the response header is complete, so connect
    /// and handshake time are excluded. A non-200 status throws WebException, an early close throws
    /// EndOfStreamException and a header over 64 KiB throws InvalidDataException. The result is at
    /// least 1, so a reply within the same millisecond reports 1 rather than 0.
    /// </summary>
    private static long ProbeRussiaRoundTrip(out string upstreamRoute)
    {
        using (TcpClient upstreamTcp = ConnectUpstream(out upstreamRoute))
        using (SslStream upstream = new SslStream(
            upstreamTcp.GetStream(),
            false,
            ValidateServerCertificate))
        {
            upstream.AuthenticateAsClient(
                UpstreamHost,
                null,
                SslProtocols.Tls12,
                false);
            // The tick value in the query makes each probe URL distinct, together with no-cache,
            // so cached replies do not skew the timing.
            string request =
                "GET /deltarune-survey-online-russia/health?probe=" +
                DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) +
                " HTTP/1.1\r\n" +
                "Host: " + UpstreamHost + "\r\n" +
                "Accept: application/json\r\n" +
                "Accept-Encoding: identity\r\n" +
                "Cache-Control: no-cache\r\n" +
                "Connection: close\r\n\r\n";
            byte[] requestBytes = Encoding.ASCII.GetBytes(request);
            Stopwatch timer = Stopwatch.StartNew();
            upstream.Write(requestBytes, 0, requestBytes.Length);
            upstream.Flush();
            using (MemoryStream response = new MemoryStream())
            {
                byte[] buffer = new byte[1024];
                int headerEnd = -1;
                while (headerEnd < 0)
                {
                    int read = upstream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException(
                            "Проверка российского API завершилась до получения ответа.");
                    }
                    response.Write(buffer, 0, read);
                    // Stop reading after a small bounded prefix so endless
                    // upstream data cannot grow memory.
                    if (response.Length > 65536)
                    {
                        throw new InvalidDataException(
                            "Заголовок ответа российского API превышает допустимый размер.");
                    }
                    // The whole buffer is scanned again after each read so a header split across
                    // reads is still found.
                    headerEnd = FindHeaderEnd(response.ToArray());
                }
                timer.Stop();

                byte[] data = response.ToArray();
                string header = Encoding.ASCII.GetString(
                    data,
                    0,
                    headerEnd);
                if (!header.StartsWith("HTTP/1.1 200 ", StringComparison.Ordinal) &&
                    !header.StartsWith("HTTP/1.0 200 ", StringComparison.Ordinal))
                {
                    throw new WebException(
                        "Проверка российского API вернула ошибку.");
                }
                return Math.Max(1L, timer.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// Undoes HTTP/1.1 chunked framing: each chunk is a hex size line, optionally followed by ";"
    /// and extensions, then that many bytes and CR LF, and a zero size ends the body without
    /// reading trailers. Example: "5\r\nhello\r\n0\r\n\r\n" decodes to "hello". Bad sizes, short
    /// chunks and missing CR LF after a chunk throw.
    /// </summary>
    private static byte[] DecodeChunkedEntity(byte[] encoded)
    {
        using (MemoryStream source = new MemoryStream(encoded, false))
        using (MemoryStream decoded = new MemoryStream())
        {
            while (true)
            {
                string sizeLine = ReadAsciiLine(source);
                int extension = sizeLine.IndexOf(';');
                if (extension >= 0) sizeLine = sizeLine.Substring(0, extension);
                int chunkSize;
                // HexNumber parses into a signed Int32, so "FFFFFFFF" yields -1 and is rejected by
                // the negative check.
                if (!Int32.TryParse(
                        sizeLine.Trim(),
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out chunkSize) ||
                    chunkSize < 0)
                {
                    throw new InvalidDataException(
                        "Сервер вернул повреждённый фрагментированный ответ манифеста.");
                }
                if (chunkSize == 0)
                {
                    break;
                }
                byte[] chunk = new byte[chunkSize];
                int offset = 0;
                while (offset < chunk.Length)
                {
                    int read = source.Read(chunk, offset, chunk.Length - offset);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException(
                            "Фрагментированный ответ манифеста завершился раньше ожидаемого.");
                    }
                    offset += read;
                }
                decoded.Write(chunk, 0, chunk.Length);
                // Every chunk's data must be followed by exactly CR LF; any other bytes mean the
                // framing is broken.
                int cr = source.ReadByte();
                int lf = source.ReadByte();
                if (cr != 13 || lf != 10)
                {
                    throw new InvalidDataException(
                        "Во фрагментированном ответе манифеста обнаружен неверный разделитель.");
                }
            }
            return decoded.ToArray();
        }
    }

    /// <summary>
    /// Reads bytes up to a CR, then requires the next byte to be LF; a bare LF is not a line end
    /// and is kept in the text. End of stream before the CR LF throws.
    /// </summary>
    private static string ReadAsciiLine(Stream stream)
    {
        using (MemoryStream line = new MemoryStream())
        {
            while (true)
            {
                int value = stream.ReadByte();
                if (value < 0)
                {
                    throw new EndOfStreamException(
                        "Фрагментированный ответ манифеста завершился раньше ожидаемого.");
                }
                if (value == 13) break;
                line.WriteByte((byte)value);
            }
            if (stream.ReadByte() != 10)
            {
                throw new InvalidDataException(
                    "Во фрагментированном ответе манифеста неверно завершена строка.");
            }
            return Encoding.ASCII.GetString(line.ToArray());
        }
    }

    /// <summary>
    /// Returns true, meaning an update is due, whenever the state is unclear: no local manifest,
    /// unreadable JSON, missing fields or any exception. It finds the install root, reads
    /// current.json (compared by "version") or the older installed.json (compared by
    /// "productVersion"), ignores a remote manifest older than the installed revision, and then
    /// requires every remote component id to be present locally with the same version string.
    /// Example: remote "0.1.0-beta.7" against installed "0.1.0-beta.9" returns false; the reverse
    /// returns true.
    /// </summary>
    private static bool HasPendingComponents(string manifestJson)
    {
        try
        {
            // Without an explicit root it looks for current.json from the bridge directory upward;
            // the loop covers that directory and up to seven ancestors.
            string root = installationRoot;
            if (String.IsNullOrEmpty(root))
            {
                DirectoryInfo walk = new DirectoryInfo(
                    AppDomain.CurrentDomain.BaseDirectory);
                for (int depth = 0; walk != null && depth < 8; depth++,
                     walk = walk.Parent)
                {
                    if (File.Exists(Path.Combine(
                        ReleaseEnvironment.InstallRoot(walk.FullName),
                        "current.json")))
                    {
                        root = walk.FullName;
                        break;
                    }
                }
            }
            string resolvedRoot = root ??
                AppDomain.CurrentDomain.BaseDirectory;
            string localManifestPath = Path.Combine(
                ReleaseEnvironment.InstallRoot(resolvedRoot),
                "current.json");
            // The file found decides both which manifest is read and which key holds the installed
            // version below.
            bool hasReleaseLocator = File.Exists(localManifestPath);
            if (!hasReleaseLocator)
            {
                localManifestPath = Path.Combine(
                    root ?? AppDomain.CurrentDomain.BaseDirectory,
                    ".survey_renvaren_program",
                    "installed.json");
            }
            // With neither manifest present, the installation is treated as needing an update.
            if (!File.Exists(localManifestPath)) return true;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> remote =
                serializer.DeserializeObject(manifestJson)
                    as Dictionary<string, object>;
            Dictionary<string, object> local =
                serializer.DeserializeObject(
                    File.ReadAllText(localManifestPath, Encoding.UTF8))
                    as Dictionary<string, object>;
            if (remote == null || local == null) return true;
            object remoteVersion;
            object localVersion;
            if (!remote.TryGetValue("version", out remoteVersion) ||
                !local.TryGetValue(
                    hasReleaseLocator ? "version" : "productVersion",
                    out localVersion))
            {
                return true;
            }
            string remoteVersionText = Convert.ToString(remoteVersion);
            string localVersionText = Convert.ToString(localVersion);
            // Only a remote revision proven older returns false here; unparsable versions compare
            // as 0 and fall through to the string test, so "1.0" against "0.1.0-beta.9" counts as
            // an update.
            if (CompareSoulchainReleaseVersion(
                remoteVersionText,
                localVersionText) < 0)
            {
                Log(
                    "STALE_UPDATE_MANIFEST_IGNORED remote=" +
                    remoteVersionText + " installed=" + localVersionText);
                return false;
            }
            // Any textual difference in version, including a newer remote revision, means an
            // update.
            if (!String.Equals(
                remoteVersionText,
                localVersionText,
                StringComparison.Ordinal))
            {
                return true;
            }

            // With equal versions the component lists decide: remote components are an array of
            // objects, local ones a map keyed by id, and local components absent remotely are
            // ignored.
            object remoteComponents;
            object localComponents;
            if (!remote.TryGetValue("components", out remoteComponents) ||
                !local.TryGetValue("components", out localComponents))
            {
                return true;
            }
            object[] remoteList = remoteComponents as object[];
            Dictionary<string, object> localMap =
                localComponents as Dictionary<string, object>;
            if (remoteList == null || localMap == null) return true;

            foreach (object entry in remoteList)
            {
                Dictionary<string, object> item =
                    entry as Dictionary<string, object>;
                if (item == null || !item.ContainsKey("id") ||
                    !item.ContainsKey("version"))
                {
                    return true;
                }
                string id = Convert.ToString(item["id"]);
                object localEntry;
                if (!localMap.TryGetValue(id, out localEntry)) return true;
                Dictionary<string, object> current =
                    localEntry as Dictionary<string, object>;
                if (current == null || !current.ContainsKey("version") ||
                    !String.Equals(
                        Convert.ToString(item["version"]),
                        Convert.ToString(current["version"]),
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }
            // Every remote component matched a local entry with the same version string.
            return false;
        }
        catch (Exception ex)
        {
            // Comparison errors are logged and treated as an update being due.
            Log("UPDATE_STATE_COMPARE_ERROR " + ex.GetType().Name + ": " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Returns the sign of the beta revision difference, or 0 when either string does not follow
    /// the "0.1.0-beta.N" form, which leaves the caller to compare the raw strings.
    /// </summary>
    private static int CompareSoulchainReleaseVersion(
        string left,
        string right)
    {
        int leftRevision;
        int rightRevision;
        if (!TryGetSoulchainReleaseRevision(left, out leftRevision) ||
            !TryGetSoulchainReleaseRevision(right, out rightRevision))
        {
            return 0;
        }
        return leftRevision.CompareTo(rightRevision);
    }

    /// <summary>
    /// Accepts only the exact prefix followed by plain digits: "0.1.0-beta.12" gives 12, while
    /// "0.1.0-beta.+3", "0.1.0-beta. 3" or a value too large for Int32 fail because
    /// NumberStyles.None allows no sign or whitespace.
    /// </summary>
    private static bool TryGetSoulchainReleaseRevision(
        string value,
        out int revision)
    {
        revision = 0;
        return !String.IsNullOrWhiteSpace(value) &&
            value.StartsWith("0.1.0-beta.", StringComparison.Ordinal) &&
            Int32.TryParse(
                value.Substring("0.1.0-beta.".Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out revision) &&
            revision >= 0;
    }

    /// <summary>
    /// Writes a complete JSON response whose Content-Length is the byte length of the body;
    /// Connection: close matches HandleClient closing the socket after one exchange.
    /// </summary>
    private static void WriteLocalJson(Stream stream, int status, string reason, byte[] body)
    {
        byte[] header = Encoding.ASCII.GetBytes(
            "HTTP/1.1 " + status + " " + reason + "\r\n" +
            "Content-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\n" +
            "Connection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
        stream.Write(header, 0, header.Length);
        stream.Write(body, 0, body.Length);
    }

    /// <summary>
    /// Connects to the local "SoulchainLauncher.v2" pipe for at most 750 ms and writes an ACTIVATE
    /// line; true means a running launcher accepted it. A timeout or pipe I/O error returns false
    /// so the caller starts a new launcher; any other exception propagates to StartLauncherUpdate,
    /// which then logs it and returns false.
    /// </summary>
    private static bool ActivateExistingLauncher()
    {
        try
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                       ".",
                       "SoulchainLauncher.v2",
                       PipeDirection.Out))
            {
                pipe.Connect(750);
                byte[] command = Encoding.UTF8.GetBytes("ACTIVATE\n");
                pipe.Write(command, 0, command.Length);
                pipe.Flush();
            }
            Log("LAUNCHER_UPDATE_REQUESTED_EXISTING");
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires SoulchainLauncher.exe next to the bridge, records an update request for the game
    /// root, then either signals a running launcher through the pipe or starts a new one with
    /// --game-root and --environment. Every failure, including a null Process or an exception, is
    /// logged and returns false; HandleClient turns false into a 503.
    /// </summary>
    private static bool StartLauncherUpdate()
    {
        try
        {
            // Both directories have any trailing backslash removed before they are used in paths
            // and arguments.
            string bridgeDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string root = String.IsNullOrWhiteSpace(installationRoot)
                ? bridgeDirectory
                : Path.GetFullPath(installationRoot).TrimEnd('\\');
            string launcher = Path.Combine(bridgeDirectory, "SoulchainLauncher.exe");
            if (!File.Exists(launcher))
            {
                Log("LAUNCHER_MISSING_FOR_UPDATE");
                return false;
            }
            // The mailbox request is written before either activation path, so it is already
            // stored when the launcher is signalled or started.
            LauncherUpdateRequestMailbox.Request(root);
            if (ActivateExistingLauncher())
            {
                return true;
            }
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = launcher;
            start.Arguments =
                "--game-root " + WindowsArguments.Quote(root) +
                " --environment " + ReleaseEnvironment.Current;
            start.WorkingDirectory = bridgeDirectory;
            // Shell execute starts the launcher independently; its Process handle is released
            // right after the start.
            start.UseShellExecute = true;
            Process launched = Process.Start(start);
            if (launched == null)
            {
                Log("LAUNCHER_START_RETURNED_NULL");
                return false;
            }
            launched.Dispose();
            Log("LAUNCHER_UPDATE_REQUESTED_NEW");
            return true;
        }
        catch (Exception ex)
        {
            Log("LAUNCHER_UPDATE_ERROR " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only the first "token" pair decides, compared ordinally against the raw, not URL-decoded,
    /// value; pairs without "=" or with an empty name are skipped, and a path with no query or an
    /// empty query fails. Example: "?token=abc&amp;token=&lt;real&gt;" fails because "abc" is
    /// checked first.
    /// </summary>
    private static bool HasControlToken(string path)
    {
        int index = path.IndexOf('?');
        if (index < 0 || index + 1 >= path.Length) return false;
        string[] pairs = path.Substring(index + 1).Split('&');
        foreach (string pair in pairs)
        {
            int separator = pair.IndexOf('=');
            if (separator <= 0) continue;
            if (String.Equals(pair.Substring(0, separator), "token", StringComparison.Ordinal))
            {
                return String.Equals(pair.Substring(separator + 1), ControlToken, StringComparison.Ordinal);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the URL-decoded value of the first pair whose name equals key, with "+" turned into
    /// a space; null when the key is absent, the query is empty or decoding throws
    /// UriFormatException.
    /// </summary>
    private static string QueryValue(string path, string key)
    {
        int index = path.IndexOf('?');
        if (index < 0 || index + 1 >= path.Length) return null;
        string[] pairs = path.Substring(index + 1).Split('&');
        foreach (string pair in pairs)
        {
            int separator = pair.IndexOf('=');
            if (separator <= 0) continue;
            if (!String.Equals(pair.Substring(0, separator), key, StringComparison.Ordinal)) continue;
            try
            {
                return Uri.UnescapeDataString(
                    pair.Substring(separator + 1).Replace("+", " "));
            }
            catch (UriFormatException)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Produces a JSON value: the literal null for a null string, otherwise the escaped text in
    /// quotes.
    /// </summary>
    private static string JsonString(string value)
    {
        return value == null ? "null" : "\"" + JsonEscape(value) + "\"";
    }

    private static bool HasLoopbackHost(string[] lines)
    {
        foreach (string line in lines)
        {
            if (!line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                continue;
            string host = line.Substring(line.IndexOf(':') + 1).Trim();
            return String.Equals(
                host,
                "127.0.0.1:" + listenPort,
                StringComparison.OrdinalIgnoreCase) ||
                String.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(
                    host,
                    "localhost:" + listenPort,
                    StringComparison.OrdinalIgnoreCase) ||
                String.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Takes the number after the first "pid=" in the path up to the next "&amp;"; an unparsable or
    /// non-positive value is ignored silently and the caller still returns health. Registration
    /// adds the id and refreshes lastOwnerSeenUtc, unregistering removes it, and repeated or
    /// unknown ids change nothing.
    /// </summary>
    private static void UpdateBridgeOwner(string path, bool register)
    {
        int prefix = path.IndexOf("pid=", StringComparison.Ordinal);
        if (prefix < 0) return;
        int pid;
        if (!Int32.TryParse(
                path.Substring(prefix + 4).Split('&')[0],
                out pid) ||
            pid <= 0)
        {
            return;
        }
        lock (OwnerLock)
        {
            if (register)
            {
                OwnerProcessIds.Add(pid);
                lastOwnerSeenUtc = DateTime.UtcNow;
            }
            else
            {
                OwnerProcessIds.Remove(pid);
            }
        }
        Log((register ? "OWNER_REGISTER " : "OWNER_UNREGISTER ") + pid);
    }

    /// <summary>
    /// Every 500 ms it drops owner ids whose process has exited or cannot be opened, since
    /// GetProcessById throws for an unknown id. While any owner remains it refreshes
    /// lastOwnerSeenUtc; once the set has been empty for three seconds it logs and exits the whole
    /// process with code 0, ending open connections too. Example: after the last owner exits, the
    /// next tick removes it and the bridge stops about three to three and a half seconds later.
    /// </summary>
    private static void MonitorOwners()
    {
        while (true)
        {
            Thread.Sleep(500);
            lock (OwnerLock)
            {
                // Iterates over a copy because ids are removed from the set inside the loop.
                int[] ids = OwnerProcessIds.ToArray();
                foreach (int id in ids)
                {
                    try
                    {
                        using (Process process = Process.GetProcessById(id))
                        {
                            if (process.HasExited) OwnerProcessIds.Remove(id);
                        }
                    }
                    catch
                    {
                        OwnerProcessIds.Remove(id);
                    }
                }
                // The continue statements leave the lock, so the exit below runs only when both
                // keep-alive tests fail.
                if (OwnerProcessIds.Count > 0)
                {
                    lastOwnerSeenUtc = DateTime.UtcNow;
                    continue;
                }
                if ((DateTime.UtcNow - lastOwnerSeenUtc).TotalSeconds < 3.0)
                {
                    continue;
                }
            }
            Log("STOP no live launcher owners");
            Environment.Exit(0);
        }
    }

    private static string AdapterDescription()
    {
        if (selectedAdapter != null)
        {
            return selectedAdapter.Name + " " + selectedAdapter.Address +
                " if=" + selectedAdapter.InterfaceIndex;
        }
        return "system-default";
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled
    /// again.
    /// </summary>
    private static string JsonEscape(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Appends one UTC line with a round-trip ("O") timestamp under LogLock, recreating the
    /// directory and rotating first; every failure is swallowed so logging can never break a
    /// request or the accept loop.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(LogDirectory);
                // The limit is 5 * 1024 * 1024 = 5242880 bytes, with three numbered copies kept.
                RotateLog(LogPath, 5L * 1024L * 1024L, 3);
                File.AppendAllText(
                    LogPath,
                    DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// Once the file reaches maximumBytes, the oldest copy is deleted, the others shift up by one,
    /// from .2 to .3 and then .1 to .2, and the active file becomes .1; the next append starts a
    /// fresh file. Below the limit, or with no file, nothing happens.
    /// </summary>
    private static void RotateLog(string path, long maximumBytes, int copies)
    {
        if (!File.Exists(path) || new FileInfo(path).Length < maximumBytes) return;
        string oldest = path + "." + copies;
        if (File.Exists(oldest)) File.Delete(oldest);
        for (int i = copies - 1; i >= 1; i--)
        {
            string source = path + "." + i;
            if (File.Exists(source))
                File.Move(source, path + "." + (i + 1));
        }
        File.Move(path, path + ".1");
    }
}
