/*
 * Pushes queue events to connected SignalR clients through a single IClientProxy, each method
 * invoking a client method of the same name. The ticket methods look up the ticket, its desk and
 * its service and send them as a TicketModel, while Update sends a per-service summary of a desk's
 * queue. Every method sends nothing when Proxy is null, and all but Error block the caller until
 * the send task finishes.
 */
using Microsoft.AspNetCore.SignalR;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Business.Data;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Melmeza.Business.SignalR.Desk
{
    public class DeskProxy
    {
        public DeskProxy()
        {
            Proxy = null;
        }
        public DeskProxy(IClientProxy proxy)
        {
            Proxy = proxy;
        }
        /// <summary>
        /// Settable, so a proxy can be attached after using the parameterless constructor; until
        /// then nothing is sent.
        /// </summary>
        public IClientProxy Proxy { get; set; }
        public void Reload(CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            // Task.Run with Wait makes the call synchronous: the caller is held until the message
            // is handed to SignalR or the token cancels, and a failure surfaces as an
            // AggregateException.
            Task.Run(() => Proxy.SendAsync("Reload", cancellationToken)).Wait();
        }
        public void TakeScreenshot(CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            // The explicit null is sent as the single argument of the client call, whereas Reload
            // sends no argument.
            Task.Run(() => Proxy.SendAsync("TakeScreenshot", null, cancellationToken)).Wait();
        }
        public void Error(ErrorModel error, CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            // No Wait here, so the method returns at once and a failure of the send is not seen by
            // the caller.
            Task.Run(() => Proxy.SendAsync("Error", error, cancellationToken));
        }
        public void CurrentTicket(IDatabaseContext dbContext, Guid id, CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            var t = dbContext.Tickets.FindOne(t => t.UniqueId == id);

            if (t is null)
                return;
            // The desk is looked up only when the ticket has one; an uncalled ticket leaves
            // DeskName null.
            var d = t.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == t.DeskId) : null;
            var service = dbContext.Services.FindOne(s => s.UniqueId == t.ServiceId);
            var tm = new TicketModel()
            {
                Id = t.UniqueId,
                Code = t.Code,
                Number = t.Number,
                ReleaseDate = t.ReleaseDate,
                DeskName = d?.Name,
                CallDate = t.CallDate,
                ServiceId = t.ServiceId,
                ServiceCode = service.Code ?? string.Empty,
                ServiceName = service.Name
            };
            if (Proxy == null)
                return;

            Task.Run(() => Proxy.SendAsync("CurrentTicket", tm, cancellationToken)).Wait();
        }
        public void TicketReleased(IDatabaseContext dbContext, Guid id, CancellationToken cancellationToken)
        {
            // Unlike the other ticket methods, Proxy is checked only after the lookups, so the
            // database is still read when no client is attached.
            var t = dbContext.Tickets.FindOne(t => t.UniqueId == id);
            if (t is null)
                return;
            var d = t.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == t.DeskId) : null;
            var service = dbContext.Services.FindOne(s => s.UniqueId == t.ServiceId);
            var tm = new TicketModel()
            {
                Id = t.UniqueId,
                Code = t.Code,
                Number = t.Number,
                ReleaseDate = t.ReleaseDate,
                DeskName = d?.Name,
                CallDate = t.CallDate,
                ServiceId = service.UniqueId,
                ServiceCode = service.Code ?? string.Empty,
                ServiceName = service.Name
            };
            if (Proxy == null)
                return;

            Task.Run(() => Proxy.SendAsync("TicketReleased", tm, cancellationToken)).Wait();
        }
        public void TicketCall(IDatabaseContext dbContext, Guid id, CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            var t = dbContext.Tickets.FindOne(t => t.UniqueId == id);
            if (t is null)
                return;
            var d = t.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == t.DeskId) : null;
            var service = dbContext.Services.FindOne(s => s.UniqueId == t.ServiceId);
            // Only this message carries Desk, the desk's Number as text, alongside DeskId and
            // DeskName.
            var tm = new TicketModel()
            {
                Id = t.UniqueId,
                Code = t.Code,
                Number = t.Number,
                ReleaseDate = t.ReleaseDate,
                DeskId = t.DeskId,
                DeskName = d?.Name,
                Desk = d?.Number?.ToString(),
                CallDate = t.CallDate,
                ServiceId = service.UniqueId,
                ServiceCode = service.Code ?? string.Empty,
                ServiceName = service.Name
            };

            Task.Run(() => Proxy.SendAsync("TicketCall", tm, cancellationToken)).Wait();
        }
        public void TicketRecall(IDatabaseContext dbContext, Guid id, CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            var t = dbContext.Tickets.FindOne(t => t.UniqueId == id);
            if (t is null)
                return;
            var d = t.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == t.DeskId) : null;
            var service = dbContext.Services.FindOne(s => s.UniqueId == t.ServiceId);
            // Same payload as TicketCall except that Desk is left unset.
            var tm = new TicketModel()
            {
                Id = t.UniqueId,
                Code = t.Code,
                Number = t.Number,
                ReleaseDate = t.ReleaseDate,
                DeskId = t.DeskId,
                DeskName = d?.Name,
                CallDate = t.CallDate,
                ServiceId = service.UniqueId,
                ServiceCode = service.Code ?? string.Empty,
                ServiceName = service.Name
            };
            Task.Run(() => Proxy.SendAsync("TicketRecall", tm, cancellationToken)).Wait();
        }
        public void TicketCancel(IDatabaseContext dbContext, Guid id, CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            var t = dbContext.Tickets.FindOne(t => t.UniqueId == id);
            if (t is null)
                return;
            var d = t.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == t.DeskId) : null;
            var service = dbContext.Services.FindOne(s => s.UniqueId == t.ServiceId);
            // DeskId is not set here, and DeskName is null whenever the ticket's DeskId has been
            // cleared.
            var tm = new TicketModel()
            {
                Id = t.UniqueId,
                Code = t.Code,
                Number = t.Number,
                ReleaseDate = t.ReleaseDate,
                DeskName = d?.Name,
                CallDate = t.CallDate,
                ServiceId = service.UniqueId,
                ServiceCode = service.Code ?? string.Empty,
                ServiceName = service.Name
            };
            Task.Run(() => Proxy.SendAsync("TicketCancel", tm, cancellationToken)).Wait();
        }
        public void Empty(CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            Task.Run(() => Proxy.SendAsync("Empty", cancellationToken)).Wait();
        }
        public void Upgrade(CancellationToken cancellationToken)
        {
            if (Proxy == null)
                return;

            Task.Run(() => Proxy.SendAsync("Upgrade", cancellationToken)).Wait();
        }
        /// <summary>
        /// A summary is sent only when the desk exists; a missing desk sends nothing.
        /// </summary>
        public void Update(IDatabaseContext dbContext, Guid idDesk, Guid? idShift, CancellationToken cancellationToken)
        {
            var d = dbContext.Desks.FindOne(d => d.UniqueId == idDesk);
            if (d is not null)
            {
                var dto = new SportelloModel
                {
                    Id = d.UniqueId,
                    Name = d.Name
                };
                // Without a shift the ticket list is empty, so every service reports a queue of 0
                // and a waiting time of 0.
                var q = (idShift.HasValue ? dbContext.Tickets.Query().Where(t => t.ShiftId == idShift).ToList() : new()) ?? new();

                // One entry per service on the desk, in the desk's order; tickets of other
                // services in the shift are ignored.
                foreach (var serviceId in d.Services)
                {
                    var s = dbContext.Services.FindOne(d => d.UniqueId == serviceId);
                    var oldest = q.Where(t => t.CallDate == null && t.ServiceId == serviceId).OrderBy(t => t.ReleaseDate).FirstOrDefault();
                    var queueLength = q.Where(t => t.ServiceId == serviceId && t.CallDate == null).Count();
                    // WaitingTime is whole minutes since the oldest uncalled ticket of the service
                    // was released, truncated so 12.8 minutes gives 12, and 0 when none waits;
                    // Queue counts every uncalled ticket of that service in the shift.
                    dto.Services.Add(new ServizioModel()
                    {
                        Id = s.UniqueId,
                        Codice = s.Code,
                        Nome = s.Name,
                        WaitingTime = oldest is null ? 0 : (int)(DateTime.Now - oldest.ReleaseDate).TotalMinutes,
                        Queue = queueLength,
                    });
                }

                if (Proxy == null)
                    return;

                Task.Run(() => Proxy.SendAsync("Update", dto, cancellationToken)).Wait();
            }
        }
    }
}
