/*
 * A SignalR hub for operator desks: a desk registers with Subscribe by its unique id, then calls,
 * recalls or cancels tickets through the queue algorithm. Registered desks and monitors live in
 * the shared DevicesContext, keyed by connection id. Each method uses it both to find the calling
 * desk and to broadcast changes to every monitor and desk. After a desk registers or disconnects,
 * the shop's device status is pushed upstream through ServerHubProxy. Reload, Call and Cancel
 * throw unless the same connection has subscribed first.
 */
using LiteDB;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Melmeza.Business.Services;
using Melmeza.Business.SignalR;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Service;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Shop.Console.SignalR
{
    [Route("/signalr/desk")]
    public class DeskHub : Hub
    {
        private readonly DevicesContext _status;
        private readonly IDatabaseContext _dbContext;
        private readonly IQueueAlgo _queueAlgo;
        private readonly IShiftManager _shift;
        private readonly ServerHubProxy _serverHubProxy;

        public DeskHub(DevicesContext status, IDatabaseContext dbContext, IShiftManager shift, ServerHubProxy serverHubProxy, IQueueAlgo queueAlgo)
        {
            _status = status;
            _dbContext = dbContext;
            _queueAlgo = queueAlgo;
            _serverHubProxy = serverHubProxy;
            _shift = shift;
        }

        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            // Before the entry is removed it is blanked, with an empty connection id and no client
            // behind its proxy.
            if (_status.Desks.TryGetValue(Context.ConnectionId, out var client) && client != null)
            {
                client.ConnectionId = String.Empty;
                if (client.Proxy.Proxy != null) client.Proxy.Proxy = null;
            }
            // TryRemove reassigns client, so for a connection that never subscribed client ends up
            // null and no status is sent.
            _status.Desks.TryRemove(Context.ConnectionId, out client);

            if (client != null)
                await _serverHubProxy.Status(_status.GetStatus(client.ShopUniqueId));

            await base.OnDisconnectedAsync(exception);
        }

        public async Task Subscribe(Guid uniqueId)
        {

            // A second Subscribe on the same connection is ignored, so each connection maps to at
            // most one desk.
            if (_status.Desks.ContainsKey(Context.ConnectionId)) return;

            // Cerca nel DB 
            var device = _dbContext.Desks.FindOne(t => t.UniqueId == uniqueId);
            // An unknown id is ignored and the connection stays unregistered, so its later Reload,
            // Call or Cancel throws.
            if (device == null) return;

            var deskClient = new Melmeza.Business.SignalR.Desk.DeskClient();
            deskClient.Id = device.Id;
            deskClient.UniqueId = device.UniqueId;
            deskClient.ShopUniqueId = device.ShopId;
            deskClient.ConnectionId = Context.ConnectionId;
            // The proxy wraps only the caller's own client, so anything sent through it reaches
            // this connection alone.
            deskClient.Proxy = new Melmeza.Business.SignalR.Desk.DeskProxy(Clients.Client(Context.ConnectionId));
            _status.Desks.TryAdd(Context.ConnectionId, deskClient);

            // Invio messaggio di aggiornamento
            var currIdShift = _shift.Current(_dbContext, device.ShopId);
            // The shift id may be null when no shift is open; the desk still gets Update, then
            // Empty instead of a ticket.
            deskClient.Proxy.Update(_dbContext, deskClient.UniqueId, currIdShift, default);
            if (currIdShift.HasValue)
            {
                // Curr finds the ticket this desk currently holds in the shift; if there is none,
                // the desk is shown Empty.
                var currTicket = _queueAlgo.Curr(_dbContext, deskClient.UniqueId, currIdShift.Value);
                if (currTicket.HasValue)
                {
                    deskClient.Proxy.CurrentTicket(_dbContext, currTicket.Value, System.Threading.CancellationToken.None);
                }
                else
                {
                    deskClient.Proxy.Empty(System.Threading.CancellationToken.None);
                }
            }
            else
            {
                deskClient.Proxy.Empty(System.Threading.CancellationToken.None);
            }

            // The shop's status is sent after the desk is added, so the new connection is counted
            // in it.
            await _serverHubProxy.Status(_status.GetStatus(device.ShopId));
        }

        /// <summary>
        /// Sends a registered desk the same initial state that Subscribe sends, after looking up
        /// its database record again.
        /// </summary>
        public void Reload()
        {
            if (!_status.Desks.TryGetValue(Context.ConnectionId, out var deskDevice) || deskDevice == null) throw new Exception("Desk non connesso");
            var device = _dbContext.Desks.FindOne(t => t.UniqueId == deskDevice.UniqueId);
            if (device == null) throw new Exception("Desk non trovato");

            var currIdShift = _shift.Current(_dbContext, device.ShopId);
            deskDevice.Proxy.Update(_dbContext, deskDevice.UniqueId, currIdShift, default);
            if (!currIdShift.HasValue)
            {
                deskDevice.Proxy.Empty(System.Threading.CancellationToken.None);
            }
            else
            {
                var idCurr = _queueAlgo.Curr(_dbContext, deskDevice.UniqueId, currIdShift.Value);
                if (idCurr.HasValue)
                    deskDevice.Proxy.CurrentTicket(_dbContext, idCurr.Value, System.Threading.CancellationToken.None);
                else
                    deskDevice.Proxy.Empty(System.Threading.CancellationToken.None);
            }
        }

        /// <summary>
        /// A single-service wrapper: a null id becomes a null filter array, which Call_v2 treats as
        /// any service.
        /// </summary>
        public void Call(Guid? idService)
        {
            Call_v2(idService.HasValue ? new Guid[] { idService.Value } : null);
        }

        /// <summary>
        /// Takes the next ticket for this desk in the current shift, marks it called, then notifies
        /// monitors and desks. It returns silently when the desk record, the shift or a next ticket
        /// is missing.
        /// </summary>
        public void Call_v2(Guid[] idServices)
        {
            if (!_status.Desks.TryGetValue(Context.ConnectionId, out var deskDevice) || deskDevice == null) throw new Exception("Desk non connesso");

            var deskEntity = _dbContext.Desks.FindOne(d => d.UniqueId == deskDevice.UniqueId);
            if (deskEntity == null)
                return;

            var currIdShift = _shift.Current(_dbContext, deskEntity.ShopId);

            if (currIdShift == null)
                return;

            var filters = new List<Guid>();
            // A null array means no filter, so an empty list is passed to Next. An empty array
            // instead returns at once. For example, null leads to Next(..., []), while new Guid[0]
            // calls nothing.
            if (idServices != null)
            {
                if (idServices.Length == 0)
                    return;

                foreach (var item in idServices)
                {
                    filters.Add(item);
                }
            }
            var idNextTicket = _queueAlgo.Next(_dbContext, deskEntity.UniqueId, currIdShift.Value, filters.ToArray());
            if (idNextTicket == null)
                return;

            // The call is recorded before anyone is notified; every broadcast below reads from the
            // same database context.
            _queueAlgo.Call(_dbContext, idNextTicket.Value, deskEntity.UniqueId);

            // Aggiorno i monitor
            foreach (var monitor in _status.Monitors.Values)
            {
                monitor.Proxy.TicketCall(_dbContext, idNextTicket.Value, System.Threading.CancellationToken.None);
            }

            // Aggiorno le desk
            foreach (var otherDesk in _status.Desks.Values)
            {
                // Every desk, the caller included, first gets its Update. A second loop then sends
                // TicketCall, so all Updates go out before any TicketCall.
                otherDesk.Proxy.Update(_dbContext, otherDesk.UniqueId, currIdShift.Value, System.Threading.CancellationToken.None);
            }

            // Aggiorno le desk
            foreach (var otherDesk in _status.Desks.Values)
            {
                otherDesk.Proxy.TicketCall(_dbContext, idNextTicket.Value, System.Threading.CancellationToken.None);
            }

            // Attualizza il desk attuale
            deskDevice.Proxy.CurrentTicket(_dbContext, idNextTicket.Value, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Rebroadcasts an existing ticket to every monitor and desk. It changes no queue state and
        /// does not look the caller up among the registered desks.
        /// </summary>
        public void Recall(Guid idTicket)
        {
            var item = _dbContext.Tickets.FindOne(t => t.UniqueId == idTicket);
            if (item == null) return;

            foreach (var monitor in _status.Monitors.Values)
            {
                monitor.Proxy.TicketRecall(_dbContext, item.UniqueId, System.Threading.CancellationToken.None);
            }

            foreach (var otherDesk in _status.Desks.Values)
            {
                otherDesk.Proxy.TicketRecall(_dbContext, item.UniqueId, System.Threading.CancellationToken.None);
            }
        }

        /// <summary>
        /// Cancels a ticket, tells every monitor and desk, then refreshes the calling desk's
        /// current ticket.
        /// </summary>
        public void Cancel(Guid idTicket)
        {

            if (!_status.Desks.TryGetValue(Context.ConnectionId, out var deskDevice) || deskDevice == null) throw new Exception("Desk non connesso");

            // The cancel runs before the lookup. If the ticket then cannot be found, the method
            // returns without any broadcast.
            _queueAlgo.Cancel(_dbContext, idTicket);
            var item = _dbContext.Tickets.FindOne(t => t.UniqueId == idTicket);
            if (item == null) return;

            foreach (var monitor in _status.Monitors.Values)
            {
                monitor.Proxy.TicketCancel(_dbContext, idTicket, System.Threading.CancellationToken.None);
            }

            // Aggiorno le desk
            foreach (var otherDesk in _status.Desks.Values)
            {
                // Desks are updated with the ticket's own ShiftId, not the shop's current shift.
                otherDesk.Proxy.Update(_dbContext, otherDesk.UniqueId, item.ShiftId, System.Threading.CancellationToken.None);
                otherDesk.Proxy.TicketCancel(_dbContext, idTicket, System.Threading.CancellationToken.None);
            }

            // The caller may have just cancelled its own current ticket, so Curr is asked again
            // and the desk is shown either the result or Empty.
            var currIdTicket = _queueAlgo.Curr(_dbContext, deskDevice.UniqueId, item.ShiftId);
            if (currIdTicket.HasValue)
                deskDevice.Proxy.CurrentTicket(_dbContext, currIdTicket.Value, System.Threading.CancellationToken.None);
            else
                deskDevice.Proxy.Empty(System.Threading.CancellationToken.None);
        }
    }
}
