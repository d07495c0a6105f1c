/*
 * Starts the core executable from the application's own directory after setting up per-user state.
 * That state is a random identity kept under local application data, a one-time default player
 * name in a game config file, and an uninstall entry in the current user's registry. Main runs
 * these steps in a fixed order and then starts the core with the original arguments quoted again.
 * Only if that start succeeds does it send one or two telemetry events carrying the identity and
 * the version read from version.json. Each setup and telemetry helper catches its own exceptions,
 * so none of their failures stops the launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalbeFen
{
    static class Program
    {
        /// <summary>
        /// EnsureDefaultNick writes this as the config's name line, replacing whatever name was
        /// there.
        /// </summary>
        private const string DefaultNick = "NORNEREN | player";
        /// <summary>
        /// The environment variable overrides the endpoint; it is read once, when the class is
        /// initialized.
        /// </summary>
        private static readonly string TelemetryApi = Environment.GetEnvironmentVariable("ZALBEFEN_TELEMETRY_API") ?? "https://telemetry.example/api/v1/zalbefen/events";

        [STAThread]
        static void Main(string[] args)
        {
            // Trailing separators are trimmed so root is a bare directory path, both for
            // Path.Combine and for the InstallLocation value stored in the registry.
            string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            bool first;
            // first is true only when a new identity file was actually written, not when the
            // fallback in the catch produced an unsaved ID.
            string id = EnsureIdentity(out first);
            // The marker file limits the name overwrite to once per user profile. The marker is
            // written even if EnsureDefaultNick failed silently. If checking the marker throws,
            // the whole step is skipped.
            if (NeedsNickInitialization())
            {
                EnsureDefaultNick(root);
                MarkNickInitialized();
            }
            RegisterInstalledApp(root);
            string version; int build;
            ReadVersion(root, out version, out build);

            string exe = Path.Combine(root, "ZalbeFenCore.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show("Не найден ZalbeFenCore.exe.\nПереустановите ZALBEFEN.", "ZALBEFEN", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.WorkingDirectory = root;
                psi.Arguments = JoinArgs(args);
                // Process.Start does not wait for the core to exit, so the launcher goes straight
                // on to telemetry and then ends.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось запустить ZALBEFEN:\n" + ex.Message, "ZALBEFEN", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A first launch sends two events, first_launch then client_launch. Each POST can
            // block for up to its timeouts before the launcher exits.
            if (first)
            {
                SendEvent(id, "first_launch", version, build);
            }
            SendEvent(id, "client_launch", version, build);
        }

        private static string IdentityDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeFen");
        }

        private static string IdentityFile()
        {
            return Path.Combine(IdentityDir(), "identity.json");
        }

        private static string NickMarkerFile()
        {
            return Path.Combine(IdentityDir(), "nickname-v1.initialized");
        }

        /// <summary>
        /// Returns the stored ID if identity.json has a norneren_id value that parses as a GUID.
        /// Otherwise it writes a fresh file with a new GUID and sets created. On any I/O error it
        /// returns a new GUID that is not saved, so the ID differs on every such launch and created
        /// stays false.
        /// </summary>
        private static string EnsureIdentity(out bool created)
        {
            created = false;
            try
            {
                Directory.CreateDirectory(IdentityDir());
                string file = IdentityFile();
                if (File.Exists(file))
                {
                    string text = File.ReadAllText(file);
                    // The field is read with a regex rather than a JSON parser. The matched text
                    // is returned as stored, so an uppercase GUID comes back uppercase, not
                    // normalized.
                    Match m = Regex.Match(text, "\"norneren_id\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                    Guid old;
                    if (m.Success && Guid.TryParse(m.Groups[1].Value, out old)) return m.Groups[1].Value;
                }
                string id = Guid.NewGuid().ToString("D");
                string data = "{\n" +
                    "  \"product\": \"ZalbeFen\",\n" +
                    "  \"norneren_id\": \"" + id + "\",\n" +
                    "  \"created_at\": \"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"\n" +
                    "}\n";
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(file, data, new UTF8Encoding(false));
                created = true;
                return id;
            }
            catch
            {
                return Guid.NewGuid().ToString("D");
            }
        }

        /// <summary>
        /// Returns true only when the marker file is absent; any exception returns false, which
        /// skips the name step.
        /// </summary>
        private static bool NeedsNickInitialization()
        {
            try
            {
                Directory.CreateDirectory(IdentityDir());
                return !File.Exists(NickMarkerFile());
            }
            catch
            {
                return false;
            }
        }

        private static void MarkNickInitialized()
        {
            try
            {
                Directory.CreateDirectory(IdentityDir());
                File.WriteAllText(NickMarkerFile(), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\n", new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing config.cfg is created holding only the name line. An existing file has its
        /// first name line replaced, or a name line appended if there is none.
        /// </summary>
        private static void EnsureDefaultNick(string root)
        {
            string cfg = Path.Combine(root, "cstrike", "config.cfg");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cfg));
                if (!File.Exists(cfg))
                {
                    File.WriteAllText(cfg, "name \"" + DefaultNick + "\"\r\n", Encoding.ASCII);
                    return;
                }

                string text = File.ReadAllText(cfg);
                // Multiline and case-insensitive: a whole line of optional indent, "name",
                // whitespace, then either a quoted value or the rest of the line. For example, "
                // Name Bob" becomes name "<DefaultNick>".
                Regex nickRegex = new Regex("(?im)^\\s*name\\s+(?:\"([^\"]*)\"|([^\\r\\n]+))\\s*$");
                if (nickRegex.IsMatch(text))
                {
                    // The count of 1 replaces only the first matching line; later name lines stay
                    // as they are.
                    text = nickRegex.Replace(text, "name \"" + DefaultNick + "\"", 1);
                }
                else
                {
                    // Adds a line break first so the appended setting starts on its own line.
                    if (!text.EndsWith("\n")) text += "\r\n";
                    text += "name \"" + DefaultNick + "\"\r\n";
                }
                // New files are written as ASCII, while rewritten files are saved as UTF-8 without
                // a byte order mark.
                File.WriteAllText(cfg, text, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The defaults stand when the file is missing, unreadable or lacks a field, and each field
        /// is taken independently. A file with only "version":"2.0" yields version 2.0 with the
        /// default build.
        /// </summary>
        private static void ReadVersion(string root, out string version, out int build)
        {
            version = "1.0.2";
            build = 108;
            try
            {
                string vf = Path.Combine(root, "zalbefen", "version.json");
                string text = File.ReadAllText(vf);
                Match vm = Regex.Match(text, "\"version\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                // build must be unquoted digits; a value too large for int fails TryParse and
                // keeps the default.
                Match bm = Regex.Match(text, "\"build\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
                if (vm.Success) version = vm.Groups[1].Value;
                int b;
                if (bm.Success && int.TryParse(bm.Groups[1].Value, out b)) build = b;
            }
            catch
            {
            }
        }

        private static void RegisterInstalledApp(string root)
        {
            try
            {
                string version; int build;
                // Reads version.json for the registry; Main reads it again for telemetry.
                ReadVersion(root, out version, out build);
                // A per-user key under the Uninstall path makes the app appear in the Windows
                // installed-programs list. Its values are rewritten on every launch.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalbeFen"))
                {
                    if (k == null) return;
                    k.SetValue("DisplayName", "ZALBEFEN");
                    k.SetValue("DisplayVersion", version);
                    k.SetValue("Publisher", "NornerenHost");
                    k.SetValue("DisplayIcon", Path.Combine(root, "zalbefen.ico"));
                    k.SetValue("InstallLocation", root);
                    // The path is quoted so an install directory containing spaces still resolves.
                    k.SetValue("UninstallString", "\"" + Path.Combine(root, "NornerenUninstall.exe") + "\"");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the JSON by hand and POSTs it with 1200 ms timeouts, then discards the response.
        /// Timeouts, network errors and the WebException that GetResponse throws for error statuses
        /// are all swallowed.
        /// </summary>
        private static void SendEvent(string nornerenId, string eventName, string version, int build)
        {
            try
            {
                // This setting is process-wide and allows only TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string json = "{"
                    + "\"product\":\"ZalbeFen\","
                    + "\"norneren_id\":\"" + Json(nornerenId) + "\","
                    + "\"event\":\"" + Json(eventName) + "\","
                    + "\"version\":\"" + Json(version) + "\","
                    + "\"build\":" + build + ","
                    + "\"timestamp\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\""
                    + "}";
                byte[] body = Encoding.UTF8.GetBytes(json);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(TelemetryApi);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "ZalbeFen/" + version;
                req.Timeout = 1200;
                req.ReadWriteTimeout = 1200;
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
                using (WebResponse resp = req.GetResponse())
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Escapes only backslashes and double quotes; null becomes an empty string.
        /// </summary>
        private static string Json(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Joins the quoted arguments with single spaces, returning an empty string when there are
        /// none.
        /// </summary>
        private static string JoinArgs(string[] args)
        {
            if (args == null || args.Length == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (string arg in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(QuoteArg(arg));
            }
            return sb.ToString();
        }

        private static string QuoteArg(string arg)
        {
            // An empty argument becomes "" so it still counts as an argument for the core.
            if (string.IsNullOrEmpty(arg)) return "\"\"";
            // Arguments with no space, tab or quote pass through unchanged.
            if (arg.IndexOf(' ') < 0 && arg.IndexOf('\t') < 0 && arg.IndexOf('"') < 0) return arg;
            // Inner quotes get a backslash; backslashes before a quote or at the end are doubled.
            return "\"" + Regex.Replace(Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)\\z", "$1$1") + "\"";
        }
    }
}
