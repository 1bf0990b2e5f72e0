/*
 * A small WebSocket server on loopback. Start binds a port, and the constructor launches
 * AcceptLoop. Each accepted client runs Serve on its own task: Serve reads the HTTP upgrade,
 * answers 101 with the hashed key, wraps the stream as a server WebSocket, registers a Peer,
 * starts that peer's SendLoop and then stays in ReceiveLoop until the page leaves. Complete text
 * messages go into _inbound for the main thread to drain with TryReceive. Broadcast snapshots
 * _peers under its lock and puts the message in each peer's Outbox channel. Dispose cancels _stop,
 * which ends every loop, stops the listener and closes all peers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Zalritor.UI
{
    /// <summary>
    /// Loopback WebSocket server the UI page connects to (ws://127.0.0.1:Port). Text messages from
    /// any page are queued for the main thread; Broadcast sends one text message to every open
    /// page, in call order per page. All socket work runs on pool threads.
    /// </summary>
    public sealed class EditorUiWsRelay : IDisposable
    {
        /// <summary>
        /// The fixed GUID from the WebSocket protocol, appended to the client's key before SHA-1
        /// hashing to form Sec-WebSocket-Accept.
        /// </summary>
        private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// When 16384 bytes arrive without a blank line, reading stops and the partial request is
        /// parsed as it stands.
        /// </summary>
        private const int MaxHandshakeBytes = 16384;

        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly ConcurrentQueue<string> _inbound = new ConcurrentQueue<string>();
        /// <summary>
        /// Guarded by locking the list itself. Serve adds and removes entries, and Broadcast and
        /// Dispose copy it.
        /// </summary>
        private readonly List<Peer> _peers = new List<Peer>();
        /// <summary>
        /// Only rises, via Interlocked.Increment, and is read with Volatile.Read.
        /// </summary>
        private int _connectionsOpened;

        /// <summary>The bound loopback port.</summary>
        public int Port { get; }

        /// <summary>Pages that completed the handshake so far; rises by one per connection.</summary>
        public int ConnectionsOpened => Volatile.Read(ref _connectionsOpened);

        private EditorUiWsRelay(TcpListener listener)
        {
            _listener = listener;
            // Port 0 was requested, so the real port is known only after the listener has started.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The accept loop is fire-and-forget, so Start returns right away.
            Task.Run(AcceptLoop);
        }

        /// <summary>Binds a free loopback port; null when no socket can be bound.</summary>
        public static EditorUiWsRelay Start()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                return new EditorUiWsRelay(listener);
            }
            catch (SocketException)
            {
                // Only a SocketException yields null. Any other exception propagates to the
                // caller.
                return null;
            }
        }

        public bool TryReceive(out string message)
        {
            // Doesn't block: it returns false when no message is queued, so the caller can poll it
            // once per frame.
            return _inbound.TryDequeue(out message);
        }

        public void Broadcast(string text)
        {
            Peer[] peers;
            // The snapshot lets writes happen outside the lock. A page that registers after the
            // snapshot misses this message.
            lock (_peers) { peers = _peers.ToArray(); }
            // The outbox is unbounded, so TryWrite fails only after Close has completed the
            // writer; that message is then dropped.
            foreach (var peer in peers) { peer.Outbox.Writer.TryWrite(text); }
        }

        public void Dispose()
        {
            // A repeated Dispose returns here.
            if (_stop.IsCancellationRequested) { return; }
            _stop.Cancel();
            try { _listener.Stop(); } catch (SocketException) { }
            Peer[] peers;
            // After Clear, Serve's finally may still close the same peer. Close uses TryComplete,
            // a caught Abort and Dispose, so calling it twice does no harm.
            lock (_peers) { peers = _peers.ToArray(); _peers.Clear(); }
            foreach (var peer in peers) { peer.Close(); }
        }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // Each failure while stopping ends the loop. Other SocketExceptions only skip
                    // that one accept, and any other exception ends the task.
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                // Each client is served on its own task, so a slow handshake never holds up the
                // next accept.
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            Peer peer = null;
            try
            {
                var stream = client.GetStream();
                var key = ReadHandshakeKey(stream);
                if (key == null)
                {
                    // A request that isn't a GET with a Sec-WebSocket-Key gets a 400, and the
                    // finally block disposes the client.
                    var refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(refusal, 0, refusal.Length);
                    return;
                }
                string accept;
                using (var sha1 = SHA1.Create())
                {
                    // Sec-WebSocket-Accept is base64(SHA-1(key + HandshakeGuid)), the value the
                    // browser checks before opening the socket.
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
                }
                var response = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                stream.Write(response, 0, response.Length);

                // true marks the server side; there is no subprotocol, and a keep-alive goes out
                // every 30 seconds.
                var socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                peer = new Peer(client, socket);
                lock (_peers)
                {
                    // Checking inside the lock means a peer can't be added after Dispose has
                    // cleared the list. Returning here still reaches the finally block, which
                    // closes it.
                    if (_stop.IsCancellationRequested) { return; }
                    _peers.Add(peer);
                }
                // Counts only pages that finished the handshake and were registered.
                Interlocked.Increment(ref _connectionsOpened);
                // Sending runs on its own task, so Broadcast never waits on this page's receive
                // loop.
                _ = Task.Run(() => peer.SendLoop(_stop.Token));
                await ReceiveLoop(socket).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A page that drops or sends garbage just loses its connection.
            }
            finally
            {
                // A null peer means the handshake failed or Dispose was already running, so only
                // the TcpClient is disposed.
                if (peer != null)
                {
                    lock (_peers) { _peers.Remove(peer); }
                    peer.Close();
                }
                else
                {
                    client.Dispose();
                }
            }
        }

        private async Task ReceiveLoop(WebSocket socket)
        {
            // A message may come in several reads and frames and is put together in message. A
            // 20000-byte text arrives as 8192 + 8192 + 3616, and only the last read has
            // EndOfMessage set.
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token).ConfigureAwait(false);
                // A close frame just ends the loop, and the finally block in Serve closes the
                // connection.
                if (result.MessageType == WebSocketMessageType.Close) { return; }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) { continue; }
                // Binary messages are assembled and then discarded.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer avoids a copy, and message.Length bounds the bytes decoded, since
                    // the buffer can be larger.
                    _inbound.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                }
                // Resets the buffer for the next message and keeps its capacity.
                message.SetLength(0);
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request up to its blank line and returns Sec-WebSocket-Key, or
        /// null when the request is not a WebSocket upgrade.
        /// </summary>
        private static string ReadHandshakeKey(NetworkStream stream)
        {
            var bytes = new List<byte>();
            // Byte by byte, so nothing after the request's blank line is consumed.
            while (bytes.Count < MaxHandshakeBytes)
            {
                // Reading one byte at a time leaves every frame after the handshake in the stream
                // for the WebSocket.
                var b = stream.ReadByte();
                if (b < 0) { return null; }
                bytes.Add((byte)b);
                var n = bytes.Count;
                // Stops right after the first \r\n\r\n, the end of the HTTP headers.
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n') { break; }
            }
            var lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The request line must start with "GET ".
            if (lines.Length == 0 || !lines[0].StartsWith("GET ", StringComparison.Ordinal)) { return null; }
            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                // Lines with no colon, or one at the start, are skipped, including the blank lines
                // at the end.
                if (colon <= 0) { continue; }
                // Header names are matched ignoring case. The first Sec-WebSocket-Key line
                // decides, and an empty value counts as absent.
                if (string.Equals(line.Substring(0, colon).Trim(), "Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                {
                    var key = line.Substring(colon + 1).Trim();
                    return key.Length > 0 ? key : null;
                }
            }
            return null;
        }

        private sealed class Peer
        {
            private readonly TcpClient _client;
            private readonly WebSocket _socket;

            /// <summary>
            /// SingleReader holds because only SendLoop reads from Outbox. Any thread may write to
            /// it through Broadcast.
            /// </summary>
            public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

            public Peer(TcpClient client, WebSocket socket)
            {
                _client = client;
                _socket = socket;
            }

            public async Task SendLoop(CancellationToken stop)
            {
                try
                {
                    // WaitToReadAsync returns false once Close has completed the writer and the
                    // queue is empty. Cancelling stop throws, which the catch below absorbs.
                    while (await Outbox.Reader.WaitToReadAsync(stop).ConfigureAwait(false))
                    {
                        while (Outbox.Reader.TryRead(out var text))
                        {
                            // Once the socket is no longer open, the loop ends and queued messages
                            // stay unsent.
                            if (_socket.State != WebSocketState.Open) { return; }
                            var data = Encoding.UTF8.GetBytes(text);
                            await _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, stop).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception)
                {
                    // The receive side notices the broken connection and removes the peer.
                }
            }

            public void Close()
            {
                // Completes the outbox first, so SendLoop ends instead of waiting, then aborts the
                // socket and disposes the TCP client.
                Outbox.Writer.TryComplete();
                try { _socket.Abort(); } catch (Exception) { }
                _client.Dispose();
            }
        }
    }
}
