/*
 * Holds a component id with its target directory and template directory, set only by the
 * constructor.
 */
namespace CalneFen.Setup {
 internal sealed class ComponentLayout {
  public string Id { get; private set; }
  public string TargetDirectory { get; private set; }
  public string TemplateDirectory { get; private set; }
  public ComponentLayout(string id, string targetDirectory, string templateDirectory) {
   Id = id;
   TargetDirectory = targetDirectory;
   TemplateDirectory = templateDirectory;
  }
 }
}
