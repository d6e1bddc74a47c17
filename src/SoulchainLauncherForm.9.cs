using System;
using System.Windows.Forms;

internal sealed partial class SoulchainLauncherForm : Form
{
    private void BeginUpdateCheck(bool interactive, int actionAfter = 0) { throw new NotImplementedException(); }
    private void BeginExternalUpdate(string manifestUrl, string manifestSha256, bool repair) { throw new NotImplementedException(); }
    private void ConsumeExternalUpdateRequest() { throw new NotImplementedException(); }
    private void BeginRepairInstallation() { throw new NotImplementedException(); }
    internal void ExitForVerifiedUpdate() { throw new NotImplementedException(); }
}
