/*
 * Fakes the Cloud in tests with an in-process web server on the loopback address. Each request,
 * whatever its path, is first queued in Requests with its body and headers. Only then is it
 * answered from Routes, which tests fill through Json or Bytes and may change while the server
 * runs. The constructor blocks until the server is listening, so Url can be used at once, and
 * DisposeAsync stops the server.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Melmeza.Tests.Helpers;

/// <summary>
/// Risposte del Cloud servite dal test su 127.0.0.1: "METODO /percorso" → (stato, corpo, content type).
/// Ogni richiesta ricevuta viene registrata; i percorsi senza risposta danno 404.
/// </summary>
public sealed class CloudStub : IAsyncDisposable
{
    public record Received(string Method, string Path, string Query, string Body, Dictionary<string, string> Headers);

    private readonly WebApplication _app;
    public ConcurrentDictionary<string, (int Status, byte[] Body, string Type)> Routes { get; } = new();
    public ConcurrentQueue<Received> Requests { get; } = new();
    public string Url { get; }

    public CloudStub()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system choose a free port; the real address is read from
        // _app.Urls only after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.Run(async ctx =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var body = await reader.ReadToEndAsync();
            // Headers go into a case-insensitive dictionary, so "content-type" and "Content-Type"
            // find the same entry.
            Requests.Enqueue(new Received(ctx.Request.Method, ctx.Request.Path, ctx.Request.QueryString.Value ?? "", body,
                ctx.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase)));
            // The key is the method plus the path without the query string, so "GET /api/x?y=1"
            // matches the route "GET /api/x".
            if (!Routes.TryGetValue(ctx.Request.Method + " " + ctx.Request.Path, out var r))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            ctx.Response.StatusCode = r.Status;
            // A 204 reply is sent with no content type and no body.
            if (r.Status == 204)
                return;
            ctx.Response.ContentType = r.Type;
            // Content-Length is set before writing, so the client gets the exact body length.
            ctx.Response.ContentLength = r.Body.Length;
            await ctx.Response.Body.WriteAsync(r.Body);
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First() + "/";
    }

    public void Json(string route, string json, int status = 200) =>
        Routes[route] = (status, System.Text.Encoding.UTF8.GetBytes(json), "application/json");

    public void Bytes(string route, byte[] body, int status = 200) =>
        Routes[route] = (status, body, "application/octet-stream");

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
