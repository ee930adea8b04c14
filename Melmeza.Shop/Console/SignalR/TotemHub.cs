/*
 * A SignalR hub for ticket totems: a totem registers with Subscribe, then asks Release to issue a
 * ticket for a service in the current shift. A service with a parent may only be booked while its
 * next number stays below the next number of the parent's called tickets; otherwise the totem gets
 * error 090. Each issued ticket is broadcast to every desk, and the totem is told its own ticket.
 * Registration and disconnection push the shop's device status upstream through ServerHubProxy.
 */
using LiteDB;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Melmeza.Business.Services;
using Melmeza.Business.SignalR;
using Melmeza.Business.SignalR.Totem;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Cloud.Data.Entities;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Linq.Expressions;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Service;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Shop.Console.SignalR
{
    [Route("/signalr/totem")]
    public class TotemHub : Hub
    {
        private readonly DevicesContext _status;
        private readonly IDatabaseContext _dbContext;
        private readonly IQueueAlgo _queueAlgo;
        private readonly IShiftManager _shift;
        private readonly ServerHubProxy _serverHubProxy;

        public TotemHub(DevicesContext status, IDatabaseContext dbContext, ServerHubProxy serverHubProxy, IShiftManager shift, IQueueAlgo queueAlgo)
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


            // The entry is blanked, then removed. A connection that never subscribed leaves client
            // null, so no status is sent.
            if (_status.Totems.TryGetValue(Context.ConnectionId, out var client) && client != null)
            {
                client.ConnectionId = String.Empty;
                if (client.Proxy.Proxy != null) client.Proxy.Proxy = null;
            }
            _status.Totems.TryRemove(Context.ConnectionId, out client);

            if (client != null)
                await _serverHubProxy.Status(_status.GetStatus(client.ShopUniqueId));

            await base.OnDisconnectedAsync(exception);
        }

        public async Task Subscribe(Guid uniqueId)
        {

            // Repeated or unknown subscriptions are ignored, so Release on such a connection
            // throws.
            if (_status.Totems.ContainsKey(Context.ConnectionId)) return;

            // Cerca nel DB 
            var device = _dbContext.Totems.FindOne(t => t.UniqueId == uniqueId);
            if (device == null) return;

            var totem = new TotemClient();
            totem.Id = device.Id;
            totem.UniqueId = device.UniqueId;
            totem.ShopUniqueId = device.ShopId;
            totem.ConnectionId = Context.ConnectionId;
            totem.Proxy = new TotemProxy(Clients.Client(Context.ConnectionId));
            _status.Totems.TryAdd(Context.ConnectionId, totem);
            await _serverHubProxy.Status(_status.GetStatus(device.ShopId));

        }

        /// <summary>
        /// Issues a ticket for serviceId at this totem. It throws when the totem is not registered,
        /// the service is not in its shop, or no shift is open.
        /// </summary>
        public void Release(Guid serviceId)
        {
            if (!_status.Totems.TryGetValue(Context.ConnectionId, out var totemDevice) || totemDevice == null) throw new Exception("Totem non connesso");

            // Looks the totem up by the internal Id stored at Subscribe, to get its current
            // ShopId.
            var totem = _dbContext.Totems.FindById(totemDevice.Id);
            var service = _dbContext.Services.Query().Where(t => t.ShopId == totem.ShopId && t.UniqueId == serviceId).FirstOrDefault();
            if (service == null) throw new Exception($"Service {serviceId} non trovato");
            var idShift = _shift.Current(_dbContext, totem.ShopId);
            if (idShift == null) throw new Exception($"Turno non trovato");

            if (service.ParentId.HasValue && !service.ParentId.Value.Equals(Guid.Empty))
            {
                // The child's next number is one more than the newest ticket of this service in
                // the shift, ordered by release date, or 1 when there is none.
                var last = _dbContext.Tickets.Query().Where(t => t.ShiftId == idShift && t.ServiceId == serviceId).OrderByDescending(t => t.ReleaseDate).FirstOrDefault();
                int last_number = 1;
                if (last != null) last_number = last.Number + 1;

                // Only parent tickets already called by a desk (CallDate and DeskId set) count
                // toward the parent's next number.
                var lastParent = _dbContext.Tickets.Query().Where(t => t.ShiftId == idShift && t.CallDate.HasValue && t.DeskId != null && t.ServiceId == service.ParentId).OrderByDescending(t => t.ReleaseDate).FirstOrDefault();
                int parent_number = 1;
                if (lastParent != null) parent_number = lastParent.Number + 1;

                // For example, with child last 3 and called parent last 2, the numbers are 4 and
                // 3, so the request is rejected. With no child yet and parent last 5, they are 1
                // and 6, so it is allowed. If no parent ticket has been called, parent_number is 1
                // and every request is rejected.
                if (last_number >= parent_number)
                {
                    var parentService = _dbContext.Services.FindOne(s => s.UniqueId == service.ParentId);
                    // The error is sent only when the parent service record exists, but the
                    // request is rejected either way.
                    if (parentService != null)
                        totemDevice.Proxy.Error(new Cloud.Domain.Shared.SignalR.ErrorModel()
                        {
                            Code = "090",
                            Title = "Operazione non valida!",
                            Message = $"Non è possibile prenotare questo servizio ora. Devi prima premere {parentService.Code} - {parentService.Name}",

                        }, System.Threading.CancellationToken.None);

                    return;
                }

            }

            var idTicket = _queueAlgo.Release(_dbContext, totem.UniqueId, idShift.Value, service.UniqueId);
            // A null ticket id from Release ends the call without notifying anyone.
            if (idTicket == null) return;

            // Each desk gets its Update before TicketReleased for the new ticket.
            foreach (var desk in _status.Desks.Values)
            {
                desk.Proxy.Update(_dbContext, desk.UniqueId, idShift.Value, System.Threading.CancellationToken.None);
                desk.Proxy.TicketReleased(_dbContext, idTicket.Value, System.Threading.CancellationToken.None);
            }

            // The totem receives the service together with the new ticket id.
            totemDevice.Proxy.TicketReleased(_dbContext, service, idTicket.Value, System.Threading.CancellationToken.None);

        }
    }
}
