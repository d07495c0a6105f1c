using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// The programs' message boxes are answered by title, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalbeFen.Tests
{
    /// <summary>
    /// A temporary install folder (a copy of out/) and a temporary HOME, in which the built
    /// programs run under mono as a user starts them, with the telemetry setting pointed at a
    /// listener on 127.0.0.1 that keeps each event's JSON body.
    /// </summary>
    internal sealed class Install : IDisposable
    {
        private static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public readonly string Folder;
        public readonly string Home;
        public readonly List<string> Events = new List<string>();
        private readonly string root;
        private readonly string telemetryApi;
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> answered = new HashSet<string>();

        public Install()
        {
            root = Path.Combine(Path.GetTempPath(), "zalbefen-" + Guid.NewGuid().ToString("N"));
            Folder = Path.Combine(root, "install folder");
            Home = Path.Combine(root, "home");
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(Home);
            foreach (string file in Directory.GetFiles(Path.Combine(Repo, "out")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            telemetryApi = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(telemetryApi);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Data
        {
            get { return Path.Combine(Home, ".local", "share", "ZalbeFen"); }
        }

        /// <summary>Where Mono keeps the registry key Uninstall\ZalbeFen under HOME.</summary>
        public string UninstallKey
        {
            get { return Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "zalbefen"); }
        }

        public string UninstallValue(string name)
        {
            foreach (XElement value in XDocument.Load(Path.Combine(UninstallKey, "values.xml")).Root.Elements("value"))
            {
                if ((string)value.Attribute("name") == name) return value.Value;
            }
            return null;
        }

        public string NornerenId()
        {
            string text = File.ReadAllText(Path.Combine(Data, "identity.json"));
            return Guid.Parse(Regex.Match(text, "\"norneren_id\": \"([^\"]*)\"").Groups[1].Value).ToString("D");
        }

        public void Write(string file, string text)
        {
            string path = Path.Combine(Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string file)
        {
            return File.ReadAllText(Path.Combine(Folder, file));
        }

        public Process Start(string exe, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\" " + arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Folder;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables["ZALBEFEN_TELEMETRY_API"] = telemetryApi;
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + Path.PathSeparator + psi.EnvironmentVariables["PATH"];
            return Process.Start(psi);
        }

        /// <summary>Runs the launcher to its end and returns what it and the game printed.</summary>
        public string Launch(string arguments)
        {
            using (Process launcher = Start("ZalbeFen.exe", arguments))
            {
                Task<string> output = launcher.StandardOutput.ReadToEndAsync();
                End(launcher);
                return output.Result;
            }
        }

        /// <summary>
        /// Gives a program 20 s to end, then ends it: Mono now and then hangs in its own shutdown
        /// after Main has returned (seen on arm64), so each test checks what the program did.
        /// </summary>
        public static void End(Process program)
        {
            if (!program.WaitForExit(20000)) program.Kill();
        }

        /// <summary>
        /// Waits for a new message box with this title and presses these keys in it a second after
        /// it shows, again every five seconds while it stays open, as a user would whose key press
        /// the box missed.
        /// </summary>
        public void Answer(string title, string keys)
        {
            string window = null;
            int shown = 0;
            for (int i = 0; i < 300; i++)
            {
                List<string> open = new List<string>(Xdotool("search --onlyvisible --name \"" + title + "\"").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                if (window == null)
                {
                    window = open.Find(w => !answered.Contains(w));
                }
                else if (!open.Contains(window))
                {
                    answered.Add(window);
                    return;
                }
                else if (++shown % 50 == 10)
                {
                    Xdotool("key --window " + window + " " + keys);
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No message box " + title + " was answered.");
        }

        private static string Xdotool(string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process xdotool = Process.Start(psi))
            {
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    {
                        lock (Events) Events.Add(reader.ReadToEnd());
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public void Dispose()
        {
            listener.Close();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
