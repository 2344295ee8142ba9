/*
 * Loads config.xml from the executable's folder into a Settings object held on SingletonSession.
 * It exposes that object as a name-to-string dictionary built by reflection over the Settings
 * properties. getConfig builds the dictionary lazily and caches it on the session. SaveFile writes
 * the Settings object back to disk and clears the cache, so the next getConfig rereads the file.
 * initDeviceConfigContent overwrites the device fields with defaults and saves, while
 * setBoProperties changes single fields in memory only. The session's workstation list,
 * deserialized from JSON, is also managed here.
 */
using System;
using System.Collections.Generic;
using WorkstationInfo = ng2app.WorkstationInfo;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using log4net;
using System.Web.Script.Serialization;

namespace TorleRio
{
    public class Config
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(Config));

        /// <summary>
        /// The lock is taken on the Config type, so two callers cannot both see an empty cache and
        /// read the file at once; the other methods here do not take this lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ConcurrentDictionary<string, string> getConfig()
        {
            SingletonSession singletonSession = SingletonSession.GetInstance;
            // Lazy evaulation: Load configuration when only being called. Read once into a local:
            // SaveFile clears the field without this lock.
            var settings = singletonSession.settingsDictionary;
            if (settings == null)
            {
                // readFile also replaces settingsBO, so in-memory edits made through
                // setBoProperties but not yet saved are lost when the cache is rebuilt.
                singletonSession.settingsDictionary = settings = readFile();
            }
            return settings;
        }

        /// <summary>
        /// Deserializes config.xml into settingsBO and flattens it: every public Settings property
        /// becomes one entry keyed by its exact property name.
        /// </summary>
        private static ConcurrentDictionary<string, string> readFile()
        {
            SingletonSession singletonSession = SingletonSession.GetInstance;

            // The file is resolved next to the running executable, not against the working
            // directory.
            string appPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            XmlSerializer reader = new XmlSerializer(typeof(Settings));

            // A missing or malformed config.xml throws here; the reader is closed on that path too.
            using System.IO.TextReader tempReader = new StreamReader(appPath + "/config.xml");
            singletonSession.settingsBO = (Settings)reader.Deserialize(tempReader);
            tempReader.Close();

            ConcurrentDictionary<string, string> c = new ConcurrentDictionary<string, string>();
            PropertyInfo[] properties = typeof(Settings).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                object value = property.GetValue(singletonSession.settingsBO);
                if (value != null)
                {
                    logger.Debug(property.Name + "=" + value.ToString());
                    // All Settings properties are strings, so the as-cast keeps the value
                    // unchanged.
                    c.TryAdd(property.Name, value as string);
                } 
                else
                {
                    logger.Debug(property.Name + "= null");
                    // The test is case-sensitive: a null printerTcpPort or msuComPort gets "0",
                    // which parses as a number, while a null port (lowercase) and every other null
                    // become an empty string.
                    if (property.Name.EndsWith("Port"))
                    {
                        c.TryAdd(property.Name, "0");
                    }
                    else {
                        c.TryAdd(property.Name, "");
                    }
                }
            
            }
            return c;
        }

        /// <summary>
        /// Returns the key's first value name paired with its value, with a null value when that
        /// value is not a string; returns null outright when the key holds no values.
        /// </summary>
        private static Tuple<string,string> getStringValue(RegistryKey regkey)
        {            
            string [] arr = regkey.GetValueNames();
            if (arr == null || arr.Length == 0)
            {
                return null;
            }
            return Tuple.Create(arr[0], regkey.GetValue(arr[0]) as string);                            
            
        }
        // construct the config file setting with default values
        public static void initDeviceConfigContent()
        {

            // The check is on the dictionary, not on settingsBO: after a SaveFile the dictionary
            // is null, so the file is reread and settingsBO is replaced before the defaults are
            // applied.
            SingletonSession singletonSession = SingletonSession.GetInstance;
            if (singletonSession.settingsDictionary == null)
            {
                singletonSession.settingsDictionary = readFile();
            }
            // Only these device fields are reset; properties not assigned here keep the values
            // read from config.xml.
            singletonSession.settingsBO.printerComPort = "COM2";
            singletonSession.settingsBO.printerTcpIP = "127.0.0.1";
            singletonSession.settingsBO.printerTcpPort = "7777";
            singletonSession.settingsBO.printerName = "IBM9068";
            singletonSession.settingsBO.msuComPort = "COM3";
            singletonSession.settingsBO.msuTcpIP = "127.0.0.1";
            singletonSession.settingsBO.msuTcpPort = "8888";
            singletonSession.settingsBO.msuName = "MRW";
            singletonSession.settingsBO.printerPageWaitMilliSecs = "20000";
            singletonSession.settingsBO.deviceName = SystemInformation.ComputerName;
            singletonSession.settingsBO.mock = "false";
            singletonSession.settingsBO.preferedPrinter = "";
            singletonSession.settingsBO.preferedPaper = "A4";


            // Saving also clears the cached dictionary, so the next getConfig reflects these
            // defaults.
            SaveFile();
        }

        /// <summary>
        /// Rewrites the whole file from settingsBO, which must already be loaded; it returns true
        /// whenever it finishes, and a failed write throws instead of returning false.
        /// </summary>
        public static bool SaveFile()
        {
            SingletonSession singletonSession = SingletonSession.GetInstance;
            string appPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            logger.Info("Save config.xml to " + appPath);
            TextWriter tw = new StreamWriter(appPath + "/config.xml");
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            serializer.Serialize(tw, singletonSession.settingsBO);
            tw.Close();

            // update link copy of Propeties
            singletonSession.settingsDictionary = null;
            return true;
        }

        public static void SetWorkstationInfosFromJson(string strJson)
        {
            SingletonSession singletonSession = SingletonSession.GetInstance;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Replaces the whole workstation object held on the session.
            singletonSession.jsonWsinfo = serializer.Deserialize<RemoteWorkstation>(strJson);

        }
        public static List<WorkstationInfo> GetWsinfos()
        {
            SingletonSession singletonSession = SingletonSession.GetInstance;
            // Creates an empty holder on first use, so callers get an empty list instead of null
            // when nothing has been set; the list returned is the session's own, so changes made
            // to it are shared.
            if (singletonSession.jsonWsinfo == null)
            {
                singletonSession.jsonWsinfo = new RemoteWorkstation();
                singletonSession.jsonWsinfo.WorkStations = new List<WorkstationInfo>();
            }
            return singletonSession.jsonWsinfo.WorkStations;
        }
        public static void SetWsinfos(List<WorkstationInfo> listValues)
        {
            SingletonSession singletonSession = SingletonSession.GetInstance;
            // jsonWsinfo must already exist, set by SetWorkstationInfosFromJson or GetWsinfos;
            // otherwise this line throws NullReferenceException.
            singletonSession.jsonWsinfo.WorkStations = listValues;
        }

        public static void setBoProperties(string key, string value) 
        {
            SingletonSession singletonSession = SingletonSession.GetInstance;
            // Only preferedPrinter and preferedPaper are handled, and any other key is ignored;
            // the change stays in settingsBO and reaches config.xml and the dictionary only after
            // SaveFile.
            switch (key)
            {
                case "preferedPrinter":
                    singletonSession.settingsBO.preferedPrinter = value;
                    break;
                case "preferedPaper":
                    singletonSession.settingsBO.preferedPaper = value;
                    break;
                default:
                    break;

            }
        
        }


    }
}
