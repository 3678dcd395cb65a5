// Stand-in for DevExpress's AlertControl (no registry serves it): a small top-most window at the
// screen's lower right that closes itself after some seconds.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;

namespace DevExpress.XtraBars.Alerter
{
    public class AlertControl : Component
    {
        private const int ShowMilliseconds = 6000;

        private readonly List<Form> OpenAlerts = new List<Form>();

        public bool AutoHeight { get; set; }

        public int FormMaxCount { get; set; }

        public ImageCollection Images { get; set; }

        public bool ShowPinButton { get; set; }

        /// <summary>
        /// Opens an alert with the caption, the text (&lt;br&gt; as a line break, other tags
        /// dropped) and the image. Past FormMaxCount open alerts, the oldest is closed.
        /// </summary>
        public void Show(Form owner, string caption, string text, Image image)
        {
            if (FormMaxCount > 0 && OpenAlerts.Count >= FormMaxCount)
            {
                OpenAlerts[0].Close();
            }

            string plainText = Regex.Replace(Regex.Replace(text ?? string.Empty, "<br\\s*/?>", Environment.NewLine, RegexOptions.IgnoreCase), "<[^>]*>", string.Empty);
            bool highContrast = UserLookAndFeel.Default.SkinName == UserLookAndFeel.HighContrastSkinName;

            Form alert = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                ClientSize = new Size(320, 100),
                BackColor = highContrast ? SystemColors.Window : Color.White,
                ForeColor = highContrast ? SystemColors.WindowText : Color.Black
            };
            alert.Controls.Add(new Label { Text = plainText, Dock = DockStyle.Fill, Padding = new Padding(4) });
            alert.Controls.Add(new PictureBox { Image = image, Dock = DockStyle.Left, Width = 40, SizeMode = PictureBoxSizeMode.CenterImage });

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            alert.Location = new Point(area.Right - alert.Width, area.Bottom - alert.Height * (OpenAlerts.Count + 1));

            Timer timer = new Timer { Interval = ShowMilliseconds };
            timer.Tick += (sender, e) => alert.Close();
            alert.FormClosed += (sender, e) =>
            {
                timer.Dispose();
                OpenAlerts.Remove(alert);
            };

            OpenAlerts.Add(alert);
            alert.Show();
            timer.Start();
        }
    }
}
