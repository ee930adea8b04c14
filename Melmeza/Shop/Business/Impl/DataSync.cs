/*
 * Keeps a shop's local database in step with a cloud web API through a RestClient, an AutoMapper
 * mapper and the database context, all set in the constructor. DownloadData fetches the shop's
 * full model from the cloud and passes it to UpdateData, which reconciles shops, services, desks,
 * monitors and totems, then saves once. Each reconcile step upserts the incoming records and
 * deletes local ones the cloud no longer lists, returning the affected UniqueIds. UploadData works
 * the other way, posting unsynced shifts, then tickets, and marking them synced only when the
 * cloud confirms.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Business.Config;
using Melmeza.Shop.Business.Data;
using RestSharp;
using AutoMapper;
using Microsoft.Extensions.Options;

namespace Melmeza.Shop.Business.Impl;

public class DataSync : IDataSync
{
    /// <summary>
    /// Copies cloud models onto local entities in place, so entity fields the mapping does not set
    /// keep their values.
    /// </summary>
    protected readonly IMapper _mapper;

    /// <summary>
    /// Built once from the configured cloud base URL; every request path below is relative to it.
    /// </summary>
    protected readonly RestClient _restClient;
    protected readonly IDatabaseContext _dbContext;

    public DataSync(IDatabaseContext local, IOptions<CloudOptions> config, IMapper mapper)
    {
        _mapper = mapper;

        _dbContext = local;
        _restClient = new RestClient(config.Value.Url);
    }

    /// <summary>
    /// Returns an empty DataSyncChanges, with nothing written locally, when the status is not 200,
    /// the body is blank, the JSON is null, Data is null or Result is "KO".
    /// </summary>
    public DataSyncChanges DownloadData(string code)
    {
        DataSyncChanges result = new DataSyncChanges();
        var request = new RestRequest("/api/shops/{code}/full", Method.Get).AddUrlSegment("code", code);
        request.Timeout = new TimeSpan(0, 0, 10);
        // Runs the async GET on the thread pool and blocks until it finishes; an exception thrown
        // by the call surfaces from Wait wrapped in an AggregateException.
        var _response = Task.Run(() => _restClient.GetAsync(request));
        _response.Wait();
        var response = _response.Result;

        if (response.StatusCode != HttpStatusCode.OK)
        {
            return result;
        }

        if (string.IsNullOrWhiteSpace(response.Content))
        {
            return result;
        }

        // Case-insensitive matching lets camelCase JSON from the API fill the PascalCase model
        // properties.
        var apiResponse = JsonSerializer.Deserialize<ApiResponse<ShopFullModel>>(response.Content,
            new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });

        if (apiResponse == null || apiResponse.Data == null || apiResponse.Result == "KO")
        {
            return result;
        }

        result = UpdateData(apiResponse.Data);

        return result;
    }

    /// <summary>
    /// A null collection in the model skips that entity kind entirely, leaving its local rows
    /// untouched, while an empty array deletes all of them. Insert, Update and Delete calls from
    /// every step are committed by the single SaveChanges at the end.
    /// </summary>
    public DataSyncChanges UpdateData(ShopFullModel model)
    {
        DataSyncChanges result = new DataSyncChanges();
        if (model.Shop != null)
        {
            result.Shops.AddRange(UpdateShop(model.Shop));
        }

        if (model.Services != null)
        {
            result.Services.AddRange(UpdateServices(model.Services));
        }

        if (model.Desks != null)
        {
            result.Desks.AddRange(UpdateDesks(model.Desks));
        }

        if (model.Monitors != null)
        {
            result.Monitors.AddRange(UpdateMonitors(model.Monitors));
        }

        if (model.Totems != null)
        {
            result.Totems.AddRange(UpdateTotems(model.Totems));
        }

        _dbContext.SaveChanges();
        return result;
    }

    /// <summary>
    /// Result holds the incoming shop's id if it was inserted or updated, plus the id of every
    /// other local shop, each of which is deleted so only the cloud's shop remains.
    /// </summary>
    public IList<Guid> UpdateShop(ShopModel shop_c)
    {
        List<Guid> result = new List<Guid>();
        Shop.Data.Entities.Shop? shop = _dbContext.Shops.FindOne(s => s.UniqueId == shop_c.UniqueId);
        if (shop == null)
        {
            shop = new Shop.Data.Entities.Shop();
            _mapper.Map<ShopModel, Shop.Data.Entities.Shop>(shop_c, shop);
            shop.Timestamp = DateTime.Now;
            _dbContext.Shops.Insert(shop);
            if (!result.Contains(shop.UniqueId))
            {
                result.Add(shop.UniqueId);
            }
        }
        else
        {
            // The local Timestamp records when this store last wrote the row, not the cloud's own
            // stamp. A cloud change applies only if it is later: a row written locally at 10:00
            // ignores a cloud stamp of 09:30 and takes one of 10:05.
            if (shop.Timestamp < shop_c.Timestamp)
            {
                _mapper.Map<ShopModel, Shop.Data.Entities.Shop>(shop_c, shop);
                shop.Timestamp = DateTime.Now;
                _dbContext.Shops.Update(shop);

                if (!result.Contains(shop.UniqueId))
                {
                    result.Add(shop.UniqueId);
                }
            }
        }

        // Every shop whose UniqueId differs from the incoming one counts as stale.
        var shops = _dbContext.Shops.Query().Where(s => s.UniqueId != shop_c.UniqueId).ToList();
        foreach (var s_d in shops)
        {
            if (!result.Contains(s_d.UniqueId))
            {
                result.Add(s_d.UniqueId);
            }

            _dbContext.Shops.Delete(s_d.Id);
        }

        return result;
    }

    /// <summary>
    /// Result lists each service inserted or updated, then each deleted one. For local {A, B, C}
    /// and incoming {A, B} where only A is newer in the cloud, the result is [A, C] and C is
    /// removed.
    /// </summary>
    public IList<Guid> UpdateServices(ServiceModel[] services)
    {
        List<Guid> result = new List<Guid>();
        foreach (var service in services)
        {
            var u = UpdateService(service);
            if (u.HasValue && !result.Contains(u.Value))
            {
                result.Add(u.Value);
            }
        }

        // Keeps local services whose UniqueId is missing from the incoming array; these are the
        // rows to delete.
        var ds = _dbContext.Services.Query().Where(s =>
            !services.Select(s => s.UniqueId).Contains(s.UniqueId)).ToList();
        foreach (var d in ds)
        {
            if (!result.Contains(d.UniqueId))
            {
                result.Add(d.UniqueId);
            }

            _dbContext.Services.Delete(d.Id);
        }

        return result;
    }

    /// <summary>
    /// Returns the UniqueId when a row is inserted or overwritten, and null when the local row is
    /// already as new or newer.
    /// </summary>
    public Guid? UpdateService(ServiceModel service_c)
    {
        Guid? result = null;
        Shop.Data.Entities.Service? service = _dbContext.Services.Query().Where(s => s.UniqueId == service_c.UniqueId)
            .FirstOrDefault();
        if (service == null)
        {
            service = new Shop.Data.Entities.Service();
            _mapper.Map<ServiceModel, Shop.Data.Entities.Service>(service_c, service);
            // Shop and parent links come from the model's UniqueId fields rather than the mapping,
            // and an insert sets both.
            service.ShopId = service_c.ShopUniqueId;
            service.Timestamp = DateTime.Now;
            service.ParentId = service_c.ParentUniqueId;
            _dbContext.Services.Insert(service);
            result = service.UniqueId;
        }
        else
        {
            if (service.Timestamp < service_c.Timestamp)
            {
                _mapper.Map<ServiceModel, Shop.Data.Entities.Service>(service_c, service);
                service.Timestamp = DateTime.Now;
                // An update reassigns only ParentId here; ShopId keeps whatever value the mapping
                // leaves.
                service.ParentId = service_c.ParentUniqueId;
                _dbContext.Services.Update(service);
                result = service.UniqueId;
            }
        }

        return result;
    }

    /// <summary>
    /// Follows the same upsert-then-prune pattern as UpdateServices, over desks.
    /// </summary>
    public IList<Guid> UpdateDesks(DeskModel[] desks)
    {
        List<Guid> result = new List<Guid>();
        foreach (var desk in desks)
        {
            var u = UpdateDesk(desk);
            if (u.HasValue && !result.Contains(u.Value))
            {
                result.Add(u.Value);
            }
        }

        var ds = _dbContext.Desks.Query().Where(s => !desks.Select(s => s.UniqueId).Contains(s.UniqueId)).ToList();
        foreach (var d in ds)
        {
            if (!result.Contains(d.UniqueId))
            {
                result.Add(d.UniqueId);
            }

            _dbContext.Desks.Delete(d.Id);
        }

        return result;
    }

    /// <summary>
    /// Desks store their services as a list of service UniqueIds rather than as nested objects.
    /// </summary>
    public Guid? UpdateDesk(DeskModel desk_c)
    {
        Guid? result = null;
        Shop.Data.Entities.Desk? desk = _dbContext.Desks.Query().Where(s => s.UniqueId == desk_c.UniqueId)
            .FirstOrDefault();
        if (desk == null)
        {
            desk = new Shop.Data.Entities.Desk();
            _mapper.Map<DeskModel, Shop.Data.Entities.Desk>(desk_c, desk);
            desk.ShopId = desk_c.ShopUniqueId;
            desk.Timestamp = DateTime.Now;
            // The list is replaced only when the model carries one; a null Services leaves the
            // list as the mapping left it.
            if (desk_c.Services != null)
            {
                desk.Services.Clear();
                desk.Services.AddRange(desk_c.Services.Select(s => s.UniqueId));
            }

            _dbContext.Desks.Insert(desk);
            result = desk.UniqueId;
        }
        else
        {
            // Same newer-timestamp rule as the other entity kinds; an older or equal cloud stamp
            // changes nothing and yields null.
            if (desk.Timestamp < desk_c.Timestamp)
            {
                _mapper.Map<DeskModel, Shop.Data.Entities.Desk>(desk_c, desk);
                desk.Timestamp = DateTime.Now;
                if (desk_c.Services != null)
                {
                    desk.Services.Clear();
                    desk.Services.AddRange(desk_c.Services.Select(s => s.UniqueId));
                }

                _dbContext.Desks.Update(desk);
                result = desk.UniqueId;
            }
        }

        return result;
    }

    /// <summary>
    /// Same upsert-then-prune pattern, over monitors; an empty array deletes every local monitor.
    /// </summary>
    public IList<Guid> UpdateMonitors(MonitorModel[] monitors)
    {
        List<Guid> result = new List<Guid>();
        foreach (var monitor in monitors)
        {
            var u = UpdateMonitor(monitor);
            if (u.HasValue && !result.Contains(u.Value))
            {
                result.Add(u.Value);
            }
        }

        var ds = _dbContext.Monitors.Query().Where(s =>
            !monitors.Select(s => s.UniqueId).Contains(s.UniqueId)).ToList();
        foreach (var d in ds)
        {
            if (!result.Contains(d.UniqueId))
            {
                result.Add(d.UniqueId);
            }

            _dbContext.Monitors.Delete(d.Id);
        }

        return result;
    }

    /// <summary>
    /// Looks the monitor up by UniqueId, inserts it with its shop link if absent, or overwrites it
    /// when the cloud stamp is newer.
    /// </summary>
    public Guid? UpdateMonitor(MonitorModel monitor_c)
    {
        Guid? result = null;
        Shop.Data.Entities.Monitor? monitor = _dbContext.Monitors.FindOne(s => s.UniqueId == monitor_c.UniqueId);
        if (monitor == null)
        {
            monitor = new Shop.Data.Entities.Monitor();
            _mapper.Map<MonitorModel, Shop.Data.Entities.Monitor>(monitor_c, monitor);
            monitor.ShopId = monitor_c.ShopUniqueId;
            monitor.Timestamp = DateTime.Now;
            _dbContext.Monitors.Insert(monitor);
            result = monitor.UniqueId;
        }
        else
        {
            if (monitor.Timestamp < monitor_c.Timestamp)
            {
                _mapper.Map<MonitorModel, Shop.Data.Entities.Monitor>(monitor_c, monitor);
                monitor.Timestamp = DateTime.Now;
                _dbContext.Monitors.Update(monitor);
                result = monitor.UniqueId;
            }
        }

        return result;
    }

    /// <summary>
    /// Same upsert-then-prune pattern, over totems; the returned ids mix updated and deleted totems
    /// without telling them apart.
    /// </summary>
    public IList<Guid> UpdateTotems(TotemModel[] totems)
    {
        List<Guid> result = new List<Guid>();
        foreach (var totem in totems)
        {
            var u = UpdateTotem(totem);
            if (u.HasValue && !result.Contains(u.Value))
            {
                result.Add(u.Value);
            }
        }

        var ds = _dbContext.Totems.Query().Where(s =>
            !totems.Select(s => s.UniqueId).Contains(s.UniqueId)).ToList();
        foreach (var d in ds)
        {
            if (!result.Contains(d.UniqueId))
            {
                result.Add(d.UniqueId);
            }

            _dbContext.Totems.Delete(d.Id);
        }

        return result;
    }

    /// <summary>
    /// Totem rows use the Cloud.Data.Entities.Totem type, mapped from TotemModel in the same way as
    /// the other entity kinds.
    /// </summary>
    public Guid? UpdateTotem(TotemModel totem_c)
    {
        Guid? result = null;
        Cloud.Data.Entities.Totem? totem = _dbContext.Totems.FindOne(s => s.UniqueId == totem_c.UniqueId);
        if (totem == null)
        {
            totem = new Cloud.Data.Entities.Totem();
            _mapper.Map<TotemModel, Cloud.Data.Entities.Totem>(totem_c, totem);
            totem.ShopId = totem_c.ShopUniqueId;
            totem.Timestamp = DateTime.Now;
            _dbContext.Totems.Insert(totem);
            result = totem.UniqueId;
        }
        else
        {
            if (totem.Timestamp < totem_c.Timestamp)
            {
                _mapper.Map<TotemModel, Cloud.Data.Entities.Totem>(totem_c, totem);
                totem.Timestamp = DateTime.Now;
                _dbContext.Totems.Update(totem);
                result = totem.UniqueId;
            }
        }

        return result;
    }

    /// <summary>
    /// Shifts are sent before tickets, each in its own request, so a failed ticket upload does not
    /// undo shifts already marked as synced.
    /// </summary>
    public void UploadData(string code)
    {
        UploadShifts(code);
        UploadTickets(code);
    }

    public void UploadShifts(string code)
    {
        // Picks up every shift not yet confirmed by the cloud, so a failed upload is simply
        // retried on the next call.
        var shifts = _dbContext.Shifts.Query().Where(t => t.Sync == false).ToList();
        List<ShiftModel> models = new List<ShiftModel>();
        foreach (var shift in shifts)
        {
            var item = _mapper.Map<ShiftModel>(shift);
            models.Add(item);
        }

        // With nothing pending, no request is sent.
        if (models.Count > 0)
        {
            var request = new RestRequest("/api/shift/upload", Method.Post);
            request.AddQueryParameter("shopCode", code);
            // Five-minute timeout, much longer than the ten seconds used for download, because the
            // whole pending batch goes in one body.
            request.Timeout = new TimeSpan(0, 5, 0);
            request.AddBody(models);
            var _response = Task.Run(() => _restClient.PostAsync(request));
            _response.Wait();
            var response = _response.Result;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    var apiResponse = JsonSerializer.Deserialize<ApiResponse<bool>>(response.Content,
                        new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });

                    if (apiResponse == null || apiResponse.Result == "KO")
                    {
                        return;
                    }

                    // Rows are flagged as synced only when the cloud returns 200, a non-blank
                    // body, a Result other than "KO" and Data true. Any other outcome leaves every
                    // row pending.
                    if (apiResponse.Data == true)
                    {
                        foreach (var shift in shifts)
                        {
                            shift.Sync = true;
                            shift.Timestamp = DateTime.Now;
                            _dbContext.Shifts.Update(shift);
                        }
                    }
                }
            }
        }
    }

    public void UploadTickets(string code)
    {
        // Mirrors UploadShifts for tickets: collects unsynced rows, posts them in one batch and
        // flags them only on confirmation.
        var tickets = _dbContext.Tickets.Query().Where(t => t.Sync == false).ToList();
        List<TicketModel> models = new List<TicketModel>();
        foreach (var ticket in tickets)
        {
            var item = _mapper.Map<TicketModel>(ticket);
            models.Add(item);
        }

        if (models.Count > 0)
        {
            var request = new RestRequest("/api/ticket/upload", Method.Post);
            request.AddQueryParameter("shopCode", code);
            request.Timeout = new TimeSpan(0, 5, 0);
            request.AddBody(models);
            var _response = Task.Run(() => _restClient.PostAsync(request));
            _response.Wait();
            var response = _response.Result;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                if (!string.IsNullOrWhiteSpace(response.Content))
                {
                    var apiResponse = JsonSerializer.Deserialize<ApiResponse<bool>>(response.Content,
                        new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });

                    if (apiResponse == null || apiResponse.Result == "KO")
                    {
                        return;
                    }

                    // The same list read at the start is marked, so tickets added while the
                    // request was running stay unsynced for the next upload.
                    if (apiResponse.Data == true)
                    {
                        foreach (var ticket in tickets)
                        {
                            ticket.Sync = true;
                            ticket.Timestamp = DateTime.Now;
                            _dbContext.Tickets.Update(ticket);
                        }
                    }
                }
            }
        }
    }
}
