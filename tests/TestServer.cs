/*
 * Picks a free loopback port, starts an HttpListener on it, and loops, handing each request to the
 * test's handler. The response is closed after the handler returns, so handlers only set headers
 * and write. Dispose closes the listener, and that ends the serving.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TelraVan.Tests
{
    // Serves the tests' feeds and downloads on 127.0.0.1, each request on its own task.
    public class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; }

        public TestServer(Action<HttpListenerContext> handle)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() =>
                    {
                        handle(context);
                        context.Response.Close();
                    });
                }
            });
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is released again on Stop.
        /// The tests also use such a port as an address where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The length is set for every method, so a HEAD request sees the same Content-Length as a
        /// GET but no body.
        /// </summary>
        public static void Send(HttpListenerContext context, byte[] body)
        {
            context.Response.ContentLength64 = body.Length;
            if (context.Request.HttpMethod != "HEAD")
            {
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
