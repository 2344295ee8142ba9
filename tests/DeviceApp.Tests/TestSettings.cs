using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DeviceApp.Tests
{
    /// <summary>
    /// Under dotnet test the program's reads beside MainModule find nothing, so a test hands the
    /// shipped config.xml (with its own changes) to both parts through their public SingletonSession
    /// members, as Config.readFile would.
    /// </summary>
    static class TestSettings
    {
        public static string BinDir => AppDomain.CurrentDomain.BaseDirectory;
        public static string Repo => Path.GetFullPath(Path.Combine(BinDir, "../../../../.."));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A run folder holding the install layout that start.sh lays the program out in, with the
        /// shipped config.xml changed by the (old, new) text pairs.
        /// </summary>
        public static string NewRun(params string[] replacements)
        {
            string run = Path.Combine(Path.GetTempPath(), "run-" + Guid.NewGuid());
            string config = File.ReadAllText(Path.Combine(BinDir, "config.xml"));
            for (int i = 0; i < replacements.Length; i += 2)
                config = config.Replace(replacements[i], replacements[i + 1]);
            Directory.CreateDirectory(InstallBin(run));
            File.WriteAllText(Path.Combine(InstallBin(run), "config.xml"), config);
            return run;
        }

        public static string InstallBin(string run) => run + "/" + ng2app.Config.PROGRAM_MAIN_PATH + "MELSALIODeviceAPP/bin";

        /// <summary>The program, started in run by start.sh.</summary>
        public static Process StartProgram(string run)
        {
            var psi = new ProcessStartInfo("bash", Path.Combine(Repo, "start.sh")) { UseShellExecute = false };
            psi.EnvironmentVariables["RUN_DIR"] = run;
            return Process.Start(psi);
        }

        /// <summary>The system tray that the program's icon docks in, as on a desktop (the README's trayer).</summary>
        public static Process StartTray() => Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype pixel --width 200 --heighttype pixel --height 32 --SetDockType false") { UseShellExecute = false });

        /// <summary>Runs a bash script with the arguments; gives back whether it ended with 0.</summary>
        public static bool Bash(string script, params string[] args)
        {
            var psi = new ProcessStartInfo("bash", "-c '" + script + "' bash " + string.Join(" ", args)) { UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        }

        /// <summary>
        /// Clicks at (x, y) once the window titled title shows (30 s at most): bash arithmetic on the
        /// window's X, Y, WIDTH and HEIGHT (xdotool). Trayer's window is "panel".
        /// </summary>
        public static void Click(string title, string x, string y, int button = 1)
        {
            string script = "for i in $(seq 150); do for w in $(xdotool search --onlyvisible --name .); do "
                + "if [ \"$(xdotool getwindowname $w)\" = \"$1\" ]; then eval $(xdotool getwindowgeometry --shell $w); "
                + "xdotool mousemove $((" + x + ")) $((" + y + ")); sleep 0.3; xdotool click " + button + " mousemove 0 0; exit 0; fi; done; sleep 0.2; done; exit 1";
            Xunit.Assert.True(Bash(script, title), "no window " + title);
        }

        /// <summary>
        /// Runs C# statements (Mono's csharp.exe) in a process laid out in run as start.sh lays out
        /// the program, so that its reads and writes beside the main module and under the working
        /// directory meet in the same files. Gives back whether it ended within wait milliseconds
        /// (it is ended then).
        /// </summary>
        public static bool RunScript(string run, string script, int wait = 60000)
        {
            string bin = InstallBin(run);
            foreach (string file in Directory.GetFiles(BinDir))
                if (!File.Exists(Path.Combine(bin, Path.GetFileName(file))))
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.Copy("/usr/bin/mono-sgen", Path.Combine(bin, "DeviceApp"), true);
            File.Copy("/usr/lib/mono/4.5/csharp.exe", Path.Combine(bin, "csharp.exe"), true);
            // The program's binding redirects (its resources need them).
            File.Copy(Path.Combine(bin, "DeviceApp.exe.config"), Path.Combine(bin, "csharp.exe.config"), true);
            File.WriteAllText(Path.Combine(run, "script.csx"), script);
            var psi = new ProcessStartInfo(Path.Combine(bin, "DeviceApp"), "\"" + bin + "/csharp.exe\" \"-r:" + bin + "/DeviceApp.exe\" -r:System.Windows.Forms script.csx")
            { WorkingDirectory = run, UseShellExecute = false, RedirectStandardInput = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Close();
                if (p.WaitForExit(wait)) return true;
                p.Kill();
                return false;
            }
        }

        /// <summary>
        /// Under Mono every form's BackgroundWorker completion runs on the thread that owns WinForms'
        /// shared invoke control. In the program that is its main thread, which keeps pumping; the
        /// tests get such a thread before any test runs, so dialogs close whatever thread shows them.
        /// </summary>
        [ModuleInitializer]
        internal static void StartUiThread()
        {
            var ready = new ManualResetEventSlim();
            Control main = null;
            new Thread(() => { main = new Control(); main.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true }.Start();
            ready.Wait();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, main);
        }

        public static void Use(Dictionary<string, string> changes = null)
        {
            var ng = ng2app.SingletonSession.GetInstance;
            var tr = TorleRio.SingletonSession.GetInstance;
            ng.settingsBO = Load<ng2app.Settings>(changes);
            tr.settingsBO = Load<TorleRio.Settings>(changes);
            ng.settingsDictionary = ToDictionary(ng.settingsBO);
            tr.settingsDictionary = ToDictionary(tr.settingsBO);
        }

        /// <summary>A driver stays in mock mode once a mock test has opened it.</summary>
        public static void Unmock()
        {
            foreach (object driver in new object[] { TorleRio.IBM9068Dll.Instance(), TorleRio.IBM4777Dll.Instance(), TorleRio.PromagMrwDll.Instance() })
                driver.GetType().GetField("bMock", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, false);
        }

        static T Load<T>(Dictionary<string, string> changes)
        {
            T settings;
            using (var reader = File.OpenText(Path.Combine(BinDir, "config.xml")))
                settings = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            if (changes != null)
                foreach (var change in changes)
                    typeof(T).GetProperty(change.Key).SetValue(settings, change.Value);
            return settings;
        }

        static ConcurrentDictionary<string, string> ToDictionary(object settings)
        {
            var dict = new ConcurrentDictionary<string, string>();
            foreach (var prop in settings.GetType().GetProperties())
                dict[prop.Name] = (string)prop.GetValue(settings) ?? "";
            return dict;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
