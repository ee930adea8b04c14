/*
 * Wraps a nullable SignalR client proxy for one totem and sends named hub messages through it,
 * skipping the send when no proxy is set. Upgrade blocks on its send with Wait, while the other
 * methods start the send on Task.Run and return without waiting. TicketReleased builds a
 * TicketModel from the ticket, the given service and that service's shop, adding the formatted
 * release date and time and the shift's waiting count.
 */
using Microsoft.AspNetCore.SignalR;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Business.SignalR.Totem;

public class TotemProxy
{
    public TotemProxy()
    {
    }

    public TotemProxy(IClientProxy proxy)
    {
        Proxy = proxy;
    }
    
    public IClientProxy? Proxy { get; set; }

    public void Reload(CancellationToken cancellationToken)
    {
        if (Proxy == null)
        {
            return;
        }
            
        _ = Task.Run(() => Proxy.SendAsync("Reload", cancellationToken));
    }
    public void Upgrade(CancellationToken cancellationToken)
    {
        if (Proxy == null)
        {
            return;
        }

        Task.Run(() =>  Proxy.SendAsync("Upgrade", cancellationToken)).Wait();
    }
    public void TakeScreenshot(CancellationToken cancellationToken)
    {
        if (Proxy == null)
        { 
            return;
        }

        // Passes null as the single argument, so the client receives one null parameter.
        _ = Task.Run(() => Proxy.SendAsync("TakeScreenshot", null, cancellationToken));
    }
    public void Error(ErrorModel error, CancellationToken cancellationToken)
    {
        if (Proxy == null)
        { 
            return;
        }

        _ = Task.Run(() => Proxy.SendAsync("Error", error, cancellationToken));
    }

    public void TicketReleased(IDatabaseContext dbContext, Service service, Guid idTicket,
        CancellationToken cancellationToken)
    {
        // A missing ticket, or a service whose ShopId matches no shop, ends the call without
        // sending.
        Ticket? ticket = dbContext.Tickets.FindOne(t => t.UniqueId == idTicket);
        
        if (ticket == null)
        {
            return;
        }
        
        Shop.Data.Entities.Shop? shop = dbContext.Shops.Query().Where(s => s.UniqueId == service.ShopId).FirstOrDefault();
        if (shop == null)
        {
            return;   
        }
        
        TicketModel model = new();
        model.Id = ticket.UniqueId;
        model.Code = ticket.Code;
        model.Number = ticket.Number;
        model.ReleaseDate = ticket.ReleaseDate;
        // In these custom formats, '/' and ':' are replaced by the current culture's date and time
        // separators.
        model.ReleaseDateString = ticket.ReleaseDate.ToString("dd/MM/yyyy");
        model.ReleaseHourString = ticket.ReleaseDate.ToString("HH:mm:ss");
        model.ServiceId = service.UniqueId;
        model.ServiceCode = service.Code ?? string.Empty;
        model.ServiceName = service.Name;
        model.ShopName = shop.Name;
        // Queue counts the shift's tickets that have no CallDate yet, which includes this ticket
        // while it is uncalled.
        model.Queue = dbContext.Tickets.Query().Where(t => t.ShiftId == ticket.ShiftId && !t.CallDate.HasValue).Count();
            
        if (Proxy == null)
        {
            return;
        }
        
        _ = Task.Run(() => Proxy.SendAsync("TicketReleased", model, cancellationToken));
    }
}
