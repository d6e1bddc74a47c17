/*
 * Lists one installed component's attested files with its schema, id and version. The file list
 * feeds Hashing.ComponentFingerprint.
 */
using System.Collections.Generic;

namespace CalneFen.Setup {
 internal sealed class InstalledComponentAttestation {
  public int schema { get; set; }
  public string id { get; set; }
  public string version { get; set; }
  public List<InstalledAttestedFile> files { get; set; }
 }
}
