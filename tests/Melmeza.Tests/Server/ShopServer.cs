/*
 * Builds the server's hubs for tests without a SignalR host. Each Desk, Totem or Monitor call
 * makes a hub over one shared temporary database, device registry, shift manager and queue, with a
 * caller context for the given connection id. Messages a hub sends to a connection land in the
 * recorder that Client returns for the same id. HostAsync instead serves the desk hub over
 * loopback HTTP on the same shared instances.
 */
using System.Runtime.CompilerServices;
using Melmeza.Business.Services;
using Melmeza.Business.Services.Impl;
using Melmeza.Business.SignalR;
using Melmeza.Shop.Console.SignalR;
using Melmeza.Shop.Service;
using Melmeza.Tests.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melmeza.Tests.Server;

/// <summary>
/// Gli hub del server con le classi di coda di 004, un database LiteDB temporaneo e client
/// registrati per connessione. Il proxy verso il Cloud non si è mai collegato, quindi Status non
/// invia nulla (costruito senza il suo costruttore WPF).
/// </summary>
public sealed class ShopServer : IDisposable
{
    public ShopDb Db { get; } = new();
    public DevicesContext Devices { get; } = new();
    /// <summary>
    /// Settable: hubs created after a swap use the new shift manager.
    /// </summary>
    public IShiftManager Shifts { get; set; } = new ShiftManager();
    public QueueAlgo Queue { get; } = new();
    public CallerClients Clients { get; } = new();
    public Guid Shop { get; } = Guid.NewGuid();
    /// <summary>
    /// Made without running any constructor, so its fields hold defaults; it is only passed to hubs
    /// as a dependency.
    /// </summary>
    private readonly ServerHubProxy _cloud = (ServerHubProxy)RuntimeHelpers.GetUninitializedObject(typeof(ServerHubProxy));

    /// <summary>
    /// The seeded shop's name is what ticket models report as ShopName.
    /// </summary>
    public ShopServer() => Db.Context.Shops.Insert(new Shop.Data.Entities.Shop { UniqueId = Shop, Name = "Negozio" });

    public RecordingClientProxy Client(string connection) => Clients.For(connection);

    /// <summary>
    /// Context and Clients are set by hand because no host fills them. A new hub per call matches
    /// how SignalR creates hubs.
    /// </summary>
    public DeskHub Desk(string connection) =>
        new(Devices, Db.Context, Shifts, _cloud, Queue) { Context = new CallerContext(connection), Clients = Clients };

    public TotemHub Totem(string connection) =>
        new(Devices, Db.Context, _cloud, Shifts, Queue) { Context = new CallerContext(connection), Clients = Clients };

    public MonitorHub Monitor(string connection) =>
        new(Devices, Db.Context, _cloud, Shifts) { Context = new CallerContext(connection), Clients = Clients };

    /// <summary>Gli hub serviti davvero su 127.0.0.1, come li mappa il server (porta 0: una libera).</summary>
    public async Task<WebApplication> HostAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.AddSignalR();
        // Registers the shared instances, so hosted hubs work on the same state as the hubs built
        // directly.
        builder.Services.AddSingleton(Devices).AddSingleton(Db.Context).AddSingleton(Shifts)
            .AddSingleton<IQueueAlgo>(Queue).AddSingleton(_cloud);
        var app = builder.Build();
        app.MapHub<DeskHub>("/signalr/desk");
        // Started but not stopped here; the returned app owns the listener.
        await app.StartAsync();
        return app;
    }

    public void Dispose() => Db.Dispose();

    /// <summary>
    /// Only ConnectionId carries data; there is no user, and Abort does nothing.
    /// </summary>
    public sealed class CallerContext(string connectionId) : HubCallerContext
    {
        public override string ConnectionId { get; } = connectionId;
        public override string? UserIdentifier => null;
        public override System.Security.Claims.ClaimsPrincipal? User => null;
        public override IDictionary<object, object?> Items { get; } = new Dictionary<object, object?>();
        public override IFeatureCollection Features { get; } = new FeatureCollection();
        public override CancellationToken ConnectionAborted => default;
        public override void Abort() { }
    }

    /// <summary>Un RecordingClientProxy per connessione; gli hub usano solo Clients.Client.</summary>
    public sealed class CallerClients : IHubCallerClients
    {
        private readonly Dictionary<string, RecordingClientProxy> _clients = [];
        /// <summary>
        /// Locked because hub sends and test reads may run on different threads. The first request
        /// for an id creates its recorder, so the hub and the test share one recorder per id.
        /// </summary>
        public RecordingClientProxy For(string id) { lock (_clients) return _clients.TryGetValue(id, out var c) ? c : _clients[id] = new(); }
        public IClientProxy Client(string connectionId) => For(connectionId);
        /// <summary>
        /// Every other target throws, so a hub that used one would fail the test.
        /// </summary>
        public IClientProxy Caller => throw new NotSupportedException();
        public IClientProxy Others => throw new NotSupportedException();
        public IClientProxy All => throw new NotSupportedException();
        public IClientProxy OthersInGroup(string groupName) => throw new NotSupportedException();
        public IClientProxy AllExcept(IReadOnlyList<string> excludedConnectionIds) => throw new NotSupportedException();
        public IClientProxy Clients(IReadOnlyList<string> connectionIds) => throw new NotSupportedException();
        public IClientProxy Group(string groupName) => throw new NotSupportedException();
        public IClientProxy GroupExcept(string groupName, IReadOnlyList<string> excludedConnectionIds) => throw new NotSupportedException();
        public IClientProxy Groups(IReadOnlyList<string> groupNames) => throw new NotSupportedException();
        public IClientProxy User(string userId) => throw new NotSupportedException();
        public IClientProxy Users(IReadOnlyList<string> userIds) => throw new NotSupportedException();
    }
}
