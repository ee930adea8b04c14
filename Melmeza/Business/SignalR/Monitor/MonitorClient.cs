/*
 * Holds one connected monitor's ids, its shop and connection ids, and a MonitorProxy that starts
 * with no client proxy set.
 */
using LiteDB;

namespace Melmeza.Business.SignalR.Monitor;

public class MonitorClient
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public MonitorClient()
    {
        ShopUniqueId = Guid.Empty;
        ConnectionId = string.Empty;
        Proxy = new MonitorProxy();
    }
    
    public Guid UniqueId { get; set; }
    public Guid ShopUniqueId { get; set; }
    public string ConnectionId { get; set; }
    public MonitorProxy Proxy { get; set; }
}
