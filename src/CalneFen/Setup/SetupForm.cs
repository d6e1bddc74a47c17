/*
 * Runs the install on a pool thread and sends progress and the outcome back to the window through
 * BeginInvoke. Either the button or, with AutoInstall, the form's first showing calls
 * BeginInstall. Its worker validates the game folder, runs UnifiedInstallEngine, starts the
 * installed launcher and passes any exception to Finish. While the running flag is set, the window
 * refuses to close. On failure Finish either restarts elevated with the same options or shows the
 * error and offers a retry.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace CalneFen.Setup {
 // The installer window: installs the release into the game folder, then starts the installed launcher.
 // updaterMode: started as the launcher's updater (--updater-ui); an elevated restart keeps that mode.
 internal sealed class SetupForm : Form {
  private readonly bool updaterMode;
  private readonly SetupOptions options;
  private readonly Label detail;
  private readonly ProgressBar progress;
  private readonly Button action;
  /// <summary>
  /// Set in BeginInstall and cleared only inside Finish's UI callback, so FormClosing cancels for
  /// the whole install.
  /// </summary>
  private bool running;

  public SetupForm(bool updaterMode, SetupOptions options) {
   this.updaterMode = updaterMode;
   this.options = options;
   Text = updaterMode ? "SOUL CHAIN - ОБНОВЛЕНИЕ" : "SOUL CHAIN - УСТАНОВКА";
   ClientSize = new System.Drawing.Size(620, 270);
   StartPosition = FormStartPosition.CenterScreen;
   FormBorderStyle = FormBorderStyle.FixedDialog;
   MaximizeBox = false;
   MinimizeBox = false;
   BackColor = System.Drawing.Color.FromArgb(25, 28, 33);
   ForeColor = System.Drawing.Color.White;
   var folder = new Label();
   folder.SetBounds(28, 20, 564, 22);
   folder.Font = new System.Drawing.Font("Segoe UI", 9F);
   folder.Text = "ПАПКА DELTARUNE: " + options.GameRoot;
   detail = new Label();
   detail.SetBounds(28, 50, 564, 110);
   detail.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
   detail.Text = "ГОТОВО К УСТАНОВКЕ SOUL CHAIN";
   progress = new ProgressBar();
   progress.SetBounds(28, 170, 564, 28);
   progress.Minimum = 0;
   progress.Maximum = 100;
   action = new Button();
   action.SetBounds(412, 214, 180, 36);
   action.Text = "УСТАНОВИТЬ";
   action.Click += (sender, e) => BeginInstall();
   Controls.Add(folder);
   Controls.Add(detail);
   Controls.Add(progress);
   Controls.Add(action);
   Shown += (sender, e) => { if(options.AutoInstall) BeginInstall(); };
   FormClosing += (sender, e) => { if(running) e.Cancel = true; };
  }

  private void BeginInstall() {
   running = true;
   // The disabled button keeps a second click from queuing another install; only a failure
   // re-enables it.
   action.Enabled = false;
   progress.Value = 0;
   detail.Text = "УСТАНОВКА SOUL CHAIN…";
   ThreadPool.QueueUserWorkItem(delegate(object state) {
    try {
     string root = SafePath.ValidateGameRoot(options.GameRoot, true);
     new UnifiedInstallEngine(root, options.ManifestSource, ReportProgress, options.AllowUnsignedLocalManifest,
      true, false, options.ExpectedManifestSha256).Install();
     ReportProgress(100, "ЗАПУСК ЛАУНЧЕРА SOUL CHAIN…");
     // Launchers are stopped only when RelaunchLauncher is set, and this happens before Launch
     // starts the new one.
     if(options.RelaunchLauncher) LauncherUpdateHandoff.StopOwnedLaunchers(root, 0);
     LauncherUpdateHandoff.Launch(root, options.LaunchAfterUpdate);
     SetupLog.Write("УСТАНОВЩИК: установка завершена, лаунчер запущен.");
     Finish(null);
    } catch(Exception error) {
     SetupLog.Write("ERROR " + error);
     Finish(error);
    }
   });
  }

  private void Finish(Exception error) {
   try {
    BeginInvoke(new MethodInvoker(delegate() {
     running = false;
     if(error == null) { Close(); return; }
     // An access error without admin rights closes this window if Relaunch reports success. If
     // Relaunch returns false, the error is shown here instead.
     if(error is UnauthorizedAccessException && !Elevation.IsAdministrator() &&
      Elevation.Relaunch(options.GameRoot, options.ManifestSource, options.AllowUnsignedLocalManifest,
       updaterMode, options.RelaunchLauncher, options.ExpectedManifestSha256, options.LaunchAfterUpdate)) { Close(); return; }
     detail.Text = SetupError.Describe(error);
     action.Text = "ПОВТОРИТЬ";
     action.Enabled = true;
     MessageBox.Show(this, SetupError.ForDialog(error), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }));
   } catch(InvalidOperationException) {
   }
  }

  private void ReportProgress(int percent, string text) {
   try {
    BeginInvoke(new MethodInvoker(delegate() {
     // ProgressBar.Value throws outside 0..100, so values are clamped: 120 becomes 100 and -5
     // becomes 0.
     progress.Value = Math.Max(0, Math.Min(100, percent));
     detail.Text = String.IsNullOrWhiteSpace(text) ? "УСТАНОВКА SOUL CHAIN…" : text;
    }));
   } catch(InvalidOperationException) {
   }
  }
 }
}
