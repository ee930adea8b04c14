/*
 * Keeps one desk client linked to a SignalR hub and turns the hub's pushed messages into
 * observable streams for the rest of the app. Connect builds a fresh connection, registers a
 * handler per hub message and arms a one-shot timer, but it does not start the connection itself.
 * Five seconds later HandleTimer starts the connection and subscribes this desk's id. It re-arms
 * the timer after each failure until it is connected, and the Closed handler arms it again after
 * an unexpected drop. Close sets _closing so that teardown is not taken for a drop. Call, Call_v2,
 * Recall, Reload and Cancel invoke hub methods and do nothing when no connection exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Melmeza.Cloud.Domain.Shared.SignalR;
namespace Melmeza.Shop.Sportello.Service;

public class DeskHubProxy
{
    #region Private Fields
    private const string Features = "speech";

    /// <summary>
    /// Besides server tickets, this stream also carries null when the hub sends "Empty", and a
    /// ticket with Code "Err" after a failed connection attempt.
    /// </summary>
    private readonly Subject<TicketModel> _currentTicket = new Subject<TicketModel>();

    /// <summary>
    /// These are plain Subjects, so a subscriber sees only messages that arrive after it
    /// subscribes.
    /// </summary>
    private readonly Subject<SportelloModel> _sportelloModel = new Subject<SportelloModel>();
    private readonly Subject<bool> _reloadModel = new Subject<bool>();
    private readonly Subject<bool> _upgradeModel = new Subject<bool>();
    private readonly Subject<TicketModel> _ticketReleasedModel = new Subject<TicketModel>();
    private readonly Subject<TicketModel> _ticketCallModel = new Subject<TicketModel>();
    private readonly Subject<TicketModel> _ticketRecallModel = new Subject<TicketModel>();
    private readonly Subject<TicketModel> _ticketCancelModel = new Subject<TicketModel>();

    /// <summary>
    /// Starts at false and replays the latest value to each new subscriber, so late subscribers
    /// still learn the current link state.
    /// </summary>
    private readonly BehaviorSubject<bool> _connectedModel = new BehaviorSubject<bool>(false);

    /// <summary>
    /// Set by Close and cleared at the end of Connect; while true, the Closed handler and
    /// HandleTimer do not arm the timer again.
    /// </summary>
    private bool _closing = false;
    private bool _connected = false;
    private System.Timers.Timer _timer;
    private HubConnection _connection;

    private Melmeza.Shop.Sportello.Config.DeskConfiguration _config;
    #endregion

    #region Logging
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Counts consecutive start attempts for the logs; it is reset on a successful subscribe and in
    /// Connect.
    /// </summary>
    private int _attempt;
    #endregion

    #region Constructors

    /// <param name="config">configurazioni caricate all'avvio dell'applicazione</param>
    public DeskHubProxy(Melmeza.Shop.Sportello.Config.DeskConfiguration config, ILoggerFactory loggerFactory)
    {
        CurrentTicket = _currentTicket;
        SportelloModel = _sportelloModel;
        DoReload = _reloadModel;
        DoUpgrade = _upgradeModel;

        TicketReleased = _ticketReleasedModel;
        TicketCall = _ticketCallModel;
        TicketRecall = _ticketRecallModel;
        TicketCancel = _ticketCancelModel;

        Connected = _connectedModel;

        _config = config;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<DeskHubProxy>();
        _timer = new System.Timers.Timer();
        _timer.Enabled = false;
        // AutoReset false makes each Start fire once, after 5000 ms; HandleTimer and the Closed
        // handler decide whether to arm it again.
        _timer.AutoReset = false;
        _timer.Interval = 5000;
        // A null UniqueId makes the desk subscribe with Guid.Empty.
        _timer.Elapsed += async (sender, e) => await this.HandleTimer(_config.UniqueId ?? Guid.Empty);
    }
    #endregion

    public bool IsConnected { get { return _connected; } }
    public IObservable<bool> Connected { get; }

    /// <summary>
    /// The field is always written, but the observable only emits on a change, so repeated
    /// SetConnected(false) calls produce one notification.
    /// </summary>
    private void SetConnected(bool connected)
    {
        _connected = connected;
        if (_connectedModel.Value != connected)
            _connectedModel.OnNext(connected);
    }

    private static string WithFeatures(string url)
    {
        var sep = url.Contains('?') ? "&" : "?";
        return url + sep + "features=" + Features;
    }
    #region Properties
    public IObservable<TicketModel> CurrentTicket { get; set; }
    public IObservable<SportelloModel> SportelloModel { get; set; }
    public IObservable<bool> DoReload { get; set; }
    public IObservable<bool> DoUpgrade { get; set; }
    public IObservable<TicketModel> TicketReleased { get; set; }
    public IObservable<TicketModel> TicketCall { get; set; }
    public IObservable<TicketModel> TicketRecall { get; set; }
    public IObservable<TicketModel> TicketCancel { get; set; }
    #endregion
    #region Hub methods
    public async Task Connect()
    {
        // The timer is stopped before the old connection is closed, so HandleTimer does not run
        // against a connection that is being torn down.
        if (_connection != null)
        {
            if (_timer != null)
                _timer.Stop();

            this.SetConnected(false);
            await Close();
        }

        _logger.LogInformation("Configurazione connessione hub: ServerUrl={ServerUrl}, UniqueId={UniqueId}", _config.ServerUrl, _config.UniqueId);

        // Il logger del client hub deve essere cablato in fase di costruzione (WithUrl), così si raggiunge il log del logging client
        _connection = new HubConnectionBuilder().WithUrl(WithFeatures(_config.ServerUrl)).ConfigureLogging(logging =>
        {
            logging.Services.AddSingleton(_loggerFactory);
        })
        .Build();

        // The client pings every 15 s; if nothing arrives from the server for 60 s, the connection
        // is treated as lost and Closed fires with an exception.
        _connection.KeepAliveInterval = TimeSpan.FromSeconds(15);
        _connection.ServerTimeout = TimeSpan.FromSeconds(60);

        _connection.Closed += async (ex) =>
        {
            // Skipped during Close; otherwise the timer would restart and reopen a connection that
            // was closed on purpose.
            if (_closing) return;
            this.SetConnected(false);
            if (ex != null)
                _logger.LogWarning(ex, "Connessione hub chiusa inaspettatamente ({ServerUrl}): {Reason}", _config.ServerUrl, ex.GetBaseException().Message);
            else
                _logger.LogWarning("Connessione hub chiusa dal server ({ServerUrl})", _config.ServerUrl);
            await Task.FromResult(0);
            if (_timer != null)
                _timer.Start();
        };

        // A null on CurrentTicket means no current ticket, so subscribers must accept null.
        _connection.On("Empty", () =>
        {
            _currentTicket.OnNext(null);
        });

        _connection.On<TicketModel>("CurrentTicket", (m) =>
        {
            _currentTicket.OnNext(m);
        });

        _connection.On<SportelloModel>("Update", (m) =>
        {
            _sportelloModel.OnNext(m);
        });

        // Reload and Upgrade carry no payload; true is only a signal value.
        _connection.On("Reload", () =>
        {
            _reloadModel.OnNext(true);
        });
        _connection.On("Upgrade", () =>
        {
            _upgradeModel.OnNext(true);
        });

        _connection.On<TicketModel>("TicketReleased", (TicketModel model) =>
        {
            _ticketReleasedModel.OnNext(model);
        });

        _connection.On<TicketModel>("TicketCall", (TicketModel model) =>
        {
            _ticketCallModel.OnNext(model);
        });

        _connection.On<TicketModel>("TicketRecall", (TicketModel model) =>
        {
            _ticketRecallModel.OnNext(model);
        });
        _connection.On<TicketModel>("TicketCancel", (TicketModel model) =>
        {
            _ticketCancelModel.OnNext(model);
        });
        // Must come after Close, which left it true.
        _closing = false;

        _attempt = 0;
        // The first StartAsync happens in HandleTimer, about 5 s after Connect returns.
        if (_timer != null && !_timer.Enabled)
            _timer.Start();

    }

    public async Task Close()
    {
        if (_connection == null)
            return;

        // Set before StopAsync, because stopping fires Closed, and that handler must see the flag.
        _closing = true;
        SetConnected(false);
        try
        {
            if (_connection.State != HubConnectionState.Disconnected)
                await _connection.StopAsync();

            if (_connection != null)
                await _connection.DisposeAsync();
        }
        finally
        {
            // The field is cleared even if StopAsync or DisposeAsync throws; the exception still
            // reaches the caller.
            _connection = null;
        }
    }

    /// <summary>
    /// A null result can mean no connection, a failed invoke (logged), or a null returned by the
    /// server.
    /// </summary>
    public async Task<Guid?> Call(Guid? idService)
    {
        try
        {
            if (_connection == null)
                return null;

            var result = await _connection.InvokeAsync<Guid?>("Call", idService);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chiamata del prossimo biglietto non riuscita");
            return null;
        }
    }
    /// <summary>
    /// Same contract as Call, but it sends an array of service ids to the hub method "Call_v2".
    /// </summary>
    public async Task<Guid?> Call_v2(Guid[] idServices)
    {
        try
        {
            if (_connection == null)
                return null;

            var result = await _connection.InvokeAsync<Guid?>("Call_v2", idServices);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Chiamata del prossimo biglietto non riuscita");
            return null;
        }
    }


    /// <summary>
    /// Recall, Reload and Cancel log every failure and give the caller no signal.
    /// </summary>
    public async Task Recall(Guid idTicket)
    {
        try
        {
            if (_connection != null)
                await _connection.InvokeAsync("Recall", idTicket);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Richiamo del biglietto non riuscito");
        }
    }

    public async Task Reload()
    {
        try
        {
            if (_connection != null)
                await _connection.InvokeAsync("Reload");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ricarica dei dati non riuscita");
        }
    }

    public async Task Cancel(Guid idTicket)
    {
        try
        {
            if (_connection != null)
                await _connection.InvokeAsync("Cancel", idTicket);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Annullamento del biglietto non riuscito");
        }
    }

    /// <summary>
    /// A null connection does nothing and leaves the timer off. A Disconnected connection is
    /// started first, and a Connected one is then subscribed with the id. Any other state is
    /// logged, and the timer is armed again.
    /// </summary>
    private async Task HandleTimer(Guid id)
    {
        try
        {
            if (_connection != null)
            {
                if (_connection.State == HubConnectionState.Disconnected)
                {
                    _attempt++;
                    _logger.LogInformation("Tentativo di connessione #{Attempt} a {ServerUrl}", _attempt, _config.ServerUrl);
                    var sw = Stopwatch.StartNew();
                    await _connection.StartAsync();
                    _logger.LogInformation("Connesso a {ServerUrl} in {Elapsed} ms (ConnectionId={ConnectionId})", _config.ServerUrl, sw.ElapsedMilliseconds, _connection.ConnectionId);
                }

                // Re-checked after StartAsync, because the connection may be in another state,
                // such as Connecting or Reconnecting.
                if (_connection.State == HubConnectionState.Connected)
                {
                    // The link counts as connected only after Subscribe succeeds; a started but
                    // unsubscribed connection stays reported as disconnected.
                    await _connection.InvokeAsync("Subscribe", id);
                    this.SetConnected(true);
                    _attempt = 0;
                    _logger.LogInformation("Sottoscrizione sportello {UniqueId} completata", id);
                }
                else
                {
                    _logger.LogWarning("Connessione a {ServerUrl} non attiva dopo il tentativo (stato {State})", _config.ServerUrl, _connection.State);
                }

                // The timer keeps re-arming while the link is down, except during Close.
                if (!_connected && !_timer.Enabled && !_closing)
                {
                    _timer.Start();
                }

            }
        }
        catch (Exception ex)
        {
            // The log reports the retry delay from the timer interval, which is 5000 ms.
            _logger.LogError(ex, "Tentativo di connessione #{Attempt} a {ServerUrl} fallito: {Reason}. Nuovo tentativo tra {Delay} ms", _attempt, _config.ServerUrl, DescribeFailure(ex), _timer.Interval);
            this.SetConnected(false);
            // Stops a half-open connection so that the next attempt finds it Disconnected and
            // calls StartAsync again.
            if (_connection != null && _connection.State != HubConnectionState.Disconnected)
                await _connection.StopAsync();

            // Shows the failure through the ticket stream as a ticket with Code "Err".
            _currentTicket.OnNext(new TicketModel() { Code = "Err" });
            if (!_timer.Enabled && !_closing)
                _timer.Start();
        }
    }

    /// <summary>Riassume la causa dell'errore: tipo + messaggio, percorrendo la catena delle inner exception e
    /// annotando il codice HTTP o l'errore socket quando presente.</summary>
    private static string DescribeFailure(Exception ex)
    {
        var parts = new List<string>();
        for (var current = ex; current != null; current = current.InnerException)
        {
            // The pattern { StatusCode: { } status } matches only when a status code is present.
            // An HttpRequestException without one falls through to the default arm.
            var tag = current switch
            {
                HttpRequestException { StatusCode: { } status } => $"HTTP {(int)status} {status}",
                SocketException socket => $"Socket {socket.SocketErrorCode}",
                TimeoutException or TaskCanceledException => "Timeout",
                _ => null,
            };
            parts.Add(tag != null ? $"{tag}: {current.Message}" : $"{current.GetType().Name}: {current.Message}");
        }
        // An HttpRequestException wrapping a SocketException gives "HttpRequestException: msg ->
        // Socket ConnectionRefused: msg".
        return string.Join(" -> ", parts);
    }
    #endregion
}
