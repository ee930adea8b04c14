/*
 * Declares synchronisation between the local shop data and the cloud's web API models. There are
 * two kinds of operation. Whole-shop downloads and uploads are keyed by a code. Per-entity updates
 * take one model or an array and return the ids they affected. The whole-shop calls instead return
 * a DataSyncChanges.
 */
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Business.Impl;
using System.Collections.Generic;

namespace Melmeza.Shop.Business
{

	public interface IDataSync
	{
		public DataSyncChanges DownloadData(string code);

		public DataSyncChanges UpdateData(ShopFullModel model);

		public Guid? UpdateDesk(DeskModel desk_c);

		public IList<Guid> UpdateDesks(DeskModel[] desks);

		public Guid? UpdateMonitor(MonitorModel monitor_c);

		public IList<Guid> UpdateMonitors(MonitorModel[] monitors);

		public Guid? UpdateService(ServiceModel service_c);

		public IList<Guid> UpdateServices(ServiceModel[] services);

		public IList<Guid> UpdateShop(ShopModel shop_c);

		public Guid? UpdateTotem(TotemModel totem_c);

		public IList<Guid> UpdateTotems(TotemModel[] totems);

		public void UploadData(string code);

		public void UploadShifts(string code);

		public void UploadTickets(string code);
	}
}
