using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OrbitaBell;
using Xunit;

namespace OrbitaBell.Tests
{
    public class WatchdogTests
    {
        private static readonly string SavedConfigPath = Path.Combine(Program.ProgramDataDir, "bell_config.json");
        private static readonly string PendingPairPath = Path.Combine(Program.ProgramDataDir, "pending_pair.json");

        // The Orbita stand-in of stubs/OrbitaServer, run as its own process on a free port with pairing code 4321.
        private sealed class OrbitaStandIn : IDisposable
        {
            private readonly Process _process;
            private readonly List<string> _printed = new List<string>();
            public readonly string Url;

            public OrbitaStandIn(string options)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port;
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrbitaServer.exe");
                _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --code 4321 --port " + port + " " + options)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_printed) _printed.Add(e.Data); };
                _process.BeginOutputReadLine();
                Assert.True(Wait.Until(() => Printed("Orbita stand-in on"), 10000), "the Orbita stand-in did not start");
            }

            public bool Printed(string text)
            {
                lock (_printed) return _printed.Any(l => l.Contains(text));
            }

            public void Dispose()
            {
                try { _process.Kill(); } catch { }
                _process.Dispose();
            }
        }

        // A copy of /bin/sleep under the given name, so that it shows as that process.
        private sealed class NamedProcess : IDisposable
        {
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "orbitabell-" + Guid.NewGuid().ToString("N"));
            public readonly Process Process;

            public NamedProcess(string name)
            {
                Directory.CreateDirectory(_dir);
                string path = Path.Combine(_dir, name);
                File.Copy("/bin/sleep", path);
                Process = Process.Start(new ProcessStartInfo(path, "120") { UseShellExecute = false });
            }

            public void Dispose()
            {
                try { Process.Kill(); Process.WaitForExit(); } catch { }
                Process.Dispose();
                Directory.Delete(_dir, true);
            }
        }

        // Runs the watchdog as the service does, with a device token from the stand-in, and listens on
        // Program.IpcPort as the agent does: returns the first line announced after the first heartbeat, or null.
        private static string FirstAnnouncement(OrbitaStandIn orbita)
        {
            string token = Program.ExtractJsonString(Program.HttpPostJson(orbita.Url + "/api/bell/pair/claim", "{\"code\":\"4321\"}", ""), "device_token");
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "{\"server_url\": \"" + orbita.Url + "\", \"device_token\": \"" + token + "\"}");
            var worker = new WatchdogWorker(config);
            worker.Start();
            try
            {
                using (var agent = new TcpClient("127.0.0.1", Program.IpcPort))
                using (var reader = new StreamReader(agent.GetStream(), Encoding.UTF8))
                {
                    agent.ReceiveTimeout = 5000;
                    Assert.True(Wait.Until(() => orbita.Printed("/api/bell/heartbeat"), 10000), "no heartbeat reached the stand-in");
                    try { return reader.ReadLine(); }
                    catch (IOException) { return null; }
                }
            }
            finally
            {
                worker.Stop();
                File.Delete(config);
            }
        }

        [Fact]
        public void PendingPairIsClaimedAndTheTokenSaved()
        {
            using (var orbita = new OrbitaStandIn(""))
            {
                Directory.CreateDirectory(Program.ProgramDataDir);
                File.WriteAllText(SavedConfigPath, "{\"server_url\": \"" + orbita.Url + "\", \"device_token\": \"\"}");
                File.WriteAllText(PendingPairPath, "{\"code\": \"4321\"}");
                var worker = new WatchdogWorker(null);
                worker.Start();
                try
                {
                    Assert.True(Wait.Until(() => !File.Exists(PendingPairPath), 15000), "pending_pair.json was not claimed");
                    Assert.False(string.IsNullOrEmpty(Program.ExtractJsonString(File.ReadAllText(SavedConfigPath), "device_token")));
                    Assert.True(Wait.Until(() => orbita.Printed("/api/bell/heartbeat"), 15000), "the saved token brought no heartbeat");
                }
                finally
                {
                    worker.Stop();
                    File.Delete(SavedConfigPath);
                    if (File.Exists(PendingPairPath)) File.Delete(PendingPairPath);
                }
            }
        }

        [Fact]
        public void RunningGameIsAnnouncedInStudyTime()
        {
            using (var orbita = new OrbitaStandIn(""))
            using (new NamedProcess("terraria"))
            {
                Assert.Equal("{\"ipc_action\":\"show_topmost\",\"process\":\"terraria.exe\",\"grace_seconds\":60}", FirstAnnouncement(orbita));
            }
        }

        [Fact]
        public void NothingIsAnnouncedWhenGamesAreAllowed()
        {
            using (var orbita = new OrbitaStandIn("--games-allowed"))
            using (new NamedProcess("terraria"))
            {
                Assert.Null(FirstAnnouncement(orbita));
            }
        }

        [Fact]
        public void GameProcessesAreToldApartByName()
        {
            using (var game = new NamedProcess("terraria"))
            using (var forza = new NamedProcess("forzamotorsport7"))
            using (var browser = new NamedProcess("chrome"))
            using (var other = new NamedProcess("homework"))
            {
                Assert.True(Program.IsGameProcess(game.Process));
                Assert.True(Program.IsGameProcess(forza.Process));
                Assert.False(Program.IsGameProcess(browser.Process));
                Assert.False(Program.IsGameProcess(other.Process));
            }
        }
    }
}
