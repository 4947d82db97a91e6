/*
 * Exposes the Visibility, Show and Hide members a WPF Window has.
 */
using System.Windows;


namespace talnoVik.Common.Desktop.Views
{
    public interface IWindow
    {
        Visibility Visibility { get; set; }
        void Show();
        void Hide();
    }
}
