// Stand-in for the fiscalisation API server, which can't be had here: only the two endpoints that
// ApiClient calls. Start it with
//   dotnet run --project stubs/FiscalApi -- --urls http://127.0.0.1:5080 --User <name> --Password <password>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal class Program
{
    // Tokens handed out since start; only these are accepted as X-API-Key.
    private static readonly ConcurrentDictionary<string, byte> _tokens = new ConcurrentDictionary<string, byte>();

    private class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    static void Main(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var user = app.Configuration["User"];
        var password = app.Configuration["Password"];

        app.MapPost("/auth/login", (LoginRequest login) =>
        {
            // With no pair configured, every login is refused.
            if (string.IsNullOrEmpty(user) || login.Username != user || login.Password != password)
                return Results.Unauthorized();

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tokens[token] = 0;
            return Results.Json(new { token });
        });

        // Without a trailing slash the route matches both forms, so ApiClient's ".../process/" lands here.
        app.MapPost("/receipts/pdf/process", async (HttpRequest request) =>
        {
            if (!_tokens.ContainsKey(request.Headers["X-API-Key"].ToString()))
                return Results.Unauthorized();

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var pdf = body.ToArray();
            if (!pdf.AsSpan().StartsWith("%PDF-"u8))
                return Results.Text("Not a PDF: the body does not begin with %PDF-.", "text/plain", statusCode: 400);

            // The fiscal mark is a PDF comment holding the upload's hash, so the output shows which
            // input it came from.
            var mark = Encoding.ASCII.GetBytes($"\n%Fiscalised SHA-256 {Convert.ToHexString(SHA256.HashData(pdf))}\n");
            return Results.File([.. pdf, .. mark], "application/pdf");
        });

        app.Run();
    }
}
