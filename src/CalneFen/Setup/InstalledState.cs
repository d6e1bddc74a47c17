/*
 * Captures the installed product: schema, version, game root, install and release times, trusted
 * key epoch, highest trusted release sequence, and string-keyed dictionaries of installed
 * components and root file hashes.
 */
using System.Collections.Generic;

namespace CalneFen.Setup {
 internal sealed class InstalledState {
  public int schema { get; set; }
  public string productVersion { get; set; }
  public string gameRoot { get; set; }
  public string installedUtc { get; set; }
  public string releasePublishedAt { get; set; }
  public int trustedKeyEpoch { get; set; }
  public int highestTrustedReleaseSequence { get; set; }
  public Dictionary<string, InstalledComponent> components { get; set; }
  public Dictionary<string, string> rootFileHashes { get; set; }
 }
}
