/*
 * Flat record of the settings stored in config.xml, where XmlSerializer maps each property to an
 * element of the same name. Config.readFile also uses each property name as a dictionary key, so
 * renaming a property changes both the XML element and the key. Every value, including ports and
 * millisecond counts, is kept as a string.
 */
using System.Xml.Serialization;
using System.Windows.Forms;

namespace TorleRio
{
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
        public string printerTcpIP { get; set; }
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

        public Settings()
        {
        }
    }


}
