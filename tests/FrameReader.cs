using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using CRM;

namespace Tests
{
    /// <summary>
    /// Plays the API server's side of a link: the frames that arrive on the socket are parsed by
    /// the library's own MsgHandler and queued in order.
    /// </summary>
    class FrameReader
    {
        private readonly BlockingCollection<Dictionary<string, string>> frames = new BlockingCollection<Dictionary<string, string>>();
        private readonly MsgHandler handler = new MsgHandler();

        public FrameReader(Socket sock)
        {
            handler.ParsedMessage += m => frames.Add(new Dictionary<string, string>(m));
            new Thread(() =>
            {
                var buf = new byte[1500];
                try
                {
                    int n;
                    while ((n = sock.Receive(buf)) > 0)
                        handler.PutData(buf, n);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The next frame, or null when none comes within ms milliseconds.</summary>
        public Dictionary<string, string> Next(int ms)
        {
            Dictionary<string, string> frame;
            return frames.TryTake(out frame, ms) ? frame : null;
        }
    }
}
