using System;
using System.Windows.Forms;

// Placeholder bodies until issue 7 lands.
internal sealed partial class SoulchainLauncherForm : Form
{
    private void BeginUpdateCheck(bool interactive, int actionAfter = 0) { }
    private void BeginExternalUpdate(string manifestUrl, string manifestSha256, bool repair) { throw new NotImplementedException(); }
    private void ConsumeExternalUpdateRequest() { }
    private void BeginRepairInstallation() { throw new NotImplementedException(); }
    internal void ExitForVerifiedUpdate() { throw new NotImplementedException(); }
}
