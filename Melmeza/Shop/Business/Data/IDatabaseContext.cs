/*
 * Declares a unit of work over LiteDB collections, one per entity type. It must be disposed after
 * use.
 */
using LiteDB;
using Desk = Melmeza.Shop.Data.Entities.Desk;
using Monitor = Melmeza.Shop.Data.Entities.Monitor;
using Melmeza.Cloud.Data.Entities;
using Service = Melmeza.Shop.Data.Entities.Service;
using ShopEntity = Melmeza.Shop.Data.Entities.Shop;
using Shift = Melmeza.Shop.Data.Entities.Shift;
using Ticket = Melmeza.Shop.Data.Entities.Ticket;


namespace Melmeza.Shop.Business.Data
{
    public interface IDatabaseContext : IDisposable
    {
        public ILiteCollection<Desk> Desks { get; }

        public ILiteCollection<Monitor> Monitors { get; }

        public ILiteCollection<Service> Services { get; }

        public ILiteCollection<Shift> Shifts { get; }

        public ILiteCollection<Ticket> Tickets { get; }

        public ILiteCollection<Totem> Totems { get; }

        public ILiteCollection<ShopEntity> Shops { get; }

        /// <summary>
        /// LiteDatabaseContext implements this as a LiteDB checkpoint.
        /// </summary>
        public void SaveChanges();
    }
}
