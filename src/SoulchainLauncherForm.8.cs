using System;
using System.Windows.Forms;

internal sealed partial class SoulchainLauncherForm : Form
{
    private void StartBridge() { throw new NotImplementedException(); }
    private void EnsureBridge() { throw new NotImplementedException(); }
    private void RegisterBridgeOwner(int pid) { throw new NotImplementedException(); }
    private void UnregisterBridgeOwner() { throw new NotImplementedException(); }
    private void TryLoadIdentity() { throw new NotImplementedException(); }
    private void TrySessionAccountLogin() { throw new NotImplementedException(); }
    private void BeginServerStatusProbe() { throw new NotImplementedException(); }
    private void BeginPatchNotesProbe() { throw new NotImplementedException(); }
}
