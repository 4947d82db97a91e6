/*
 * Binding surface for the main window: version numbers as text, admin, update and auth-service
 * state, an error message and tooltip, with change notification through INotifyPropertyChanged and
 * commands to update the widget or the manager or to hide the window.
 */
using talnoVik.Desktop.Common.ViewModels;
using System.ComponentModel;
using System.Windows.Input;
using myGPBuddyWidgetManager.Views;

namespace myGPBuddyWidgetManager.ViewModels
{
    public interface IMainWindowViewModel : IViewModel, INotifyPropertyChanged
    {
        string InstalledWidgetVersionNumber { get; }
        string InstalledBwmVersionNumber { get; }
        string AvailableWidgetVersionNumber { get; }
        bool IsAdminUser { get; }
        BuddyUpdateState BuddyUpdateState { get; }
        bool IsBwmUpdateReady { get; }
        bool IsAuthServiceOk { get; }
        string ErrorMessage { get; }
        string UpdateBwmToolTip { get; }

        ICommand UpdateWidgetNowCommand { get; }
        ICommand UpdateBwmNowCommand { get; }
        ICommand HideWindowCommand { get; }
    }
}
