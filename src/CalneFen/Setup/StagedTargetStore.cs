/*
 * Keeps one staged release target per game root as a JSON file under the install root. Reading
 * succeeds only when the file holds a version, a url and a valid SHA-256; a missing or incomplete
 * file, or a read error, gives false, and writing null deletes the file.
 */
using System;
using System.IO;

namespace CalneFen.Setup
{
    static class StagedTargetStore
    {
        const string FileName = "staged-target.json";

        internal static string PathFor(string gameRoot)
        {
            return SafePath.Under(ReleaseEnvironment.InstallRoot(SafePath.ValidateGameRoot(gameRoot, true)), FileName);
        }

        internal static bool TryRead(string gameRoot, out ReleaseStagedTarget target)
        {
            target = null;
            var path = PathFor(gameRoot);
            if (!File.Exists(path)) return false;
            try
            {
                target = JsonFile.Read<ReleaseStagedTarget>(path);
                // A target missing its version or url, or whose sha256 Hashing rejects, is
                // dropped, so callers never receive a partial target.
                if (target == null || string.IsNullOrWhiteSpace(target.version) || string.IsNullOrWhiteSpace(target.url) || !Hashing.IsSha256(target.sha256))
                {
                    target = null;
                    return false;
                }
                return true;
            }
            catch (Exception error)
            {
                SetupLog.Write("ЛАУНЧЕР: staged target не прочитан: " + error.Message);
                return false;
            }
        }

        internal static void Write(string gameRoot, ReleaseStagedTarget target)
        {
            // A null target means nothing is staged, so the file is removed instead of written.
            if (target == null)
            {
                Clear(gameRoot);
                return;
            }
            JsonFile.Write(PathFor(gameRoot), target);
        }

        internal static void Clear(string gameRoot)
        {
            var path = PathFor(gameRoot);
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException error)
            {
                // The original IOException is kept as the inner exception beneath this message.
                throw new IOException("Не удалось удалить завершённый staged target.", error);
            }
        }
    }
}
