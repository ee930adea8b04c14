/*
 * Keeps three concurrent dictionaries of connected desks, totems and monitors, keyed by strings
 * the callers supply, and answers lookups over them. Single-device lookups scan the stored values
 * for a matching UniqueId and return that client's proxy. The All methods copy every non-null
 * proxy into a list. GetStatus builds a snapshot that reports each stored device as online.
 */
using System.Collections.Concurrent;
using Melmeza.Business.SignalR.Desk;
using Melmeza.Business.SignalR.Monitor;
using Melmeza.Business.SignalR.Totem;
using Melmeza.Cloud.Domain.Shared.SignalR;

namespace Melmeza.Business.SignalR;

public class DevicesContext
{
    private readonly ConcurrentDictionary<string, DeskClient> _desks;
    private readonly ConcurrentDictionary<string, TotemClient> _totems;
    private readonly ConcurrentDictionary<string, MonitorClient> _monitors;
    
    public DevicesContext()
    {
        _desks = [];
        _totems = [];
        _monitors = [];
    }
    
    public ConcurrentDictionary<string, DeskClient> Desks => _desks;
    public ConcurrentDictionary<string, TotemClient> Totems => _totems;
    public ConcurrentDictionary<string, MonitorClient> Monitors => _monitors;
    
    /// <summary>
    /// Linear scan over every totem: if several entries share the id, the one the dictionary
    /// enumerates first wins, and no match gives null.
    /// </summary>
    public TotemProxy? Totem(Guid id)
    {
        var totem = Totems.Values.Where(t => t.UniqueId == id && t.Proxy != null).FirstOrDefault();
        return totem?.Proxy;
    }
    public MonitorProxy? Monitor(Guid id)
    {
        var monitor = Monitors.Values.Where(t => t.UniqueId == id && t.Proxy != null).FirstOrDefault();
        return monitor?.Proxy;
    }
    public DeskProxy? Desk(Guid id)
    {
        var desk = Desks.Values.Where(t => t.UniqueId == id && t.Proxy != null).FirstOrDefault();
        return desk?.Proxy;
    }
    /// <summary>
    /// ToList takes a snapshot, so later adds or removes in the dictionary do not change the
    /// returned sequence.
    /// </summary>
    public IEnumerable<TotemProxy> AllTotems()
    {
        return Totems.Values.Where(t => t.Proxy != null).Select(t => t.Proxy).ToList();
    }
    public IEnumerable<MonitorProxy> AllMonitors()
    {
        return Monitors.Values.Where(t => t.Proxy != null).Select(t => t.Proxy).ToList();
    }
    public IEnumerable<DeskProxy> AllDesks()
    {
        return Desks.Values.Where(t => t.Proxy != null).Select(t => t.Proxy).ToList();
    }

    /// <summary>
    /// No connection check is made: every stored entry is reported with IsOnline true, and id is
    /// only copied into the result.
    /// </summary>
    public StatusModel GetStatus(Guid id)
    {
        return new StatusModel()
        {
            UniqueId = id,
            Desks = Desks.Values.Select(d => new DeviceStatus()
            {
                UniqueId = d.UniqueId,
                IsOnline = true
            }).ToArray(),
            Monitors = Monitors.Values.Select(m => new DeviceStatus()
            {
                UniqueId = m.UniqueId,
                IsOnline = true
            }).ToArray(),
            Totems = Totems.Values.Select(t => new DeviceStatus()
            {
                UniqueId = t.UniqueId,
                IsOnline = true
            }).ToArray()  
        };
    }
}
