using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using CalneFen.Setup;

// soulchainAGENT.exe, the resident agent (release component "agent"). The launcher starts it
// (EnsureResidentAgent: --background --game-path R) and asks it over the pipe SoulchainAgent.v2.<environment>,
// one request line per connection: VERIFY|<gameRoot> answers OK or BROKEN|<message>; SESSION_END answers OK
// and ends the agent, because the launcher sends it when a game session ends and when it closes, and
// VerifyInstalledSoulchain starts the agent again whenever the pipe is absent.
internal static class SoulchainAgent {
    private static int Main(string[] args) {
        try {
            ReleaseEnvironment.Initialize(args);
        } catch (Exception) {
            return 7;
        }
        string pipeName = "SoulchainAgent.v2." + ReleaseEnvironment.Current;
        // One agent per environment: when the pipe already answers, another agent serves it. (Mono shares
        // no named mutex between processes, and a second server would take the pipe from the first.)
        using (var probe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut)) {
            try {
                probe.Connect(100);
                return 0;
            } catch (TimeoutException) {
            }
        }
        Serve(pipeName);
        return 0;
    }

    private static void Serve(string pipeName) {
        NamedPipeServerStream server = Listen(pipeName);
        while (true) {
            server.WaitForConnection();
            // The next instance listens before this one closes, so a caller arriving meanwhile is not reset.
            using (NamedPipeServerStream connected = server) {
                server = Listen(pipeName);
                try {
                    using (var reader = new StreamReader(connected, Encoding.UTF8, false, 2048, true))
                    using (var writer = new StreamWriter(connected, new UTF8Encoding(false), 2048, true)) {
                        writer.AutoFlush = true;
                        string request = reader.ReadLine() ?? "";
                        if (request.StartsWith("VERIFY|", StringComparison.Ordinal)) {
                            writer.WriteLine(Verify(request.Substring("VERIFY|".Length)));
                        } else if (request == "SESSION_END") {
                            writer.WriteLine("OK");
                            server.Dispose();
                            return;
                        }
                    }
                } catch (IOException) {
                }
            }
        }
    }

    private static NamedPipeServerStream Listen(string pipeName) {
        return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                         PipeTransmissionMode.Byte, PipeOptions.None);
    }

    // Every file of every component of the active version must match its .soulchain-component.json.
    internal static string Verify(string gameRoot) {
        try {
            string installRoot = ReleaseEnvironment.InstallRoot(Path.GetFullPath(gameRoot));
            string pivot = Path.Combine(installRoot, "current.json");
            if (!File.Exists(pivot)) return "BROKEN|Не найдена активная версия Soul Chain. Установите обновление.";
            UnifiedCurrentState state = JsonFile.Read<UnifiedCurrentState>(pivot);
            if (state == null || state.schema != 1 || string.IsNullOrWhiteSpace(state.version) || state.components == null)
                return "BROKEN|Карта активной версии Soul Chain повреждена. Выполните восстановление Soul Chain.";
            string versionRoot = SafePath.Under(Path.Combine(installRoot, "versions"), state.version);
            foreach (string id in state.components.Keys) {
                string component = SafePath.Under(versionRoot, id);
                string marker = Path.Combine(component, ".soulchain-component.json");
                if (!File.Exists(marker)) return "BROKEN|Компонент " + id + " не установлен полностью. Выполните восстановление Soul Chain.";
                var attestation = JsonFile.Read<InstalledComponentAttestation>(marker);
                if (attestation == null || attestation.schema != 1 || attestation.id != id || attestation.files == null)
                    return "BROKEN|Описание компонента " + id + " повреждено. Выполните восстановление Soul Chain.";
                foreach (InstalledAttestedFile file in attestation.files) {
                    string path = SafePath.Under(component, file.installedPath);
                    string name = id + "/" + file.installedPath;
                    if (!File.Exists(path)) return "BROKEN|Отсутствует файл Soul Chain: " + name + ". Выполните восстановление Soul Chain.";
                    if (new FileInfo(path).Length != file.size || !Hashing.EqualsHex(Hashing.Sha256(path), file.sha256))
                        return "BROKEN|Файл Soul Chain повреждён: " + name + ". Выполните восстановление Soul Chain.";
                }
            }
            return "OK";
        } catch (Exception error) {
            return "BROKEN|Не удалось проверить файлы Soul Chain: " + error.Message;
        }
    }
}
