using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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
        }
    }
}
