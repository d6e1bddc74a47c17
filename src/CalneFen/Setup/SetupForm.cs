using System;
using System.Windows.Forms;

namespace CalneFen.Setup {
 internal sealed class SetupForm : Form {
  public SetupForm(bool updaterMode, SetupOptions options) { throw new NotImplementedException(); }
 }
}
