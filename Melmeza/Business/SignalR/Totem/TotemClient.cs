/*
 * Holds one connected totem's ids, its shop and connection ids, and a TotemProxy that starts with
 * no client proxy set.
 */
using LiteDB;

namespace Melmeza.Business.SignalR.Totem;

public class TotemClient
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public TotemClient()
    {
        ShopUniqueId = Guid.Empty;
        ConnectionId = string.Empty;
        Proxy = new TotemProxy();
    }
    
    public Guid UniqueId { get; set; }
    public Guid ShopUniqueId { get; set; }
    public string ConnectionId { get; set; }
    public TotemProxy Proxy { get; set; }
}
