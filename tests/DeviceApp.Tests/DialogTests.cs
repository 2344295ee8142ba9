using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SystemTrayApp.src;
using Xunit;

namespace DeviceApp.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Runs action on the first open form of type T once it is shown (bounded wait).
        /// </summary>
        static void OnForm<T>(Action<T> action) where T : Form
        {
            var timer = new Timer { Interval = 100 };
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null && ++ticks < 100) return;
                timer.Stop();
                if (form != null) action(form);
            };
            timer.Start();
        }

        static void Click(Form form, string text)
        {
            form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        [Fact]
        public void PassbookPrintInMockEndsWithOk()
        {
            TestSettings.Use(new Dictionary<string, string> { { "mock", "true" } });
            Assert.Equal("0,OK", UtcPrinter.Instance().printWithProgressBar("測試單據", "line1\nline2", true));
        }
    }
}
