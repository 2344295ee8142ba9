/*
 * A fixed-border modal alert that sizes itself to its content. The window caption shows the
 * header, the chosen system icon sits beside word-wrapped detail text, and a single centered OK
 * button closes it. Program uses it for startup and conflict messages.
 */
namespace SystemTrayApp
{
    using System.Drawing;
    using System.Windows.Forms;

    internal sealed class CustomAlertForm : Form
    {
        /// <summary>
        /// Caps the detail label's width so long text wraps. Text wider than 520 pixels makes the
        /// label, and the auto-sized form, taller instead of wider; a height of 0 in MaximumSize
        /// means no height limit.
        /// </summary>
        private const int MaxContentWidth = 520;
        private const int HorizontalPadding = 24;
        private const int VerticalPadding = 20;

        public CustomAlertForm(string headerText, string detailText, Icon alertTypeIcon)
        {
            Text = headerText;
            // The title-bar icon is always the executable's own icon; alertTypeIcon appears only
            // inside the content.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont;
            BackColor = Color.White;

            var rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(HorizontalPadding, VerticalPadding, HorizontalPadding, VerticalPadding),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            // The content panel lands in the first row and the button panel in the second, in the
            // order they are added below.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(rootLayout);

            var contentPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoSize = true
            };

            // The icon column is fixed at 56 pixels and the text column takes the rest of the
            // width.
            contentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56F));
            contentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var iconPictureBox = new PictureBox
            {
                Image = alertTypeIcon.ToBitmap(),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Dock = DockStyle.Fill
            };

            var detailLabel = new Label
            {
                Text = detailText,
                Font = new Font(Font.FontFamily, 11F, FontStyle.Regular),
                Dock = DockStyle.Fill,
                MaximumSize = new Size(MaxContentWidth, 0),
                AutoSize = true,
                Padding = new Padding(0, 10, 0, 0)
            };

            contentPanel.Controls.Add(iconPictureBox, 0, 0);
            contentPanel.Controls.Add(detailLabel, 1, 0);

            var buttonPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                AutoSize = true
            };

            var okButton = new Button
            {
                Text = "確定",
                DialogResult = DialogResult.OK,
                AutoSize = true
            };

            // Two 50% columns around an auto-sized middle column keep the OK button horizontally
            // centered.
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            buttonPanel.Controls.Add(okButton, 1, 0);

            // Enter presses OK, and the button's DialogResult makes ShowDialog return OK and close
            // the form.
            AcceptButton = okButton;
            rootLayout.Controls.Add(contentPanel);
            rootLayout.Controls.Add(buttonPanel);

            // Set last, after all controls exist, so the form grows or shrinks to fit the finished
            // layout.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }
    }
}
