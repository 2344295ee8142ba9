using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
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
                driver.GetType().GetField("bMock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(driver, false);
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
