/*
 * Keeps a text log in logext and shows it in a top-most window: a read-only monospaced box with
 * Copy, Clear, Refresh and Close buttons. BuildLayout sets up the window once, and LogErrorStart
 * adds the buttons once and shows it. Until the box has a window handle, LogError and AppendLog
 * only update logext, and the text appears when the window is next shown. Rendering runs on the
 * box's UI thread, through BeginInvoke when called from another thread, and trims the log to its
 * newest 500 lines. A user close hides the window, so the same form and text are reused.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using log4net;

namespace Utilities
{
    public class WindowLogger
    {
        /// <summary>
        /// The controls are created with the object and never recreated, because closing only hides
        /// the form.
        /// </summary>
        private readonly Form errorForm = new Form();
        private readonly RichTextBox errorBox = new RichTextBox();
        private readonly Button errorOk = new Button();
        private readonly Button errorRe = new Button();
        private readonly Button errorClear = new Button();
        private readonly Button errorCopy = new Button();

        private const int DefaultWidth = 750;
        private const int DefaultHeight = 330;
        private const int MaxLines = 500;

        /// <summary>
        /// The two flags stop a second call from re-adding controls or attaching button handlers
        /// again.
        /// </summary>
        private bool isLayoutReady = false;
        private bool areButtonsReady = false;

        /// <summary>
        /// Written only by the Clear handler here; it is not what the window displays.
        /// </summary>
        public string logevent;
        /// <summary>
        /// Holds the full log text, which Copy places on the clipboard and Refresh redraws.
        /// </summary>
        public string logext;

        public string log
        {
            set
            {
                // Setting this does not render, so the new text appears on the next Refresh, show
                // or append.
                logext = value ?? string.Empty;
            }
        }

        public void LogError(string logevent)
        {
            logext = logevent ?? string.Empty;
            // Replaces the whole log rather than adding to it.
            RenderLogText(logext);
        }

        public void BuildLayout()
        {
            if (isLayoutReady)
                return;

            if (Application.OpenForms.Count > 0)
            {
                // Uses the first open form: a main window of 800x600 gives the log window that
                // size and position. A main window smaller than 750x330 is ignored.
                var baseForm = Application.OpenForms[0];
                if (baseForm.Width >= DefaultWidth && baseForm.Height >= DefaultHeight)
                {
                    errorForm.Width = baseForm.Width;
                    errorForm.Height = baseForm.Height;
                    errorForm.Left = baseForm.Left;
                    errorForm.Top = baseForm.Top;
                    errorForm.StartPosition = FormStartPosition.Manual;
                }
            }

            // A new Form starts smaller than 750x330, so this applies the default size unless the
            // size was copied above.
            if (errorForm.Width < DefaultWidth || errorForm.Height < DefaultHeight)
            {
                errorForm.Width = DefaultWidth;
                errorForm.Height = DefaultHeight;
            }

            if (errorForm.StartPosition != FormStartPosition.Manual)
                errorForm.StartPosition = FormStartPosition.CenterScreen;
            errorForm.TopLevel = true;
            errorForm.TopMost = true;
            errorForm.ShowInTaskbar = false;
            errorForm.MinimizeBox = false;
            errorForm.MaximizeBox = false;
            errorForm.FormBorderStyle = FormBorderStyle.FixedSingle;
            errorForm.Text = "執行日誌檢視";
            errorForm.MinimumSize = new Size(DefaultWidth, DefaultHeight);

            // The Contains check keeps the box from being added twice.
            if (!errorForm.Controls.Contains(errorBox))
                errorForm.Controls.Add(errorBox);

            errorBox.Top = 10;
            errorBox.Left = 5;
            // Leaves a 15 px right margin (the box starts 5 px in) and 30 px at the bottom for the
            // button row. For example, a 734 px wide client area gives a 714 px wide box.
            errorBox.Width = errorForm.ClientRectangle.Width - 20;
            errorBox.Height = errorForm.ClientRectangle.Height - 30 - errorBox.Top;
            errorBox.Font = new Font("Courier New", 9);
            errorBox.ReadOnly = true;
            errorBox.WordWrap = false;
            errorBox.ScrollBars = RichTextBoxScrollBars.ForcedBoth;
            errorBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Removing before adding ensures the closing handler is attached only once.
            errorForm.FormClosing -= errorForm_FormClosing;
            errorForm.FormClosing += errorForm_FormClosing;

            isLayoutReady = true;
        }

        public void LogErrorStart()
        {
            BuildLayout();

            // Later calls only raise, show and redraw the window, because the buttons already
            // exist.
            if (areButtonsReady)
            {
                errorForm.TopMost = true;
                errorForm.Show();
                RenderLogText(logext ?? string.Empty);
                return;
            }

            errorForm.Controls.Add(errorOk);
            // Buttons sit 25 px above the bottom and 90 px apart. With a 734 px client width and
            // 75 px buttons, Close starts at 654, Refresh at 564, Clear at 474 and Copy at 384.
            errorOk.Top = errorForm.ClientRectangle.Height - 25;
            errorOk.Left = errorForm.ClientRectangle.Width - 5 - errorOk.Width;
            errorOk.Text = "Close";
            errorOk.Click += errorForm_FormClosingButtonClick;
            errorOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            errorOk.FlatStyle = FlatStyle.System;

            errorForm.Controls.Add(errorRe);
            errorRe.Top = errorForm.ClientRectangle.Height - 25;
            errorRe.Left = errorForm.ClientRectangle.Width - 95 - errorOk.Width;
            errorRe.Text = "Refresh";
            errorRe.Click += errorForm_FormRefreshButtonClick;
            errorRe.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            errorRe.FlatStyle = FlatStyle.System;

            errorForm.Controls.Add(errorClear);
            errorClear.Top = errorForm.ClientRectangle.Height - 25;
            errorClear.Left = errorForm.ClientRectangle.Width - 185 - errorOk.Width;
            errorClear.Text = "Clear";
            errorClear.Click += errorForm_FormClearButtonClick;
            errorClear.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            errorClear.FlatStyle = FlatStyle.System;

            errorForm.Controls.Add(errorCopy);
            errorCopy.Top = errorForm.ClientRectangle.Height - 25;
            errorCopy.Left = errorForm.ClientRectangle.Width - 275 - errorOk.Width;
            errorCopy.Text = "Copy";
            errorCopy.Click += errorForm_FormCopyButtonClick;
            errorCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            errorCopy.FlatStyle = FlatStyle.System;

            areButtonsReady = true;
            errorForm.TopMost = true;
            errorForm.Show();
            RenderLogText(logext ?? string.Empty);
        }

        private void errorForm_FormCopyButtonClick(object sender, EventArgs e)
        {
            // Clipboard.SetText throws on an empty string, so nothing is copied when the log is
            // empty.
            if (!string.IsNullOrEmpty(logext))
                Clipboard.SetText(logext);
        }

        private void errorForm_FormClearButtonClick(object sender, EventArgs e)
        {
            logevent = string.Empty;
            logext = string.Empty;
            RenderLogText(string.Empty);
        }

        private void errorForm_FormRefreshButtonClick(object sender, EventArgs e)
        {
            RenderLogText(logext ?? string.Empty);
        }

        private void errorForm_FormClosingButtonClick(object sender, EventArgs e)
        {
            errorForm.Hide();
        }

        private void errorForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancels by default, so a close from the title bar or Alt+F4 only hides the window.
            // Windows shutdown, Task Manager and Application.Exit still close it, so the process
            // can exit.
            e.Cancel = true;
            switch (e.CloseReason)
            {
                case CloseReason.WindowsShutDown: e.Cancel = false; break;
                case CloseReason.TaskManagerClosing: e.Cancel = false; break;
                case CloseReason.ApplicationExitCall: e.Cancel = false; break;
            }

            if (e.Cancel)
                errorForm.Hide();
        }

        public void AppendLog(string s)
        {
            // Null or empty input is ignored, so no blank line is appended.
            if (string.IsNullOrEmpty(s))
                return;

            if (string.IsNullOrEmpty(logext))
                logext = s;
            else
                logext = logext + "\r\n" + s;

            RenderLogText(logext);
        }

        private void RenderLogText(string text)
        {
            if (errorBox.IsDisposed)
                return;

            // Before the layout and handle exist, nothing is drawn, but the text stays in logext
            // for the next show.
            if (!isLayoutReady || !errorBox.IsHandleCreated)
                return;

            Action action = () =>
            {
                errorBox.Text = text ?? string.Empty;
                // TrimLog receives the text this render started from, so its compare against
                // logext can detect appends made meanwhile.
                TrimLog(text);
                // Moves the caret to the end and scrolls there, so the newest line is visible.
                errorBox.SelectionStart = errorBox.TextLength;
                errorBox.ScrollToCaret();
                errorBox.Update();
            };

            if (errorBox.InvokeRequired)
            {
                try
                {
                    // BeginInvoke does not wait, so the box may update after this method returns.
                    errorBox.BeginInvoke(action);
                }
                catch
                {
                    // Ignore UI thread shutdown/closing race.
                }
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Keeps only the newest 500 lines and writes them back to logext as well, so Copy and
        /// Refresh match what is shown. For example, 620 lines skip the first 120. logext is
        /// replaced only while it still holds the text shown, so lines appended since are kept.
        /// </summary>
        private void TrimLog(string text)
        {
            // Lines splits the box's text at line breaks, so the count is of the text after
            // wrapping is ignored.
            var lines = errorBox.Lines;
            if (lines.Length <= MaxLines)
                return;

            var trimmed = lines.Skip(lines.Length - MaxLines).ToArray();
            errorBox.Lines = trimmed;
            System.Threading.Interlocked.CompareExchange(ref logext, string.Join("\r\n", trimmed), text);
        }
    }
}
