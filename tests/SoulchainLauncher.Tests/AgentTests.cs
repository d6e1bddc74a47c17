/*
 * Exercises the agent's verification of an installed Soul Chain release in two ways: by starting
 * soulchainAGENT.exe and talking to it over its named pipe, and by calling its Verify method
 * directly through reflection. InstalledLayout builds a fake game root holding one component
 * folder, its attestation file and current.json. Ask sends one request line and returns the single
 * reply line. A "VERIFY|<root>" request answers "OK" or "BROKEN|" plus a message, and
 * "SESSION_END" answers "OK" before the agent exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using CalneFen.Setup;
using Xunit;

public class AgentTests
{
    /// <summary>
    /// The same version names the versions folder, the attestation and current.json, so the agent
    /// finds the component under versions/&lt;Version&gt;.
    /// </summary>
    const string Version = "0.1.0-beta.291";

    // An installed castle-town with one file, as the installer leaves it.
    static string InstalledLayout(string installedPath, out string file)
    {
        string root = TestSupport.FakeGameRoot();
        string installRoot = ReleaseEnvironment.InstallRoot(root);
        string component = Path.Combine(installRoot, "versions", Version, "castle-town");
        Directory.CreateDirectory(component);
        file = Path.Combine(component, "data.win");
        File.WriteAllText(file, "soul chain data");
        // The attested size of 15 equals the 15 characters written above. installedPath comes from
        // the caller, so a test can attest a path that leaves the component folder.
        JsonFile.Write(Path.Combine(component, ".soulchain-component.json"), new InstalledComponentAttestation {
            schema = 1, id = "castle-town", version = Version,
            files = new List<InstalledAttestedFile> { new InstalledAttestedFile {
                path = "data.win", signedPath = "castle-town/data.win", installedPath = installedPath, size = 15,
                sha256 = "5c5bc2eb24e5ed026e14e37568b44740d759e59bc87171b0a869f028b796a78d" } }
        });
        JsonFile.Write(Path.Combine(installRoot, "current.json"), new UnifiedCurrentState {
            schema = 1, version = Version,
            components = new Dictionary<string, UnifiedComponentState> { { "castle-town", new UnifiedComponentState { version = Version } } }
        });
        return root;
    }

    // The launcher's client: one line to SoulchainAgent.v2.<environment>, one line back.
    static string Ask(string request)
    {
        // The pipe name ends in ReleaseEnvironment.Current, so the test and the agent must run
        // under the same environment.
        using (var pipe = new NamedPipeClientStream(".", "SoulchainAgent.v2." + ReleaseEnvironment.Current, PipeDirection.InOut, PipeOptions.None))
        {
            // Throws if the agent has not opened the pipe within 5 seconds, which fails the test.
            pipe.Connect(5000);
            // Both streams leave the pipe open, so disposing one does not close it under the
            // other. The writer's UTF8Encoding(false) keeps a byte-order mark out of the request
            // line.
            using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 2048, true))
            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 2048, true))
            {
                // Without the flush the request would sit in the buffer while ReadLine blocks, and
                // both ends would wait.
                writer.AutoFlush = true;
                writer.WriteLine(request);
                return reader.ReadLine();
            }
        }
    }

    [Fact]
    public void VerifiesTheInstalledFilesNamesAChangedOneAndEndsWithTheSession()
    {
        string file;
        string root = InstalledLayout("data.win", out file);
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "soulchainAGENT.exe"),
            "--background --game-path \"" + root + "\"") { UseShellExecute = false, CreateNoWindow = true };
        using (Process agent = Process.Start(info))
        {
            try
            {
                Assert.Equal("OK", Ask("VERIFY|" + root));
                // One letter changes and the length stays 15, so the agent must compare content
                // and not just size to answer BROKEN.
                File.WriteAllText(file, "soul chain datA");
                Assert.Equal("BROKEN|Файл Soul Chain повреждён: castle-town/data.win. Выполните восстановление Soul Chain.", Ask("VERIFY|" + root));
                Assert.Equal("OK", Ask("SESSION_END"));
                Assert.True(agent.WaitForExit(5000));
            }
            finally
            {
                // Kills the agent if an assertion failed before SESSION_END, so it does not stay
                // running and holding the pipe.
                if (!agent.HasExited) agent.Kill();
            }
        }
    }

    [Fact]
    public void RefusesAMissingStateAMissingFileAndAPathOutsideTheComponent()
    {
        Type agent = Type.GetType("SoulchainAgent, soulchainAGENT", true);
        // A bare root has no current.json, so Verify reports that no active version was found.
        Assert.StartsWith("BROKEN|Не найдена активная версия", (string)TestSupport.Call(agent, "Verify", TestSupport.FakeGameRoot()));
        string file;
        string root = InstalledLayout("data.win", out file);
        File.Delete(file);
        Assert.Equal("BROKEN|Отсутствует файл Soul Chain: castle-town/data.win. Выполните восстановление Soul Chain.", (string)TestSupport.Call(agent, "Verify", root));
        // An installed path of "../data.win" points outside the component folder, and Verify
        // refuses it with a path error.
        root = InstalledLayout("../data.win", out file);
        Assert.StartsWith("BROKEN|Не удалось проверить файлы Soul Chain: Путь из пакета выходит", (string)TestSupport.Call(agent, "Verify", root));
    }
}
