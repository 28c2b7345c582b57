using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Shared;

/// <summary>
/// What the desktop app's login does: log in to the API, then save the settings and the token that
/// the service reads.
/// </summary>
internal class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.WriteLine("Usage: dotnet run --project examples/Login -- <apiBaseUrl> <user> <password> <watchedFolder> <outputFolder>");
            return 2;
        }

        string token;
        try
        {
            token = await ApiClient.LoginAsync(args[0], args[1], args[2]);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is InvalidOperationException)
        {
            // A refused login saves nothing.
            Console.WriteLine("Login failed: " + ex.Message);
            return 1;
        }

        AppConfig.SaveSettings(args[0], args[3], args[4], token);
        Console.WriteLine("Logged in. Settings saved to " + Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PdfWatcher", "config.json"));
        return 0;
    }
}
