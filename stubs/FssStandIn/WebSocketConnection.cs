// Part of the stand-in for the forensic search server: the server side of a WebSocket (RFC 6455) over a TCP
// connection, text messages only. Mono's HttpListener does not accept WebSocket requests, so this does it by hand.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FssStandIn
{
    public class WebSocketConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly object _sendLock = new object();

        public WebSocketConnection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        /// <summary>Reads the HTTP upgrade request and answers it.</summary>
        public void Handshake()
        {
            string key = null;
            string line;
            while ((line = ReadLine()) != "")
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(line.IndexOf(':') + 1).Trim();
            }
            if (key == null)
                throw new IOException("Not a WebSocket request");
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            _stream.Write(response, 0, response.Length);
        }

        /// <summary>Returns the next text message, or null when the peer closes the connection.</summary>
        public string Receive()
        {
            var message = new MemoryStream();
            while (true)
            {
                byte[] head;
                try
                {
                    head = ReadExactly(2);
                }
                catch (Exception)
                {
                    return null;
                }
                int opcode = head[0] & 0x0f;
                long length = head[1] & 0x7f;
                if (length >= 126)
                {
                    byte[] extended = ReadExactly(length == 126 ? 2 : 8);
                    length = 0;
                    foreach (byte b in extended)
                        length = (length << 8) | b;
                }
                byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
                byte[] payload = ReadExactly((int)length);
                for (int i = 0; mask != null && i < payload.Length; i++)
                    payload[i] ^= mask[i % 4];

                if (opcode == 8)
                {
                    // The close reply carries no status code, and the TCP connection stays open
                    // until Dispose closes it; RFC 6455 allows a close frame with an empty body.
                    Send(8, new byte[0]);
                    return null;
                }
                if (opcode == 9)
                {
                    Send(10, payload);
                    continue;
                }
                if (opcode == 10)
                    continue;
                message.Write(payload, 0, payload.Length);
                if ((head[0] & 0x80) != 0)
                    return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        /// <summary>Sends one text message in a single frame; safe to call from several threads.</summary>
        public void Send(string text)
        {
            Send(1, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Every frame this sends has the FIN bit set and no mask, so a message always goes out
        /// whole in one frame; RFC 6455 forbids a server to mask the frames it sends.
        /// </summary>
        private void Send(int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.WriteByte((byte)((long)payload.Length >> shift));
            }
            frame.Write(payload, 0, payload.Length);
            lock (_sendLock)
            {
                _stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            int c;
            while ((c = _stream.ReadByte()) >= 0 && c != '\n')
            {
                if (c != '\r')
                    line.Append((char)c);
            }
            return line.ToString();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
