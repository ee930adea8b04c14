/*
 * Issues, chooses and tracks queue tickets per shift through the IDatabaseContext passed to each
 * call. Release stores a new numbered ticket for a service, Next picks the waiting ticket a desk
 * should take, Call assigns a ticket to a desk, Cancel returns it to waiting, and Curr reports the
 * desk's most recently called ticket. A ticket counts as waiting while its CallDate is unset.
 */
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Data.Entities;
using System;
using System.Linq;

namespace Melmeza.Business.Services.Impl
{
    public class QueueAlgo : IQueueAlgo
    {
        /// <summary>
        /// Static, so one lock is shared by every instance; it keeps Release's read of the last
        /// number and its insert from interleaving with another Release in this process.
        /// </summary>
        private static readonly object Locker = new();
        public Guid? Next(IDatabaseContext uow, Guid idDesk, Guid idShift, Guid[] idService)
        {
            lock (Locker)
            {
                var q = uow.Tickets.Query().Where(t => t.ShiftId == idShift && !t.CallDate.HasValue);
                if (idService.Length > 0)
                {
                    q = q.Where(t => idService.Contains(t.ServiceId));
                }
                else
                {
                    // With no services given, the desk's own services are used instead, and an
                    // unknown desk yields null.
                    var d = uow.Desks.FindOne(d => d.UniqueId == idDesk);
                    if (d is null)
                        return null;
                    q = q.Where(t => d.Services.Contains(t.ServiceId));
                }
                var now = DateTime.Now;
                var l = q.Select(t => new QueueItem { Id = t.UniqueId, Priority = t.Priority, ReleaseDate = t.ReleaseDate }).ToList();
                foreach (var item in l)
                {
                    // The cast truncates the minutes before the integer division, so each full
                    // five minutes waited adds one point: priority 2 released 17.9 minutes ago
                    // becomes 2 + 17 / 5 = 5.
                    item.Priority += (int)(now - item.ReleaseDate).TotalMinutes / 5;
                }
                // Highest aged priority wins, with ties going to the earlier release.
                return l.Count > 0 ? l.OrderByDescending(t => t.Priority).ThenBy(t => t.ReleaseDate).Select(t => t.Id).FirstOrDefault() : null;
            }

        }
        public Guid? Curr(IDatabaseContext uow, Guid idDesk, Guid idShift)
        {
            lock (Locker)
            {
                try
                {
                    // Cancel clears DeskId, so cancelled tickets drop out; among the rest the
                    // latest CallDate wins, and a failing query returns null.
                    var c = uow.Tickets.Query().Where(t =>
                    t.ShiftId == idShift &&
                    t.DeskId != null &&
                    t.DeskId == idDesk).OrderByDescending(t => t.CallDate).FirstOrDefault()?.UniqueId;
                    return c;
                }
                catch
                {
                    return null;
                }
            }
        }
        public Guid? Release(IDatabaseContext uow, Guid idTotem, Guid idShift, Guid idService)
        {
            lock (Locker)
            {
                try
                {
                    var service = uow.Services.FindOne(s => s.UniqueId == idService);
                    if (service is null)
                        return null;

                    // Numbering follows the newest ticket of this service in this shift, so the
                    // first ticket of a shift gets 1.
                    var t = uow.Tickets.Query().Where(t => t.ShiftId == idShift && t.ServiceId == idService).OrderByDescending(t => t.ReleaseDate).FirstOrDefault();

                    var c = new Ticket
                    {
                        ReleaseDate = DateTime.Now,
                        ServiceId = idService,
                        ShiftId = idShift,
                        TotemId = idTotem,
                        UniqueId = Guid.NewGuid(),
                        Priority = service.Priority,
                        Timestamp = DateTime.Now,
                        Sync = false
                    };
                    // Numbers wrap: with TicketMax 99, a last number of 98 gives 99 and a last
                    // number of 99 gives 1.
                    if (t != null && t.Number < service.TicketMax)
                    {
                        c.Number = t.Number + 1;
                    }
                    else
                    {
                        c.Number = 1;
                    }
                    // Padding gives at least two digits: service code "X" yields "X07" for 7 and
                    // "X123" for 123.
                    c.Code = service.Code + c.Number.ToString().PadLeft(2, '0');
                    uow.Tickets.Insert(c);
                    uow.SaveChanges();
                    return c.UniqueId;
                }
                catch
                {
                    return null;
                }
            }

        }
        public void Call(IDatabaseContext uow, Guid idTicket, Guid idDesk)
        {
            var t = uow.Tickets.FindOne(t => t.UniqueId == idTicket);
            if (t is null)
                return;
            t.DeskId = idDesk;
            t.CallDate = DateTime.Now;
            t.Timestamp = DateTime.Now;
            t.Sync = false;
            uow.Tickets.Update(t);
            uow.SaveChanges();
        }
        public void Cancel(IDatabaseContext uow, Guid idTicket)
        {
            var t = uow.Tickets.FindOne(t => t.UniqueId == idTicket);
            if (t is null)
                return;
            // Clearing both fields makes the ticket eligible for Next again.
            t.DeskId = null;
            t.CallDate = null;
            t.Timestamp = DateTime.Now;
            t.Sync = false;
            uow.Tickets.Update(t);
            uow.SaveChanges();
        }
        private class QueueItem
        {
            public Guid? Id { get; set; }
            public int Priority { get; set; }
            public DateTime ReleaseDate { get; set; }

        }
    }
}
