/*
 * Speaks JSON-RPC 2.0 over a WebSocket. Create picks the WebSocket client for ws or wss URIs, and
 * ConnectAsync opens the socket and then starts one receive loop. Transaction sends a request with
 * a fresh numeric id and awaits the reply with the same id, while messages without an id are
 * treated as notifications and passed to callbacks registered by method name. The receive loop
 * handles messages one at a time in arrival order, so a callback finishes before the next message
 * is read. Dispose cancels the loop's token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonRpc
{
    internal abstract class Client : IDisposable
    {
        protected Uri m_uri;
        /// <summary>
        /// Read buffer of 65535 bytes. A longer message arrives in several reads and is joined in
        /// ReceiveAsync.
        /// </summary>
        protected byte[] m_recvBuffer;
        /// <summary>
        /// Shared by the receive loop. Disconnect and Dispose cancel it to stop that loop.
        /// </summary>
        protected CancellationTokenSource m_recvCancelationTokenSource;
        protected NetworkCredential m_credentials;
        
        /// <summary>
        /// Uri.Scheme is lower case, so WS URIs also match. Any other scheme, such as http, throws.
        /// </summary>
        public static Client Create(Uri uri, NetworkCredential credentials)
        {
            if (uri.Scheme == "ws" || uri.Scheme == "wss")
            {
                return new ClientWebSocket(uri, credentials);
            }
            throw new ArgumentException("Unrecognized scheme");
        }

        protected Client(Uri uri, NetworkCredential credentials)
        {
            m_uri = uri;
            m_credentials = credentials;
            m_recvBuffer = new byte[65535];
            m_recvCancelationTokenSource = new CancellationTokenSource();
        }

        public abstract Task ConnectAsync();
        public abstract void RegisterNotificationCallback(string methodName, Action<JToken> callback);        
        public abstract Task<JToken> Transaction(string method, JToken parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Only signals the receive loop to stop; the socket itself is not closed here.
        /// </summary>
        public void Disconnect()
        {
            m_recvCancelationTokenSource.Cancel();
        }

        public void Dispose()
        {
            Disconnect();
            m_recvCancelationTokenSource.Dispose();
        }

        /// <summary>
        /// Builds one request, for example with jsonrpc 2.0, id 3, method Search.Cancel and params
        /// holding the transactionID.
        /// </summary>
        protected static byte[] Serialize(string method, JToken parameters, ulong msgId)
        {
            JObject request = new JObject();
            request.Add(new JProperty("jsonrpc", "2.0"));
            request.Add(new JProperty("id", msgId));
            request.Add(new JProperty("method", method));
            request.Add(new JProperty("params", parameters));
            // UTF-8, the encoding of a WebSocket text message, keeps non-ASCII characters, for
            // example in rule names or URLs.
            return Encoding.UTF8.GetBytes(request.ToString());
        }
        
        protected JObject Deserialize(byte[] readBuffer, int numBytesRead)
        {
            ArraySegment<byte> frame = new ArraySegment<byte>(m_recvBuffer, 0, numBytesRead);
            return JObject.Parse(Encoding.UTF8.GetString(frame.ToArray()));
        }
    }

    internal class ClientWebSocket : Client
    {
        private readonly System.Net.WebSockets.ClientWebSocket m_webSocket;
        private ulong m_curMsgId;
        /// <summary>
        /// Pending requests by message id. Entries are removed when a reply arrives or the caller's
        /// token is cancelled.
        /// </summary>
        private readonly Dictionary<ulong, TaskCompletionSource<JToken>> m_transactions;
        /// <summary>
        /// Filled by RegisterNotificationCallback and read by the receive loop without a lock.
        /// </summary>
        private readonly Dictionary<string, Action<JToken>> m_notificationCbs;
        /// <summary>
        /// Allows one SendAsync at a time across callers.
        /// </summary>
        private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1);
        
        public ClientWebSocket(Uri uri, NetworkCredential credentials) : base(uri, credentials)
        {
            // ServicePointManager settings apply to the whole process, not just this socket.
            ServicePointManager.MaxServicePointIdleTime = int.MaxValue;
            m_webSocket = new System.Net.WebSockets.ClientWebSocket();
            m_webSocket.Options.Credentials = credentials;
            // Loaded from a file in the directory of the executing assembly. If the file is
            // missing or unreadable, the constructor throws.
            var certificate = X509Certificate.CreateFromCertFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\127.0.0.1.pfx");
            m_webSocket.Options.ClientCertificates.Add(certificate);            
            m_webSocket.Options.UseDefaultCredentials = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Accepts the server certificate only when there are no policy errors. This callback
            // is process-wide as well.
            ServicePointManager.ServerCertificateValidationCallback = ((t, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
            m_curMsgId = 0;
            m_transactions = new Dictionary<ulong, TaskCompletionSource<JToken>>();
            m_notificationCbs = new Dictionary<string, Action<JToken>>();
        }

        /// <summary>
        /// Returns the connect task only. The receive loop is started by a continuation and is not
        /// awaited, so the returned task does not wait for the loop.
        /// </summary>
        public override Task ConnectAsync()
        {
            var task = m_webSocket.ConnectAsync(m_uri, new CancellationToken());
            task.ContinueWith((t) =>
            {
                return ReceiveAsync();
            });
            return task;
        }

        public override async Task<JToken> Transaction(string method, JToken parameters, CancellationToken cancellationToken)
        {
            // IDs start at 0 and grow per request; the counter and the table are taken under one
            // lock, since calls come from several threads while the receive loop removes entries.
            ulong msgId;
            var task = new TaskCompletionSource<JToken>();
            lock (m_transactions)
            {
                msgId = m_curMsgId++;
                m_transactions.Add(msgId, task);
            }
            var msg = Client.Serialize(method, parameters, msgId);
            // If sending fails, the entry stays in m_transactions and is only failed when the
            // receive loop later stops on an error. The socket takes one send at a time.
            await m_sendLock.WaitAsync();
            try
            {
                // The caller's token can cancel the send itself as well as the wait for the reply.
                await m_webSocket.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, cancellationToken);
            }
            finally
            {
                m_sendLock.Release();
            }
            // Completes when the receive loop sees a reply with this ID, or cancelled with the
            // token, which then drops the entry.
            using (cancellationToken.Register(() => { lock (m_transactions) { if (m_transactions.Remove(msgId)) task.TrySetCanceled(); } }))
            {
                return await task.Task;
            }
        }

        /// <summary>
        /// Throws on a second registration for the same method name. There is no lock, so FSAPI
        /// registers its callbacks before any search starts.
        /// </summary>
        public override void RegisterNotificationCallback(string methodName, Action<JToken> callback)
        {
            if (m_notificationCbs.ContainsKey(methodName))
            {
                throw new InvalidOperationException("Callback already registered");
            }
            m_notificationCbs.Add(methodName, callback);
        }

        /// <summary>
        /// Runs until the token is cancelled or a receive fails. Replies complete the waiting
        /// Transaction calls; notifications run their callbacks on this loop.
        /// </summary>
        private async Task ReceiveAsync()
        {
            WebSocketReceiveResult socketResult;
            ArraySegment<byte> frame;
            do
            {
                // A new stream is used for each message, so frames of different messages are never
                // mixed.
                var fullMessage = new MemoryStream();
                try
                {
                    do
                    {
                        socketResult = await m_webSocket.ReceiveAsync(new ArraySegment<byte>(m_recvBuffer), m_recvCancelationTokenSource.Token);
                        frame = new ArraySegment<byte>(m_recvBuffer, 0, socketResult.Count);
                        // Frames are joined as bytes; the whole message is decoded as UTF-8, as in
                        // Serialize.
                        fullMessage.Write(frame.Array, frame.Offset, frame.Count);
                        if (socketResult.EndOfMessage)
                        {
                            break;
                        }
                    } while (!m_recvCancelationTokenSource.Token.IsCancellationRequested);
                }
                catch (Exception e)
                {
                    // A receive error, including the cancellation raised by Disconnect, fails
                    // every pending request with ErrorInCommandException and ends the loop. The
                    // entries are copied under the lock and failed outside it.
                    Console.WriteLine("Exception during receive " + e.ToString());
                    List<KeyValuePair<ulong, TaskCompletionSource<JToken>>> pending;
                    lock (m_transactions)
                        pending = m_transactions.ToList();
                    foreach (var tr in pending)
                    {
                        string msg = "Connection failed: " + e.ToString();
                        tr.Value.SetException(new ErrorInCommandException(msg));
                    }
                    break;
                }
                if (m_recvCancelationTokenSource.Token.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    var jsonFrame = JObject.Parse(Encoding.UTF8.GetString(fullMessage.ToArray()));
                    JToken jsonToken;
                    // A message with an id is a reply. If its id is no longer pending, for example
                    // after the caller cancelled, it is ignored.
                    if (jsonFrame.TryGetValue("id", out jsonToken))
                    {
                        var msgId = jsonToken.ToObject<ulong>();
                        TaskCompletionSource<JToken> corr;
                        lock (m_transactions)
                        {
                            if (m_transactions.TryGetValue(msgId, out corr))
                                m_transactions.Remove(msgId);
                        }
                        if (corr != null)
                        {
                            JToken error;
                            if (jsonFrame.TryGetValue("error", out error))
                            {
                                // A reply with an error fails the request with the server's code
                                // and message; otherwise the task completes with the result token.
                                string e = "Error code " + error["code"] + " message " + error["message"];
                                corr.SetException(new ErrorInCommandException(e));
                            }
                            else
                            {
                                corr.SetResult(jsonFrame["result"]);
                            }
                        }
                    }
                    else
                    {
                        // A message without an id is a notification. Exceptions thrown by its
                        // callback are caught below and logged, and the loop keeps reading.
                        string method = jsonFrame["method"].ToString();
                        JToken param = jsonFrame["params"];
                        if (m_notificationCbs.ContainsKey(method))
                        {
                            m_notificationCbs[method](param);
                        }
                        else
                        {
                            Console.WriteLine("Unknown method " + method + " params " + param);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception during message handling " + e.ToString());
                }
            } while (!m_recvCancelationTokenSource.Token.IsCancellationRequested);
        }
    }
}
