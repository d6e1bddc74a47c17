/*
 * Groups a source path, a destination path and a SHA-256 string into one record.
 */
namespace CalneFen.Setup {
 internal sealed class DeferredReplacement {
  public string Source { get; set; }
  public string Destination { get; set; }
  public string Sha256 { get; set; }
 }
}
