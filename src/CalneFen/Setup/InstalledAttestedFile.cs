/*
 * Records one installed file: path, signed path, installed path, SHA-256 and size. The fingerprint
 * uses the signed path.
 */
namespace CalneFen.Setup {
 internal sealed class InstalledAttestedFile {
  public string path { get; set; }
  public string signedPath { get; set; }
  public string installedPath { get; set; }
  public string sha256 { get; set; }
  public long size { get; set; }
 }
}
