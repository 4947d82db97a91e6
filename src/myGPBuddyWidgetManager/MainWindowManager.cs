/*
 * Controls the main window's lifetime and visibility for the tray and for install events. The
 * window is resolved lazily on first use. FinishWithWindow clears the cached reference, but
 * because IMainWindow is a container singleton, the next access gets the same window back. When a
 * Buddy widget install starts while the window is hidden, the manager shows it and marks it
 * auto-opened. When the Buddy state display finishes, it hides the window only if that mark is
 * still set. Event handlers marshal onto the UI thread through the dispatch provider before
 * touching the window.
 */
using System.Windows.Interop;
using talnoVik.Common.Composition;
using talnoVik.Common.Desktop.Threading;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Views;
using Unity;

namespace myGPBuddyWidgetManager
{
    public class MainWindowManager : IMainWindowManager
    {
        private readonly IDispatchProvider _dispatchProvider;
        private readonly IUnityContainer _container;
        private readonly IBuddyLogger _logger;
        private IMainWindow _mainWindow;
        /// <summary>
        /// Example: an install starts while the window is hidden, so the flag is set and the window
        /// shown. If the user then hides it, Hide clears the flag and the later finished event does
        /// nothing. If the window was already visible when the install started, the flag stays
        /// false and the window stays open.
        /// </summary>
        private bool _wasAutoOpened;

        /// <summary>
        /// Resolves the window on first access and caches it until FinishWithWindow.
        /// </summary>
        private IMainWindow MainWindow => _mainWindow ?? (_mainWindow = _container.Resolve<IMainWindow>());

        public MainWindowManager(IEventAggregator eventAggregator,
                                 IDispatchProvider dispatchProvider,
                                 IUnityContainer container,
                                 IBuddyLoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLoggerFor<MainWindowManager>();
            _logger.Trace("Creating Main Window Manager.", ".ctor");
            _dispatchProvider = dispatchProvider;
            _container = container;

            eventAggregator.Subscribe<InstallStartingEvent>(this, OnInstallStarting);
            eventAggregator.Subscribe<FinishedShowingBuddyStateEvent>(this, OnFinishedShowingBuddyStateEvent);

            _logger.Debug("Created Main Window Manager.", ".ctor");
        }

        /// <summary>
        /// Reading this forces the window to be resolved if it has not been yet.
        /// </summary>
        public HwndSource MainWindowHandle => MainWindow.GetHandle();

        public void FinishWithWindow()
        {
            _logger.Info("Finishing with main window.", nameof(FinishWithWindow));
            MainWindow.FinishWithWindow();
            _mainWindow = null;
        }

        public void ToggleVisibility()
        {
            _logger.Trace($"Toggling main window visibility from '{MainWindow.Visibility}'", nameof(ToggleVisibility));

            if (MainWindow.Visibility == System.Windows.Visibility.Visible)
                Hide();
            else
                Show();
        }

        public void Hide()
        {
            _logger.Trace("Hiding main window.", nameof(Hide));
            MainWindow.Hide();
            // Cleared on any hide, whether by the user or automatic, so a later finished event
            // cannot close a window the user reopened.
            _wasAutoOpened = false;
        }

        private void Show()
        {
            _logger.Trace("Showing MainWindow", nameof(Show));
            MainWindow.Show();
        }

        private void OnFinishedShowingBuddyStateEvent(FinishedShowingBuddyStateEvent actionInfo)
        {
            // Event handlers may arrive off the UI thread, so the flag check and the hide run
            // through the dispatcher.
            _dispatchProvider.Invoke(() =>
            {
                if (_wasAutoOpened)
                    Hide();
            });
        }

        private void OnInstallStarting(InstallStartingEvent actionInfo)
        {
            // Installs of other product types never open the window.
            if (actionInfo.ProductType != ProductType.BuddyWidget)
                return;

            _dispatchProvider.Invoke(() =>
            {
                // A window the user already has open is left alone and not marked auto-opened.
                if (MainWindow.Visibility == System.Windows.Visibility.Visible)
                    return;

                _wasAutoOpened = true;
                Show();
            });
        }
    }
}
