/*
 * Defines the launcher's account and settings dialogs. AccountForm's Submit runs its input checks
 * in a fixed order and stops at the first failure. It may use extra presses to reveal the e-mail
 * stage or a warning, and only then hands the data to submitAccount. AccountChangeForm collects
 * one new value and, except for nicknames, the current password, for the caller to read after it
 * closes. ControlSettingsForm first builds every key combo and registers it in the keys map. It
 * then calls LoadValues to fill the combos from the ini file and ValidateBindings to check the
 * result. Every later combo change runs ValidateBindings again.
 */
using System;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using CalneFen.Setup;

internal sealed partial class SoulchainLauncherForm : Form {
    private sealed partial class AccountForm : Form {
        /// <summary>
        /// The checks run in a fixed order, and each failure writes a message to the error label
        /// and returns with the dialog still open. Once all checks pass, submitAccount gets the
        /// mode, the trimmed login, the password exactly as typed and the trimmed e-mail. A null
        /// result closes the dialog with OK; any other string is shown as the error.
        /// </summary>
        private void Submit(object sender, EventArgs args) {
            // Only the login is trimmed; the password is checked and sent as typed, so leading or
            // trailing spaces are part of it.
            string login = username.Text.Trim();
            if (login.Length == 0 || password.Text.Length == 0) {
                error.Text = "Введите логин и пароль.";
                return;
            }
            // Registration and sign-in use separate username validators, and the error text that
            // follows differs with the mode.
            bool validLogin = registerMode ? SoulchainLauncherForm.ValidAccountUsername(login) : SoulchainLauncherForm.ValidLoginUsername(login);
            if (!validLogin) {
                error.Text = registerMode ? "Логин: 3–24 символа, только латинские буквы, цифры и _." : "Логин: 1–24 символа, только латинские буквы, цифры и _.";
                return;
            }
            if (registerMode && !SoulchainLauncherForm.ValidNewPassword(password.Text)) {
                error.Text = "Пароль: 8–128 символов, без пробелов, минимум одна цифра.";
                return;
            }
            if (registerMode && password.Text != confirmation.Text) {
                error.Text = "Пароли не совпадают.";
                return;
            }
            // Outside the "public" environment, registration is refused whenever the registration
            // policy could not be loaded. Sign-in is not affected.
            if (registerMode && ReleaseEnvironment.Current != "public" && !registrationPolicyAvailable) {
                error.Text = "Регистрация временно недоступна: не удалось проверить правила сервера.";
                return;
            }
            // When a beta e-mail is required, the first press that passes the checks above only
            // reveals the e-mail stage and returns. The e-mail is validated on a later press, once
            // emailStage is set.
            if (registerMode && betaEmailRequired && !emailStage) {
                error.Text = "";
                SetEmailStage(true);
                betaEmail.Focus();
                return;
            }
            // The e-mail is read in every mode and passed to submitAccount even for sign-in, where
            // it may be empty.
            string email = betaEmail.Text.Trim();
            if (registerMode && betaEmailRequired && !ValidBetaEmail(email)) {
                error.Text = betaEmailPrompt + ".";
                return;
            }
            // In the "public" environment, the first otherwise-valid registration press only shows
            // the warning and sets the flag, so the user must press again. The flag stays set, so
            // later presses go straight to submission.
            if (registerMode && ReleaseEnvironment.Current == "public" && !registrationWarningAcknowledged) {
                ShowRegistrationWarning(this);
                registrationWarningAcknowledged = true;
                error.Text = "Теперь нажмите «ЗАВЕРШИТЬ РЕГИСТРАЦИЮ» ещё раз.";
                return;
            }
            // The button is disabled and Refresh repaints before the call, because submitAccount
            // returns its result directly and the form cannot repaint until it does. Disabling
            // also blocks a second submission in the meantime.
            submit.Enabled = false;
            submit.Text = "ПОДКЛЮЧЕНИЕ…";
            error.Text = "";
            Refresh();
            string failure = submitAccount(registerMode, login, password.Text, email);
            if (failure == null) {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // On failure the button comes back with its mode-specific label, so the user can retry
            // with the same field values.
            error.Text = failure;
            submit.Enabled = true;
            submit.Text = registerMode ? "СОЗДАТЬ АККАУНТ" : "ВОЙТИ";
        }

        /// <summary>
        /// Builds a throwaway modal dialog; the using block disposes it after ShowDialog returns.
        /// The single button is both accept and cancel, so Enter, Escape and the button all close
        /// it. The result is ignored, so closing it any way counts as acknowledged in Submit.
        /// </summary>
        private static void ShowRegistrationWarning(IWin32Window owner) {
            using (Form dialog = new Form()) {
                dialog.Text = "Регистрация Soul Chain";
                dialog.Width = 520;
                dialog.Height = 245;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = Color.FromArgb(10, 15, 25);
                dialog.ForeColor = Color.White;
                dialog.Font = new Font("Segoe UI", 10f);
                dialog.Icon = SoulchainLauncherForm.AppIcon;
                dialog.ShowIcon = true;

                Label message = new Label();
                message.Left = 28;
                message.Top = 28;
                message.Width = 448;
                message.Height = 102;
                message.Text = "Запомните свой логин и пароль. Восстановление доступа к аккаунту не предусмотрено.";
                message.TextAlign = ContentAlignment.MiddleCenter;
                message.ForeColor = Color.White;
                message.BackColor = Color.Transparent;

                Button ok = new Button();
                ok.Left = 132;
                ok.Top = 148;
                ok.Width = 240;
                ok.Height = 46;
                ok.Text = "Понятно";
                ok.DialogResult = DialogResult.OK;
                ok.FlatStyle = FlatStyle.Flat;
                ok.BackColor = Color.FromArgb(238, 193, 34);
                ok.ForeColor = Color.Black;
                ok.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                ok.FlatAppearance.BorderColor = Color.FromArgb(255, 224, 104);

                dialog.Controls.Add(message);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                dialog.CancelButton = ok;
                dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Labels are added straight to this form's Controls at the given position, with a fixed
        /// 300×22 size.
        /// </summary>
        private void AddFieldLabel(string text, int x, int y) {
            Label label = new Label();
            label.Text = text;
            label.Left = x;
            label.Top = y;
            label.Width = 300;
            label.Height = 22;
            label.ForeColor = Color.Gainsboro;
            label.BackColor = Color.Transparent;
            Controls.Add(label);
        }

        /// <summary>
        /// MaxLength 128 caps every field, including the e-mail field if it is configured here, at
        /// 128 characters.
        /// </summary>
        private static void ConfigureField(TextBox field, int x, int y) {
            field.SetBounds(x, y, 492, 40);
            field.BorderStyle = BorderStyle.FixedSingle;
            field.BackColor = Color.FromArgb(22, 29, 40);
            field.ForeColor = Color.White;
            field.Font = new Font("Segoe UI", 12f);
            field.MaxLength = 128;
        }

        private static bool ValidBetaEmail(string value) {
            value = (value ?? "").Trim().ToLowerInvariant();
            if (value.Length < 7 || value.Length > 254) {
                return false;
            }
            int at = value.IndexOf('@');
            if (at <= 0 || at != value.LastIndexOf('@') || at >= value.Length - 1 || at > 64) {
                return false;
            }
            string local = value.Substring(0, at);
            string domain = value.Substring(at + 1);
            // A leading, trailing or doubled dot in the local part is rejected here, because the
            // character whitelist below allows dots anywhere.
            if (local.StartsWith(".", StringComparison.Ordinal) || local.EndsWith(".", StringComparison.Ordinal) || local.Contains("..")) {
                return false;
            }
            if (!Regex.IsMatch(local, "^[a-z0-9.!#$%&'*+/=?^_`{|}~-]+$", RegexOptions.CultureInvariant)) {
                return false;
            }
            // Each domain label is 1 to 63 characters, starts and ends with a letter or digit, and
            // may hold hyphens inside. The trailing "+" requires at least two labels, so a bare
            // "localhost" fails. Only lowercase appears in the pattern, which works because the
            // value was lower-cased above.
            return Regex.IsMatch(domain, "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+$", RegexOptions.CultureInvariant);
        }

        private static void ConfigureButton(Button button) {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.Cursor = Cursors.Hand;
            button.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            button.UseVisualStyleBackColor = false;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
            button.UseCompatibleTextRendering = false;
        }

        /// <summary>
        /// Position and size are given directly; accent picks gold with black text, otherwise dark
        /// with white text, before the shared styling is applied.
        /// </summary>
        private static Button FlatButton(string text, int x, int y, int w, int h, bool accent) {
            Button button = new Button();
            button.Text = text;
            button.Left = x;
            button.Top = y;
            button.Width = w;
            button.Height = h;
            button.BackColor = accent ? Color.FromArgb(238, 193, 34) : Color.FromArgb(31, 39, 52);
            button.ForeColor = accent ? Color.Black : Color.White;
            ConfigureButton(button);
            return button;
        }
    }

    /// <summary>
    /// Any operation string other than "nickname" or "username" gets the password title, label and
    /// masking. Only "nickname" hides the current-password field and shrinks the window.
    /// </summary>
    private sealed class AccountChangeForm : Form {
        public string Value {
            get {
                // Value is trimmed, so spaces around a new password are dropped, while
                // CurrentPassword is returned as typed.
                return value.Text.Trim();
            }
        }

        public string CurrentPassword {
            get {
                return current.Text;
            }
        }

        private readonly TextBox value = new TextBox();
        private readonly TextBox current = new TextBox();

        public AccountChangeForm(string operation) {
            bool nicknameOnly = operation == "nickname";
            Text = operation == "nickname" ? "Лаунчер Soul Chain — никнейм" : operation == "username" ? "Лаунчер Soul Chain — логин" : "Лаунчер Soul Chain — пароль";
            Width = 460;
            Height = nicknameOnly ? 205 : 280;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            Icon = SoulchainLauncherForm.AppIcon;
            ShowIcon = true;

            Controls.Add(new Label {
                Text = operation == "nickname" ? "НОВЫЙ НИКНЕЙМ" : operation == "username" ? "НОВЫЙ ЛОГИН" : "НОВЫЙ ПАРОЛЬ",
                Left = 30, Top = 25, Width = 190
            });
            value.SetBounds(30, 52, 380, 28);
            // The new value is masked only for the "password" operation.
            value.UseSystemPasswordChar = operation == "password";
            Controls.Add(value);

            // For nicknames the current-password box is never added to Controls, so
            // CurrentPassword returns its empty text.
            if (!nicknameOnly) {
                Controls.Add(new Label { Text = "ТЕКУЩИЙ ПАРОЛЬ", Left = 30, Top = 96, Width = 190 });
                current.SetBounds(30, 123, 380, 28);
                current.UseSystemPasswordChar = true;
                Controls.Add(current);
            }

            // Save just sets DialogResult OK and closes the form; nothing here checks the entries,
            // so the caller has to validate Value and CurrentPassword.
            Button save = new Button {
                Text = "СОХРАНИТЬ", Left = 270, Top = nicknameOnly ? 108 : 180,
                Width = 140, Height = 35, DialogResult = DialogResult.OK
            };
            Controls.Add(save);
            AcceptButton = save;
        }
    }

    private sealed partial class ControlSettingsForm : Form {
        private readonly string path;
        private readonly ComboBox video = new ComboBox();
        private readonly CheckBox border = new CheckBox();
        /// <summary>
        /// Maps each binding id to its combo. AddKey and AddSlot fill it, and LoadValues iterates
        /// it to set the selections.
        /// </summary>
        private readonly Dictionary<string, ComboBox> keys = new Dictionary<string, ComboBox>();
        private readonly Button saveButton = new Button();
        /// <summary>
        /// Section names are looked up case-insensitively.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Label error = new Label();

        /// <summary>
        /// Every combo must be in keys before LoadValues runs, or it would keep no selection.
        /// ValidateBindings runs last so conflicts in the stored values show as soon as the form
        /// opens.
        /// </summary>
        public ControlSettingsForm(string settingsPath) {
            path = settingsPath;
            Text = "Лаунчер Soul Chain — настройки";
            Width = 980;
            Height = 840;
            StartPosition = FormStartPosition.CenterParent;
            // The window has no border, so the custom X button and the Escape handler are the only
            // built-in ways to close without saving. KeyPreview lets the form see Escape even
            // while a combo has focus.
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(9, 14, 23);
            ForeColor = Color.White;
            DoubleBuffered = true;
            KeyPreview = true;
            ShowInTaskbar = false;
            Icon = SoulchainLauncherForm.AppIcon;
            ShowIcon = true;
            Paint += PaintSettings;
            KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };

            Button closeButton = NewButton("X", 918, 18, 38, 36, false);
            closeButton.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            closeButton.Click += delegate {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(closeButton);

            AddHeader("БАЗОВОЕ УПРАВЛЕНИЕ", 52, 104, 380);
            // Rows are 43 px apart; each combo is 34 px high, leaving 9 px between rows.
            int top = 148;
            foreach (string id in BasicIds) {
                AddKey(id, 54, top, 384);
                top += 43;
            }

            AddHeader("НАСТРОЙКИ ВИДЕО", 52, 452, 380);
            AddPlainLabel("РЕЖИМ ЭКРАНА", 54, 490, 170);
            ConfigureCombo(video, 232, 482, 206);
            // The item order gives 0 = windowed, 1 = borderless, 2 = fullscreen, which is the
            // mapping LoadValues uses when it reads "mode".
            video.Items.AddRange(new object[] { "ОКОННЫЙ", "БЕЗ РАМКИ", "ПОЛНЫЙ ЭКРАН" });
            video.SelectedIndex = 0;
            Controls.Add(video);

            AddHeader("КОНСОЛЬНЫЕ РАМКИ", 52, 535, 380);
            border.SetBounds(54, 568, 384, 42);
            border.Appearance = Appearance.Button;
            border.FlatStyle = FlatStyle.Flat;
            border.FlatAppearance.BorderColor = Color.FromArgb(79, 93, 113);
            border.BackColor = Color.FromArgb(27, 35, 47);
            border.ForeColor = Color.White;
            border.TextAlign = ContentAlignment.MiddleCenter;
            border.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            border.Cursor = Cursors.Hand;
            // The text updates only when Checked changes. LoadValues sets the text itself, because
            // reloading an unchanged false value raises no event.
            border.CheckedChanged += delegate {
                border.Text = border.Checked ? "РАМКИ: ВКЛ" : "РАМКИ: ВЫКЛ";
            };
            Controls.Add(border);

            AddHeader("УПРАВЛЕНИЕ КОНЦЕРТОМ", 52, 630, 380);
            top = 666;
            foreach (string id in ConcertIds) {
                AddKey(id, 54, top, 384);
                top += 43;
            }

            AddHeader("СЕТЕВЫЕ И МЕНЮ-КНОПКИ", 520, 104, 404);
            top = 148;
            foreach (string id in ActionIds) {
                AddKey(id, 522, top, 402);
                top += 43;
            }

            AddHeader("БЫСТРЫЕ ЭМОЦИИ", 520, 500, 404);
            // Emote slots form a grid three columns wide; AddSlot derives each slot's position
            // from its index.
            for (int slot = 0; slot < SlotIds.Length; slot++) {
                AddSlot(SlotIds[slot], slot, 522, 540);
            }

            error.SetBounds(52, 774, 560, 36);
            error.ForeColor = Color.FromArgb(255, 115, 115);
            error.BackColor = Color.Transparent;
            error.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(error);

            Button cancelButton = NewButton("ОТМЕНА", 630, 766, 138, 48, false);
            cancelButton.Click += delegate {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancelButton);

            // The template is only a style source: its look is copied onto the saveButton field,
            // and it is never added to Controls.
            Button template = NewButton("СОХРАНИТЬ", 786, 766, 138, 48, true);
            saveButton.Text = template.Text;
            saveButton.SetBounds(template.Left, template.Top, template.Width, template.Height);
            saveButton.FlatStyle = template.FlatStyle;
            saveButton.BackColor = template.BackColor;
            saveButton.ForeColor = template.ForeColor;
            saveButton.Font = template.Font;
            saveButton.Cursor = template.Cursor;
            saveButton.FlatAppearance.BorderColor = template.FlatAppearance.BorderColor;
            saveButton.Click += Save;
            Controls.Add(saveButton);
            // AcceptButton lets Enter run Save as well as a click.
            AcceptButton = saveButton;

            LoadValues();
            ValidateBindings();
        }

        /// <summary>
        /// Paints a 7 px gold strip on the left, a one-pixel frame, and the divider at x = 490
        /// between the two columns. The title and subtitle are drawn rather than placed as labels.
        /// </summary>
        private void PaintSettings(object sender, PaintEventArgs e) {
            Graphics graphics = e.Graphics;
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(238, 193, 34))) {
                graphics.FillRectangle(accent, 0, 0, 7, Height);
            }
            using (Pen frame = new Pen(Color.FromArgb(69, 82, 101))) {
                // Width − 3 and Height − 3 keep the right and bottom frame edges inside the form,
                // starting from a 1 px inset.
                graphics.DrawRectangle(frame, 1, 1, Width - 3, Height - 3);
                graphics.DrawLine(frame, 490, 94, 490, 748);
            }
            using (Font title = new Font("Segoe UI", 25f, FontStyle.Bold)) {
                graphics.DrawString("НАСТРОЙКИ", title, Brushes.White, 50f, 30f);
            }
            using (Font subtitle = new Font("Segoe UI", 9f)) {
                graphics.DrawString("УПРАВЛЕНИЕ, ВИДЕОРЕЖИМ И РАМКИ", subtitle, Brushes.Silver, 54f, 70f);
            }
        }

        private void AddHeader(string text, int x, int y, int width) {
            Controls.Add(new Label {
                Text = text, Left = x, Top = y, Width = width, Height = 26,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(238, 193, 34),
                BackColor = Color.Transparent
            });
        }

        private void AddPlainLabel(string text, int x, int y, int width) {
            Controls.Add(new Label {
                Text = text, Left = x, Top = y, Width = width, Height = 32,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.Gainsboro,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        /// <summary>
        /// The label takes 176 px and the combo starts 190 px in, taking the rest of the width. A
        /// row 384 wide therefore gives a 194 px combo. The lookup Labels[id] throws if the id has
        /// no label, and a repeated id replaces its earlier entry in keys.
        /// </summary>
        private void AddKey(string id, int x, int y, int width) {
            AddPlainLabel(Labels[id], x, y, 176);
            ComboBox combo = new ComboBox();
            ConfigureCombo(combo, x + 190, y, width - 190);
            FillKeys(combo);
            keys[id] = combo;
            Controls.Add(combo);
        }

        /// <summary>
        /// Three columns are 136 px apart and rows 38 px apart. For example, index 4 gives column 1
        /// and row 1, so the combo sits at x + 136 + 24 and y + 38, labelled "5".
        /// </summary>
        private void AddSlot(string id, int index, int x, int y) {
            int column = index % 3;
            int row = index / 3;
            int left = x + column * 136;
            int top = y + row * 38;
            AddPlainLabel((index + 1).ToString(), left, top, 22);
            ComboBox combo = new ComboBox();
            ConfigureCombo(combo, left + 24, top, 104);
            FillKeys(combo);
            keys[id] = combo;
            Controls.Add(combo);
        }

        /// <summary>
        /// Items are stored as Keys values rather than strings, so LoadValues can select by casting
        /// the stored code to Keys and DrawItem can show the item through KeyName.
        /// </summary>
        private static void FillKeys(ComboBox combo) {
            List<Keys> available = new List<Keys> {
                Keys.Up, Keys.Down, Keys.Left, Keys.Right,
                Keys.Space, Keys.Tab, Keys.Return, Keys.Escape,
                Keys.Back, Keys.Delete, Keys.Insert, Keys.Home, Keys.End,
                Keys.Prior, Keys.Next,
                Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey,
                Keys.LMenu, Keys.RMenu
            };
            // Keys.A through Keys.Z, D0 through D9 and F1 through F12 are contiguous enum ranges,
            // so incrementing the enum covers every letter, digit and function key.
            for (Keys key = Keys.A; key <= Keys.Z; key++) {
                available.Add(key);
            }
            for (Keys key = Keys.D0; key <= Keys.D9; key++) {
                available.Add(key);
            }
            for (Keys key = Keys.F1; key <= Keys.F12; key++) {
                available.Add(key);
            }
            // The Contains check keeps each key listed only once in the combo.
            foreach (Keys key in available) {
                if (!combo.Items.Contains(key)) {
                    combo.Items.Add(key);
                }
            }
        }

        /// <summary>
        /// DropDownList limits each binding to the listed keys. OwnerDrawFixed hands painting to
        /// the DrawItem handler below. Every selection change, including those made by LoadValues,
        /// runs ValidateBindings again.
        /// </summary>
        private void ConfigureCombo(ComboBox combo, int x, int y, int width) {
            combo.SetBounds(x, y, width, 34);
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = Color.FromArgb(25, 33, 45);
            combo.ForeColor = Color.White;
            combo.Font = new Font("Segoe UI", 10f);
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = 25;
            combo.SelectedIndexChanged += delegate {
                ValidateBindings();
            };
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                // DrawItem can be called with index −1 when there is no item to paint, for example
                // on the empty edit area; there is nothing to draw then.
                if (e.Index < 0) {
                    return;
                }
                bool selected = (e.State & DrawItemState.Selected) != 0;
                // The highlighted item gets the gold accent and black text; all other items keep
                // the dark combo background.
                using (SolidBrush background = new SolidBrush(selected ? Color.FromArgb(238, 193, 34) : Color.FromArgb(25, 33, 45))) {
                    e.Graphics.FillRectangle(background, e.Bounds);
                }
                object item = combo.Items[e.Index];
                string text = item is Keys ? KeyName((Keys)item) : Convert.ToString(item);
                using (SolidBrush foreground = new SolidBrush(selected ? Color.Black : Color.White)) {
                    e.Graphics.DrawString(text, combo.Font, foreground, e.Bounds.X + 8, e.Bounds.Y + 3);
                }
            };
        }

        /// <summary>
        /// Digit keys map to their digit: D7 (55) − D0 (48) gives "7". The listed navigation and
        /// modifier keys get Russian or short names, with left and right variants merged. Any other
        /// key uses its upper-cased enum name, so F5 gives "F5" and Tab gives "TAB".
        /// </summary>
        private static string KeyName(Keys key) {
            if (key >= Keys.D0 && key <= Keys.D9) {
                return ((int)key - (int)Keys.D0).ToString();
            }
            switch (key) {
            case Keys.Up:
                return "СТРЕЛКА ВВЕРХ";
            case Keys.Down:
                return "СТРЕЛКА ВНИЗ";
            case Keys.Left:
                return "СТРЕЛКА ВЛЕВО";
            case Keys.Right:
                return "СТРЕЛКА ВПРАВО";
            case Keys.Return:
                return "ВВОД";
            case Keys.Space:
                return "ПРОБЕЛ";
            case Keys.Back:
                return "СТЕРЕТЬ";
            case Keys.Delete:
                return "УДАЛИТЬ";
            case Keys.Insert:
                return "ВСТАВИТЬ";
            case Keys.Home:
                return "В НАЧАЛО";
            case Keys.End:
                return "В КОНЕЦ";
            case Keys.Prior:
                return "СТРАНИЦА ВВЕРХ";
            case Keys.Next:
                return "СТРАНИЦА ВНИЗ";
            case Keys.LShiftKey:
            case Keys.RShiftKey:
                return "SHIFT";
            case Keys.LControlKey:
            case Keys.RControlKey:
                return "CTRL";
            case Keys.LMenu:
            case Keys.RMenu:
                return "ALT";
            default:
                return key.ToString().ToUpperInvariant();
            }
        }

        private static Button NewButton(string text, int x, int y, int width, int height, bool primary) {
            Button button = new Button();
            button.Text = text;
            button.Left = x;
            button.Top = y;
            button.Width = width;
            button.Height = height;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = primary ? Color.FromArgb(238, 193, 34) : Color.FromArgb(27, 35, 47);
            button.ForeColor = primary ? Color.Black : Color.White;
            button.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
            button.UseCompatibleTextRendering = false;
            button.FlatAppearance.BorderColor = primary ? Color.FromArgb(255, 226, 109) : Color.FromArgb(79, 93, 113);
            return button;
        }

        /// <summary>
        /// Reads the ini file into the ini map and runs the legacy migration before any lookup, so
        /// migrated values are what get read. Bindings come from the "basic_keyboard" section for
        /// basic ids and from "controls" for every other id.
        /// </summary>
        private void LoadValues() {
            ReadIni(path, ini);
            MigrateLegacyBindings();
            foreach (KeyValuePair<string, ComboBox> binding in keys) {
                string section = BasicIds.Contains(binding.Key) ? "basic_keyboard" : "controls";
                string stored;
                int code;
                // Falls back to Defaults when the section is missing, the id is missing or the
                // stored text does not parse as a key code. Defaults[binding.Key] throws if an id
                // has no default.
                if (!ini.ContainsKey(section) || !ini[section].TryGetValue(binding.Key, out stored) || !TryReadKeyCode(stored, out code)) {
                    code = Defaults[binding.Key];
                }
                binding.Value.SelectedItem = (Keys)code;
            }

            // Any mode other than the exact lowercase "fullscreen" or "borderless", including a
            // missing one, selects windowed. Unlike the border check below, this comparison is
            // case-sensitive.
            string mode = GetIni("video", "mode", "windowed");
            video.SelectedIndex = mode == "fullscreen" ? 2 : mode == "borderless" ? 1 : 0;
            // Frames stay on unless the stored value is "None" in any case. A missing value falls
            // back to "Dynamic" and so counts as on.
            border.Checked = !string.Equals(GetIni("video", "border", "Dynamic"), "None", StringComparison.OrdinalIgnoreCase);
            border.Text = border.Checked ? "РАМКИ: ВКЛ" : "РАМКИ: ВЫКЛ";
        }
    }
}
