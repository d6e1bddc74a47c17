/*
 * Draws the borderless launcher on a fixed 1280×720 canvas scaled into the window, and maps clicks
 * on that canvas to actions. OnPaint draws the window buttons, social buttons and account card,
 * then either the account page or the home page with news, server choice and the launch button,
 * whose label and progress bar follow phase. ClickTarget is the one hit-test behind both mouse
 * handlers: a left press where it returns null drags the window, and a left release where it
 * returns an action runs it and repaints. Closing goes through HandleCloseRequest and
 * OnFormClosing, which hide the window to the tray unless forceClose is set or close_to_tray is
 * off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CalneFen.Setup;

internal sealed partial class SoulchainLauncherForm : Form
{
    /// <summary>
    /// Used for the primary button fill, the chosen server frame, the hovered account card frame,
    /// the news title and the progress fill.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(255, 215, 35);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        RectangleF viewport = CanvasViewport();
        // Width alone sets the scale for both axes; a 640-wide viewport gives 0.5, so every canvas
        // rectangle below is drawn at half size.
        float scale = viewport.Width / 1280f;
        g.TranslateTransform(viewport.X, viewport.Y);
        g.ScaleTransform(scale, scale);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The background is drawn first so every later shape lies over it.
        if (background != null) g.DrawImage(background, 0, 0, 1280, 720);

        using (var pen = new Pen(Color.White, 2f))
        {
            PaintButton(g, gearButton, null, null, false);
            // The gear is a circle of radius 6 centred 21,18 into its button, with eight spokes
            // running from radius 6 to 10.
            PointF gear = new PointF(gearButton.X + 21f, gearButton.Y + 18f);
            g.DrawEllipse(pen, gear.X - 6f, gear.Y - 6f, 12f, 12f);
            for (int i = 0; i < 8; i++)
            {
                // Spokes step by 45 degrees; i = 2 gives π/2, which points straight down because
                // screen y grows downward.
                double a = i * Math.PI / 4;
                g.DrawLine(pen, gear.X + (float)Math.Cos(a) * 6f, gear.Y + (float)Math.Sin(a) * 6f, gear.X + (float)Math.Cos(a) * 10f, gear.Y + (float)Math.Sin(a) * 10f);
            }
            PaintButton(g, minimizeButton, null, null, false);
            g.DrawLine(pen, minimizeButton.X + 13, minimizeButton.Y + 18, minimizeButton.Right - 13, minimizeButton.Y + 18);
            PaintButton(g, closeButton, null, null, false);
            // The close cross is two diagonals inset 14 from the sides and 11 from the top and
            // bottom.
            g.DrawLine(pen, closeButton.X + 14, closeButton.Y + 11, closeButton.Right - 14, closeButton.Bottom - 11);
            g.DrawLine(pen, closeButton.X + 14, closeButton.Bottom - 11, closeButton.Right - 14, closeButton.Y + 11);

            Rectangle[] socials = { telegramButton, boostyButton, youtubeButton };
            Image[] icons = { telegramIcon, boostyIcon, youtubeIcon };
            for (int i = 0; i < socials.Length; i++)
            {
                // The two arrays are matched by index; a missing icon is replaced by one letter of
                // "TBY", so i = 1 without an icon shows "B".
                PaintButton(g, socials[i], icons[i] == null ? "TBY".Substring(i, 1) : null, smallBoldFont, false);
                if (icons[i] != null) g.DrawImage(icons[i], socials[i].X + 8, socials[i].Y + 8, 24, 24);
            }

            if (accountCardExpanded)
            {
                using (var panel = new SolidBrush(Color.FromArgb(215, 18, 22, 30))) g.FillRectangle(panel, accountCard);
                using (var frame = new Pen(accountCard.Contains(hoverPoint) ? Accent : Color.FromArgb(90, 95, 102))) g.DrawRectangle(frame, accountCard);
                g.DrawString(nickname, navFont, Brushes.White, accountCard.X + 12, accountCard.Y + 6);
                g.DrawString("ЛОГИН  " + login, smallFont, Brushes.Silver, accountCard.X + 12, accountCard.Y + 32);
                g.DrawString("UID  " + uid + "   ·   " + accountRole, smallFont, Brushes.Silver, accountCard.X + 12, accountCard.Y + 52);
                PaintButton(g, accountHideButton, null, null, false);
                // Two strokes meeting at a point on the left form a left-pointing chevron.
                g.DrawLine(pen, accountHideButton.X + 17, accountHideButton.Y + 6, accountHideButton.X + 11, accountHideButton.Y + 12);
                g.DrawLine(pen, accountHideButton.X + 11, accountHideButton.Y + 12, accountHideButton.X + 17, accountHideButton.Y + 18);
            }
            else
            {
                PaintButton(g, accountShowButton, null, null, false);
                g.FillEllipse(Brushes.White, accountShowButton.X + 17, accountShowButton.Y + 6, 10, 10);
                // A pie starting at 180 degrees and sweeping 180 fills the upper half of its
                // ellipse, drawn below the filled circle.
                g.FillPie(Brushes.White, accountShowButton.X + 12, accountShowButton.Y + 18, 20, 20, 180, 180);
            }
        }

        // The account page returns early, so news, servers and launch buttons are not drawn there,
        // matching ClickTarget, which offers only the account buttons on that page.
        if (page == "ACCOUNT")
        {
            g.DrawString("АККАУНТ", titleFont, Brushes.White, accountPrimary.X - 4, 262);
            g.DrawString(token == null ? "Войдите или создайте аккаунт Soul Chain." : "Вы вошли как " + nickname + ".", bodyFont, Brushes.Silver, accountPrimary.X, 318);
            PaintButton(g, accountPrimary, token == null ? "ВОЙТИ" : "СМЕНИТЬ НИКНЕЙМ", navFont, true);
            // The second button is hidden when signed out on beta; ClickTarget checks the same
            // condition, and the two must change together.
            if (token != null || ReleaseEnvironment.Current != "beta") PaintButton(g, accountSecondary, token == null ? "СОЗДАТЬ АККАУНТ" : "СМЕНИТЬ ЛОГИН", navFont, false);
            if (token != null) PaintButton(g, accountTertiary, "СМЕНИТЬ ПАРОЛЬ", navFont, false);
            return;
        }

        var notes = new Rectangle(40, 500, 560, 178);
        using (var panel = new SolidBrush(Color.FromArgb(190, 18, 22, 30))) g.FillRectangle(panel, notes);
        using (var accent = new SolidBrush(Accent)) g.DrawString("НОВОСТИ SOUL CHAIN", navFont, accent, notes.X + 14, notes.Y + 10);
        using (var format = new StringFormat { Trimming = StringTrimming.EllipsisWord })
            g.DrawString(patchNotesText ?? "", bodyFont, Brushes.Gainsboro, new RectangleF(notes.X + 14, notes.Y + 40, notes.Width - 28, notes.Height - 50), format);

        PaintServer(g, betaServerButton, "ТЕСТОВЫЙ", "beta", betaServerOnline);
        PaintServer(g, publicServerButton, "ОСНОВНОЙ", "public", publicServerOnline);
        PaintButton(g, launchVanilla, "ORIGINAL DELTARUNE", smallBoldFont, false);

        // The same three phases make ClickTarget ignore the launch button, so it looks and acts
        // disabled at once.
        bool busy = phase == LauncherPhase.Starting || phase == LauncherPhase.CheckingUpdate || phase == LauncherPhase.Updating;
        // Only an idle launch button gets the yellow primary fill with black text; while busy it
        // takes the grey style with white text.
        PaintButton(g, launchSoul, null, null, !busy);
        Brush ink = busy ? Brushes.White : Brushes.Black;
        // While updating with updateProgress 42 the label reads "ОБНОВЛЕНИЕ 42%"; the other busy
        // phases show the waiting text.
        string label = phase == LauncherPhase.Updating ? "ОБНОВЛЕНИЕ " + updateProgress + "%" : busy ? "ПОДОЖДИТЕ…" : "ЗАПУСТИТЬ SOUL CHAIN";
        // The updater's detail line replaces the status only while updating and only when it has
        // text.
        string status = phase == LauncherPhase.Updating && !string.IsNullOrWhiteSpace(updateDetail) ? updateDetail : launcherStatus;
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
        {
            g.DrawString(label, navFont, ink, new RectangleF(launchSoul.X, launchSoul.Y + 2, launchSoul.Width, 44), format);
            g.DrawString(status, smallFont, ink, new RectangleF(launchSoul.X, launchSoul.Y + 44, launchSoul.Width, 16), format);
        }
        if (phase == LauncherPhase.Updating || phase == LauncherPhase.CheckingUpdate)
        {
            var track = new Rectangle(launchSoul.X, launchSoul.Bottom - 8, launchSoul.Width, 6);
            using (var back = new SolidBrush(Color.FromArgb(70, 74, 80))) g.FillRectangle(back, track);
            // Progress is clamped to 0–100 and scaled with integer arithmetic; a 300-wide track at
            // 42 fills 126 units.
            using (var fill = new SolidBrush(Accent)) g.FillRectangle(fill, track.X, track.Y, track.Width * Math.Max(0, Math.Min(100, updateProgress)) / 100, track.Height);
            // A 52-wide light strip is drawn updatePulse units from the track's left edge, over
            // the fill.
            using (var pulse = new SolidBrush(Color.FromArgb(160, 255, 255, 255))) g.FillRectangle(pulse, track.X + updatePulse, track.Y, 52, track.Height);
        }
    }

    private void PaintButton(Graphics g, Rectangle r, string text, Font font, bool primary)
    {
        // hoverPoint is compared with the same canvas rectangle, so it must hold canvas
        // coordinates.
        bool hover = r.Contains(hoverPoint);
        Color fill = primary ? (hover ? Color.FromArgb(255, 232, 105) : Accent) : (hover ? Color.FromArgb(230, 62, 66, 74) : Color.FromArgb(215, 35, 38, 43));
        using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, r);
        using (var pen = new Pen(primary || hover ? Color.FromArgb(255, 232, 105) : Color.FromArgb(90, 95, 102))) g.DrawRectangle(pen, r);
        // Without text only the box is drawn, and the caller draws its own glyph or icon on top.
        if (text == null) return;
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(text, font, primary ? Brushes.Black : Brushes.White, r, format);
    }

    private void PaintServer(Graphics g, Rectangle r, string name, string environment, bool online)
    {
        PaintButton(g, r, null, null, false);
        // The environment currently in use gets a 2-wide accent frame over the plain border.
        if (ReleaseEnvironment.Current == environment)
            using (var pen = new Pen(Accent, 2f)) g.DrawRectangle(pen, r);
        g.DrawString(name, navFont, Brushes.White, r.X + 10, r.Y + 4);
        using (var dot = new SolidBrush(online ? Color.FromArgb(90, 220, 110) : Color.FromArgb(235, 90, 90))) g.FillEllipse(dot, r.X + 12, r.Y + 32, 8, 8);
        g.DrawString(online ? "В СЕТИ" : "НЕ В СЕТИ", smallFont, Brushes.Silver, r.X + 24, r.Y + 28);
    }

    // What a left click on this canvas point does; null where the window is only dragged.
    private Action ClickTarget(Point p)
    {
        // Tests run top to bottom and the first match wins, which decides the action where
        // rectangles overlap; the window buttons come first.
        if (closeButton.Contains(p)) return HandleCloseRequest;
        if (minimizeButton.Contains(p)) return () => WindowState = FormWindowState.Minimized;
        if (gearButton.Contains(p)) return ShowSettingsDialog;
        if (telegramButton.Contains(p)) return () => OpenLink("https://example.com/soulchain/telegram");
        if (boostyButton.Contains(p)) return () => OpenLink("https://example.com/soulchain/boosty");
        if (youtubeButton.Contains(p)) return () => OpenLink("https://example.com/soulchain/youtube");
        if (accountCardExpanded && accountHideButton.Contains(p)) return () => { accountCardExpanded = false; WriteLauncherPreference("account_card_expanded", false); };
        // A click elsewhere on the card toggles between the account and home pages.
        if (accountCardExpanded && accountCard.Contains(p)) return () => page = page == "ACCOUNT" ? "HOME" : "ACCOUNT";
        if (!accountCardExpanded && accountShowButton.Contains(p)) return () => { accountCardExpanded = true; WriteLauncherPreference("account_card_expanded", true); };
        // On the account page only the account buttons act; a press anywhere else there drags the
        // window.
        if (page == "ACCOUNT")
        {
            // Signed out, the primary button opens the sign-in dialog; signed in, it changes the
            // nickname.
            if (accountPrimary.Contains(p)) return () => { if (token == null) ShowAccountDialog(false); else ChangeAccount("nickname"); };
            if (accountSecondary.Contains(p) && (token != null || ReleaseEnvironment.Current != "beta")) return () => { if (token == null) ShowAccountDialog(true); else ChangeAccount("username"); };
            if (accountTertiary.Contains(p) && token != null) return () => ChangeAccount("password");
            return null;
        }
        // While busy the launch button gives null, so a press on it drags the window instead.
        if (launchSoul.Contains(p) && phase != LauncherPhase.Starting && phase != LauncherPhase.CheckingUpdate && phase != LauncherPhase.Updating) return LaunchSoulchain;
        if (launchVanilla.Contains(p)) return LaunchVanilla;
        if (betaServerButton.Contains(p)) return () => SelectEnvironment("beta");
        if (publicServerButton.Contains(p)) return () => SelectEnvironment("public");
        return null;
    }

    private void OpenLink(string url)
    {
        try
        {
            // Process.Start with a URL hands it to the shell's default handler; the using disposes
            // whatever process object comes back.
            using (Process.Start(url)) { }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // When the shell cannot open it, the URL is shown so it can be copied by hand.
            MessageBox.Show(this, "Не удалось открыть ссылку в браузере. Откройте её вручную:\r\n" + url, "Лаунчер Soul Chain", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OnMouseDown(object sender, MouseEventArgs e)
    {
        // Only a left press outside every click target starts a drag, so buttons keep their
        // clicks.
        if (e.Button != MouseButtons.Left || ClickTarget(ToCanvas(e.Location)) != null) return;
        try
        {
            // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION lets Windows move the
            // window as if its title bar were dragged; if the native call cannot be bound, the
            // press does nothing.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    private void OnMouseUp(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // The target is found again at release, so a press on one button released over another
        // runs the second one.
        Action action = ClickTarget(ToCanvas(e.Location));
        if (action == null) return;
        action();
        // Repaint after each action, since actions change state such as the page, the card or the
        // phase that OnPaint draws.
        Invalidate();
    }

    private bool IsSocialButton(Point point)
    {
        return telegramButton.Contains(point) || boostyButton.Contains(point) || youtubeButton.Contains(point);
    }

    private void HandleCloseRequest()
    {
        // close_to_tray defaults to true; the tray icon is shown before hiding so RestoreFromTray
        // can bring the window back.
        if (!forceClose && ReadLauncherPreference("close_to_tray", true))
        {
            trayIcon.Visible = true;
            Hide();
            return;
        }
        // forceClose is set before Close so OnFormClosing does not turn this close back into
        // hiding.
        forceClose = true;
        Close();
    }

    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // Form.Close called from code also arrives as UserClosing, which is why forced closes set
        // forceClose first; other reasons, such as Windows shutting down, close at once.
        if (forceClose || e.CloseReason != CloseReason.UserClosing || !ReadLauncherPreference("close_to_tray", true)) return;
        e.Cancel = true;
        HandleCloseRequest();
    }

    private void RestoreFromTray()
    {
        trayIcon.Visible = false;
        Show();
        // A window hidden while minimized is restored to normal size before it is activated.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ApplyRoundedWindow()
    {
        // A zero-sized client area, as when minimized, keeps its current region.
        if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
        const int d = 28;
        using (var path = new GraphicsPath())
        {
            // Four arcs of diameter 28 give corners of radius 14.
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(ClientSize.Width - d, 0, d, d, 270, 90);
            path.AddArc(ClientSize.Width - d, ClientSize.Height - d, d, d, 0, 90);
            path.AddArc(0, ClientSize.Height - d, d, d, 90, 90);
            path.CloseFigure();
            // The previous region is disposed only after the new one is in place.
            Region old = Region;
            Region = new Region(path);
            if (old != null) old.Dispose();
        }
    }

    // The root shim SOUL CHAIN.exe stays in place across updates; the versioned launcher path does not.
    private void CreateDesktopShortcut()
    {
        try
        {
            string target = Path.Combine(root, "SOUL CHAIN.exe");
            if (!File.Exists(target)) throw new FileNotFoundException("В папке игры нет SOUL CHAIN.exe. Выполните восстановление Soul Chain.", target);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            // The .url file holds a file: URI with spaces percent-encoded and takes its icon from
            // the same exe; an existing shortcut of that name is overwritten.
            File.WriteAllText(Path.Combine(desktop, "SOUL CHAIN.url"),
                "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri + "\r\nIconFile=" + target + "\r\nIconIndex=0\r\n", Encoding.Default);
            MessageBox.Show("Ярлык SOUL CHAIN добавлен на рабочий стол.", "Лаунчер Soul Chain", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            // Any failure, including the missing shim, is logged and shown to the user.
            SetupLog.Write("ЛАУНЧЕР: ярлык на рабочем столе не создан: " + error.Message);
            MessageBox.Show("Не удалось создать ярлык на рабочем столе: " + UserError(error), "Лаунчер Soul Chain", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
