/*
 * Lets an update continue only if the drive holding the target path is ready and has the requested
 * size plus fixed headroom free.
 */
using System.IO;

namespace CalneFen.Setup
{
    internal static class StorageBudget
    {
        internal static void Require(string target, long bytes)
        {
            if (bytes < 0) throw new InvalidDataException("Некорректный размер обновления.");
            string root = Path.GetPathRoot(Path.GetFullPath(target));
            DriveInfo drive = new DriveInfo(root);
            // Adds 128 MiB of headroom, so a 50 MiB update needs 178 MiB free; `checked` throws
            // `OverflowException` instead of wrapping to a negative reserve for huge sizes.
            long reserve = checked(bytes + 128L * 1024 * 1024);
            if (!drive.IsReady || drive.AvailableFreeSpace < reserve) throw new IOException("Недостаточно свободного места для безопасного обновления на диске " + root + ". Освободите место и повторите попытку. Пользовательские файлы не удалялись.");
        }
    }
}
