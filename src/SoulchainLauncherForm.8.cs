using System;
using System.Windows.Forms;

// Placeholder bodies until issue 6 lands.
internal sealed partial class SoulchainLauncherForm : Form
{
    private void StartBridge() { }
    private void EnsureBridge() { throw new NotImplementedException(); }
    private void RegisterBridgeOwner(int pid) { throw new NotImplementedException(); }
    private void UnregisterBridgeOwner() { }
    private void TryLoadIdentity() { }
    private void TrySessionAccountLogin() { }
    private void BeginServerStatusProbe() { nextServerStatusProbeUtc = DateTime.MaxValue; }
    private void BeginPatchNotesProbe() { nextPatchNotesProbeUtc = DateTime.MaxValue; }
}
