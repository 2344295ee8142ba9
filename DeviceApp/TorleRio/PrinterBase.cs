/*
 * Prints plain text on a Windows printer and gives subclasses default printer operations to
 * override. WindowsPrint and WindowsPrintWithFormType split the text on "\n", write each piece
 * into an LPrintWriter and close it. Closing flushes, and Flush builds a PrintDocument from the
 * ConfigPaper entry for formType and prints it at once. During that job the handlers share the
 * writer's state: OnBeginPrint fills lines and resets linesPrinted, and each OnPrintPage call goes
 * on from linesPrinted until a form-feed marker or the end. Each character is drawn on its own at
 * a fixed advance, with font and width chosen by its char range.
 */
namespace TorleRio
{
    using System;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.IO;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using log4net;

    using TorleRio;

    public class PrinterBase
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PrinterBase));
        public virtual int OpenPrinter(string printerName, string comport) { return (0); }
        public virtual int ClosePrinter() { return (0); }
        public virtual bool GetPaper() { return (true); }
        public virtual bool DetectPaper() { return (true); }
        public virtual bool Eject() { return (true); }
        public virtual string MS_Read() { return (null); }
        public virtual bool MS_Write(string msrString) { return (true); }
        public virtual bool ParseContext(string inputBuf) { return (true); }
        public virtual int autoDetectComPort() { return -1; }
        public virtual bool detectConnected() { return (false); }

        #region Tool Function

        protected static void DumpDebug(string msgtype, byte[] buff, int len)
        {
            byte[] buffer = new byte[len];
            Buffer.BlockCopy(buff, 0, buffer, 0, len);
            string hex = BitConverter.ToString(buffer);
            logger.Debug(msgtype + ": " + len + ":" + hex);
        }
        #endregion

        /// <summary>
        /// Returns "ok" after Close has run the print job, without checking how the job went. A
        /// trailing "\n" in buf gives an empty last piece, which prints as a blank line.
        /// </summary>
        public static string WindowsPrint(string printername, string waterMark, string buf)
        {
            LPrintWriter lpt1_writer = new LPrintWriter(printername);
            lpt1_writer.waterMark = waterMark;

            // Each piece goes through WriteLine, which appends the writer's newline. OnBeginPrint
            // later splits on '\n' and trims '\r', so "\r\n" line endings leave no stray
            // characters on the page.
            String[] buffl = buf.Split("\n");
            lpt1_writer.TextColor = Color.Black;
            for (int i = 0; i < buffl.Length; i++)
            {
                lpt1_writer.WriteLine(buffl[i]);
            }
            // Nothing reaches the printer before this call; Close prints everything written above
            // as one job.
            lpt1_writer.Close();
            return ("ok");
        }

        /// <summary>
        /// Same as WindowsPrint, except formType selects the ConfigPaper entry. That entry sets
        /// paper size, orientation, margins, font size, line height and stripes; without it the
        /// writer uses "A4".
        /// </summary>
        public static string WindowsPrintWithFormType(string printername, string formType, string waterMark, string buf)
        {
            LPrintWriter lpt1_writer = new LPrintWriter(printername);
            lpt1_writer.waterMark = waterMark;
            lpt1_writer.formType = formType;
            String[] buffl = buf.Split("\n");
            lpt1_writer.TextColor = Color.Black;
            for (int i = 0; i < buffl.Length; i++)
            {
                lpt1_writer.WriteLine(buffl[i]);
            }
            lpt1_writer.Close();
            return ("ok");
        }

    }

    public static class StringExtension
    {
        /// <summary>
        /// Splits on the whole splitter string and keeps empty entries. For example, "a\n\nb" split
        /// on "\n" gives three items, and the middle one is empty.
        /// </summary>
        public static string[] Split(this string str, string splitter)
        {
            return str.Split(new string[] { splitter }, StringSplitOptions.None);
        }
    }

    /// <summary>
    /// Collects text like a StringWriter and prints it on Flush. The printDocument, lines and
    /// linesPrinted fields carry state from Flush into the BeginPrint and PrintPage handlers of
    /// that one job.
    /// </summary>
    public class LPrintWriter : StringWriter
    {
        private PrintDocument printDocument;
        private string[] lines;
        private int linesPrinted;
        private Font font;
        private Font font02;
        private Font font0F;

        public string waterMark { get { return _waterMark; } set { _waterMark = value; } }
        private Color textColor = Color.Black;
        private String printerName = "";
        private String _waterMark = "";
        /// <summary>
        /// Key passed to ConfigPaper.getPaper for every layout value. Flush reads it, so it must be
        /// set before Close.
        /// </summary>
        public String formType = "A4";
        public LPrintWriter(String printerName)
        {
            this.printerName = printerName;
        }

        public override void Close()
        {
            // Close flushes first, so the buffered text is printed before the writer is closed; text
            // that an earlier Flush printed is not printed again as an empty job.
            if (GetStringBuilder().Length > 0)
                Flush();
            base.Close();
        }


        public override void Flush()
        {
            // A new PrintDocument is made on each Flush, so the handlers attached below belong to
            // this job only and are never attached twice to one document.
            printDocument = new PrintDocument();
            printDocument.PrinterSettings.PrinterName = printerName;
            // Sets the paper kind first. For the custom kind, the block below replaces the whole
            // PaperSize with the configured width and height.
            printDocument.DefaultPageSettings.PaperSize.RawKind = ConfigPaper.getPaper(formType).paperId;

            if (checkIfMelsalioFontInstalled())
            {
                this.font0F = new Font("AWDB_NMing02", ConfigPaper.getPaper(formType).fontSize);
                this.font02 = new Font("新細明體-ExtB", ConfigPaper.getPaper(formType).fontSize);
                this.font = new Font("Courier New", ConfigPaper.getPaper(formType).fontSize);
            }
            else
            {
                this.font0F = new Font("AWDB_NMing02", ConfigPaper.getPaper(formType).fontSize);
                this.font02 = new Font("新細明體-ExtB", ConfigPaper.getPaper(formType).fontSize);
                this.font = new Font("Courier New", ConfigPaper.getPaper(formType).fontSize);
            }


            // PaperKind.Custom is 0. PaperSize takes width and height in hundredths of an inch, so
            // 850 by 1100 means 8.5 by 11 inches.
            if (ConfigPaper.getPaper(formType).paperId == (int)PaperKind.Custom)
            {
                /*customized paper size */
                int height = ConfigPaper.getPaper(formType).height;
                int width = ConfigPaper.getPaper(formType).width;
                printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom", width, height);
            }

            if (ConfigPaper.getPaper(formType).landscape)
            {
                printDocument.DefaultPageSettings.Landscape = true;
            }
            else
            {
                printDocument.DefaultPageSettings.Landscape = false;
            }

            // The handlers must be attached before Print, which raises BeginPrint once and then
            // PrintPage until HasMorePages is false.
            printDocument.BeginPrint +=
                new PrintEventHandler(this.OnBeginPrint);
            printDocument.PrintPage +=
                new PrintPageEventHandler(this.OnPrintPage);

            printDocument.DocumentName = "";
            if (printDocument != null)
            {
                // Print returns only after the whole job has passed through the handlers, so the
                // buffered text can be cleared right after it.
                printDocument.Print();
                this.GetStringBuilder().Length = 0;
            }
            // These fonts belong to this job only; each Flush creates its own set.
            font.Dispose();
            font02.Dispose();
            font0F.Dispose();
            base.Flush();
        }


        private void OnBeginPrint(object sender,
            PrintEventArgs e)
        {
            // Split the string in to lines; each job starts at its first line.
            lines = ToString().Split(new char[] { '\n' });
            linesPrinted = 0;
            // Trim line endings in the array of strings
            int i = 0;
            // Removing a trailing '\r' undoes the "\r\n" that WriteLine adds. A buffer that ends
            // in a newline still yields a final empty line.
            foreach (string s in lines)
                lines[i++] = s.TrimEnd(new char[] { '\r' });
        }

        private void OnPrintPage(object sender,
            PrintPageEventArgs e)
        {
            // Layout values come from the ConfigPaper entry for formType. top is a local, so each
            // page starts again at the top margin.
            int left = ConfigPaper.getPaper(formType).leftMargin;
            int top = ConfigPaper.getPaper(formType).topMargin;
            SizeF size = e.Graphics.MeasureString("中", font);
            using Brush brush = new SolidBrush(textColor);
            int lineHeight = ConfigPaper.getPaper(formType).lineHeight;
            float fontWidth = ConfigPaper.getPaper(formType).fontWidth;
            bool stripe = ConfigPaper.getPaper(formType).stripe;
            int stripeWidth = ConfigPaper.getPaper(formType).stripeWidth;
            // The stripe colour string goes through the Color type converter, so it accepts a
            // known colour name; an unknown name throws.
            Color stripeColor = StringToColor(ConfigPaper.getPaper(formType).stripeColor);

            // Lines are drawn downward with no check against the page height. Only a form-feed
            // marker starts a new page.
            while (linesPrinted < lines.Length)
            {
                // A line starting with form feed or "<ff>" ends the page. The marker itself is not
                // drawn; text after it starts the next page. If it is the last line, no blank page
                // follows.
                if (lines[linesPrinted].StartsWith("\f") || lines[linesPrinted].StartsWith("<ff>"))
                {
                    e.HasMorePages = true;
                    // The marker is cut off in place, so the next PrintPage call resumes at the
                    // same index with the rest of the text. For example, "<ff>Total" continues as
                    // "Total" at the top of the new page.
                    lines[linesPrinted] = lines[linesPrinted].Substring(lines[linesPrinted].StartsWith("<ff>") ? 4 : 1);
                    if (lines[linesPrinted].Length == 0)
                        linesPrinted++;
                    if (linesPrinted >= lines.Length)
                    {
                        e.HasMorePages = false;
                    }
                    return;
                }
                float printX = left;
                // linesPrinted counts from the first line of the whole text, not of the page, so
                // shading follows odd indexes across page breaks.
                if (stripe && (linesPrinted % 2 == 1))
                {
                    using (SolidBrush fillBrush = new SolidBrush(stripeColor))
                    {
                        // The band runs from 2 units above the text top to 4 units above the next
                        // line's top, and is stripeWidth wide starting at the left margin.
                        Rectangle fillRectangle = new Rectangle((int)printX, top-2, stripeWidth, lineHeight-2);
                        e.Graphics.FillRectangle(fillBrush, fillRectangle);
                    }
                }
                String buffl = lines[linesPrinted];
                int count = 0;
                string subStr = "";
                float widthCount = fontWidth;
                float printXCounter = printX;
                int font_type = 0;

                for (; count < buffl.Length; count++)
                {
                    // A char from U+D800 to U+DBFF starts a two-char surrogate pair. Both chars
                    // are drawn together and advance two widths.
                    if (is4Unicode(buffl[count]))
                    {
                        subStr = buffl.Substring(count, 2);
                        printXCounter = printX + widthCount * 2;
                        // Pairs whose first char is U+DB00 to U+DBFF use font0F; lower first chars
                        // use font02.
                        if (is4UnicodePlaneF(buffl[count]))
                        {
                            font_type = 3;
                        }
                        else
                        {
                            font_type = 2;
                        }
                        count++;
                    }
                    else
                    if (isCJK(buffl[count]))
                    {
                        // Any other char at or above U+0080 counts as double width, Latin letters
                        // such as 'é' included, but is still drawn with the main font.
                        printXCounter = printX + widthCount * 2;
                        font_type = 1;
                        subStr = buffl.Substring(count, 1);
                    }
                    else
                    {
                        // ASCII chars advance a single width.
                        printXCounter = printX + widthCount;
                        font_type = 0;
                        subStr = buffl.Substring(count, 1);
                    }
                    if (font_type == 0)
                    {
                        e.Graphics.DrawString(subStr, font, brush, printX, top);
                    }
                    if (font_type == 1)
                    {
                        e.Graphics.DrawString(subStr, font, brush, printX, top);
                    }
                    if (font_type == 2)
                    {
                        e.Graphics.DrawString(subStr, font02, brush, printX, top);
                    }
                    if (font_type == 3)
                    {
                        e.Graphics.DrawString(subStr, font0F, brush, printX, top);
                    }
                    // printX is cut to whole units after each char. With left 20 and fontWidth
                    // 7.5, 'A' leads to 27.5, kept as 27; 'B' then leads to 34.5, kept as 34.
                    // Fractional widths therefore fall short a little on every char.
                    printX = (int)printXCounter;
                    
                }
                top += lineHeight;
                linesPrinted++;
            }
            // Reached only when every line is drawn; the index goes back to 0 and the job ends.
            linesPrinted = 0;
            e.HasMorePages = false;
        }

        public Font Font
        {
            get
            {
                return (this.font);
            }
            set
            {
                this.font = value;
            }
        }
        public bool is4Unicode(char c)
        {
            if (c >= '\uD800' && c <= '\uDBFF')
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Not called.
        /// </summary>
        public bool is4UnicodePlane2(char c)
        {
            if (c >= '\uD800' && c < '\uDB00')
            {
                return true;
            }
            return false;
        }
        public bool is4UnicodePlaneF(char c)
        {
            if (c >= '\uDB00' && c <= '\uDBFF')
            {
                return true;
            }
            return false;
        }
        public bool isCJK(char c)
        {
            if (c >= '\u0080')
            {
                return true;
            }
            return false;
        }

        public Color TextColor
        {
            get
            {
                return (this.textColor);
            }
            set
            {
                this.textColor = value;
            }
        }

        /// <summary>
        /// Looks for an installed font family whose name matches the first font exactly, case
        /// included. The result only chooses between the two font blocks in Flush.
        /// </summary>
        public bool checkIfMelsalioFontInstalled()
        {
            using (var fonts = new System.Drawing.Text.InstalledFontCollection())
            {
                foreach (var fontFamily in fonts.Families)
                {
                    if ( "AWDB_NMing02".Equals((fontFamily.Name)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts whatever the Color type converter accepts, such as a known colour name. A string
        /// it cannot convert throws.
        /// </summary>
        public static Color StringToColor(string colorStr)
        {
            return (Color)TypeDescriptor.GetConverter(typeof(Color)).ConvertFromString(colorStr);
        }
    }
}
