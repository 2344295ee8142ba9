/*
 * Loads paper layout definitions from paper.xml beside the executable and looks them up by
 * friendly name. getPaper rereads the file on every call, so edits take effect without a restart.
 * getPapers loads the file only when nothing has been loaded yet. EsmartPaper is the XmlSerializer
 * target: its ICollection implementation, integer indexer and Add method let the serializer treat
 * it as a list of Paper items. The generic helpers wrap one XmlSerializer round trip each.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ng2app
{
    public class ConfigPaper
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ConfigPaper));
        private static EsmartPaper eSmartPapers;
        private static Paper lastPaper = null;

        /// <summary>
        /// Synchronized locks on the ConfigPaper type. The scan returns the first entry whose
        /// friendlyName matches. With no match, it returns the last entry named "A4", or null when
        /// the file has none. For example, asking for an unknown name in a file holding "A4" and
        /// "B5" returns the A4 entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Paper getPaper(string paperName)
        {
            readFile();
            Paper a4Paper = null;
            foreach (Paper paper in eSmartPapers)
            {
                if (paper.name.Equals("A4"))
                {
                    a4Paper = paper;
                }
                if (paper.friendlyName.Equals(paperName))
                {
                    // Records only real matches; the A4 fallback leaves lastPaper unchanged.
                    lastPaper = paper;
                    return paper;
                }
            }
            return a4Paper;
        }

        /// <summary>
        /// Returns a new list, so adding or removing items does not touch the loaded collection,
        /// though the Paper objects themselves are shared.
        /// </summary>
        public static List<Paper> getPapers()
        {
            if (eSmartPapers == null)
                readFile();
            List<Paper> list = new List<Paper>();
            foreach (Paper paper in eSmartPapers)
            {
                list.Add(paper);
            }

            return list;
        }

        public static T DeserializeFromXml<T>(string inputFile)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(T));
            T deserializedObject;
            using (TextReader reader = new StreamReader(inputFile))
            {
                deserializedObject = (T)deserializer.Deserialize(reader);
                reader.Close();
            }
            return deserializedObject;
        }

        public static void SerializeToXml<T>(T objToSerialize, string outputFile)
        {
            // Uses the runtime type of the object rather than T, so a derived object is written
            // with its own members.
            var serializer = new XmlSerializer(objToSerialize.GetType());
            using (TextWriter writer = new StreamWriter(outputFile))
            {
                serializer.Serialize(writer, objToSerialize);
                writer.Close();
            }
        }

        private static void readFile()
        {
            var path = Process.GetCurrentProcess().MainModule.FileName;
            var dir = Path.GetDirectoryName(path);
            eSmartPapers = DeserializeFromXml<EsmartPaper>(dir + "/paper.xml");
        }
    }
    /// <summary>
    /// XmlSerializer treats an ICollection class as a plain list of items, so it reads and writes
    /// Paper elements through Add and the indexer. Members other than the items are not written.
    /// </summary>
    public class EsmartPaper : ICollection
    {
        public String CollectionName;
        private ArrayList papers = new ArrayList();
        public EsmartPaper()
        {
        }

        public Paper this[int index]
        {
            get
            {
                return (Paper)papers[index];
            }
        }
        public void CopyTo(System.Array a, int index)
        {
            papers.CopyTo(a, index);
        }
        public int Count
        {
            get { return papers.Count; }
        }
        /// <summary>
        /// Returns the collection itself as the lock object and reports that access is not
        /// synchronized.
        /// </summary>
        public object SyncRoot
        {
            get { return this; }
        }
        public bool IsSynchronized
        {
            get { return false; }
        }
        public IEnumerator GetEnumerator()
        {
            return papers.GetEnumerator();
        }
        public void Add(Paper paper)
        {
            papers.Add(paper);
        }
    }
    /// <summary>
    /// These initializers act as defaults: XmlSerializer constructs each Paper and then sets only
    /// the elements present in the file.
    /// </summary>
    public class Paper
    {
        public string name { get; set; } = "";
        public string friendlyName { get; set; } = "";
        public int paperId { get; set; } = 0;
        public int width { get; set; } = 0;
        public int height { get; set; } = 11;
        public int lineHeight { get; set; } = 0;
        public float fontWidth { get; set; } = 6;
        public int leftMargin { get; set; } = 0;
        public int topMargin { get; set; } = 0;
        public string fontName { get; set; } = "AWDB_NMing02";
        public float fontSize { get; set; } = 7.5f;
        public bool landscape { get; set; } = true;
        public bool stripe { get; set; } = false;
        public int stripeWidth { get; set; } = 780;
        public string stripeColor { get; set; } = "#D3D3D3";
    }
}
