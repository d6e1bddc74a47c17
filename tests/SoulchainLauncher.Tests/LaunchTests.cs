using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CalneFen.Setup;
using Xunit;

// Launch Soul Chain past the licence gate against a local release and a stand-in server that serves its build.
public class LaunchTests
{
    [Fact]
    public void LogsInLaunchesTheRunnerWithLobbiesAndStopsOnTheAgentsBrokenAnswer()
    {
        string shared = TestSupport.Gateway, root = TestSupport.FakeGameRoot();
        string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
        AppPaths.TestLocalDataRoot = TestSupport.NewDirectory("data");
        var release = TestRelease.Build(1);
        Assert.Equal(0, release.Run(root));
        int port = TestSupport.FreePort();
        int server = TestSupport.StartStandIn(port, "--build " + release.GameBuild + " --network-contract " + TestRelease.NetworkContract + " --lobbies 120");
        Environment.SetEnvironmentVariable("SOULCHAIN_GATEWAY", "127.0.0.1:" + port);
        Directory.CreateDirectory(ReleaseEnvironment.UserDataRoot);
        File.WriteAllText(Path.Combine(ReleaseEnvironment.UserDataRoot, "launcher.ini"), "background_updates=False\n");
        try
        {
            TestSupport.OnUiThread(() => new SoulchainLauncherForm(new[] { "--game-root", root }), form =>
            {
                Assert.True(TestSupport.WaitUntil(() => TestSupport.Get<object>(form, "phase").ToString() == "Ready", 30000));
                TestSupport.Call(form, "Request", "POST", "/auth/register", new Dictionary<string, object> { ["username"] = user, ["password"] = "secret12" }, null);
                TestSupport.Set(form, "token", null);
                // Logged out, the launch opens the login first and goes on once it succeeds.
                BridgeTests.Answer(f => BridgeTests.Fill(f, user, "secret12", null));
                TestSupport.Call(form, "LaunchLicensedSoulchain");
                Assert.False(form.Visible);
                Assert.True(TestSupport.WaitUntil(() => TestSupport.Get<string>(form, "launcherStatus") == "ГОТОВО К ЗАПУСКУ", 30000));

                string[] lines = File.ReadAllLines(Path.Combine(root, "SoulChain", "runtime", "soulchain-runner.txt"));
                string[] args = lines.Where(l => l.StartsWith("arg ")).Select(l => l.Substring(4)).ToArray();
                // The nickname argument is the Base64 of the UTF-8 name with a trailing NUL: for a
                // name "uab" that is "dWFiAA==".
                Assert.Equal(new[] { "-game", "data.win", "sigame_1", "sigame_nickname_" + Base64(user + "\0") }, args.Take(4));
                Assert.Equal("sigame_region_russia", args[5]);
                // Argument 4 carries the lobby list as Base64 after its prefix; decoded, it is
                // JSON ending in a NUL, which is trimmed before parsing.
                string lobbies = Encoding.UTF8.GetString(Convert.FromBase64String(args[4].Substring("sigame_lobbies_".Length)));
                Assert.EndsWith("\0", lobbies);
                var list = (ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lobbies.TrimEnd('\0'))["lobbies"];
                Assert.Equal(120, list.Count);
                foreach (string env in new[] { "SteamAppId=1671210", "SteamGameId=1671210", "SOULCHAIN_ENVIRONMENT=public", "SOULCHAIN_ACTIVE_BUILD=" + release.GameBuild })
                    Assert.Contains("env " + env, lines);
                // "env SOULCHAIN_LAUNCH_CODE=" is 26 characters, so a length over 30 means the
                // code has more than 4 characters.
                Assert.Contains(lines, l => l.StartsWith("env SOULCHAIN_LAUNCH_CODE=") && l.Length > 30);

                string data = Path.Combine(ReleaseEnvironment.InstallRoot(root), "versions", release.Version, "castle-town", "data.win");
                byte[] bytes = File.ReadAllBytes(data);
                // Flipping the low bit of the first byte makes the installed data.win differ from
                // the released one, so the next launch must be refused.
                bytes[0] ^= 1;
                File.WriteAllBytes(data, bytes);
                string message = null;
                // The callback stores the message box text; Close runs only once a text was read,
                // because && stops at a null message.
                BridgeTests.Answer(f => (message = BridgeTests.Message(f)) != null && BridgeTests.Close(f));
                TestSupport.Call(form, "LaunchLicensedSoulchain");
                Assert.Equal("Файл Soul Chain повреждён: castle-town/data.win. Выполните восстановление Soul Chain.", message);
                Assert.Equal("ЗАПУСК НЕ ВЫПОЛНЕН — ПРОВЕРЬТЕ СООБЩЕНИЕ", TestSupport.Get<string>(form, "launcherStatus"));
            });
        }
        finally
        {
            AppPaths.TestLocalDataRoot = null;
            Environment.SetEnvironmentVariable("SOULCHAIN_GATEWAY", shared);
            try { using (var process = System.Diagnostics.Process.GetProcessById(server)) process.Kill(); } catch (ArgumentException) { }
        }
    }

    [Fact]
    public void OriginalDeltaruneStartsTheKeptVanillaExe()
    {
        string root = TestSupport.FakeGameRoot();
        // The runner stub writes soulchain-runner.txt next to itself, so that file appearing in
        // the root shows the copied DELTARUNE.vanilla.exe was started.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoulchainGameRunner.exe"), Path.Combine(root, "DELTARUNE.vanilla.exe"));
        using (var form = new SoulchainLauncherForm(new[] { "--game-root", root })) TestSupport.Call(form, "LaunchVanilla");
        Assert.True(TestSupport.WaitUntil(() => File.Exists(Path.Combine(root, "soulchain-runner.txt"))));
    }

    private static string Base64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }
}
