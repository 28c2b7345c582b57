/*
 * Runs PdfWatcherWorker end to end. Each test saves settings pointing at fresh watched and output
 * folders and at a TestApi, starts the worker, and polls for files or log lines. It then stops the
 * worker and checks the recorded requests, the files on disk, the log and the console. By default
 * the reply echoes the upload with "%fiscal" appended, so each output shows which input it came
 * from.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared;
using Xunit;

namespace PdfWatcher.Tests
{
    /// <summary>
    /// Runs PdfWatcherWorker as the host does, with AppConfig pointed at temporary folders and at
    /// a TestApi as the fiscalisation API.
    /// </summary>
    [Collection("AppConfig")]
    public sealed class PdfWatcherWorkerTests : IDisposable
    {
        /// <summary>
        /// A distinctive string, so the console check can prove that the token is never printed.
        /// </summary>
        private const string Token = "worker-test-token-123";
        private readonly TestApi _api = new TestApi();
        private readonly string _watched = Directory.CreateTempSubdirectory().FullName;
        private readonly string _output = Directory.CreateTempSubdirectory().FullName;
        private readonly PdfWatcherWorker _worker = new PdfWatcherWorker();

        public PdfWatcherWorkerTests()
        {
            // The reply is the upload with a mark, so each output shows which input it came from.
            _api.Reply = r => (200, "application/pdf", r.Body.Concat(Encoding.ASCII.GetBytes("%fiscal")).ToArray());
        }

        /// <summary>
        /// The log sits in the watched folder. A missing file reads as empty, so WaitUntil
        /// conditions can poll before the worker has written anything.
        /// </summary>
        private string LogText => File.Exists(Path.Combine(_watched, "api_responses.log"))
            ? File.ReadAllText(Path.Combine(_watched, "api_responses.log")) : "";

        /// <summary>
        /// Each body starts with a real PDF header followed by a label, so uploads can be told
        /// apart in Requests.
        /// </summary>
        private static byte[] Pdf(string text) => Encoding.ASCII.GetBytes("%PDF-1.4 " + text);

        /// <summary>
        /// Polls every 100 ms and fails the test after 30 seconds instead of letting it hang.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Settings are saved before the worker starts, and each call rewrites the shared
        /// machine-wide config.
        /// </summary>
        private async Task StartAsync(string token)
        {
            AppConfig.SaveSettings(_api.BaseUrl, _watched, _output, token);
            await _worker.StartAsync(CancellationToken.None);
        }

        [Fact]
        public async Task ProcessesStartupAndDroppedPdfs_SkipsFiscalisedNames()
        {
            var console = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured so that the printed lines can be checked. The finally
            // block restores it even if a wait times out.
            Console.SetOut(console);
            try
            {
                // early.pdf exists before the worker starts, so this checks that files already
                // present are processed, not only new ones.
                File.WriteAllBytes(Path.Combine(_watched, "early.pdf"), Pdf("early"));
                await StartAsync(Token);
                WaitUntil(() => File.Exists(Path.Combine(_watched, "processed", "early.pdf")) &&
                                File.Exists(Path.Combine(_output, "fiscalised_early.pdf")));

                // A name that already has the output prefix must be left in place and not
                // uploaded. That is why exactly two requests are expected.
                File.WriteAllBytes(Path.Combine(_watched, "fiscalised_x.pdf"), Pdf("x"));
                File.WriteAllBytes(Path.Combine(_watched, "late.pdf"), Pdf("late"));
                WaitUntil(() => File.Exists(Path.Combine(_watched, "processed", "late.pdf")) &&
                                File.Exists(Path.Combine(_output, "fiscalised_late.pdf")));
                await _worker.StopAsync(CancellationToken.None);
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Equal(2, _api.Requests.Count);
            foreach (var request in _api.Requests)
            {
                // The worker posts to the path with a trailing slash.
                Assert.Equal("/receipts/pdf/process/", request.Path);
                Assert.Equal(Token, request.ApiKey);
                Assert.Equal("application/pdf", request.ContentType);
            }
            Assert.Equal(Pdf("early"), _api.Requests.First().Body);
            Assert.Equal(Pdf("late"), _api.Requests.Last().Body);
            Assert.Equal(Pdf("late").Concat(Encoding.ASCII.GetBytes("%fiscal")),
                File.ReadAllBytes(Path.Combine(_output, "fiscalised_late.pdf")));
            Assert.True(File.Exists(Path.Combine(_watched, "fiscalised_x.pdf")));
            // Splitting on the text gives n+1 parts for n matches, so 2 means exactly two
            // successful responses were logged.
            Assert.Equal(2, LogText.Split("Status=200 OK").Length - 1);

            var printed = console.ToString();
            Assert.Contains("Watch Folder:   " + _watched, printed);
            // The mask is a fixed eight asterisks, followed directly by the newline, even though
            // the token has 21 characters.
            Assert.Contains("Token (masked): ********" + Environment.NewLine, printed);
            Assert.DoesNotContain(Token, printed);
            Assert.Contains("✔ Fiscalised file saved: " + Path.Combine(_output, "fiscalised_late.pdf"), printed);
        }

        [Fact]
        public async Task RefusedUploadGoesToError_NonPdfReplyLogsContentType()
        {
            File.WriteAllBytes(Path.Combine(_watched, "refused.pdf"), Pdf("refused"));
            File.WriteAllBytes(Path.Combine(_watched, "text.pdf"), Pdf("text"));
            // The reply is chosen from the body: the "refused" upload gets a 422, and the other
            // gets a 200 with a non-PDF content type.
            _api.Reply = r => Encoding.ASCII.GetString(r.Body).Contains("refused")
                ? (422, "text/plain", Encoding.ASCII.GetBytes("bad receipt"))
                : (200, "text/plain", Encoding.ASCII.GetBytes("not a pdf"));

            await StartAsync(Token);
            WaitUntil(() => LogText.Contains("EXCEPTION refused.pdf") && LogText.Contains("EXCEPTION text.pdf"));
            await _worker.StopAsync(CancellationToken.None);

            // A rejected status sends the input to error. A 200 reply that is not a PDF still
            // moves the input to processed, but no output file is written.
            Assert.True(File.Exists(Path.Combine(_watched, "error", "refused.pdf")));
            Assert.Contains("Status=422", LogText);
            Assert.Contains("Unexpected content-type: text/plain", LogText);
            Assert.True(File.Exists(Path.Combine(_watched, "processed", "text.pdf")));
            Assert.Empty(Directory.GetFiles(_output));
        }

        [Fact]
        public async Task UploadsAtMostFourAtATime()
        {
            for (var i = 0; i < 6; i++)
                File.WriteAllBytes(Path.Combine(_watched, $"r{i}.pdf"), Pdf("r" + i));
            // Long replies, so uploads that start half a second apart would overlap five deep
            // without the limit.
            _api.DelayMs = 3000;

            await StartAsync(Token);
            WaitUntil(() => Directory.GetFiles(_output).Length == 6);
            await _worker.StopAsync(CancellationToken.None);

            // MaxInFlight is the highest number of requests being answered at the same moment. The
            // lower bound only shows that requests arrived.
            Assert.InRange(_api.MaxInFlight, 1, 4);
        }

        [Fact]
        public async Task WithoutToken_StopsNotConfigured()
        {
            await StartAsync(null);

            // StartAsync returns normally. The configuration error instead faults ExecuteTask, the
            // background run task, and the test awaits that task.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _worker.ExecuteTask);
            Assert.StartsWith("Service not configured", error.Message);
            Assert.Empty(_api.Requests);
        }

        public void Dispose()
        {
            _worker.Dispose();
            _api.Dispose();
        }
    }
}
