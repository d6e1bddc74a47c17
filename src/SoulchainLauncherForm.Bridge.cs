using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CalneFen.Setup;

internal sealed partial class SoulchainLauncherForm : Form
{
    /// <summary>
    /// Serializes StartBridge and EnsureBridge across the UI thread and the probe worker threads,
    /// so two callers never start or register the bridge at the same time. The lock is reentrant,
    /// so EnsureBridge can call StartBridge while holding it.
    /// </summary>
    private readonly object bridgeLock = new object();

    // Starts the local bridge (in-process under Mono) or finds it running, then registers this launcher as its owner.
    private void StartBridge()
    {
        lock (bridgeLock)
        {
            // Both fields are reset first, so a failed attempt always leaves bridgeRegistered
            // false and the cause in bridgeStartError.
            bridgeRegistered = false;
            bridgeStartError = null;
            try
            {
                Dictionary<string, object> health = TryBridgeHealth();
                if (health == null)
                {
                    SurveyOnlineBridge.StartHosted(root);
                    // Polls every 125 ms for up to 8 seconds, which is about 64 health checks,
                    // while the hosted bridge comes up.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(8);
                    while ((health = TryBridgeHealth()) == null && DateTime.UtcNow < deadline)
                        Thread.Sleep(125);
                }
                // A bridge that answers but serves a different release environment is rejected
                // instead of being adopted.
                if (!Bool(health, "ok") || GetText(health, "environment", "") != ReleaseEnvironment.Current)
                    throw new InvalidOperationException("Служба подключения Soul Chain не ответила. Перезапустите лаунчер.");
                // The control token identifies this bridge instance. EnsureBridge compares it
                // later to notice that the bridge has restarted.
                bridgeControlToken = GetText(health, "controlToken", null);
                RegisterBridgeOwner(Process.GetCurrentProcess().Id);
                // RegisterBridgeOwner swallows its own errors, so success can only be read from
                // the flag.
                if (!bridgeRegistered)
                    throw new InvalidOperationException("Служба подключения Soul Chain не приняла лаунчер.");
                SetupLog.Write("ЛАУНЧЕР: локальный bridge запущен и принял лаунчер.");
            }
            catch (Exception ex)
            {
                // StartBridge never throws. The failure is kept so that EnsureBridge can rethrow
                // it with a user-facing message.
                bridgeStartError = ex;
                SetupLog.Write("ЛАУНЧЕР: bridge не запущен: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    private void EnsureBridge()
    {
        lock (bridgeLock)
        {
            // The fast path needs both a registration and the same token. A missing or changed
            // token means a new bridge instance that has not registered this launcher.
            if (bridgeRegistered && GetText(TryBridgeHealth(), "controlToken", null) == bridgeControlToken) return;
            StartBridge();
            if (!bridgeRegistered)
                throw new InvalidOperationException(UserError(bridgeStartError), bridgeStartError);
        }
    }

    private void RegisterBridgeOwner(int pid)
    {
        try
        {
            if (Bool(BridgeCall("POST", "/bridge-owner/register?token=" + bridgeControlToken + "&pid=" + pid, 5000), "ok"))
                bridgeRegistered = true;
        }
        catch (Exception ex)
        {
            SetupLog.Write("ЛАУНЧЕР: процесс " + pid + " не зарегистрирован в bridge: " + ex.Message);
        }
    }

    private void UnregisterBridgeOwner()
    {
        // Without a token the bridge was never reached, so there is nothing to unregister.
        if (bridgeControlToken == null) return;
        try
        {
            BridgeCall("POST", "/bridge-owner/unregister?token=" + bridgeControlToken + "&pid=" + Process.GetCurrentProcess().Id, 3000);
        }
        catch (Exception ex)
        {
            SetupLog.Write("ЛАУНЧЕР: bridge не снял регистрацию лаунчера: " + ex.Message);
        }
        // Cleared even when the call fails, so a later EnsureBridge registers again.
        bridgeRegistered = false;
    }

    // The account behind the saved session; a session the server refuses is dropped.
    private void TryLoadIdentity()
    {
        if (token == null) return;
        try
        {
            Dictionary<string, object> me = Request("GET", "/auth/me", null, token);
            // Only an explicit UNAUTHORIZED answer drops the saved session. Network errors and
            // other failures keep it for the next attempt.
            if (Bool(me, "ok"))
            {
                nickname = GetText(me, "nickname", nickname);
                login = GetText(me, "username", login);
                uid = GetText(me, "uid", uid);
                accountRole = GetText(me, "role", "PLAYER");
            }
            else if (GetText(me, "code", GetText(me, "error", "")) == "UNAUTHORIZED")
            {
                token = null;
                SaveToken(null);
                nickname = "ГОСТЬ"; login = "НЕТ ДАННЫХ"; uid = "НЕТ ДАННЫХ"; accountRole = "PLAYER";
            }
        }
        catch (Exception ex)
        {
            SetupLog.Write("ЛАУНЧЕР: данные аккаунта не получены: " + ex.Message);
        }
    }

    // Logs in again with the account entered in this session (after a server switch).
    private void TrySessionAccountLogin()
    {
        // Needs a non-blank username and a non-empty password. A cleared password stops further
        // attempts.
        if (string.IsNullOrWhiteSpace(sessionAccountUsername) || string.IsNullOrEmpty(sessionAccountPassword)) return;
        try
        {
            var body = new Dictionary<string, object>();
            body["username"] = sessionAccountUsername;
            body["password"] = sessionAccountPassword;
            Dictionary<string, object> result = Request("POST", "/auth/login", body, null);
            string issued = GetText(result, "token", null);
            if (Bool(result, "ok") && !string.IsNullOrWhiteSpace(issued))
            {
                token = issued;
                SaveToken(token);
            }
            else if (GetText(result, "code", GetText(result, "error", "")) == "INVALID_CREDENTIALS")
            {
                // Wrong credentials clear only the password, so the same login is not retried on
                // every switch.
                sessionAccountPassword = null;
            }
        }
        catch (Exception ex)
        {
            SetupLog.Write("ЛАУНЧЕР: повторный вход не выполнен: " + ex.Message);
        }
    }

    private void BeginServerStatusProbe()
    {
        // Only one status probe runs at a time. The flag is released on the UI thread after the
        // result is applied, or in the catch when the form can no longer accept BeginInvoke.
        // ObjectDisposedException is an InvalidOperationException.
        if (Interlocked.CompareExchange(ref serverStatusProbeRunning, 1, 0) != 0) return;
        nextServerStatusProbeUtc = DateTime.UtcNow.AddSeconds(20);
        // Captured before queueing, so the result lands in the slot of the environment that was
        // actually probed even if the selection changes meanwhile.
        string environment = ReleaseEnvironment.Current;
        ThreadPool.QueueUserWorkItem(_ => {
            bool online = false;
            try
            {
                online = Bool(Request("GET", "/health", null, null), "ok");
            }
            catch (Exception ex)
            {
                SetupLog.Write("ЛАУНЧЕР: сервер " + environment + " недоступен: " + ex.Message);
            }
            try
            {
                BeginInvoke((MethodInvoker)(() => {
                    // Any environment other than "beta" updates the public status.
                    if (environment == "beta") betaServerOnline = online;
                    else publicServerOnline = online;
                    Interlocked.Exchange(ref serverStatusProbeRunning, 0);
                    Invalidate();
                }));
            }
            catch (InvalidOperationException)
            {
                Interlocked.Exchange(ref serverStatusProbeRunning, 0);
            }
        });
    }

    // Patch notes are the notes of the release manifest that the bridge serves once its signature holds.
    private void BeginPatchNotesProbe()
    {
        if (Interlocked.CompareExchange(ref patchNotesProbeRunning, 1, 0) != 0) return;
        // The next probe is 10 minutes out after a success. A failure shortens it to 1 minute
        // further down.
        nextPatchNotesProbeUtc = DateTime.UtcNow.AddMinutes(10);
        ThreadPool.QueueUserWorkItem(_ => {
            string notes = null;
            try
            {
                EnsureBridge();
                ReleaseManifest manifest = json.Deserialize<ReleaseManifest>(BridgeText("GET", "/bridge-updater/manifest", 20000));
                if (manifest != null && manifest.notes != null && manifest.notes.Count > 0)
                    notes = string.Join(Environment.NewLine, manifest.notes);
            }
            catch (Exception ex)
            {
                SetupLog.Write("ЛАУНЧЕР: новости выпуска не получены: " + ex.Message);
            }
            if (notes == null) nextPatchNotesProbeUtc = DateTime.UtcNow.AddMinutes(1);
            try
            {
                BeginInvoke((MethodInvoker)(() => {
                    // A failed load only replaces the loading placeholder. Notes that were already
                    // shown are kept.
                    if (notes != null || patchNotesText == "ЗАГРУЗКА НОВОСТЕЙ…")
                        patchNotesText = notes ?? "НОВОСТИ ПОКА НЕДОСТУПНЫ.";
                    Interlocked.Exchange(ref patchNotesProbeRunning, 0);
                    Invalidate();
                }));
            }
            catch (InvalidOperationException)
            {
                Interlocked.Exchange(ref patchNotesProbeRunning, 0);
            }
        });
    }

    private Dictionary<string, object> TryBridgeHealth()
    {
        // Only WebException counts as "not running". GetResponse also raises it for HTTP error
        // statuses. Other failures, such as unparsable JSON, propagate.
        try { return BridgeCall("GET", "/bridge-health", 1500); }
        catch (WebException) { return null; }
    }

    private Dictionary<string, object> BridgeCall(string method, string path, int timeout)
    {
        return json.Deserialize<Dictionary<string, object>>(BridgeText(method, path, timeout));
    }

    // The bridge's own /bridge-* answers carry no environment header, so they bypass Request.
    private string BridgeText(string method, string path, int timeout)
    {
        var request = (HttpWebRequest)WebRequest.Create(Api + path);
        // No proxy is used. The read/write timeout bounds a stalled body read as well as the
        // connect.
        request.Proxy = null; request.Method = method; request.Timeout = timeout; request.ReadWriteTimeout = timeout;
        // Bridge POSTs carry no body, so an explicit zero length is sent.
        if (method == "POST") request.ContentLength = 0;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            return reader.ReadToEnd();
    }
}
