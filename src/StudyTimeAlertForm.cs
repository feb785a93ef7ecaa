using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OrbitaBell
{
    public class StudyTimeAlertForm : Form
    {
        private readonly string _processName;
        private readonly string _serverUrl;
        private readonly Timer _timer;
        private int _secondsLeft;

        public StudyTimeAlertForm(string processName, int graceSeconds, string serverUrl)
        {
            _processName = processName;
            _serverUrl = serverUrl;
            _secondsLeft = graceSeconds;

            this.Text = "Орбита-звонок: учебное время, " + processName + " будет закрыта";
            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Maximized;
            this.TopMost = true;
            this.BackColor = Color.FromArgb(24, 32, 56);
            this.DoubleBuffered = true;

            _timer = new Timer { Interval = 1000 };
            _timer.Tick += (s, e) =>
            {
                _secondsLeft--;
                if (_secondsLeft <= 0) Close();
                else Invalidate();
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            PlayBell();
            _timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Dispose();
            base.OnFormClosed(e);
        }

        private void PlayBell()
        {
            try
            {
                string path = Path.Combine(Program.InstallDir, "resources", "bell.mp3");
                Program.mciSendStringW("close orbitabell", null, 0, IntPtr.Zero);
                Program.mciSendStringW("open \"" + path + "\" type mpegvideo alias orbitabell", null, 0, IntPtr.Zero);
                Program.mciSendStringW("play orbitabell", null, 0, IntPtr.Zero);
            }
            catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string[] lines = {
                "Сейчас учебное время",
                "Игра " + _processName + " будет закрыта через " + _secondsLeft + " сек.",
                "Задания ждут в Орбите: " + _serverUrl
            };
            float[] sizes = { 44f, 28f, 20f };
            float y = ClientSize.Height / 2f - 140f;
            using (var format = new StringFormat { Alignment = StringAlignment.Center })
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    using (var font = new Font("Segoe UI", sizes[i], i == 0 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point))
                    {
                        SizeF size = e.Graphics.MeasureString(lines[i], font, ClientSize.Width, format);
                        e.Graphics.DrawString(lines[i], font, i == 1 ? Brushes.Gold : Brushes.White, new RectangleF(0, y, ClientSize.Width, size.Height), format);
                        y += size.Height + 30f;
                    }
                }
            }
        }
    }
}
