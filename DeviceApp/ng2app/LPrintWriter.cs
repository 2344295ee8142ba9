/*
 * Buffers text written through the StringWriter interface and prints it to a named Windows printer
 * when flushed. Flush builds a PrintDocument from the paper settings looked up by formType, picks
 * a font and prints. OnBeginPrint then splits the buffered text into lines, and OnPrintPage draws
 * them one per lineHeight, starting a new page at a form-feed marker. The lines array and the
 * linesPrinted counter carry progress between page events. Print errors are stored in result
 * instead of being thrown, and Close prints whatever is still buffered.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ng2app
{
    public class LPrintWriter : System.IO.StringWriter
    {
        static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(LPrintWriter));
        /// <summary>
        /// Key passed to ConfigPaper.getPaper for the paper id, size, margins, line height, font
        /// size and orientation; set it before Flush or Close.
        /// </summary>
        public String formType = "A4";
        private Color textColor = Color.Black;
        private string printerName = "";
        private PrintDocument printDocument;
        private string[] lines;
        /// <summary>
        /// Index of the next line to draw; it persists across PrintPage calls so each page resumes
        /// where the previous one stopped.
        /// </summary>
        private int linesPrinted;
        /// <summary>
        /// Rebuilt on every Flush and disposed at its end, so it is only valid while Print is
        /// running.
        /// </summary>
        private System.Drawing.Font font1;//這個是全域建立一次
        /// <summary>
        /// Empty until a print error occurs, then that exception's message; it is only ever
        /// assigned in the catch blocks, so it is never cleared.
        /// </summary>
        public string result = "";
        private System.Drawing.Font font2;

        public LPrintWriter(string printerName)
        {
            this.printerName = printerName;
        }
        public override void Close()
        {
            // Text already printed by an earlier Flush is not printed again as an empty job.
            if (GetStringBuilder().Length > 0)
                Flush();
            base.Close();
        }
        public override void Flush()
        {
            printDocument = new PrintDocument();  // 初始化 PrintDocument
            printDocument.PrinterSettings.PrinterName = printerName;
            // Any paper id not matched below falls to the A4 case. Sizes are in hundredths of an
            // inch, so 827 x 1169 is 8.27 x 11.69 in.
            int paperId = ConfigPaper.getPaper(formType).paperId;
            float fontSize = ConfigPaper.getPaper(formType).fontSize;
            logger.Info("Pinter paperId  " + paperId);
            logger.Info("Pinter fontSize " + fontSize);
            PaperSize ps;
            switch (paperId)
            {
                case (int)PaperKind.Tabloid:
                    ps = new PaperSize("Tabloid", 1100, 1700) { RawKind = (int)System.Drawing.Printing.PaperKind.Tabloid };
                    break;
                case (int)PaperKind.A3:
                    ps = new PaperSize("A3", 1169, 1654) { RawKind = (int)System.Drawing.Printing.PaperKind.A3 };
                    break;
                case (int)PaperKind.A4: default:
                    ps = new PaperSize("A4", 827, 1169) { RawKind = (int)System.Drawing.Printing.PaperKind.A4 };
                    break;
            }

            printDocument.DefaultPageSettings.PaperSize = ps;

            // Both families must be installed for the first font family to be used; otherwise the
            // fallback family is used at the same size.
            if (checkIfMelsalioFontInstalled("AWDB_NMing00") && checkIfMelsalioFontInstalled("AWDB_NMing02"))
            {
                logger.Info("Use MELSALIO font");
                font1 = new System.Drawing.Font(new System.Drawing.FontFamily("細明體"), fontSize); // version 2020/8 MELSALIO new font
            }
            else
            {
                font1 = new System.Drawing.Font(new System.Drawing.FontFamily("新細明體-ExtB"), fontSize);
            }
            // Runs after the switch, so a Custom id first gets the A4 default and then has it
            // replaced by the configured width and height.
            if (ConfigPaper.getPaper(formType).paperId == (int)PaperKind.Custom)//custom paper size
            {
                var paperHeight = ConfigPaper.getPaper(formType).height;
                var paperWidth = ConfigPaper.getPaper(formType).width;
                printDocument.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("Custom", paperWidth, paperHeight);
            }
            if (ConfigPaper.getPaper(formType).landscape)
            {
                printDocument.DefaultPageSettings.Landscape = true;
            }
            else
            {
                printDocument.DefaultPageSettings.Landscape = false;
            }
            printDocument.BeginPrint += new PrintEventHandler(OnBeginPrint);
            printDocument.PrintPage += new PrintPageEventHandler(OnPrintPage);
            printDocument.DocumentName = "";
            if (printDocument != null)
            {
                try
                {
                    printDocument.Print();
                    // The buffer is cleared only after Print succeeds, so when Print throws the
                    // text is kept and a later Close prints it again.
                    base.GetStringBuilder().Length = 0;//force the string writer to reset
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    result = ex.Message;
                }
            }
            // Print returns only after the whole job has been spooled, so the document and font1
            // can be released here.
            printDocument.Dispose();
            font1.Dispose();
            base.Flush();
        }

        void OnBeginPrint(object sender, PrintEventArgs e)
        {
            // Called once per job. It splits on "\n" and strips the "\r", so CRLF and LF input
            // print the same. Each job starts at its first line.
            lines = this.ToString().Split('\n');
            linesPrinted = 0;
            int i = 0;
            // Example: WriteLine("A") then WriteLine("B") buffers "A\r\nB\r\n", which splits to
            // "A\r", "B\r", "" and trims to A, B and a final empty entry that prints as a blank
            // line.
            foreach (string s in lines)
            {
                lines[i++] = s.TrimEnd('\r');
            }
        }

        void OnPrintPage(object sender, PrintPageEventArgs e)
        {
            var paper = ConfigPaper.getPaper(formType);
            var leftMargin = paper.leftMargin;
            var topMargin = paper.topMargin;
            var lineHeight = paper.lineHeight;
            //--- 這段擷取適用系統dpi的螢幕DPI
            float dpiX, dpiY;
            // Reads the desktop screen's DPI, not the printer's; 96 DPI means scale 1.
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                dpiX = graphics.DpiX;
                logger.Debug("螢幕 DPI：" + dpiX);
            }
            // Example: 144 DPI gives scale 1.5, so a 12-point font1 is drawn at 8 points; at 96
            // DPI or below font1 is used unchanged.
            float scale = dpiX / 96.0f;
            logger.Info("螢幕縮放倍率:" + scale);
            // 在 PrintPage 事件中動態建立新字型（避免字型大小累積錯誤）
            var font = font1;
            if (scale > 1)
                font = new Font(font1.FontFamily, font1.Size / scale, font1.Style); // 微調偏移量
            //--- 這段擷取適用系統dpi的螢幕DPI
            try
            {
                // Pages break only at form-feed markers; topMargin simply grows by lineHeight for
                // each drawn line.
                while (linesPrinted < lines.Length)
                {
                    string line = lines[linesPrinted];
                    // 換頁控制碼 \x0C (Form Feed)、<ff>; text after the code starts the next page.
                    if (line.StartsWith("\x0C") || line.StartsWith("<ff>"))
                    {
                        // Example: "<ff>Total" becomes "Total" and is drawn first on the next
                        // page, while a bare "<ff>" or "\x0C" becomes empty and is skipped.
                        // "<ff><ff>" yields a blank page.
                        lines[linesPrinted] = line.Substring(line.StartsWith("<ff>") ? 4 : 1);
                        if (lines[linesPrinted].Length == 0)
                            linesPrinted++;
                        e.HasMorePages = linesPrinted < lines.Length;
                        return;
                    }
                    // 繪製文字
                    TextRenderer.DrawText(e.Graphics, line, font, new Point(leftMargin, topMargin), textColor, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.NoClipping);
                    topMargin += lineHeight;
                    linesPrinted++;
                }
                // 所有行都印完了
                linesPrinted = 0;
                e.HasMorePages = false;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                result = ex.Message;
            }
            finally
            {
                // Only the scaled copy is disposed here; font1 is disposed by Flush once Print
                // returns.
                if (font != font1)
                    font.Dispose();
            }
        }

        public System.Drawing.Color TextColor
        {
            get { return this.textColor; }
            set { this.textColor = value; }
        }

        /// <summary>
        /// Compares fontName with each installed family name using ordinal, case-sensitive Equals,
        /// enumerating a fresh collection on every call.
        /// </summary>
        public bool checkIfMelsalioFontInstalled(String fontName)
        {
            using (System.Drawing.Text.InstalledFontCollection fontsCollection = new System.Drawing.Text.InstalledFontCollection())
            {
                foreach (System.Drawing.FontFamily font in fontsCollection.Families)
                {
                    if (fontName.Equals(font.Name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
