/*
 * Drives the real launcher form, its account dialogs and the bridge program against a local game
 * server. WithLauncher builds a fake game root with an installed-version state, creates the
 * launcher on the UI thread and waits for its Ready phase before running the test body. Modal
 * dialogs block the calls that open them, so Answer queues steps beforehand. A UI timer then hands
 * each visible dialog to the next step, and that step uses Fill, Change, Message, Error or Close.
 * Raw speaks plain HTTP over TCP so that Host headers and status lines can be checked exactly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CalneFen.Setup;
using Xunit;

// Launcher start, account and the bridge program against the stand-in game server (stubs/GameServer/start.sh).
public class BridgeTests
{
    /// <summary>
    /// Takes the name of the output folder's parent as the build configuration, so the bridge
    /// executable is looked up in the same configuration at 196.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

    [Fact]
    public void LauncherComesUpReadyOnlineRefusesBetaAndGoesOfflineWithTheServer()
    {
        // Keeps the shared gateway address so it can be restored at 140 for the tests that follow.
        string shared = TestSupport.Gateway;
        int port = TestSupport.FreePort();
        string manifest = Path.Combine(TestSupport.NewDirectory("manifest"), "latest.json");
        // The manifest offers beta.292, newer than the beta.291 that WithLauncher writes, and
        // carries no signature.
        File.WriteAllText(manifest, "{\"schema\":1,\"product\":\"soulchain\",\"environment\":\"public\",\"version\":\"0.1.0-beta.292\",\"notes\":[\"Новое\"]}");
        int server = TestSupport.StartStandIn(port, "--manifest \"" + manifest + "\"");
        // Points the launcher at the server just started on the free port.
        Environment.SetEnvironmentVariable("SOULCHAIN_GATEWAY", "127.0.0.1:" + port);
        try
        {
            WithLauncher(form =>
            {
                Assert.Equal("ГОТОВО К ЗАПУСКУ", TestSupport.Get<string>(form, "launcherStatus"));
                // Clearing the online flag and the next probe time forces an immediate probe, so
                // the wait sees a fresh result rather than the one from startup.
                TestSupport.Set(form, "publicServerOnline", false);
                TestSupport.Set(form, "nextServerStatusProbeUtc", DateTime.MinValue);
                Assert.True(TestSupport.WaitUntil(() => TestSupport.Get<bool>(form, "publicServerOnline")));
                // The stand-in's manifest is unsigned: the bridge refuses it and the notes say so plainly.
                Assert.True(TestSupport.WaitUntil(() => TestSupport.Get<string>(form, "patchNotesText") == "НОВОСТИ ПОКА НЕДОСТУПНЫ.", 30000));
                string refusal = null;
                // Queued before SelectEnvironment because that call shows a modal box and blocks.
                // The step stores the box text and closes it.
                Answer(f => (refusal = Message(f)) != null && Close(f));
                TestSupport.Call(form, "SelectEnvironment", "beta");
                Assert.Equal("Публичный лаунчер не поддерживает тестовый сервер.", refusal);
                // Once the server is killed and another probe is forced, the launcher must report
                // offline.
                using (Process process = Process.GetProcessById(server)) { process.Kill(); process.WaitForExit(); }
                TestSupport.Set(form, "nextServerStatusProbeUtc", DateTime.MinValue);
                Assert.True(TestSupport.WaitUntil(() => !TestSupport.Get<bool>(form, "publicServerOnline")));
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("SOULCHAIN_GATEWAY", shared);
            // Runs again in case the body failed early. If the process is already gone,
            // GetProcessById throws ArgumentException, which is ignored.
            try { using (Process process = Process.GetProcessById(server)) process.Kill(); } catch (ArgumentException) { }
        }
    }

    [Fact]
    public void RegistersLogsInAndChangesTheAccount()
    {
        Assert.NotNull(TestSupport.Gateway);
        // A random 12-hex-digit user name keeps reruns against the same gateway from colliding.
        string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 12), renamed = user + "_x";
        WithLauncher(form =>
        {
            string warning = null, failure = null, refusal = null;
            // The steps run in order: fill the form, capture and close the message that follows,
            // then wait until the account form's error label starts with "Теперь" and fill it
            // again.
            Answer(f => Fill(f, user, "secret12", "secret12"),
                f => (warning = Message(f)).StartsWith("Запомните") && Close(f),
                f => Error(f).StartsWith("Теперь") && Fill(f, user, "secret12", "secret12"));
            // The first argument is true here and false for the later login attempts.
            TestSupport.Call(form, "ShowAccountDialog", true, null);
            Assert.NotNull(warning);
            Assert.Equal(new[] { user, user }, new[] { TestSupport.Get<string>(form, "nickname"), TestSupport.Get<string>(form, "login") });
            Assert.Matches("^[0-9]+$", TestSupport.Get<string>(form, "uid"));

            // While the error label is empty, the && skips Close and the step returns false, so
            // the timer retries on the next tick until the error appears.
            Answer(f => Fill(f, user, "wrong1234", null), f => (failure = Error(f)).Length > 0 && Close(f));
            TestSupport.Call(form, "ShowAccountDialog", false, null);
            Assert.Equal("Неверный логин или пароль.", failure);
            // With the token cleared, the token found at 167 can only come from this login.
            TestSupport.Set(form, "token", null);
            Answer(f => Fill(f, user, "secret12", null));
            TestSupport.Call(form, "ShowAccountDialog", false, null);
            Assert.NotNull(TestSupport.Get<string>(form, "token"));

            // Each ChangeAccount call blocks on a dialog that Change fills and closes by setting
            // DialogResult.
            Answer(f => Change(f, "Крис", null));
            TestSupport.Call(form, "ChangeAccount", "nickname");
            Answer(f => Change(f, renamed, "secret12"));
            TestSupport.Call(form, "ChangeAccount", "username");
            Answer(f => Change(f, "secret34", "secret12"));
            TestSupport.Call(form, "ChangeAccount", "password");
            // "short1" has 6 characters, below the 8 to 128 range named in the refusal, so the
            // password stays "secret34".
            Answer(f => Change(f, "short1", "secret34"), f => (refusal = Message(f)) != null && Close(f));
            TestSupport.Call(form, "ChangeAccount", "password");
            Assert.Equal(new[] { "Крис", renamed }, new[] { TestSupport.Get<string>(form, "nickname"), TestSupport.Get<string>(form, "login") });
            Assert.StartsWith("Пароль: 8–128", refusal);

            // A session the server refuses is dropped; the session's account logs in again with its new password.
            TestSupport.Set(form, "token", "refused");
            // The server rejects the token "refused", and TryLoadIdentity clears it.
            TestSupport.Call(form, "TryLoadIdentity");
            Assert.Null(TestSupport.Get<string>(form, "token"));
            TestSupport.Set(form, "sessionAccountUsername", renamed);
            TestSupport.Set(form, "sessionAccountPassword", "secret34");
            // Logs in with the renamed login and the changed password, that is, the account as it
            // now stands.
            TestSupport.Call(form, "TrySessionAccountLogin");
            Assert.NotNull(TestSupport.Get<string>(form, "token"));
        });
    }

    [Fact]
    public void BridgeProgramAnswersHealthGuardsOwnersAndHostAndForwards()
    {
        Assert.NotNull(TestSupport.Gateway);
        int port = TestSupport.FreePort();
        string exe = Path.Combine(TestSupport.Repo, "bridge", "bin", Configuration, "net48", "SoulchainBridge.exe");
        using (Process bridge = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --listen-port " + port) { UseShellExecute = false }))
        {
            try
            {
                string health = null;
                // Raw returns null while the port still refuses connections, so this polls until
                // the bridge listens.
                Assert.True(TestSupport.WaitUntil(() => (health = Raw(port, "GET", "/bridge-health", "127.0.0.1")) != null));
                // The control token is read from the health JSON as a lowercase hex string.
                string control = Regex.Match(health, "\"controlToken\":\"([0-9a-f]+)\"").Groups[1].Value;
                string owner = "/bridge-owner/register?token=" + control + "&pid=" + Process.GetCurrentProcess().Id;
                // Registration succeeds with the control token and gets 403 without it. A
                // non-loopback Host header also gets 403.
                Assert.StartsWith("HTTP/1.1 200", Raw(port, "POST", owner, "127.0.0.1"));
                Assert.StartsWith("HTTP/1.1 403", Raw(port, "POST", "/bridge-owner/register?pid=1", "127.0.0.1"));
                Assert.StartsWith("HTTP/1.1 403", Raw(port, "GET", "/bridge-health", "soulchain.example"));
                // A path the bridge does not handle itself goes on to the gateway. The reply
                // carries the environment header and the server's ok:true body.
                string forwarded = Raw(port, "GET", "/health", "127.0.0.1:" + port);
                Assert.StartsWith("HTTP/1.1 200", forwarded);
                Assert.Contains("X-Soulchain-Environment: public", forwarded);
                Assert.Contains("\"ok\":true", forwarded);
            }
            finally { bridge.Kill(); }
        }
    }

    private static void WithLauncher(Action<Form> drive)
    {
        string root = TestSupport.FakeGameRoot();
        string install = Path.Combine(root, "SoulChain", "environments", "public");
        Directory.CreateDirectory(install);
        // Records version beta.291 with no components as the installed state the launcher reads.
        File.WriteAllText(Path.Combine(install, "current.json"), "{\"schema\":1,\"version\":\"0.1.0-beta.291\",\"components\":{}}");
        Directory.CreateDirectory(ReleaseEnvironment.UserDataRoot);
        // Turns off background updates in the launcher settings file.
        File.WriteAllText(Path.Combine(ReleaseEnvironment.UserDataRoot, "launcher.ini"), "background_updates=False\n");
        TestSupport.OnUiThread(() => new SoulchainLauncherForm(new[] { "--game-root", root }), form =>
        {
            // Allows up to 30 seconds for the launcher to reach its Ready phase before the test
            // body runs.
            Assert.True(TestSupport.WaitUntil(() => TestSupport.Get<object>(form, "phase").ToString() == "Ready", 30000));
            drive(form);
        });
    }

    // Answers the dialogs the launcher opens, in order; each step acts on an open dialog and says whether it did.
    internal static void Answer(params Func<Form, bool>[] steps)
    {
        var queue = new Queue<Func<Form, bool>>(steps);
        // A Windows Forms Timer ticks on the UI thread every 100 ms, so steps can touch dialogs
        // directly. It disposes itself once the queue is empty.
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            if (queue.Count == 0) { timer.Dispose(); return; }
            // Picks the most recently opened visible form that is not the launcher.
            Form open = Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is SoulchainLauncherForm) && f.Visible);
            // A step that returns false stays at the head of the queue and is tried again on the
            // next tick.
            if (open != null && queue.Peek()(open)) queue.Dequeue();
        };
        timer.Start();
    }

    internal static bool Fill(Form form, string username, string password, string confirmation)
    {
        if (form.GetType().Name != "AccountForm") return false;
        TestSupport.Get<TextBox>(form, "username").Text = username;
        TestSupport.Get<TextBox>(form, "password").Text = password;
        TestSupport.Get<TextBox>(form, "confirmation").Text = confirmation ?? "";
        // The click is queued so it runs after this tick returns, even if submitting opens another
        // dialog.
        form.BeginInvoke((MethodInvoker)TestSupport.Get<Button>(form, "submit").PerformClick);
        return true;
    }

    private static bool Change(Form form, string value, string currentPassword)
    {
        if (form.GetType().Name != "AccountChangeForm") return false;
        TestSupport.Get<TextBox>(form, "value").Text = value;
        TestSupport.Get<TextBox>(form, "current").Text = currentPassword ?? "";
        // Setting DialogResult on a modal form closes it, which returns control to ChangeAccount.
        form.DialogResult = DialogResult.OK;
        return true;
    }

    // Mono's message box keeps its text in msgbox_text; other dialogs show it in labels.
    internal static string Message(Form form)
    {
        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        // For other dialogs, the texts of all labels are joined with spaces.
        return text != null ? (string)text.GetValue(form) : string.Join(" ", form.Controls.OfType<Label>().Select(label => label.Text));
    }

    internal static string Error(Form form)
    {
        // Returns an empty string for any dialog other than AccountForm, so error-checking steps
        // keep waiting.
        return form.GetType().Name == "AccountForm" ? TestSupport.Get<Label>(form, "error").Text : "";
    }

    internal static bool Close(Form form)
    {
        // Closes after the tick returns instead of inside the step.
        form.BeginInvoke((MethodInvoker)form.Close);
        return true;
    }

    private static string Raw(int port, string method, string path, string host)
    {
        try
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (NetworkStream stream = client.GetStream())
            {
                // "Connection: close" makes the server close the stream, so ReadToEnd returns.
                // Content-Length 0 gives the POSTs an empty body.
                byte[] request = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: " + host + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
        catch (SocketException) { return null; }
    }
}
