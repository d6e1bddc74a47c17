/*
 * Describes a component package: schema number, id, version and its list of PackageFile entries.
 */
using System.Collections.Generic;

namespace CalneFen.Setup {
 internal sealed class ComponentPackage {
  public int schema { get; set; }
  public string id { get; set; }
  public string version { get; set; }
  public List<PackageFile> files { get; set; }
 }
}
