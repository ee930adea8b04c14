/*
 * Helpers that log failed HTTP calls made through RestSharp or HttpClient as one warning with
 * method, URL, headers, status, elapsed time and body. Both extension methods time the call with a
 * Stopwatch and log only when it fails. They then rethrow or raise an exception, so callers see
 * the same failure with a log entry in front of it. Values of the headers in SensitiveHeaders and
 * of one JSON password property are masked, and text bodies are cut to MaxBodyLength characters
 * before logging.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace Melmeza.Shop.Totem.Win.Helper;

/// <summary>
/// Traccia le chiamate HTTP non riuscite (RestSharp e HttpClient) con richiesta, risposta,
/// header e corpo, mascherando i dati sensibili.
/// </summary>
public static class HttpLog
{
    /// <summary>
    /// This is the limit Truncate applies when no max is given. TicketLog also uses it for console
    /// text and raw hub messages.
    /// </summary>
    private const int MaxBodyLength = 4000;

    /// <summary>
    /// IsSensitive matches these header names case-insensitively, and their values are written as
    /// *** in any header list.
    /// </summary>
    private static readonly string[] SensitiveHeaders = { "rust-pwd", "authorization", "cookie", "set-cookie" };

    /// <summary>
    /// Replaces the string value of the JSON property named in the pattern with ***, keeping the
    /// quotes, in any letter case and with any spaces around the colon. Only double-quoted string
    /// values match, other content is left as is, and null stays null.
    /// </summary>
    public static string? Redact(string? body)
    {
        return body == null ? null
            : Regex.Replace(body, "(\"rustDeskPwd\"\\s*:\\s*\")[^\"]*(\")", "$1***$2",
                RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Values up to max characters pass through unchanged. Longer ones keep the first max
    /// characters and get the original length appended, so a 4500-character body becomes its first
    /// 4000 characters followed by "... (4500 caratteri)".
    /// </summary>
    public static string? Truncate(string? value, int max = MaxBodyLength)
    {
        return value != null && value.Length > max
            ? value.Substring(0, max) + "... (" + value.Length + " caratteri)"
            : value;
    }

    /// <summary>
    /// Produces "Name: value" pairs joined by "; ", masking sensitive headers; an empty sequence
    /// yields an empty string.
    /// </summary>
    public static string FormatHeaders(IEnumerable<KeyValuePair<string, string?>> headers)
        => string.Join("; ", headers.Select(h => h.Key + ": " + (IsSensitive(h.Key) ? "***" : h.Value)));

    /// <summary>
    /// Overload for HttpClient header collections: the values of one header are first joined with
    /// ", " and then formatted as above.
    /// </summary>
    public static string FormatHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        => FormatHeaders(headers.Select(h => new KeyValuePair<string, string?>(h.Key, string.Join(", ", h.Value))));

    private static bool IsSensitive(string header)
        => SensitiveHeaders.Contains(header, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Decides whether a body is logged as text or summarized by type and size. A missing content
    /// type counts as text, and the substring checks also accept types such as
    /// application/problem+json or application/xml.
    /// </summary>
    public static bool IsTextContent(string? contentType)
        => string.IsNullOrEmpty(contentType)
           || contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
           || contentType.Contains("json", StringComparison.OrdinalIgnoreCase)
           || contentType.Contains("xml", StringComparison.OrdinalIgnoreCase)
           || contentType.Contains("javascript", StringComparison.OrdinalIgnoreCase)
           || contentType.Contains("problem", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs a GET through RestSharp, which reports failures in the response instead of throwing. On
    /// failure it logs and then throws the response's ErrorException if there is one, otherwise an
    /// HttpRequestException carrying the status code. A successful response is returned as is.
    /// </summary>
    public static async Task<RestResponse> GetLoggedAsync(this RestClient client, RestRequest request,
        ILogger? logger, string operation, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        var response = await client.ExecuteGetAsync(request, cancellationToken);
        sw.Stop();

        // Cancellation becomes an OperationCanceledException before the failure check, so a
        // cancelled call is neither logged as failed nor reported as an HTTP error.
        if (cancellationToken.IsCancellationRequested)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        if (!response.IsSuccessful)
        {
            LogFailure(client, request, response, sw.ElapsedMilliseconds, logger, operation);
            throw response.ErrorException
                  ?? new HttpRequestException(
                      $"Request failed with status code {response.StatusCode}",
                      null,
                      response.StatusCode);
        }

        return response;
    }

    /// <summary>
    /// Builds one warning from a RestSharp request and response. With a null logger the headers and
    /// body are still prepared, but nothing is written.
    /// </summary>
    public static void LogFailure(RestClient client, RestRequest request, RestResponse response,
        long elapsedMs, ILogger? logger, string operation)
    {
        string? url;
        // BuildUri can throw; the log then falls back to the bare resource so that building the
        // failure report does not throw itself.
        try
        {
            url = client.BuildUri(request).ToString();
        }
        catch
        {
            url = request.Resource;
        }

        // Only header parameters go into the header list; query and body parameters are left out.
        var requestHeaders = request.Parameters
            .Where(p => p.Type == ParameterType.HttpHeader && p.Name != null)
            .Select(p => new KeyValuePair<string, string?>(p.Name!, p.Value?.ToString()));

        // Response and content headers may be null when no response arrived, so empty arrays stand
        // in and the log shows an empty list.
        var responseHeaders = (response.Headers ?? Array.Empty<HeaderParameter>())
            .Concat(response.ContentHeaders ?? Array.Empty<HeaderParameter>())
            .Where(p => p.Name != null)
            .Select(p => new KeyValuePair<string, string?>(p.Name!, p.Value?.ToString()));

        // Text bodies are masked before they are truncated, so the masking sees the whole body.
        // Binary bodies are reduced to their type and byte count, which is zero when no bytes were
        // received.
        var body = IsTextContent(response.ContentType)
            ? Truncate(Redact(response.Content))
            : "<" + response.ContentType + ", " + (response.RawBytes?.Length ?? 0) + " byte>";

        logger?.LogWarning(response.ErrorException,
            "{Operation} fallita. Richiesta: {Method} {Url} (timeout {Timeout}) Header: [{RequestHeaders}]. Risposta: HTTP {StatusCode} {StatusDescription}, esito {ResponseStatus}, in {Elapsed} ms, errore: {Error}. Header: [{ResponseHeaders}]. Body: {Body}",
            operation, request.Method.ToString().ToUpperInvariant(), url, request.Timeout, FormatHeaders(requestHeaders),
            (int)response.StatusCode, response.StatusDescription, response.ResponseStatus, elapsedMs,
            response.ErrorMessage ?? response.ErrorException?.GetBaseException().Message,
            FormatHeaders(responseHeaders), body);
    }

    /// <summary>
    /// HttpClient counterpart of LogFailure. It returns before reading the body when there is no
    /// logger, so the content is read only when something will be logged.
    /// </summary>
    public static async Task LogFailureAsync(ILogger? logger, string operation, HttpResponseMessage response,
        long elapsedMs)
    {
        if (logger == null)
        {
            return;
        }

        var request = response.RequestMessage;
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        string body;
        // Reading the content can throw; the error text then replaces the body so the warning is
        // still written.
        try
        {
            body = IsTextContent(mediaType)
                ? Truncate(Redact(await response.Content.ReadAsStringAsync()))!
                : "<" + mediaType + ", " + (response.Content.Headers.ContentLength?.ToString() ?? "?") + " byte>";
        }
        catch (Exception ex)
        {
            body = "<impossibile leggere il corpo: " + ex.GetBaseException().Message + ">";
        }

        logger.LogWarning(
            "{Operation} fallita. Richiesta: {Method} {Url} Header: [{RequestHeaders}]. Risposta: HTTP {StatusCode} {Reason}, in {Elapsed} ms. Header: [{ResponseHeaders}]. Body: {Body}",
            operation, request?.Method, request?.RequestUri,
            request == null ? string.Empty : FormatHeaders(request.Headers),
            (int)response.StatusCode, response.ReasonPhrase, elapsedMs,
            FormatHeaders(response.Headers.Concat(response.Content.Headers)), body);
    }

    /// <summary>
    /// Used when no response exists at all; the base exception's message is logged as the error.
    /// </summary>
    public static void LogException(ILogger? logger, string operation, HttpMethod method, string? url,
        long elapsedMs, Exception ex)
    {
        logger?.LogWarning(ex,
            "{Operation} fallita. Richiesta: {Method} {Url}. Nessuna risposta dopo {Elapsed} ms: {Error}",
            operation, method, url, elapsedMs, ex.GetBaseException().Message);
    }

    /// <summary>
    /// Downloads a URL as bytes, logging transport errors and non-success statuses before letting
    /// them reach the caller.
    /// </summary>
    public static async Task<byte[]> GetByteArrayLoggedAsync(this HttpClient client, string url, ILogger? logger,
        string operation, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(url, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets exceptions pass unlogged once the caller's token is cancelled, so a
            // cancellation is not reported as a failure; throw keeps the original stack trace.
            LogException(logger, operation, HttpMethod.Get, url, sw.ElapsedMilliseconds, ex);
            throw;
        }

        // The response is disposed on every path, including the exception thrown by
        // EnsureSuccessStatusCode.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The failure is logged first, and EnsureSuccessStatusCode then throws an
                // HttpRequestException for the same status.
                await LogFailureAsync(logger, operation, response, sw.ElapsedMilliseconds);
                response.EnsureSuccessStatusCode();
            }

            return await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }
    }
}
