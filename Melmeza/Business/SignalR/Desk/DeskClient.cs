/*
 * Holds one connected desk's ids, its shop and connection ids, and a DeskProxy, each starting
 * empty until the caller fills them in.
 */
using LiteDB;

namespace Melmeza.Business.SignalR.Desk;

public class DeskClient 
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; } = System.Guid.Empty;
    public DeskClient()
    {
        ShopUniqueId =  System.Guid.Empty;
        ConnectionId = string.Empty;
        Proxy = new DeskProxy();
    }

    public Guid ShopUniqueId { get; set; }
    public string ConnectionId { get; set; }
    public DeskProxy Proxy { get; set; }
}
