/*
 * Runs the install engine end to end on a fake game root. TestRelease.Build(n).Run installs or
 * checks a built release and returns the exit code, while Main calls the program's entry point
 * through reflection with raw arguments. Each test gets its own root and a local data folder set
 * in the constructor and cleared in Dispose. Env and Current read the installed environment folder
 * and its current.json after each step.
 */
using System;
using System.IO;
using CalneFen.Setup;
using Xunit;

public class EngineTests : IDisposable
{
    private readonly string root = TestSupport.FakeGameRoot();

    /// <summary>
    /// xUnit creates one instance per test, so each test gets a fresh data folder. Dispose resets
    /// the static so later code falls back to the default.
    /// </summary>
    public EngineTests() { AppPaths.TestLocalDataRoot = TestSupport.NewDirectory("data"); }

    public void Dispose() { AppPaths.TestLocalDataRoot = null; }

    private string Env { get { return ReleaseEnvironment.InstallRoot(root); } }

    private UnifiedCurrentState Current { get { return JsonFile.Read<UnifiedCurrentState>(Path.Combine(Env, "current.json")); } }

    private static int Main(params string[] args)
    {
        // The cast to object passes the array as Main's single argument rather than spreading it
        // over Call's parameters.
        return (int)TestSupport.Call(typeof(SoulchainLauncherProgram), "Main", (object)args);
    }

    [Fact]
    public void QuietInstallWritesTheLayoutThatTheLauncherAndAgentRead()
    {
        var release = TestRelease.Build(1);
        Assert.Equal(0, release.Run(root));
        UnifiedCurrentState current = Current;
        Assert.Equal(release.GameBuild, current.gameBuild);
        Assert.Contains("castle-town", current.components.Keys);
        foreach (var component in current.components)
        {
            string folder = Path.Combine(Env, "versions", release.Version, component.Key);
            var attestation = JsonFile.Read<InstalledComponentAttestation>(Path.Combine(folder, ".soulchain-component.json"));
            // Each installed component's attestation must list as many files as current.json
            // records for that component.
            Assert.Equal(component.Value.files.Count, attestation.files.Count);
            foreach (var file in attestation.files)
                Assert.Equal(file.sha256, Hashing.Sha256(Path.Combine(folder, file.installedPath)));
        }
        string versionRoot = Path.Combine(Env, "versions", release.Version);
        Assert.True(File.Exists(LauncherUpdateHandoff.InstalledLauncher(root)));
        // The root's DELTARUNE.exe and SOUL CHAIN.exe must both be the version's launcher shim.
        // The "vanilla runner" text is what uninstall is expected to restore at 429.
        string shim = Hashing.Sha256(Path.Combine(versionRoot, "launcher", "DELTARUNE.exe"));
        Assert.Equal(shim, Hashing.Sha256(Path.Combine(root, "DELTARUNE.exe")));
        Assert.Equal(shim, Hashing.Sha256(Path.Combine(root, "SOUL CHAIN.exe")));
        Assert.Equal("vanilla runner", File.ReadAllText(Path.Combine(root, "DELTARUNE.vanilla.exe")));
        Assert.Equal(Hashing.Sha256(Path.Combine(versionRoot, "castle-town", "SOUL CHAIN - CASTLE TOWN.exe")),
            Hashing.Sha256(Path.Combine(root, "SoulChain", "runtime", "DELTARUNE.exe")));
        // The agent component is optional, so its installed executable is checked only when
        // current.json lists it.
        if (current.components.ContainsKey("agent"))
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Renvaren", "Soulchain", "Agent", "soulchainAGENT.exe")));
    }

    [Fact]
    public void CheckFindsNewerOrDamagedReleasesAndTheUpdateKeepsTheAntiRollbackState()
    {
        var first = TestRelease.Build(1);
        var second = TestRelease.Build(2);
        Assert.Equal(0, first.Run(root));
        Assert.Equal(0, first.Run(root, "--check"));
        string data = Path.Combine(Env, "versions", first.Version, "castle-town", "data.win");
        File.AppendAllText(data, "!");
        // Appending one byte to data.win makes --check return 10. A plain reinstall repairs it,
        // and --check returns 0 again.
        Assert.Equal(10, first.Run(root, "--check"));
        Assert.Equal(0, first.Run(root));
        Assert.Equal(0, first.Run(root, "--check"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(data), ".soulchain-component.json"), "");
        // An emptied attestation file is treated the same way as a changed data file.
        Assert.Equal(10, first.Run(root, "--check"));
        Assert.Equal(0, first.Run(root));
        Assert.Equal(0, first.Run(root, "--check"));

        // A newer release also makes --check return 10.
        Assert.Equal(10, second.Run(root, "--check"));
        UnifiedCurrentState state = Current;
        // Anti-rollback fields are written by hand before the update, and the asserts after it
        // show they carry over unchanged.
        state.trustedKeyEpoch = 1;
        state.highestTrustedReleaseSequence = 1;
        JsonFile.Write(Path.Combine(Env, "current.json"), state);
        Assert.Equal(0, second.Run(root));
        state = Current;
        Assert.Equal(second.Version, state.version);
        Assert.Equal(first.Version, state.previousVersion);
        Assert.Equal(1, state.trustedKeyEpoch);
        Assert.Equal(1, state.highestTrustedReleaseSequence);
    }

    [Fact]
    public void BrokenPackageFailsAndTheWorkingVersionStaysActive()
    {
        var first = TestRelease.Build(1);
        Assert.Equal(0, first.Run(root));
        // This build fails to install with exit code 1. Its version folder is removed, and the
        // first release stays active and passes --check.
        Assert.Equal(1, TestRelease.Build(2, "castle-town").Run(root));
        Assert.Equal(first.Version, Current.version);
        Assert.False(Directory.Exists(Path.Combine(Env, "versions", "0.1.0-beta.2")));
        Assert.Equal(0, first.Run(root, "--check"));
    }

    [Fact]
    public void UnsignedManifestIsRefusedWithoutAllowLocalManifest()
    {
        // Without the allow-local-manifest option, an unsigned manifest ends with exit code 1
        // before any versions folder is created.
        Assert.Equal(1, Main("--quiet", "--game-path", root, "--manifest", TestRelease.Build(1).ManifestPath));
        Assert.False(Directory.Exists(Path.Combine(Env, "versions")));
    }

    [Fact]
    public void ProbeInitialInstallAnswers20BeforeAnd0After()
    {
        // The probe returns 20 when nothing is installed and 0 once a release is.
        Assert.Equal(20, Main("--probe-initial-install", "--game-root", root));
        Assert.Equal(0, TestRelease.Build(1).Run(root));
        Assert.Equal(0, Main("--probe-initial-install", "--game-root", root));
    }

    [Fact]
    public void RepairVersionAccessSucceedsOnAnInstalledRoot()
    {
        Assert.Equal(0, TestRelease.Build(1).Run(root));
        Assert.Equal(0, Main("--repair-version-access", "--game-path", root));
    }

    [Fact]
    public void UninstallRemovesSoulChainKeepsTheGameAndSaysSteamDidNotGetTheCheck()
    {
        Assert.Equal(0, TestRelease.Build(1).Run(root));
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DELTARUNE");
        Directory.CreateDirectory(settings);
        string soulchainSettings = Path.Combine(settings, "sigame_public_settings.ini");
        // A random name keeps this file apart from real saves in the user's LocalApplicationData.
        // The test deletes it itself because uninstall must keep it.
        string save = Path.Combine(settings, "filech1_test-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(soulchainSettings, "[controls]");
        File.WriteAllText(save, "save");

        // UninstallAll throws after removing its files, as the checks that follow show. The
        // message states that Steam did not get the check.
        var error = Assert.Throws<InvalidOperationException>(() => UnifiedInstallEngine.UninstallAll(root, delegate { }));
        Assert.Contains("Steam не получил", error.Message);
        Assert.False(Directory.Exists(Path.Combine(root, "SoulChain")));
        Assert.False(File.Exists(Path.Combine(root, "SOUL CHAIN.exe")));
        Assert.False(File.Exists(Path.Combine(root, "DELTARUNE.vanilla.exe")));
        Assert.Equal("vanilla runner", File.ReadAllText(Path.Combine(root, "DELTARUNE.exe")));
        // The cache under the test's own data root is removed along with Soul Chain's settings
        // file, while the save file survives.
        Assert.False(Directory.Exists(Path.Combine(AppPaths.LocalDataRoot, "cache")));
        Assert.False(File.Exists(soulchainSettings));
        Assert.True(File.Exists(save));
        File.Delete(save);
    }
}
