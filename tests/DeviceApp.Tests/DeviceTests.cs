using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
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
        public void PassbookPrintSendsTheTextInBig5ThenEjectsAndARejectedLineFreesThePrinter()
        {
            Use("IBM4777");
            File.Delete(PrinterFile);
            Assert.Equal("-2,印表錯誤", UtcPrinter.Instance().printWithProgressBar("測試單據", "&CPI=abc&\nBAD", false));

            string text = File.ReadAllText(Path.Combine(TestSettings.BinDir, "passbook-test.txt"));
            Assert.Equal("0,OK", UtcPrinter.Instance().printWithProgressBar("測試單據", text, false));
            string sent = BitConverter.ToString(File.ReadAllBytes(PrinterFile));
            Assert.Contains(BitConverter.ToString(Encoding.GetEncoding(950).GetBytes("存摺印錄測試 PASSBOOK TEST\r\n")), sent);
            Assert.EndsWith("-0C", sent);

            // A character outside Big5 prints as a downloaded image (code point A1B1); the image
            // reaches the printer before a long line's first batch that holds the code point.
            File.Delete(PrinterFile);
            Assert.Equal("0,OK", UtcPrinter.Instance().printWithProgressBar("測試單據", "\U00020000" + new string('A', 600), false));
            sent = BitConverter.ToString(File.ReadAllBytes(PrinterFile));
            int image = sent.IndexOf("1B-7E-81-00-4C-A1-B1");
            Assert.True(image >= 0 && image < sent.IndexOf("A1-B1-41"), "the code point goes before its image");

            // The cover opened while the passbook is awaited closes the printer, which ends the wait.
            Environment.SetEnvironmentVariable("PRINTER_COVER", "open");
            try
            {
                var print = Task.Run(() => UtcPrinter.Instance().printWithProgressBar("測試單據", "COVER", false));
                Assert.True(print.Wait(20000), "the print still waits for the passbook");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PRINTER_COVER", null);
                TorleRio.IBM9068Dll.Instance().setForceStop();
            }
        }
    }
}
