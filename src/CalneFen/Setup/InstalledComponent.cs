/*
 * Records an installed component's version, its package SHA-256 and its install time as a string.
 */
namespace CalneFen.Setup {
 internal sealed class InstalledComponent {
  public string version { get; set; }
  public string packageSha256 { get; set; }
  public string installedUtc { get; set; }
 }
}
