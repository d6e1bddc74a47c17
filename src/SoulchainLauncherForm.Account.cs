/*
 * Finds running game processes by matching their executable paths against runners listed in the
 * installed version's state file. It uses those lookups when the launcher is restored after a game
 * and when the environment is switched, and it tells the resident agent over a named pipe that a
 * session has ended. Account changes and the environment switch go through one JSON HTTP helper,
 * which rejects any successful response carrying a different environment header. Boolean
 * preferences live in a small key=value file that is rewritten through a temporary file. The rest
 * handles window, tray, keyboard and timer events.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WinColor = System.Drawing.Color;

internal sealed partial class SoulchainLauncherForm : Form
{
    /// <summary>
    /// Builds the set of full executable paths that count as the game: the runtime runner under
    /// root, plus one native runner per known component folder inside the version named by
    /// current.json. A missing state file, unreadable JSON, blank version or absent version folder
    /// returns what was collected so far, so the set may be empty.
    /// </summary>
    private HashSet<string> SoulchainProcessCandidates()
    {
        // Windows paths are case-insensitive, so membership tests must ignore case for the path
        // comparisons in the process finders to match.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string runtimeRunner = Path.Combine(root, "SoulChain", "runtime", "DELTARUNE.exe");
        if (File.Exists(runtimeRunner)) candidates.Add(Path.GetFullPath(runtimeRunner));
        // Only these six folder names are looked at; any other subfolder of the version directory
        // is skipped.
        var runners = new HashSet<string>(new[] { "castle-town", "boss-ch1", "boss-ch2", "boss-ch3", "boss-ch4", "boss-ch5" }, StringComparer.OrdinalIgnoreCase);
        var state = Path.Combine(CalneFen.Setup.ReleaseEnvironment.InstallRoot(root), "current.json");
        if (!File.Exists(state)) return candidates;
        CalneFen.Setup.UnifiedCurrentState current;
        // A corrupt or unreadable state file is treated like a missing one instead of failing the
        // caller.
        try { current = CalneFen.Setup.JsonFile.Read<CalneFen.Setup.UnifiedCurrentState>(state); }
        catch { return candidates; }
        if (current == null || string.IsNullOrWhiteSpace(current.version)) return candidates;
        var installDirectory = Path.Combine(CalneFen.Setup.ReleaseEnvironment.InstallRoot(root), "versions", current.version);
        if (!Directory.Exists(installDirectory)) return candidates;
        foreach (var component in Directory.GetDirectories(installDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            if (!runners.Contains(Path.GetFileName(component))) continue;
            // A component folder counts only if it carries this manifest, so an incomplete folder
            // without it contributes no runner.
            var manifest = Path.Combine(component, ".soulchain-component.json");
            if (!File.Exists(manifest)) continue;
            // NativeRunnerName returns null for ids it does not map, and the check below skips
            // them.
            var runnerName = NativeRunnerName(Path.GetFileName(component));
            if (String.IsNullOrEmpty(runnerName)) continue;
            var runner = Path.Combine(component, runnerName);
            if (File.Exists(runner)) candidates.Add(Path.GetFullPath(runner));
        }
        return candidates;
    }

    /// <summary>
    /// Maps a component id to the executable file name inside that component folder; unknown ids
    /// give null.
    /// </summary>
    private static string NativeRunnerName(string componentId)
    {
        switch (componentId)
        {
            case "castle-town": return "SOUL CHAIN - CASTLE TOWN.exe";
            case "boss-ch1": return "SOUL CHAIN - CHAPTER 1 BOSS.exe";
            case "boss-ch2": return "SOUL CHAIN - CHAPTER 2 BOSS.exe";
            case "boss-ch3": return "SOUL CHAIN - CHAPTER 3 BOSS.exe";
            case "boss-ch4": return "SOUL CHAIN - CHAPTER 4 BOSS.exe";
            case "boss-ch5": return "SOUL CHAIN - CHAPTER 5 BOSS.exe";
            default: return null;
        }
    }

    /// <summary>
    /// Returns the first live process, other than this launcher, whose main module path is one of
    /// the candidates. Processes are first looked up by file name without extension and then
    /// confirmed by full path, so a same-named program elsewhere on disk is not matched. The caller
    /// owns the returned Process; every other one enumerated here is disposed.
    /// </summary>
    private Process FindExistingSoulchainProcess()
    {
        var candidates = SoulchainProcessCandidates();
        // For example, a candidate ending in Game.exe yields the name Game, which is what
        // GetProcessesByName expects.
        var names = candidates.Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase);
        int currentPid = Process.GetCurrentProcess().Id;
        foreach (var name in names)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                // Set just before returning, so the finally block disposes every process except
                // the one handed back.
                bool retained = false;
                try
                {
                    if (process.Id != currentPid)
                    {
                        // MainModule can throw Win32Exception for processes this launcher may not
                        // inspect, and InvalidOperationException once the process has exited; both
                        // are caught and that process is skipped.
                        var file = process.MainModule == null ? "" : process.MainModule.FileName;
                        if (!String.IsNullOrEmpty(file) && candidates.Contains(Path.GetFullPath(file)) && !process.HasExited)
                        {
                            retained = true;
                            return process;
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (System.InvalidOperationException) { }
                finally { if (!retained) process.Dispose(); }
            }
        }
        return null;
    }

    /// <summary>
    /// Looks for a game process that took over a session after another one exited. It skips the
    /// exited id, this launcher, ids already in gameSessionProcessIds and anything started before
    /// notBeforeUtc. Example: id 4100 exited and runner 4200 started after notBeforeUtc, so 4200 is
    /// returned unless it is already tracked.
    /// </summary>
    private Process FindSoulchainSessionProcess(int exitedId, DateTime notBeforeUtc)
    {
        var candidates = SoulchainProcessCandidates();
        var names = candidates.Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase);
        int currentPid = Process.GetCurrentProcess().Id;
        foreach (var name in names)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                bool retained = false;
                try
                {
                    if (process.Id == exitedId || process.Id == currentPid) continue;
                    // gameSessionProcessIds is guarded by gameSessionLock, so it is read only
                    // under that lock.
                    lock (gameSessionLock) { if (gameSessionProcessIds.Contains(process.Id)) continue; }
                    // StartTime is local time, so it is converted before comparing with the UTC
                    // bound; reading it can throw for inaccessible processes, which the catches
                    // below absorb.
                    if (process.StartTime.ToUniversalTime() < notBeforeUtc) continue;
                    var file = process.MainModule == null ? "" : process.MainModule.FileName;
                    if (!String.IsNullOrEmpty(file) && candidates.Contains(Path.GetFullPath(file)) && !process.HasExited)
                    {
                        retained = true;
                        return process;
                    }
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (System.InvalidOperationException) { }
                finally { if (!retained) process.Dispose(); }
            }
        }
        return null;
    }

    /// <summary>
    /// Ends the agent session on the calling thread, then queues the UI restore onto the form's
    /// thread. The generation check drops a stale restore when a newer session has begun since this
    /// one was captured.
    /// </summary>
    private void RestoreLauncherAfterGame(int generation)
    {
        ShutdownResidentAgentSession();
        try
        {
            MethodInvoker restore = delegate
            {
                lock (gameSessionLock) { if (generation != gameSessionGeneration) return; }
                lock (updateStateLock)
                {
                    // While an update check or install is in progress the window is only shown
                    // again, and phase and status stay as they are so the update display is not
                    // overwritten.
                    if (updateInstallRunning || updateCheckRunning ||
                        phase == LauncherPhase.Updating || phase == LauncherPhase.CheckingUpdate)
                    {
                        RestoreFromTray();
                        Invalidate();
                        return;
                    }
                }
                // Otherwise the launcher returns to Ready when the bridge is registered, or
                // Offline when it is not.
                phase = bridgeRegistered ? LauncherPhase.Ready : LauncherPhase.Offline;
                launcherStatus = "ГОТОВО К ЗАПУСКУ";
                RestoreFromTray();
                Invalidate();
            };
            // BeginInvoke throws InvalidOperationException when the window handle does not exist,
            // for example after closing; the restore is then dropped.
            BeginInvoke(restore);
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Sends one SESSION_END line to the agent pipe named for the current environment and waits for
    /// one reply line. If no agent listens, Connect gives up after 750 ms with TimeoutException,
    /// and pipe I/O errors surface as IOException; both are ignored.
    /// </summary>
    private void ShutdownResidentAgentSession()
    {
        try
        {
            using (var pipe = new System.IO.Pipes.NamedPipeClientStream(
                ".",
                "SoulchainAgent.v2." + CalneFen.Setup.ReleaseEnvironment.Current,
                System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.None))
            {
                pipe.Connect(750);
                // leaveOpen is true on reader and writer so their disposal does not close the
                // pipe; the outer using owns it.
                using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 2048, true))
                using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 2048, true))
                {
                    // Flushing each write makes sure the command has left before ReadLine blocks
                    // waiting for the reply.
                    writer.AutoFlush = true;
                    writer.WriteLine("SESSION_END");
                    // The reply text is not used; reading it only waits for the agent to answer.
                    reader.ReadLine();
                }
            }
        }
        catch (IOException) { }
        catch (TimeoutException) { }
    }

    /// <summary>
    /// Shows the change dialog for "nickname", "username" or, for any other value, a password
    /// change. Input is validated locally, then posted. A token in the response replaces the stored
    /// one, and the identity is reloaded.
    /// </summary>
    private void ChangeAccount(string operation)
    {
        using (var form = new AccountChangeForm(operation))
        {
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // Username and password are checked here before any request; nickname has no local
            // check and is left to the server, which may answer INVALID_NICKNAME.
            if (operation == "username" && !ValidAccountUsername(form.Value))
            {
                MessageBox.Show(this, "Логин: 3–24 символа, только латинские буквы, цифры и _.", "Лаунчер Soul Chain", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (operation == "password" && !ValidNewPassword(form.Value))
            {
                MessageBox.Show(this, "Пароль: 8–128 символов, без пробелов, минимум одна цифра.", "Лаунчер Soul Chain", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                var values = new Dictionary<string, object>();
                string path;
                // Username and password changes also send the current password; nickname changes
                // send only the new value.
                if (operation == "nickname") { path = "/account/nickname"; values["nickname"] = form.Value; }
                else if (operation == "username") { path = "/account/change-username"; values["username"] = form.Value; values["currentPassword"] = form.CurrentPassword; }
                else { path = "/account/change-password"; values["newPassword"] = form.Value; values["currentPassword"] = form.CurrentPassword; }
                var response = Request("POST", path, values, token);
                // A response without ok=true becomes an exception carrying the mapped server
                // message, which the catch below displays.
                if (!Bool(response, "ok")) throw new InvalidDataException(ApiError(response, "Не удалось сохранить изменение."));
                var sessionToken = GetText(response, "token", null);
                // Only a non-empty token replaces the session; responses without one keep the
                // existing token.
                if (!String.IsNullOrEmpty(sessionToken)) { token = sessionToken; SaveToken(token); }
                TryLoadIdentity();
                Invalidate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(UserError(ex), "Лаунчер Soul Chain", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// The launcher repaints only when the settings dialog closes with OK.
    /// </summary>
    private void ShowSettingsDialog()
    {
        using (var settings = new SettingsHubForm(this, SettingsPath, LauncherPreferencesPath))
            if (settings.ShowDialog(this) == DialogResult.OK) Invalidate();
    }

    private Dictionary<string, object> Request(string method, string path, object body, string bearer)
    {
        return RequestSelectedEnvironment(method, path, body, bearer);
    }

    /// <summary>
    /// Switching is refused when the target is already current, when the phase is neither Ready nor
    /// Offline, or while a game process is running. The returned process is disposed by the using
    /// block; a null result is allowed there.
    /// </summary>
    private void SelectEnvironment(string environment)
    {
        if (environment == CalneFen.Setup.ReleaseEnvironment.Current ||
            (phase != LauncherPhase.Ready && phase != LauncherPhase.Offline)) return;
        using (var running = FindExistingSoulchainProcess()) {
            if (running != null) {
                MessageBox.Show("Сначала штатно завершите игру.", "SOUL CHAIN - LAUNCHER");
                return;
            }
        }
        try
        {
            // The old login is captured before the identity fields are reset below, so it can
            // prefill pendingAccountUsername.
            string selectedLogin = login;
            // The bridge registration is dropped before the environment changes, and the token is
            // reloaded only after Select.
            UnregisterBridgeOwner();
            CalneFen.Setup.ReleaseEnvironment.Select(environment);
            token = LoadToken();
            nickname = "ГОСТЬ"; uid = "НЕТ ДАННЫХ"; login = "НЕТ ДАННЫХ";
            // Example: login "player_1" and no token after the switch gives pendingAccountUsername
            // "player_1"; a found token or the placeholder login gives null.
            pendingAccountUsername = token == null &&
                !String.IsNullOrWhiteSpace(selectedLogin) &&
                selectedLogin != "НЕТ ДАННЫХ" ? selectedLogin : null;
            updateAvailable = false;
            // Setting Starting and calling BeginInitialize restarts the startup flow for the newly
            // selected environment.
            phase = LauncherPhase.Starting;
            BeginInitialize();
        }
        catch (Exception ex) { MessageBox.Show(UserError(ex), "SOUL CHAIN - LAUNCHER"); }
    }

    /// <summary>
    /// Sends a JSON request to Api plus path, with no proxy and a 12-second timeout. A successful
    /// response must echo the current environment header or it is rejected. For HTTP error statuses
    /// the JSON body is returned as the result so callers can read ok and code. If that body cannot
    /// be read, the failure becomes an InvalidOperationException wrapping the WebException.
    /// </summary>
    private Dictionary<string, object> RequestSelectedEnvironment(string method, string path, object body, string bearer)
    {
        EnsureBridge();
        var request = (HttpWebRequest)WebRequest.Create(Api + path);
        request.Headers["X-Soulchain-Environment"] = CalneFen.Setup.ReleaseEnvironment.Current;
        request.Proxy = null; request.Method = method; request.Timeout = 12000; request.ContentType = "application/json";
        if (!String.IsNullOrEmpty(bearer)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        if (body != null)
        {
            // ContentLength must be set before GetRequestStream; it is the byte count of the UTF-8
            // body, not the string length.
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        }
        try
        {
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // Only successful responses are checked against the environment; error bodies
                // returned from the catch below are not.
                if (response.Headers["X-Soulchain-Environment"] != CalneFen.Setup.ReleaseEnvironment.Current)
                    throw new InvalidDataException("Ответ API относится к другому окружению. Запуск остановлен.");
                return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
        }
        catch (WebException error)
        {
            HttpWebResponse failed = error.Response as HttpWebResponse;
            // The serializer throws ArgumentException on malformed JSON; that case and a null
            // result both fall through to the throw below.
            if (failed != null) try { using (failed) using (var reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8)) { var data = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); if (data != null) return data; } }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            // The WebException is kept as the inner exception so UserError recognizes it as a
            // network failure.
            throw new InvalidOperationException("Не удалось связаться с российским сервером Soulchain. Проверьте интернет-соединение и повторите попытку.", error);
        }
    }

    /// <summary>
    /// Scans key=value lines; the first line whose trimmed key equals key, ignoring case, decides
    /// the result. Example: " AutoStart = true " with key "autostart" gives true, while
    /// "autostart=yes" gives fallback. Lines with no '=' or a leading '=' are skipped, and read
    /// errors return fallback.
    /// </summary>
    private bool ReadLauncherPreference(string key, bool fallback)
    {
        try
        { if (!File.Exists(LauncherPreferencesPath)) return fallback; foreach (var line in File.ReadAllLines(LauncherPreferencesPath)) { int separator = line.IndexOf('='); if (separator > 0 && String.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase)) { bool parsed; return Boolean.TryParse(line.Substring(separator + 1).Trim(), out parsed) ? parsed : fallback; } } }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return fallback;
    }

    /// <summary>
    /// Rewrites the whole file. It loads existing pairs, where a later duplicate key wins, sets
    /// this key and writes all pairs sorted by key to a .tmp file. It then swaps that in with
    /// File.Replace, keeping a .bak copy, or moves it when no file exists yet. I/O or access errors
    /// are swallowed, so the value may not persist.
    /// </summary>
    private void WriteLauncherPreference(string key, bool value)
    {
        try
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(LauncherPreferencesPath)) foreach (var line in File.ReadAllLines(LauncherPreferencesPath)) { int separator = line.IndexOf('='); if (separator > 0) values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim(); }
            // bool.ToString gives "True" or "False", which Boolean.TryParse in
            // ReadLauncherPreference accepts.
            values[key] = value.ToString(); var output = new StringBuilder();
            foreach (var pair in values.OrderBy(x => x.Key)) output.AppendLine(pair.Key + "=" + pair.Value);
            var temp = LauncherPreferencesPath + ".tmp"; File.WriteAllText(temp, output.ToString(), new UTF8Encoding(false));
            if (File.Exists(LauncherPreferencesPath)) File.Replace(temp, LauncherPreferencesPath, LauncherPreferencesPath + ".bak", true); else File.Move(temp, LauncherPreferencesPath);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private string LoadToken()
    {
        return CalneFen.Setup.ReleaseAccessCredential.LoadToken();
    }

    private void SaveToken(string value)
    {
        CalneFen.Setup.ReleaseAccessCredential.SaveToken(value);
    }

    /// <summary>
    /// True only for an actual boolean true; a string "true" or the number 1 counts as false.
    /// </summary>
    private static bool Bool(Dictionary<string, object> data, string key)
    {
        return data != null && data.ContainsKey(key) && data[key] is bool && (bool)data[key];
    }

    /// <summary>
    /// Any non-null value is converted with Convert.ToString; a missing or null entry yields
    /// fallback.
    /// </summary>
    private static string GetText(Dictionary<string, object> data, string key, string fallback)
    {
        object value; return data != null && data.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
    }

    /// <summary>
    /// Accepts 3 to 24 characters drawn only from ASCII letters, digits and underscore; the
    /// explicit ranges reject non-ASCII letters.
    /// </summary>
    private static bool ValidAccountUsername(string value)
    {
        if (String.IsNullOrEmpty(value) || value.Length < 3 || value.Length > 24) return false;
        foreach (char c in value) if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
        return true;
    }

    /// <summary>
    /// Same character set as ValidAccountUsername but with no minimum length, so a login shorter
    /// than 3 characters still passes.
    /// </summary>
    private static bool ValidLoginUsername(string value)
    {
        if (String.IsNullOrEmpty(value) || value.Length > 24) return false;
        foreach (char c in value) if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
        return true;
    }

    /// <summary>
    /// Requires 8 to 128 characters, no whitespace or control characters, and at least one ASCII
    /// digit. Example: "password1" passes, "password" fails for lack of a digit and "pass word1"
    /// fails on the space.
    /// </summary>
    private static bool ValidNewPassword(string value)
    {
        if (String.IsNullOrEmpty(value) || value.Length < 8 || value.Length > 128) return false;
        bool digit = false;
        foreach (char c in value)
        {
            if (Char.IsWhiteSpace(c) || Char.IsControl(c)) return false;
            if (c >= '0' && c <= '9') digit = true;
        }
        return digit;
    }

    /// <summary>
    /// Reads "code" first and falls back to "error"; an empty or unrecognized code returns
    /// fallback.
    /// </summary>
    private static string ApiError(Dictionary<string, object> data, string fallback)
    {
        string code = GetText(data, "code", GetText(data, "error", ""));
        switch (code)
        {
            case "PUBLIC_MAINTENANCE": return "Сейчас проходят технические работы. Доступных публичных лобби нет. Игра не запущена.";
            case "INVALID_CREDENTIALS": return "Неверный логин или пароль.";
            case "USERNAME_TAKEN": return "Этот логин уже занят.";
            case "INVALID_USERNAME": return "Логин имеет недопустимый формат.";
            case "INVALID_PASSWORD": return "Пароль имеет недопустимый формат.";
            case "INVALID_NICKNAME": return "Никнейм имеет недопустимый формат.";
            case "USERNAME_CHANGE_COOLDOWN": return "Логин можно менять не чаще одного раза в 30 дней.";
            case "AUTH_RATE_LIMIT": return "Слишком много попыток входа. Подождите и повторите попытку.";
            case "REGISTRATION_RATE_LIMIT": return "С этого интернет-соединения недавно уже создавались аккаунты. Повторите регистрацию через 24 часа.";
            case "DEVICE_REQUIRED": return "Лаунчер не смог подтвердить этот компьютер. Обновите Soul Chain и повторите попытку.";
            case "DEVICE_ALREADY_BOUND": return "На этом компьютере уже зарегистрирован другой аккаунт Soul Chain.";
            case "ACCOUNT_DEVICE_MISMATCH": return "Этот аккаунт привязан к другому компьютеру. Для переноса обратитесь к разработчику.";
            case "DEVICE_BANNED": return "Доступ с этого компьютера заблокирован.";
            case "REGISTRATION_DISABLED": return "Создание аккаунтов на beta-сервере отключено. Войдите в существующий аккаунт с ролью BETA или CREATOR.";
            case "BETA_ACCESS_REQUIRED": return "В beta-версию могут войти только аккаунты с ролью BETA или CREATOR.";
            case "BETA_EMAIL_REQUIRED": return "Введите разрешённую почту для создания аккаунта Soul Chain.";
            case "BETA_EMAIL_REJECTED": return "Почта не разрешена для регистрации или уже была использована.";
            case "UNAUTHORIZED": return "Сессия аккаунта истекла. Войдите снова.";
            case "DATABASE_UNAVAILABLE": return "Сервис аккаунтов временно недоступен.";
            case "INVALID_REQUEST": return "Сервер отклонил запрос. Проверьте введённые данные.";
            default: return fallback;
        }
    }

    /// <summary>
    /// A WebException, directly or as the immediate inner exception, maps to the connection
    /// message; this covers the wrapped exception from RequestSelectedEnvironment. Other errors
    /// show their own message.
    /// </summary>
    private static string UserError(Exception error)
    {
        if (error == null) return "Произошла неизвестная ошибка.";
        if (error is WebException || error.InnerException is WebException)
            return "Не удалось связаться с российским сервером Soulchain. Проверьте интернет-соединение и повторите попытку.";
        if (!String.IsNullOrWhiteSpace(error.Message)) return error.Message;
        return "Произошла неизвестная ошибка.";
    }

    private static readonly Icon AppIcon = LoadAppIcon();

    private static bool IsLaunchAfterUpdateArgument(string argument) { return String.Equals(argument, "--launch-after-update", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// The hover point is kept in canvas coordinates; the hand cursor appears only over social
    /// buttons, and each move triggers a repaint.
    /// </summary>
    private void OnCanvasMouseMove(object s, MouseEventArgs e)
    {
        hoverPoint = ToCanvas(e.Location);
        Cursor = IsSocialButton(hoverPoint) ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    /// <summary>
    /// (-1, -1) marks that no point is hovered once the mouse leaves.
    /// </summary>
    private void OnCanvasMouseLeave(object s, EventArgs e) { hoverPoint = new Point(-1, -1); Invalidate(); }

    /// <summary>
    /// Alt+F4 sets forceClose and closes directly, and the key is suppressed from further handling;
    /// Escape goes through HandleCloseRequest instead.
    /// </summary>
    private void OnLauncherKeyDown(object s, KeyEventArgs e)
    {
        if (e.Alt && e.KeyCode == Keys.F4) { forceClose = true; e.Handled = true; e.SuppressKeyPress = true; Close(); return; }
        if (e.KeyCode == Keys.Escape) HandleCloseRequest();
    }

    /// <summary>
    /// The rounded window shape is applied before initialization starts, and again on every resize.
    /// </summary>
    private void OnLauncherShown(object s, EventArgs e) { ApplyRoundedWindow(); BeginInitialize(); }
    private void OnLauncherResize(object s, EventArgs e) { ApplyRoundedWindow(); Invalidate(); }
    private void OnTrayIconDoubleClick(object s, EventArgs e) { RestoreFromTray(); }
    private void OnTrayExitClick(object s, EventArgs e) { forceClose = true; Close(); }
    private void OnTrayOpenClick(object s, EventArgs e) { RestoreFromTray(); }

    /// <summary>
    /// Each timer tick picks up any external update request, starts the status and patch-notes
    /// probes once their due times pass, and forwards the external updater's progress while
    /// updating.
    /// </summary>
    private void OnUpdateAnimationTick(object s, EventArgs e)
    {
        ConsumeExternalUpdateRequest();
        if (DateTime.UtcNow >= nextServerStatusProbeUtc) BeginServerStatusProbe();
        if (DateTime.UtcNow >= nextPatchNotesProbeUtc) BeginPatchNotesProbe();
        int externalPercent;
        string externalStage;
        if (phase == LauncherPhase.Updating && TryReadUpdateProgress(out externalPercent, out externalStage))
            PublishUpdateProgress(MapExternalUpdaterProgress(externalPercent), externalStage);
        if (phase == LauncherPhase.Updating || phase == LauncherPhase.CheckingUpdate)
        {
            // Example: a width of 300 gives a modulus of 248, so the pulse runs 0, 11, ... 242 and
            // then wraps to 5. Math.Max keeps the modulus at 1 or more when the width is 52 or
            // less.
            updatePulse = (updatePulse + 11) % Math.Max(1, launchSoul.Width - 52);
            Invalidate();
        }
    }

    /// <summary>
    /// The tray icon is hidden before disposal so it does not linger in the notification area; the
    /// bridge is then unregistered and the agent session ended.
    /// </summary>
    private void OnLauncherClosed(object s, FormClosedEventArgs e)
    {
        updateAnimationTimer.Stop(); updateAnimationTimer.Dispose();
        trayIcon.Visible = false; trayIcon.Dispose();
        if (telegramIcon != null) telegramIcon.Dispose();
        if (boostyIcon != null) boostyIcon.Dispose();
        if (youtubeIcon != null) youtubeIcon.Dispose();
        UnregisterBridgeOwner();
        ShutdownResidentAgentSession();
    }

    private sealed partial class SettingsHubForm : Form
    {
        /// <summary>
        /// The launcher that opened this dialog; ShowSettingsDialog passes itself here.
        /// </summary>
        private readonly SoulchainLauncherForm owner;
        private readonly string gameSettingsPath;
        private readonly string preferencesPath;
        /// <summary>
        /// Preference key/value pairs kept for the dialog, alongside the game settings and
        /// preferences file paths above.
        /// </summary>
        private readonly Dictionary<string, string> preferences;
        private readonly CheckBox autoStart, reopenAfterGame, backgroundUpdates, steamLaunchGuard;
        private readonly RadioButton closeToTray, closeCompletely;
        private readonly Label accountIdentity;
        private readonly string displayedVersion, displayedBuild;
    }
}
