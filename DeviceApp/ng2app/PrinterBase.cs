/*
 * Prints a text buffer on a named printer through LPrintWriter and reports the writer's result
 * string; the printing itself happens inside Close.
 */
using System;

namespace ng2app
{
    public class PrinterBase
    {
        static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(PrinterBase));
        /// <summary>
        /// Prints every line of buf; "ok", or the print error that the writer recorded.
        /// waterMark is not used.
        /// </summary>
        public static string WindowsPrint(string printername, string waterMark, string buf)
        {
            LPrintWriter lpw = new LPrintWriter(printername);
            // WriteLine re-ends each piece with CRLF, so "A\nB" buffers "A\r\nB\r\n"; a trailing
            // "\n" in buf adds one more blank line.
            var lines = StringExtension.Split(buf, "\n");
            lpw.TextColor = System.Drawing.Color.Black;
            for (int i = 0; i < lines.Length; i++)
            {
                lpw.WriteLine(lines[i]);
            }
            lpw.Close();
            return "".Equals(lpw.result) ? "ok" : lpw.result;
        }

        public static string WindowsPrintWithFormType(string printername, string formType, string waterMark, string buf)
        {
            LPrintWriter lpw = new LPrintWriter(printername);
            lpw.formType = formType;
            var lines = StringExtension.Split(buf, "\n");
            lpw.TextColor = System.Drawing.Color.Black;
            for (int i = 0; i < lines.Length; i++)
            {
                lpw.WriteLine(lines[i]);
            }
            lpw.Close();
            // Returns "" on success, unlike WindowsPrint's "ok".
            return lpw.result;
        }
    }
}
