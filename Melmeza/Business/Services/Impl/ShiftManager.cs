using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Business.Services.Impl
{
    /// <summary>
    /// Un turno per negozio e per giorno. Locker è statico come in QueueAlgo, così due chiamate
    /// contemporanee non aprono due turni.
    /// </summary>
    public class ShiftManager : IShiftManager
    {
        private static readonly object Locker = new();

        public Guid? Current(IDatabaseContext uow, Guid idShop)
        {
            lock (Locker)
            {
                var now = DateTime.Now;
                var changed = false;
                Shift? current = null;
                foreach (var s in uow.Shifts.Query().Where(s => s.ShopId == idShop && s.EndDate == null).ToList().OrderByDescending(s => s.StartDate))
                {
                    if (current == null && s.StartDate.Date == now.Date)
                    {
                        current = s;
                        continue;
                    }
                    // Turno di un giorno precedente: si chiude e torna da inviare al Cloud.
                    s.EndDate = now;
                    s.Sync = false;
                    s.Timestamp = now;
                    uow.Shifts.Update(s);
                    changed = true;
                }

                if (current == null)
                {
                    current = new Shift
                    {
                        UniqueId = Guid.NewGuid(),
                        ShopId = idShop,
                        StartDate = now,
                        Sync = false,
                        Timestamp = now
                    };
                    uow.Shifts.Insert(current);
                    changed = true;
                }
                if (changed)
                    uow.SaveChanges();
                return current.UniqueId;
            }
        }
    }
}
