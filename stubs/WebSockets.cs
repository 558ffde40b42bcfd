// Stand-in for the WebSocket library (namespaces WebSockets, WebSockets.Common, WebSockets.Events,
// WebSockets.Server, WebSockets.Server.WebSocket, WebSockets.Client): only what the program calls.
// RFC 6455 text frames over TCP, wrapped in TLS (SslStream) when the server is given a certificate.
// The client does not check the server's certificate.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebSockets.Common;
using WebSockets.Events;

namespace WebSockets
{
    /// <summary>One accepted connection: answers it until it closes.</summary>
    public interface IService : IDisposable
    {
        void Respond();
    }

    internal static class Frames
    {
        public const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        public static string ReadHttpHeader(Stream stream)
        {
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException("Connection closed before the HTTP header ended");
                }
                header.Append((char)b);
            }
            return header.ToString();
        }

        private static byte[] ReadExactly(Stream stream, long count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, (int)(count - read));
                if (n <= 0)
                {
                    throw new EndOfStreamException("Connection closed inside a frame");
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>Reads one frame; a masked payload is unmasked.</summary>
        public static WebSocketOpCode Read(Stream stream, out bool fin, out byte[] payload)
        {
            byte[] head = ReadExactly(stream, 2);
            fin = (head[0] & 0x80) != 0;
            var opCode = (WebSocketOpCode)(head[0] & 0x0F);
            bool masked = (head[1] & 0x80) != 0;
            long length = head[1] & 0x7F;
            if (length == 126)
            {
                byte[] ext = ReadExactly(stream, 2);
                length = (ext[0] << 8) | ext[1];
            }
            else if (length == 127)
            {
                byte[] ext = ReadExactly(stream, 8);
                length = 0;
                for (int i = 0; i < 8; i++)
                {
                    length = (length << 8) | ext[i];
                }
            }
            byte[] mask = masked ? ReadExactly(stream, 4) : null;
            payload = ReadExactly(stream, length);
            for (int i = 0; masked && i < payload.Length; i++)
            {
                payload[i] ^= mask[i % 4];
            }
            return opCode;
        }

        /// <summary>Writes one whole frame; clients mask theirs.</summary>
        public static void Write(Stream stream, WebSocketOpCode opCode, byte[] payload, bool mask)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | (int)opCode));
            byte maskBit = (byte)(mask ? 0x80 : 0);
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)(maskBit | payload.Length));
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte((byte)(maskBit | 126));
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte((byte)(maskBit | 127));
                for (int i = 7; i >= 0; i--)
                {
                    frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
                }
            }
            byte[] data = (byte[])payload.Clone();
            if (mask)
            {
                byte[] key = new byte[4];
                new Random().NextBytes(key);
                frame.Write(key, 0, 4);
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] ^= key[i % 4];
                }
            }
            frame.Write(data, 0, data.Length);
            lock (stream)
            {
                frame.WriteTo(stream);
                stream.Flush();
            }
        }

        /// <summary>Reads frames until a close frame: pings are answered, text frames (whole messages) handed on.</summary>
        public static void ReadUntilClosed(Stream stream, bool mask, Action<string> onText)
        {
            var message = new MemoryStream();
            while (true)
            {
                WebSocketOpCode opCode = Read(stream, out bool fin, out byte[] payload);
                switch (opCode)
                {
                    case WebSocketOpCode.ConnectionClose:
                        Write(stream, WebSocketOpCode.ConnectionClose, payload, mask);
                        return;
                    case WebSocketOpCode.Ping:
                        Write(stream, WebSocketOpCode.Pong, payload, mask);
                        break;
                    case WebSocketOpCode.TextFrame:
                    case WebSocketOpCode.ContinuationFrame:
                        message.Write(payload, 0, payload.Length);
                        if (fin)
                        {
                            string text = Encoding.UTF8.GetString(message.ToArray());
                            message.SetLength(0);
                            onText(text);
                        }
                        break;
                }
            }
        }

        public static string AcceptKey(string key)
        {
            using (var sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + Guid)));
            }
        }
    }
}

namespace WebSockets.Common
{
    public enum WebSocketOpCode
    {
        ContinuationFrame = 0,
        TextFrame = 1,
        BinaryFrame = 2,
        ConnectionClose = 8,
        Ping = 9,
        Pong = 10
    }

    /// <summary>Makes the service that answers a connection, given its stream, client and HTTP request header.</summary>
    public interface IServiceFactory
    {
        IService CreateInstance(Stream stream, TcpClient tcpClient, string header);
    }
}

namespace WebSockets.Events
{
    public class TextFrameEventArgs : EventArgs
    {
        public TextFrameEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}

namespace WebSockets.Server
{
    public class WebServer : IDisposable
    {
        private readonly IServiceFactory serviceFactory;
        private TcpListener listener;
        private X509Certificate2 sslCertificate;

        public WebServer(IServiceFactory serviceFactory)
        {
            this.serviceFactory = serviceFactory;
        }

        public void Listen(int port)
        {
            Listen(port, null);
        }

        public void Listen(int port, X509Certificate2 sslCertificate)
        {
            this.sslCertificate = sslCertificate;
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    if (sslCertificate != null)
                    {
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(sslCertificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    string header = Frames.ReadHttpHeader(stream);
                    using (IService service = serviceFactory.CreateInstance(stream, client, header))
                    {
                        service.Respond();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("WebServer: connection ended: " + ex.Message);
            }
        }

        public void Dispose()
        {
            listener?.Stop();
        }
    }
}

namespace WebSockets.Server.WebSocket
{
    public class WebSocketService : IService
    {
        private readonly Stream stream;
        private readonly TcpClient tcpClient;
        private readonly string header;

        public WebSocketService(Stream stream, TcpClient tcpClient, string header, bool noDelay)
        {
            this.stream = stream;
            this.tcpClient = tcpClient;
            this.header = header;
            tcpClient.NoDelay = noDelay;
        }

        public void Respond()
        {
            Match key = Regex.Match(header, "Sec-WebSocket-Key:(.*)");
            if (!key.Success)
            {
                byte[] badRequest = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
                stream.Write(badRequest, 0, badRequest.Length);
                return;
            }
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
                + Frames.AcceptKey(key.Groups[1].Value) + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            Frames.ReadUntilClosed(stream, false, OnTextFrame);
        }

        protected virtual void OnTextFrame(string text) { }

        public void Send(string text)
        {
            Frames.Write(stream, WebSocketOpCode.TextFrame, Encoding.UTF8.GetBytes(text), false);
        }

        public virtual void Dispose()
        {
            stream.Dispose();
        }
    }
}

namespace WebSockets.Client
{
    public class WebSocketClient : IDisposable
    {
        private readonly bool noDelay;
        private TcpClient tcpClient;
        private Stream stream;
        private bool disposed;

        public WebSocketClient(bool noDelay)
        {
            this.noDelay = noDelay;
        }

        public event EventHandler ConnectionOpened;

        public event EventHandler<TextFrameEventArgs> TextFrame;

        /// <summary>Connects (ws or wss), then reads frames until the connection is closed or disposed.</summary>
        public void OpenBlocking(Uri uri)
        {
            tcpClient = new TcpClient { NoDelay = noDelay };
            tcpClient.Connect(uri.Host, uri.Port);
            stream = tcpClient.GetStream();
            if (uri.Scheme == "wss")
            {
                var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                ssl.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, false);
                stream = ssl;
            }
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            byte[] request = Encoding.ASCII.GetBytes("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority
                + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
            stream.Write(request, 0, request.Length);
            string response = Frames.ReadHttpHeader(stream);
            if (!response.StartsWith("HTTP/1.1 101") || !response.Contains(Frames.AcceptKey(key)))
            {
                throw new WebException("WebSocket handshake refused: " + response);
            }
            ConnectionOpened?.Invoke(this, EventArgs.Empty);
            try
            {
                Frames.ReadUntilClosed(stream, true, text => TextFrame?.Invoke(this, new TextFrameEventArgs(text)));
            }
            catch (Exception) when (disposed)
            {
                // disposed while reading
            }
        }

        public void Send(WebSocketOpCode opCode, byte[] payload)
        {
            Frames.Write(stream, opCode, payload, true);
        }

        public virtual void Dispose()
        {
            disposed = true;
            try
            {
                Frames.Write(stream, WebSocketOpCode.ConnectionClose, new byte[0], true);
            }
            catch (Exception)
            {
                // the connection is already gone
            }
            tcpClient?.Close();
        }
    }
}
