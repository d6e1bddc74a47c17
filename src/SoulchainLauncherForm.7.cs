using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed partial class SoulchainLauncherForm : Form
{
    protected override void OnPaint(PaintEventArgs e) { throw new NotImplementedException(); }
    private void OnMouseDown(object sender, MouseEventArgs e) { throw new NotImplementedException(); }
    private void OnMouseUp(object sender, MouseEventArgs e) { throw new NotImplementedException(); }
    private bool IsSocialButton(Point point) { throw new NotImplementedException(); }
    private void HandleCloseRequest() { throw new NotImplementedException(); }
    private void OnFormClosing(object sender, FormClosingEventArgs e) { throw new NotImplementedException(); }
    private void RestoreFromTray() { throw new NotImplementedException(); }
    private void ApplyRoundedWindow() { throw new NotImplementedException(); }
    private void CreateDesktopShortcut() { throw new NotImplementedException(); }
}
