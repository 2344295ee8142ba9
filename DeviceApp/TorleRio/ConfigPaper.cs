/*
 * Loads paper definitions once, on first use, from paper.xml beside the executable and keeps them
 * in a static EsmartPaper collection. getPaper looks a paper up by friendly name, remembering the
 * last hit and falling back to an A4 entry. getPapers returns a copy of the list. EsmartPaper is
 * an XML-serializable collection of Paper records, and the Paper property initializers supply
 * defaults for values the file omits.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.Collections;
using log4net;
using System.Runtime.CompilerServices;

namespace TorleRio
{
    public class ConfigPaper
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ConfigPaper));

        /// <summary>
        /// Null until the first getPaper or getPapers call reads paper.xml; it is not reloaded
        /// after that.
        /// </summary>
        static EsmartPaper eSmartPapers;
        /// <summary>
        /// The paper returned by the last name match, checked first to skip the scan.
        /// </summary>
        static Paper lastPaper = null;

        /// <summary>
        /// Synchronized on the ConfigPaper type, which also guards lastPaper; getPapers does not
        /// take this lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Paper getPaper(string paperName)
        {
            if (eSmartPapers == null)
            {
                readFile();
            }

            if (lastPaper != null && lastPaper.friendlyName.Equals(paperName))
            {
                return lastPaper;
            }

            // The fallback is the last entry named exactly A4 that is seen before any match. For a
            // name not in the file, such as Legal, the loop runs to the end and returns that A4
            // entry, or null if the file has none. Matching on friendlyName is case-sensitive.
            Paper defaultPaper = null;
            foreach (Paper paper in eSmartPapers)
            {
                if (paper.name.Equals("A4"))
                {
                    defaultPaper = paper;
                }

                if (paper.friendlyName.Equals(paperName))
                {
                    lastPaper = paper;
                    return paper;
                }
            }
            return defaultPaper;
        }


        public static List<Paper> getPapers()
        {
            if (eSmartPapers == null)
            {
                readFile();
            }

            // A new list lets callers reorder or remove items without touching the cache, but the
            // Paper objects themselves are shared.
            List<Paper> papers = new List<Paper>();
            foreach (Paper paper in eSmartPapers)
            {
                papers.Add(paper);
            }
            return papers;
        }


        public static T DeserializeFromXml<T>(string inputFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            T deserializedObject = default(T);

            using (TextReader reader = new StreamReader(inputFile))
            {
                deserializedObject = (T)serializer.Deserialize(reader);
                reader.Close();
            }

            return deserializedObject;
        }

        public static void SerializeToXml<T>(T objToSerialize, string outputFile)
        {
            // Uses the object's runtime type rather than T, so a derived object is written with
            // its own members; a null object throws here.
            XmlSerializer serializer = new XmlSerializer(objToSerialize.GetType());

            using (TextWriter writer = new StreamWriter(outputFile))
            {
                serializer.Serialize(writer, objToSerialize);
                writer.Close();
            }
        }

        private static void readFile()
        {
            string appPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // A missing or malformed paper.xml throws before the assignment, leaving eSmartPapers
            // null so the next call tries again.
            eSmartPapers = DeserializeFromXml<EsmartPaper>(appPath + "/paper.xml");
        }
    }

    /// <summary>
    /// XmlSerializer reads and writes this as a collection through the public Add(Paper) method and
    /// the int indexer.
    /// </summary>
    public class EsmartPaper : ICollection
    {
        ArrayList papers = new ArrayList();

        public Paper this[int index]
        {
            get
            {
                return (Paper)papers[index];
            }
        }

        public void CopyTo(Array a, int index)
        {
            papers.CopyTo(a, index);
        }
        public int Count
        {
            get { return papers.Count; }
        }
        public object SyncRoot
        {
            // Locks on the collection itself, and IsSynchronized reports false, so nothing here
            // locks on the caller's behalf.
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

        public string CollectionName;
    }

    /// <summary>
    /// Layout of one paper type. The initializers supply the values used when paper.xml leaves an
    /// element out, because XmlSerializer creates the object first and then sets only the elements
    /// present.
    /// </summary>
    public class Paper
    {
        public int paperId { get; set; }
        public string name { get; set; } = "";
        public string friendlyName { get; set; } = "";
        public int width { get; set; }
        public int height { get; set; } = 11;
        public int lineHeight { get; set; }
        public float fontWidth { get; set; } = 6;
        public string fontName { get; set; } = "AWDB_NMing02";
        public float fontSize { get; set; } = 7.5f;
        public bool landscape { get; set; } = true;
        public int leftMargin { get; set; }
        public int topMargin { get; set; }
        public bool stripe { get; set; }
        public int stripeWidth { get; set; } = 780;
        public string stripeColor { get; set; } = "#D3D3D3";


    }
}
