using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

sealed partial class SoulchainLauncherForm : Form {
    sealed partial class SettingsHubForm : Form {
        /// <summary>
        /// Everything that reads a preference or a toggle depends on the order here: the controls
        /// are created, then the file is loaded, then the pages are built from it.
        /// </summary>
        public SettingsHubForm(SoulchainLauncherForm launcher, string settingsPath, string launcherPreferencesPath) {
            // Keys match regardless of case, so "Auto_Start" in the file and "auto_start" in code
            // are one entry.
            preferences = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // These controls are fields and not page locals because SavePreferences reads their
            // state after the pages are built.
            autoStart = new CheckBox(); reopenAfterGame = new CheckBox(); backgroundUpdates = new CheckBox(); steamLaunchGuard = new CheckBox();
            closeToTray = new RadioButton(); closeCompletely = new RadioButton(); accountIdentity = new Label();
            owner = launcher; gameSettingsPath = settingsPath; preferencesPath = launcherPreferencesPath;
            // Element 0 is shown as the version and element 1 as the build, so the array must hold
            // at least two entries.
            string[] identity = owner.ResolveDisplayedReleaseIdentity();
            displayedVersion = identity[0]; displayedBuild = identity[1];
            Text = "Лаунчер Soul Chain — настройки"; ClientSize = new Size(980, 650); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(25,28,33); ForeColor = Color.White;
            // LoadPreferences must finish before the Build*Page calls, because Preference() reads
            // the dictionary it fills.
            Icon=SoulchainLauncherForm.AppIcon; ShowIcon=true; Font = new Font("Segoe UI", 10F); LoadPreferences();
            var title = new Label { Text="НАСТРОЙКИ", Left=26, Top=18, Width=500, Height=40, Font=new Font("Segoe UI",22F,FontStyle.Bold), ForeColor=Color.White }; Controls.Add(title);
            var version = new Label { Text=displayedVersion, Left=770, Top=30, Width=160, Height=24, TextAlign=ContentAlignment.MiddleRight, ForeColor=Color.Silver }; Controls.Add(version);
            // With OwnerDrawFixed and Fixed sizing, every tab is 154x38 and DrawTab paints all of
            // its pixels.
            var tabs = new TabControl { Left=20, Top=70, Width=940, Height=520, Appearance=TabAppearance.Normal, DrawMode=TabDrawMode.OwnerDrawFixed, ItemSize=new Size(154,38), SizeMode=TabSizeMode.Fixed };
            tabs.DrawItem += DrawTab; tabs.TabPages.Add(BuildAccountPage()); tabs.TabPages.Add(BuildGeneralPage()); tabs.TabPages.Add(BuildControlsPage()); tabs.TabPages.Add(BuildUpdatesPage()); tabs.TabPages.Add(BuildInstallationPage()); tabs.TabPages.Add(BuildAboutPage()); Controls.Add(tabs);
            // Close() raises FormClosing, which saves again, so pressing Done writes the file
            // twice.
            var done = HubButton("ГОТОВО", 810, 600, 150, 36, true); done.Click += delegate { SavePreferences(); DialogResult = DialogResult.OK; Close(); }; Controls.Add(done);
            AcceptButton=done;
            // Every way of closing saves, including the title bar, Esc and the repair and
            // uninstall buttons.
            FormClosing += delegate { SavePreferences(); };
        }
        TabPage NewPage(string title) { return new TabPage(title) { BackColor=Color.FromArgb(31,34,39), ForeColor=Color.White, Padding=new Padding(20) }; }
        TabPage BuildAccountPage() {
            var page=NewPage("АККАУНТ"); AddSectionTitle(page, "АККАУНТ SOUL CHAIN", 22);
            accountIdentity.SetBounds(28,76,820,96); accountIdentity.Font=new Font("Segoe UI",12F); accountIdentity.ForeColor=Color.Gainsboro; page.Controls.Add(accountIdentity);
            var primary=HubButton("",28,194,230,44,true);
            var secondary=HubButton("",278,194,230,44,false);
            var password=HubButton("СМЕНИТЬ ПАРОЛЬ",528,194,230,44,false);
            // A null owner.token means signed out. When the secondary button is hidden, the
            // primary widens to 480 px, the span of both slots: 28 to 258, a 20 px gap, then 278
            // to 508.
            Action refreshAccount=delegate { bool signedIn=owner.token!=null; RefreshAccountIdentity(); primary.Text=signedIn?"СМЕНИТЬ НИКНЕЙМ":"ВОЙТИ"; secondary.Text=signedIn?"СМЕНИТЬ ЛОГИН":"СОЗДАТЬ АККАУНТ"; password.Visible=signedIn;
                secondary.Visible=signedIn || CalneFen.Setup.ReleaseEnvironment.Current!="beta"; primary.Width=secondary.Visible?230:480; };
            // The dialogs can sign in or change the account, so the labels and buttons are
            // refreshed after each one.
            primary.Click += delegate { if(owner.token==null) owner.ShowAccountDialog(false, null); else owner.ChangeAccount("nickname"); refreshAccount(); };
            secondary.Click += delegate { if(owner.token==null) owner.ShowAccountDialog(true, null); else owner.ChangeAccount("username"); refreshAccount(); };
            password.Click += delegate { owner.ChangeAccount("password"); refreshAccount(); };
            refreshAccount();
            page.Controls.Add(primary); page.Controls.Add(secondary); page.Controls.Add(password);
            return page;
        }
        TabPage BuildGeneralPage() {
            var page=NewPage("ОБЩИЕ"); AddSectionTitle(page, "НАСТРОЙКИ ЗАПУСКА", 22);
            // Only auto_start defaults to off; the other toggles default to on when the file has
            // no valid value.
            ConfigureToggle(autoStart, "Автоматически запускать лаунчер при запуске ПК", 28, 76, Preference("auto_start", false));
            ConfigureToggle(reopenAfterGame, "После выхода из Soul Chain снова показывать главное окно", 28, 126, Preference("reopen_after_game", true));
            ConfigureToggle(steamLaunchGuard, "Заменять запуск DELTARUNE.exe на лаунчер Soul Chain", 28, 176, Preference("steam_launch_guard", true));
            page.Controls.Add(autoStart); page.Controls.Add(reopenAfterGame); page.Controls.Add(steamLaunchGuard);
            AddDescription(page, "Данная служба заменяет запуск deltarune.exe на наш лаунчер, который позволит вам запускать как оригинальный deltarune, так и Soul Chain, ваши локализации и модификации оригинального deltarune никуда не пропадут.", 48, 216, 800);
            AddSectionTitle(page, "ЗАКРЫТИЕ", 306);
            closeToTray.SetBounds(30,350,540,34); closeToTray.Text="Свернуть в область уведомлений"; closeToTray.ForeColor=Color.White; closeToTray.Checked=Preference("close_to_tray", true); closeToTray.BackColor=Color.Transparent;
            // Only close_to_tray is stored, so this button's state is always derived as its
            // inverse. The two radio buttons share a page and exclude each other.
            closeCompletely.SetBounds(30,394,540,34); closeCompletely.Text="Полностью выйти из лаунчера"; closeCompletely.ForeColor=Color.White; closeCompletely.Checked=!closeToTray.Checked; closeCompletely.BackColor=Color.Transparent;
            page.Controls.Add(closeToTray); page.Controls.Add(closeCompletely); page.AutoScroll=true; return page;
        }
        TabPage BuildControlsPage() {
            var page=NewPage("УПРАВЛЕНИЕ"); AddSectionTitle(page, "УПРАВЛЕНИЕ SOUL CHAIN", 22);
            var button=HubButton("ОТКРЫТЬ РЕДАКТОР УПРАВЛЕНИЯ",28,82,360,48,true);
            // The editor works on gameSettingsPath, not on the launcher preferences file, and it
            // is disposed when its modal dialog returns.
            button.Click += delegate { using(var editor=new ControlSettingsForm(gameSettingsPath)) editor.ShowDialog(this); };
            page.Controls.Add(button);
            AddDescription(page, "Редактор изменяет управление только в Soul Chain.\r\nУправление ванильной DELTARUNE настраивается в самой игре.", 28,158,820);
            return page;
        }
        TabPage BuildUpdatesPage() {
            var page=NewPage("ОБНОВЛЕНИЯ"); AddSectionTitle(page, "ОБНОВЛЕНИЕ ЛАУНЧЕРА", 22);
            ConfigureToggle(backgroundUpdates, "Разрешить проверку обновлений в фоновом режиме", 28, 82, Preference("background_updates", true)); page.Controls.Add(backgroundUpdates);
            var check=HubButton("ПРОВЕРИТЬ НАЛИЧИЕ НОВОЙ ВЕРСИИ",28,150,360,46,true); check.Click += delegate { CheckForUpdates(); }; page.Controls.Add(check);
            AddSectionTitle(page, "ЯРЛЫК SOUL CHAIN", 236);
            var shortcut=HubButton("ДОБАВИТЬ ЯРЛЫК НА РАБОЧИЙ СТОЛ",28,292,420,46,false); shortcut.Click += delegate { owner.CreateDesktopShortcut(); }; page.Controls.Add(shortcut);
            return page;
        }
        TabPage BuildInstallationPage() {
            var page=NewPage("УСТАНОВКА"); AddSectionTitle(page, "ОБСЛУЖИВАНИЕ SOUL CHAIN", 22);
            // The repair itself runs on a worker thread, so this returns at once and the hub
            // closes while the repair is still in progress.
            var repair=HubButton("ВОССТАНОВИТЬ SOUL CHAIN",28,82,360,46,true); repair.Click+=delegate { SavePreferences(); owner.BeginRepairInstallation(); Close(); }; page.Controls.Add(repair);
            AddDescription(page, "Установка последней актуальной версии", 28,142,820);
            AddSectionTitle(page, "УДАЛЕНИЕ", 236);
            // The hub closes only when BeginFullUninstall reports true; otherwise it stays open.
            var uninstall=HubButton("ПОЛНОСТЬЮ УДАЛИТЬ SOUL CHAIN",28,292,420,46,false); uninstall.ForeColor=Color.FromArgb(255,120,120); uninstall.Click+=delegate { SavePreferences(); if(owner.BeginFullUninstall()) Close(); }; page.Controls.Add(uninstall);
            AddDescription(page, "Удаление игры и восстановление папки STEAM", 28,354,820);
            return page;
        }
        TabPage BuildAboutPage() {
            var page=NewPage("О ЛАУНЧЕРЕ"); AddSectionTitle(page, "ЛАУНЧЕР SOUL CHAIN", 22);
            AddDescription(page, "Версия: "+displayedVersion+"\r\nСборка: "+displayedBuild, 28,78,820);
            var update=HubButton("ПРОВЕРИТЬ НОВУЮ ВЕРСИЮ",28,178,300,44,false); update.Click+=delegate { CheckForUpdates(); };
            page.Controls.Add(update); return page;
        }
        /// <summary>
        /// Saved first because an available update starts the updater, which closes this launcher.
        /// </summary>
        void CheckForUpdates() { SavePreferences();owner.BeginUpdateCheck(true); }
        void RefreshAccountIdentity() { accountIdentity.Text = owner.token == null ? "Вы не вошли в аккаунт." : "НИКНЕЙМ  " + owner.nickname + "\r\nЛОГИН     " + owner.login + "\r\nUID       " + owner.uid; }
        void DrawTab(object sender, DrawItemEventArgs e) {
            TabControl tabs=(TabControl)sender; bool active=e.Index==tabs.SelectedIndex;
            // The brush and the font are created and disposed on each draw call.
            using(var brush=new SolidBrush(active?Color.FromArgb(58,62,68):Color.FromArgb(35,38,43))) e.Graphics.FillRectangle(brush,e.Bounds);
            using(var font=new Font("Segoe UI",9F,FontStyle.Bold)) TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,font,e.Bounds,active?Color.White:Color.Silver,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            // The selected tab gets a 3 px accent strip along its bottom edge.
            if(active) using(var accent=new SolidBrush(Color.FromArgb(255,215,35))) e.Graphics.FillRectangle(accent,e.Bounds.Left,e.Bounds.Bottom-3,e.Bounds.Width,3);
        }
        void LoadPreferences() {
            // With no file, the dictionary stays empty and every Preference() call returns its
            // fallback.
            if(!File.Exists(preferencesPath)) return;
            // Each line splits at the first '=', so a value may itself contain '='. Lines with no
            // '=', or with '=' at index 0, are skipped, and a later duplicate key overwrites an
            // earlier one. Example: " auto_start = True " gives key "auto_start" and value "True".
            foreach(string line in File.ReadAllLines(preferencesPath)) { int separator=line.IndexOf('='); if(separator>0) preferences[line.Substring(0,separator).Trim()]=line.Substring(separator+1).Trim(); }
        }
        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case; anything else, such as "1" or
        /// "yes", yields the fallback.
        /// </summary>
        bool Preference(string key, bool fallback) { string value; bool result; return preferences.TryGetValue(key,out value) && bool.TryParse(value,out result) ? result : fallback; }
        void SavePreferences() {
            // Keys read from the file that no control owns stay in the dictionary and are written
            // back unchanged. The values become "True" or "False".
            preferences["auto_start"]=autoStart.Checked.ToString(); preferences["reopen_after_game"]=reopenAfterGame.Checked.ToString(); preferences["background_updates"]=backgroundUpdates.Checked.ToString(); preferences["steam_launch_guard"]=steamLaunchGuard.Checked.ToString(); preferences["close_to_tray"]=closeToTray.Checked.ToString();
            // Sorting by key keeps the file's line order stable from one save to the next.
            var builder=new StringBuilder(); foreach(var pair in preferences.OrderBy(x=>x.Key)) builder.AppendLine(pair.Key+"="+pair.Value);
            // The data is written in full to .tmp, as UTF-8 without a BOM, before it replaces the
            // real file, so an interrupted write never truncates the preferences.
            string temporary=preferencesPath+".tmp"; File.WriteAllText(temporary,builder.ToString(),new UTF8Encoding(false));
            // File.Replace requires the destination to exist, hence the Move on the first save.
            // The previous contents are kept as .bak.
            if(File.Exists(preferencesPath)) File.Replace(temporary,preferencesPath,preferencesPath+".bak",true); else File.Move(temporary,preferencesPath);
            // The Run value is quoted so that an executable path with spaces parses as one
            // command. DeleteValue(..., false) does not throw when the value is absent, and a
            // missing key skips the step. Access denials are ignored, so the preferences file
            // still counts as saved.
            try { using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true)) { if(key!=null) { if(autoStart.Checked) key.SetValue("Soul Chain","\""+Application.ExecutablePath+"\""); else key.DeleteValue("Soul Chain",false); } } }
            catch(UnauthorizedAccessException) { } catch(System.Security.SecurityException) { }
        }
        static void ConfigureToggle(CheckBox box, string text, int x, int y, bool value) { box.SetBounds(x,y,820,38); box.Text=text; box.Checked=value; box.ForeColor=Color.White; box.BackColor=Color.Transparent; }
        static void AddSectionTitle(Control page, string text, int y) { page.Controls.Add(new Label { Text=text, Left=28, Top=y, Width=820, Height=32, Font=new Font("Segoe UI",13F,FontStyle.Bold), ForeColor=Color.White }); }
        static void AddDescription(Control page, string text, int x, int y, int width) { page.Controls.Add(new Label { Text=text, Left=x, Top=y, Width=width, Height=72, Font=new Font("Segoe UI",10F), ForeColor=Color.Silver }); }
        static Button HubButton(string text,int x,int y,int width,int height,bool primary) { var b=new Button{Text=text,Left=x,Top=y,Width=width,Height=height,FlatStyle=FlatStyle.Flat,BackColor=primary?Color.FromArgb(255,215,35):Color.FromArgb(48,52,58),ForeColor=primary?Color.Black:Color.White,Font=new Font("Segoe UI",9F,FontStyle.Bold),Cursor=Cursors.Hand}; b.FlatAppearance.BorderColor=primary?Color.FromArgb(255,232,105):Color.FromArgb(90,95,102); return b; }
    }
    sealed partial class AccountForm : Form {
        /// <summary>
        /// registerMode, emailStage and registrationWarningAcknowledged are the only mutable state;
        /// everything else is fixed at construction.
        /// </summary>
        readonly Func<bool,string,string,string,string> submitAccount; readonly bool registrationPolicyAvailable; readonly bool registrationEnabled; readonly TextBox username=new TextBox(),password=new TextBox(),confirmation=new TextBox(),betaEmail=new TextBox(); readonly bool betaEmailRequired; readonly string betaEmailPrompt; readonly Label confirmationLabel=new Label(),betaEmailLabel=new Label(),requirements=new Label(),error=new Label(); readonly Button loginTab=new Button(),registerTab=new Button(),submit=new Button(); bool registerMode,emailStage,registrationWarningAcknowledged;
        public AccountForm(bool initialRegisterMode, bool policyAvailable, bool allowRegistration, bool emailRequired, string emailPrompt, string suggestedUsername, Func<bool,string,string,string,string> callback) {
            // Register mode can start only if registration is enabled. A blank prompt falls back
            // to the built-in text, and any other prompt is trimmed.
            submitAccount=callback; registrationEnabled=allowRegistration; registerMode=initialRegisterMode&&registrationEnabled; registrationPolicyAvailable=policyAvailable; betaEmailRequired=emailRequired; betaEmailPrompt=String.IsNullOrWhiteSpace(emailPrompt)?"Введите разрешённую почту для создания аккаунта Soul Chain":emailPrompt.Trim();
            // With no system frame, PaintAccount draws the border and the title.
            Text="Лаунчер Soul Chain — аккаунт"; Width=620; Height=590; StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.None; BackColor=Color.FromArgb(10,15,25); ForeColor=Color.White; Font=new Font("Segoe UI",10F); DoubleBuffered=true; ShowInTaskbar=false;
            Icon=SoulchainLauncherForm.AppIcon; ShowIcon=true;
            Paint += PaintAccount;
            var close=FlatButton("X",570,14,34,34,false); close.Font=new Font("Segoe UI",10F,FontStyle.Bold); close.Click+=delegate{ DialogResult=DialogResult.Cancel; Close(); }; Controls.Add(close);
            // Without registration, the login tab widens to 492 px, covering both tab slots: 64 to
            // 298, a 24 px gap, then 322 to 556.
            loginTab.SetBounds(64,112,234,50); registerTab.SetBounds(322,112,234,50); ConfigureButton(loginTab); ConfigureButton(registerTab); loginTab.Text="ВОЙТИ"; registerTab.Text="РЕГИСТРАЦИЯ"; loginTab.Click+=delegate{SetMode(false);}; registerTab.Click+=delegate{SetMode(true);}; registerTab.Visible=registrationEnabled; if(!registrationEnabled) loginTab.SetBounds(64,112,492,50); Controls.Add(loginTab); Controls.Add(registerTab);
            // A null suggestion becomes an empty box.
            AddFieldLabel("ЛОГИН",64,188); ConfigureField(username,64,214); Controls.Add(username); username.Text=suggestedUsername??"";
            AddFieldLabel("ПАРОЛЬ",64,276); ConfigureField(password,64,302); password.UseSystemPasswordChar=true; Controls.Add(password);
            confirmationLabel.Text="ПОВТОРИТЕ ПАРОЛЬ"; confirmationLabel.SetBounds(64,364,300,22); confirmationLabel.ForeColor=Color.Gainsboro; confirmationLabel.BackColor=Color.Transparent; Controls.Add(confirmationLabel);
            ConfigureField(confirmation,64,390); confirmation.UseSystemPasswordChar=true; Controls.Add(confirmation);
            betaEmailLabel.Text=betaEmailPrompt; betaEmailLabel.SetBounds(64,442,492,42); betaEmailLabel.ForeColor=Color.Gainsboro; betaEmailLabel.BackColor=Color.Transparent; betaEmailLabel.AutoEllipsis=true; Controls.Add(betaEmailLabel);
            ConfigureField(betaEmail,64,486); betaEmail.MaxLength=254; Controls.Add(betaEmail);
            // These bounds are the email-stage layout. SetMode at the end of the constructor calls
            // SetEmailStage(false), which moves requirements, error and submit up to y 430, 468
            // and 516.
            requirements.SetBounds(64,532,492,34); requirements.ForeColor=Color.Silver; requirements.BackColor=Color.Transparent; requirements.Font=new Font("Segoe UI",8F); Controls.Add(requirements);
            error.SetBounds(64,570,492,42); error.ForeColor=Color.FromArgb(255,116,116); error.BackColor=Color.Transparent; error.TextAlign=ContentAlignment.MiddleLeft; Controls.Add(error);
            submit.SetBounds(64,624,492,52); ConfigureButton(submit); submit.Click+=Submit; Controls.Add(submit); AcceptButton=submit; SetMode(registerMode);
        }
        /// <summary>
        /// The border is inset by 1 px and sized Width-3 by Height-3 so that the right and bottom
        /// lines stay inside the client area.
        /// </summary>
        void PaintAccount(object sender,PaintEventArgs e){ Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; using(var accent=new SolidBrush(Color.FromArgb(238,193,34))) g.FillRectangle(accent,0,0,7,Height); using(var border=new Pen(Color.FromArgb(82,95,118),1F)) g.DrawRectangle(border,1,1,Width-3,Height-3); using(var title=new Font("Segoe UI",25F,FontStyle.Bold)) g.DrawString("SOULCHAIN",title,Brushes.White,62,34); using(var font=new Font("Segoe UI",9F)) g.DrawString("ЕДИНЫЙ АККАУНТ ДЛЯ ЛАУНЧЕРА И ИГРЫ",font,Brushes.Silver,66,78); }
        /// <summary>
        /// A request for register mode is forced off when registration is disabled. The error text
        /// is cleared first, so only the policy warning can remain. In login mode, the hint depends
        /// on whether registration is open and whether the environment is "beta".
        /// </summary>
        void SetMode(bool value){ if(value&&!registrationEnabled) value=false; registerMode=value; error.Text=""; confirmation.Visible=value; confirmationLabel.Visible=value; SetEmailStage(false); requirements.Text=value?"Логин: 3–24, только A–Z, 0–9, _. Пароль: 8–128, без пробелов, минимум одна цифра.":registrationEnabled?"Логин: 1–24, только A–Z, 0–9, _.":CalneFen.Setup.ReleaseEnvironment.Current=="beta"?"Beta: вход только в существующий аккаунт с ролью BETA или CREATOR.":"Регистрация временно недоступна. Повторите попытку позже."; if(value&&!registrationPolicyAvailable) error.Text="Не удалось получить правила регистрации. Вход в существующий аккаунт доступен."; submit.Text=value?"СОЗДАТЬ АККАУНТ":"ВОЙТИ"; StyleTab(loginTab,!value); StyleTab(registerTab,value); Invalidate(); }
        /// <summary>
        /// The email stage needs all three: the caller asks for it, the form is in register mode,
        /// and email is required. Submit ends at 568 in the 590 px form and at 676 in the 710 px
        /// one.
        /// </summary>
        void SetEmailStage(bool active) { emailStage=active&&registerMode&&betaEmailRequired; betaEmail.Visible=emailStage; betaEmailLabel.Visible=emailStage; if(emailStage) { Height=710;requirements.SetBounds(64,532,492,34);error.SetBounds(64,570,492,42);submit.SetBounds(64,624,492,52);requirements.Text="Почта — одноразовый код регистрации: после проверки она привязывается к аккаунту и этому компьютеру."; submit.Text="ЗАВЕРШИТЬ РЕГИСТРАЦИЮ"; } else { Height=590;requirements.SetBounds(64,430,492,34);error.SetBounds(64,468,492,42);submit.SetBounds(64,516,492,52);submit.Text=registerMode?"СОЗДАТЬ АККАУНТ":"ВОЙТИ"; } Invalidate(); }
        static void StyleTab(Button button,bool active){ button.BackColor=active?Color.FromArgb(238,193,34):Color.FromArgb(31,39,52); button.ForeColor=active?Color.Black:Color.White; button.FlatAppearance.BorderColor=active?Color.FromArgb(255,224,104):Color.FromArgb(78,91,111); }
    }
}
