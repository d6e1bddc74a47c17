using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using CalneFen.Setup;

// A local release as the installer reads it: manifest.json without "integrity" (load it with --allow-local-manifest)
// and one zip per component holding its files and the package list soulchain-package.json
// ({schema:1, id, version, files:[{path, sha256, size}]}). Built from the binaries next to the test assembly:
//   castle-town: data.win, soulchain-version.json {build, networkContract}, soulchain.ico and the stand-in
//                game runner (stubs/GameRunner) as "SOUL CHAIN - CASTLE TOWN.exe";
//   launcher:    SoulchainLauncher.exe and the root shim DELTARUNE.exe (the same binary);
//   agent:       soulchainAGENT.exe, only when it was built next to the tests.
// Usage: TestRelease.Build(1).Run(gameRoot) installs 0.1.0-beta.1 quietly and returns the exit code.
// Once installed, the runner that the launcher starts (<game>/SoulChain/runtime/DELTARUNE.exe) writes
// soulchain-runner.txt next to itself (format: stubs/GameRunner/GameRunner.cs).
internal sealed class TestRelease
{
    /// <summary>
    /// The server in LaunchTests is started with this same contract.
    /// </summary>
    internal const string NetworkContract = "soulchain-test-contract";
    internal readonly string Folder;
    internal readonly string ManifestPath;
    internal readonly string Version;
    /// <summary>
    /// For sequence 1 this is "soulchain-0.1.0-beta.1".
    /// </summary>
    internal string GameBuild { get { return "soulchain-" + Version; } }

    private TestRelease(string folder, string version)
    {
        Folder = folder;
        ManifestPath = Path.Combine(folder, "manifest.json");
        Version = version;
    }

    // Release 0.1.0-beta.<sequence>; brokenComponent's zip gets one byte changed after its sha256 went into the manifest.
    internal static TestRelease Build(int sequence, string brokenComponent = null)
    {
        var release = new TestRelease(TestSupport.NewDirectory("release"), "0.1.0-beta." + sequence);
        string binaries = AppDomain.CurrentDomain.BaseDirectory;
        byte[] launcher = File.ReadAllBytes(Path.Combine(binaries, "SoulchainLauncher.exe"));
        var parts = new Dictionary<string, Dictionary<string, byte[]>>
        {
            ["castle-town"] = new Dictionary<string, byte[]>
            {
                ["data.win"] = Encoding.UTF8.GetBytes("soul chain data " + release.Version),
                ["soulchain-version.json"] = Encoding.UTF8.GetBytes("{\"build\":\"" + release.GameBuild + "\",\"networkContract\":\"" + NetworkContract + "\"}"),
                ["soulchain.ico"] = new byte[] { 0, 0, 1, 0, 1, 0, 1, 1, 0, 0, 1, 0, 32, 0, 4, 0, 0, 0, 22, 0, 0, 0, 1, 2, 3, 4 },
                ["SOUL CHAIN - CASTLE TOWN.exe"] = File.ReadAllBytes(Path.Combine(binaries, "SoulchainGameRunner.exe"))
            },
            ["launcher"] = new Dictionary<string, byte[]> { ["SoulchainLauncher.exe"] = launcher, ["DELTARUNE.exe"] = launcher }
        };
        string agent = Path.Combine(binaries, "soulchainAGENT.exe");
        if (File.Exists(agent)) parts["agent"] = new Dictionary<string, byte[]> { ["soulchainAGENT.exe"] = File.ReadAllBytes(agent) };

        var components = new List<object>();
        foreach (var part in parts)
        {
            string zip = Path.Combine(release.Folder, part.Key + "-" + release.Version + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Package-list hashes and sizes are of the uncompressed file bytes.
                var files = part.Value.Select(file => new { path = file.Key, sha256 = Sha256(file.Value), size = (long)file.Value.Length }).ToList();
                var list = new { schema = 1, id = part.Key, version = release.Version, files };
                // The package list is written as the last entry of each zip.
                foreach (var file in part.Value.Concat(new[] { new KeyValuePair<string, byte[]>(UnifiedInstallEngine.PackageListName, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(list))) }))
                    using (Stream entry = archive.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
            }
            byte[] bytes = File.ReadAllBytes(zip);
            // The manifest's sha256 and size are taken from the zip as written, before any
            // breakage; url is the bare file name.
            components.Add(new { id = part.Key, version = release.Version, url = Path.GetFileName(zip), sha256 = Sha256(bytes), size = (long)bytes.Length });
            if (part.Key == brokenComponent)
            {
                // Same length, different hash, so only the sha256 check fails; applying the XOR
                // again restores the zip.
                bytes[bytes.Length - 1] ^= 0xff;
                File.WriteAllBytes(zip, bytes);
            }
        }
        // No "integrity" field, so the installer loads it only with --allow-local-manifest.
        var manifest = new
        {
            schema = 1, product = "Deltarune Survey Online", environment = "public", version = release.Version,
            gameBuild = release.GameBuild, publishedUtc = "2025-01-01T00:00:00Z", components
        };
        File.WriteAllText(release.ManifestPath, new JavaScriptSerializer().Serialize(manifest));
        return release;
    }

    // SoulchainLauncher.exe --quiet --game-path R --manifest <this release> --allow-local-manifest <extra>; returns the exit code.
    internal int Run(string gameRoot, params string[] extra)
    {
        // Extra arguments such as "--check" come after the fixed ones.
        var args = new[] { "--quiet", "--game-path", gameRoot, "--manifest", ManifestPath, "--allow-local-manifest" }.Concat(extra).ToArray();
        return (int)TestSupport.Call(typeof(SoulchainLauncherProgram), "Main", (object)args);
    }

    private static string Sha256(byte[] bytes)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create()) return Hashing.BytesToHex(sha.ComputeHash(bytes));
    }
}
