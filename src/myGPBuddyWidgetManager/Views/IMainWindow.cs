/*
 * A window that can be finished with and that exposes its HwndSource.
 */
using talnoVik.Common.Desktop.Views;
using System.Windows.Interop;

namespace myGPBuddyWidgetManager.Views
{
    public interface IMainWindow : IWindow
    {
        void FinishWithWindow();

        HwndSource GetHandle();
    }
}
