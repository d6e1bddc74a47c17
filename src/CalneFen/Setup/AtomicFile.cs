/*
 * Replaces or creates a file by moving a prepared source over a destination, retrying each file
 * operation while Windows holds locks. File.Replace is tried first. Only a
 * PlatformNotSupportedException switches to moving the old file aside, moving the new one in and
 * deleting the backup, which puts the old file back if the second move fails.
 */
using System;
using System.IO;
using System.Threading;

namespace CalneFen.Setup {
 internal static class AtomicFile {
  /// <summary>
  /// All three retry loops use these values: 100 attempts with 100 ms between them, so a loop
  /// sleeps about 9.9 s in total before giving up.
  /// </summary>
  private const int ReplaceAttempts = 100;
  private const int ReplaceRetryMilliseconds = 100;

  // Replace the destination with File.Replace when possible. The fallback
  // moves the old file to a backup and restores it if moving the new file fails.
  public static void Replace(string source, string destination) {
   string parent = Path.GetDirectoryName(destination);
   if(!String.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
   // With no existing destination there is nothing to preserve, so a plain move is enough.
   if(!File.Exists(destination)) {
    MoveWithRetry(source, destination);
    return;
   }
   try {
    ReplaceWithRetry(source, destination);
   } catch(PlatformNotSupportedException) {
    string backup = destination + ".renvaren-rollback-" + Guid.NewGuid().ToString("N");
    // Clears any file already at the backup name so the move aside can succeed.
    DeleteObsoleteBackupWithRetry(backup);
    MoveWithRetry(destination, backup);
    try {
     MoveWithRetry(source, destination);
     DeleteObsoleteBackupWithRetry(backup);
    } catch {
     // Restores only when the new file did not arrive and the old copy is still at the backup
     // name. The original exception is rethrown either way.
     if(!File.Exists(destination) && File.Exists(backup)) MoveWithRetry(backup, destination);
     throw;
    }
   }
  }

  private static void ReplaceWithRetry(string source, string destination) {
   Exception last = null;
   for(int attempt = 0; attempt < ReplaceAttempts; attempt++) {
    try {
     // A null backup name means File.Replace keeps no backup, and true ignores metadata merge
     // errors.
     File.Replace(source, destination, null, true);
     return;
    } catch(IOException exception) {
     last = exception;
    } catch(UnauthorizedAccessException exception) {
     last = exception;
    }
    if(attempt + 1 < ReplaceAttempts)
     Thread.Sleep(ReplaceRetryMilliseconds);
   }
   throw new IOException("Не удалось атомарно заменить файл после ожидания освобождения Windows.", last);
  }

  private static void MoveWithRetry(string source, string destination) {
   Exception last = null;
   for(int attempt = 0; attempt < ReplaceAttempts; attempt++) {
    try {
     File.Move(source, destination);
     return;
    } catch(IOException exception) {
     last = exception;
    } catch(UnauthorizedAccessException exception) {
     last = exception;
    }
    if(attempt + 1 < ReplaceAttempts)
     Thread.Sleep(ReplaceRetryMilliseconds);
   }
   throw new IOException("Не удалось переместить файл после ожидания освобождения Windows.", last);
  }

  /// <summary>
  /// Unlike the other loops it never throws: after the last failed attempt the backup file stays on
  /// disk.
  /// </summary>
  private static void DeleteObsoleteBackupWithRetry(string path) {
   for(int attempt = 0; attempt < ReplaceAttempts; attempt++) {
    try {
     if(File.Exists(path)) File.Delete(path);
     return;
    } catch(IOException) {
    } catch(UnauthorizedAccessException) {
    }
    if(attempt + 1 < ReplaceAttempts)
     Thread.Sleep(ReplaceRetryMilliseconds);
   }
  }
 }
}
