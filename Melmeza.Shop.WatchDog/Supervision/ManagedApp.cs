using Melmeza.Shop.WatchDog.Config;

namespace Melmeza.Shop.WatchDog.Supervision;

/// <summary>
/// App supervisionata: configurazione, cartella <c>apps\{id}</c> con il suo eseguibile e
/// impostazioni di supervisione già unite a quelle globali.
/// </summary>
public sealed class ManagedApp
{
    public ManagedApp(AppConfig config, string directory, SupervisionSection supervision)
    {
        Config = config;
        Directory = directory;
        Supervision = supervision;
    }

    public AppConfig Config { get; }
    public string Id => Config.Id;
    public string Name => string.IsNullOrWhiteSpace(Config.Name) ? Config.Id : Config.Name;
    /// <summary>Cartella di lavoro dell'app.</summary>
    public string Directory { get; }
    public string ExePath => Path.Combine(Directory, Config.Exe);
    public string Args => Config.Args;
    public SupervisionSection Supervision { get; }
}
