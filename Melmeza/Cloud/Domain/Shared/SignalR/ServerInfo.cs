namespace Melmeza.Cloud.Domain.Shared.SignalR;

/// <summary>Indirizzo e versione del server del negozio, comunicati al Cloud a ogni Subscribe.</summary>
public class ServerInfo
{
    public string AddressIp { get; set; } = string.Empty;
    public int Port { get; set; }
    public bool UseSsl { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
}
