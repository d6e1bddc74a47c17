/*
 * Starts and sets up the launcher window, and holds static helpers used both by it and by setup
 * code. The constructor finds the game folder and checks access to the installed version. If
 * access is denied, it re-runs its own executable elevated to repair the access, and it throws if
 * that repair fails. The beta gate starts the hosted bridge and waits for it to report healthy. It
 * then accepts a saved token only after /auth/me confirms it, and otherwise runs a login or
 * registration dialog whose callback saves the confirmed token. BeginInitialize does its network
 * and process work on the thread pool and passes the results back to the UI thread to choose the
 * launcher phase and any update action. All drawing and hit testing use a fixed 1280x720 canvas,
 * which is scaled and centred in the client area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CalneFen.Setup;

internal sealed partial class SoulchainLauncherForm : Form {
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    private readonly string root;
    /// <summary>
    /// The trailing separator is trimmed so that later Path.Combine calls and path comparisons see
    /// a bare folder path.
    /// </summary>
    private readonly string launcherDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    private static string Api { get { return ReleaseEnvironment.LocalApi; } }
    /// <summary>
    /// Each path property below builds its path on every read. The ones that call
    /// Directory.CreateDirectory create their folder first, so callers can write the file without
    /// checking.
    /// </summary>
    private string UpdateProgressPath { get { return Path.Combine(root, ".survey_renvaren_program", "launcher-update.progress"); } }
    private string UpdateRequestPath { get { return LauncherUpdateHandoff.RequestPath(root); } }
    private string TokenPath { get { var d = ReleaseEnvironment.UserDataRoot; Directory.CreateDirectory(d); return Path.Combine(d, "session.dpapi"); } }
    /// <summary>
    /// The current environment name is part of the file name, so each environment keeps its own
    /// settings file.
    /// </summary>
    private string SettingsPath { get { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DELTARUNE"); Directory.CreateDirectory(d); return Path.Combine(d, "sigame_" + ReleaseEnvironment.Current + "_settings.ini"); } }
    private string LauncherPreferencesPath { get { var d = ReleaseEnvironment.UserDataRoot; Directory.CreateDirectory(d); return Path.Combine(d,"launcher.ini"); } }
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly Font titleFont = new Font("Segoe UI", 28, FontStyle.Bold);
    private readonly Font navFont = new Font("Segoe UI", 12, FontStyle.Bold);
    private readonly Font bodyFont = new Font("Segoe UI", 13, FontStyle.Regular);
    private readonly Font smallFont = new Font("Segoe UI", 9, FontStyle.Regular);
    private readonly Font smallBoldFont = new Font("Segoe UI", 10, FontStyle.Bold);
    private Image background;
    /// <summary>
    /// Every account display field starts with a fixed placeholder text. The page starts at HOME.
    /// </summary>
    private string page = "HOME", token, nickname = "ГОСТЬ", login = "НЕТ ДАННЫХ", uid = "НЕТ ДАННЫХ", accountRole = "PLAYER";
    /// <summary>
    /// All of these rectangles are in 1280x720 canvas units, not client pixels. A mouse position
    /// must go through ToCanvas before it is tested against them.
    /// </summary>
    private readonly Rectangle launchSoul = new Rectangle(900, 606, 340, 72);
    private readonly Rectangle launchVanilla = new Rectangle(900, 566, 340, 28);
    private readonly Rectangle betaServerButton = new Rectangle(900, 500, 164, 50);
    private readonly Rectangle publicServerButton = new Rectangle(1076, 500, 164, 50);
    private readonly Rectangle accountPrimary = new Rectangle(760, 356, 410, 58);
    private readonly Rectangle accountSecondary = new Rectangle(760, 432, 410, 58);
    private readonly Rectangle accountTertiary = new Rectangle(760, 508, 410, 58);
    private readonly Rectangle settingsButton = new Rectangle(760, 542, 410, 58);
    private readonly Rectangle accountCard = new Rectangle(24, 20, 320, 78);
    private readonly Rectangle accountHideButton = new Rectangle(307, 25, 28, 24);
    private readonly Rectangle accountShowButton = new Rectangle(24, 20, 44, 34);
    private readonly Rectangle gearButton = new Rectangle(1110, 12, 42, 36);
    private readonly Rectangle minimizeButton = new Rectangle(1164, 12, 42, 36);
    private readonly Rectangle closeButton = new Rectangle(1224, 12, 42, 36);
    private readonly Rectangle telegramButton = new Rectangle(1218, 70, 40, 40);
    private readonly Rectangle boostyButton = new Rectangle(1218, 116, 40, 40);
    private readonly Rectangle youtubeButton = new Rectangle(1218, 162, 40, 40);
    /// <summary>
    /// Each of these is null if the resource is missing, does not decode, or is not exactly 24x24,
    /// so any code that draws them has to handle null.
    /// </summary>
    private readonly Image telegramIcon = LoadEmbeddedImage("Soulchain.Launcher.Telegram.png");
    private readonly Image boostyIcon = LoadEmbeddedImage("Soulchain.Launcher.Boosty.png");
    private readonly Image youtubeIcon = LoadEmbeddedImage("Soulchain.Launcher.YouTube.png");
    /// <summary>
    /// (-1, -1) lies outside the canvas, so no button is hovered at start.
    /// </summary>
    private Point hoverPoint = new Point(-1, -1);
    private string bridgeControlToken;
    private bool bridgeRegistered;
    private Exception bridgeStartError;
    private readonly NotifyIcon trayIcon = new NotifyIcon();
    private bool forceClose;
    private bool accountCardExpanded;
    private LauncherPhase phase = LauncherPhase.Starting;
    private string launcherStatus = "ПОДГОТОВКА SOUL CHAIN…";
    private readonly object gameSessionLock = new object();
    private readonly HashSet<int> gameSessionProcessIds = new HashSet<int>();
    private DateTime gameSessionStartedUtc;
    private int gameSessionGeneration;
    private readonly object updateStateLock = new object();
    private bool updateAvailable;
    private bool updateCheckRunning;
    private bool updateInstallRunning;
    private int actionAfterUpdateCheck;
    private int updateProgress;
    private string updateDetail = "";
    private int updatePulse;
    /// <summary>
    /// It is volatile so that threads reading it without updateStateLock still see the latest
    /// value.
    /// </summary>
    private volatile bool externalUpdaterProgressActive;
    /// <summary>
    /// This is 0 when --bootstrap-pid is missing or invalid; see PositiveIntegerArgument.
    /// </summary>
    private readonly int bootstrapProcessId;
    private readonly System.Windows.Forms.Timer updateAnimationTimer = new System.Windows.Forms.Timer();
    private bool launchAfterInitialize;
    private bool betaServerOnline;
    private bool publicServerOnline;
    private int serverStatusProbeRunning;
    /// <summary>
    /// DateTime.MinValue is earlier than any real time, so the first probe is already due.
    /// </summary>
    private DateTime nextServerStatusProbeUtc = DateTime.MinValue;
    private int patchNotesProbeRunning;
    private DateTime nextPatchNotesProbeUtc = DateTime.MinValue;
    private string patchNotesText = "ЗАГРУЗКА НОВОСТЕЙ…";
    private string pendingAccountUsername;
    private string sessionAccountUsername;
    private string sessionAccountPassword;

    /// <summary>
    /// The order matters. The game root must be resolved before the access probe. If no root is
    /// found, ResolveGameRoot throws here, before any window state is built.
    /// </summary>
    public SoulchainLauncherForm(string[] args) {
        root = ResolveGameRoot(args);
        bootstrapProcessId = PositiveIntegerArgument(args, "--bootstrap-pid");
        try {
            // A denied probe leads to an elevated repair run. The probe is then repeated, so a
            // repair that reports success without restoring access still throws out of the
            // constructor.
            UnifiedInstallEngine.ProbeCurrentVersionAccess(root);
        } catch (UnauthorizedAccessException ex) {
            SetupLog.Write("ЛАУНЧЕР: обнаружен закрытый ACL версии: " + ex.Message);
            if (!RepairVersionAccessElevated(root))
                throw new UnauthorizedAccessException("Windows закрыл доступ к установленной версии Soulchain, а восстановление прав было отменено.", ex);
            UnifiedInstallEngine.ProbeCurrentVersionAccess(root);
        }
        try {
            // A failed identity repair is only logged, and construction goes on.
            UnifiedInstallEngine.RepairRuntimeIdentity(root);
        } catch (Exception ex) {
            SetupLog.Write("ЛАУНЧЕР: восстановление identity runner отложено до обновления: " + ex.Message);
        }
        // This flag is read once in BeginInitialize and cleared there, so a post-update launch is
        // started at most once.
        launchAfterInitialize = args.Any(IsLaunchAfterUpdateArgument);
        Text = "SOUL CHAIN - LAUNCHER";
        BackColor = Color.Black;
        DoubleBuffered = true;
        Icon = AppIcon;
        ShowIcon = true;
        // The client size matches the canvas size. The 960x540 minimum keeps the same 16:9 ratio.
        ClientSize = new Size(1280, 720);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Normal;
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(960, 540);
        // KeyPreview lets the form's KeyDown handler see keys before any focused child control
        // does.
        KeyPreview = true;
        // This may be null if the art file is missing, too large or cannot be decoded.
        background = LoadBackground(Path.Combine(launcherDirectory, "soulchain_launcher_art.png"));
        token = LoadToken();
        accountCardExpanded = ReadLauncherPreference("account_card_expanded", true);
        MouseUp += OnMouseUp;
        MouseDown += OnMouseDown;
        MouseMove += OnCanvasMouseMove;
        MouseLeave += OnCanvasMouseLeave;
        KeyDown += OnLauncherKeyDown;
        Shown += OnLauncherShown;
        Resize += OnLauncherResize;
        trayIcon.Icon = AppIcon;
        trayIcon.Text = "SOUL CHAIN - LAUNCHER";
        trayIcon.Visible = false;
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Открыть", null, OnTrayOpenClick);
        trayMenu.Items.Add("Выйти", null, OnTrayExitClick);
        trayIcon.ContextMenuStrip = trayMenu;
        trayIcon.DoubleClick += OnTrayIconDoubleClick;
        // A WinForms timer raises Tick on the UI thread, so the handler can touch form state
        // directly.
        updateAnimationTimer.Interval = 120;
        updateAnimationTimer.Tick += OnUpdateAnimationTick;
        updateAnimationTimer.Start();
        FormClosing += OnFormClosing;
        FormClosed += OnLauncherClosed;
    }

    /// <summary>
    /// Outside the beta environment this returns true at once. Otherwise it needs a game folder,
    /// taken from the options or found by SteamLocator. It returns true only when a token has been
    /// confirmed by /auth/me. When interactive is false, it never shows a dialog or message box.
    /// </summary>
    internal static bool EnsureBetaInstallationAccess(SetupOptions options, bool interactive) {
        if (ReleaseEnvironment.Current != "beta") return true;
        string gameRoot = options == null ? null : options.GameRoot;
        if (string.IsNullOrWhiteSpace(gameRoot)) gameRoot = SteamLocator.FindDeltarune();
        if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot)) {
            if (interactive)
                MessageBox.Show("Сначала установите DELTARUNE в Steam. Проверка beta-доступа выполняется до загрузки компонентов Soul Chain.", "SOUL CHAIN BETA", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }
        try {
            SurveyOnlineBridge.StartHosted(gameRoot);
            // The bridge-health endpoint is polled for up to 8 seconds, with a 125 ms pause after
            // each request that throws. A healthy beta reply clears lastError and ends the loop.
            // If the last attempt threw, that exception is rethrown to the outer handler.
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            Exception lastError = null;
            while (DateTime.UtcNow < deadline) {
                try {
                    var health = BetaGateRequest("GET", "/bridge-health", null, null);
                    if (Bool(health, "ok") && GetText(health, "environment", "") == "beta") { lastError = null; break; }
                } catch (Exception ex) {
                    lastError = ex;
                    Thread.Sleep(125);
                }
            }
            if (lastError != null) throw lastError;

            // A saved token that /auth/me rejects is cleared, so it is not sent again on the next
            // run.
            string savedToken = ReleaseAccessCredential.LoadToken();
            if (!string.IsNullOrWhiteSpace(savedToken)) {
                var me = BetaGateRequest("GET", "/auth/me", null, savedToken);
                if (Bool(me, "ok")) return true;
                ReleaseAccessCredential.SaveToken(null);
            }
            // Non-interactive callers stop here without a valid token.
            if (!interactive) return false;

            // If the policy request fails or does not return ok, these defaults hold: registration
            // is off, no email is needed, and the prompt is the fixed text. The exception is
            // swallowed so that the dialog still opens for login.
            bool policyLoaded = false;
            bool registrationEnabled = false;
            bool emailRequired = false;
            string prompt = "Регистрация в бета-тесте отключена.";
            try {
                var policy = BetaGateRequest("GET", "/auth/registration-policy", null, null);
                policyLoaded = Bool(policy, "ok");
                if (policyLoaded) {
                    emailRequired = Bool(policy, "betaEmailRequired");
                    registrationEnabled = Bool(policy, "registrationEnabled");
                    prompt = GetText(policy, "prompt", prompt);
                }
            } catch {
            }

            bool granted = false;
            // The dialog's submit callback returns null on success, or a user-facing message built
            // by UserError from any exception. The issued token is saved only after a second
            // /auth/me call accepts it. granted is captured by the closure, so the result is read
            // after the modal dialog closes, not taken from the dialog result.
            Func<bool, string, string, string, string> submit = (register, username, password, betaEmail) => {
                try {
                    var request = new Dictionary<string, object>();
                    request["username"] = username;
                    request["password"] = password;
                    // The access email is sent only when registering and only when the policy
                    // requires it.
                    if (register && emailRequired) request["accessEmail"] = betaEmail;
                    var result = BetaGateRequest("POST", register ? "/auth/register" : "/auth/login", request, null);
                    if (!Bool(result, "ok"))
                        throw new InvalidDataException(ApiError(result, "Этот аккаунт не имеет доступа к бета-тесту."));
                    string issuedToken = GetText(result, "token", null);
                    if (string.IsNullOrWhiteSpace(issuedToken))
                        throw new InvalidDataException("Сервер не выдал beta-сессию.");
                    var confirmed = BetaGateRequest("GET", "/auth/me", null, issuedToken);
                    if (!Bool(confirmed, "ok"))
                        throw new UnauthorizedAccessException("Beta-доступ не подтверждён сервером.");
                    ReleaseAccessCredential.SaveToken(issuedToken);
                    granted = true;
                    return null;
                } catch (Exception ex) {
                    return UserError(ex);
                }
            };
            using (var dialog = new AccountForm(false, policyLoaded, registrationEnabled, emailRequired, prompt, null, submit))
                dialog.ShowDialog();
            return granted;
        } catch (Exception ex) {
            SetupLog.Write("BETA ACCESS GATE: " + ex);
            if (interactive)
                MessageBox.Show(UserError(ex), "SOUL CHAIN BETA", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }
    }

    /// <summary>
    /// Sends a JSON request to the local API with the beta environment header and 30-second
    /// timeouts, and adds a bearer token when one is given. Every reply except /bridge-health must
    /// carry the beta environment header back, or the call throws. For /bridge-health the caller
    /// checks the environment field in the body instead.
    /// </summary>
    private static Dictionary<string, object> BetaGateRequest(string method, string path, object body, string bearer) {
        var serializer = new JavaScriptSerializer();
        var request = (HttpWebRequest)WebRequest.Create(ReleaseEnvironment.LocalApi + path);
        request.Method = method;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.ContentType = "application/json";
        request.Headers["X-Soulchain-Environment"] = "beta";
        if (!string.IsNullOrWhiteSpace(bearer))
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        if (body != null) {
            byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(body));
            // ContentLength has to be set before the request stream is opened for writing.
            request.ContentLength = payload.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(payload, 0, payload.Length);
        }
        try {
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                if (response.Headers["X-Soulchain-Environment"] != "beta" && path != "/bridge-health")
                    throw new InvalidDataException("Ответ относится не к beta-серверу.");
                return serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
        } catch (WebException ex) {
            // An HTTP error reply with a JSON body is returned as a normal result, so callers see
            // ok:false and the server's message. Timeouts, refused connections and bodies that
            // parse to null are rethrown.
            var errorResponse = ex.Response as HttpWebResponse;
            if (errorResponse != null) {
                using (errorResponse)
                using (var reader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8)) {
                    var parsed = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    if (parsed != null) return parsed;
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Starts this same executable with the runas verb, which raises the Windows elevation prompt,
    /// and passes it the repair switch and the game path. A refused prompt shows up as a
    /// Win32Exception and returns false. A run longer than 30 seconds is killed and treated as
    /// failed. Only exit code 0 counts as success.
    /// </summary>
    private static bool RepairVersionAccessElevated(string gameRoot) {
        try {
            var info = new ProcessStartInfo();
            info.FileName = Process.GetCurrentProcess().MainModule.FileName;
            info.Arguments = "--environment " + ReleaseEnvironment.Current + " --repair-version-access --game-path " + WindowsArguments.Quote(gameRoot);
            info.Verb = "runas";
            info.UseShellExecute = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(info)) {
                if (process == null || !process.WaitForExit(30000)) {
                    if (process != null) {
                        try { process.Kill(); } catch { }
                    }
                    return false;
                }
                return process.ExitCode == 0;
            }
        } catch (System.ComponentModel.Win32Exception) {
            return false;
        } catch (InvalidOperationException) {
            return false;
        }
    }

    /// <summary>
    /// Uses the executable's own associated icon, and falls back to the generic application icon if
    /// it cannot be extracted.
    /// </summary>
    private static Icon LoadAppIcon() {
        try {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        } catch {
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// A --game-root value wins only if it passes IsGameRoot. An invalid value is logged, and the
    /// search falls back to walking up from the base directory. For example, from
    /// C:\Games\X\launcher it tests launcher, then X, then Games, then C:\, and it throws if none
    /// of them qualifies.
    /// </summary>
    private static string ResolveGameRoot(string[] args) {
        for (int i = 0; i + 1 < args.Length; i++) {
            if (string.Equals(args[i], "--game-root", StringComparison.OrdinalIgnoreCase)) {
                string candidate = Path.GetFullPath(args[i + 1]).TrimEnd(Path.DirectorySeparatorChar);
                if (IsGameRoot(candidate)) return candidate;
                SetupLog.Write("ЛАУНЧЕР: отклонён неверный --game-root: " + candidate);
                break;
            }
        }
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        for (var dir = new DirectoryInfo(baseDirectory); dir != null; dir = dir.Parent) {
            if (IsGameRoot(dir.FullName)) return dir.FullName;
        }
        throw new DirectoryNotFoundException("Не найдена корневая папка DELTARUNE.");
    }

    /// <summary>
    /// A folder counts as the game root only if both files and both chapter folders exist in it.
    /// </summary>
    private static bool IsGameRoot(string path) {
        return !string.IsNullOrWhiteSpace(path)
            && File.Exists(Path.Combine(path, "data.win"))
            && File.Exists(Path.Combine(path, "DELTARUNE.exe"))
            && Directory.Exists(Path.Combine(path, "chapter1_windows"))
            && Directory.Exists(Path.Combine(path, "chapter5_windows"));
    }

    /// <summary>
    /// Only the first match of the name is used. A missing value, a non-numeric value, zero and
    /// negative numbers all give 0. For example, "--bootstrap-pid 4120" gives 4120, and
    /// "--bootstrap-pid -5" gives 0.
    /// </summary>
    private static int PositiveIntegerArgument(string[] args, string name) {
        for (int i = 0; i + 1 < args.Length; i++) {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) {
                int value;
                if (!int.TryParse(args[i + 1], out value) || value <= 0) return 0;
                return value;
            }
        }
        return 0;
    }

    /// <summary>
    /// The window is restored from the tray and un-minimized before Show and Activate, so the
    /// window that comes to the front is visible at normal size.
    /// </summary>
    internal void ActivateFromBootstrap() {
        RestoreFromTray();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Points outside the scaled canvas map to (-10000, -10000), which lies outside every button
    /// rectangle. Example: with a 1920x1080 client the scale is 1.5 and the viewport starts at (0,
    /// 0), so the mouse point (1350, 900) maps to (900, 600), inside launchSoul.
    /// </summary>
    private Point ToCanvas(Point point) {
        RectangleF viewport = CanvasViewport();
        if (!viewport.Contains(point)) return new Point(-10000, -10000);
        float scale = viewport.Width / 1280f;
        return new Point((int)((point.X - viewport.X) / scale), (int)((point.Y - viewport.Y) / scale));
    }

    /// <summary>
    /// Fits the canvas to the client area at the largest uniform scale and centres it. Example: a
    /// 1600x720 client gives scale min(1.25, 1) = 1, a 1280x720 viewport and a 160-pixel side
    /// margin. A zero-size client would give scale 0, so 1 is used instead, which keeps ToCanvas
    /// from dividing by zero.
    /// </summary>
    private RectangleF CanvasViewport() {
        float scale = Math.Min(ClientSize.Width / 1280f, ClientSize.Height / 720f);
        if (scale <= 0f) scale = 1f;
        float width = 1280f * scale;
        float height = 720f * scale;
        return new RectangleF((ClientSize.Width - width) / 2f, (ClientSize.Height - height) / 2f, width, height);
    }

    /// <summary>
    /// The agent, the bridge, the optional session login and the identity load run on a pool
    /// thread, in that order. Only afterwards does BeginInvoke move the results to the UI thread.
    /// BeginInvoke throws InvalidOperationException if the window handle is already gone, and that
    /// case is ignored.
    /// </summary>
    private void BeginInitialize() {
        phase = LauncherPhase.Starting;
        launcherStatus = "ПОДГОТОВКА SOUL CHAIN…";
        Invalidate();
        ThreadPool.QueueUserWorkItem(_ => {
            EnsureResidentAgent();
            StartBridge();
            if (bridgeRegistered && token == null) TrySessionAccountLogin();
            if (bridgeRegistered) TryLoadIdentity();
            // The preference is read on the worker thread, and the closure below captures the
            // value.
            bool checkAtStartup = ReadLauncherPreference("background_updates", true);
            try {
                BeginInvoke((MethodInvoker)(() => {
                    phase = bridgeRegistered ? LauncherPhase.Ready : LauncherPhase.Offline;
                    launcherStatus = bridgeRegistered ? "ГОТОВО К ЗАПУСКУ" : "СЕТЬ НЕДОСТУПНА — МОЖНО ПОВТОРИТЬ";
                    // Only the server for the current environment is marked, using the bridge
                    // result.
                    if (ReleaseEnvironment.Current == "beta") betaServerOnline = bridgeRegistered;
                    else publicServerOnline = bridgeRegistered;
                    Invalidate();
                    // A pending account name reopens the account dialog once, and only when the
                    // bridge is up and no token exists.
                    if (bridgeRegistered && token == null && !string.IsNullOrWhiteSpace(pendingAccountUsername)) {
                        string username = pendingAccountUsername;
                        pendingAccountUsername = null;
                        ShowAccountDialog(false, username);
                    }
                    ReleaseStagedTarget staged;
                    // At most one update action starts. A staged target comes first and clears the
                    // post-update launch flag. Next comes the post-update check, and the startup
                    // check comes last. Each of the first two returns before the next is tried.
                    if (bridgeRegistered && StagedTargetStore.TryRead(root, out staged)) {
                        SetupLog.Write("ЛАУНЧЕР: найден подписанный staged target " + staged.version + "; запускается второй этап через production-origin.");
                        launchAfterInitialize = false;
                        BeginExternalUpdate(staged.url, staged.sha256, false);
                        return;
                    }
                    if (launchAfterInitialize) {
                        launchAfterInitialize = false;
                        BeginUpdateCheck(false, 1);
                        return;
                    }
                    if (checkAtStartup) BeginUpdateCheck(false);
                }));
            } catch (InvalidOperationException) {
            }
        });
    }

    /// <summary>
    /// Prefers an agent next to the launcher and otherwise uses the per-user install path. The
    /// agent is started hidden and its process handle is disposed at once, without waiting for it.
    /// A missing agent or a failed start is only logged.
    /// </summary>
    private void EnsureResidentAgent() {
        try {
            string installedAgent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvaren", "Soulchain", "Agent", "soulchainAGENT.exe");
            string localAgent = Path.Combine(launcherDirectory, "soulchainAGENT.exe");
            string agentPath = File.Exists(localAgent) ? localAgent : installedAgent;
            if (!File.Exists(agentPath)) {
                SetupLog.Write("ЛАУНЧЕР: резидентный агент не найден; обновление восстановит его.");
                return;
            }
            var info = new ProcessStartInfo();
            info.FileName = agentPath;
            info.Arguments = "--background --game-path " + WindowsArguments.Quote(root);
            info.WorkingDirectory = Path.GetDirectoryName(agentPath);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process.Start(info)) {
            }
            SetupLog.Write("ЛАУНЧЕР: резидентный агент подтверждён до запуска bridge и игры.");
        } catch (Exception ex) {
            SetupLog.Write("ЛАУНЧЕР: резидентный агент не запущен: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Rejects images smaller than 1 pixel or larger than 8192 pixels on a side. The image is
    /// copied into a new Bitmap so that the file stream can be closed, because an Image read with
    /// FromStream needs its stream for as long as it lives. Decode and IO errors return null.
    /// </summary>
    private static Image LoadBackground(string path) {
        if (!File.Exists(path)) return null;
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Image image = Image.FromStream(stream, true, true)) {
                if (image.Width < 1 || image.Height < 1 || image.Width > 8192 || image.Height > 8192) return null;
                return new Bitmap(image);
            }
        } catch (ArgumentException) {
            return null;
        } catch (OutOfMemoryException) {
            return null;
        } catch (ExternalException) {
            return null;
        } catch (IOException) {
            return null;
        }
    }

    /// <summary>
    /// Accepts only 24x24 images and copies them into a new Bitmap for the same stream-lifetime
    /// reason as LoadBackground. A missing resource or an error returns null.
    /// </summary>
    private static Image LoadEmbeddedImage(string resourceName) {
        try {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
                if (stream == null) return null;
                using (Image image = Image.FromStream(stream, true, true)) {
                    if (image.Width != 24 || image.Height != 24) return null;
                    return new Bitmap(image);
                }
            }
        } catch (ArgumentException) {
            return null;
        } catch (OutOfMemoryException) {
            return null;
        } catch (IOException) {
            return null;
        }
    }
}
