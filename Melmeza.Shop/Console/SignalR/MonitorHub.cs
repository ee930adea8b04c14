/*
 * A SignalR hub for display monitors: a monitor registers with Subscribe by its unique id, is
 * tracked in the shared DevicesContext by connection id, and receives the current shift state.
 * DeskHub later reaches these entries to broadcast ticket calls, recalls and cancels. Registration
 * and disconnection each push the shop's device status upstream, and Screenshot passes a monitor's
 * image through to the server.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Melmeza.Business.Services;
using Melmeza.Business.SignalR;
using System;
using System.Threading.Tasks;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Service;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Shop.Console.SignalR
{

    [Route("/signalr/monitor")]
    public class MonitorHub : Hub
    {

        private readonly DevicesContext _status;
        private readonly IDatabaseContext _dbContext;
        private readonly IShiftManager _shift;
        private readonly ServerHubProxy _serverHubProxy;

        public MonitorHub(DevicesContext status, IDatabaseContext dbContext, ServerHubProxy serverHubProxy, IShiftManager shift)
        {
            _status = status;
            _dbContext = dbContext;
            _shift = shift;
            _serverHubProxy = serverHubProxy;
        }

        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {


            // The entry is blanked before removal. TryRemove leaves client null for a connection
            // that never subscribed, so then no status is sent.
            if (_status.Monitors.TryGetValue(Context.ConnectionId, out var client) && client != null)
            {
                client.ConnectionId = String.Empty;
                if (client.Proxy.Proxy != null) client.Proxy.Proxy = null;
            }
            _status.Monitors.TryRemove(Context.ConnectionId, out client);

            if (client != null)
                await _serverHubProxy.Status(_status.GetStatus(client.ShopUniqueId));

            await base.OnDisconnectedAsync(exception);
        }

        public async Task Subscribe(Guid uniqueId)
        {

            // Repeated or unknown subscriptions are ignored; only a known monitor id on a new
            // connection is registered.
            if (_status.Monitors.ContainsKey(Context.ConnectionId)) return;

            // Cerca nel DB 
            var device = _dbContext.Monitors.FindOne(t => t.UniqueId == uniqueId);
            if (device == null) return;

            var monitor = new Melmeza.Business.SignalR.Monitor.MonitorClient();
            monitor.Id = device.Id;
            monitor.UniqueId = device.UniqueId;
            monitor.ShopUniqueId = device.ShopId;
            monitor.ConnectionId = Context.ConnectionId;
            monitor.Proxy = new Melmeza.Business.SignalR.Monitor.MonitorProxy(Clients.Client(Context.ConnectionId));
            _status.Monitors.TryAdd(Context.ConnectionId, monitor);

            var currIdShift = _shift.Current(_dbContext, device.ShopId);

            // Update is sent even when no shift is open, with a null shift id.
            monitor.Proxy.Update(_dbContext, currIdShift, System.Threading.CancellationToken.None);


            await _serverHubProxy.Status(_status.GetStatus(device.ShopId));
        }

        /// <summary>
        /// Forwards the id and blob unchanged; the caller does not have to be a registered monitor.
        /// </summary>
        public async Task Screenshot(string uniqueId, string blob)
        {
            await _serverHubProxy.Screenshot(uniqueId, blob);
        }

    }

}
