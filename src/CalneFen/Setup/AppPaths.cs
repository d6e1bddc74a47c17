/*
 * Resolves the local data root, using a test override made absolute when set, and creates a
 * uniquely named staging directory under it. When that root is not writable, it falls back to the
 * user's temp folder.
 */
using System;
using System.Globalization;
using System.IO;

namespace CalneFen.Setup {
 internal static class AppPaths {
  internal static string TestLocalDataRoot { get; set; }
  public static string LocalDataRoot {
   get {
    if(!String.IsNullOrEmpty(TestLocalDataRoot))
     return Path.GetFullPath(TestLocalDataRoot);
    return ReleaseEnvironment.UserDataRoot;
   }
  }

  /// <summary>
  /// The id is the UTC time to the second plus a 32-hex-digit GUID. It is built once, so the
  /// fallback directory gets the same name as the first attempt.
  /// </summary>
  public static string CreateStagingDirectory() {
   string parent = Path.Combine(LocalDataRoot, "staging");
   string id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
    "-" + Guid.NewGuid().ToString("N");
   try {
    Directory.CreateDirectory(parent);
    return Directory.CreateDirectory(Path.Combine(parent, id)).FullName;
   } catch(UnauthorizedAccessException) {
    // Fall back to the current user's temporary root.
    parent = Path.Combine(Path.GetTempPath(), "Survey_renvaren_program", "staging");
    Directory.CreateDirectory(parent);
    return Directory.CreateDirectory(Path.Combine(parent, id)).FullName;
   }
  }
 }
}
