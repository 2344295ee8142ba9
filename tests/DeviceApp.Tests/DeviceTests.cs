using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SystemTrayApp.src;
using Xunit;

namespace DeviceApp.Tests
{
    /// <summary>
    /// The device jobs with mock "false": the driver classes call the native stand-ins (stubs/*.c)
    /// beside DeviceApp.exe, which keep what the passbook printer gets in PRINTER_FILE and the card
    /// in CARD_FILE.
    /// </summary>
    public class DeviceTests
    {
        internal static readonly string PrinterFile = Path.Combine(TestSettings.BinDir, "passbook-printer.bin");
        internal static readonly string CardFile = Path.Combine(TestSettings.BinDir, "card.txt");

        internal static void Use(string msuName)
        {
            TestSettings.Use(new Dictionary<string, string> { { "msuName", msuName } });
            TestSettings.Unmock();
            Environment.SetEnvironmentVariable("PRINTER_FILE", PrinterFile);
            Environment.SetEnvironmentVariable("CARD_FILE", CardFile);
        }

        [Theory]
        [InlineData("IBM4777")]
        [InlineData("MRW")]
        public void ConnectionTestFindsTheDevicesThatAreAttached(string msuName)
        {
            Use(msuName);
            Assert.True(UtcPrinter.Instance().detectPrinter());
            Assert.True(UtcPrinter.Instance().detectMsu());

            Environment.SetEnvironmentVariable("PRINTER_FILE", "");
            Environment.SetEnvironmentVariable("CARD_FILE", "");
            Assert.False(UtcPrinter.Instance().detectPrinter());
            Assert.False(UtcPrinter.Instance().detectMsu());
        }

        [Fact]
        public void PassbookPrintSendsTheTextInBig5ThenEjects()
        {
            Use("IBM4777");
            File.Delete(PrinterFile);
            string text = File.ReadAllText(Path.Combine(TestSettings.BinDir, "passbook-test.txt"));

            Assert.Equal("0,OK", UtcPrinter.Instance().print("測試單據", text));
            string sent = BitConverter.ToString(File.ReadAllBytes(PrinterFile));
            Assert.Contains(BitConverter.ToString(Encoding.GetEncoding(950).GetBytes("存摺印錄測試 PASSBOOK TEST\r\n")), sent);
            Assert.EndsWith("-0C", sent);
        }

        [Theory]
        [InlineData("IBM4777", "-8,Empty Stripe")]
        [InlineData("MRW", "-3,msuRead Fail")]
        public void StripeReadGivesBackWhatWasWrittenAndReportsABlankCard(string msuName, string blankCard)
        {
            Use(msuName);
            File.Delete(CardFile);

            Assert.Equal("0,磁刷機寫入成功!", UtcPrinter.Instance().ms_write("寫入", ":909090900010000=03"));
            Assert.Equal("0,:909090900010000=03", ReadStripe());
            File.Delete(CardFile);
            Assert.Equal(blankCard, ReadStripe());
        }

        static string ReadStripe()
        {
            UtcPrinter.Instance().ms_read("讀取", "", null, null);
            for (int i = 0; i < 100 && UtcPrinter.asyncMsdata == ""; i++)
                Thread.Sleep(50);
            return UtcPrinter.asyncMsdata;
        }

        [Fact]
        public void TwcaLibraryVersionComesBackAsText()
        {
            Assert.StartsWith("1.0.0.0", new P11dll.PKCS11Wrapper().GetVersion());
        }

        [Fact]
        public void IniValueWrittenIsReadBackAndAMissingKeyIsEmpty()
        {
            // IniUtil puts the file beside MainModule; the relative name leads from there to the bin folder.
            string mainDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string ini = string.Concat(Enumerable.Repeat("../", mainDir.Split('/').Length - 1)) + TestSettings.BinDir + "/MelsalioFileLocation.ini";
            File.Delete(Path.Combine(TestSettings.BinDir, "MelsalioFileLocation.ini"));

            ng2app.IniUtil.IniWriteValue("esmart", "pdf", "/tmp/舊報表", ini);
            ng2app.IniUtil.IniWriteValue("esmart", "txt", "/tmp", ini);
            ng2app.IniUtil.IniWriteValue("esmart", "pdf", "/tmp/報表", ini);
            Assert.Equal("/tmp/報表", ng2app.IniUtil.IniReadValue("esmart", "pdf", ini));
            Assert.Equal("/tmp", ng2app.IniUtil.IniReadValue("esmart", "txt", ini));
            Assert.Equal("", ng2app.IniUtil.IniReadValue("esmart", "doc", ini));
        }

        [Fact]
        public void WindowsPrintGivesAPdfHoldingTheText()
        {
            Assert.Contains("PDF", PrinterSettings.InstalledPrinters.Cast<string>()); // stubs/cups-pdf.sh sets it up
            File.WriteAllText(Path.Combine(TestSettings.BinDir, "windows-print.csx"),
                "ng2app.PrinterBase.WindowsPrintWithFormType(\"PDF\", \"A4\", \"\", System.IO.File.ReadAllText(\"windows-test.txt\"));");
            // ConfigPaper reads paper.xml beside MainModule, so the print runs, as start.sh starts the
            // program, from a copy of the Mono launcher in the bin folder (csharp.exe runs the call).
            string host = Path.Combine(TestSettings.BinDir, "DeviceApp");
            File.Copy("/usr/bin/mono-sgen", host, true);
            DateTime start = DateTime.Now.AddSeconds(-1);
            var psi = new ProcessStartInfo(host, "/usr/lib/mono/4.5/csharp.exe -r:DeviceApp.exe windows-print.csx")
            { WorkingDirectory = TestSettings.BinDir, UseShellExecute = false, RedirectStandardInput = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(60000));
            }

            string pdfText = "", pdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            const string printed = "Windows 印表機測試 WINDOWS PRINT TEST";
            for (int i = 0; i < 60 && !pdfText.Contains(printed); i++)
            {
                Thread.Sleep(500);
                foreach (var pdf in Directory.Exists(pdfDir) ? new DirectoryInfo(pdfDir).GetFiles("*.pdf").Where(f => f.LastWriteTime >= start) : new FileInfo[0])
                {
                    var psiText = new ProcessStartInfo("pdftotext", "\"" + pdf.FullName + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
                    using (Process t = Process.Start(psiText))
                        if (t.StandardOutput.ReadToEnd() is string s && s.Contains(printed)) pdfText = s;
                }
            }
            Assert.Contains(printed, pdfText);
            Assert.Contains("第二行 second line", pdfText);
        }
    }
}
