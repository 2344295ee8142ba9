/*
 * Loads device settings from config.xml beside the running executable into a Settings object with
 * XmlSerializer. It then flattens every public property into a string dictionary, which is cached
 * in the process-wide SingletonSession. getConfig is the entry point: it builds that dictionary on
 * first use, and again after resetConfig or SaveFile have set the cache to null.
 * initDeviceConfigContent fills in fixed defaults and writes them out through SaveFile. The
 * session also holds a workstation list deserialized from JSON, which GetWsinfos and SetWsinfos
 * hand out and replace. IniUtil reads and writes INI key/value pairs through the kernel32
 * profile-string functions.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ng2app
{
    /// <summary>
    /// Identity rests on wsno alone: Equals, GetHashCode and CompareTo all ignore ip, so two
    /// entries with the same wsno and different IPs count as duplicates.
    /// </summary>
    public class WorkstationInfo : IEquatable<WorkstationInfo>, IComparable<WorkstationInfo>
    {
        public string wsno { get; set; }
        public string ip { get; set; }

        public override string ToString()
        {
            return "wsno: " + wsno + "   IP: " + ip;
        }

        /// <summary>
        /// Objects of any other type, and null, compare unequal; a WorkstationInfo goes on to the
        /// typed Equals.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null) return false;
            WorkstationInfo workstation = obj as WorkstationInfo;
            if (workstation == null) return false;
            else return Equals(workstation);
        }

        /// <summary>
        /// Uses no instance state and just compares the two given strings, returning a negative
        /// number when name1 sorts first.
        /// </summary>
        public int SortByNameAscending(string name1, string name2)
        {
            return name1.CompareTo(name2);
        }

        /// <summary>
        /// The order is string order on wsno, not numeric order: "10" sorts before "9" because '1'
        /// comes before '9'.
        /// </summary>
        public int CompareTo(WorkstationInfo other)
        {
            // A null value means that this object is greater.
            if (other == null)
                return 1;

            else
                return this.wsno.CompareTo(other.wsno);
        }

        public bool Equals(WorkstationInfo other)
        {
            if (other == null) return false;
            return (this.wsno.Equals(other.wsno));
        }

        /// <summary>
        /// Hashing on wsno keeps the hash consistent with Equals, so hash sets and dictionary keys
        /// also treat entries with the same wsno as one.
        /// </summary>
        public override int GetHashCode()
        {
            return this.wsno.GetHashCode();
        }
    }

    /// <summary>
    /// Target type for SetWorkstationInfosFromJson; the JSON needs a WorkStations array whose items
    /// carry wsno and ip.
    /// </summary>
    public class RemoteWorkstation
    {
        public List<WorkstationInfo> WorkStations { get; set; }
    }

    
    /// <summary>
    /// Process-wide holder for the loaded configuration and workstation list; only its creation is
    /// locked, and reads and writes of its properties are not synchronized.
    /// </summary>
    public sealed class SingletonSession
    {
        private static readonly object Instancelock = new object();
        private static SingletonSession instance = null;
       

        private SingletonSession()
        {          
            this.settingsBO = null;
            this.settingsDictionary = null;
            this.jsonWsinfo = null;
            this.branchWsno = "";
        }

        /// <summary>
        /// The outer null check avoids taking the lock once the instance exists. The inner check
        /// stops a second thread that passed the outer check from creating another instance.
        /// </summary>
        public static SingletonSession GetInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (Instancelock)
                    {
                        if (instance == null)
                        {                           
                            instance = new SingletonSession();
                        }
                    }                   
                }
                return instance;
            }
        }
        /// <summary>
        /// Set as a side effect of readFile and initDeviceConfigContent; setBoProperties edits it
        /// in place.
        /// </summary>
        public Settings settingsBO { get; set; }
        /// <summary>
        /// Cached flattened view of settingsBO; null means the next getConfig call rebuilds it from
        /// disk.
        /// </summary>
        public ConcurrentDictionary<string, string> settingsDictionary { get; set; }

        public RemoteWorkstation jsonWsinfo { get; set; }
        public string branchWsno { get; set; }
    }
    public class Config
    {
        public static readonly String PROGRAM_MAIN_PATH = "C:/ProgramData/ESMART_HOME/";
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(Config));

        /// <summary>
        /// Synchronized on a static method locks on the Config type, so threads calling at the same
        /// time on an empty cache cause only one file read.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ConcurrentDictionary<string, string> getConfig()
        {
            SingletonSession ss = SingletonSession.GetInstance;
            // Read once into a local: resetConfig and SaveFile clear the field without this lock.
            var dict = ss.settingsDictionary;
            if (dict == null)
                ss.settingsDictionary = dict = readFile();
            return dict;
        }

        /// <summary>
        /// Throws if config.xml is missing or malformed, because StreamReader and Deserialize are
        /// not guarded here. It also replaces ss.settingsBO before building the dictionary.
        /// </summary>
        private static ConcurrentDictionary<string, string> readFile()
        {
            SingletonSession ss = SingletonSession.GetInstance;
            var path = Process.GetCurrentProcess().MainModule.FileName;
            var dir = Path.GetDirectoryName(path);
            logger.Info("Load config.xml from " + dir);
            using TextReader reader = new StreamReader(dir + "/config.xml");
            logger.Info("Load config.xml ok ");
            XmlSerializer deserializer = new XmlSerializer(typeof(Settings));
            ss.settingsBO = (Settings)deserializer.Deserialize(reader);
            reader.Close();


            var dict = new ConcurrentDictionary<string, string>();
            PropertyInfo[] props = typeof(Settings).GetProperties();
            // Every Settings property becomes a key named after the property, so adding a property
            // to Settings adds a key automatically.
            foreach (PropertyInfo prop in props)
            {
                var value = prop.GetValue(ss.settingsBO);
                if (value != null)
                {
                    logger.Debug(prop.Name + "=" + value?.ToString());
                    dict.TryAdd(prop.Name, value as string);
                }
                else
                {
                    logger.Debug(prop.Name + "= null");
                    // Null values get "0" for names ending in "Port" and "" otherwise, so no value
                    // is ever null. The suffix test also catches printerComPort and msuComPort: if
                    // they are absent from the file, they become "0", not "".
                    if (prop.Name.EndsWith("Port"))
                        dict.TryAdd(prop.Name, "0");
                    else
                        dict.TryAdd(prop.Name, "");
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns the first value name of the key paired with its value cast to string, which is
        /// null when the value is not a string. Returns null when the key has no values.
        /// </summary>
        private static Tuple<string, string> getStringValue(RegistryKey regkey)
        {
            string[] names = regkey.GetValueNames();
            if (names == null || names.Length == 0) return null;
            return Tuple.Create<string, string>(names[0], regkey.GetValue(names[0]) as string);
        }

        /// <summary>
        /// Replaces settingsBO wholesale, so mgmUrl, updateUrl and printerRemoteTcpIP stay null.
        /// deviceName comes from the machine's computer name.
        /// </summary>
        public static void initDeviceConfigContent()
        {
            logger.Info("讀取設定檔有異常，套用預設值並生成設定檔");
            SingletonSession ss = SingletonSession.GetInstance;
            ss.settingsBO = new Settings();
            ss.settingsBO.useRegistry = "false";
            ss.settingsBO.ip = "127.0.0.1";
            ss.settingsBO.port = "38005";
            ss.settingsBO.brno = "0000";
            ss.settingsBO.wsno = "99";
            ss.settingsBO.MachineGUID = "f25faf74-e804-4c9b-9619-6953347cb322";
            ss.settingsBO.wsUrl = "ws://localhost/AppToServer/";
            ss.settingsBO.directPrinter = "queue";
            ss.settingsBO.printerComPort = "COM2";
            ss.settingsBO.printerTcpIP = "127.0.0.1";
            ss.settingsBO.printerTcpPort = "7777";
            ss.settingsBO.printerName = "IBM9068";
            ss.settingsBO.msuComPort = "COM1";
            ss.settingsBO.msuTcpIP = "127.0.0.1";
            ss.settingsBO.msuTcpPort = "0";
            ss.settingsBO.msuName = "IBM4777";
            ss.settingsBO.printerPageWaitMilliSecs = "20000";
            ss.settingsBO.deviceName = SystemInformation.ComputerName;
            ss.settingsBO.mock = "false";
            ss.settingsBO.preferedPrinter = "Microsoft Print to PDF";
            ss.settingsBO.preferedPaper = "A4直印";
            // SaveFile also clears the cached dictionary, so the next getConfig rereads from disk
            // instead of returning stale values.
            SaveFile();
        }
        /// <summary>
        /// Writes settingsBO to a fixed path under PROGRAM_MAIN_PATH, not to the executable's
        /// directory that readFile reads from.
        /// </summary>
        public static void SaveFile()
        {
            try
            {
                logger.Info("Save config.xml to " + PROGRAM_MAIN_PATH);
                TextWriter writer = new StreamWriter(PROGRAM_MAIN_PATH + "MELSALIODeviceAPP/bin/config.xml");
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                SingletonSession ss = SingletonSession.GetInstance;
                serializer.Serialize(writer, ss.settingsBO);
                writer.Close();
                // Setting the cache to null forces the next getConfig to rebuild it. If
                // serialization throws, this line is skipped and the old dictionary stays in
                // place.
                ss.settingsDictionary = null;
            }
            catch (Exception ex)
            {
                logger.Error("儲存設定檔發生問題", ex);
            }
        }

        public static void SetWorkstationInfosFromJson(string strJson)
        {
            SingletonSession ss = SingletonSession.GetInstance;
            // Replaces the whole list held by the session; nothing is merged with the earlier one.
            ss.jsonWsinfo = JsonConvert.DeserializeObject<RemoteWorkstation>(strJson);
        }
        
        /// <summary>
        /// Creates an empty list on first use, so callers never receive null here. The list
        /// returned is the live session list, so changes the caller makes to it are visible to
        /// everyone.
        /// </summary>
        public static List<WorkstationInfo> GetWsinfos()
        {
            SingletonSession ss = SingletonSession.GetInstance;
            if (ss.jsonWsinfo == null)
            {
                ss.jsonWsinfo = new RemoteWorkstation();
                List<WorkstationInfo> listWs = new List<WorkstationInfo>();
                ss.jsonWsinfo.WorkStations = listWs;
            }
            return ss.jsonWsinfo.WorkStations;
        }
        
        /// <summary>
        /// Needs jsonWsinfo to exist already, from GetWsinfos or SetWorkstationInfosFromJson;
        /// otherwise this line throws NullReferenceException.
        /// </summary>
        public static void SetWsinfos(List<WorkstationInfo> listValues)
        {
            SingletonSession ss = SingletonSession.GetInstance;
            ss.jsonWsinfo.WorkStations = listValues;
        }
        
        /// <summary>
        /// Only the two listed keys are honoured; any other key is ignored without error. The
        /// change reaches settingsBO only, so getConfig keeps returning the old value until
        /// SaveFile or resetConfig clears the cache.
        /// </summary>
        public static void setBoProperties(string key, string value)
        {
            SingletonSession ss = SingletonSession.GetInstance;
            switch (key)
            {
                case "preferedPrinter":
                    ss.settingsBO.preferedPrinter = value;
                    break;
                case "preferedPaper":
                    ss.settingsBO.preferedPaper = value;
                    break;
            }
        }
        
        /// <summary>
        /// Clears only the dictionary cache. settingsBO stays as it is until the next getConfig
        /// calls readFile and overwrites it.
        /// </summary>
        public static void resetConfig()
        {
            SingletonSession ss = SingletonSession.GetInstance;
            ss.settingsDictionary = null;
        }
    }

    /// <summary>
    /// Every property is a string, which readFile relies on when it stores each value with an "as
    /// string" cast. XML element names match the property names.
    /// </summary>
    public class Settings
    {
        public string useRegistry { get; set; }
        public string ip { get; set; }
        public string port { get; set; }
        public string brno { get; set; }
        public string wsno { get; set; }
        public string MachineGUID { get; set; }
        public string wsUrl { get; set; }
        public string mgmUrl { get; set; }
        public string updateUrl { get; set; }
        public string directPrinter { get; set; }
        public string printerComPort { get; set; }
        public string printerTcpIP { get; set;  }
        public string printerTcpPort { get; set; }
        public string printerName { get; set; }
        public string printerRemoteTcpIP { get; set; }

        public string msuComPort { get; set; }
        public string msuTcpIP { get; set; }
        public string msuTcpPort { get; set; }
        public string msuName { get; set; }
        public string printerPageWaitMilliSecs { get; set; }
        public string deviceName { get; set; }
        public string mock { get; set; }

        public string preferedPrinter { get; set; }
        public string preferedPaper { get; set; }

        
    }

    /// <summary>
    /// Relative INI file names are resolved against the directory of the running executable, not
    /// the current working directory.
    /// </summary>
    public class IniUtil
    {
        public string path;

        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "WritePrivateProfileString", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);

        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section,
        string key, string def, System.Text.StringBuilder retVal,
            int size , string filePath);

        public static void IniWriteValue(string Section, string Key, string Value, string inipath)
        {
            string path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string dir = System.IO.Path.GetDirectoryName(path);
            WritePrivateProfileString("esmart", Key, Value, dir + @"\" + inipath);
        }

        public static string IniReadValue(string Section, string Key, string inipath)
        {
            // Values are read into a buffer of 255 characters, and longer values are truncated by
            // the API. A missing key yields "" because that is the default passed in.
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            string path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string dir = System.IO.Path.GetDirectoryName(path);
            GetPrivateProfileString("esmart", Key, "",temp,
                                            255, dir + @"\" + inipath);
            return temp.ToString();
        }
    }
}
