/*
 * Handles the launcher's long-running actions: starting the uninstaller, reporting progress from
 * the external updater, signing in to an account, and launching or following the game. Uninstall
 * runs an elevated copy of the launcher from a temporary folder that has been checked by hash.
 * Updater progress is exchanged through a progress file and shown on the UI thread through
 * BeginInvoke, and the displayed percentage never moves backwards before a finished state. A
 * launch checks the Steam license, the session, maintenance, the paged lobby list, the build
 * identity and a pipe-based integrity check, then starts the runner. TrackGame then follows the
 * game and any process it hands off to, using a generation counter under gameSessionLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using CalneFen.Setup;

internal sealed partial class SoulchainLauncherForm : Form
{
    /// <summary>
    /// Returns true only when the uninstaller process was started and the launcher is closing. If
    /// the user declines, the method returns false. Because the default button is No, pressing
    /// Enter cancels. Any failure while copying, checking the hash or starting the process is
    /// logged, shown to the user, and also returns false.
    /// </summary>
    internal bool BeginFullUninstall()
    {
        if (MessageBox.Show(
            this,
            "Удалить Soul Chain с этого компьютера?\r\n\r\n"
            + "Будут закрыты только процессы Soul Chain, удалены его версии, кэш и настройки. "
            + "После этого Steam проверит DELTARUNE (AppID 1671210) и восстановит отсутствующие оригинальные файлы.",
            "Удаление Soul Chain",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return false;
        }

        try
        {
            // A fresh GUID folder under the temp path keeps parallel or repeated uninstall runs
            // apart and runs the uninstaller from outside the installation.
            string staging = Path.Combine(Path.GetTempPath(), "SoulchainUninstall", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            string uninstaller = Path.Combine(staging, "SoulchainUninstall.exe");
            // Overwrite is false, which is fine because the GUID folder was just created and
            // cannot already hold the file.
            File.Copy(Application.ExecutablePath, uninstaller, false);
            // Hashing both files detects a truncated or altered copy. A mismatch throws, and the
            // catch below reports it.
            if (!Hashing.EqualsHex(
                Hashing.Sha256(Application.ExecutablePath),
                Hashing.Sha256(uninstaller)))
            {
                throw new InvalidDataException("Не совпала контрольная сумма модуля удаления.");
            }

            // The root path goes through WindowsArguments.Quote so that spaces in it do not split
            // the argument. The current process id is passed because this launcher closes right
            // after the start.
            string arguments = "--environment " + ReleaseEnvironment.Current
                + " --uninstall-all"
                + " --game-root " + WindowsArguments.Quote(root)
                + " --wait-launcher-pid " + Process.GetCurrentProcess().Id;
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = uninstaller;
            info.Arguments = arguments;
            info.WorkingDirectory = staging;
            // The runas verb needs shell execution, and Windows shows an elevation prompt. If the
            // user declines, Process.Start throws a Win32Exception, which ends up in the catch.
            info.UseShellExecute = true;
            info.Verb = "runas";
            info.WindowStyle = ProcessWindowStyle.Normal;
            Process process = Process.Start(info);
            if (process == null)
            {
                throw new InvalidOperationException("Windows не запустила модуль удаления Soul Chain.");
            }
            // Only this process handle is released here; the uninstaller keeps running.
            process.Dispose();
            forceClose = true;
            Close();
            return true;
        }
        catch (Exception error)
        {
            SetupLog.Write("ЛАУНЧЕР: модуль удаления не запущен: " + error);
            MessageBox.Show(
                this,
                UserError(error),
                "SOUL CHAIN - УДАЛЕНИЕ",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// The progress file has two lines. Line one is an integer percent, and line two is UTF-8 text
    /// in Base64. For example, ResetUpdateProgressFile writes "0" and the encoded preparation text.
    /// The method returns false if the file is missing or locked, has fewer than two lines, has a
    /// non-numeric percent, or has bad Base64. When it returns false, the out values carry no
    /// meaning, and percent may already hold the parsed number.
    /// </summary>
    private bool TryReadUpdateProgress(out int percent, out string detail)
    {
        percent = 0;
        detail = "";
        try
        {
            string[] lines = File.ReadAllLines(UpdateProgressPath, Encoding.UTF8);
            if (lines.Length < 2 || !int.TryParse(lines[0], out percent))
            {
                return false;
            }
            detail = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private Exception ExternalUpdaterFailure(int exitCode)
    {
        // A negative percent with some detail text means the updater wrote its own failure
        // message. That message is preferred over the generic text for the exit code.
        int writerProgress;
        string writerDetail;
        if (TryReadUpdateProgress(out writerProgress, out writerDetail)
            && writerProgress < 0
            && !string.IsNullOrWhiteSpace(writerDetail))
        {
            return new IOException(
                writerDetail + Environment.NewLine + Environment.NewLine +
                "Рабочая версия Soul Chain сохранена. Повторите обновление; если ошибка останется, пришлите журнал: " +
                SetupLog.LogPath);
        }

        string message;
        // Exit codes 2 through 7 get specific explanations, and any other code is reported by its
        // number. Both branches add the same note that the working version was kept, plus the log
        // path. The exception is returned rather than thrown, so the caller decides when to throw
        // it.
        switch (exitCode)
        {
            case 2:
                message = "Другой установщик или обновлятор Soul Chain уже работает.";
                break;
            case 3:
                message = "Старый лаунчер не завершился перед заменой файлов.";
                break;
            case 4:
                message = "Старый встроенный лаунчер не освободил файлы обновления.";
                break;
            case 5:
                message = "Steam-координатор предыдущего запуска не завершился.";
                break;
            case 6:
                message = "Обновление установлено, но новый лаунчер не удалось запустить.";
                break;
            case 7:
                message = "Лаунчер не подтвердил запуск подписанного инструмента обновления.";
                break;
            default:
                message = "Инструмент обновления завершился с кодом " + exitCode + ".";
                break;
        }
        return new IOException(
            message + Environment.NewLine + Environment.NewLine +
            "Рабочая версия Soul Chain сохранена. Повторите обновление; если ошибка останется, пришлите журнал: " +
            SetupLog.LogPath);
    }

    /// <summary>
    /// The work runs on the UI thread through BeginInvoke, so worker threads can call this method.
    /// BeginInvoke throws InvalidOperationException when the window handle no longer exists, and
    /// that exception is ignored.
    /// </summary>
    private void PublishUpdateProgress(int percent, string detail)
    {
        try
        {
            MethodInvoker publish = delegate
            {
                // The value is clamped to 0–100. 100 counts only if the detail text is terminal;
                // otherwise it is held at 99. Below 100, progress only rises. For example, if 40
                // is shown, an incoming 30 keeps 40. An incoming 100 with ordinary text shows 99.
                // An incoming 100 with "ОБНОВЛЕНИЕ УСТАНОВЛЕНО" shows 100.
                int value = Math.Max(0, Math.Min(100, percent));
                string text = detail ?? "";
                bool terminal = value >= 100
                    && IsTerminalUpdateDetail(text);
                if (value >= 100 && !terminal)
                {
                    value = 99;
                }
                updateProgress = terminal ? 100 : Math.Min(99, Math.Max(updateProgress, value));
                // Empty detail text keeps the previous message, so percent-only updates do not
                // blank the status line.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    updateDetail = text;
                }
                launcherStatus = string.IsNullOrWhiteSpace(updateDetail)
                    ? "ОБНОВЛЕНИЕ SOUL CHAIN…"
                    : updateDetail;
                Invalidate();
            };
            BeginInvoke(publish);
        }
        catch (InvalidOperationException)
        {
            // The window may already be closed when progress arrives.
        }
    }

    /// <summary>
    /// While the external updater is active, its 0–100 range is mapped onto 20–100 with integer
    /// math. For example, 0 becomes 20, 50 becomes 20 + 40 = 60, 1 becomes 20, and 100 becomes 100.
    /// </summary>
    private int MapExternalUpdaterProgress(int percent)
    {
        int localPercent = Math.Max(0, Math.Min(100, percent));
        if (!externalUpdaterProgressActive)
        {
            return localPercent;
        }

        // The updater is the authority for the whole final phase. Keep the
        // already-displayed 20% pipeline component below this range.
        return 20 + (localPercent * 80 / 100);
    }

    /// <summary>
    /// The text counts as terminal if it contains any of four phrases, matched case-insensitively:
    /// installed, restored, no updates, or already current.
    /// </summary>
    private static bool IsTerminalUpdateDetail(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return false;
        }
        return detail.IndexOf("ОБНОВЛЕНИЕ УСТАНОВЛЕНО", StringComparison.OrdinalIgnoreCase) >= 0
            || detail.IndexOf("УСТАНОВКА ВОССТАНОВЛЕНА", StringComparison.OrdinalIgnoreCase) >= 0
            || detail.IndexOf("ОБНОВЛЕНИЙ НЕТ", StringComparison.OrdinalIgnoreCase) >= 0
            || detail.IndexOf("АКТУАЛЬНАЯ ВЕРСИЯ", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Puts the progress file back to 0 with the preparation text, so an old finished or failed
    /// record is not read as the new run's state. Errors are only logged and never stop the update.
    /// </summary>
    private void ResetUpdateProgressFile()
    {
        try
        {
            string target = UpdateProgressPath;
            string parent = Path.GetDirectoryName(target);
            if (string.IsNullOrWhiteSpace(parent))
            {
                return;
            }
            Directory.CreateDirectory(parent);
            // A temporary name built from the process id and a GUID keeps the full content away
            // from the target until AtomicFile.Replace puts it in place.
            string temporary = target + ".new-start-" + Process.GetCurrentProcess().Id + "-"
                + Guid.NewGuid().ToString("N");
            string detail = Convert.ToBase64String(Encoding.UTF8.GetBytes("ПОДГОТОВКА ОБНОВЛЕНИЯ…"));
            File.WriteAllText(temporary, "0\n" + detail, new UTF8Encoding(false));
            AtomicFile.Replace(temporary, target);
        }
        catch (Exception error)
        {
            SetupLog.Write("ЛАУНЧЕР: не удалось сбросить progress-файл: " + error.Message);
        }
    }

    /// <summary>
    /// Sets the progress straight to 0 on the UI thread. This deliberately skips the only-rises
    /// rule in PublishUpdateProgress, because the bootstrap phase is over and a new phase is
    /// starting.
    /// </summary>
    private void ResetUpdateProgressAfterBootstrap()
    {
        try
        {
            MethodInvoker reset = delegate
            {
                updateProgress = 0;
                updateDetail = "ПРОДОЛЖЕНИЕ УСТАНОВКИ…";
                launcherStatus = updateDetail;
                Invalidate();
            };
            BeginInvoke(reset);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// A process with one of the four names counts only if its main module lies under the game root
    /// or under the launcher's local application data folder. Adding the separator before the
    /// prefix check stops a root such as C:\Game from matching C:\Game2\x.exe. Processes whose
    /// module path cannot be read are skipped, and every Process object is disposed.
    /// </summary>
    private bool AnyUpdateWorkerRunning()
    {
        string[] names = new string[] { "SoulchainUpdater", "SoulchainUpdateHost", "updater_survey", "survey_renvaren_program_update_host" };
        foreach (string name in names)
        {
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                try
                {
                    string path = process.MainModule.FileName;
                    if (!string.IsNullOrEmpty(path))
                    {
                        string full = Path.GetFullPath(path);
                        string localApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvaren", "Soulchain");
                        if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                            full.StartsWith(localApp.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                catch {}
                finally { process.Dispose(); }
            }
        }
        return false;
    }

    private void ShowAccountDialog(bool registerMode, string suggestedUsername = null)
    {
        // These are the defaults for when the policy request fails. Email and registration apply
        // only in the public environment.
        bool requireEmail = ReleaseEnvironment.Current == "public";
        bool showRegister = ReleaseEnvironment.Current == "public";
        bool betaEmailRequired = false;
        string prompt = "Введите разрешённую почту для создания аккаунта Soul Chain";
        try
        {
            Dictionary<string, object> policy = Request(
                "GET", "/auth/registration-policy", null, null);
            // A successful policy response always requires email, in any environment. The beta
            // access email applies only in the beta environment and only when the policy asks for
            // it.
            if (Bool(policy, "ok"))
            {
                requireEmail = true;
                showRegister = Bool(policy, "registrationEnabled");
                betaEmailRequired = ReleaseEnvironment.Current == "beta"
                    && Bool(policy, "betaEmailRequired");
                string serverPrompt = GetText(policy, "prompt", null);
                if (!string.IsNullOrWhiteSpace(serverPrompt))
                {
                    prompt = serverPrompt.Trim();
                }
            }
        }
        catch
        {
            // A legacy or unavailable endpoint must not block gameplay; the
            // form keeps its defaults.
        }

        // The callback runs when the user submits the dialog. It returns null on success and
        // returns a user-facing error message on failure, so the dialog can stay open and show
        // that message.
        AccountForm dialog = new AccountForm(
            registerMode,
            requireEmail,
            showRegister,
            betaEmailRequired,
            prompt,
            suggestedUsername,
            delegate(bool register, string username, string password, string betaEmail)
            {
                try
                {
                    Dictionary<string, object> body = new Dictionary<string, object>();
                    body["username"] = username;
                    body["password"] = password;
                    // The access email is sent only for beta registration; a normal login never
                    // includes it.
                    if (register && betaEmailRequired)
                    {
                        body["accessEmail"] = betaEmail;
                    }
                    Dictionary<string, object> result = Request(
                        "POST",
                        register ? "/auth/register" : "/auth/login",
                        body,
                        null);
                    if (!Bool(result, "ok"))
                    {
                        throw new InvalidDataException(
                            ApiError(result, "Не удалось войти в аккаунт."));
                    }
                    // The credentials and the token are stored only after the server answers ok.
                    // SaveToken receives whatever token came back, and that may be null if the
                    // field is missing.
                    sessionAccountUsername = username;
                    sessionAccountPassword = password;
                    token = GetText(result, "token", null);
                    SaveToken(token);
                    TryLoadIdentity();
                    page = "ACCOUNT";
                    Invalidate();
                    return null;
                }
                catch (Exception error)
                {
                    return UserError(error);
                }
            });

        using (dialog)
        {
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Only the missing-license exception is handled here. Any other exception from the license
    /// gate goes up to the caller, and no launch is attempted.
    /// </summary>
    private void LaunchSoulchain()
    {
        SetupLog.Write("ЛАУНЧЕР: получена команда запуска Soul Chain.");
        try
        {
            SteamLicenseGate.RequireActiveLicense(root);
        }
        catch (SteamLicenseRequiredException)
        {
            MessageBox.Show(
                this,
                "КУПИТЕ ОФИЦИАЛЬНУЮ ЛИЦЕНЗИЮ DELTARUNE В STEAM",
                "SOUL CHAIN",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }
        LaunchLicensedSoulchain();
    }

    private void LaunchLicensedSoulchain()
    {
        // With no saved token, the login dialog is shown. The launch continues only if that dialog
        // produced a token.
        if (token == null)
        {
            page = "ACCOUNT";
            ShowAccountDialog(false);
            if (token == null)
            {
                return;
            }
        }

        // If a game process is already running, the launcher attaches to it instead of starting a
        // second instance.
        Process existing = FindExistingSoulchainProcess();
        if (existing != null)
        {
            RegisterBridgeOwner(existing.Id);
            TrackGame(existing, true);
            return;
        }

        phase = LauncherPhase.Launching;
        launcherStatus = "ПРОВЕРКА СЕССИИ И КОМПОНЕНТОВ…";
        Invalidate();
        // Update paints the status text right away. The network and file work below runs on the UI
        // thread, so the form would not repaint until that work finished.
        Update();

        try
        {
            EnsureBridge();
            Dictionary<string, object> health = Request("GET", "/health", null, null);
            SetupLog.Write("ЛАУНЧЕР: локальный bridge готов, проверяется игровая сессия.");
            TryLoadIdentity();
            // "НЕТ ДАННЫХ" is the placeholder nickname, so it is treated the same as having no
            // nickname.
            if (token == null || string.IsNullOrWhiteSpace(nickname) || nickname == "НЕТ ДАННЫХ")
            {
                throw new InvalidDataException("Не удалось получить постоянный никнейм аккаунта.");
            }

            // Creator and beta roles can still launch in the public environment during
            // maintenance.
            bool privilegedTester = accountRole == "CREATOR"
                || accountRole == "BETA" || accountRole == "BETA_ALL";
            if (ReleaseEnvironment.Current == "public" && Bool(health, "maintenance") && !privilegedTester)
            {
                throw new InvalidOperationException("Сейчас проходят технические работы. Доступных публичных лобби нет. Игра не запущена.");
            }

            ArrayList combined = new ArrayList();
            string cursor = null;
            HashSet<string> cursors = new HashSet<string>(StringComparer.Ordinal);
            // Fetches up to 100 pages of 50 lobbies each and stops when nextCursor is blank. A
            // repeated cursor throws, which prevents an endless loop. If all 100 pages return
            // cursors, the loop ends and the lobbies collected so far are used.
            for (int lobbyPage = 0; lobbyPage < 100; lobbyPage++)
            {
                string path = "/account/lobbies?limit=50";
                if (!String.IsNullOrEmpty(cursor))
                {
                    path += "&cursor=" + Uri.EscapeDataString(cursor);
                }
                Dictionary<string, object> lobbyResult = Request("GET", path, null, token);
                object lobbyValue;
                if (!Bool(lobbyResult, "ok")
                    || !lobbyResult.TryGetValue("lobbies", out lobbyValue)
                    || lobbyValue == null)
                {
                    throw new InvalidDataException(ApiError(lobbyResult,
                        "Не удалось получить список лобби."));
                }
                System.Collections.IEnumerable lobbyValues = lobbyValue as System.Collections.IEnumerable;
                // A lobbies value that is a string, or that cannot be enumerated, adds nothing to
                // the list.
                if (lobbyValues != null && !(lobbyValue is string))
                {
                    foreach (object value in lobbyValues)
                    {
                        combined.Add(value);
                    }
                }
                string nextCursor = GetText(lobbyResult, "nextCursor", null);
                if (String.IsNullOrWhiteSpace(nextCursor))
                {
                    break;
                }
                if (!cursors.Add(nextCursor))
                {
                    throw new InvalidDataException("Сервер повторил курсор списка лобби.");
                }
                cursor = nextCursor;
            }
            if (combined.Count == 0)
            {
                throw new InvalidDataException("Для этого аккаунта сейчас нет доступных лобби.");
            }
            Dictionary<string, object> lobbiesPayload = new Dictionary<string, object>();
            lobbiesPayload["lobbies"] = combined;
            // The JSON and the nickname each get a trailing NUL before Base64 encoding, which
            // keeps spaces and quotes out of the arguments. For example, the nickname "Kris"
            // becomes the bytes of "Kris\0", which encode to "S3JpcwA=".
            string encodedLobbies = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(json.Serialize(lobbiesPayload) + "\0"));
            string encodedNickname = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(nickname + "\0"));
            // The component is resolved and checked by the agent before its identity file is
            // trusted.
            string runnerRoot = ResolveComponentRoot("castle-town");
            VerifyInstalledSoulchain();
            string identityPath = Path.Combine(runnerRoot, "soulchain-version.json");
            if (!File.Exists(identityPath))
            {
                throw new InvalidDataException(
                    "В установленной версии отсутствует идентификатор сборки.");
            }

            Dictionary<string, object> componentIdentity = json.DeserializeObject(
                File.ReadAllText(identityPath, Encoding.UTF8))
                as Dictionary<string, object>;
            string activeBuild = ResolveActiveGameBuild(componentIdentity);
            string networkContract = componentIdentity == null
                ? null : GetText(componentIdentity, "networkContract", null);
            if (string.IsNullOrWhiteSpace(activeBuild)
                || string.IsNullOrWhiteSpace(networkContract))
            {
                throw new InvalidDataException("Идентификатор установленной версии повреждён.");
            }

            // The request body is empty. The server echoes back the environment, build and network
            // contract. If any of these differs from the local values in an ordinal comparison,
            // the installed version is treated as outdated.
            Dictionary<string, object> launchCodeBody =
                new Dictionary<string, object>();
            Dictionary<string, object> launchCodeResult = Request(
                "POST", "/auth/launch-code", launchCodeBody, token);
            string launchCode = GetText(launchCodeResult, "launchCode", null);
            if (launchCode == null)
            {
                throw new InvalidDataException("Не удалось получить код запуска.");
            }
            if (!String.Equals(
                    GetText(launchCodeResult, "environment", null),
                    ReleaseEnvironment.Current,
                    StringComparison.Ordinal)
                || !String.Equals(
                    GetText(launchCodeResult, "activeBuild", null),
                    activeBuild,
                    StringComparison.Ordinal)
                || !String.Equals(
                    GetText(launchCodeResult, "networkContract", null),
                    networkContract,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Сервер требует последнюю версию Soul Chain. Выполните обновление в лаунчере.");
            }
            // The runner receives data.win as a relative path, which is resolved against
            // WorkingDirectory, so the file must sit in the component folder.
            string dataPath = Path.Combine(runnerRoot, "data.win");
            if (!File.Exists(dataPath))
            {
                throw new FileNotFoundException("Основной компонент Soulchain установлен не полностью.", dataPath);
            }
            string exePath = ResolveNativeRunner();
            string args = "-game data.win sigame_1 "
                + "sigame_nickname_" + encodedNickname
                + " sigame_lobbies_" + encodedLobbies
                + " sigame_region_russia";
            ProcessStartInfo info = new ProcessStartInfo(exePath);
            info.WorkingDirectory = runnerRoot;
            // Shell execution must be off for EnvironmentVariables to reach the child. The launch
            // code and build are passed through the environment rather than on the command line.
            info.UseShellExecute = false;
            info.Arguments = args;
            info.EnvironmentVariables["SteamAppId"] = "1671210";
            info.EnvironmentVariables["SOULCHAIN_ENVIRONMENT"] =
                ReleaseEnvironment.Current;
            info.EnvironmentVariables["SOULCHAIN_ACTIVE_BUILD"] = activeBuild;
            info.EnvironmentVariables["SOULCHAIN_LAUNCH_CODE"] = launchCode;
            info.EnvironmentVariables["SteamGameId"] = "1671210";
            Process process = Process.Start(info);
            if (process == null)
            {
                throw new InvalidOperationException("Игровой процесс Soulchain не запустился.");
            }
            SetupLog.Write("ЛАУНЧЕР: игровой процесс Castle Town запущен, PID "
                + process.Id + ".");
            // The bridge owner is registered with the new process id before tracking starts,
            // following the same order as the existing-process path above.
            RegisterBridgeOwner(process.Id);
            TrackGame(process, true);
        }
        catch (Exception error)
        {
            SetupLog.Write(
                "ЛАУНЧЕР: запуск не выполнен: "
                + error.GetType().Name + ": " + error.Message);
            // If the bridge owner was already registered, the phase stays Launching; otherwise the
            // launcher is blocked. The message box has no owner window.
            phase = bridgeRegistered ? LauncherPhase.Launching : LauncherPhase.Blocked;
            launcherStatus = "ЗАПУСК НЕ ВЫПОЛНЕН — ПРОВЕРЬТЕ СООБЩЕНИЕ";
            Invalidate();
            MessageBox.Show(
                UserError(error),
                "Лаунчер Soul Chain",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    // Resolve the currently installed runtime component from current.json.
    private string ResolveComponentRoot(string componentId)
    {
        // The active version and component come from current.json, which must have schema 1, a
        // version, and an entry for the component. SafePath.Under builds the path
        // versions\<version>\<componentId>, for example versions\x\castle-town. The folder counts
        // as installed only when its marker file exists.
        string pivot = Path.Combine(ReleaseEnvironment.InstallRoot(root), "current.json");
        if (!File.Exists(pivot)) throw new DirectoryNotFoundException("Не найдена активная версия Soulchain. Установите обновление.");
        UnifiedCurrentState state = JsonFile.Read<UnifiedCurrentState>(pivot);
        if (state == null || state.schema != 1 || string.IsNullOrWhiteSpace(state.version)
            || state.components == null || !state.components.ContainsKey(componentId))
        {
            throw new InvalidDataException("Карта активной версии Soulchain повреждена.");
        }
        string versions = Path.Combine(ReleaseEnvironment.InstallRoot(root), "versions");
        string dir = SafePath.Under(versions, state.version);
        string component = SafePath.Under(dir, componentId);
        string completeMarker = Path.Combine(component, ".soulchain-component.json");
        if (!File.Exists(completeMarker))
            throw new DirectoryNotFoundException("Компонент " + componentId + " не установлен полностью.");
        return component;
    }

    private string ResolveActiveReleaseVersion()
    {
        // Runs the same checks on current.json as ResolveComponentRoot, but without needing a
        // component map.
        string pivot = Path.Combine(ReleaseEnvironment.InstallRoot(root), "current.json");
        if (!File.Exists(pivot))
            throw new DirectoryNotFoundException("Не найдена активная версия Soulchain. Установите обновление.");
        UnifiedCurrentState state = JsonFile.Read<UnifiedCurrentState>(pivot);
        if (state == null || state.schema != 1 ||
            string.IsNullOrWhiteSpace(state.version))
            throw new InvalidDataException("Карта активной версии Soulchain повреждена.");
        return state.version;
    }

    private string[] ResolveDisplayedReleaseIdentity()
    {
        // Used only for display, so it never throws. It returns the pair [version, build], and the
        // build falls back to "soulchain-" plus the version. A missing or unreadable file falls
        // through to the fixed pair at the end.
        try
        {
            string pivot = Path.Combine(ReleaseEnvironment.InstallRoot(root), "current.json");
            if (File.Exists(pivot))
            {
                UnifiedCurrentState state = JsonFile.Read<UnifiedCurrentState>(pivot);
                if (state != null && state.schema == 1 &&
                    !string.IsNullOrWhiteSpace(state.version))
                {
                    string displayBuild = string.IsNullOrWhiteSpace(state.gameBuild)
                        ? "soulchain-" + state.version : state.gameBuild;
                    return new string[] { state.version, displayBuild };
                }
            }
        }
        catch (Exception error)
        {
            SetupLog.Write("ЛАУНЧЕР: не удалось прочитать активную версию для настроек: " + error.Message);
        }
        return new string[] { "0.1.0-beta.253", "soulchain-0.1.0-beta.253" };
    }

    // current.json takes precedence; the component's own identity file is
    // only used when current.json carries no game build.
    private string ResolveActiveGameBuild(Dictionary<string, object> componentIdentity)
    {
        // Unlike the resolvers above, this method does not check the schema, and a null state only
        // means there is no build. Whatever source supplies the build, it must fully match the
        // pattern. For example, "soulchain-0.1.0-beta.12" passes, while "soulchain-0.1.0-beta."
        // and "soulchain-0.1.0-beta.12-x" fail.
        string pivot = Path.Combine(ReleaseEnvironment.InstallRoot(root), "current.json");
        if (!File.Exists(pivot))
            throw new DirectoryNotFoundException("Не найдена активная версия Soulchain. Установите обновление.");
        UnifiedCurrentState state = JsonFile.Read<UnifiedCurrentState>(pivot);
        string build = state == null ? null : state.gameBuild;
        if (string.IsNullOrWhiteSpace(build) && componentIdentity != null)
            build = GetText(componentIdentity, "build", null);
        if (string.IsNullOrWhiteSpace(build) ||
            !Regex.IsMatch(build, @"^soulchain-0\.1\.0-beta\.[0-9]+$",
                RegexOptions.CultureInvariant))
            throw new InvalidDataException(
                "Идентификатор игровой сборки повреждён. Выполните восстановление Soulchain.");
        return build;
    }

    /// <summary>
    /// Asks the resident agent, over a named pipe specific to the environment, to verify the root.
    /// It makes at most three attempts, and each connect waits up to 1500 ms. The protocol is one
    /// request line and one reply line, either "OK" or "BROKEN|reason".
    /// </summary>
    private void VerifyInstalledSoulchain()
    {
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".",
                           "SoulchainAgent.v2." + ReleaseEnvironment.Current,
                           PipeDirection.InOut,
                           PipeOptions.None))
                {
                    pipe.Connect(1500);
                    // leaveOpen is true so that disposing the reader or the writer does not close
                    // the pipe while the other still uses it. The outer using block closes the
                    // pipe.
                    using (StreamReader reader = new StreamReader(
                               pipe,
                               Encoding.UTF8,
                               false,
                               2048,
                               true))
                    using (StreamWriter writer = new StreamWriter(
                               pipe,
                               new UTF8Encoding(false),
                               2048,
                               true))
                    {
                        writer.AutoFlush = true;
                        writer.WriteLine("VERIFY|" + root);
                        // A closed pipe returns null here. It becomes an empty string and is
                        // reported as an unknown reply.
                        string response = reader.ReadLine() ?? "";
                        if (response == "OK")
                        {
                            return;
                        }
                        if (response.StartsWith("BROKEN|", StringComparison.Ordinal))
                        {
                            throw new InvalidDataException(
                                response.Substring("BROKEN|".Length));
                        }
                        throw new InvalidDataException(
                            "Агент проверки вернул неизвестный ответ.");
                    }
                }
            }
            catch (InvalidDataException)
            {
                // A detected file mismatch is authoritative and must not be
                // hidden by retrying or launching the broken component.
                throw;
            }
            catch (Exception error)
            {
                // Connection or I/O failures start the resident agent and retry after 250 ms.
                // After the third failure, the last error is wrapped as the inner exception.
                last = error;
                EnsureResidentAgent();
                System.Threading.Thread.Sleep(250);
            }
        }

        throw new InvalidDataException(
            "Не удалось проверить SHA-256 установленных компонентов Soul Chain.",
            last);
    }

    private string ResolveNativeRunner()
    {
        // If the runner is missing, the runtime identity is repaired once and the file is checked
        // again before giving up.
        string candidate = Path.Combine(root, "SoulChain", "runtime", "DELTARUNE.exe");
        if (!File.Exists(candidate))
        {
            UnifiedInstallEngine.RepairRuntimeIdentity(root);
        }
        if (File.Exists(candidate))
        {
            return candidate;
        }
        throw new FileNotFoundException("Нативный runner Castle Town не найден. Запустите восстановление Soulchain.", candidate);
    }

    private void LaunchVanilla()
    {
        // Starts the unmodified executable through the shell from the game root. The launcher
        // closes only if a process object was returned.
        string path = Path.Combine(root, "DELTARUNE.vanilla.exe");
        if (!File.Exists(path))
        {
            MessageBox.Show("Оригинальный исполняемый файл DELTARUNE не найден.", "Лаунчер Soul Chain");
            return;
        }
        Process process = Process.Start(new ProcessStartInfo(path) { WorkingDirectory = root, UseShellExecute = true });
        if (process != null)
        {
            process.Dispose();
            forceClose = true;
            Close();
        }
    }

    private void TrackGame(Process game, bool followsSoulchainHandoffs)
    {
        // If reopening after the game is turned off, the launcher closes. Only the handle is
        // disposed here; the game itself keeps running.
        if (!ReadLauncherPreference("reopen_after_game", true))
        {
            game.Dispose();
            forceClose = true;
            Close();
            return;
        }

        // Hide the launcher and its tray icon while the game runs.
        Hide();
        trayIcon.Visible = false;
        int generation;
        // Each new session gets a new generation number. Exit handlers and successor searches left
        // over from an earlier session compare this number and stop themselves.
        lock (gameSessionLock)
        {
            generation = ++gameSessionGeneration;
            gameSessionProcessIds.Clear();
            gameSessionProcessIds.Add(game.Id);
            // This time is later passed as the not-before limit for the successor search. Setting
            // it two seconds earlier lets a process that started just before this call still
            // qualify.
            gameSessionStartedUtc = DateTime.UtcNow.AddSeconds(-2);
        }
        TrackGameProcess(game, followsSoulchainHandoffs, generation);
    }

    /// <summary>
    /// Registers the exit handler. Exited fires on a pool thread, so the process id is read before
    /// disposal and may stay 0 if it cannot be read.
    /// </summary>
    private void TrackGameProcess(
        Process game, bool followsSoulchainHandoffs, int generation)
    {
        game.EnableRaisingEvents = true;
        game.Exited += delegate
        {
            int exitedId = 0;
            try { exitedId = game.Id; }
            catch (InvalidOperationException) { }
            game.Dispose();
            if (!followsSoulchainHandoffs)
            {
                RestoreLauncherAfterGame(generation);
                return;
            }

            DateTime successorNotBeforeUtc;
            // If the generation has changed, a newer session owns the tracking, so this exit is
            // ignored.
            lock (gameSessionLock)
            {
                if (generation != gameSessionGeneration)
                {
                    return;
                }
                successorNotBeforeUtc = gameSessionStartedUtc;
            }
            // The search runs on a background task so it does not block the exit callback. A
            // successor found there is added on the UI thread, where the generation is checked
            // again, and then tracked with this same generation. That chain continues until no
            // successor appears.
            Task.Run(delegate
            {
                Process successor = WaitForSoulchainSuccessor(
                    exitedId, generation, successorNotBeforeUtc);
                if (successor != null)
                {
                    try
                    {
                        MethodInvoker invoke = delegate
                        {
                            lock (gameSessionLock)
                            {
                                if (generation != gameSessionGeneration)
                                {
                                    successor.Dispose();
                                    return;
                                }
                                gameSessionProcessIds.Add(successor.Id);
                            }
                            TrackGameProcess(successor, true, generation);
                        };
                        BeginInvoke(invoke);
                    }
                    catch (InvalidOperationException)
                    {
                        // If the form can no longer accept BeginInvoke, the successor handle is
                        // released and left untracked.
                        successor.Dispose();
                    }
                }
                else
                {
                    RestoreLauncherAfterGame(generation);
                }
            });
        };
    }

    /// <summary>
    /// Polls every 100 ms for up to 8 seconds, which is about 80 checks. It returns null as soon as
    /// a newer session starts or time runs out. It returns the first session process found that is
    /// not the exited id.
    /// </summary>
    private Process WaitForSoulchainSuccessor(
        int exitedId, int generation, DateTime notBeforeUtc)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            lock (gameSessionLock)
            {
                if (generation != gameSessionGeneration)
                {
                    return null;
                }
            }
            Process candidate = FindSoulchainSessionProcess(exitedId, notBeforeUtc);
            if (candidate != null)
            {
                return candidate;
            }
            System.Threading.Thread.Sleep(100);
        }
        return null;
    }
}
