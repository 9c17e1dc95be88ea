/*
 * Remembers a window's size, position and maximized state per key in the per-user file
 * %LocalAppData%\PelmeVia\window-placement.txt ("key<TAB>x<TAB>y<TAB>width<TAB>height<TAB>state" a
 * line). The placement is restored when the form loads, pulled onto the nearest screen's working
 * area, and saved when the form closes. Nothing here throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelmeVia.Licensing
{
    internal static class WindowPlacementStore
    {
        /// <summary>Folder of the file; tests point it elsewhere.</summary>
        internal static string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia");

        private static string FilePath { get { return Path.Combine(Folder, "window-placement.txt"); } }

        public static void Attach(Form form, string key)
        {
            try
            {
                form.Load += delegate { Restore(form, key); };
                form.FormClosed += delegate { Save(form, key); };
            }
            catch { }
        }

        private static Dictionary<string, string[]> Read()
        {
            var lines = new Dictionary<string, string[]>(StringComparer.Ordinal);
            if (!File.Exists(FilePath)) return lines;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split('\t');
                if (parts.Length == 6) lines[parts[0]] = parts;
            }
            return lines;
        }

        private static void Restore(Form form, string key)
        {
            try
            {
                string[] parts;
                if (!Read().TryGetValue(key, out parts)) return;
                int[] values = parts.Skip(1).Take(4).Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                var bounds = new Rectangle(values[0], values[1], values[2], values[3]);
                if (bounds.Width <= 0 || bounds.Height <= 0) return;
                // A screen that was removed or moved leaves the window nowhere: it is pulled back
                // into the working area of the nearest screen, shrunk to fit if needed.
                Rectangle area = Screen.FromRectangle(bounds).WorkingArea;
                bounds.Width = Math.Min(bounds.Width, area.Width);
                bounds.Height = Math.Min(bounds.Height, area.Height);
                bounds.X = Math.Max(area.Left, Math.Min(bounds.X, area.Right - bounds.Width));
                bounds.Y = Math.Max(area.Top, Math.Min(bounds.Y, area.Bottom - bounds.Height));
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = bounds;
                if (parts[5] == "Maximized") form.WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        private static void Save(Form form, string key)
        {
            try
            {
                Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                if (bounds.Width <= 0 || bounds.Height <= 0) return;
                Dictionary<string, string[]> lines = Read();
                lines[key] = new[] { key, bounds.X.ToString(CultureInfo.InvariantCulture), bounds.Y.ToString(CultureInfo.InvariantCulture),
                    bounds.Width.ToString(CultureInfo.InvariantCulture), bounds.Height.ToString(CultureInfo.InvariantCulture),
                    form.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal" };
                Directory.CreateDirectory(Folder);
                File.WriteAllLines(FilePath, lines.Values.Select(parts => string.Join("\t", parts)));
            }
            catch { }
        }
    }
}
