/*
 * Keeps this shop server linked to the cloud SignalR hub and turns hub messages into local
 * database changes and device actions. Connect builds a new hub connection and registers its
 * handlers but does not start it; the 5-second dispatcher timer runs HandleTimer, which starts the
 * connection and sends Subscribe with the shop code, and keeps retrying until both succeed, while
 * the Closed event restarts that timer unless Close has set _closing. Handlers write through
 * IDatabaseContext and IDataSync, then ask DevicesContext for the desk, totem or monitor proxies
 * to reload, upgrade or reset. Progress reaches the UI through four Rx subjects, and Status,
 * Screenshot and ChangeCode send data back to the hub.
 */
using System.Diagnostics;
using System.Reactive.Subjects;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Melmeza.Business.SignalR;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Business;
using Melmeza.Shop.Business.Impl;
using Melmeza.Shop.Business.Config;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Console.Helpers;
using Melmeza.Shop.Helpers;

namespace Melmeza.Shop.Service;

public class ServerHubProxy
{
    /// <summary>
    /// Set by Close before stopping, so the Closed handler does not restart the retry timer;
    /// Connect clears it again only after the replacement connection is built.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Drives connection and subscription retries; as a WPF DispatcherTimer its Tick runs on the
    /// dispatcher of the thread that created this proxy.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Italian status text for the UI; Rx subjects call subscribers synchronously on the thread
    /// that calls OnNext, which for hub handlers is the SignalR receive thread.
    /// </summary>
    public Subject<string> Message { get; private set; } = new Subject<string>();
    public Subject<string> ShopName { get; private set; } = new Subject<string>();
    /// <summary>
    /// Pushed true once Update or Reset has applied a snapshot, and false by ChangeCode while new
    /// data is awaited.
    /// </summary>
    public Subject<bool> Ready { get; private set; } = new Subject<bool>();
    /// <summary>
    /// Pushed true by the hub "Upgrade" message; its payload is ignored.
    /// </summary>
    public Subject<bool> DoUpgrade { get; private set; } = new Subject<bool>();
    private HubConnection? _connection;
    private readonly IDatabaseContext _dataContext;
    private readonly CloudOptions _cloudConfig;
    private readonly Params _params;
    /// <summary>
    /// Null until Connect; while null, HandleTimer returns at once, so the timer ticks without
    /// effect.
    /// </summary>
    private string? _shopCode;
    private readonly IDataSync _dataSync;
    private readonly DevicesContext _deviceContext;
    private readonly ILogger _logger;

    /// <summary>
    /// The timer is created stopped. Because its Tick handler is an async lambda, a new tick can
    /// arrive while an earlier HandleTimer is still awaiting the hub.
    /// </summary>
    public ServerHubProxy(IDatabaseContext context,IDataSync dataSync,  DevicesContext deviceContext, ILogger<ServerHubProxy> logger, IOptions<CloudOptions> cloudConfig, Params paramsConfig)
    {
        _dataContext = context;
        _dataSync = dataSync;
        _deviceContext = deviceContext;
        _cloudConfig = cloudConfig.Value;
        _params = paramsConfig;
        _logger = logger;
        _timer = new System.Windows.Threading.DispatcherTimer();
        _timer.Interval = TimeSpan.FromSeconds(5);
        _timer.Tick += async (sender, _) => await HandleTimer();
    }

    /// <summary>
    /// Being async void, callers cannot await this or catch its exceptions. An existing connection
    /// is stopped and disposed first, with the timer halted so no tick touches the connection being
    /// replaced. It returns after handlers are registered; the actual start happens on the first
    /// tick, about 5 seconds later.
    /// </summary>
    public async void Connect(string shopCode)
    {
        if (_connection != null)
        {
            if (_timer != null)
            {
                _timer.Stop();
            }

            await Close();
        }

        // The URL is joined by plain concatenation, so the configured Url needs a trailing slash
        // for the path to end in "/signalr/server".
        _connection = new HubConnectionBuilder().WithUrl(_cloudConfig.Url + "signalr/server").
                ConfigureLogging(logging => {
                    logging.AddDebug();
                    logging.SetMinimumLevel(LogLevel.Debug);
                }).Build();

        // Pings go out every 15 seconds, and the client treats the hub as gone after 60 seconds
        // with no message from it.
        _connection.KeepAliveInterval = new TimeSpan(0, 0, 15);
        _connection.ServerTimeout = new TimeSpan(0, 0, 60);
        // No automatic reconnect is configured on the builder; an unexpected close instead
        // restarts the timer, so HandleTimer calls StartAsync and Subscribe again.
        _connection.Closed += async ex =>
        {
            if (_closing)
            {
                return;
            }

            await Task.FromResult(0);
            if (_timer != null)
            {
                _timer.Start();
            }
        };

        // Full snapshot: UpdateData merges it and returns the ids of the desks, totems and
        // monitors it changed. Ids without a live proxy are skipped, and Ready is pushed before
        // the reloads run.
        _connection.On("Update", new Action<ShopFullModel>((m) =>
        {
            try
            {
                Message?.OnNext("Dati ricevuti. Aggiornamento dati in corso...");
                var changes = _dataSync.UpdateData(m);
                Message?.OnNext("Sever pronto.");
                ShopName?.OnNext(m.Shop?.Name ?? string.Empty);
                Ready.OnNext(true);

                foreach (Guid item in changes.Desks)
                {
                    var proxy = this._deviceContext.Desk(item);
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }
               
                foreach (Guid item in changes.Totems)
                {
                    var proxy = this._deviceContext.Totem(item);
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }
               
                foreach (Guid item in changes.Monitors)
                {
                    var proxy = this._deviceContext.Monitor(item);
                    if (proxy != null)
                    {
                        proxy.Reload(System.Threading.CancellationToken.None);
                    }
                }
               

                if (m.Shop != null)
                {
                    // Status returns without sending when disconnected and swallows send errors. It is
                    // not waited for: its reply arrives on the receive loop that runs this handler.
                    _ = this.Status(_deviceContext.GetStatus(m.Shop.UniqueId));
                }

            }
            catch (Exception ex)
            {
                // An exception from the sync or any reload ends the handler here, so later ids are
                // not reloaded even though Ready is already true.
                _logger.LogError(ex, "UpdateTotem error!");
            }
        }));

        // Reset empties all seven local tables with a single SaveChanges before applying the
        // snapshot, so rows missing from the snapshot do not survive; unlike Update it sends no
        // Status afterwards.
        _connection.On("Reset", new Action<ShopFullModel>((m) =>
        {
            try
            {
                Message?.OnNext("Reset dati in corso...");

                _dataContext.Totems.DeleteAll();
                _dataContext.Monitors.DeleteAll();
                _dataContext.Desks.DeleteAll();
                _dataContext.Services.DeleteAll();
                _dataContext.Tickets.DeleteAll();
                _dataContext.Shifts.DeleteAll();
                _dataContext.Shops.DeleteAll();
                _dataContext.SaveChanges();

                Message?.OnNext("Dati ricevuti. Aggiornamento dati in corso...");
                var changes = _dataSync.UpdateData(m);
                Message?.OnNext("Sever pronto.");
                ShopName?.OnNext(m.Shop?.Name ?? string.Empty);
                Ready.OnNext(true);

                foreach (Guid item in changes.Desks)
                {
                    var proxy = this._deviceContext.Desk(item);
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }

                foreach (Guid item in changes.Totems)
                {
                    var proxy = this._deviceContext.Totem(item);
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }

                foreach (Guid item in changes.Monitors)
                {
                    var proxy = this._deviceContext.Monitor(item);
                    if (proxy != null)
                    {
                        proxy.Reload(System.Threading.CancellationToken.None);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateTotem error!");
            }
        }));

        // The UI reacts to DoUpgrade; nothing here touches the database or devices.
        _connection.On("Upgrade", new Action<ShopFullModel>((m) =>
        {
            DoUpgrade.OnNext(true);
        }));

        // UpdateTotem applies the model, this handler saves it, then only that one totem's proxy
        // is reloaded.
        _connection.On("TotemChanged", new Action<TotemModel>((m) =>
        {
            try
            {
                _dataSync.UpdateTotem(m);
                _dataContext.SaveChanges();

                var proxy = this._deviceContext.Totem(m.UniqueId);
                if (proxy != null)
                {
                    proxy.Reload(CancellationToken.None);
                }
            } catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateTotem error!");
            }
        }));

        // The hub sends the device's UniqueId, which is resolved to the local Id before deleting;
        // an unknown id does nothing, and no proxy is reloaded.
        _connection.On("TotemDeleted", new Action<Guid>((m) =>
        {
            try
            {
                var totem = _dataContext.Totems.Query().Where(t => t.UniqueId == m).FirstOrDefault();
                
                if (totem != null)
                {
                    _dataContext.Totems.Delete(totem.Id);
                    _dataContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateTotem error!");
            }
        }));        

        // Same flow as TotemChanged, for a single monitor.
        _connection.On("MonitorChanged", new Action<MonitorModel>((m) =>
        {
            try
            {
                _dataSync.UpdateMonitor(m);
                _dataContext.SaveChanges();
                var proxy = this._deviceContext.Monitor(m.UniqueId);
                if (proxy != null)
                {
                    proxy.Reload(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MonitorChanged error!");
            }
        }));

        // Same lookup by UniqueId as TotemDeleted; an unknown id is a no-op.
        _connection.On("MonitorDeleted", new Action<Guid>((m) =>
        {
            try
            {
                var monitor = _dataContext.Monitors.Query().Where(t => t.UniqueId == m).FirstOrDefault();
                if (monitor != null)
                {
                    _dataContext.Monitors.Delete(monitor.Id);
                    _dataContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MonitorDeleted error!");
            }
        }));

        // Same flow as TotemChanged, for a single desk.
        _connection.On("DeskChanged", new Action<DeskModel>((m) =>
        {
            try
            {
                _dataSync.UpdateDesk(m);
                _dataContext.SaveChanges();

                var proxy = this._deviceContext.Desk(m.UniqueId);
                if (proxy != null)
                {
                    proxy.Reload(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeskChanged error!");
            }
        }));

        // Same lookup by UniqueId as TotemDeleted; an unknown id is a no-op.
        _connection.On("DeskDeleted", new Action<Guid>((m) =>
        {
            try
            {
                var desk = _dataContext.Desks.Query().Where(t => t.UniqueId == m).FirstOrDefault();
                if (desk != null)
                {
                    _dataContext.Desks.Delete(desk.Id);
                    _dataContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeskDeleted error!");
            }
        }));

        // A service change reloads every desk and every monitor but no totem; ServiceDeleted below
        // reloads desks and totems but no monitor.
        _connection.On("ServiceChanged", new Action<ServiceModel>((m) =>
        {
            try
            {
                _dataSync.UpdateService(m);
                _dataContext.SaveChanges();

                //aggiorno tutti i desk presenti
                foreach (var proxy in _deviceContext.AllDesks())
                {
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }
                

                //aggiorno tuttti i monitor
                foreach (var proxy in _deviceContext.AllMonitors())
                {
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeskDeleted error!");
            }
        }));

        // The reloads below run even when no local service matched the id.
        _connection.On("ServiceDeleted", new Action<Guid>((m) =>
        {
            try
            {
                var serv = _dataContext.Services.Query().Where(t => t.UniqueId == m).FirstOrDefault();
                if (serv != null)
                {
                    _dataContext.Services.Delete(serv.Id);
                    _dataContext.SaveChanges();
                }

                //aggiorno tutti i desk presenti
                foreach (var proxy in _deviceContext.AllDesks())
                {
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }


                //aggiorno tuttti i totem
                foreach (var proxy in _deviceContext.AllTotems())
                {
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeskDeleted error!");
            }

        }));

        // A shop change reloads every desk, totem and monitor proxy.
        _connection.On("ShopChanged", new Action<ShopModel>((m) =>
        {
            try
            {
                _dataSync.UpdateShop(m);

                //aggiorno tutti i desk presenti
                foreach (var proxy in _deviceContext.AllDesks())
                {
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }


                //aggiorno tuttti i totem
                foreach (var proxy in _deviceContext.AllTotems())
                {
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }

                //aggiorno tuttti i monitor
                foreach (var proxy in _deviceContext.AllMonitors())
                {
                    if (proxy != null)
                    {
                        proxy.Reload(CancellationToken.None);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeskDeleted error!");
            }

        }));

        // Direct device commands: no database work and no try/catch here; an id with no live proxy
        // is ignored.
        _connection.On("ReloadMonitor", new Action<Guid>((m) =>
        {
            var proxy = _deviceContext.Monitor(m);
            if (proxy != null)
            {
                proxy.Reload(CancellationToken.None);
            }
        }));

        _connection.On("UpgradeMonitor", new Action<Guid>((m) =>
        {
            var proxy = _deviceContext.Monitor(m);
            if (proxy != null)
            {
                proxy.Upgrade(CancellationToken.None);
            }
        }));

        _connection.On("ResetMonitor", new Action<Guid>((m) =>
        {
            var proxy = _deviceContext.Monitor(m);
            if (proxy != null)
            {
                proxy.Reset(CancellationToken.None);
            }
        }));

        // The id is handed to the monitor together with the request; Screenshot below sends an id
        // and a blob to the hub.
        _connection.On("TakeScreenshotMonitor", new Action<Guid,string>((m,id) =>
        {
            var proxy = _deviceContext.Monitor(m);
            if (proxy != null)
            {
                proxy.TakeScreenshot(id, CancellationToken.None);
            }
        }));

        _connection.On("ReloadTotem", new Action<Guid>((m) =>
        {
            var proxy = _deviceContext.Totem(m);
            if (proxy != null)
            {
                proxy.Reload(CancellationToken.None);
            }
        }));

        _connection.On("UpgradeTotem", new Action<Guid>((m) =>
        {
            var proxy = _deviceContext.Totem(m);
            if (proxy != null)
            {
                proxy.Upgrade(CancellationToken.None);
            }
        }));

        _connection.On("ReloadDesk", new Action<Guid>((m) =>
        {
            var proxy =  _deviceContext.Desk(m);
            if (proxy != null)
            {
                proxy.Reload(CancellationToken.None);
            }
        }));

        _connection.On("UpgradeDesk", new Action<Guid>((m) =>
        {
            var proxy = _deviceContext.Desk(m);
            if (proxy != null)
            {
                proxy.Upgrade(CancellationToken.None);
            }
        }));

        // Nothing is sent to the hub yet; this text stays until the first tick starts the
        // connection.
        Message?.OnNext("Connessione al server in corso..");

        // _closing is cleared only after any previous connection has been closed, so that close
        // could not restart the timer.
        this._closing = false;
        this._shopCode = shopCode;
        if (_timer != null)
        {
            _timer.Start();
        }
    }

    /// <summary>
    /// A no-op when there is no connection. Stop or dispose errors are only logged, and the field
    /// is nulled regardless, so Status and Screenshot skip sending and HandleTimer does nothing
    /// until Connect runs again. The timer itself is not stopped here.
    /// </summary>
    public async Task Close()
    {
        if (this._connection == null)
        {
            return;
        }

        if (this._connection != null)
        {
            this._closing = true;
            try
            {
                if (this._connection.State != HubConnectionState.Disconnected)
                {
                    await this._connection.StopAsync();
                }

                if (this._connection != null)
                {
                    await this._connection.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            finally
            {
                this._connection = null;
            }
        }
    }

    /// <summary>
    /// Needs a connection object but not a Connected state; a failed invoke, including one made
    /// while disconnected, only shows an "Error:" message and leaves the previous code in place.
    /// </summary>
    public async Task ChangeCode(string code)
    {
        if (this._connection == null)
        {
            return;
        }

        try
        {
            // The UI shows the new code and not-ready before the hub confirms; Ready stays false
            // until the next Update or Reset arrives.
            this.ShopName?.OnNext(code);
            this.Ready?.OnNext(false);
            Message?.OnNext("In attesa dei dati dal server...");
            await _connection.InvokeAsync("ChangeCode", code);
            // Le riconnessioni successive si iscrivono con il nuovo codice.
            _shopCode = code;

        }
        catch (Exception ex)
        {
            Message?.OnNext("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Dropped silently unless connected; unlike Status, errors from the invoke reach the caller.
    /// </summary>
    public async Task Screenshot(string id,string blob)
    {

        if (this._connection?.State == HubConnectionState.Connected)
        {
            await this._connection.InvokeAsync("Screenshot", id,blob);
        }
    }

    /// <summary>
    /// Returns without sending when not connected and swallows any error from the invoke, so
    /// callers need not await it.
    /// </summary>
    public async Task Status(StatusModel model)
    {

        if (this._connection?.State == HubConnectionState.Connected)
        {
            try
            {
                await this._connection.InvokeAsync("Status", model);
            } catch
            {

            }
        }
    }

    /// <summary>
    /// Each tick advances the connection one step: start it if disconnected, then subscribe once
    /// connected. While the state is Connecting or Reconnecting, neither step runs and the next
    /// tick tries again.
    /// </summary>
    private async Task HandleTimer()
    {

        if (_shopCode == null)
        {
            return;        
        }

        try
        {
            if (_connection != null)
            {
                if (_connection.State == HubConnectionState.Disconnected)
                {
                    await _connection.StartAsync();
                }

                if (_connection.State == HubConnectionState.Connected)
                {
                    Message?.OnNext("Server connesso. Download dati...");                 

                    var addr = NetworkHelper.GetIpAddress().FirstOrDefault();
                    var version = new Version(FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly()!.Location).FileVersion ?? "1.0.0.0");
                    ServerInfo info = new ServerInfo()
                    {
                        AddressIp = addr?.ToString() ?? string.Empty,
                        Port = _params.Port,
                        UseSsl = false,
                        Version = version.ToString(),
                        Platform = "windows",
                    };

                    // Only a successful Subscribe stops the timer; any failure before this point
                    // leaves it ticking every 5 seconds.
                    await _connection.InvokeAsync("Subscribe", _shopCode, info);

                    _timer.Stop();

                }
            }
        }
        catch (Exception ex)
        {
            // The connection is stopped on failure so the next tick finds it Disconnected and
            // starts it fresh; the timer keeps running.
            Trace.WriteLine(ex.Message);
            Message?.OnNext("Errore: " + ex.Message);
            if (_connection != null && _connection.State != HubConnectionState.Disconnected)
            {
                await _connection.StopAsync();
            }
        }
    }
}
