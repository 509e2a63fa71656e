// Stand-in for BestHTTP's HTTPRequest: one HTTP request, sent over System.Net.Http on a worker thread;
// its finished callback reaches the game on the engine's main thread, as BestHTTP's does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Tls;
using UnityEngine.StandIn;

namespace BestHTTP
{
    public sealed class HTTPRequest : IEnumerator
    {
        private static readonly string[] ContentHeaders =
        {
            "Content-Type", "Content-Length", "Content-Encoding", "Content-Language", "Content-Location",
            "Content-MD5", "Content-Range", "Content-Disposition", "Expires", "Last-Modified", "Allow"
        };

        private readonly Dictionary<string, List<string>> headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();
        private readonly OnRequestFinishedDelegate callback;
        private CancellationTokenSource abortSource;
        private volatile HTTPRequestStates state;
        private long downloaded;
        private long downloadLength;

        /// <summary>
        /// Internal in this stub, where BestHTTP's HTTPRequest(Uri) constructor is public. As
        /// there, the request is a keep-alive GET with no callback.
        /// </summary>
        internal HTTPRequest(Uri uri)
            : this(uri, HTTPMethods.Get, true, true, null)
        {
        }

        public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
            : this(uri, methodType, true, true, callback)
        {
        }

        public HTTPRequest(Uri uri, bool isKeepAlive, bool disableCache, OnRequestFinishedDelegate callback)
            : this(uri, HTTPMethods.Get, isKeepAlive, disableCache, callback)
        {
        }

        private HTTPRequest(Uri uri, HTTPMethods methodType, bool isKeepAlive, bool disableCache, OnRequestFinishedDelegate callback)
        {
            Uri = uri;
            MethodType = methodType;
            IsKeepAlive = isKeepAlive;
            // There is no response cache here (disableCache), so every request goes to the server.
            this.callback = callback;
            Timeout = TimeSpan.FromSeconds(60);
            ConnectTimeout = TimeSpan.FromSeconds(20);
        }

        public Uri Uri { get; private set; }

        /// <summary>
        /// Private in this stub, so only the constructor sets the method. BestHTTP's MethodType can
        /// be read and set by callers.
        /// </summary>
        private HTTPMethods MethodType { get; set; }

        public byte[] RawData { get; set; }

        public bool IsKeepAlive { get; set; }

        public bool DisableRetry { get; set; }

        /// <summary>Whatever the caller keeps with the request.</summary>
        public object Tag { get; set; }

        // System.Net.Http's sockets already send without delay (Nagle off).
        public bool TryToMinimizeTCPLatency { get; set; }

        // BestHTTP's own TLS: it is where CustomCertificateVerifyer is asked.
        public bool UseAlternateSSL { get; set; }

        public ICertificateVerifyer CustomCertificateVerifyer { get; set; }

        // System.Net.Http names the server from the Host header when one is set, else from the Uri.
        public string TLSServerNameIndication { get; set; }

        // The longest the request may take, from sending to the last byte of the answer.
        public TimeSpan Timeout { get; set; }

        // The longest the TCP/TLS connection may take to open.
        public TimeSpan ConnectTimeout { get; set; }

        public HTTPRequestStates State
        {
            get { return state; }
            private set { state = value; }
        }

        public Exception Exception { get; private set; }

        public long Downloaded
        {
            get { return Interlocked.Read(ref downloaded); }
        }

        public long DownloadLength
        {
            get { return Interlocked.Read(ref downloadLength); }
        }

        internal IEnumerable<KeyValuePair<string, List<string>>> Headers
        {
            get { return headers; }
        }

        public void SetHeader(string name, string value)
        {
            headers[name] = new List<string> { value };
        }

        public void AddHeader(string name, string value)
        {
            List<string> values;
            if (!headers.TryGetValue(name, out values))
            {
                headers[name] = values = new List<string>();
            }
            values.Add(value);
        }

        public HTTPRequest Send()
        {
            CancellationTokenSource source = new CancellationTokenSource();
            lock (sync)
            {
                abortSource = source;
                Exception = null;
                Interlocked.Exchange(ref downloaded, 0);
                Interlocked.Exchange(ref downloadLength, 0);
                State = HTTPRequestStates.Queued;
            }

            int run = Engine.Run;
            // In this stub, each Send starts its own thread-pool task at once. Nothing holds
            // requests back in a queue, unlike BestHTTP's HTTPManager, which queues requests
            // beyond its per-server connection limit.
            Task.Run(() => ProcessAsync(source, run));
            return this;
        }

        public void Abort()
        {
            lock (sync)
            {
                if (abortSource != null && State < HTTPRequestStates.Finished)
                {
                    abortSource.Cancel();
                }
            }
        }

        // Coroutine / blocking mode: the request is "running" until it has an end state.
        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return State < HTTPRequestStates.Finished;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        private async Task ProcessAsync(CancellationTokenSource source, int run)
        {
            State = HTTPRequestStates.Processing;

            HTTPResponse response = null;
            Exception error = null;
            HTTPRequestStates endState;
            // As BestHTTP: one retry of a failed GET, none of other methods.
            int retriesLeft = !DisableRetry && MethodType == HTTPMethods.Get ? 1 : 0;

            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(source.Token))
            {
                if (Timeout > TimeSpan.Zero && Timeout.TotalMilliseconds < int.MaxValue)
                {
                    timeout.CancelAfter(Timeout);
                }
                while (true)
                {
                    try
                    {
                        response = await SendOnceAsync(timeout.Token).ConfigureAwait(false);
                        endState = HTTPRequestStates.Finished;
                        break;
                    }
                    catch (Exception) when (source.IsCancellationRequested)
                    {
                        endState = HTTPRequestStates.Aborted;
                        break;
                    }
                    catch (Exception) when (timeout.IsCancellationRequested)
                    {
                        endState = HTTPRequestStates.TimedOut;
                        break;
                    }
                    catch (OperationCanceledException e)
                    {
                        // Neither aborted nor out of time: the connection did not open within ConnectTimeout.
                        endState = HTTPRequestStates.ConnectionTimedOut;
                        error = e;
                        break;
                    }
                    catch (Exception e)
                    {
                        if (retriesLeft-- > 0)
                        {
                            continue;
                        }
                        endState = HTTPRequestStates.Error;
                        error = FindCause(e);
                        break;
                    }
                }
            }

            lock (sync)
            {
                if (abortSource != source)
                {
                    // Sent again meanwhile: the newer sending reports.
                    return;
                }
                Exception = error;
                State = endState;
            }

            // An answer to a run that has ended (Engine.Reset) reaches nobody.
            Engine.Post(() =>
            {
                if (callback != null)
                {
                    callback(this, response);
                }
            }, run);
        }

        private async Task<HTTPResponse> SendOnceAsync(CancellationToken token)
        {
            using (HttpRequestMessage message = CreateMessage())
            {
                HttpClient client = Clients.Get(this);
                using (HttpResponseMessage answer = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    Interlocked.Exchange(ref downloadLength, answer.Content.Headers.ContentLength ?? 0);

                    MemoryStream body = new MemoryStream();
                    using (Stream stream = await answer.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        byte[] buffer = new byte[16 * 1024];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            body.Write(buffer, 0, read);
                            Interlocked.Add(ref downloaded, read);
                        }
                    }

                    Dictionary<string, List<string>> responseHeaders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, IEnumerable<string>> header in answer.Headers)
                    {
                        responseHeaders[header.Key] = new List<string>(header.Value);
                    }
                    foreach (KeyValuePair<string, IEnumerable<string>> header in answer.Content.Headers)
                    {
                        responseHeaders[header.Key] = new List<string>(header.Value);
                    }

                    return new HTTPResponse((int)answer.StatusCode, answer.ReasonPhrase, responseHeaders, body.ToArray());
                }
            }
        }

        private HttpRequestMessage CreateMessage()
        {
            HttpRequestMessage message = new HttpRequestMessage(ToHttpMethod(MethodType), Uri);
            if (RawData != null)
            {
                message.Content = new ByteArrayContent(RawData);
            }
            if (!IsKeepAlive)
            {
                message.Headers.ConnectionClose = true;
            }

            foreach (KeyValuePair<string, List<string>> header in headers)
            {
                List<string> values = header.Value.FindAll(value => value != null);
                if (values.Count == 0)
                {
                    continue;
                }

                if (string.Equals(header.Key, "Host", StringComparison.OrdinalIgnoreCase))
                {
                    if (values[0].Length > 0)
                    {
                        message.Headers.Host = values[0];
                    }
                }
                else if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    long length;
                    if (message.Content != null && long.TryParse(values[0], out length))
                    {
                        message.Content.Headers.ContentLength = length;
                    }
                }
                else if (Array.Exists(ContentHeaders, name => string.Equals(name, header.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    if (message.Content != null)
                    {
                        message.Content.Headers.Remove(header.Key);
                        message.Content.Headers.TryAddWithoutValidation(header.Key, values);
                    }
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(header.Key, values);
                }
            }

            return message;
        }

        private static HttpMethod ToHttpMethod(HTTPMethods method)
        {
            switch (method)
            {
                case HTTPMethods.Get: return HttpMethod.Get;
                case HTTPMethods.Head: return HttpMethod.Head;
                case HTTPMethods.Post: return HttpMethod.Post;
                case HTTPMethods.Put: return HttpMethod.Put;
                case HTTPMethods.Delete: return HttpMethod.Delete;
                case HTTPMethods.Patch: return new HttpMethod("PATCH");
                default: return new HttpMethod("MERGE");
            }
        }

        // BestHTTP reports a failed connection with the socket's own exception; System.Net.Http wraps it.
        internal static Exception FindCause(Exception e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is SocketException)
                {
                    return inner;
                }
                AggregateException aggregate = inner as AggregateException;
                if (aggregate != null && aggregate.InnerExceptions.Count == 1)
                {
                    Exception found = FindCause(aggregate.InnerExceptions[0]);
                    if (found is SocketException)
                    {
                        return found;
                    }
                }
            }
            return e;
        }

        // Asks the request's certificate verifier about the server's chain (leaf first), as BestHTTP's own
        // TLS does; without one the system's check decides.
        internal static bool VerifyCertificate(Uri uri, ICertificateVerifyer verifier, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (verifier == null)
            {
                return errors == SslPolicyErrors.None;
            }

            List<X509CertificateStructure> certs = new List<X509CertificateStructure>();
            if (chain != null && chain.ChainElements.Count > 0)
            {
                foreach (X509ChainElement element in chain.ChainElements)
                {
                    certs.Add(X509CertificateStructure.GetInstance(element.Certificate.RawData));
                }
            }
            else if (certificate != null)
            {
                certs.Add(X509CertificateStructure.GetInstance(certificate.GetRawCertData()));
            }

            try
            {
                return verifier.IsValid(uri, certs.ToArray());
            }
            catch (Exception)
            {
                return false;
            }
        }

        // One HttpClient per server, connect time-out and certificate verifier, so connections are kept alive
        // and reused between requests as BestHTTP's connection pool does.
        private static class Clients
        {
            private static readonly Dictionary<string, HttpClient> clients = new Dictionary<string, HttpClient>();
            private static readonly List<ICertificateVerifyer> verifiers = new List<ICertificateVerifyer>();

            public static HttpClient Get(HTTPRequest request)
            {
                ICertificateVerifyer verifier = request.UseAlternateSSL ? request.CustomCertificateVerifyer : null;
                Uri server = new Uri(request.Uri.GetLeftPart(UriPartial.Authority));
                lock (clients)
                {
                    int verifierIndex = verifier == null ? -1 : verifiers.IndexOf(verifier);
                    if (verifier != null && verifierIndex < 0)
                    {
                        verifiers.Add(verifier);
                        verifierIndex = verifiers.Count - 1;
                    }

                    string key = server + "|" + request.ConnectTimeout.Ticks + "|" + verifierIndex;
                    HttpClient client;
                    if (!clients.TryGetValue(key, out client))
                    {
                        client = new HttpClient(CreateHandler(server, request.ConnectTimeout, verifier));
                        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                        clients[key] = client;
                    }
                    return client;
                }
            }

            private static HttpMessageHandler CreateHandler(Uri server, TimeSpan connectTimeout, ICertificateVerifyer verifier)
            {
                RemoteCertificateValidationCallback validate =
                    (sender, certificate, chain, errors) => VerifyCertificate(server, verifier, certificate, chain, errors);

                // The runtime's SocketsHttpHandler knows a connect time-out; netstandard2.0 does not name it.
                Type socketsHandler = typeof(HttpClient).Assembly.GetType("System.Net.Http.SocketsHttpHandler");
                if (socketsHandler != null)
                {
                    HttpMessageHandler handler = (HttpMessageHandler)Activator.CreateInstance(socketsHandler);
                    socketsHandler.GetProperty("ConnectTimeout").SetValue(handler, connectTimeout);
                    object sslOptions = socketsHandler.GetProperty("SslOptions").GetValue(handler);
                    sslOptions.GetType().GetProperty("RemoteCertificateValidationCallback").SetValue(sslOptions, validate);
                    return handler;
                }

                HttpClientHandler fallback = new HttpClientHandler();
                fallback.ServerCertificateCustomValidationCallback =
                    (message, certificate, chain, errors) => VerifyCertificate(server, verifier, certificate, chain, errors);
                return fallback;
            }
        }
    }
}
