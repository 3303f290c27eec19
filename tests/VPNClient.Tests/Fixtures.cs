using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VPNClient.Tests
{
    /// <summary>Tests that start cores, touch the system proxy or the saved state run one at a time.</summary>
    [CollectionDefinition("machine", DisableParallelization = true)]
    public class MachineCollection
    {
    }

    internal static class Managers
    {
        /// <summary>
        /// A SingBoxManager whose startup cleanup has finished, so that the cleanup cannot clear the
        /// proxy or the saved state of a later test.
        /// </summary>
        public static SingBoxManager New()
        {
            var manager = new SingBoxManager();
            var cleanup = (Task)typeof(SingBoxManager).GetField("_startupCleanupTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            cleanup.Wait();
            return manager;
        }
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers each request through the given handler.</summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        public LocalHttpServer(Func<HttpListenerContext, byte[]> handler)
        {
            Port = FreePort();
            _listener.Prefixes.Add($"http://*:{Port}/");
            _listener.Start();
            _thread = new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = _listener.GetContext();
                        byte[] body = handler(context);
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch
                    {
                    }
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public int Port { get; }

        public string Url(string path) => $"http://127.0.0.1:{Port}/{path}";

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch { }
        }
    }
}
