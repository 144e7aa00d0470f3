// Stand-in for the stats server that ServerLogger reports the device to: an HTTP server on
// 127.0.0.1 that prints each request and answers 200. It keeps no statistics.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;

namespace StatsServer
{
    public class StatsHttpServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();

        public StatsHttpServer(int port)
        {
            m_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Each request so far: method, path and body.
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public void Dispose() => m_Listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string request = $"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath}\n{body}";
                Console.WriteLine(request);
                Requests.Enqueue(request);

                context.Response.Close();
            }
        }
    }

    public static class Program
    {
        // Arguments: [PORT (9921)]; Ctrl+C stops it.
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9921;
            using StatsHttpServer server = new StatsHttpServer(port);
            Console.WriteLine($"stats stand-in listening on http://127.0.0.1:{port}/");

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
