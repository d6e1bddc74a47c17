/*
 * Runs update checks and update installs on thread-pool workers, with updateStateLock guarding the
 * flags that keep a check and an install from overlapping. BeginUpdateCheck fetches the manifest
 * through the bridge, rejects a reply whose controlToken differs from bridgeControlToken, and
 * passes the outcome to FinishUpdateCheck on the UI thread through BeginInvoke. An available
 * update leads straight into BeginExternalUpdate, which a bridge request file and a repair also
 * enter. It runs a hash-checked copy of this executable from a staging folder, waits for it,
 * deletes the folder and reports through FinishExternalUpdate. An actionAfterUpdateCheck value of
 * 1 means the game is launched once the check or update ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CalneFen.Setup;

internal sealed partial class SoulchainLauncherForm : Form
{
    // The bridge serves the release manifest only once its signature holds and says whether it is newer than this installation.
    private void BeginUpdateCheck(bool interactive, int actionAfter = 0)
    {
        // A call made while a check or install is running returns without touching the stored
        // action, so an earlier request to launch afterwards is kept.
        lock (updateStateLock)
        {
            if (updateCheckRunning || updateInstallRunning) return;
            updateCheckRunning = true;
            actionAfterUpdateCheck = actionAfter;
        }
        // Phase and status change before the worker is queued, so the next paint already shows the
        // check and ClickTarget ignores the launch button.
        phase = LauncherPhase.CheckingUpdate;
        launcherStatus = "ПРОВЕРКА ОБНОВЛЕНИЙ…";
        Invalidate();
        ThreadPool.QueueUserWorkItem(_ => {
            bool available = false;
            Exception failure = null;
            try
            {
                EnsureBridge();
                Dictionary<string, object> manifest = BridgeCall("GET", "/bridge-updater/manifest", 20000);
                // A reply carrying another control token counts as a failed check, so no update is
                // started from a manifest served by a different bridge instance.
                if (GetText(manifest, "controlToken", null) != bridgeControlToken)
                    throw new InvalidDataException("Ответ о версии пришёл не от службы подключения этого лаунчера. Перезапустите лаунчер.");
                available = Bool(manifest, "updateAvailable");
            }
            catch (Exception ex)
            {
                // Any failure leaves available false, so a failed check never starts an update;
                // the exception is kept only to word the status and the interactive message.
                failure = ex;
                SetupLog.Write("ЛАУНЧЕР: проверка обновлений не выполнена: " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                // BeginInvoke throws InvalidOperationException once the window handle is gone, as
                // after the form has closed; the result is then dropped.
                BeginInvoke((MethodInvoker)(() => FinishUpdateCheck(interactive, available, failure)));
            }
            catch (InvalidOperationException)
            {
            }
        });
    }

    private void FinishUpdateCheck(bool interactive, bool available, Exception failure)
    {
        int actionAfter;
        lock (updateStateLock)
        {
            // Cleared before BeginExternalUpdate is called below, which returns at once while
            // updateCheckRunning is still true.
            updateCheckRunning = false;
            updateAvailable = available;
            actionAfter = actionAfterUpdateCheck;
            // When an update is available the pending action is kept, so BeginExternalUpdate reads
            // it and passes --launch-after-update instead of launching here.
            if (!available) actionAfterUpdateCheck = 0;
        }
        if (available)
        {
            // Moves straight to installing with the default manifest URL and no expected hash; the
            // updating status replaces the check status, and no message is shown even for an
            // interactive check.
            BeginExternalUpdate(ReleaseEnvironment.ManifestUrl, null, false);
            return;
        }
        // Without a registered bridge the launcher goes to Offline rather than Ready after the
        // check.
        phase = bridgeRegistered ? LauncherPhase.Ready : LauncherPhase.Offline;
        launcherStatus = failure == null ? "ГОТОВО К ЗАПУСКУ" : "ПРОВЕРКА ОБНОВЛЕНИЙ НЕ ВЫПОЛНЕНА";
        Invalidate();
        if (interactive)
            MessageBox.Show(failure == null ? "ОБНОВЛЕНИЙ НЕТ. Установлена актуальная версия Soul Chain." : UserError(failure),
                "SOUL CHAIN - ОБНОВЛЕНИЕ", MessageBoxButtons.OK, failure == null ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        // Action 1 launches the game only when no update was found, which includes a failed check.
        if (actionAfter == 1) LaunchSoulchain();
    }

    // A copy of this program in a staging folder installs the release as its own process and writes launcher-update.progress;
    // on success it closes this launcher (EXIT_FOR_UPDATE) and starts the installed one.
    private void BeginExternalUpdate(string manifestUrl, string manifestSha256, bool repair)
    {
        bool launchAfterUpdate;
        lock (updateStateLock)
        {
            if (updateInstallRunning || updateCheckRunning) return;
            updateInstallRunning = true;
            // The pending launch request is taken and cleared in one step, so it cannot fire a
            // second time after this install.
            launchAfterUpdate = actionAfterUpdateCheck == 1;
            actionAfterUpdateCheck = 0;
        }
        // The progress file is reset before the Updating phase begins, so the bar starts at 0 and
        // not at a previous run's value.
        ResetUpdateProgressFile();
        phase = LauncherPhase.Updating;
        updateProgress = 0;
        updateDetail = "";
        launcherStatus = repair ? "ВОССТАНОВЛЕНИЕ SOUL CHAIN…" : "ОБНОВЛЕНИЕ SOUL CHAIN…";
        Invalidate();
        ThreadPool.QueueUserWorkItem(_ => {
            Exception failure = null;
            string staging = null;
            try
            {
                // A known bootstrap process gets up to 15 seconds to exit first; GetProcessById
                // throws ArgumentException when no process has that id, which is taken as already
                // exited and skips the bootstrap progress reset.
                if (bootstrapProcessId > 0)
                {
                    try
                    {
                        using (Process bootstrap = Process.GetProcessById(bootstrapProcessId))
                            bootstrap.WaitForExit(15000);
                        ResetUpdateProgressAfterBootstrap();
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                // Another update worker already running is reported as the same failure as updater
                // exit code 2.
                if (AnyUpdateWorkerRunning()) throw ExternalUpdaterFailure(2);
                string program = typeof(SoulchainLauncherForm).Assembly.Location;
                staging = AppPaths.CreateStagingDirectory();
                string updater = Path.Combine(staging, "SoulchainUpdater.exe");
                // The updater is this launcher's own executable copied into a fresh staging
                // folder; overwrite is false, so an existing file there fails the install rather
                // than being replaced.
                File.Copy(program, updater, false);
                if (!Hashing.EqualsHex(Hashing.Sha256(program), Hashing.Sha256(updater)))
                    throw new InvalidDataException("Не совпала контрольная сумма модуля обновления.");
                var info = new ProcessStartInfo();
                info.FileName = updater;
                // Paths are quoted because they may hold spaces; the manifest hash is added only
                // when given, and the current process id lets the updater wait for this launcher
                // to exit.
                info.Arguments = "--environment " + ReleaseEnvironment.Current
                    + " --quiet --game-path " + WindowsArguments.Quote(root)
                    + " --progress-file " + WindowsArguments.Quote(UpdateProgressPath)
                    + " --manifest " + WindowsArguments.Quote(manifestUrl)
                    + (string.IsNullOrWhiteSpace(manifestSha256) ? "" : " --manifest-sha256 " + manifestSha256)
                    + (launchAfterUpdate ? " --launch-after-update" : "")
                    + " --relaunch-launcher --wait-launcher-pid " + Process.GetCurrentProcess().Id;
                info.WorkingDirectory = staging;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                externalUpdaterProgressActive = true;
                using (Process process = Process.Start(info))
                {
                    if (process == null) throw new InvalidOperationException("Windows не запустила инструмент обновления Soul Chain.");
                    SetupLog.Write("ЛАУНЧЕР: инструмент обновления запущен, PID " + process.Id + ".");
                    // The worker blocks here for the whole install; a non-zero exit code becomes
                    // the failure reported to the user.
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw ExternalUpdaterFailure(process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                failure = ex;
                SetupLog.Write("ЛАУНЧЕР: обновление не выполнено: " + ex.GetType().Name + ": " + ex.Message);
            }
            externalUpdaterProgressActive = false;
            if (staging != null)
            {
                // Staging is removed on success and failure alike; a folder that is locked or
                // denied is left in place without a report.
                try { Directory.Delete(staging, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            try
            {
                BeginInvoke((MethodInvoker)(() => FinishExternalUpdate(repair, failure)));
            }
            catch (InvalidOperationException)
            {
            }
        });
    }

    private void FinishExternalUpdate(bool repair, Exception failure)
    {
        lock (updateStateLock)
        {
            updateInstallRunning = false;
            // A failed install leaves updateAvailable as it was, so the update still counts as
            // pending.
            if (failure == null) updateAvailable = false;
        }
        phase = bridgeRegistered ? LauncherPhase.Ready : LauncherPhase.Offline;
        if (failure == null)
        {
            PublishUpdateProgress(100, repair ? "УСТАНОВКА ВОССТАНОВЛЕНА" : "ОБНОВЛЕНИЕ УСТАНОВЛЕНО");
            return;
        }
        // Queued behind the progress that the last animation tick may still have queued.
        BeginInvoke((MethodInvoker)(() => {
            launcherStatus = repair ? "ВОССТАНОВЛЕНИЕ НЕ ВЫПОЛНЕНО" : "ОБНОВЛЕНИЕ НЕ ВЫПОЛНЕНО";
            Invalidate();
            MessageBox.Show(UserError(failure), repair ? "SOUL CHAIN - ВОССТАНОВЛЕНИЕ" : "SOUL CHAIN - ОБНОВЛЕНИЕ",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }));
    }

    // /bridge-updater/start leaves a request in the mailbox; it is taken once the launcher is up and no check runs.
    private void ConsumeExternalUpdateRequest()
    {
        // While the launcher is starting or checking, the request file stays in place for a later
        // call.
        if (phase == LauncherPhase.Starting || phase == LauncherPhase.CheckingUpdate || !File.Exists(UpdateRequestPath)) return;
        try
        {
            // Deleting the file claims the request; if deletion fails it stays for the next call,
            // and if an install is already running, BeginExternalUpdate returns without starting
            // another.
            File.Delete(UpdateRequestPath);
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        SetupLog.Write("ЛАУНЧЕР: bridge передал запрос на обновление.");
        BeginExternalUpdate(ReleaseEnvironment.ManifestUrl, null, false);
    }

    private void BeginRepairInstallation()
    {
        SetupLog.Write("ЛАУНЧЕР: запрошено восстановление Soul Chain.");
        // Repair takes the same install path; here the flag only changes the status text, the
        // message titles and the final progress text.
        BeginExternalUpdate(ReleaseEnvironment.ManifestUrl, null, true);
    }

    // EXIT_FOR_UPDATE: the updater has verified and installed the release and replaces this launcher.
    internal void ExitForVerifiedUpdate()
    {
        SetupLog.Write("ЛАУНЧЕР: инструмент обновления закрывает лаунчер для замены файлов.");
        // forceClose makes OnFormClosing let this close through instead of hiding the window to
        // the tray.
        forceClose = true;
        Close();
    }
}
