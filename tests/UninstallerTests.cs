/*
 * Starts the uninstaller after one launch and answers its NORNEREN CS message boxes, checking that
 * the install folder, a desktop shortcut and the Uninstall key go exactly when the first box is
 * confirmed, and identity.json only when the second is as well.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZalbeFen.Tests
{
    public class UninstallerTests
    {
        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, false)]
        public void RemovesTheInstallationAsAnswered(bool uninstall, bool removeData)
        {
            using (Install install = new Install())
            {
                install.Launch("");
                // An empty file at the shortcut's path is enough to see whether the uninstaller
                // deletes it.
                string shortcut = Path.Combine(install.Home, "Desktop", "NORNEREN CS.lnk");
                Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
                File.WriteAllText(shortcut, string.Empty);
                using (Process uninstaller = install.Start("NornerenUninstall.exe", string.Empty))
                {
                    // Return presses the focused button and Tab then space the next one; the
                    // second box appears only after the first is confirmed, so it is answered only
                    // then.
                    install.Answer("NORNEREN CS", uninstall ? "Return" : "Tab space");
                    if (uninstall) install.Answer("NORNEREN CS", removeData ? "Return" : "Tab space");
                    Install.End(uninstaller);
                }
                // The folder can still be going after the uninstaller has ended, so this waits up
                // to 10 s (100 × 100 ms) when it should be removed.
                for (int i = 0; i < 100 && uninstall && Directory.Exists(install.Folder); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(uninstall, !Directory.Exists(install.Folder));
                Assert.Equal(uninstall, !File.Exists(shortcut));
                Assert.Equal(uninstall, !Directory.Exists(install.UninstallKey));
                Assert.Equal(removeData, !File.Exists(Path.Combine(install.Data, "identity.json")));
            }
        }
    }
}
