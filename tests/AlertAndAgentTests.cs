using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OrbitaBell;
using Xunit;

// The tests share Program.IpcPort and Program.ProgramDataDir, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrbitaBell.Tests
{
    internal static class Wait
    {
        // Runs the calling thread's message loop until done() holds or the time is up.
        public static bool Until(Func<bool> done, int milliseconds)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) return false;
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
    }

    public class AlertAndAgentTests
    {
        // Each check runs as its own process, as users run it: Mono keeps a named mutex for the whole process.
        private static string RunOrbitaBell(string arguments)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrbitaBell.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output.Trim();
            }
        }

        [Fact]
        public void CheckStatusSaysWhetherTheDeviceIsPaired()
        {
            string paired = Path.GetTempFileName(), unpaired = Path.GetTempFileName();
            try
            {
                File.WriteAllText(paired, "{\"server_url\": \"http://127.0.0.1:8000\", \"device_token\": \"t-1\"}");
                File.WriteAllText(unpaired, "{\"server_url\": \"http://127.0.0.1:8000\"}");
                Assert.Equal("Помощник Орбита-звонок: не настроен", RunOrbitaBell("--check-status --config \"" + unpaired + "\""));
                Assert.Equal("Помощник Орбита-звонок: активен", RunOrbitaBell("--check-status --config \"" + paired + "\""));
            }
            finally
            {
                File.Delete(paired);
                File.Delete(unpaired);
            }
        }

        [Fact]
        public void ScreenshotOptionSavesTheDrawnAlertWindow()
        {
            string png = Path.Combine(Path.GetTempPath(), "orbitabell-alert-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                Assert.Equal(0, Program.Main(new[] { "--screenshot-study-window", png }));
                using (var bmp = new Bitmap(png))
                {
                    Assert.Equal(new Size(1440, 900), bmp.Size);
                    Color background = bmp.GetPixel(0, 0);
                    int drawn = 0;
                    for (int x = 0; x < bmp.Width; x += 3)
                        for (int y = 0; y < bmp.Height; y += 3)
                            if (bmp.GetPixel(x, y) != background) drawn++;
                    Assert.True(drawn > 1000, "only " + drawn + " pixels differ from the background");
                }
            }
            finally { File.Delete(png); }
        }

        [Fact]
        public void AgentOpensAlertForTheGameTheWatchdogAnnounces()
        {
            var watchdog = new TcpListener(IPAddress.Loopback, Program.IpcPort);
            watchdog.Start();
            try
            {
                var agent = new SessionAgentContext("http://127.0.0.1:8000");
                var accepted = watchdog.AcceptTcpClientAsync();
                Assert.True(accepted.Wait(10000), "the agent did not connect to the IPC port");
                using (TcpClient connection = accepted.Result)
                {
                    byte[] line = Encoding.UTF8.GetBytes("{\"ipc_action\":\"show_topmost\",\"process\":\"terraria.exe\",\"grace_seconds\":60}\n");
                    connection.GetStream().Write(line, 0, line.Length);

                    StudyTimeAlertForm alert = null;
                    Assert.True(Wait.Until(() => (alert = Application.OpenForms.OfType<StudyTimeAlertForm>().FirstOrDefault()) != null, 10000));
                    Assert.Contains("terraria.exe", alert.Text);
                    Assert.True(alert.Visible && alert.TopMost);
                    alert.Close();
                }
            }
            finally { watchdog.Stop(); }
        }

        [Fact]
        public void AlertClosesItselfWhenTheCountdownReachesZero()
        {
            var alert = new StudyTimeAlertForm("terraria.exe", 2, "http://127.0.0.1:8000");
            alert.Show();
            Assert.False(Wait.Until(() => alert.IsDisposed, 1000), "closed before the countdown ran out");
            Assert.True(Wait.Until(() => alert.IsDisposed, 5000), "still open after the countdown");
        }
    }
}
