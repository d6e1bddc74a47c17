/*
 * Drives the setup window against a local release whose castle-town zip is corrupted. The first
 * install must fail with one dialog and a retry button. After the zip is restored, the retry
 * installs the release and starts the installed launcher. The running launcher is then found
 * through /proc command lines and ended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalneFen.Setup;
using Xunit;

public class SetupFormTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own fake game root.
    /// </summary>
    private readonly string root = TestSupport.FakeGameRoot();

    public SetupFormTests() { AppPaths.TestLocalDataRoot = TestSupport.NewDirectory("data"); }

    public void Dispose() { AppPaths.TestLocalDataRoot = null; }

    [Fact]
    public void TheWindowReportsABrokenPackageThenRetriesInstallsAndStartsTheInstalledLauncher()
    {
        var release = TestRelease.Build(1, "castle-town");
        string zip = Directory.GetFiles(release.Folder, "castle-town-*.zip").Single();
        SetupOptions options = CommandLine.Parse(new[] { "--game-path", root, "--manifest", release.ManifestPath, "--allow-local-manifest" });
        int dialogs = 0;
        TestSupport.OnUiThread(() => new SetupForm(false, options), form =>
        {
            var action = TestSupport.Get<Button>(form, "action");
            // A WinForms timer on the UI thread closes and counts every other visible form, so
            // dialogs do not block the run.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form open = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                if (open != null) { dialogs++; open.Close(); }
            };
            timer.Start();
            action.PerformClick();
            Assert.True(TestSupport.WaitUntil(() => action.Enabled, 60000));
            Assert.Equal(1, dialogs);
            Assert.Equal("ПОВТОРИТЬ", action.Text);
            Assert.StartsWith("Полученный файл релиза не прошёл проверку безопасности.", TestSupport.Get<Label>(form, "detail").Text);
            // No current.json means the failed attempt left nothing marked as installed.
            Assert.False(File.Exists(Path.Combine(ReleaseEnvironment.InstallRoot(root), "current.json")));

            byte[] bytes = File.ReadAllBytes(zip);
            // XOR with 0xff again restores the byte that TestRelease changed, so the zip matches
            // its manifest hash for the retry.
            bytes[bytes.Length - 1] ^= 0xff;
            File.WriteAllBytes(zip, bytes);
            action.PerformClick(); // the window closes itself once the launcher is started
        });
        string launcher = LauncherUpdateHandoff.InstalledLauncher(root);
        Assert.Equal(release.GameBuild, JsonFile.Read<UnifiedCurrentState>(Path.Combine(ReleaseEnvironment.InstallRoot(root), "current.json")).gameBuild);
        Assert.Equal(1, dialogs);

        // The installed launcher stops at the licence gate with a message box: end it.
        var started = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(id => id.All(char.IsDigit))
            .Where(id => { try { return File.ReadAllText("/proc/" + id + "/cmdline").Contains(launcher); } catch (IOException) { return false; } })
            .Select(id => Process.GetProcessById(int.Parse(id))).ToList();
        // Kills every matching process before asserting there was exactly one, so none is left
        // running if the assertion fails.
        foreach (Process process in started) { process.Kill(); process.WaitForExit(); }
        Assert.Single(started);
    }
}
