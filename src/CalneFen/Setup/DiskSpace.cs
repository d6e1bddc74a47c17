/*
 * Checks free space on the drives holding the staging and game paths. It throws
 * InsufficientDiskSpaceException when either has less than the required bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalneFen.Setup {
 internal static class DiskSpace {
  public static void EnsureAvailable(string stagingPath, string gamePath, long requiredBytes) {
   // Roots are deduplicated case-insensitively. Staging and game folders both on C:\ are checked
   // once against requiredBytes, not against twice that amount. Empty roots and drives that are
   // not ready are skipped.
   var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   roots.Add(Path.GetPathRoot(Path.GetFullPath(stagingPath)));
   roots.Add(Path.GetPathRoot(Path.GetFullPath(gamePath)));
   foreach(string root in roots.Where(value => !String.IsNullOrWhiteSpace(value))) {
    var drive = new DriveInfo(root);
    if(!drive.IsReady) continue;
    if(drive.AvailableFreeSpace < requiredBytes)
     throw new InsufficientDiskSpaceException(
      root,
      requiredBytes,
      drive.AvailableFreeSpace);
   }
  }
 }
}
