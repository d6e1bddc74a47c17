/*
 * Clicks the launcher's canvas rectangles and drives its close, tray and desktop-shortcut
 * behaviour on a fake game root marked as installed. Drive runs the form through OnUiThread and
 * waits for Offline or Ready. Meanwhile it closes every other visible form, recording its type,
 * title, message text and tab names, so a test can check which dialog each action opened. Click
 * turns a named rectangle field into a mouse-up at its centre, scaled into the client area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    // The launcher window on an installed root, constructed past the licence gate.
    static SoulchainLauncherForm NewLauncher(string root)
    {
        string install = Path.Combine(root, "SoulChain", "environments", "public");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "current.json"), "{\"schema\":1,\"environment\":\"public\",\"version\":\"0.1.0-beta.7\",\"components\":{}}");
        return new SoulchainLauncherForm(new[] { "--game-root", root });
    }

    // Runs the launcher, waits for its start to settle, and closes every dialog it opens, noting what each said.
    static void Drive(string root, Action<SoulchainLauncherForm, List<string>> drive)
    {
        TestSupport.OnUiThread(() => NewLauncher(root), form =>
        {
            var launcher = (SoulchainLauncherForm)form;
            var seen = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToArray())
                    {
                        FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        string tabs = string.Join(",", dialog.Controls.OfType<TabControl>().SelectMany(t => t.TabPages.Cast<TabPage>()).Select(p => p.Text));
                        // Each entry reads "Type: title text" with any tab page names joined by
                        // commas, which the settings hub assertion relies on.
                        seen.Add(dialog.GetType().Name + ": " + dialog.Text + " " + (text == null ? "" : text.GetValue(dialog)) + tabs);
                        dialog.Close();
                    }
                };
                timer.Start();
                Assert.True(TestSupport.WaitUntil(() => TestSupport.Get<object>(launcher, "phase").ToString() == "Offline" || TestSupport.Get<object>(launcher, "phase").ToString() == "Ready"));
                drive(launcher, seen);
            }
        });
    }

    // A left click at the centre of a canvas rectangle, mapped into the client area.
    static void Click(SoulchainLauncherForm form, string rectangle)
    {
        Rectangle r = TestSupport.Get<Rectangle>(form, rectangle);
        RectangleF viewport = (RectangleF)TestSupport.Call(form, "CanvasViewport");
        // Canvas coordinates assume a 1280-wide design, so with a 640-wide viewport at (0, 0) the
        // scale is 0.5 and a rectangle (100, 200, 80, 40) is clicked at (70, 110).
        float scale = viewport.Width / 1280f;
        var point = new Point((int)(viewport.X + (r.X + r.Width / 2) * scale), (int)(viewport.Y + (r.Y + r.Height / 2) * scale));
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });
    }

    [Fact]
    public void EachCanvasRectangleDoesItsJob()
    {
        Drive(TestSupport.FakeGameRoot(), (form, seen) =>
        {
            // after returns the last dialog recorded by the click, or "nothing" when no new dialog
            // appeared.
            Func<string, string> after = name => { int count = seen.Count; Click(form, name); return seen.Count > count ? seen.Last() : "nothing"; };
            // The form is logged out, with the account card expanded and close_to_tray on, so the
            // close button below hides the window rather than quitting.
            TestSupport.Set(form, "token", null);
            TestSupport.Set(form, "accountCardExpanded", true);
            TestSupport.Call(form, "WriteLauncherPreference", "close_to_tray", true);
            Assert.Contains("КУПИТЕ ОФИЦИАЛЬНУЮ ЛИЦЕНЗИЮ", after("launchSoul"));
            Assert.Contains("DELTARUNE не найден", after("launchVanilla"));
            Assert.Contains("не поддерживает тестовый сервер", after("betaServerButton"));
            Assert.Contains("https://example.com/soulchain/telegram", after("telegramButton"));
            Assert.Contains("SettingsHubForm: Лаунчер Soul Chain — настройки АККАУНТ,ОБЩИЕ,УПРАВЛЕНИЕ", after("gearButton"));

            // On the home page accountPrimary opens nothing; after accountCard switches to ACCOUNT
            // it opens AccountForm, and with a token set accountTertiary opens the password form.
            Assert.Equal("nothing", after("accountPrimary"));
            after("accountCard");
            Assert.Equal("ACCOUNT", TestSupport.Get<string>(form, "page"));
            Assert.StartsWith("AccountForm", after("accountPrimary"));
            TestSupport.Set(form, "token", "session");
            Assert.StartsWith("AccountChangeForm: Лаунчер Soul Chain — пароль", after("accountTertiary"));
            after("accountCard");
            Assert.Equal("HOME", TestSupport.Get<string>(form, "page"));

            after("accountHideButton");
            // Each read uses the opposite default, so the assertion proves that the hide and show
            // buttons stored the value.
            Assert.False((bool)TestSupport.Call(form, "ReadLauncherPreference", "account_card_expanded", true));
            after("accountShowButton");
            Assert.True((bool)TestSupport.Call(form, "ReadLauncherPreference", "account_card_expanded", false));

            after("minimizeButton");
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
            after("closeButton");
            Assert.False(form.Visible);
        });
    }

    [Fact]
    public void CloseGoesToTheTrayOrQuitsAsThePreferenceSays()
    {
        Drive(TestSupport.FakeGameRoot(), (form, seen) =>
        {
            bool quit = false;
            // Keeps the window alive: a close the launcher did not cancel sets quit and is
            // cancelled anyway, and from then on closes are no longer cancelled.
            form.FormClosing += (s, e) => { if (quit) return; quit = !e.Cancel; e.Cancel = true; };
            var tray = TestSupport.Get<NotifyIcon>(form, "trayIcon");

            TestSupport.Call(form, "WriteLauncherPreference", "close_to_tray", true);
            // With close_to_tray on, Escape and a plain Close both hide the window and show the
            // tray icon without quitting.
            TestSupport.Call(form, "OnLauncherKeyDown", form, new KeyEventArgs(Keys.Escape));
            Assert.True(tray.Visible && !form.Visible && !quit);
            TestSupport.Call(form, "OnTrayOpenClick", form, EventArgs.Empty);
            Assert.True(form.Visible && !tray.Visible);
            form.Close();
            Assert.True(tray.Visible && !form.Visible && !quit);
            // The window is restored before the preference is turned off, so HandleCloseRequest
            // runs on a visible window and must quit and hide the tray icon.
            TestSupport.Call(form, "RestoreFromTray");

            TestSupport.Call(form, "WriteLauncherPreference", "close_to_tray", false);
            TestSupport.Call(form, "HandleCloseRequest");
            Assert.True(quit && !tray.Visible);
        });
    }

    [Fact]
    public void DesktopShortcutOpensTheRootShim()
    {
        string root = TestSupport.FakeGameRoot(), desktop = TestSupport.NewDirectory("desktop");
        // The test points XDG_DESKTOP_DIR at a temporary folder and restores the previous value in
        // finally.
        string before = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        try
        {
            Drive(root, (form, seen) =>
            {
                TestSupport.Call(form, "CreateDesktopShortcut");
                // Without SOUL CHAIN.exe in the root no shortcut is made; once the file exists the
                // shortcut is added.
                Assert.Contains("В папке игры нет SOUL CHAIN.exe", seen.Last());
                File.WriteAllText(Path.Combine(root, "SOUL CHAIN.exe"), "root shim");
                TestSupport.Call(form, "CreateDesktopShortcut");
                Assert.Contains("Ярлык SOUL CHAIN добавлен", seen.Last());
            });
            string shortcut = File.ReadAllText(Path.Combine(desktop, "SOUL CHAIN.url"));
            // The shortcut is a .url file whose URL line is the shim's file URI followed by CRLF.
            Assert.Contains("URL=" + new Uri(Path.Combine(root, "SOUL CHAIN.exe")).AbsoluteUri + "\r\n", shortcut);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", before); }
    }
}
