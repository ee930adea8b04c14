/*
 * Implements the database context over one LiteDB database. The context owns that database, so
 * disposing the context also closes it.
 */
using LiteDB;
using Desk = Melmeza.Shop.Data.Entities.Desk;
using Monitor = Melmeza.Shop.Data.Entities.Monitor;
using Totem = Melmeza.Cloud.Data.Entities.Totem;
using Service = Melmeza.Shop.Data.Entities.Service;
using ShopEntity = Melmeza.Shop.Data.Entities.Shop;
using Shift = Melmeza.Shop.Data.Entities.Shift;
using Ticket = Melmeza.Shop.Data.Entities.Ticket;


namespace Melmeza.Shop.Business.Data
{
	public class LiteDatabaseContext : IDatabaseContext, IDisposable
	{
		private ILiteDatabase _db;

		public LiteDatabaseContext(ILiteDatabase db)
		{
			_db = db;
		}

		/// <summary>
		/// GetCollection is called on every access with the collection name taken from the type
		/// name, so repeated reads reach the same stored collection.
		/// </summary>
		public ILiteCollection<Desk> Desks => _db.GetCollection<Desk>();

		public ILiteCollection<Monitor> Monitors => _db.GetCollection<Monitor>();

		public ILiteCollection<Service> Services => _db.GetCollection<Service>();

		public ILiteCollection<Shift> Shifts => _db.GetCollection<Shift>();

		public ILiteCollection<Ticket> Tickets => _db.GetCollection<Ticket>();

		public ILiteCollection<Totem> Totems => _db.GetCollection<Totem>();

		public ILiteCollection<ShopEntity> Shops => _db.GetCollection<ShopEntity>();

		/// <summary>
		/// LiteDB commits each write on its own; Checkpoint copies logged pages into the main data
		/// file.
		/// </summary>
		public void SaveChanges()
		{
			_db.Checkpoint();
		}

		public void Dispose()
		{
			_db.Dispose();
		}
	}
}
