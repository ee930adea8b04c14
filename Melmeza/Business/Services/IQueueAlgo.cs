/*
 * Declares the ticket-queue operations. Each operation runs against an IDatabaseContext supplied
 * by the caller, so the caller owns its lifetime and saving. Lookups return a Guid that may be
 * null.
 */
using Melmeza.Shop.Data.Entities;
using Melmeza.Shop.Business.Data;


namespace Melmeza.Business.Services
{

	public interface IQueueAlgo
	{
		public Guid? Next(IDatabaseContext uow, Guid idDesk, Guid idShift, Guid[] idService);

		public Guid? Curr(IDatabaseContext uow, Guid idDesk, Guid idShift);

		public void Call(IDatabaseContext uow, Guid idTicket, Guid idDesk);

		public Guid? Release(IDatabaseContext uow, Guid idTotem, Guid idShift, Guid idService);

		public void Cancel(IDatabaseContext uow, Guid idTicket);
	}
}
