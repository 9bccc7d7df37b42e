/*
 * Runs a minimal HTTP file server for tests on 127.0.0.1. The constructor picks a free port,
 * starts an HttpListener on it and leaves a background loop answering requests from the Files
 * dictionary. Tests may add or remove files at any time, because the map is concurrent and is read
 * on every request. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DeploymentCommon.Tests
{
    /// <summary>
    /// Serves the files it is given on the loopback address; any other path answers 404.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        public LoopbackServer()
        {
            // A TcpListener bound to port 0 lets the OS choose a free port; it is stopped at once
            // so the HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            mListener.Prefixes.Add(BaseUrl);
            mListener.Start();
            // Not awaited: the loop keeps running for the server's lifetime.
            Task.Run(Serve);
        }

        public string BaseUrl { get; private set; }
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Requests are handled one at a time; closing the listener in Dispose makes
                    // this call throw, and the loop exits.
                    context = await mListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                byte[] body;
                // The key is the URL path without its leading slash, e.g. "/parts/bundle.7z.000"
                // looks up "parts/bundle.7z.000".
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body))
                {
                    context.Response.ContentLength64 = body.Length;
                    // HEAD gets the Content-Length header but no body.
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing sends the response, with an empty body for a 404.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
