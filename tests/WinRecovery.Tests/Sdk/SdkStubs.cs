/*
 * Provides test doubles for the licence SDK. StubHandler answers HttpClient calls in-process with
 * a fixed status and body and records each request with its body. LocalServer runs a real loopback
 * listener for code that builds its own HttpClient. SdkData makes unique app codes and
 * Ed25519-signed tokens with throwaway keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using PELRALIX.Client.Sdk.Security;

namespace WinRecovery.Tests.Sdk
{
    /// <summary>In-process server stand-in: answers each request and keeps it with its body. Code 0 means unreachable.</summary>
    internal sealed class StubHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;
        /// <summary>
        /// Tests read this after awaiting the call under test.
        /// </summary>
        internal readonly List<(HttpRequestMessage Request, string Body)> Calls = new List<(HttpRequestMessage, string)>();

        internal StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) { _answer = answer; }

        /// <summary>
        /// Code 0 throws HttpRequestException, as if the server were unreachable. Otherwise the int
        /// is cast to a status code and the body is sent as UTF-8 JSON, with null becoming empty.
        /// </summary>
        internal StubHandler(int code, string body = "")
            : this(_ => code == 0 ? throw new HttpRequestException("sunucu yok") : new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(body ?? "", Encoding.UTF8, "application/json") })
        {
        }

        internal HttpClient Client() => new HttpClient(this);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering and is null when there is no content, which lets
            // GET tests assert that no body was sent.
            string body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            // Locked because the handler can be called from several tasks at once.
            lock (Calls) Calls.Add((request, body));
            return _answer(request);
        }
    }

    /// <summary>HttpListener on 127.0.0.1 for code that builds its own HttpClient; answers 200.</summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        internal readonly ConcurrentQueue<(string Method, string Path, string Body)> Requests = new ConcurrentQueue<(string, string, string)>();
        internal string Url { get; }

        internal LocalServer()
        {
            // Starting a TcpListener on port 0 lets the OS pick a free port. The port is read,
            // released, and then registered as the listener's prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Records the method, path with query and body of each request, then closes the
            // response with the default 200. Closing the listener in Dispose makes GetContextAsync
            // throw, and the empty catch ends the loop.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = await _listener.GetContextAsync();
                        using (var reader = new StreamReader(ctx.Request.InputStream)) Requests.Enqueue((ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, reader.ReadToEnd()));
                        ctx.Response.Close();
                    }
                }
                catch { }
            });
        }

        public void Dispose() => _listener.Close();
    }

    internal static class SdkData
    {
        /// <summary>
        /// "T" plus 32 hex digits, so records and caches keyed by app code don't collide between
        /// tests.
        /// </summary>
        internal static string NewApp() => "T" + Guid.NewGuid().ToString("N");

        /// <summary>A JWS signed with a freshly generated key, so no known key ever accepts it.</summary>
        internal static string SignedByStranger(string headerJson, string payloadJson)
        {
            // The signing input is base64url(header) "." base64url(payload), the compact JWS form,
            // and the signature is appended as a third part.
            string input = PelralixEd25519Verifier.Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson)) + "." + PelralixEd25519Verifier.Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));
            var signer = new Ed25519Signer();
            // Each call uses a new random private key whose public half is never kept.
            signer.Init(true, new Ed25519PrivateKeyParameters(new SecureRandom()));
            byte[] data = Encoding.ASCII.GetBytes(input);
            signer.BlockUpdate(data, 0, data.Length);
            return input + "." + PelralixEd25519Verifier.Base64UrlEncode(signer.GenerateSignature());
        }
    }
}
