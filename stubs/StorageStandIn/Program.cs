// Stand-in for Google's OAuth token endpoint and Cloud Storage's resumable upload API, for local
// runs and tests: a plain sign-in stand-in that issues random tokens, and resumable sessions that
// write each object they complete under the folder given on the command line.
// Start: dotnet run --project stubs/StorageStandIn -- <folder>   (listens on http://127.0.0.1:8099)
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

StorageStandIn.Create(args.Length > 0 ? args[0] : "received", "http://127.0.0.1:8099").Run();

/// <summary>
/// The stand-in's endpoints and what they hold.
/// </summary>
public static class StorageStandIn
{
    /// <summary>
    /// Creates the stand-in, to listen at the given address and write the objects it receives under the given folder.
    /// </summary>
    public static WebApplication Create(string folder, string url)
    {
        var tokens = new ConcurrentDictionary<string, bool>();
        var sessions = new ConcurrentDictionary<string, Session>();
        var builder = WebApplication.CreateSlimBuilder();
        var app = builder.Build();
        app.Urls.Add(url);

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (string.IsNullOrEmpty(form["grant_type"]) || string.IsNullOrEmpty(form["assertion"]))
            {
                return Results.BadRequest();
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = true;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        app.MapPost("/{bucket}/{**name}", (HttpRequest request, string name) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization.Substring(7)))
            {
                return Results.Unauthorized();
            }

            if (request.Headers["x-goog-resumable"] != "start")
            {
                return Results.BadRequest();
            }

            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            sessions[id] = new Session(name, request.ContentType);
            return Results.Created($"{request.Scheme}://{request.Host}/upload/{id}", null);
        });

        app.MapPut("/upload/{id}", async (HttpContext context, string id) =>
        {
            if (!sessions.TryGetValue(id, out var session))
            {
                return Results.NotFound();
            }

            if (!ContentRangeHeaderValue.TryParse(context.Request.Headers.ContentRange, out var range) || range.Length == null)
            {
                return Results.BadRequest();
            }

            // Bytes are kept only where they continue what the session holds.
            if (!session.Complete && range.HasRange && range.From == session.Data.Length)
            {
                await context.Request.Body.CopyToAsync(session.Data);
            }

            if (!session.Complete && session.Data.Length >= range.Length)
            {
                var path = Path.Combine(folder, session.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                await File.WriteAllBytesAsync(path, session.Data.ToArray());
                session.Complete = true;
            }

            if (session.Complete)
            {
                return Results.Ok();
            }

            if (session.Data.Length > 0)
            {
                context.Response.Headers["Range"] = "bytes=0-" + (session.Data.Length - 1);
            }

            return Results.StatusCode(308);
        });

        return app;
    }

    /// <summary>An upload session: the object it creates, its content type and the bytes it holds.</summary>
    private sealed class Session(string name, string contentType)
    {
        public string Name { get; } = name;

        public string ContentType { get; } = contentType;

        public MemoryStream Data { get; } = new MemoryStream();

        public bool Complete { get; set; }
    }
}
