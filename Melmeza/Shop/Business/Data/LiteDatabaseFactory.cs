using LiteDB;


namespace Melmeza.Shop.Business.Data
{
	public class LiteDatabaseFactory : IDatabaseFactory
	{
		private readonly string _dbPath;

		public LiteDatabaseFactory(string dbPath)
		{
			_dbPath = dbPath;
		}

		public IDatabaseContext Open()
		{
			// Each call opens a fresh database in shared connection mode, which lets several
			// instances use the file. The caller must dispose the returned context.
			var db = new LiteDatabase("Filename=" + _dbPath + ";Connection=shared");
			return new LiteDatabaseContext(db);
		}
	}
}
