/*
 * Stands in for a SignalR client proxy: each send is queued with its method name and arguments,
 * and Last returns the first argument of the latest message with that name.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace Melmeza.Tests.Helpers;

/// <summary>IClientProxy che registra i messaggi inviati invece di spedirli.</summary>
public sealed class RecordingClientProxy : IClientProxy
{
    public ConcurrentQueue<(string Method, object?[] Args)> Sent { get; } = new();

    public Task SendCoreAsync(string method, object?[] args, CancellationToken cancellationToken = default)
    {
        Sent.Enqueue((method, args));
        return Task.CompletedTask;
    }

    public T Last<T>(string method) => (T)Sent.Last(s => s.Method == method).Args[0]!;
}
