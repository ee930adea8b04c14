/*
 * Creates a new database context for each Open call.
 */
namespace Melmeza.Shop.Business.Data
{
	public interface IDatabaseFactory
	{
		public IDatabaseContext Open();
	}
}
