/*
 * Controls the main window's visibility and lifetime and exposes its HwndSource.
 */
using System.Windows.Interop;

namespace myGPBuddyWidgetManager
{
    public interface IMainWindowManager
    {
        void FinishWithWindow();
        void ToggleVisibility();
        void Hide();

        HwndSource MainWindowHandle { get; }
    }
}
