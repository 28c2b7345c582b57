/*
 * Watches a configured folder for PDF files, uploads each one to an API and writes the returned
 * bytes into an output folder. ExecuteAsync reads and validates the configuration, hooks the
 * Created and Renamed events and queues PDFs already present, then returns at once so that later
 * work is driven by watcher events. Every trigger calls HandleAsync without awaiting it.
 * HandleAsync drops duplicate paths through a shared static set, filters names, waits for the file
 * to be ready and limits concurrent uploads with a semaphore. Failures go to the console and to an
 * append-only log in the failing file's folder.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared;

public sealed class PdfWatcherWorker : BackgroundService
{
    private FileSystemWatcher _watcher;
    private const string FiscalPrefix = "fiscalised_";
    /// <summary>
    /// Limits uploads to four at a time; it is taken only after the readiness wait, so a
    /// slow-to-finish file does not hold a slot.
    /// </summary>
    private readonly SemaphoreSlim _sem = new SemaphoreSlim(4);
    /// <summary>
    /// Static, so appends from all concurrent handlers share one lock and lines do not interleave.
    /// </summary>
    private static readonly object _logLock = new object();
    /// <summary>
    /// Paths currently being handled, shared across instances; only the key matters. It stops a
    /// Created event, a Renamed event and the startup scan from processing one path at the same
    /// time.
    /// </summary>
    private static readonly ConcurrentDictionary<string,byte> _inflight = new ConcurrentDictionary<string,byte>();

    // Simple append-only API response log in watch folder
    private static void AppendApiLog(string watchRoot, string content)
    {
        // Swallows every failure so that logging from the error handler can never throw.
        try
        {
            var logPath = Path.Combine(watchRoot, "api_responses.log");
            var line = $"[{DateTime.UtcNow:u}] {content}{Environment.NewLine}";
            lock (_logLock)
            {
                File.AppendAllText(logPath, line);
            }
        }
        catch { }
    }

    /// <summary>
    /// Reveals only the length, capped at eight: an 11-character token prints as 8 asterisks and
    /// "abc" prints as "***".
    /// </summary>
    private static string MaskToken(string token) =>
        string.IsNullOrEmpty(token) ? string.Empty : new string('*', Math.Min(token.Length, 8));

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var folder     = AppConfig.WatchedFolder;
        var outputFolder = string.IsNullOrWhiteSpace(AppConfig.OutputFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "ProcessedPDFs")
            : AppConfig.OutputFolder;
        Directory.CreateDirectory(outputFolder);

        var token   = AppConfig.GetToken();
        var baseUrl = AppConfig.ApiBaseUrl;

        // Only print essentials to the console.
        Console.WriteLine("======= PDF Watcher Service Configuration =======");
        Console.WriteLine("Watch Folder:   " + folder);
        Console.WriteLine("Output Folder:  " + outputFolder);
        Console.WriteLine("Token (masked): " + MaskToken(token));
        Console.WriteLine("API Endpoint:   " + baseUrl);
        Console.WriteLine("================================================");
        Console.WriteLine("Service is now watching for new PDF files...\n");

        // The check runs after the configuration printout, so missing values still appear on the
        // console before the throw.
        if (string.IsNullOrWhiteSpace(folder) ||
            string.IsNullOrWhiteSpace(token)  ||
            string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException(
                "Service not configured—run the WinForms app and login first.");
        }

        _watcher = new FileSystemWatcher(folder, "*.pdf")
        {
            IncludeSubdirectories = false,
            EnableRaisingEvents   = true,
            NotifyFilter          = NotifyFilters.FileName
                                  | NotifyFilters.Size
                                  | NotifyFilters.CreationTime
        };
        // The returned task is discarded; HandleAsync catches failures from its own body.
        _watcher.Created  += (_, e) => _ = HandleAsync(e.FullPath, baseUrl, token, outputFolder, stoppingToken);
        _watcher.Renamed  += (_, e) => _ = HandleAsync(e.FullPath, baseUrl, token, outputFolder, stoppingToken);

        // Process any existing PDFs in the folder after service setup.
        foreach (var file in Directory.GetFiles(folder, "*.pdf"))
            _ = HandleAsync(file, baseUrl, token, outputFolder, stoppingToken);

        // Completes immediately; the watcher kept in the field keeps raising events until Dispose
        // releases it.
        return Task.CompletedTask;
    }

    private async Task HandleAsync(
        string          path,
        string          baseUrl,
        string          token,
        string          output,
        CancellationToken ct)
    {
        // A second trigger for a path already in flight returns here; the removal in the finally
        // block lets a later event process the same path again.
        if (!_inflight.TryAdd(path, 0))
            return;

        try
        {
            // Re-checks the reported path case-insensitively, because both event handlers and the
            // scan pass paths through unchanged.
            if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                return;

            var fileName = Path.GetFileName(path);

            // Skip processing if the file itself is already fiscalised.
            if (fileName.StartsWith(FiscalPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Skipping fiscalised file: " + fileName);
                return;
            }

            // A file that never becomes ready is skipped without a log entry.
            if (!FileUtils.WaitForFileReady(path, 30000, 500))
                return;

            // On cancellation this throws before the inner try, so Release is not reached for a
            // slot that was never taken, and the outer catch logs the exception.
            await _sem.WaitAsync(ct);
            try
            {
                using var api = new ApiClient(baseUrl, token);
                var pdfBytes = await api.UploadAndGetProcessedPdfAsync(path);

                // Save processed file in output folder
                var savePath = FileUtils.SafeOutputPath(output, Path.GetFileName(path));

                await File.WriteAllBytesAsync(savePath, pdfBytes, ct);

                // Success message to console
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("✔ Fiscalised file saved: " + savePath);
                Console.ResetColor();
            }
            finally
            {
                // Runs even when the upload or write fails, so the slot is freed.
                _sem.Release();
            }
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine($"[ERROR] {Path.GetFileName(path)}: {ex.Message}");
            Console.ResetColor();

            // The log lands next to the failing file, which is the watched folder.
            var watchRoot = Path.GetDirectoryName(path);
            AppendApiLog(watchRoot, $"EXCEPTION {Path.GetFileName(path)} -> {ex}");
        }
        finally
        {
            _inflight.TryRemove(path, out _);
        }
    }

    public override void Dispose()
    {
        // Stops the watcher's events before the base host cleanup runs.
        _watcher?.Dispose();
        base.Dispose();
    }
}
