/*
 * Keeps a TCP connection to a message server, registers over it, and turns the bytes it reads back
 * into parsed requests. ConnectServer opens the socket, starts one reader thread per connection
 * and sends the registration framed by MakeMessage. The reader feeds each read into MsgHandler,
 * whose ParsedMessage event CRMNet logs and forwards as RemotePatRequest, all on the reader
 * thread. A frame is the fields "MSGP ver", "CONTENT-TYPE type" and "LENGTH n", each followed by
 * two backslashes, then n UTF-8 bytes of body. When a reader ends without Disconnect, a 10-second
 * timer retries the last address that connected.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace CRM
{
    public class CRMNet
    {
        private TcpClient tcp;
        /// <summary>
        /// True from a successful ConnectServer until the current reader exits or Disconnect runs;
        /// while it is true, ConnectServer neither opens a socket nor sends its message.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// Set by Disconnect and cleared by a successful connect; while it is set, a reader that
        /// exits does not start the reconnect timer.
        /// </summary>
        private bool isUserDisconnect;
        private int curPort;
        public MsgHandler msgHandler = new MsgHandler();
        /// <summary>
        /// Fires 10000 ms after it is started; the elapsed handler stops it first, so only a failed
        /// attempt or an ended reader starts it again.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// curIP, curPort and initMsg are set only after Connect succeeds, so a retry goes to the
        /// last address that connected, and a failure before any success (curIP empty, curPort
        /// zero) starts no retry.
        /// </summary>
        private string curIP = "";
        private string initMsg = "";

        public delegate void RequestEvent(Dictionary<string, string> reqInfo);
        public event RequestEvent RemotePatRequest;

        public delegate void NetworkStatusEvent(bool isConnected);
        public event NetworkStatusEvent NetworkStatus;

        public delegate void LogMessageEvent(string message);
        public event LogMessageEvent LogMessage;
        public CRMNet()
        {
            msgHandler.ParsedMessage += new MsgHandler.MessageCompleted(MsgHandler_ParsedMessage);
            isUserDisconnect = false;
            isConnected = false;
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            timer.Interval = 10000;
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Console.WriteLine("Try to auto reconnect to " + curIP + ":" + curPort.ToString());
            LogMessage?.Invoke("Try to auto reconnect to " + curIP + ":" + curPort.ToString());
            // Stopping before the attempt keeps the repeating timer from firing again while
            // Connect blocks; ConnectServer or the new reader restarts it if this attempt fails.
            timer.Stop();
            // Each reconnect sends initMsg again, so the server gets the same registration every
            // time.
            ConnectServer(curIP, curPort, initMsg);
        }

        /// <summary>
        /// Runs on the reader thread inside MsgHandler.PutData; reqInfo is the handler's own
        /// dictionary, which it clears once this returns, so RemotePatRequest subscribers must copy
        /// anything they keep.
        /// </summary>
        private void MsgHandler_ParsedMessage(Dictionary<string, string> reqInfo)
        {
            LogMessage?.Invoke("");
            foreach (var key in reqInfo.Keys)
            {
                LogMessage?.Invoke(key + ": " + reqInfo[key]);
            }
            LogMessage?.Invoke("");

            RemotePatRequest?.Invoke(reqInfo);
        }

        public bool ConnectServer(string ip, int port, string msg)
        {
            try
            {
                // An existing connection is reported as up and the message is not sent; any
                // pending retry is stopped.
                if (isConnected == true)
                {
                    LogMessage?.Invoke("Already connected");
                    NetworkStatus?.Invoke(true);
                    timer.Stop();
                    return true;
                }

                tcp = new TcpClient();
                tcp.Connect(ip, port);
                // KeepAlive lets the operating system detect a dead peer on an idle connection.
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);

                curIP = ip;
                curPort = port;
                initMsg = msg;

                // Each reader holds its own TcpClient, so at exit it can tell whether tcp has
                // since been replaced.
                Thread _thwork = new Thread(new ParameterizedThreadStart(ThReadWorker));
                _thwork.Start(tcp);
                string con_status = "Connected to " + ip + ":" + port.ToString();

                LogMessage?.Invoke(con_status);
                NetworkStatus?.Invoke(true);
                isConnected = true;
                isUserDisconnect = false;
            }
            catch (SocketException e)
            {
                LogMessage?.Invoke(e.Message);
                // tcp here is the client just created, whose Connect failed.
                tcp.Close();
                if (curIP != "" && curPort != 0)
                {
                    timer.Start();
                }
                return false;
            }

            LogMessage?.Invoke("Send message to the socket server: " + msg);
            // Example: msg "abc" goes out as the MSGP 1.0, CONTENT-TYPE REG/HOSPITAL and LENGTH 3
            // fields followed by abc; a false result means the registration did not fully go out,
            // while the connection stays up.
            msg = MakeMessage("1.0", "REG/HOSPITAL", msg);
            return SendAll(Encoding.UTF8.GetBytes(msg));
        }

        void ThReadWorker(Object sock)
        {
            // The buffer is reused for every Receive; PutData copies the read bytes out before the
            // next Receive overwrites them.
            Byte[] readBytes = new Byte[1500];
            TcpClient curTcp = (TcpClient)sock;

            while (true)
            {
                try
                {
                    Int32 readLen = curTcp.Client.Receive(readBytes);

                    // Receive returns zero when the peer has closed the connection.
                    if (readLen <= 0)
                    {
                        NetworkStatus?.Invoke(false);
                        break;
                    }

                    LogMessage?.Invoke("RcvBuffer: " + Encoding.UTF8.GetString(readBytes, 0, readLen));

                    msgHandler.PutData(readBytes, readLen);
                }
                catch (IOException e)
                {
                    Console.WriteLine(e.Message);
                    LogMessage?.Invoke(e.Message);

                    break;
                }
                catch (SocketException e)
                {
                    Console.WriteLine(e.Message);
                    LogMessage?.Invoke(e.Message);
                    NetworkStatus?.Invoke(false);

                    break;
                }
                catch (ObjectDisposedException e)
                {
                    // This comes from Disconnect closing the socket; NetworkStatus is not raised
                    // here because Disconnect already raised it.
                    Console.WriteLine(e.Message);
                    LogMessage?.Invoke(e.Message);

                    break;
                }
            }
            
            // Closing here releases the client whatever ended the loop, since Disconnect closes
            // only its socket.
            curTcp.Close();
            // A newer connection may already be in tcp after a Disconnect and ConnectServer; its
            // state is left to its own reader.
            if (tcp != curTcp)
                return;
            isConnected = false;

            if (!isUserDisconnect)
            {
                timer.Start();
            }
        }

        public void Disconnect()
        {
            timer.Stop();

            // This is set before the socket is closed, so that the reader thread, which exits when
            // the close ends its Receive, does not restart the reconnect timer. Only the socket is
            // closed here, so a reader or a reply still at work gets ObjectDisposedException, which
            // the reader catches, and not a null Client; the reader closes the TcpClient.
            isUserDisconnect = true;
            isConnected = false;
            NetworkStatus?.Invoke(false);
            tcp?.Client?.Close();
        }

        /// <summary>
        /// Send may take fewer bytes than asked, so the loop sends again from offset done until
        /// none remain; for example, 100 bytes sent as 60 and then 40 resumes at offset 60. Empty
        /// data returns true with no send. It writes to whichever connection tcp currently holds.
        /// </summary>
        public bool SendAll(byte[] data)
        {
            int size = data.Length;
            int done = 0;
            SocketError err = SocketError.SocketError;

            while (size > 0)
            {
                int sent = tcp.Client.Send(data, done, size, SocketFlags.None, out err);
                done += sent;
                size -= sent;

                if (err != SocketError.Success)
                {
                    LogMessage?.Invoke("Failed to send message: [" + err.ToString() + "]");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// LENGTH counts the UTF-8 bytes of content, not its characters, which is what MsgHandler
        /// compares with the received body; "가" gives LENGTH 3, as does "abc".
        /// </summary>
        public string MakeMessage(string ver, string cont_type, string content)
        {
            string _msg = "MSGP " + ver + @"\\";
            Int32 cont_len = Encoding.UTF8.GetBytes(content).Length;

            _msg = _msg + "CONTENT-TYPE " + cont_type + @"\\";
            _msg = _msg + "LENGTH " + cont_len.ToString() + @"\\";
            _msg = _msg + content;

            return _msg;
        }
    }

    /// <summary>
    /// Reassembles frames from reads that may split or join them, and raises ParsedMessage once per
    /// complete frame.
    /// </summary>
    public class MsgHandler
    {
        /// <summary>
        /// Before a header is parsed, this holds every unparsed byte from the frame start; after,
        /// only the body bytes received so far, plus any bytes of the next frame.
        /// </summary>
        private Byte[] rcv_data = new Byte[0];
        /// <summary>
        /// Holds the current frame's fields; the same instance is passed to ParsedMessage and is
        /// cleared after each event.
        /// </summary>
        private Dictionary<string, string> dicParsedData = new Dictionary<string, string>();
        public delegate void MessageCompleted(Dictionary<string, string> reqInfo);
        public event MessageCompleted ParsedMessage;

        public MsgHandler()
        {
        }

        /// <summary>
        /// Takes the first len bytes of one read. A CONTENTS entry shows the header was already
        /// parsed, so new bytes only extend the body.
        /// </summary>
        public void PutData(Byte[] data, int len)
        {
            string[] splitStrings;

            if (dicParsedData.ContainsKey("CONTENTS"))
            {
                rcv_data = Combine(rcv_data, data, len);
                // CONTENTS is refreshed from the whole body, so when the length matches exactly,
                // the event carries all of it.
                dicParsedData["CONTENTS"] = Encoding.UTF8.GetString(rcv_data);
                ParseContents();
            }
            else
            {
                rcv_data = Combine(rcv_data, data, len);
                // The verbatim string is two backslash characters, which MakeMessage uses as the
                // field separator. The fourth field keeps the rest of the read, next frames included.
                string rcv_str = Encoding.UTF8.GetString(rcv_data);
                splitStrings = rcv_str.Split(new[] { @"\\" }, 4, StringSplitOptions.RemoveEmptyEntries);

                // 완벽히 파싱하지 못하엿으면 무시
                if (splitStrings.Length < 4)
                    return;

                string[] the_parsed = null;
                
                if (dicParsedData.ContainsKey("MSGP") == false)
                {
                    the_parsed = splitStrings[0].Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    // A wrong field name drops both the buffer and the fields, so parsing restarts
                    // with the next read instead of searching for a later frame start.
                    if (the_parsed.Length < 2 || the_parsed[0] != "MSGP")
                    {
                        dicParsedData.Clear();
                        rcv_data = new byte[0];
                        return;
                    }

                    dicParsedData[the_parsed[0]] = the_parsed[1];
                }

                if (dicParsedData.ContainsKey("CONTENT-TYPE") == false)
                {
                    the_parsed = splitStrings[1].Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    if (the_parsed.Length < 2 || the_parsed[0] != "CONTENT-TYPE")
                    {
                        dicParsedData.Clear();
                        rcv_data = new byte[0];
                        return;
                    }

                    dicParsedData[the_parsed[0]] = the_parsed[1];
                }

                if (dicParsedData.ContainsKey("LENGTH") == false)
                {
                    the_parsed = splitStrings[2].Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    if (the_parsed.Length < 2 || the_parsed[0] != "LENGTH")
                    {
                        dicParsedData.Clear();
                        rcv_data = new byte[0];
                        return;
                    }

                    int parsedLen;
                    // LENGTH must be a non-negative integer; anything else is dropped like a wrong
                    // field name.
                    if (!Int32.TryParse(the_parsed[1], out parsedLen) || parsedLen < 0)
                    {
                        dicParsedData.Clear();
                        rcv_data = new byte[0];
                        return;
                    }
                    dicParsedData[the_parsed[0]] = the_parsed[1];
                }
                
                // If this text runs past LENGTH, ParseContents trims it.
                dicParsedData["CONTENTS"] = splitStrings[3];
                // From here rcv_data holds only the body's bytes, so a character cut between two
                // reads is decoded once it is whole and LENGTH is compared with the bytes received.
                rcv_data = rcv_data.Skip(Encoding.UTF8.GetByteCount(rcv_str.Substring(0, rcv_str.Length - splitStrings[3].Length))).ToArray();
                ParseContents();
            }
        }
        /// <summary>
        /// Returns a new array of d1 followed by the first len bytes of d2; neither input is
        /// changed, and len must not exceed d2.Length.
        /// </summary>
        public byte[] Combine(byte[] d1, byte[] d2, int len)
        {
            byte[] combinedData = new byte[d1.Length + len];
            System.Buffer.BlockCopy(d1, 0, combinedData, 0, d1.Length);
            System.Buffer.BlockCopy(d2, 0, combinedData, d1.Length, len);

            return combinedData;
        }

        /// <summary>
        /// Checks the body in rcv_data against LENGTH. With fewer bytes, it returns and keeps
        /// CONTENTS, so the next PutData appends; with exactly LENGTH, it raises the event; with
        /// more, it cuts the body at LENGTH and parses the surplus as a new frame. Example: LENGTH
        /// 3 with rcv_data "abcMSGP..." yields CONTENTS "abc" and starts again at MSGP.
        /// </summary>
        private void ParseContents()
        {
            int cont_len;
            if (!Int32.TryParse(dicParsedData["LENGTH"], out cont_len) || cont_len < 0)
            {
                dicParsedData.Clear();
                rcv_data = new byte[0];
                return;
            }
            byte[] remain_arr = null;

            if (cont_len > rcv_data.Length)
                return;

            if (cont_len < rcv_data.Length)
            {
                byte[] parse_arr = new byte[cont_len];
                System.Buffer.BlockCopy(rcv_data, 0, parse_arr, 0, cont_len);
                dicParsedData["CONTENTS"] = Encoding.UTF8.GetString(parse_arr);

                remain_arr = new byte[rcv_data.Length - cont_len];
                Array.Copy(rcv_data, cont_len, remain_arr, 0, remain_arr.Length);
            }
            else
                rcv_data = new byte[0];

            ParsedMessage?.Invoke(dicParsedData);
            dicParsedData.Clear();

            if (remain_arr != null)
            {
                // The buffer and fields are both empty before the recursive PutData, so the
                // surplus takes the header path; several frames in one read are handled one per
                // call level.
                rcv_data = new byte[0];
                PutData(remain_arr, remain_arr.Length);
            }
        }
    }
}
