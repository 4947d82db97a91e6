/*
 * A window that takes its view model in the constructor, uses it as DataContext and passes itself
 * to the model, which can then close the window or get its native handle source.
 */
using System.Windows.Interop;
using myGPBuddyWidgetManager.ViewModels;

namespace myGPBuddyWidgetManager.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : IMainWindow
    {
        public MainWindow(IMainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.SetOwningWindow(this);
        }

        public void FinishWithWindow()
        {
            Close();
        }

        public HwndSource GetHandle()
        {
            // EnsureHandle creates the native window handle if the window has not been shown yet,
            // so this works before Show.
            return HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
        }
    }
}
