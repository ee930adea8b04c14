/*
 * Declares a lookup that returns a shop's current shift, or null.
 */
using Melmeza.Shop.Business.Data;


namespace Melmeza.Business.Services
{
    public interface IShiftManager
    {
        public Guid? Current(IDatabaseContext uow, Guid idShop);
    }
}
