/*
 * Mirrors a desk hub proxy's observable streams into bindable properties and collections for a
 * desk window. Subscribe attaches the handlers. Ticket, connection, desk-data and release updates
 * are marshalled onto the WPF dispatcher, while call and recall announcements run on whatever
 * thread the proxy emits them. OnDataUpdated rebuilds the service lists, queue totals and
 * per-service Avanza commands from each SportelloModel, adds unseen services to the stored
 * configuration, and caches the model so ApplySettings can replay it. A queue-started flag, kept
 * by the queue-total tracking, decides whether a release beeps in start-only mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Sportello.Commands;
using Melmeza.Shop.Sportello.Config;
using Melmeza.Shop.Sportello.Service;
using ServiceConfiguration = Melmeza.Shop.Sportello.Config.ServiceConfiguration;

namespace Melmeza.Shop.Sportello.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly Params _config;
    private readonly DeskHubProxy _proxy;
    private readonly ILogger _logger;
    private readonly SpeechEngine _speech;
    /// <summary>
    /// Holds every subscription made by Subscribe so Dispose can detach them; each call to
    /// Subscribe adds another full set.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// Last desk data received, kept so ApplySettings can recompute everything without waiting for
    /// a new push.
    /// </summary>
    private SportelloModel? _lastModel;
    private SoundPlayer? _soundPlayer;
    /// <summary>
    /// Previous sum of the queues of enabled services; null means no total is known yet, so the
    /// next non-zero total does not count as the queue starting.
    /// </summary>
    private int? _enabledQueueTotal;
    /// <summary>
    /// Set when the enabled total goes from 0 to non-zero, and cleared when it returns to 0 or when
    /// ShouldBeep consumes it.
    /// </summary>
    private bool _queueStarted;

    [ObservableProperty]
    private string _label = " ";

    [ObservableProperty]
    private string _programVersion = string.Empty;

    /// <summary>
    /// Holds either the int count of queued tickets in notifying services or an empty string, so
    /// the binding shows nothing at zero.
    /// </summary>
    [ObservableProperty]
    private object _badge = string.Empty;

    [ObservableProperty]
    private string _deskName = string.Empty;

    [ObservableProperty]
    private string _currentServiceName = string.Empty;

    [ObservableProperty]
    private bool _servicesVisible;

    [ObservableProperty]
    private bool _maxiMode;

    [ObservableProperty]
    private DeskMaxiTheme _maxiTheme;

    [ObservableProperty]
    private string _maxiTitle;

    [ObservableProperty]
    private int _waitingTotal;

    [ObservableProperty]
    private bool _isConnected;

    /// <summary>
    /// Raised from the proxy's reload and upgrade streams; the returned task is not awaited here.
    /// </summary>
    public event Func<Task>? ReloadRequested;
    public event Func<Task>? UpgradeRequested;

    public ObservableCollection<ServiceItem> Services { get; } = [];
    public ObservableCollection<ServiceMenuItemViewModel> ServiceMenuItems { get; } = [];
    public ObservableCollection<MaxiServiceViewModel> MaxiServices { get; } = [];

    /// <summary>
    /// Its ServicesId is the set of enabled services, reset to null at the start of each data
    /// update.
    /// </summary>
    public AvanzaCommand AvanzaCommand { get; }
    public AnnullaCommand AnnullaCommand { get; }
    public RichiamaCommand RichiamaCommand { get; }

    public MainWindowViewModel(Params config, DeskHubProxy proxy, ILogger logger, SpeechEngine speech)
    {
        _config = config;
        _proxy = proxy;
        _logger = logger;
        _speech = speech;

        AvanzaCommand = new AvanzaCommand(proxy: _proxy);
        AnnullaCommand = new AnnullaCommand(_proxy);
        RichiamaCommand = new RichiamaCommand(_proxy);

        // Assigns the backing fields directly, so no change notifications fire during
        // construction.
        _maxiMode = IsMaxiModeConfigured;
        _maxiTheme = ConfiguredMaxiTheme;
        _maxiTitle = ConfiguredMaxiTitle;

        LoadSoundPlayer();
    }

    private bool IsMaxiModeConfigured => _config.Settings?.MaxiMode ?? false;

    private DeskMaxiTheme ConfiguredMaxiTheme => _config.Settings?.MaxiTheme ?? DeskMaxiTheme.ClassicBlue;

    /// <summary>
    /// Falls back to "ePad Maxi" when the setting is missing, empty or whitespace.
    /// </summary>
    private string ConfiguredMaxiTitle => string.IsNullOrWhiteSpace(_config.Settings?.MaxiTitle)
        ? "ePad Maxi"
        : _config.Settings!.MaxiTitle!;

    public void Subscribe()
    {
        _subscriptions.Add(_proxy.CurrentTicket.Subscribe(m =>
        {
            // Dispatcher.Invoke blocks the emitting thread until the handler has run on the UI
            // thread; if Application.Current is null the update is dropped.
            Application.Current?.Dispatcher.Invoke(() => OnTicketUpdated(m));
        }));

        _subscriptions.Add(_proxy.Connected.Subscribe(c =>
        {
            Application.Current?.Dispatcher.Invoke(() => IsConnected = c);
        }));

        _subscriptions.Add(_proxy.SportelloModel.Subscribe(m =>
        {
            Application.Current?.Dispatcher.Invoke(() => OnDataUpdated(m));
        }));

        _subscriptions.Add(_proxy.TicketReleased.Subscribe(m =>
        {
            Application.Current?.Dispatcher.Invoke(() => OnTicketReleased(m));
        }));

        // These two handlers are not dispatched, so SpeakTicket reads DeskName and the
        // configuration from the emitting thread.
        _subscriptions.Add(_proxy.TicketCall.Subscribe(OnTicketCall));
        _subscriptions.Add(_proxy.TicketRecall.Subscribe(OnTicketRecall));
        _subscriptions.Add(_proxy.TicketCancel.Subscribe(_ => { }));

        _subscriptions.Add(_proxy.DoReload.Subscribe(_ => ReloadRequested?.Invoke()));
        _subscriptions.Add(_proxy.DoUpgrade.Subscribe(_ => UpgradeRequested?.Invoke()));
    }

    private void OnTicketUpdated(TicketModel? model)
    {
        // A ticket with Guid.Empty counts as no ticket, clearing both command ids and the service
        // name, though Label still shows its Code.
        var ticketId = model is not null && model.Id != Guid.Empty ? model.Id : (Guid?)null;
        RichiamaCommand.TicketId = ticketId;
        AnnullaCommand.TicketId = ticketId;
        Label = model?.Code ?? " ";
        CurrentServiceName = ticketId.HasValue ? model!.ServiceName : string.Empty;
    }

    public void ApplySettings()
    {
        MaxiMode = IsMaxiModeConfigured;
        MaxiTheme = ConfiguredMaxiTheme;
        MaxiTitle = ConfiguredMaxiTitle;

        if (_lastModel is not null)
        {
            // Clearing the previous total before replaying keeps the replayed non-zero total from
            // marking the queue as started and triggering a start-only beep.
            _enabledQueueTotal = null;
            OnDataUpdated(_lastModel);
        }
    }

    private void OnDataUpdated(SportelloModel model)
    {
        _lastModel = model;
        DeskName = model.Name ?? string.Empty;

        // Rimuove i servizi presenti nel menu ma non più restituiti
        var servicesFromRemoteToRemove = ServiceMenuItems
            .Where(s => model.Services == null || !model.Services.Any(ms => ms.Id.ToString() == s.ServiceId))
            .ToList();

        // Menu items are matched on the string form of the service Id; unknown ones are removed,
        // while matching ones keep their instance and only get a new header below.
        foreach (var s in servicesFromRemoteToRemove)
            ServiceMenuItems.Remove(s);

        // Lista dei servizi abilitati nella tracciatura
        Services.Clear();
        AvanzaCommand.ServicesId = null;

        // With no services the total becomes 0 (clearing the started flag), the maxi list and
        // badge are emptied and the service list is hidden.
        if (model.Services == null || model.Services.Count == 0)
        {
            UpdateEnabledQueueTotal(0);
            MaxiServices.Clear();
            Badge = string.Empty;
            ServicesVisible = false;
            return;
        }

        var configurationUpdated = false;
        var totalNotifyInQueue = 0;
        var totalInQueue = 0;
        var servicesId = new List<Guid>();
        var maxiServices = new List<ServizioModel>();

        foreach (var servizio in model.Services
                     .Where(s => s != null))
        {
            // Crea o aggiorna la voce di menu per "Avanza"
            var menuHeader = $"{servizio.Nome?.PadRight(15, ' ')} Coda:{servizio.Queue?.ToString().PadLeft(3, ' ')}   Attesa:{servizio.WaitingTime?.ToString().PadLeft(3, ' ')} min";
            var menuItem = ServiceMenuItems.FirstOrDefault(s => s.ServiceId == servizio.Id.ToString());
            if (menuItem is not null)
            {
                menuItem.Header = menuHeader;
            }
            else
            {
                // Each new menu item gets its own AvanzaCommand scoped to that single service.
                ServiceMenuItems.Add(new ServiceMenuItemViewModel
                {
                    ServiceId = servizio.Id.ToString(),
                    Name = $"Servizio_{servizio.Codice}",
                    Header = menuHeader,
                    Command = new AvanzaCommand(proxy: _proxy) { ServicesId = [servizio.Id] }
                });
            }

            // Unnamed services keep their menu item but are left out of Services, totals, badge
            // and the maxi list.
            if (string.IsNullOrWhiteSpace(servizio.Nome))
            {
                continue;
            }

            var serviceItem = new ServiceItem { Id = servizio.Id, Name = servizio.Nome };

            var storedService = _config.Services.FirstOrDefault(s => s.ServiceId == serviceItem.Id);
            if (storedService is null)
            {
                // Aggiunge il servizio alla configurazione se non presente
                configurationUpdated = true;
                // A newly seen service gets ServiceConfiguration defaults; the configuration is
                // saved once after the loop.
                storedService = new ServiceConfiguration { ServiceId = serviceItem.Id };
                _config.Services.Add(storedService);
            }

            serviceItem.Enabled = storedService.Enabled;
            serviceItem.Notify = storedService.Notify;
            serviceItem.NoTicket = storedService.NoTicket;
            serviceItem.Speak = storedService.Speak;

            // Example: enabled A with queue 3, enabled and notifying B with 5, notify-only C with
            // 2 give a total of 8 and a notify total of 7.
            if (serviceItem.Enabled)
            {
                servicesId.Add(serviceItem.Id);
                totalInQueue += servizio.Queue ?? 0;
            }

            if (serviceItem.Notify)
            {
                totalNotifyInQueue += servizio.Queue ?? 0;
            }

            // When ShowInMaxi is not set, the service appears in the maxi list exactly when it is
            // enabled.
            if (storedService.ShowInMaxi ?? storedService.Enabled)
            {
                maxiServices.Add(servizio);
            }

            Services.Add(serviceItem);
        }

        UpdateEnabledQueueTotal(totalInQueue);
        UpdateMaxiServices(maxiServices);
        Badge = totalNotifyInQueue > 0 ? totalNotifyInQueue : string.Empty;

        if (configurationUpdated)
        {
            _config.Save();
        }

        AvanzaCommand.ServicesId = servicesId.ToArray();
        ServicesVisible = true;
    }

    /// <summary>
    /// Traces: previous 0 and new 4 sets the flag; previous null or 3 and new 4 leaves it
    /// unchanged; new 0 clears it.
    /// </summary>
    private void UpdateEnabledQueueTotal(int total)
    {
        if (total == 0)
        {
            _queueStarted = false;
        }
        else if (_enabledQueueTotal == 0)
        {
            _queueStarted = true;
        }

        _enabledQueueTotal = total;
        WaitingTotal = total;
    }

    /// <summary>
    /// Rebuilds the maxi view models only when the id sequence or its order differs; otherwise the
    /// existing ones are updated in place. The lazy id query is evaluated by SequenceEqual before
    /// Clear runs.
    /// </summary>
    private void UpdateMaxiServices(IReadOnlyList<ServizioModel> services)
    {
        var ids = MaxiServices.Select(s => s.ServiceId);
        var newIds = services.Select(s => s.Id);
        if (!ids.SequenceEqual(newIds))
        {
            MaxiServices.Clear();
            foreach (var service in services)
            {
                MaxiServices.Add(new MaxiServiceViewModel(
                    service.Id,
                    service.Codice ?? string.Empty,
                    new AvanzaCommand(proxy: _proxy) { ServicesId = [service.Id] }));
            }
        }

        // Indexing is valid because MaxiServices now has the same count and order as services,
        // either from the rebuild or from the equality check.
        for (var i = 0; i < services.Count; i++)
        {
            MaxiServices[i].Update(services[i]);
        }
    }

    private void OnTicketReleased(TicketModel model)
    {
        if (model is null)
        {
            return;
        }

        try
        {
            var serviceConfig = _config.Services.FirstOrDefault(s => s.ServiceId == model.ServiceId);
            // Releases for services that are unknown or disabled in the configuration never beep.
            if (serviceConfig?.Enabled != true)
            {
                return;
            }

            if (ShouldBeep())
            {
                _soundPlayer?.Play();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Errore nel bip del ticket {Code}", model.Code);
        }
    }

    /// <summary>
    /// AlwaysBeep always beeps; StartOnly beeps once per queue start, consuming the flag so later
    /// releases stay silent until the queue empties and refills; any other mode never beeps.
    /// </summary>
    private bool ShouldBeep()
    {
        var beepMode = _config.CurrentBeepMode();
        if (beepMode == DeskBeepMode.AlwaysBeep)
        {
            return true;
        }

        if (beepMode != DeskBeepMode.StartOnly)
        {
            return false;
        }

        if (!_queueStarted)
        {
            return false;
        }

        _queueStarted = false;
        return true;
    }

    private void OnTicketCall(TicketModel model) => SpeakTicket(model);

    private void OnTicketRecall(TicketModel model) => SpeakTicket(model);

    private void SpeakTicket(TicketModel? model)
    {
        if (model is null)
        {
            return;
        }

        try
        {
            // Announces only when the ticket is for this desk, speech is not switched off globally
            // (a null setting allows it), and the ticket's service has Speak set.
            if (!IsOwnDesk(model))
            {
                return;
            }

            if (_config.Settings?.SpeakEnabled == false)
            {
                return;
            }

            var serviceConfig = _config.Services.FirstOrDefault(s => s.ServiceId == model.ServiceId);
            if (serviceConfig?.Speak != true)
            {
                return;
            }

            _speech.Speak(SpeechEngine.BuildSentence(_config.VoicePattern, model));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Errore nella lettura del ticket {Code}", model.Code);
        }
    }

    /// <summary>
    /// A ticket's DeskId, when present, decides alone; otherwise the desk names are compared
    /// ignoring case, and an empty DeskName never matches.
    /// </summary>
    private bool IsOwnDesk(TicketModel model)
    {
        if (model.DeskId.HasValue)
        {
            return model.DeskId == _config.Desk.UniqueId;
        }

        return !string.IsNullOrEmpty(DeskName) &&
               string.Equals(model.DeskName, DeskName, StringComparison.OrdinalIgnoreCase);
    }

    private void LoadSoundPlayer()
    {
        // The path is resolved under the application's base directory; if the file is missing the
        // player stays null and no beep plays.
        var soundPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\audio\\notifica_1.wav");
        if (!File.Exists(soundPath))
        {
            _logger.LogWarning("File audio del bip non trovato: {Path}. Il bip è disattivato", soundPath);
            return;
        }

        try
        {
            _soundPlayer = new SoundPlayer(soundPath);
            _soundPlayer.Load();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossibile caricare il file audio del bip: {Path}", soundPath);
            // Disposes a player whose Load failed, so later Play calls are skipped through the
            // null check.
            _soundPlayer?.Dispose();
            _soundPlayer = null;
        }
    }

    /// <summary>
    /// Detaches the proxy subscriptions before releasing the player, so no handler runs after
    /// disposal.
    /// </summary>
    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }

        _subscriptions.Clear();
        _soundPlayer?.Dispose();
    }
}
