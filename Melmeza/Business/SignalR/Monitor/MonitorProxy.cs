/*
 * Wraps a SignalR client proxy for one monitor and turns each request into a named hub message.
 * Most methods return at once when no client proxy is set, then send through Task.Run and block
 * with Wait until the send ends, while Error returns without waiting. The ticket methods read the
 * ticket, its desk and its service, flatten them into a TicketModel and send it; Update sends a
 * shift's latest called tickets as one list.
 */
using Microsoft.AspNetCore.SignalR;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Business.SignalR.Monitor;

public class MonitorProxy
{
    /// <summary>
    /// Leaves Proxy null despite its non-nullable type; the null check at the start of each method
    /// relies on this.
    /// </summary>
    public MonitorProxy()
    {
        Proxy = null!;
    }

    public MonitorProxy(IClientProxy proxy)
    {
        Proxy = proxy;
    }
    
    public IClientProxy Proxy { get; set; }
    
    public void Reload(CancellationToken cancellationToken)
    {
        if (Proxy == null)
        {
            return;
        }
            
        // Wait blocks the caller until the send task ends, so a faulted or cancelled send surfaces
        // here as an AggregateException.
        Task.Run(() => Proxy.SendAsync("Reload", cancellationToken)).Wait();

    }
    public void Upgrade(CancellationToken cancellationToken)
    { 
        if (Proxy == null)
        {
            return;
        }
        
        Task.Run(() => Proxy.SendAsync("Upgrade", cancellationToken)).Wait();

        
    }
    public void Reset(CancellationToken cancellationToken)
    {
        if (Proxy == null)
        {
            return;
        }
            

        Task.Run(() => Proxy.SendAsync("Reset", cancellationToken)).Wait();

    }
    public void TakeScreenshot(string id, CancellationToken cancellationToken)
    {
        if (Proxy == null)
        {
            return;
        }
            
        
         Task.Run(() => Proxy.SendAsync("TakeScreenshot", id, cancellationToken)).Wait();

    }
    public void Error(ErrorModel error, CancellationToken cancellationToken)
    {
        if (Proxy == null)
        { 
            return;
        }
        // This send is not waited on, so the call returns before delivery and a failed send is not
        // seen by the caller.
        _ = Task.Run(() => Proxy.SendAsync("Error", error, cancellationToken));
    }
    public void TicketCall(IDatabaseContext dbContext, Guid id, 
        CancellationToken cancellationToken)
    {
        if (Proxy == null)
        { 
            return;
        }
        
        // An unknown ticket id sends nothing.
        var ticket = dbContext.Tickets.FindOne(t => t.UniqueId == id);
        
        if (ticket == null)
        {
            return;
        }
        
        // The desk is looked up only when the ticket has a DeskId; otherwise DeskName and Desk
        // stay null in the model.
        var desk = ticket.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == ticket.DeskId) : null;
        var service = dbContext.Services.FindOne(s => s.UniqueId == ticket.ServiceId);
        
        // Desk carries the desk number as a string; of the single-ticket methods only TicketCall
        // fills it, while recall and cancel send DeskName alone.
        TicketModel model = new(){
            Id = ticket.UniqueId,
            Code = ticket.Code,
            Number = ticket.Number,
            ReleaseDate = ticket.ReleaseDate,
            DeskName = desk?.Name,
            Desk = desk?.Number?.ToString(),
            CallDate = ticket.CallDate,
            ServiceId = service.UniqueId,
            ServiceCode = service.Code ?? string.Empty,
            ServiceName = service.Name
        };        
            
        Task.Run(() => Proxy.SendAsync("TicketCall", model, cancellationToken)).Wait();

    }
    public void TicketRecall(IDatabaseContext dbContext, Guid id, 
        CancellationToken cancellationToken)
    {
        if (Proxy == null)
        { 
            return;
        }
        
        var ticket = dbContext.Tickets.FindOne(t => t.UniqueId == id);
        
        if (ticket == null)
        {
            return;
        }
        
        var desk = ticket.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == ticket.DeskId) : null;
        var service = dbContext.Services.FindOne(s => s.UniqueId == ticket.ServiceId);
        
        // Same mapping as TicketCall except that Desk, the desk number, is left unset.
        TicketModel model = new(){
            Id = ticket.UniqueId,
            Code = ticket.Code,
            Number = ticket.Number,
            ReleaseDate = ticket.ReleaseDate,
            DeskName = desk?.Name,
            CallDate = ticket.CallDate,
            ServiceId = service.UniqueId,
            ServiceCode = service.Code ?? string.Empty,
            ServiceName = service.Name
        };
        
        Task.Run(() => Proxy.SendAsync("TicketRecall", model, cancellationToken)).Wait();

    }
    
    /// <summary>
    /// Mirrors TicketRecall and differs only in the message name, TicketCancel.
    /// </summary>
    public void TicketCancel(IDatabaseContext dbContext, Guid id, 
        CancellationToken cancellationToken)
    {
        if (Proxy == null)
        { 
            return;
        }
        
        var ticket = dbContext.Tickets.FindOne(t => t.UniqueId == id);
        
        if (ticket == null)
        {
            return;
        }
        
        var desk = ticket.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == ticket.DeskId) : null;
        var service = dbContext.Services.FindOne(s => s.UniqueId == ticket.ServiceId);
        
        TicketModel model = new(){
            Id = ticket.UniqueId,
            Code = ticket.Code,
            Number = ticket.Number,
            ReleaseDate = ticket.ReleaseDate,
            DeskName = desk?.Name,
            CallDate = ticket.CallDate,
            ServiceId = service.UniqueId,
            ServiceCode = service.Code ?? string.Empty,
            ServiceName = service.Name
        };
        
        Task.Run(() => Proxy.SendAsync("TicketCancel", model, cancellationToken)).Wait();

    }
    
    public void Update(IDatabaseContext dbContext, Guid? idShift, CancellationToken cancellationToken)
    {
        List<TicketModel> tickets = new();

        // With no shift id the loop runs over an empty list, so an empty list is still sent; with
        // one, it takes at most the 25 called tickets of that shift, most recent call first.
        foreach (var ticket in idShift.HasValue ? 
            dbContext.Tickets.Query().Where(p => p.CallDate.HasValue && p.ShiftId == idShift)
                .OrderByDescending(p => p.CallDate).Limit(25).ToList() : new List<Ticket>())
        {

            // Each ticket costs two more lookups: one for its desk when set and one for its
            // service.
            var desk = ticket.DeskId.HasValue ? dbContext.Desks.FindOne(s => s.UniqueId == ticket.DeskId) : null;
            var service = dbContext.Services.FindOne(s => s.UniqueId == ticket.ServiceId);
            
            TicketModel model = new(){
                Id = ticket.UniqueId,
                Code = ticket.Code,
                Number = ticket.Number,
                ReleaseDate = ticket.ReleaseDate,
                DeskName = desk?.Name,
                CallDate = ticket.CallDate,
                ServiceId = service.UniqueId,
                ServiceCode = service.Code ?? string.Empty,
                ServiceName = service.Name
            };

            tickets.Add(model);
        }
        
        // The proxy is checked only after the queries, so the database is read even when there is
        // no client to send to.
        if (Proxy == null)
        {
            return;
        }
        
        Task.Run(() => Proxy.SendAsync("Update", tickets, cancellationToken)).Wait();
    } 
}
