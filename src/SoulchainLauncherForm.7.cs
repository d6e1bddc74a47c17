using System;
using System.Drawing;
using System.Windows.Forms;

// Placeholder bodies until issue 5 lands.
internal sealed partial class SoulchainLauncherForm : Form
{
    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); }
    private void OnMouseDown(object sender, MouseEventArgs e) { }
    private void OnMouseUp(object sender, MouseEventArgs e) { }
    private bool IsSocialButton(Point point) { return false; }
    private void HandleCloseRequest() { throw new NotImplementedException(); }
    private void OnFormClosing(object sender, FormClosingEventArgs e) { }
    private void RestoreFromTray() { }
    private void ApplyRoundedWindow() { }
    private void CreateDesktopShortcut() { throw new NotImplementedException(); }
}
