using System.Windows;
using System.Windows.Controls;

namespace myGPBuddyWidgetManager.UserControls
{
    /// <summary>
    /// Interaction logic for Spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl
    {
        public Spinner()
        {
            // Loads the layout defined in Spinner.xaml into this control.
            InitializeComponent();
        }
    }
}
