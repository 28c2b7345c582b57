/*
 * Wraps an HttpClient over one process-wide socket handler to talk to a receipt-processing API. A
 * static login call exchanges credentials for a token, the constructor sends that token as an
 * X-API-Key header, and the upload method posts a PDF file as raw bytes. Once the upload response
 * arrives, the source file is moved into an "error" or "processed" subfolder beside it and a
 * status line is appended to api_responses.log in that same folder, before any failure is thrown
 * to the caller. Log writes from all instances pass through one static lock.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Shared
{
    public class ApiClient : IDisposable
    {
        public enum UploadMode { Auto, RawPdfOnly, MultipartOnly, RawOctetOnly }

        /// <summary>
        /// Each instance owns its own HttpClient, which Dispose releases, but all instances share
        /// the static handler below.
        /// </summary>
        private readonly HttpClient _http;
        private static readonly object _logLock = new object();

        // write a line to the watch_folder root: api_responses.log
        private static void AppendApiLog(string watchRoot, string content)
        {
            // Any exception from building the path or writing the file is swallowed, so a missing
            // or read-only folder never makes an upload fail.
            try
            {
                var logPath = Path.Combine(watchRoot, "api_responses.log");
                // Timestamps are UTC in the sortable "u" format, one entry per line.
                var line = $"[{DateTime.UtcNow:u}] {content}{Environment.NewLine}";
                // The static lock stops concurrent uploads within this process from interleaving
                // lines; it does not coordinate separate processes.
                lock (_logLock)
                {
                    File.AppendAllText(logPath, line);
                }
            }
            catch
            {
                // silently ignore logging errors
            }
        }

        /// <summary>
        /// The handler is shared so connections are pooled across every client. Redirects are not
        /// followed, so a 3xx reaches the caller as a non-success status, and pooled connections
        /// are recycled after five minutes.
        /// </summary>
        private static readonly SocketsHttpHandler _handler = new()
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = 8
        };

        public ApiClient(string baseUrl, string token = null)
        {
           
            // disposeHandler: false keeps the shared handler alive when one instance is disposed;
            // baseUrl must be absolute or the Uri constructor throws.
            _http = new HttpClient(_handler, disposeHandler: false)
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromMinutes(2),
                DefaultRequestVersion = HttpVersion.Version11,
            };

            if (!string.IsNullOrWhiteSpace(token))
            {
                // Removing before adding avoids a duplicate header value; a null or whitespace
                // token leaves requests without the header.
                _http.DefaultRequestHeaders.Remove("X-API-Key");
                _http.DefaultRequestHeaders.Add("X-API-Key", token);
            }
        }
        /// <summary>
        /// The leading slash makes the path resolve from the root of the base address.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string endpointPath, HttpContent content)
        {
            // Allow both "receipts/pdf/process" and "/receipts/pdf/process"
            if (!endpointPath.StartsWith("/"))
                endpointPath = "/" + endpointPath;

            return _http.PostAsync(endpointPath, content);
        }

         /// <summary>
         /// Uses its own short-lived HttpClient with default handler settings, so it can run before
         /// any token exists. A non-success status throws HttpRequestException, and a body without
         /// a token throws InvalidOperationException.
         /// </summary>
         public static async Task<string> LoginAsync(string baseUrl, string username, string password)
        {
            using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };

            var payload = new { username, password };
            using var resp = await http.PostAsJsonAsync("/auth/login", payload);
            resp.EnsureSuccessStatusCode();

            var body = await resp.Content.ReadFromJsonAsync<LoginResponse>();
            if (body?.token == null)
                throw new InvalidOperationException("No token in response");

            return body.token;
        }
        /// <summary>
        /// Maps the token field of the login response body.
        /// </summary>
        private class LoginResponse { 
            public string token { get; set; } 
        }

        /// <summary>
        /// Returns the processed PDF bytes. On a non-success status the file goes to "error" and
        /// EnsureSuccessStatusCode then throws; on success it goes to "processed", and a non-PDF
        /// content type still throws after the move. Network errors and the two-minute timeout
        /// throw before any move, leaving the file where it was.
        /// </summary>
        public async Task<byte[]> UploadAndGetProcessedPdfAsync(string filePath)
        {
            
            Console.WriteLine("Uploading file "+ filePath);

            //get the path for original path so we can log
            var watchRoot = Path.GetDirectoryName(filePath);

            // The stream must stay open until PostAsync has read it, and it is disposed explicitly
            // before each move because an open handle would make File.Move fail on Windows.
            using var fs = File.OpenRead(filePath);

            // Send RAW PDF only (no multipart)
            using var rawPdf = new StreamContent(fs);
            rawPdf.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");

            using var resp = await _http.PostAsync("/receipts/pdf/process/", rawPdf);

         
            Console.WriteLine($"Response Status: {(int)resp.StatusCode} {resp.StatusCode}");
            if (!string.IsNullOrWhiteSpace(resp.ReasonPhrase))
                Console.WriteLine("Response Message: " + resp.ReasonPhrase);

            // append status to log
            AppendApiLog(watchRoot, $"File={filePath} Status={(int)resp.StatusCode} {resp.StatusCode}");

            // The error body is read and printed before the move so the server's diagnostics are
            // shown.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                Console.WriteLine("Server Error Body:");
                Console.WriteLine(body);
                // >>> MOVE TO error FOLDER <<<
                var baseDir = Path.GetDirectoryName(filePath); // same folder as the watch root where the file was
                var errorDir = Path.Combine(baseDir, "error");
                Directory.CreateDirectory(errorDir);

                var errorPath = Path.Combine(errorDir, Path.GetFileName(filePath));

                // Ensure handle is closed before moving
                fs.Dispose();
                // overwrite: true replaces an earlier file of the same name already in the error
                // folder.
                File.Move(filePath, errorPath, overwrite: true);

                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("✘ Upload failed. File moved to: " + errorPath);
                Console.ResetColor();
            }
            else
            {
                //move to processed  folder
                var baseDir = Path.GetDirectoryName(filePath);
                var processedDir = Path.Combine(baseDir, "processed");
                Directory.CreateDirectory(processedDir);
                var processedPath = Path.Combine(processedDir, Path.GetFileName(filePath));

                // Ensure handle is closed before moving
                fs.Dispose();
                File.Move(filePath, processedPath, overwrite: true);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Upload Succeeded. File moved to: " + processedPath);
                Console.ResetColor();

            }
            // For the failure branch this throws only after the file has been moved and logged.
            resp.EnsureSuccessStatusCode();

            // A missing Content-Type header gives null, which also fails the case-insensitive
            // comparison and throws.
            var mediaType = resp.Content.Headers.ContentType?.MediaType;
            if (!string.Equals(mediaType, "application/pdf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unexpected content-type: " + mediaType);

            return await resp.Content.ReadAsByteArrayAsync();
        }


        /// <summary>
        /// Disposes only this instance's HttpClient; the shared handler stays alive.
        /// </summary>
        public void Dispose() => _http?.Dispose();
    }
}
