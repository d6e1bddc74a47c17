/*
 * Key-binding settings dialog logic: it migrates and repairs stored bindings, checks the combo-box
 * choices for gaps and duplicates, and writes the settings file. Every method works on the shared
 * `ini` dictionary (section to key to value). GetIni and SetIni only read and change it in memory,
 * and only WriteIni puts it on disk at `path`. MigrateLegacyBindings reads values that must
 * already be loaded into `ini`, then writes them back. Save runs ValidateBindings, copies each
 * `keys` combo choice into `ini`, and closes the dialog only if WriteIni succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class SoulchainLauncherForm : Form
{
    private sealed partial class ControlSettingsForm : Form
    {
        /// <summary>
        /// Ids in this list are stored in the basic_keyboard section, and every other binding goes
        /// to controls.
        /// </summary>
        private static readonly string[] BasicIds = new string[] { "down", "right", "up", "left", "confirm", "cancel", "menu" };
        private static readonly string[] ActionIds = new string[] { "profile", "appearance", "teleports", "emotions", "chat", "updater", "battle_exit", "players" };
        private static readonly string[] ConcertIds = new string[] { "concert_left", "concert_middle", "concert_right" };
        private static readonly string[] SlotIds = new string[] { "slot1", "slot2", "slot3", "slot4", "slot5", "slot6", "slot7", "slot8", "slot9" };
        /// <summary>
        /// Display names for messages; ids without an entry, such as the slots, are shown as the id
        /// in upper case.
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            {"down","ВНИЗ"},{"right","ВПРАВО"},{"up","ВВЕРХ"},{"left","ВЛЕВО"},{"confirm","ПОДТВЕРДИТЬ"},{"cancel","НАЗАД"},{"menu","ПРОПУСК"},
            {"profile","ПРОФИЛЬ"},{"appearance","ВНЕШНИЙ ВИД"},{"teleports","ТЕЛЕПОРТЫ"},{"emotions","ЭМОЦИИ"},{"chat","ОБЩИЙ ЧАТ"},{"updater","ОБНОВЛЕНИЕ"},{"battle_exit","ВЫХОД ИЗ БОЯ"},{"players","ИГРОКИ"},
            {"concert_left","КОНЦЕРТ: 1 НОТА"},{"concert_middle","КОНЦЕРТ: 2 НОТА"},{"concert_right","КОНЦЕРТ: 3 НОТА"}
        };
        /// <summary>
        /// Default key codes stored as int values of Keys, the same form in which bindings are
        /// written to the file.
        /// </summary>
        private static readonly Dictionary<string, int> Defaults = new Dictionary<string, int>
        {
            {"down",(int)Keys.Down},{"right",(int)Keys.Right},{"up",(int)Keys.Up},{"left",(int)Keys.Left},{"confirm",(int)Keys.Z},{"cancel",(int)Keys.X},{"menu",(int)Keys.C},
            {"profile",(int)Keys.F1},{"appearance",(int)Keys.F2},{"teleports",(int)Keys.F6},{"emotions",(int)Keys.F},{"chat",(int)Keys.F3},{"updater",(int)Keys.F5},{"battle_exit",(int)Keys.F11},{"players",(int)Keys.Tab},
            {"concert_left",(int)Keys.A},{"concert_middle",(int)Keys.S},{"concert_right",(int)Keys.D},
            {"slot1",(int)Keys.D1},{"slot2",(int)Keys.D2},{"slot3",(int)Keys.D3},{"slot4",(int)Keys.D4},{"slot5",(int)Keys.D5},{"slot6",(int)Keys.D6},{"slot7",(int)Keys.D7},{"slot8",(int)Keys.D8},{"slot9",(int)Keys.D9}
        };

        // Мы не думаем, какой файл старше, а делаем один проверенный перенос.
        // Флаг launcher_path_migration живёт в НОВОМ файле настроек: если он уже есть,
        // сам перенос больше не запускается, а повторные вызовы строки не трогают.
        private void MigrateLegacyBindings()
        {
            int migrationVersion;
            // TryReadKeyCode serves here as a general non-negative integer parser, so a missing or
            // unreadable flag counts as 0.
            if (!TryReadKeyCode(GetIni("soulchain", "launcher_path_migration", "0"), out migrationVersion)) migrationVersion = 0;
            if (migrationVersion < 1)
            {
                string legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Survey_renvaren_program", "sigame_settings.ini");
                // The full-path comparison keeps a settings file from being copied into itself
                // when both paths point to the same file.
                if (File.Exists(legacyPath) && !string.Equals(Path.GetFullPath(legacyPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    // The legacy values go into a separate dictionary so that only the listed keys
                    // reach `ini`.
                    var legacy = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    ReadIni(legacyPath, legacy);
                    // Copied legacy values overwrite whatever `ini` already holds under the same
                    // keys.
                    CopyKnownValues(legacy, "basic_keyboard", BasicIds);
                    CopyKnownValues(legacy, "controls", ActionIds.Concat(ConcertIds).Concat(SlotIds));
                    CopyKnownValues(legacy, "video", new[] { "mode", "border" });
                }
                // The flag is set even when no legacy file exists, so the lookup happens only
                // once.
                SetIni("soulchain", "launcher_path_migration", "1");
            }

            int schema;
            if (!TryReadKeyCode(GetIni("soulchain", "controls_schema", "0"), out schema)) schema = 0;
            int chat;
            int teleports;
            // If the chat or teleports value is missing or unreadable, the default is used, so the
            // checks below still have a key code to compare.
            if (!TryReadKeyCode(GetIni("controls", "chat", Defaults["chat"].ToString()), out chat)) chat = Defaults["chat"];
            if (!TryReadKeyCode(GetIni("controls", "teleports", Defaults["teleports"].ToString()), out teleports)) teleports = Defaults["teleports"];
            // одноразовые проверяемые исправления; повторные вызовы не меняют подтверждённый выбор
            if (chat == (int)Keys.F3 && teleports == (int)Keys.F3) SetIni("controls", "teleports", Defaults["teleports"].ToString());
            if (schema < 4 && teleports == (int)Keys.F4) SetIni("controls", "teleports", Defaults["teleports"].ToString());
            SetIni("soulchain", "controls_schema", "4");
            // The file is written on every call. After repeated failures WriteIni throws an
            // IOException, and nothing here catches it.
            WriteIni();
        }

        private static void ReadIni(string filePath, Dictionary<string, Dictionary<string, string>> target)
        {
            string section = "";
            // A missing file yields no lines and leaves `target` unchanged.
            string[] lines = File.Exists(filePath) ? File.ReadAllLines(filePath) : new string[0];
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A header's brackets are removed; a repeated section merges into the existing
                    // dictionary.
                    section = line.Substring(1, line.Length - 2);
                    if (!target.ContainsKey(section)) target[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines with no key before '=', or lines above the first section header, are
                // skipped.
                if (eq <= 0 || section.Length == 0) continue;
                // A later duplicate key overwrites the earlier value.
                target[section][line.Substring(0, eq).Trim()] = NormalizeIniValue(line.Substring(eq + 1));
            }
        }

        private void CopyKnownValues(Dictionary<string, Dictionary<string, string>> source, string section, IEnumerable<string> names)
        {
            if (!source.ContainsKey(section)) return;
            foreach (string name in names)
            {
                string value;
                if (source[section].TryGetValue(name, out value)) SetIni(section, name, value);
            }
        }

        private static string NormalizeIniValue(string value)
        {
            string result = value == null ? "" : value.Trim();
            // Surrounding quotes are removed and doubled quotes are unescaped, so `"a""b"` becomes
            // a"b.
            if (result.Length >= 2 && result[0] == '"' && result[result.Length - 1] == '"') result = result.Substring(1, result.Length - 2).Replace("\"\"", "\"");
            return result;
        }

        private static bool TryReadKeyCode(string value, out int code)
        {
            double parsed;
            // Fractional text is accepted: "115.6" gives 116 and "2.5" gives 3 (rounded away from
            // zero). Negative, NaN, infinite or out-of-range values return false with code 0.
            if (!double.TryParse(NormalizeIniValue(value), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed < 0 || parsed > int.MaxValue)
            {
                code = 0;
                return false;
            }
            code = Convert.ToInt32(Math.Round(parsed, MidpointRounding.AwayFromZero));
            return true;
        }

        private string GetIni(string section, string key, string fallback)
        {
            string value;
            // Stored values are normalized on read, but the fallback is returned as given.
            return ini.ContainsKey(section) && ini[section].TryGetValue(key, out value) ? NormalizeIniValue(value) : fallback;
        }

        private void SetIni(string section, string key, string value)
        {
            if (!ini.ContainsKey(section)) ini[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ini[section][key] = value;
        }

        private void Save(object sender, EventArgs args)
        {
            error.Text = "";
            // ValidateBindings also recolors combos, sets the error text and the save button
            // state; the loop below repeats its checks before anything is stored.
            if (!ValidateBindings()) return;
            Dictionary<int, string> used = new Dictionary<int, string>();
            foreach (var binding in keys)
            {
                if (binding.Value.SelectedItem == null) { error.Text = "Выберите клавишу для каждого действия."; return; }
                int code = (int)(Keys)binding.Value.SelectedItem;
                if (used.ContainsKey(code)) { error.Text = "Клавиша " + KeyName((Keys)code) + " уже назначена: " + used[code] + "."; return; }
                // The display name is kept so a later duplicate can say which action already holds
                // the key.
                used[code] = Labels.ContainsKey(binding.Key) ? Labels[binding.Key] : binding.Key.ToUpperInvariant();
                SetIni(BasicIds.Contains(binding.Key) ? "basic_keyboard" : "controls", binding.Key, code.ToString());
            }
            // Index 2 is fullscreen, 1 is borderless, and any other index is windowed.
            SetIni("video", "mode", video.SelectedIndex == 2 ? "fullscreen" : video.SelectedIndex == 1 ? "borderless" : "windowed");
            SetIni("video", "border", border.Checked ? "Dynamic" : "None");
            // Setting schema 4 here stops the migration's F4 reset from changing this saved choice
            // later.
            SetIni("soulchain", "controls_schema", "4");
            // The dialog closes only after a verified write; I/O and access errors appear in the
            // label, and other exception types propagate.
            try { WriteIni(); DialogResult = DialogResult.OK; Close(); }
            catch (IOException ex) { error.Text = "Не удалось сохранить управление: " + ex.Message; }
            catch (UnauthorizedAccessException ex) { error.Text = "Нет доступа к файлу управления: " + ex.Message; }
        }

        private void WriteIni()
        {
            StringBuilder builder = new StringBuilder();
            string[] preferred = new[] { "basic_keyboard", "controls", "video" };
            // The three known sections come first in fixed order, then any others sorted by name.
            // Keys are sorted within each section, so the output is stable.
            foreach (string section in preferred.Concat(ini.Keys.Where(x => x != "basic_keyboard" && x != "controls" && x != "video").OrderBy(x => x)))
            {
                if (!ini.ContainsKey(section)) continue;
                builder.AppendLine("[" + section + "]");
                foreach (var pair in ini[section].OrderBy(x => x.Key)) builder.AppendLine(pair.Key + "=" + pair.Value);
                builder.AppendLine();
            }
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string content = builder.ToString();
            // Игра может держать файл в момент закрытия лаунчера.
            Exception last = null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // The temp name uses the process id, so every attempt in this process reuses the
                // same temp file.
                string temp = path + ".tmp-" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
                try
                {
                    File.WriteAllText(temp, content, new UTF8Encoding(false));
                    // File.Replace keeps the previous file as path + ".bak".
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                    else File.Move(temp, path);
                    // The file is read back and compared, so a write that another process changed
                    // or cut short counts as a failed attempt.
                    string actual = File.ReadAllText(path, Encoding.UTF8);
                    if (!string.Equals(actual, content, StringComparison.Ordinal)) throw new IOException("проверка записанного файла не пройдена");
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // The leftover temp file is removed before the retry; an IOException during
                    // this cleanup is ignored.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
                    // The waits are 80, 160 and 240 ms; there is no wait after the fourth failure.
                    if (attempt < 3) System.Threading.Thread.Sleep(80 * (attempt + 1));
                }
            }
            // After four failures the last error is kept as the inner exception.
            throw new IOException("файл занят игрой или недоступен", last);
        }

        private bool ValidateBindings()
        {
            Dictionary<int, List<ComboBox>> usage = new Dictionary<int, List<ComboBox>>();
            int conflicts = 0;
            foreach (var binding in keys)
            {
                // Every combo is reset to the normal color first, so highlights from an earlier
                // check don't stay.
                binding.Value.BackColor = Color.FromArgb(25, 33, 45);
                if (binding.Value.SelectedItem == null) continue;
                int code = (int)(Keys)binding.Value.SelectedItem;
                if (!usage.ContainsKey(code)) usage[code] = new List<ComboBox>();
                usage[code].Add(binding.Value);
            }
            string message = "";
            foreach (var pair in usage)
            {
                if (pair.Value.Count < 2) continue;
                // Every combo in a clashing group counts, so two actions sharing Z add 2.
                conflicts += pair.Value.Count;
                foreach (ComboBox combo in pair.Value) combo.BackColor = Color.FromArgb(92, 35, 40);
                // Only the first clashing group met in the dictionary is described; the others are
                // only highlighted.
                if (message.Length == 0)
                {
                    // Names are listed in the order of `keys`, joined with " и ".
                    IEnumerable<string> names = keys.Where(item => pair.Value.Contains(item.Value)).Select(item => Labels.ContainsKey(item.Key) ? Labels[item.Key] : item.Key.ToUpperInvariant());
                    message = "Клавиша " + KeyName((Keys)pair.Key) + ": " + string.Join(" и ", names.ToArray()) + ".";
                }
            }
            // An empty `keys` counts as incomplete, so saving stays disabled.
            bool complete = keys.Count > 0 && keys.Values.All(combo => combo.SelectedItem != null);
            bool canSave = complete && conflicts == 0;
            saveButton.Enabled = canSave;
            if (!complete) error.Text = "Выберите отдельную клавишу для каждого действия.";
            else if (conflicts > 0) error.Text = message;
            else if (error.Text.StartsWith("Клавиша") || error.Text.StartsWith("Выберите")) error.Text = "";
            return canSave;
        }
    }
    private enum LauncherPhase { Starting, CheckingUpdate, Ready, Offline, Updating, Launching, Blocked }
}
