/*
 * These tests check two things: that MsgHandler cuts a byte stream back into the frames
 * CRMNet.MakeMessage builds, and that CRMNet connects, registers, reconnects and reports status
 * against a TcpListener on the loopback address. MsgHandlerTests feeds bytes through PutData in
 * chosen splits and collects each ParsedMessage in order. CRMNetTests plays the server side: it
 * accepts the client's socket and reads what the client sends through FrameReader. It can also
 * send frames back and watch the events CRMNet raises on its own reader thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CRM;
using Xunit;

namespace Tests
{
    public class MsgHandlerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty handler
        /// and an empty list.
        /// </summary>
        private readonly MsgHandler handler = new MsgHandler();
        private readonly List<Dictionary<string, string>> parsed = new List<Dictionary<string, string>>();

        public MsgHandlerTests()
        {
            // A copy is stored, so each recorded entry stays separate from the dictionary object
            // the event passes.
            handler.ParsedMessage += m => parsed.Add(new Dictionary<string, string>(m));
        }

        private void Put(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            handler.PutData(bytes, bytes.Length);
        }

        private static string Frame(string type, string body)
        {
            // Frames are built with the library's own MakeMessage, so the parser is tested against
            // the exact format the client sends.
            return new CRMNet().MakeMessage("1.0", type, body);
        }

        [Fact]
        public void FrameSplitOverTwoReadsIsDeliveredOnceWhole()
        {
            var frame = Frame("REQ/PATIENT", "{\"patname\":\"kim\"}");
            // The body here is ASCII, so cutting five characters also cuts five bytes, and the
            // LENGTH bytes are not all there yet.
            Put(frame.Substring(0, frame.Length - 5));
            Assert.Empty(parsed);
            Put(frame.Substring(frame.Length - 5));

            Assert.Single(parsed);
            Assert.Equal("REQ/PATIENT", parsed[0]["CONTENT-TYPE"]);
            Assert.Equal("{\"patname\":\"kim\"}", parsed[0]["CONTENTS"]);
        }

        [Fact]
        public void MalformedHeaderDropsTheBufferAndTheNextFrameParses()
        {
            // These frames are written by hand: one has a LENGTH that is not a number, the other
            // starts with MSGX. The separator is two backslashes in a verbatim string. The test
            // expects each to be dropped without stopping the good frame after it.
            Put(@"MSGP 1.0\\CONTENT-TYPE REQ/X\\LENGTH abc\\{}");
            Put(Frame("REQ/SCHEDULE", "{}"));
            Put(@"MSGX 1.0\\CONTENT-TYPE REQ/X\\LENGTH 2\\{}");
            Put(Frame("REQ/PATIENT", "{}"));

            Assert.Equal(2, parsed.Count);
            Assert.Equal("REQ/SCHEDULE", parsed[0]["CONTENT-TYPE"]);
            Assert.Equal("REQ/PATIENT", parsed[1]["CONTENT-TYPE"]);
        }

        [Fact]
        public void LengthCountsUtf8BytesSoAKoreanBodyArrivesWhole()
        {
            // Each Korean character takes three UTF-8 bytes, so a LENGTH counted in characters
            // would end the body too early.
            Put(Frame("REQ/PATIENT", "{\"patname\":\"홍길동\"}"));
            // One byte a read cuts every Korean character between reads.
            foreach (var b in Encoding.UTF8.GetBytes(Frame("REQ/PATIENT", "{\"patname\":\"김철수\"}")))
                handler.PutData(new[] { b }, 1);

            Assert.Equal(2, parsed.Count);
            Assert.Equal("{\"patname\":\"홍길동\"}", parsed[0]["CONTENTS"]);
            Assert.Equal("{\"patname\":\"김철수\"}", parsed[1]["CONTENTS"]);
        }

        [Fact]
        public void TwoFramesInOneReadAreBothDeliveredInOrder()
        {
            // The body holds two backslashes in a row, the same sequence that separates header
            // fields in the hand-written frames above. Both frames must still come through whole.
            Put(Frame("REQ/A", @"{""path"":""C:\\temp""}") + Frame("REQ/B", "{\"b\":2}"));

            Assert.Equal(2, parsed.Count);
            Assert.Equal("REQ/A", parsed[0]["CONTENT-TYPE"]);
            Assert.Equal(@"{""path"":""C:\\temp""}", parsed[0]["CONTENTS"]);
            Assert.Equal("REQ/B", parsed[1]["CONTENT-TYPE"]);
            Assert.Equal("{\"b\":2}", parsed[1]["CONTENTS"]);
        }
    }

    public class CRMNetTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads it back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CRMNet net = new CRMNet();

        public CRMNetTests()
        {
            listener.Start();
        }

        public void Dispose()
        {
            net.Disconnect();
            listener.Stop();
        }

        private int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        private Socket Accept(int ms)
        {
            // Poll takes microseconds, hence ms * 1000. It returns null when no connection is
            // waiting before the timeout.
            return listener.Server.Poll(ms * 1000, SelectMode.SelectRead) ? listener.AcceptSocket() : null;
        }

        [Fact]
        public void RegistersOnConnectAndAgainAfterADropUntilDisconnect()
        {
            Assert.True(net.ConnectServer("127.0.0.1", Port, "{\"hospitals_id\":\"7\"}"));
            var peer = Accept(5000);
            var reader = new FrameReader(peer);
            var reg = reader.Next(5000);
            Assert.Equal("REG/HOSPITAL", reg["CONTENT-TYPE"]);
            Assert.Equal("{\"hospitals_id\":\"7\"}", reg["CONTENTS"]);
            // Only one registration frame is expected per connection.
            Assert.Null(reader.Next(300));

            peer.Close();
            // After the peer closes, the client is expected to reconnect by itself within 15
            // seconds and send the same registration again.
            var again = Accept(15000);
            Assert.NotNull(again);
            Assert.Equal("{\"hospitals_id\":\"7\"}", new FrameReader(again).Next(5000)["CONTENTS"]);

            net.Disconnect();
            // Once Disconnect is called, no new connection may arrive within 12 seconds.
            Assert.Null(Accept(12000));
        }

        [Fact]
        public void RequestFromThePeerRaisesRemotePatRequest()
        {
            // The event fires on CRMNet's reader thread, so a BlockingCollection lets the test
            // wait for it with a timeout.
            var requests = new BlockingCollection<Dictionary<string, string>>();
            net.RemotePatRequest += r => requests.Add(new Dictionary<string, string>(r));
            net.ConnectServer("127.0.0.1", Port, "{}");
            var peer = Accept(5000);
            peer.Send(Encoding.UTF8.GetBytes(net.MakeMessage("1.0", "REQ/PATIENT", "{\"patname\":\"홍길동\"}")));

            Dictionary<string, string> request;
            Assert.True(requests.TryTake(out request, 5000));
            Assert.Equal("REQ/PATIENT", request["CONTENT-TYPE"]);
            Assert.Equal("{\"patname\":\"홍길동\"}", request["CONTENTS"]);
        }

        [Fact]
        public void ResetByThePeerRaisesNetworkStatusFalse()
        {
            var status = new BlockingCollection<bool>();
            net.NetworkStatus += s => status.Add(s);
            net.ConnectServer("127.0.0.1", Port, "{}");
            var peer = Accept(5000);
            // A linger time of zero makes Close send a reset (RST) instead of a normal FIN
            // shutdown.
            peer.LingerState = new LingerOption(true, 0);
            peer.Close();

            bool up, down;
            // The first status is true, raised on connect. The reset must then give false.
            Assert.True(status.TryTake(out up, 5000) && up);
            Assert.True(status.TryTake(out down, 5000), "no NetworkStatus after the reset");
            Assert.False(down);
        }

        [Fact]
        public void DisconnectWhileTheReaderHandlesARequestEndsTheReaderQuietly()
        {
            var logs = new BlockingCollection<string>();
            net.LogMessage += m => logs.Add(m);
            // Disconnect is called from inside the event, on the same reader thread that is still
            // using the socket.
            net.RemotePatRequest += r => net.Disconnect();
            net.ConnectServer("127.0.0.1", Port, "{}");
            var peer = Accept(5000);
            peer.Send(Encoding.UTF8.GetBytes(net.MakeMessage("1.0", "REQ/PATIENT", "{}")));

            // The reader's next Receive meets the closed socket and ends with this log line
            // instead of an unhandled exception that takes the process down.
            var disposed = new ObjectDisposedException(typeof(Socket).FullName).Message;
            string log;
            // Log lines are skipped until the disposed message appears, or until five seconds pass
            // with no line.
            while (logs.TryTake(out log, 5000) && log != disposed) { }
            Assert.Equal(disposed, log);
        }
    }
}
