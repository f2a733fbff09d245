/*
 * Shows a message preview at the bottom right of the primary screen that does not take focus and
 * closes itself after a clamped number of seconds. The countdown starts only in OnShown, and the
 * timer is disposed with the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelvoRo
{
    /// <summary>
    /// A small window at the bottom right that shows an incoming message for a few seconds
    /// without taking the focus.
    /// </summary>
    public sealed class VisualPreview : Form
    {
        readonly Timer timer;

        public VisualPreview(string sender, string text, int seconds)
        {
            Text = "BelbeTra-Chat – Nachricht von " + sender;
            FormBorderStyle = FormBorderStyle.FixedToolWindow; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; Size = new Size(460, 150);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Keeps a 12-pixel gap from the right and bottom edges of the working area, which
            // leaves out the taskbar.
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            // The Fill label is added before the Top label, so the sender's name gets its strip
            // first and the text fills the rest.
            Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(10), Font = new Font(Font.FontFamily, 12f), AutoEllipsis = true });
            Controls.Add(new Label { Text = sender, Dock = DockStyle.Top, Height = 32, Padding = new Padding(10, 8, 10, 0), Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) });
            timer = new Timer { Interval = Seconds(seconds) * 1000 };
            timer.Tick += (s, e) => Close();
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Clamps to 1 through 30 seconds, so 0 becomes 1 and 45 becomes 30.
        /// </summary>
        public static int Seconds(int seconds) { return Math.Max(1, Math.Min(30, seconds)); }

        public static void Demo(int seconds)
        {
            using (var preview = new VisualPreview("BelbeTra-Chat", "Beispielnachricht: So erscheint eine eingehende Nachricht.", seconds))
                Application.Run(preview);
        }
    }
}
