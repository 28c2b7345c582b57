using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PdfWatcher.Tests
{
    /// <summary>
    /// A small HTTP listener on 127.0.0.1 that the tests run as the API: it records each request
    /// and answers with what Reply gives for it.
    /// </summary>
    public sealed class TestApi : IDisposable
    {
        public record Request(string Path, string ApiKey, string ContentType, byte[] Body);

        private readonly HttpListener _listener = new HttpListener();

        public string BaseUrl { get; }
        public ConcurrentQueue<Request> Requests { get; } = new ConcurrentQueue<Request>();
        public Func<Request, (int Status, string ContentType, byte[] Body)> Reply { get; set; }
        public int DelayMs { get; set; }
        public int MaxInFlight { get; private set; }
        private int _inFlight;

        public TestApi()
        {
            // HttpListener can't take port 0, so a free port is asked of the system first.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var ctx = await _listener.GetContextAsync();
                    // Each request is answered on its own, so overlapping uploads can be counted.
                    _ = Task.Run(() => AnswerAsync(ctx));
                }
                catch (Exception)
                {
                    return; // stopped
                }
            }
        }

        private async Task AnswerAsync(HttpListenerContext ctx)
        {
            var inFlight = Interlocked.Increment(ref _inFlight);
            lock (Requests)
                MaxInFlight = Math.Max(MaxInFlight, inFlight);

            using var body = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(body);
            var request = new Request(ctx.Request.Url.AbsolutePath, ctx.Request.Headers["X-API-Key"],
                ctx.Request.ContentType, body.ToArray());
            Requests.Enqueue(request);
            await Task.Delay(DelayMs);

            var (status, contentType, reply) = Reply(request);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            await ctx.Response.OutputStream.WriteAsync(reply);
            Interlocked.Decrement(ref _inFlight);
            ctx.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
