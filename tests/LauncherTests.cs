/*
 * Runs the built launcher in a fresh Install for each test and checks what it hands the game, the
 * id it keeps in identity.json, the name line it writes into cstrike/config.cfg, its Uninstall
 * registry values and the telemetry events it posts. Each check reads files or the listener's
 * events after Launch has run the launcher to its end.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZalbeFen.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// The exact default name line with its trailing newline; results are compared after
        /// stripping '\r'.
        /// </summary>
        private const string Nick = "name \"NORNEREN | player\"\n";

        [Fact]
        public void StartsTheGameInTheInstallFolderWithItsArguments()
        {
            using (Install install = new Install())
            {
                // The game prints its working directory and then one argument a line, so a quoted
                // space, an escaped quote and an empty argument (an empty line) must all come
                // through unchanged.
                string output = install.Launch("\"a b\" \"c\\\"d\" \"\"");
                Assert.Equal(install.Folder + "\na b\nc\"d\n\n", output);
            }
        }

        [Fact]
        public void KeepsTheNornerenIdAndReplacesAMalformedOne()
        {
            using (Install install = new Install())
            {
                install.Launch("");
                string id = install.NornerenId();
                install.Launch("");
                Assert.Equal(id, install.NornerenId());
                // A value that is not a GUID must be replaced on the next launch; NornerenId would
                // throw in Guid.Parse if it stayed.
                File.WriteAllText(Path.Combine(install.Data, "identity.json"), "{ \"norneren_id\": \"not-a-guid\" }");
                install.Launch("");
                Assert.NotEqual(id, install.NornerenId());
            }
        }

        [Fact]
        public void WritesTheDefaultNicknameOnce()
        {
            using (Install install = new Install())
            {
                install.Launch("");
                Assert.Equal(Nick, install.Read("cstrike/config.cfg").Replace("\r", string.Empty));
                // Once the file has a name line, the next launch leaves it byte for byte as
                // written, so no '\r' stripping is needed here.
                install.Write("cstrike/config.cfg", "name mine\n");
                install.Launch("");
                Assert.Equal("name mine\n", install.Read("cstrike/config.cfg"));
            }
            // Only the first name line is replaced by Nick, in place; other lines, later name
            // lines and non-ASCII text stay, with CRLF endings read back without '\r'.
            Assert.Equal("bind w +forward // вперёд\n" + Nick + "name \"другой\"\n", NicknameIn("bind w +forward // вперёд\r\nname old\r\nname \"другой\"\r\n"));
            // A file that ends without a newline gets one before Nick is appended.
            Assert.Equal("bind w +forward\n" + Nick, NicknameIn("bind w +forward"));
        }

        /// <summary>
        /// Runs a single launch in its own Install on a preset config and returns the result with
        /// '\r' removed.
        /// </summary>
        private static string NicknameIn(string config)
        {
            using (Install install = new Install())
            {
                install.Write("cstrike/config.cfg", config);
                install.Launch("");
                return install.Read("cstrike/config.cfg").Replace("\r", string.Empty);
            }
        }

        [Fact]
        public void RegistersTheInstallInTheUninstallList()
        {
            using (Install install = new Install())
            {
                install.Launch("");
                Assert.Equal("1.0.2", install.UninstallValue("DisplayVersion"));
                Assert.Equal(install.Folder, install.UninstallValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(install.Folder, "NornerenUninstall.exe") + "\"", install.UninstallValue("UninstallString"));
                // DisplayVersion came out as 1.0.2 before this file was written; the next launch
                // must take the version from it.
                install.Write("zalbefen/version.json", "{ \"version\": \"2.3.4\", \"build\": 77 }");
                install.Launch("");
                Assert.Equal("2.3.4", install.UninstallValue("DisplayVersion"));
            }
        }

        [Fact]
        public void SendsFirstLaunchOnceAndClientLaunchEachRun()
        {
            using (Install install = new Install())
            {
                install.Write("zalbefen/version.json", "{ \"version\": \"2.3.4\", \"build\": 77 }");
                install.Launch("");
                install.Launch("");
                // Two launches give three events in this order: first_launch only on the first
                // run, ahead of its client_launch.
                string[] expected = { "first_launch", "client_launch", "client_launch" };
                Assert.Equal(expected.Length, install.Events.Count);
                for (int i = 0; i < expected.Length; i++)
                {
                    // Contains pins the key order and that build is a JSON number, and leaves any
                    // later fields unchecked.
                    Assert.Contains("\"norneren_id\":\"" + install.NornerenId() + "\",\"event\":\"" + expected[i] + "\",\"version\":\"2.3.4\",\"build\":77,", install.Events[i]);
                }
            }
        }

        [Fact]
        public void WithoutTheGameSaysSoAndStartsNothing()
        {
            using (Install install = new Install())
            {
                // With the game gone the launcher shows a ZALBEFEN box, closed with Return;
                // nothing is printed, as the game never runs, and no event is sent.
                File.Delete(Path.Combine(install.Folder, "ZalbeFenCore.exe"));
                using (Process launcher = install.Start("ZalbeFen.exe", "x"))
                {
                    install.Answer("ZALBEFEN", "Return");
                    Install.End(launcher);
                    Assert.Equal(string.Empty, launcher.StandardOutput.ReadToEnd());
                }
                Assert.Empty(install.Events);
            }
        }
    }
}
