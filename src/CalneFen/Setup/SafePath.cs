/*
 * Resolves package-relative paths under a destination folder, rejecting ones that are empty,
 * rooted or escape it, and checks that a chosen game folder holds the required data file and
 * chapter folders.
 */
using System;
using System.IO;

namespace CalneFen.Setup
{
    internal static class SafePath
    {
        public static string Under(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidDataException("Не указана папка назначения.");
            if (string.IsNullOrWhiteSpace(relative)) throw new InvalidDataException("В пакете обнаружен пустой путь.");
            if (Path.IsPathRooted(relative)) throw new InvalidDataException("В пакете обнаружен абсолютный путь: " + relative);
            // Package paths use forward slashes, so they are converted to the local separator
            // before resolving.
            string local = relative.Replace('/', Path.DirectorySeparatorChar);
            // The trailing separator keeps the prefix test exact: root C:\Game becomes C:\Game\,
            // so C:\GameX\a is rejected instead of matching C:\Game.
            string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(baseDir, local));
            // GetFullPath has already collapsed '..', so ../x lands outside baseDir and fails
            // here; "." resolves to C:\Game without the separator and fails too.
            if (!combined.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь из пакета выходит за пределы папки назначения: " + relative);
            return combined;
        }

        public static string ValidateGameRoot(string path, bool requireExecutable = true)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new DirectoryNotFoundException("Папка DELTARUNE не выбрана.");
            string full = Path.GetFullPath(path.Trim().Trim('"'));
            string root = full.TrimEnd(Path.DirectorySeparatorChar);
            string[] required = { "data.win", "DELTARUNE.exe", "chapter1_windows", "chapter2_windows", "chapter3_windows", "chapter4_windows", "chapter5_windows" };
            foreach (string item in required)
            {
                // Each entry may be either a file or a directory.
                if (!requireExecutable && item == "DELTARUNE.exe") continue;
                string candidate = Path.Combine(root, item);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) throw new DirectoryNotFoundException("В выбранной папке отсутствует обязательный файл DELTARUNE: " + candidate);
            }
            return root;
        }
    }
}
