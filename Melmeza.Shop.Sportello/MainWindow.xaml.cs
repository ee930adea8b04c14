/*
 * Runs a small desk window that shows a button with text and a badge, in a mini or a maxi layout,
 * bound to a MainWindowViewModel. At startup it syncs with the Cloud through DataSync to learn the
 * server address, then connects the DeskHubProxy, retrying every 5 s while neither a code nor a
 * server is known. It also tracks a chosen parent window by title through WindowFinder, keeps
 * itself topmost with a polling timer, and checks for updates every hour. The context menu lets
 * the user edit services, settings, the parent window, the desk code and the window geometry. The
 * Params object in _config is shared by all of this: handlers write to it and save it, and the
 * sync reads Code and Desk.ServerUrl from it. The constructor wires the view model and the menu;
 * Window_Loaded needs the native handle, and only then starts the watchdog, the Cloud wait and the
 * update timer.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melmeza.Cloud.Domain.Shared;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Sportello.Config;
using Melmeza.Shop.Sportello.Dialog;
using Melmeza.Shop.Sportello.Helpers;
using Melmeza.Shop.Sportello.Options;
using Melmeza.Shop.Sportello.Service;
using Melmeza.Shop.Sportello.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Melmeza.Shop.Sportello.ViewModels;
using Melmeza.Shop.WatchDog.Client;
using Melmeza.Shop.WatchDog.Client.Contracts;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace Melmeza.Shop.Sportello
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared configuration: the layout code reads it, the menu handlers change it and call
        /// Save, and the Cloud sync reads Code and Desk.ServerUrl from it.
        /// </summary>
        private readonly Params _config;
        /// <summary>
        /// Hub connection: Connect is called after a sync when a server is known or has changed,
        /// and Reload is called when the server stays the same.
        /// </summary>
        private readonly DeskHubProxy _proxy;
        private readonly ILogger _logger;
        private readonly DataSync _dataSync;
        private readonly CloudOptions _cloudOptions;
        private readonly MainWindowViewModel _viewModel;
        /// <summary>
        /// Started in Window_Loaded. It is told about planned shutdowns and about updates through
        /// SetIntentAsync, and it is disposed in Window_Closing.
        /// </summary>
        private readonly WatchDogHostIntegration _watchDog;
        private readonly SpeechEngine _speech;
        /// <summary>
        /// One-shot hourly timer that is started again after each check, so two checks never
        /// overlap. Upgrade pauses it while it runs.
        /// </summary>
        private Timer _checkUpdateTimer;
        /// <summary>
        /// One-shot timer that drives the first Cloud sync and its 5-second retries. It is replaced
        /// each time WaitDataFromCloud runs.
        /// </summary>
        private Timer _waitDataTimer;
        /// <summary>
        /// Exists only after always-on-top has been enabled once. StopForegroundCheck stops it
        /// without discarding it.
        /// </summary>
        private DispatcherTimer? _foregroundCheckTimer;
        private ServicesWindow _serviceWindow;
        private WindowFinder _windowFinder;
        /// <summary>
        /// The mode last applied to the layout. It is compared with MaxiMode to skip repeat work,
        /// and it decides which geometry BloccaMenuItem_Click saves and whether dragging is
        /// allowed.
        /// </summary>
        private bool _maxiShown;
        /// <summary>
        /// Non-null exactly while auto-fit is on; while it is set, it holds MainText as its child.
        /// </summary>
        private System.Windows.Controls.Viewbox? _autoFitBox;

        /// <summary>
        /// Set when WindowFinder reports the target window. Cleared when that window closes or when
        /// the user picks another parent.
        /// </summary>
        public WindowInfo? ParentWindow { get; set; }
        /// <summary>
        /// Its token is passed to every sync, reload and save call made against the Cloud from this
        /// window.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new();

        public MainWindow(Params config, IOptions<CloudOptions> cloudOptions, ILogger<MainWindow> logger, DataSync dataSync, DeskHubProxy proxy)
        {
            // Must run first, because the following lines use named XAML elements such as
            // TrayIcon, MainBadge and MainMenu.
            InitializeComponent();

            _config = config;
            _logger = logger;
            _dataSync = dataSync;
            _proxy = proxy;
            _cloudOptions = cloudOptions.Value;

            // The scheduler posts each watchdog callback to this window's dispatcher, so those
            // callbacks run on the UI thread.
            _watchDog = new WatchDogHostIntegration(
                programName: "sportello",
                scheduler: action => Dispatcher.BeginInvoke(action),
                log: message => _logger.LogInformation("{Message}", message));

            _speech = new SpeechEngine(_logger);

            // The Reload and Upgrade handlers are attached before Subscribe, so no request raised
            // during subscription is missed.
            _viewModel = new MainWindowViewModel(_config, _proxy, _logger, _speech);
            _viewModel.ReloadRequested += Reload;
            _viewModel.UpgradeRequested += Upgrade;
            _viewModel.Subscribe();
            DataContext = _viewModel;
            // Any change to the service list rebuilds all the generated service entries in the
            // context menu.
            _viewModel.ServiceMenuItems.CollectionChanged += (_, _) => RefreshServiceMenuItems();
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // The tray icon shares the window's context menu, so both places show the same items.
            TrayIcon.ContextMenu = MainMenu;
            TrayIcon.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico"));
            TrayIcon.Visibility = Visibility.Visible;

            _serviceWindow = new ServicesWindow();
            _windowFinder = new WindowFinder(_logger);
            _windowFinder.TargetFound += WindowFinder_TargetFound;
            _windowFinder.TargetClosed += WindowFinder_TargetClosed;

            // The badge font size also sets the spacing. For example, with BadgeFontSize 12 the
            // border padding is 12 on every side and the text gets 24 right and bottom margin to
            // leave room for the badge. The (int) cast truncates, so 12.7 acts as 12.
            MainBadge.BadgeFontSize = _config.Window.BadgeFontSize;
            MainBorder.Padding = new Thickness((int)_config.Window.BadgeFontSize);
            MainText.Margin = new Thickness(0, 0, (int)_config.Window.BadgeFontSize * 2, (int)_config.Window.BadgeFontSize * 2);
            // Auto-fit is set up first. force: true applies the layout even though _maxiShown
            // already equals a false MaxiMode, and it skips the mode log at startup.
            ApplyAutoFitFont(_config.Window.AutoFitFont);
            ApplyWindowMode(force: true);
        }

        /// <summary>
        /// Ricostruisce le voci servizi nel menu contestuale a partire dalla lista del ViewModel.
        /// Le voci vengono inserite tra il separatore servizi e il separatore di configurazione.
        /// </summary>
        private void RefreshServiceMenuItems()
        {
            // Rimuove le voci servizi precedenti
            for (int i = MainMenu.Items.Count - 1; i >= 0; i--)
                if (MainMenu.Items[i] is MenuItem m && m.Tag is ServiceMenuItemViewModel)
                    MainMenu.Items.RemoveAt(i);

            // New entries go just after SepServizi, and the index grows with each insert to keep
            // list order. For example, with SepServizi at index 3 the services land at 4, 5 and 6,
            // ahead of the configuration separator.
            int insertIndex = MainMenu.Items.IndexOf(SepServizi) + 1;
            foreach (ServiceMenuItemViewModel service in _viewModel.ServiceMenuItems)
            {
                // The Tag marks the entry as generated, so the next rebuild removes it. The
                // DataContext lets the header binding below resolve against the service.
                MenuItem item = new()
                {
                    Tag = service,
                    DataContext = service,
                    Command = service.Command
                };
                // The binding path is relative to the service, so a later change of Header updates
                // the menu text without a rebuild.
                item.SetBinding(HeaderedItemsControl.HeaderProperty, nameof(ServiceMenuItemViewModel.Header));
                MainMenu.Items.Insert(insertIndex++, item);
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these three properties affect the window directly; any other property name is
            // ignored here.
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.ServicesVisible):
                    // The services separator, the configuration separator and the configuration
                    // item are shown or hidden together.
                    Visibility servicesVisibility = _viewModel.ServicesVisible ? Visibility.Visible : Visibility.Collapsed;
                    SepServizi.Visibility = servicesVisibility;
                    SepCfgServizi.Visibility = servicesVisibility;
                    CfgServizi.Visibility = servicesVisibility;
                    break;
                case nameof(MainWindowViewModel.Badge):
                    MainBadge.Badge = _viewModel.Badge;
                    break;
                case nameof(MainWindowViewModel.MaxiMode):
                    ApplyWindowMode();
                    break;
            }
        }

        /// <summary>
        /// Applica la modalità corrente (mini o maxi): dimensioni, posizione e
        /// visibilità dei due pannelli; se la finestra è sbloccata la blocca.
        /// </summary>
        private void ApplyWindowMode(bool force = false)
        {
            bool maxi = _viewModel.MaxiMode;
            // Without force, a MaxiMode notification that matches the layout already shown does
            // nothing.
            if (!force && maxi == _maxiShown)
                return;

            // An unlocked window is locked first, so each mode starts borderless and fixed. A move
            // made while unlocked is not saved by this path.
            if (ResizeMode == ResizeMode.CanResize)
                SetLocked(true);

            _maxiShown = maxi;

            // Only one of the two panels is visible at a time: the mini border or the maxi panel.
            MainBorder.Visibility = maxi ? Visibility.Collapsed : Visibility.Visible;
            MaxiPanel.Visibility = maxi ? Visibility.Visible : Visibility.Collapsed;

            var config = _config.Window;
            // Each mode has its own saved geometry. The button is then sized to fill the new
            // window.
            Left = maxi ? config.MaxiLeft : config.Left;
            Top = maxi ? config.MaxiTop : config.Top;
            Width = maxi ? config.MaxiWidth : config.Width;
            Height = maxi ? config.MaxiHeight : config.Height;
            MainButton.Width = Width;
            MainButton.Height = Height;

            // Only real switches are logged; the forced call from the constructor stays silent.
            if (!force)
                _logger.LogInformation("ePad in modalità {Mode}", maxi ? "Maxi" : "mini");
        }

        /// <summary>
        /// Imposta il blocco del ridimensionamento e spostamento della finestra, visualizzando
        /// solo la voce di menu pertinente al relativo stato.
        /// </summary>
        private void SetLocked(bool locked)
        {
            // Locked means NoResize with no border. Unlocked means a ToolWindow frame whose edges
            // can be dragged. The menu shows Sposta when locked and Blocca when unlocked.
            ResizeMode = locked ? ResizeMode.NoResize : ResizeMode.CanResize;
            WindowStyle = locked ? WindowStyle.None : WindowStyle.ToolWindow;
            Sposta.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            Blocca.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Abilita o disabilita il ridimensionamento automatico del font, rinvestendolo in un
        /// componente Viewbox quando abilitato.
        /// </summary>
        private void ApplyAutoFitFont(bool enable)
        {
            // Returns at once when the state already matches: enabling while a Viewbox exists, or
            // disabling while none exists.
            if (enable == (_autoFitBox != null))
                return;

            if (enable)
            {
                // The button content is cleared before MainText is placed in the Viewbox, because
                // a WPF element can have only one logical parent.
                MainButton.Content = null;
                // The Viewbox takes over MainText's margin, so the badge spacing stays outside the
                // scaled area. The text's own margin is then zeroed so it is not scaled with the
                // content.
                _autoFitBox = new Viewbox
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    StretchDirection = System.Windows.Controls.StretchDirection.Both,
                    Margin = MainText.Margin,
                    Child = MainText
                };
                MainText.Margin = new Thickness(0);
                MainButton.Content = _autoFitBox;
            }
            else
            {
                // Reverses the wrap: the saved margin goes back to MainText, and the Viewbox
                // releases its child before the button takes it again.
                Thickness margin = _autoFitBox!.Margin;
                _autoFitBox.Child = null;
                _autoFitBox = null;
                MainText.Margin = margin;
                MainButton.Content = MainText;
            }
        }

        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_autoFitBox == null) // Ridimensiona il pulsante all'interno del componente Viewbox
                return;
            // Only in auto-fit mode does the button follow the grid's new size, so the Viewbox
            // scales the text to fill it.
            MainButton.Width = e.NewSize.Width;
            MainButton.Height = e.NewSize.Height;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The watchdog start is not awaited; loading continues while it runs.
            _ = _watchDog.StartAsync();

            MainButton.Width = Width;
            MainButton.Height = Height;

            System.Version version = new(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()?.Location!).FileVersion ?? "1.0.0.0");
            _viewModel.ProgramVersion = $"ePad {version.ToString(3)}";

            _serviceWindow.Owner = this;
            // The extended style and the topmost order need the native handle, which exists once
            // the window has loaded, so these calls sit here rather than in the constructor.
            SetNoActivateStyle();
            AlwaysOnTop.IsChecked = _config.Window.AlwaysOnTop;
            SetAlwaysOnTop(_config.Window.AlwaysOnTop);

            // code.dat is written only when it does not exist yet; ChangeCode_Click overwrites it
            // whenever the code changes.
            if (!string.IsNullOrWhiteSpace(_config.Code))
            {
                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\config");
                if (!File.Exists(Path.Combine(configPath, "code.dat")))
                {
                    File.WriteAllText(Path.Combine(configPath, "code.dat"), _config.Code);
                }
            }

            if (!string.IsNullOrWhiteSpace(_config.Parent.WindowTitle))
            {
                // The parent search starts only when a title pattern is configured.
                _windowFinder.StartSearch(_config.Parent.WindowTitle);
            }

            _logger.LogInformation("Avvio applicazione");
            // The Cloud wait starts almost at once. The first update check fires one hour after
            // CheckUpdate runs.
            WaitDataFromCloud();
            CheckUpdate();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The planned shutdown is signalled before anything is disposed, the watchdog last of
            // all.
            SignalPlannedShutdown("chiusura finestra");
            StopForegroundCheck();
            _windowFinder.Dispose();
            _viewModel.Dispose();
            _speech.Dispose();
            _watchDog.Dispose();
        }

        /// <summary>
        /// Segnala al WatchDog un arresto pianificato, prima del shutdown dell'applicazione.
        /// </summary>
        public void SignalPlannedShutdown(string reason) => _watchDog.SignalPlannedShutdown(reason);


        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // In maxi mode the window can be dragged only while unlocked; in mini mode any
            // left-button press starts DragMove.
            if (_maxiShown && ResizeMode != ResizeMode.CanResize)
                return;
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void SetAlwaysOnTop(bool enable)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The SWP flags keep the size, position and activation unchanged, so only the z-order
            // moves.
            IntPtr order = enable ? NativeMethods.HWND_TOPMOST : NativeMethods.HWND_NOTOPMOST;
            NativeMethods.SetWindowPos(hwnd, order, 0, 0, 0, 0,
                NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE);

            // The polling timer runs only while topmost is wanted.
            if (enable)
                StartForegroundCheck();
            else
                StopForegroundCheck();
        }

        /// <summary>
        /// Aggiunge lo stile WS_EX_NOACTIVATE: la finestra mostra e riceve i clic senza mai
        /// diventare foreground, preservando il focus della finestra parent.
        /// </summary>
        private void SetNoActivateStyle()
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Read-modify-write: the existing extended style bits are kept and only
            // WS_EX_NOACTIVATE is added.
            IntPtr extStyle = NativeMethods.GetWindowLongPtrCompat(hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtrCompat(hwnd, NativeMethods.GWL_EXSTYLE,
                new IntPtr(extStyle.ToInt64() | NativeMethods.WS_EX_NOACTIVATE));
        }

        private void StartForegroundCheck()
        {
            // The interval comes from the configuration in milliseconds. Being a DispatcherTimer,
            // its Tick runs on the UI thread.
            _foregroundCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_config.Window.AlwaysOnTopCheckInterval)
            };
            _foregroundCheckTimer.Tick += (s, e) =>
            {
                // Skips the tick when the setting is off, when there is no handle yet, or when the
                // window is minimized, so a minimized window is never restored.
                if (!_config.Window.AlwaysOnTop)
                    return;
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero)
                    return;
                if (NativeMethods.IsIconic(handle))
                    return;
                var isVisible = NativeMethods.IsWindowVisible(handle);
                // Topmost state is read from the WS_EX_TOPMOST bit. A visible topmost window needs
                // no action.
                var isAlwaysOnTop = (NativeMethods.GetWindowLongPtrCompat(handle, NativeMethods.GWL_EXSTYLE).ToInt64() & NativeMethods.WS_EX_TOPMOST) != 0;
                if (isVisible && isAlwaysOnTop)
                    return;
                // A hidden window is shown without activation. Topmost is then set again without
                // moving, sizing or activating the window.
                if (!isVisible)
                    NativeMethods.ShowWindow(handle, NativeMethods.SW_SHOWNA);
                NativeMethods.SetWindowPos(handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
                    NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
            };
            _foregroundCheckTimer.Start();
        }

        private void StopForegroundCheck()
        {
            _foregroundCheckTimer?.Stop();
        }

        public void WaitDataFromCloud()
        {
            _logger.LogInformation("WaitDataFromCloud");

            // The timer is one-shot and first fires after 10 ms, so the Cloud sync runs off the UI
            // thread almost at once. Each retry sets a new interval and starts it again. A timer
            // left from a previous code is released first, so its retry does not run too.
            _waitDataTimer?.Dispose();
            _waitDataTimer = new Timer
            {
                Enabled = true,
                AutoReset = false,
                Interval = TimeSpan.FromMilliseconds(10).TotalMilliseconds
            };
            _waitDataTimer.Elapsed += async (sender, e) =>
            {
                // Stopped at the start of each run, so a retry happens only when a branch below
                // starts the timer again.
                _waitDataTimer.Stop();
                // Without a desk code the Cloud is not called; the check runs again in 5 s.
                if (string.IsNullOrWhiteSpace(_config.Code))
                {
                    _logger.LogWarning("Codice sportello non configurato, nuovo controllo tra 5 s");
                    _waitDataTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                    _waitDataTimer.Start();
                    return;
                }
                bool serverChanged = false;
                bool cloudUnreachable = false;
                try
                {
                    // Con un server già noto il Cloud viene interrogato brevemente: se non risponde
                    // si parte subito dall'ultimo server salvato.
                    int timeoutSeconds = string.IsNullOrWhiteSpace(_config.Desk.ServerUrl) ? 5 : 2;
                    // The Elapsed handler runs on a thread-pool thread. Settings are therefore
                    // applied through ApplySettings, which passes them to the UI dispatcher.
                    DeskSyncResult sync = await _dataSync.SyncDeskData(_config.Code, timeoutSeconds, _cancellationTokenSource.Token);
                    serverChanged = sync.ServerChanged;
                    if (sync.SettingsApplied)
                        ApplySettings();
                }
                catch
                {
                    // Any exception from the sync counts as an unreachable Cloud, and the server
                    // already held in configuration is used.
                    serverChanged = false;
                    cloudUnreachable = true;
                }
                // Connessione al server: sempre se un server è noto in configurazione (anche in
                // memoria), altrimenti solo se il Cloud ha risposto con un indirizzo.
                if (serverChanged || !string.IsNullOrWhiteSpace(_config.Desk.ServerUrl))
                {
                    if (cloudUnreachable)
                        _logger.LogWarning("Cloud non raggiungibile, uso l'ultimo server salvato: {ServerUrl}", _config.Desk.ServerUrl);
                    // After a connection attempt no retry is scheduled, and the timer stays
                    // stopped.
                    await _proxy.Connect();
                }
                else
                {
                    _logger.LogError("Impossibile ottenere l'indirizzo del server dal Cloud e nessun server salvato, nuovo tentativo tra 5 s");
                    // The label shows "Err" while no server address is known and the retry is
                    // pending.
                    _viewModel.Label = "Err";
                    _waitDataTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                    _waitDataTimer.Start();
                }
            };
            _waitDataTimer.Start();
        }

        /// <summary>
        /// Called on the view model's ReloadRequested and after a Forbidden save. It uses a
        /// 2-second sync timeout and returns when no code is set. It reconnects if the server
        /// changed; otherwise it asks the proxy to reload. Errors are only logged.
        /// </summary>
        private async Task Reload()
        {
            if (string.IsNullOrWhiteSpace(_config.Code))
                return;
            try
            {
                DeskSyncResult sync = await _dataSync.SyncDeskData(_config.Code, 2, _cancellationTokenSource.Token);
                if (sync.SettingsApplied)
                    ApplySettings();

                if (sync.ServerChanged)
                    await _proxy.Connect();
                else
                    await _proxy.Reload();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore durante il reload");
            }
        }

        /// <summary>
        /// Applica sul dispatcher della UI le impostazioni locali scaricate dal Cloud.
        /// </summary>
        private void ApplySettings()
        {
            // Invoke is synchronous, so the caller continues only after the view model has applied
            // the settings.
            Dispatcher.Invoke(_viewModel.ApplySettings);
        }


        private void MainButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marks every key press on the button as handled, so keyboard input never triggers it.
            e.Handled = true;
        }

        #region Menu contestuale


        private void SpostaMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetLocked(false);
        }

        private void BloccaMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Locks the window, then stores the current geometry into the set that belongs to the
            // mode shown and saves it. For example, in maxi mode Left becomes MaxiLeft, and the
            // mini values stay untouched.
            SetLocked(true);

            MainButton.Width = Width;
            MainButton.Height = Height;
            var config = _config.Window;
            if (_maxiShown)
            {
                config.MaxiLeft = Left;
                config.MaxiTop = Top;
                config.MaxiWidth = Width;
                config.MaxiHeight = Height;
            }
            else
            {
                config.Left = Left;
                config.Top = Top;
                config.Width = Width;
                config.Height = Height;
            }
            _config.Save();
        }

        private void EsciMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void MainMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Window entries are inserted from the top in enumeration order. The separator and the
            // custom entry are appended after them.
            int parentItemIndex = 0;
            // Windows of this process are left out of the list.
            int currentProcessId = Process.GetCurrentProcess().Id;

            // The parent list is rebuilt from scratch each time the menu opens.
            Parent.Items.Clear();
            var titles = new List<string>();
            // The callback returns true in every case. A window that fails a filter is skipped
            // while enumeration continues.
            NativeMethods.EnumWindows((hWnd, lParam) =>
            {
                if (!NativeMethods.IsWindow(hWnd))
                {
                    return true;
                }

                if (!NativeMethods.IsWindowVisible(hWnd))
                {
                    return true;
                }

                if (!NativeMethods.HasWindowStyle(hWnd))
                {
                    return true;
                }

                var length = NativeMethods.GetWindowTextLength(hWnd);
                if (length == 0)
                {
                    return true;
                }

                // The buffer holds the title plus its terminating null character.
                StringBuilder windowTitle = new StringBuilder(length + 1);
                NativeMethods.GetWindowText(hWnd, windowTitle, windowTitle.Capacity);
                string? title = windowTitle.ToString();
                if (string.IsNullOrWhiteSpace(title))
                {
                    return true;
                }

                uint processId;
                NativeMethods.GetWindowThreadProcessId(hWnd, out processId);
                if (processId == currentProcessId)
                {
                    return true;
                }

                // A title already listed is added only once, even when several windows share it.
                if (titles.Contains(title))
                {
                    return true;
                }

                try
                {
                    // GetProcessById throws when no process has that id, and the catch then skips
                    // the window.
                    Process.GetProcessById((int)processId);
                }
                catch
                {
                    //Process is not running, so we will not bind this title with the parent button context menu.
                    return true;
                }

                var parentItem = new MenuItem
                {
                    Header = title
                };

                // The entry is checked when its title matches the saved pattern. With % wildcards
                // more than one entry can be checked.
                if (IsWindowTitleMatch(title, _config.Parent.WindowTitle))
                {
                    parentItem.IsChecked = true;
                }

                titles.Add(title);
                parentItem.Click += ParentItem_Click;
                Parent.Items.Insert(parentItemIndex++, parentItem);

                return true;
            }, IntPtr.Zero);

            Parent.Items.Add(new Separator());
            var customItem = new MenuItem
            {
                Header = "Personalizza",
            };
            customItem.Click += ParentCustomItem_Click;
            Parent.Items.Add(customItem);
        }

        /// <summary>
        /// Verifica se il titolo della finestra soddisfa il pattern.
        /// Il pattern può specificare corrispondenza esatta, inizio, fine oppure una sottostringa.
        /// </summary>
        /// <param name="windowTitle">Titolo della finestra da verificare.</param>
        /// <param name="pattern">Pattern di ricerca.</param>
        /// <returns>True se il titolo soddisfa il pattern, altrimenti false.</returns>
        private static bool IsWindowTitleMatch(string windowTitle, string pattern)
        {
            // La parola è precedente e successiva alla parola chiave
            if (pattern.StartsWith('%') && pattern.EndsWith('%'))
                return windowTitle.Contains(pattern.Trim('%'));

            // La parola è precedente alla parola chiave
            if (pattern.StartsWith('%'))
                return windowTitle.EndsWith(pattern.TrimStart('%'));

            // La parola è successiva alla parola chiave
            if (pattern.EndsWith('%'))
                return windowTitle.StartsWith(pattern.TrimEnd('%'));

            // Esatta corrispondenza
            return windowTitle.Equals(pattern);
        }

        private void ParentItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item)
                return;

            // Only the clicked entry is checked here; the list is rebuilt the next time the menu
            // opens.
            item.IsChecked = true;

            try
            {
                if (item.Header != null)
                {
                    // The full title is stored without %, so later matching is exact.
                    _config.Parent.WindowTitle = item.Header.ToString() ?? string.Empty;
                    _config.Save();

                    _windowFinder.StartSearch(_config.Parent.WindowTitle);
                }

                // The old parent is dropped and the search restarts with the stored title.
                ParentWindow = null;
                _windowFinder.StartSearch(_config.Parent.WindowTitle);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error writing app settings");
            }
        }

        private void ParentCustomItem_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts with the current pattern trimmed, % wildcards included. Its
            // ParentTitle is stored and saved after the dialog closes.
            var customInputBox = new SetParentWindow
            {
                Owner = this,
                ParentTitle = _config.Parent.WindowTitle.Trim()
            };
            customInputBox.ShowDialog();

            _config.Parent.WindowTitle = customInputBox.ParentTitle;
            _config.Save();
            ParentWindow = null;

            _windowFinder.StartSearch(_config.Parent.WindowTitle);
        }

        private void ChangeCode_Click(object sender, RoutedEventArgs e)
        {
            var customInputBox = new ChooseDesk
            {
                Owner = this,
                Code = _config.Code?.Trim() ?? string.Empty
            };

            // Nothing changes when the dialog is cancelled, the code is blank, or the code equals
            // the current one (a case-sensitive comparison).
            if (customInputBox.ShowDialog() != true)
                return;
            if (string.IsNullOrWhiteSpace(customInputBox.Code))
                return;
            if (customInputBox.Code.Equals(_config.Code))
                return;

            _config.Code = customInputBox.Code;
            // The server address and UniqueId are cleared, so the next sync uses the 5-second
            // timeout and connects only if the Cloud returns a server.
            _config.Desk.ServerUrl = string.Empty;
            _config.Desk.UniqueId = null;
            _config.Save();

            File.WriteAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\config\\code.dat"),
                customInputBox.Code);

            // WaitDataFromCloud disposes the previous timer, so only the sync for the new code
            // runs.
            WaitDataFromCloud();
        }

        private async void CfgServizi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The services window is reused. It gets clones of the view model's services, so
                // edits made in the dialog leave the view model untouched until they are saved.
                DeskSettingsUpdateModel settings = _dataSync.CurrentSettings();
                _serviceWindow.CanEdit = settings.Settings.AllowLocalEdit;
                _serviceWindow.Services.Clear();
                foreach (ServiceItem item in _viewModel.Services)
                    _serviceWindow.Services.Add(item.Clone());
                _serviceWindow.Result = false;
                _serviceWindow.ShowDialog();
                // The changes are discarded when the dialog is not confirmed or when local editing
                // is not allowed.
                if (!_serviceWindow.Result || !_serviceWindow.CanEdit)
                    return;

                foreach (ServiceItem item in _serviceWindow.Services)
                {
                    // Each edited service is matched by UniqueId. A service missing from the
                    // settings is added before its four flags are copied.
                    DeskServiceModel? service = settings.Services.FirstOrDefault(s => s.UniqueId == item.Id);
                    if (service == null)
                    {
                        service = new DeskServiceModel { UniqueId = item.Id };
                        settings.Services.Add(service);
                    }
                    service.Enabled = item.Enabled;
                    service.Notify = item.Notify;
                    service.NoTicket = item.NoTicket;
                    service.Speak = item.Speak;
                }

                if (!await SaveDeskSettings(settings))
                    return;
                // Reached only after a successful save. The handler resumes on the UI thread, so
                // the view model is updated directly.
                _viewModel.ApplySettings();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore nella configurazione dei servizi");
            }
        }

        /// <summary>
        /// Apre la finestra delle impostazioni: le impostazioni del Cloud (locale, audio,
        /// voce e vista maxi) si modificano sul Cloud e tornano allo sportello con la
        /// sincronizzazione; l'autofit è una preferenza locale.
        /// </summary>
        private async void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeskSettingsUpdateModel settings = _dataSync.CurrentSettings();
                DeskSettingsModel desk = settings.Settings;
                // The dialog receives the Cloud desk settings, the local auto-fit flag and whether
                // local edits are allowed.
                var dialog = new Dialog.SettingsWindow(desk, _config.Window.AutoFitFont, desk.AllowLocalEdit);
                dialog.Owner = this;
                if (dialog.ShowDialog() != true)
                    return;

                // Cloud fields are written and saved only when the dialog reports a change. A
                // failed save returns before the auto-fit preference is stored.
                if (dialog.HasDeskChanges(desk))
                {
                    desk.BeepMode = dialog.BeepMode;
                    desk.SpeakEnabled = dialog.SpeakEnabled;
                    desk.VoicePattern = dialog.VoicePattern.Trim();
                    desk.MaxiMode = dialog.MaxiMode;
                    desk.MaxiTheme = dialog.MaxiTheme;
                    desk.MaxiTitle = dialog.MaxiTitle.Trim();
                    if (!await SaveDeskSettings(settings))
                        return;
                    _viewModel.ApplySettings();
                }

                // Auto-fit is a local preference, saved to the configuration and applied at once.
                _config.Window.AutoFitFont = dialog.AutoFitFont;
                _config.Save();
                ApplyAutoFitFont(_config.Window.AutoFitFont);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore nel salvataggio delle impostazioni");
            }
        }

        /// <summary>
        /// Salva sul Cloud le impostazioni della postazione; se la modifica non viene applicata
        /// (Cloud irraggiungibile, configurazione da remoto, risposta inattesa) informa l'utente
        /// e, in caso di configurazione remota, riallinea lo sportello ai valori del Cloud.
        /// Restituisce true se la modifica è stata salvata.
        /// </summary>
        private async Task<bool> SaveDeskSettings(DeskSettingsUpdateModel settings)
        {
            DeskSettingsSaveResult result = await _dataSync.SaveDeskSettings(settings, _cancellationTokenSource.Token);
            // Each known result maps to its own message. Any other value reads as an invalid Cloud
            // response, and only Saved gives null.
            string? error = result switch
            {
                DeskSettingsSaveResult.Saved => null,
                DeskSettingsSaveResult.Unreachable => "Impossibile salvare: Cloud non raggiungibile",
                DeskSettingsSaveResult.Forbidden => "Impossibile salvare: configurazione gestita da remoto",
                DeskSettingsSaveResult.NotFound => "Impossibile salvare: sportello non trovato sul Cloud",
                _ => "Impossibile salvare: risposta non valida dal Cloud",
            };
            if (error == null)
                return true;
            MessageBox.Show(this, error, "ePad", MessageBoxButton.OK, MessageBoxImage.Warning);
            // When the configuration is managed remotely, Reload pulls the Cloud values back, so
            // the window drops the rejected local changes.
            if (result == DeskSettingsSaveResult.Forbidden)
                await Reload();
            return false;
        }

        private void AlwaysOnTop_Click(object sender, RoutedEventArgs e)
        {
            // The check state is flipped in code on every click.
            if (AlwaysOnTop.IsChecked)
                AlwaysOnTop.IsChecked = false;
            else
                AlwaysOnTop.IsChecked = true;

            // Topmost is changed only when the new state differs from the stored one. The
            // configuration is saved on every click.
            if (_config.Window.AlwaysOnTop != AlwaysOnTop.IsChecked)
            {
                SetAlwaysOnTop(AlwaysOnTop.IsChecked);
            }
            _config.Window.AlwaysOnTop = AlwaysOnTop.IsChecked;
            _config.Save();
        }
        #endregion

        #region Gestione Focus
        private void WindowFinder_TargetClosed(object sender, EventArgs e)
        {
            ParentWindow = null;
            // When the parent window closes, the search restarts with the same pattern, so a
            // reopened window is found again.
            _windowFinder.StartSearch(_config.Parent.WindowTitle);
        }

        private void WindowFinder_TargetFound(object sender, WindowInfoEventArgs e)
        {
            ParentWindow = e.Info;
        }
        #endregion

        #region Metodi per aggiornamento app
        private void CheckUpdate()
        {
            // A timer left from an earlier call is stopped and disposed before the new one
            // replaces it.
            _checkUpdateTimer?.Stop();
            _checkUpdateTimer?.Dispose();

            _checkUpdateTimer = new Timer
            {
                Enabled = false,
                AutoReset = false,
                Interval = TimeSpan.FromHours(1).TotalMilliseconds,
            };
            _checkUpdateTimer.Elapsed += (sender, e) =>
            {
                // Each run stops the timer first and starts it again at the end. The return after
                // applying an update skips the restart.
                _checkUpdateTimer.Stop();
                try
                {
                    var updateChecker = new UpdateChecker(_cloudOptions, null, _logger);
                    VersionModel? response = updateChecker.CheckUpdate();
                    if (response != null)
                    {
                        System.Version? current = new(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()?.Location!).FileVersion ?? "1.0.0.0");
                        System.Version? latest = new(response.Version);
                        if (latest > current && response.Mandatory)
                        {
                            var dirdownload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\download");
                            if (!Directory.Exists(dirdownload))
                                Directory.CreateDirectory(dirdownload);
                            var fileDownload = Path.Combine(dirdownload, "sportello.zip");
                            if (updateChecker.Download(fileDownload))
                            {
                                var confirmed = true;
                                // Silent updates skip the question. Otherwise the box is shown
                                // through the dispatcher, because Elapsed runs off the UI thread;
                                // Yes is the default answer.
                                if (!response.Silently)
                                    confirmed = Dispatcher.Invoke(() => MessageBox.Show(this, "E' stata rilasciata una versione aggiornata dell'ePad. Vuoi effettuare aggiornamento ora?", "Conferma Operazione", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)) == MessageBoxResult.Yes;

                                if (confirmed)
                                {
                                    // The watchdog intent is set and waited on before Apply runs,
                                    // so the update is reported as planned.
                                    _watchDog.SetIntentAsync(Intent.Updating, "aggiornamento").Wait();
                                    updateChecker.Apply(_config.Code, fileDownload, 5000);
                                    return;
                                }
                                // A declined update deletes the downloaded archive, and the next
                                // check comes an hour later.
                                File.Delete(fileDownload);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Errore nella procedura di aggiornamento");
                }
                _checkUpdateTimer.Start();
            };
            _checkUpdateTimer.Start();
        }

        /// <summary>
        /// Runs on the view model's UpgradeRequested. It downloads and applies with no version
        /// check, on a worker thread, with the hourly timer paused meanwhile.
        /// </summary>
        private Task Upgrade()
        {
            _checkUpdateTimer?.Stop();
            return Task.Run(() =>
            {
                var updateChecker = new UpdateChecker(_cloudOptions, null, _logger);
                var dirdownload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\download");
                if (!Directory.Exists(dirdownload))
                    Directory.CreateDirectory(dirdownload);
                var fileDownload = Path.Combine(dirdownload, "sportello.zip");
                if (updateChecker.Download(fileDownload))
                {
                    _watchDog.SetIntentAsync(Intent.Updating, "aggiornamento").Wait();
                    updateChecker.Apply(_config.Code, fileDownload, 5000);
                    // After applying, the window is closed on the UI thread. If the download
                    // fails, the hourly timer simply starts again.
                    Dispatcher.Invoke(Close);
                }
                _checkUpdateTimer?.Start();
            });
        }
        #endregion
    }
}
