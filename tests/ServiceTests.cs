/*
 * These tests run the built service as a separate process under mono-service, in its own temporary
 * folder with a generated Settings.json. The service reaches a Python database script on one free
 * port and the test's TcpListener on another. The first test takes the registration frame, sends
 * requests one at a time and compares each reply's CONTENTS exactly. It then stops the service
 * with SIGTERM and reads the log file. The second test checks that SIGTERM also stops a service
 * that is still waiting for the network.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CRM;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the built ZensaVio.exe under mono-service, as its host would, with the database
    /// stand-in (stubs/dbserver.py) behind it, and plays the API server with a TcpListener.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh folder, and Dispose deletes it with everything the service
        /// wrote there.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zensavio-" + Guid.NewGuid().ToString("N"));
        private readonly TcpListener api = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Both stay null until a test starts them, and Dispose checks for that.
        /// </summary>
        private Process dbserver;
        private Process service;

        public ServiceTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            foreach (var p in new[] { service, dbserver })
            {
                // A process that already stopped, for example after StopService, is not killed a
                // second time.
                if (p != null && !p.HasExited)
                    p.Kill();
            }
            api.Stop();
            Directory.Delete(dir, true);
        }

        private static int FreePort()
        {
            // The port is freed again right away, so the service or the Python script can bind or
            // connect to it afterwards.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static Process Start(string file, string args)
        {
            // UseShellExecute false runs the program directly, found through PATH, and gives a
            // Process object whose Id and exit the test can track.
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        }

        /// <summary>
        /// Copies the built service into dir with a Settings.json for these ports and starts it
        /// under mono-service; the project's root is returned.
        /// </summary>
        private string StartService(int dbPort, int apiPort)
        {
            var testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var root = testDir;
            // The search walks up the parent folders until it finds the one holding BackEnd.sln.
            while (!File.Exists(Path.Combine(root, "BackEnd.sln")))
                root = Path.GetDirectoryName(root);
            // The service's build folder mirrors the test's output path. For example, root /src
            // with testDir /src/tests/bin/Debug gives the rest "bin/Debug" and so
            // /src/ZensaVio/bin/Debug.
            var buildDir = Path.Combine(root, "ZensaVio", testDir.Substring(Path.Combine(root, "tests").Length + 1));

            foreach (var f in Directory.GetFiles(buildDir))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            // Both ports are written as JSON strings, and the password value is checked later to
            // appear masked in the log.
            File.WriteAllText(Path.Combine(dir, "Settings.json"), "{\"db_ip\":\"127.0.0.1\",\"db_port\":\"" + dbPort +
                "\",\"apisvr_ip\":\"127.0.0.1\",\"apisvr_port\":\"" + apiPort + "\",\"id\":\"test\",\"pwd\":\"secret\"}");
            // --no-daemon keeps the service in the foreground so this Process is the service
            // itself. -l sets the lock file and -d sets the working folder, which is where
            // Settings.json and the log are.
            service = Start("mono-service", "--no-daemon -l:" + Path.Combine(dir, "zv.lock") + " -d:" + dir + " " + Path.Combine(dir, "ZensaVio.exe"));
            return root;
        }

        private string Log()
        {
            var path = Path.Combine(dir, "ZensaVio.log");
            if (!File.Exists(path))
                return "";
            // FileShare.ReadWrite lets the log be read while the service may still hold it open
            // for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        private void StopService()
        {
            Start("kill", "-TERM " + service.Id).WaitForExit();
            // The service has 15 seconds to exit after SIGTERM, and its log must then show the
            // stop line.
            Assert.True(service.WaitForExit(15000), "the service did not stop on SIGTERM");
            Assert.Contains("Service stopped", Log());
        }

        [Fact]
        public void ServiceRegistersAnswersTheNineRequestsAndStops()
        {
            var dbPort = FreePort();
            api.Start();
            var apiPort = ((IPEndPoint)api.LocalEndpoint).Port;
            var root = StartService(dbPort, apiPort);
            // The database script starts only after the service, so the service must cope with the
            // database not being there yet.
            dbserver = Start("python3", Path.Combine(root, "stubs", "dbserver.py") + " " + dbPort);

            // Poll waits up to 60 seconds, written in microseconds.
            Assert.True(api.Server.Poll(60 * 1000 * 1000, SelectMode.SelectRead), "the service did not connect");
            var peer = api.AcceptSocket();
            var reader = new FrameReader(peer);
            var reg = reader.Next(10000);
            Assert.Equal("REG/HOSPITAL", reg["CONTENT-TYPE"]);
            Assert.Equal("{\"hospitals_id\":\"H0427\"}", reg["CONTENTS"]);

            var net = new CRMNet();
            // Each request must get exactly one reply, with a CONTENT-TYPE of RES/ plus the same
            // name. Only the reply's CONTENTS is returned for comparison.
            Func<string, string, string> ask = (type, body) =>
            {
                peer.Send(Encoding.UTF8.GetBytes(net.MakeMessage("1.0", "REQ/" + type, body)));
                var reply = reader.Next(10000);
                Assert.Equal("RES/" + type, reply["CONTENT-TYPE"]);
                return reply["CONTENTS"];
            };
            const string ok = "{\"result\":\"true\",\"fail_cause\":\"\"}";

            Assert.Equal("{\"result\":\"true\",\"fail_cause\":\"\",\"patient_list\":[{\"patname\":\"홍길동\",\"patno\":\"1001\"}]}",
                ask("PATIENT/CERTIFICATE", "{\"patname\":\"홍길동\",\"telephone\":\"010-1111-2222\"}"));
            Assert.Equal("{\"result\":\"false\",\"fail_cause\":\"1001\",\"patient_list\":[]}",
                ask("PATIENT/CERTIFICATE", "{\"patname\":\"없음\",\"telephone\":\"010-0000-0000\"}"));
            Assert.Equal("{\"result\":\"true\",\"fail_cause\":\"\",\"patient_list\":[{\"patname\":\"홍길동\",\"patno\":\"1001\"},{\"patname\":\"홍길동\",\"patno\":\"1003\"}]}",
                ask("PATIENT", "{\"patname\":\"홍길동\"}"));
            Assert.Equal("{\"result\":\"true\",\"fail_cause\":\"\",\"schedule_list\":[{\"meddate\":\"2026-12-16\",\"weekday\":\"수\",\"time\":\"09:00\",\"offreason\":\"휴진\"}]}",
                ask("SCHEDULE", "{\"meddate\":\"2026-12-16\"}"));
            Assert.Equal("{\"result\":\"false\",\"fail_cause\":\"2001\",\"schedule_list\":[{\"meddate\":\"2026-12-14\",\"weekday\":\"월\",\"time\":\"10:00\",\"offreason\":\"\"}]}",
                ask("AVAILABLE/BOOKING", "{\"meddate\":\"2026-12-14\",\"time\":\"09:00\"}"));

            // Booking, listing, moving and cancelling follow each other. The same ModifyKey 2 is
            // kept through the date change, and after the cancel the list is empty.
            Assert.Equal(ok, ask("BOOKING", "{\"bot_type\":\"kakao\",\"hospitals_id\":\"H0427\",\"userkey\":\"u1\",\"meddate\":\"2026-12-14\",\"time\":\"10:00\",\"patno\":\"1001\",\"Note\":\"검진\"}"));
            Assert.Equal("{\"result\":\"true\",\"fail_cause\":\"\",\"booking_list\":[{\"meddate\":\"2026-12-14\",\"weekday\":\"월\",\"time\":\"10:00\",\"Memo\":\"검진\",\"ModifyKey\":\"2\"}]}",
                ask("BOOKING/INFO", "{\"patno\":\"1001\"}"));
            Assert.Equal(ok, ask("BOOKING/CHANGE", "{\"ModifyKey\":\"2\",\"meddate\":\"2026-12-15\",\"time\":\"09:00\"}"));
            Assert.Equal("{\"result\":\"true\",\"fail_cause\":\"\",\"booking_list\":[{\"meddate\":\"2026-12-15\",\"weekday\":\"화\",\"time\":\"09:00\",\"Memo\":\"검진\",\"ModifyKey\":\"2\"}]}",
                ask("BOOKING/INFO", "{\"patno\":\"1001\"}"));
            Assert.Equal(ok, ask("BOOKING/CANCEL", "{\"ModifyKey\":\"2\"}"));
            Assert.Equal("{\"result\":\"true\",\"fail_cause\":\"\",\"booking_list\":[]}", ask("BOOKING/INFO", "{\"patno\":\"1001\"}"));

            // A booking with an empty patno is found again by telephone and gets the next key, 3.
            Assert.Equal(ok, ask("BOOKING", "{\"bot_type\":\"kakao\",\"hospitals_id\":\"H0427\",\"userkey\":\"미등록\",\"telephone\":\"010-7777-8888\",\"meddate\":\"2026-12-14\",\"time\":\"11:00\",\"patno\":\"\"}"));
            Assert.Equal("{\"result\":\"true\",\"fail_cause\":\"\",\"booking_list\":[{\"meddate\":\"2026-12-14\",\"weekday\":\"월\",\"time\":\"11:00\",\"Memo\":\"\",\"ModifyKey\":\"3\"}]}",
                ask("BOOKING/INFO_GUEST", "{\"telephone\":\"010-7777-8888\"}"));

            // A type that is not in the list gets no reply: the next frame is the next request's.
            peer.Send(Encoding.UTF8.GetBytes(net.MakeMessage("1.0", "REQ/UNKNOWN", "{}")));
            // The same key 2, cancelled once already, now gives fail_cause 3001. The unknown
            // request sent before it got no reply.
            Assert.Equal("{\"result\":\"false\",\"fail_cause\":\"3001\"}", ask("BOOKING/CANCEL", "{\"ModifyKey\":\"2\"}"));

            StopService();
            // The settings must be logged with the password masked.
            Assert.Contains("db_ip[127.0.0.1], db_port[" + dbPort + "], apisvr_ip[127.0.0.1], apisvr_port[" + apiPort + "], id[test], pwd[******]", Log());
        }

        [Fact]
        public void StopWhileTheServiceStillWaitsForTheNetworkIsAStop()
        {
            // Nothing listens on either port; the start goes on to wait for the internet.
            StartService(FreePort(), FreePort());
            // The service is given up to 300 × 100 ms, 30 seconds, to read its settings, then one
            // more second to start waiting.
            for (var i = 0; i < 300 && !Log().Contains("Read setting info"); i++)
                Thread.Sleep(100);
            Thread.Sleep(1000);

            StopService();
        }
    }
}
