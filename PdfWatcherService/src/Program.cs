/*
 * Hosts the PDF watcher as a background service that can run as a Windows Service, then blocks
 * until shutdown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

internal class Program
{
    static void Main(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()  // runs it as a Windows Service
            .ConfigureServices(services =>
                services.AddHostedService<PdfWatcherWorker>())
            .Build()
            .Run();
}
