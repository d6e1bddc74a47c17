/*
 * Exercises the launcher's update paths on a root marked as having 0.1.0-beta.291 installed: a
 * staged target at startup, repair, an update started through the bridge, explicit and silent
 * checks, and the updater's progress file. Updater processes started for the root are ended
 * through /proc by EndUpdaters. Message boxes are captured by a UI-thread timer in CloseMessages
 * so their text can be checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CalneFen.Setup;
using Xunit;

// Update check, the out-of-process updater, repair and EXIT_FOR_UPDATE, behind the licence gate.
public class UpdateTests
{
    /// <summary>
    /// Text that the failed-updater messages in these tests must contain.
    /// </summary>
    private const string Kept = "Рабочая версия Soul Chain сохранена.";

    // The updater run here ends in a refusal: nothing signs a release for the maker's key, and a local manifest needs --allow-local-manifest.
    [Fact]
    public void StagedTargetRepairAndBridgeStartRunTheUpdaterThatKeepsTheVersionAndExitForUpdateClosesTheLauncher()
    {
        Assert.NotNull(TestSupport.Gateway);
        string root = InstalledRoot(), current = File.ReadAllText(CurrentJson(root));
        string staged = Path.Combine(TestSupport.NewDirectory("staged"), "latest.json");
        File.WriteAllText(staged, "{}");
        // The staged target points at a small "{}" file with its own sha256 and a version above
        // the installed 291. On open the launcher runs the updater for it, and that run is
        // expected to fail with exactly one message.
        StagedTargetStore.Write(root, new ReleaseStagedTarget { version = "0.1.0-beta.292", url = staged, sha256 = Hashing.Sha256(staged) });
        SoulchainLauncherForm form = null;
        List<string> messages = null;
        // The form runs on its own STA thread, unlike WithLauncher, so that StopOwnedLaunchers can
        // close it and the thread's end can be checked with Join.
        var ui = new Thread(() =>
        {
            form = new SoulchainLauncherForm(new[] { "--game-root", root });
            // CloseMessages is started from Shown so its timer runs on the UI thread, where the
            // message boxes open.
            form.Shown += delegate { messages = CloseMessages(); };
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            Assert.True(TestSupport.WaitUntil(() => form != null && Status(form) == "ОБНОВЛЕНИЕ НЕ ВЫПОЛНЕНО" && messages.Count == 1, 60000));
            Assert.StartsWith("Локальный манифест разрешён только в режиме локальной проверки.", messages[0]);
            Assert.Contains(Kept, messages[0]);

            form.Invoke((MethodInvoker)(() => TestSupport.Call(form, "BeginRepairInstallation")));
            Assert.Equal("Updating", Phase(form));
            // Status and progress at 20 or more show the updater reached the manifest check;
            // killing it then makes it end with an exit code that the second message words.
            Assert.True(TestSupport.WaitUntil(() => Status(form) == "ПРОВЕРКА МАНИФЕСТА РЕЛИЗА…" && TestSupport.Get<int>(form, "updateProgress") >= 20, 30000));
            EndUpdaters(root);
            Assert.True(TestSupport.WaitUntil(() => Status(form) == "ВОССТАНОВЛЕНИЕ НЕ ВЫПОЛНЕНО" && messages.Count == 2, 30000));
            Assert.StartsWith("Инструмент обновления завершился с кодом", messages[1]);
            Assert.Equal(current, File.ReadAllText(CurrentJson(root)));

            TestSupport.Call(typeof(SoulchainLauncherProgram), "StartActivationServer", form);
            SurveyOnlineBridge.StartHosted(root); // the in-process bridge may have been started for another test's root
            // The POST to the local API carries the form's bridge control token; a 200 answer and
            // the manifest-check status show the bridge started the updater again.
            var start = (HttpWebRequest)WebRequest.Create(ReleaseEnvironment.LocalApi + "/bridge-updater/start?token=" + TestSupport.Get<string>(form, "bridgeControlToken"));
            start.Method = "POST";
            start.ContentLength = 0;
            using (var response = (HttpWebResponse)start.GetResponse()) Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(TestSupport.WaitUntil(() => Status(form) == "ПРОВЕРКА МАНИФЕСТА РЕЛИЗА…", 30000));
            // Stopping the launchers owned for this root must close the form, ending
            // Application.Run so that Join returns within 15 seconds.
            LauncherUpdateHandoff.StopOwnedLaunchers(root, 0);
            Assert.True(ui.Join(15000));
        }
        finally
        {
            EndUpdaters(root);
            // If the thread is still running, forceClose makes Close end the window instead of
            // sending it to the tray.
            if (ui.IsAlive) form.Invoke((MethodInvoker)(() => { TestSupport.Set(form, "forceClose", true); form.Close(); }));
            // Lets the activation server see the closed window and give the pipe back.
            try { using (var pipe = new NamedPipeClientStream(".", "SoulchainLauncher.v2", PipeDirection.Out)) pipe.Connect(1000); }
            catch (TimeoutException) { }
            catch (IOException) { }
        }
    }

    [Fact]
    public void CheckWordsTheRefusedManifestOnceOnlyWhenAskedAndAnUpdateGoesToTheUpdater()
    {
        string shared = TestSupport.Gateway;
        int port = TestSupport.FreePort();
        string manifest = Path.Combine(TestSupport.NewDirectory("manifest"), "latest.json");
        File.WriteAllText(manifest, "{\"schema\":1,\"product\":\"soulchain\",\"environment\":\"public\",\"version\":\"0.1.0-beta.292\"}");
        int server = TestSupport.StartStandIn(port, "--manifest \"" + manifest + "\"");
        Environment.SetEnvironmentVariable("SOULCHAIN_GATEWAY", "127.0.0.1:" + port);
        try
        {
            WithLauncher((form, root) =>
            {
                List<string> messages = CloseMessages();
                // An explicit check (true) must show exactly one message; the repeated silent
                // check (false) must only set the status.
                TestSupport.Call(form, "BeginUpdateCheck", true, 0);
                Assert.True(TestSupport.WaitUntil(() => Status(form) == "ПРОВЕРКА ОБНОВЛЕНИЙ НЕ ВЫПОЛНЕНА" && messages.Count > 0, 30000));
                Assert.Equal(new[] { "Не удалось связаться с российским сервером Soulchain. Проверьте интернет-соединение и повторите попытку." }, messages);
                TestSupport.Set(form, "launcherStatus", "");
                TestSupport.Call(form, "BeginUpdateCheck", false, 0);
                Assert.True(TestSupport.WaitUntil(() => Status(form) == "ПРОВЕРКА ОБНОВЛЕНИЙ НЕ ВЫПОЛНЕНА", 30000));
                // Pumps messages for half a second so that a late message box from the silent
                // check would be caught before Assert.Single.
                TestSupport.WaitUntil(() => false, 500);
                Assert.Single(messages);
                Assert.Equal("Ready", Phase(form));

                // Calling FinishUpdateCheck directly: the first call words an up-to-date result,
                // and the second switches to Updating and starts an updater, which is ended
                // afterwards.
                TestSupport.Call(form, "FinishUpdateCheck", true, false, null);
                Assert.StartsWith("ОБНОВЛЕНИЙ НЕТ", messages[1]);
                TestSupport.Call(form, "FinishUpdateCheck", false, true, null);
                Assert.Equal("Updating", Phase(form));
                Assert.True(TestSupport.WaitUntil(() => Status(form) == "ПРОВЕРКА МАНИФЕСТА РЕЛИЗА…", 30000));
                EndUpdaters(root);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("SOULCHAIN_GATEWAY", shared);
            try { using (Process process = Process.GetProcessById(server)) process.Kill(); } catch (ArgumentException) { }
        }
    }

    [Fact]
    public void UpdaterProgressIsShownAboveThePreparationAndItsExitCodeIsWorded()
    {
        WithLauncher((form, root) =>
        {
            string progress = (string)TestSupport.Call(form, "get_UpdateProgressPath");
            TestSupport.Call(form, "ResetUpdateProgressFile");
            // Progress lines are written as "percent|text" to a file holding the percent, a
            // newline and the Base64 of the UTF-8 text, e.g. "50|X" becomes "50\nWA==".
            Action<string> write = line => File.WriteAllText(progress, line.Split('|')[0] + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(line.Split('|')[1])));
            Func<int> percent = () => TestSupport.Get<int>(form, "updateProgress");
            write("50|ЗАГРУЗКА КОМПОНЕНТА CASTLE-TOWN…");
            // With the external progress flag set and the phase forced to Updating, the form maps
            // the updater's percent: 50 shows as 60, 100 with the preparation text as 99, and 100
            // with the final text as 100.
            TestSupport.Set(form, "externalUpdaterProgressActive", true);
            TestSupport.Set(form, "phase", Enum.Parse(TestSupport.Get<object>(form, "phase").GetType(), "Updating"));
            Assert.True(TestSupport.WaitUntil(() => percent() == 60 && Status(form) == "ЗАГРУЗКА КОМПОНЕНТА CASTLE-TOWN…"));
            write("100|ПОДГОТОВКА ЗАПУСКА…");
            Assert.True(TestSupport.WaitUntil(() => Status(form) == "ПОДГОТОВКА ЗАПУСКА…"));
            Assert.Equal(99, percent());
            write("100|ОБНОВЛЕНИЕ УСТАНОВЛЕНО");
            Assert.True(TestSupport.WaitUntil(() => percent() == 100));
            TestSupport.Set(form, "externalUpdaterProgressActive", false);
            Assert.Equal(100, TestSupport.Call(form, "MapExternalUpdaterProgress", 100));
            TestSupport.Set(form, "phase", Enum.Parse(TestSupport.Get<object>(form, "phase").GetType(), "Ready"));

            TestSupport.Call(form, "ResetUpdateProgressFile");
            // With the progress file reset, exit code 3 gets a fixed wording about the old
            // launcher not ending before the files are replaced.
            string exited = ((Exception)TestSupport.Call(form, "ExternalUpdaterFailure", 3)).Message;
            Assert.StartsWith("Старый лаунчер не завершился перед заменой файлов.", exited);
            Assert.Contains(Kept, exited);
            // With a refusal text in the file (percent -1), exit code 1 is worded with that text
            // first; both messages include Kept.
            write("-1|Манифест релиза не имеет обязательной цифровой подписи.");
            string refused = ((Exception)TestSupport.Call(form, "ExternalUpdaterFailure", 1)).Message;
            Assert.StartsWith("Манифест релиза не имеет обязательной цифровой подписи.", refused);
            Assert.Contains(Kept, refused);
        });
    }

    /// <summary>
    /// Builds a fake root marked as having 0.1.0-beta.291 installed with no components, and turns
    /// background updates off in launcher.ini.
    /// </summary>
    private static string InstalledRoot()
    {
        string root = TestSupport.FakeGameRoot();
        Directory.CreateDirectory(Path.GetDirectoryName(CurrentJson(root)));
        File.WriteAllText(CurrentJson(root), "{\"schema\":1,\"version\":\"0.1.0-beta.291\",\"components\":{}}");
        Directory.CreateDirectory(ReleaseEnvironment.UserDataRoot);
        File.WriteAllText(Path.Combine(ReleaseEnvironment.UserDataRoot, "launcher.ini"), "background_updates=False\n");
        return root;
    }

    private static string CurrentJson(string root)
    {
        return Path.Combine(root, "SoulChain", "environments", "public", "current.json");
    }

    private static void WithLauncher(Action<Form, string> drive)
    {
        string root = InstalledRoot();
        TestSupport.OnUiThread(() => new SoulchainLauncherForm(new[] { "--game-root", root }), form =>
        {
            Assert.True(TestSupport.WaitUntil(() => Phase(form) == "Ready", 30000));
            drive(form, root);
        });
    }

    // Ends the updaters started for this root (under Mono they run as mono-sgen; their arguments name the root).
    private static void EndUpdaters(string root)
    {
        // Processes whose cmdline cannot be read are skipped, and non-numeric /proc entries fail
        // TryParse; only processes naming both SoulchainUpdater.exe and this root are killed.
        foreach (string process in Directory.GetDirectories("/proc"))
        {
            int pid;
            string arguments;
            try { arguments = File.ReadAllText(Path.Combine(process, "cmdline")); }
            catch (Exception) { continue; }
            if (int.TryParse(Path.GetFileName(process), out pid) && arguments.Contains("SoulchainUpdater.exe") && arguments.Contains(root))
                try { using (Process updater = Process.GetProcessById(pid)) updater.Kill(); } catch (Exception) { }
        }
    }

    private static string Phase(Form form) { return TestSupport.Get<object>(form, "phase").ToString(); }

    private static string Status(Form form) { return TestSupport.Get<string>(form, "launcherStatus"); }

    // Closes every message box the launcher opens (on the calling UI thread) and keeps its text (Mono: msgbox_text).
    private static List<string> CloseMessages()
    {
        // The returned list fills as boxes appear, so callers poll its Count. seen keeps a box
        // from being recorded twice if it is still visible on a later tick. Only forms with a
        // msgbox_text field are treated as message boxes.
        var texts = new List<string>();
        var seen = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (text == null || !open.Visible || !seen.Add(open)) continue;
                texts.Add((string)text.GetValue(open));
                open.Close();
            }
        };
        timer.Start();
        return texts;
    }
}
