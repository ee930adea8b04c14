/*
 * Defines an AutoMapper profile that copies incoming web API models onto shop entities. Every map
 * ignores Id. Most maps also ignore ShopId, ParentId or Services, so mapping onto an existing
 * entity keeps its key and links; the caller must set these itself. Shop also keeps its own
 * Timestamp.
 */
using AutoMapper;
using LiteDB;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Data.Entities;
using CloudTotem = Melmeza.Cloud.Data.Entities.Totem;


namespace Melmeza.Shop.Business.Automapper
{
	public class InProfile : Profile
	{
		public InProfile()
		{
			CreateMap<ShopModel, Melmeza.Shop.Data.Entities.Shop>()
				.ForMember(m => m.Id, opt => opt.Ignore())
				.ForMember(m => m.Timestamp, opt => opt.Ignore());
			
			CreateMap<MonitorModel, Melmeza.Shop.Data.Entities.Monitor>()
				.ForMember(m => m.Id, opt => opt.Ignore())
				.ForMember(m => m.ShopId, opt => opt.Ignore());
			
			CreateMap<DeskModel, Desk>()
				.ForMember(m => m.Id, opt => opt.Ignore())
				.ForMember(m => m.Services, opt => opt.Ignore())
				.ForMember(m => m.ShopId, opt => opt.Ignore());
			
			CreateMap<ServiceModel, Service>()
				.ForMember(m => m.Id, opt => opt.Ignore())
				.ForMember(m => m.ShopId, opt => opt.Ignore())
				.ForMember(m => m.ParentId, opt => opt.Ignore());

			// The target is the cloud Totem entity through an alias, the same type that
			// IDatabaseContext.Totems stores.
			CreateMap<TotemModel, CloudTotem>()
				.ForMember(m => m.Id, opt => opt.Ignore())
				.ForMember(m => m.ShopId, opt => opt.Ignore());
		}
	}
}
