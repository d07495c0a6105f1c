/*
 * Uninstalls the program for the current user after a Yes/No confirmation: removes its per-user
 * uninstall registry key and shortcuts, optionally its local data folder, then starts a hidden cmd
 * that deletes its own install folder. Errors in each removal step are swallowed so later steps
 * still run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorveNo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // BaseDirectory usually ends in a separator; trimming it gives a plain folder path for
            // rd.
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (MessageBox.Show("Удалить NORNEREN CS с этого компьютера?", "NORNEREN CS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Passing false means a missing key raises no error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalbeFen", false); } catch {}
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NORNEREN CS.lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "NORNEREN CS.lnk"));
            // Answering No keeps the data folder, so the ID survives a reinstall.
            if (MessageBox.Show("Удалить также NORNEREN ID и локальные данные?\nНажмите «Нет», чтобы сохранить уникальный ID при переустановке.", "NORNEREN CS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeFen");
                    if (Directory.Exists(data)) Directory.Delete(data, true);
                }
                catch {}
            }
            try
            {
                // The ping waits about a second so this process can exit and release its files
                // before rd runs; quotes are stripped so the path cannot close the quoted argument
                // early.
                var psi = new ProcessStartInfo("cmd.exe", "/C ping 127.0.0.1 -n 2 >NUL & rd /S /Q \"" + dir.Replace("\"", string.Empty) + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            }
            catch { MessageBox.Show("Удалите папку вручную:\n" + dir, "NORNEREN CS"); }
        }
        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch {} }
    }
}
