/*
 * Runs the app's tray presence. It builds a notify icon with Status and Quit menu items and starts
 * and stops the system state and the comms server. It turns aggregator events into balloon tips,
 * window hides, update requests or shutdown. The first Status click also hooks the main window's
 * message loop, so that a WM_CLOSE arriving while the system is started becomes a full shutdown.
 * Quit, a ShutDownRequestEvent and that hook all go through ShutDown. App calls Start after
 * resolving this class and Stop from OnExit.
 */
using System;
using System.Windows.Forms;
using System.Windows.Interop;
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.InterProcess;
using myGPBuddyWidgetManager.ResourceProviders;
using myGPBuddyWidgetManager.State;

namespace myGPBuddyWidgetManager
{
    public class SystemTrayManager : ISystemTrayManager
    {
        /// <summary>
        /// The Win32 message id for a window close request, compared against in the hook.
        /// </summary>
        private const int WM_CLOSE = 0x0010;
        /// <summary>
        /// Passed as the balloon timeout: 10000 ms, or 10 seconds.
        /// </summary>
        private const int BalloonTipVisibleTimeInMilliseconds = 10000;
        private readonly IMainWindowManager _mainWindowManager;
        private readonly IResourceProvider _resources;
        private readonly IBuddyLogger _logger;
        private readonly ISystemState _systemState;
        private readonly IInterProcessCommsServer _interProcessCommsServer;
        private readonly IEventAggregator _eventAggregator;
        private readonly NotifyIcon _notifyIcon;
        /// <summary>
        /// Null until the first Status click; it also serves as the guard that adds the hook only
        /// once.
        /// </summary>
        private HwndSource _mainWindowHandle;

        public SystemTrayManager(IMainWindowManager mainWindowManager,
                                 IResourceProvider resourceProvider,
                                 ISystemState systemState,
                                 IInterProcessCommsServer interProcessCommsServer,
                                 IEventAggregator eventAggregator,
                                 IBuddyLoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLoggerFor<SystemTrayManager>();
            _logger.Trace("Creating System Tray Manager.", ".ctor");

            _systemState = systemState;
            _interProcessCommsServer = interProcessCommsServer;
            _eventAggregator = eventAggregator;

            _mainWindowManager = mainWindowManager;
            _resources = resourceProvider;
            // The icon becomes visible here, at construction, before Start is called.
            _notifyIcon = GetNotifyIcon(resourceProvider);

            eventAggregator.Subscribe<NewApplicationVersionReadyEvent>(this, OnNewApplicationVersionReady);
            eventAggregator.Subscribe<ExpectedInstallerMissingEvent>(this, OnExpectedInstallerMissingEvent);
            eventAggregator.Subscribe<HideMainWindowRequestEvent>(this, OnMainHideWindowRequestEvent);
            eventAggregator.Subscribe<ShutDownRequestEvent>(this, OnShutDownRequestEvent);
        }

        private void OnMainHideWindowRequestEvent(HideMainWindowRequestEvent actionInfo)
        {
            _logger.Trace("Processing request to hide main window.", nameof(OnMainHideWindowRequestEvent));
            HideMainWindow();
        }

        private void OnExpectedInstallerMissingEvent(ExpectedInstallerMissingEvent actionInfo)
        {
            var appInfo = actionInfo.AppInfo;

            _notifyIcon.ShowBalloonTip(
                BalloonTipVisibleTimeInMilliseconds,
                _resources.Texts.BalloonErrorMessageTitle,
                string.Format(_resources.Texts.BuddyCacheErrorBalloonMessageTemplate, appInfo.ProductVersion),
                ToolTipIcon.Warning);
        }

        private void OnNewApplicationVersionReady(NewApplicationVersionReadyEvent actionInfo)
        {
            var appInfo = actionInfo.AppInfo;

            // An installed product gets a balloon announcing the update. A product not yet
            // installed skips the balloon and is requested for update straight away.
            if (_systemState.IsAppInstalled(appInfo.ProductType))
            {
                _logger.Debug($"Showing tool tip for available update for product ({appInfo.ProductType}).", nameof(OnNewApplicationVersionReady));

                _notifyIcon.ShowBalloonTip(
                    BalloonTipVisibleTimeInMilliseconds,
                    _resources.Texts.GetAppVersionReadyTitle(appInfo),
                    string.Format(_resources.Texts.GetNewApplicationVersionReadyTemplate(appInfo.ProductType), appInfo.ProductVersion),
                    ToolTipIcon.Info);
            }
            else
            {
                _logger.Debug($"Requesting update for product {appInfo.ProductType} because it is not yet installed.", nameof(OnNewApplicationVersionReady));
                _eventAggregator.Publish(new UpdateAppRequestEvent(this, appInfo));
            }
        }
        
        private void ContextStripOpened(object sender, EventArgs e)
        {
            _logger.Debug("Notify icon context menu opened.", nameof(ContextStripOpened));
        }

        private void ContextStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _logger.Debug("Notify icon context menu closed.", nameof(ContextStripClosed));
        }
        
        private void OnQuitClicked(object sender, EventArgs e)
        {
            ShutDown();
        }

        private void OnStatusClicked(object sender, EventArgs e)
        {
            _mainWindowManager.ToggleVisibility();
            // Runs after the toggle, so the window has already been resolved when its handle is
            // read.
            SetupMessageHandler();
        }

        private void HideMainWindow()
        {
            _logger.Trace("Hiding main window.", nameof(HideMainWindow));
            _mainWindowManager.Hide();
        }

        private NotifyIcon GetNotifyIcon(IResourceProvider resources)
        {
            var notifyIcon = new NotifyIcon
            {
                Icon = resources.Icons.MyGPIcon,
                Text = resources.Texts.NotifyIconText,
                ContextMenuStrip = new ContextMenuStrip(),
            };
            notifyIcon.ContextMenuStrip.Text = resources.Texts.NotifyIconText;
            // Items appear in the order added: Status, then Quit.
            notifyIcon.ContextMenuStrip.Items.Add(resources.Texts.StatusButtonText, null, OnStatusClicked);
            notifyIcon.ContextMenuStrip.Items.Add(resources.Texts.QuitButtonText, null, OnQuitClicked);
            notifyIcon.ContextMenuStrip.Opened += ContextStripOpened;
            notifyIcon.ContextMenuStrip.Closed += ContextStripClosed;
            // Set last so the icon appears only once its menu is fully built.
            notifyIcon.Visible = true;
            return notifyIcon;
        }
        
        public void Start()
        {
            _logger.Debug("Starting.", nameof(Start));
            _systemState.StartUp();
            // The system state starts before the inter-process comms server; Stop stops only the
            // server.
            _interProcessCommsServer.Start();
            _logger.Debug("Started.", nameof(Start));
        }

        public void Stop()
        {
            _interProcessCommsServer.Stop();
            _notifyIcon.Icon = null;
        }

        private void SetupMessageHandler()
        {
            if (_mainWindowHandle != null)
                return;

            _logger.Debug("Setting up message handler.", nameof(SetupMessageHandler));
            _mainWindowHandle = _mainWindowManager.MainWindowHandle;
            // Adds WindowMessageHandler to the window's message processing, so it sees every
            // message sent to the main window.
            _mainWindowHandle.AddHook(WindowMessageHandler);
            _logger.Debug($"Added hook to main window handle (0x{_mainWindowHandle.Handle.ToString("X16")}).", nameof(SetupMessageHandler));
        }

        private IntPtr WindowMessageHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // For other messages, handled stays false, so WPF processes them as usual and the
            // returned value is not used.
            if (msg != WM_CLOSE)
                return hwnd;

            var systemStarted = _systemState.IsStarted;
            
            _logger.Debug("A low level request to close the main window has been received.", nameof(WindowMessageHandler));
            _logger.Debug($"System started = {systemStarted}.", nameof(WindowMessageHandler));

            // When the system is not started, handled stays false and the close goes on through
            // normal WPF handling.
            if (systemStarted)
            {
                ShutDown();
                // Marks the close as handled so WPF does not close the window itself; ShutDown
                // finishes with the window instead.
                handled = true;
            }

            return hwnd;
        }

        private void ShutDown()
        {
            _logger.Debug("Shutting down.", nameof(ShutDown));
            // Stops the system state before releasing the window, and FinishWithWindow also drops
            // MainWindowManager's cached window reference.
            _systemState.ShutDown();
            _mainWindowManager.FinishWithWindow();
        }

        private void OnShutDownRequestEvent(ShutDownRequestEvent actionInfo)
        {
            _logger.Info("Shutdown Requested.", nameof(OnShutDownRequestEvent));
            ShutDown();
        }
    }
}
