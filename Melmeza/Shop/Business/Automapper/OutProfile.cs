/*
 * Maps stored Shift and Ticket entities to outgoing models. Id is ignored, so the caller must set
 * it.
 */
using AutoMapper;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Data.Entities;


namespace Melmeza.Shop.Business.Automapper
{

	public class OutProfile : Profile
	{
		public OutProfile()
		{
			CreateMap<Shift, ShiftModel>().ForMember(s => s.Id, s => s.Ignore());
			CreateMap<Ticket, TicketModel>().ForMember(s => s.Id, s => s.Ignore());
		}
	}
}
