using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyleNia.RemoteLogging;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// <see cref="HttpLogTransport"/> against an <see cref="HttpListener"/> on 127.0.0.1.
    /// </summary>
    public class HttpLogTransportTests
    {
        private readonly HttpLogTransport _transport = new HttpLogTransport(" CyleNia\ttests/1.0 ", TimeSpan.FromSeconds(5));

        [Fact]
        public void Post_SendsTheBatchWithTheBearerTokenAndReadsTheAcceptedCount()
        {
            using (Listener listener = new Listener(202, "{\"accepted\":3}"))
            {
                LogSendResult result = _transport.Post(listener.Url + "data/v1/logging/batch", "tok-1", "[{\"m\":\"é\"}]");

                Assert.True(result.IsSuccess);
                Assert.Equal(202, result.StatusCode);
                Assert.Equal(3, result.Accepted);
                Assert.Null(result.Error);
                Listener.Received request = Assert.Single(listener.Requests);
                Assert.Equal("POST", request.Method);
                Assert.Equal("/data/v1/logging/batch", request.Path);
                Assert.Equal("Bearer tok-1", request.Authorization);
                Assert.Equal("CyleNia_tests/1.0", request.UserAgent);
                Assert.Equal("[{\"m\":\"é\"}]", request.Body);
            }
        }

        [Fact]
        public void Post_ReadsTheStatusAndErrorOfFailedAnswers()
        {
            using (Listener listener = new Listener(400, "{\"error\":\"entry 0 has no string message\"}"))
            {
                LogSendResult result = _transport.Post(listener.Url, "tok", "[]");
                Assert.Equal(400, result.StatusCode);
                Assert.Equal("entry 0 has no string message", result.Error);
                Assert.Equal(-1, result.Accepted);
            }
            using (Listener listener = new Listener(503, "  Service down for maintenance  "))
            {
                LogSendResult result = _transport.Post(listener.Url, "tok", "[]");
                Assert.Equal(503, result.StatusCode);
                Assert.Equal("Service down for maintenance", result.Error);
            }
            using (Listener listener = new Listener(202, "accepted, thanks"))
            {
                Assert.Equal(-1, _transport.Post(listener.Url, "tok", "[]").Accepted);
            }
        }

        [Fact]
        public void Post_DoesNotFollowARedirect()
        {
            using (Listener listener = new Listener(302, "", "/elsewhere"))
            {
                LogSendResult result = _transport.Post(listener.Url, "tok", "[]");

                Assert.Equal(302, result.StatusCode);
                Assert.False(result.IsSuccess);
                Thread.Sleep(100);
                Assert.Single(listener.Requests);
            }
        }

        [Fact]
        public void Post_RefusesUnsafeEndpointsAndReportsNetworkFailures()
        {
            Assert.True(HttpLogTransport.IsSafeEndpoint(new Uri("HTTPS://logs.example.com/")));
            Assert.True(HttpLogTransport.IsSafeEndpoint(new Uri("http://localhost:5080/")));
            Assert.True(HttpLogTransport.IsSafeEndpoint(new Uri("http://[::1]:5080/")));
            Assert.False(HttpLogTransport.IsSafeEndpoint(new Uri("http://logs.example.com/")));
            Assert.False(HttpLogTransport.IsSafeEndpoint(new Uri("ftp://localhost/")));
            Assert.False(HttpLogTransport.IsSafeEndpoint(null));

            LogSendResult refused = _transport.Post("http://logs.example.com/data/v1/logging/batch", "tok", "[]");
            Assert.True(refused.IsNetworkFailure);
            Assert.Equal("refused to send a token over an insecure connection", refused.Error);
            Assert.Equal("invalid logging address", _transport.Post("not an address", "tok", "[]").Error);

            LogSendResult closed = _transport.Post("http://127.0.0.1:" + FreePort() + "/", "tok", "[]");
            Assert.True(closed.IsNetworkFailure);
            Assert.Equal(0, closed.StatusCode);
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Answers every request on a loopback port with one fixed reply and records what came.</summary>
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly List<Received> _requests = new List<Received>();
            private readonly Task _loop;

            public Listener(int status, string body, string location = null)
            {
                Url = "http://127.0.0.1:" + FreePort() + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                _loop = Task.Run(() => Serve(status, body, location));
            }

            public string Url { get; }

            public List<Received> Requests
            {
                get { lock (_requests) return new List<Received>(_requests); }
            }

            private void Serve(int status, string body, string location)
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    HttpListenerRequest request = context.Request;
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        Received received = new Received(request.HttpMethod, request.Url.AbsolutePath,
                            request.Headers["Authorization"], request.UserAgent, reader.ReadToEnd());
                        lock (_requests) _requests.Add(received);
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    if (location != null) context.Response.RedirectLocation = location;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _loop.Wait(TimeSpan.FromSeconds(5));
            }

            /// <summary>One request as the listener saw it.</summary>
            internal sealed record Received(string Method, string Path, string Authorization, string UserAgent, string Body);
        }
    }
}
