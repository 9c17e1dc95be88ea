/*
 * The UI language: Russian is the source text, English comes from the table LanguageManager.en.txt
 * embedded beside this class ("Russian<TAB>English" a line; {0}, {1}... stand for inserted values).
 * The choice is a per-user setting in %LocalAppData%\PelmeVia\language.txt ("ru" or "en").
 * Initialize starts a timer that looks at the open forms: it puts a picker into every Panel named
 * "PelmeViaLanguageHost" and, while English is on, translates the texts of the forms; each text's
 * Russian original is remembered, so switching back to Russian restores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelmeVia.Licensing
{
    internal static class LanguageManager
    {
        private sealed class Slot
        {
            public string Original;
            public string Applied;
        }

        private static readonly object sync = new object();
        private static readonly Regex placeholder = new Regex(@"\{(\d)\}");
        private static Dictionary<string, string> english;
        private static Dictionary<string, string> russian;
        private static List<KeyValuePair<Regex, string>> patterns;
        private static bool englishActive;
        private static bool englishUsed;
        private static Timer timer;
        private static readonly ConditionalWeakTable<object, Slot> texts = new ConditionalWeakTable<object, Slot>();
        private static readonly ConditionalWeakTable<object, Slot> tips = new ConditionalWeakTable<object, Slot>();
        private static readonly ConditionalWeakTable<Form, object> seenForms = new ConditionalWeakTable<Form, object>();
        private static readonly List<ComboBox> pickers = new List<ComboBox>();
        private static bool syncingPickers;

        /// <summary>Folder of the setting; tests point it elsewhere.</summary>
        internal static string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia");

        internal static bool English { get { LoadTable(); return englishActive; } }

        /// <summary>
        /// Reads the saved choice and starts watching the open forms. Safe to call more than once;
        /// never throws.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                LoadTable();
                englishActive = SavedEnglish();
                if (timer == null)
                {
                    timer = new Timer { Interval = 250 };
                    timer.Tick += delegate { Refresh(); };
                    timer.Start();
                }
                SyncPickers();
                Refresh();
            }
            catch { }
        }

        /// <summary>The text for a fixed message key: its English when English is on.</summary>
        public static string T(string text)
        {
            string value;
            return English && text != null && english.TryGetValue(text, out value) ? value : text;
        }

        /// <summary>
        /// Like T, and also for composed text: a message is translated line by line, a text that
        /// matches a table entry with {0}... keeps the inserted values, "A — B" is translated in
        /// parts, and "Label: value" keeps the value. Unknown text comes back unchanged.
        /// </summary>
        public static string Translate(string text)
        {
            if (string.IsNullOrEmpty(text) || !English) return text;
            string value;
            if (english.TryGetValue(text, out value)) return value;
            if (text.IndexOf('\n') >= 0)
                return string.Join("\n", text.Split('\n').Select(line => line.EndsWith("\r")
                    ? Translate(line.Substring(0, line.Length - 1)) + "\r" : Translate(line)));
            foreach (KeyValuePair<Regex, string> pattern in patterns)
            {
                Match match = pattern.Key.Match(text);
                if (match.Success)
                    return placeholder.Replace(pattern.Value,
                        m => Translate(match.Groups[int.Parse(m.Groups[1].Value) + 1].Value));
            }
            int dash = text.IndexOf(" — ", StringComparison.Ordinal);
            if (dash > 0) return Translate(text.Substring(0, dash)) + " — " + Translate(text.Substring(dash + 3));
            int colon = text.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0 && english.TryGetValue(text.Substring(0, colon + 1), out value))
                return value + " " + Translate(text.Substring(colon + 2));
            return text;
        }

        /// <summary>Switches the language, saves the choice and re-translates the open forms.</summary>
        internal static void SetEnglish(bool value)
        {
            LoadTable();
            if (englishActive == value) return;
            englishActive = value;
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "language.txt"), value ? "en" : "ru");
            }
            catch { }
            SyncPickers();
            Refresh();
        }

        private static bool SavedEnglish()
        {
            try { return File.ReadAllText(Path.Combine(Folder, "language.txt")).Trim() == "en"; }
            catch { return false; }
        }

        private static void LoadTable()
        {
            if (english != null) return;
            lock (sync)
            {
                if (english != null) return;
                var table = new Dictionary<string, string>(StringComparer.Ordinal);
                var back = new Dictionary<string, string>(StringComparer.Ordinal);
                var withValues = new List<KeyValuePair<Regex, string>>();
                try
                {
                    using (Stream stream = typeof(LanguageManager).Assembly.GetManifestResourceStream("PelmeVia.Licensing.LanguageManager.en.txt"))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            int tab = line.IndexOf('\t');
                            if (line.StartsWith("#") || tab <= 0) continue;
                            string ru = line.Substring(0, tab), en = line.Substring(tab + 1);
                            table[ru] = en;
                            if (ru.Contains("{0}"))
                                withValues.Add(new KeyValuePair<Regex, string>(new Regex("^" + string.Join("(.+?)",
                                    placeholder.Split(ru).Where((part, i) => i % 2 == 0).Select(Regex.Escape)) + "$",
                                    RegexOptions.Singleline), en));
                            else if (!back.ContainsKey(en)) back[en] = ru;
                        }
                    }
                }
                catch { }
                // Longer entries first, so "Connections: {0} | ..." wins over a shorter prefix.
                patterns = withValues.OrderByDescending(p => p.Key.ToString().Length).ToList();
                russian = back;
                englishActive = SavedEnglish();
                english = table;
            }
        }

        /// <summary>Looks at every open form: a picker for new ones, then their texts.</summary>
        internal static void Refresh()
        {
            if (englishActive) englishUsed = true;
            Form[] forms;
            try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
            catch { return; }
            foreach (Form form in forms)
            {
                try
                {
                    object seen;
                    if (!seenForms.TryGetValue(form, out seen))
                    {
                        seenForms.Add(form, null);
                        foreach (Control host in form.Controls.Find("PelmeViaLanguageHost", true))
                            if (host is Panel && host.Controls.Count == 0) AddPicker(host);
                    }
                    // Nothing to restore while Russian has been on all the time.
                    if (englishUsed) Walk(form, form);
                }
                catch { }
            }
        }

        private static void AddPicker(Control host)
        {
            var picker = new ComboBox { Name = "PelmeViaLanguagePicker", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            picker.Items.Add("Русский");
            picker.Items.Add("English");
            picker.SelectedIndex = englishActive ? 1 : 0;
            picker.SelectedIndexChanged += delegate { if (!syncingPickers) SetEnglish(picker.SelectedIndex == 1); };
            picker.Disposed += delegate { pickers.Remove(picker); };
            host.Padding = new Padding(0, Math.Max(0, (host.Height - picker.Height) / 2), 0, 0);
            host.Controls.Add(picker);
            pickers.Add(picker);
        }

        private static void SyncPickers()
        {
            syncingPickers = true;
            try { foreach (ComboBox picker in pickers.ToArray()) picker.SelectedIndex = englishActive ? 1 : 0; }
            finally { syncingPickers = false; }
        }

        private static void Walk(Control control, Form form)
        {
            if (control is Form || control is Label || control is ButtonBase || control is GroupBox || control is TabPage)
                Apply(texts, control, control.Text, value => control.Text = value);
            var combo = control as ComboBox;
            if (combo != null && combo.DropDownStyle == ComboBoxStyle.DropDownList && combo.Name != "PelmeViaLanguagePicker")
                WatchItems(combo);
            var list = control as ListView;
            if (list != null)
            {
                foreach (ColumnHeader column in list.Columns) Apply(texts, column, column.Text, value => column.Text = value);
                foreach (ListViewItem item in list.Items)
                    foreach (ListViewItem.ListViewSubItem sub in item.SubItems) Apply(texts, sub, sub.Text, value => sub.Text = value);
            }
            var strip = control as ToolStrip;
            if (strip != null) WalkItems(strip.Items);
            if (control.ContextMenuStrip != null) Walk(control.ContextMenuStrip, form);
            foreach (Control child in control.Controls) Walk(child, form);
            if (control != form) return;
            // The tray icon and menus not attached to a control are only reachable through fields.
            for (Type type = form.GetType(); type != typeof(Form); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType == typeof(NotifyIcon))
                    {
                        var icon = field.GetValue(form) as NotifyIcon;
                        if (icon != null) Apply(texts, icon, icon.Text, value => icon.Text = value);
                    }
                    else if (field.FieldType == typeof(ContextMenuStrip))
                    {
                        var menu = field.GetValue(form) as ContextMenuStrip;
                        if (menu != null) Walk(menu, form);
                    }
                }
        }

        private static void WalkItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                var host = item as ToolStripControlHost;
                // A hosted text box or combo box holds the user's input, not UI text.
                if (host == null || item.GetType() == typeof(ToolStripControlHost))
                    Apply(texts, item, item.Text, value => item.Text = value);
                Apply(tips, item, item.ToolTipText, value => item.ToolTipText = value);
                var dropDown = item as ToolStripDropDownItem;
                if (dropDown != null && dropDown.HasDropDownItems) WalkItems(dropDown.DropDownItems);
                if (host != null && host.Control != null && !(host.Control is TextBoxBase)) Walk(host.Control, null);
            }
        }

        /// <summary>
        /// Drop-down lists keep their items (callers compare them); only the shown text is
        /// translated, through the Format event.
        /// </summary>
        private static void WatchItems(ComboBox combo)
        {
            Slot slot;
            if (!texts.TryGetValue(combo, out slot))
            {
                slot = new Slot { Applied = "ru" };
                texts.Add(combo, slot);
                combo.Format += delegate (object sender, ListControlConvertEventArgs e)
                {
                    // Without a DisplayMember the value is the item itself; its text is translated.
                    if (englishActive && e.Value != null) e.Value = Translate(Convert.ToString(e.Value));
                };
            }
            string wanted = englishActive ? "en" : "ru";
            if (slot.Applied == wanted) return;
            slot.Applied = wanted;
            // Turning formatting off and on makes the combo box build its item texts again.
            combo.FormattingEnabled = false;
            combo.FormattingEnabled = true;
        }

        /// <summary>
        /// Sets one text to the current language. A text changed by the program since the last
        /// pass becomes the new original; one made in English by T is traced back to its Russian.
        /// </summary>
        private static void Apply(ConditionalWeakTable<object, Slot> table, object owner, string current, Action<string> set)
        {
            Slot slot;
            bool known = table.TryGetValue(owner, out slot);
            if (string.IsNullOrEmpty(current) || (!known && !englishActive)) return;
            if (!known) table.Add(owner, slot = new Slot());
            if (current != slot.Applied)
            {
                string ru;
                slot.Original = englishActive && russian.TryGetValue(current, out ru) ? ru : current;
            }
            slot.Applied = englishActive ? Translate(slot.Original) : slot.Original;
            if (slot.Applied != current)
            {
                try { set(slot.Applied); }
                catch { slot.Applied = current; }
            }
        }
    }
}
