/*
 * Runs the tests' local HTTP endpoint. The constructor picks a free port, starts HttpListener on
 * it and serves requests on a background task until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RfidJewellery.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that answers each path with the bytes given for it, and 404
    /// for any other path.
    /// </summary>
    internal sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestHttpServer(Dictionary<string, byte[]> routes)
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();

            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // After Dispose closes the listener, GetContextAsync throws, and returning
                    // here ends the loop.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // Unescaping makes an encoded request path such as /chart/GC%3DF match the
                    // /chart/GC=F key.
                    string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    if (routes.TryGetValue(path, out byte[] body))
                        context.Response.OutputStream.Write(body);
                    else
                        context.Response.StatusCode = 404;
                    // A route that is not found gets status 404 and an empty body.
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }

        public void Dispose() => _listener.Close();
    }
}
