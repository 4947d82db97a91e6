using System.Windows;
using System.Windows.Controls;

namespace myGPBuddyWidgetManager.UserControls
{
    /// <summary>
    /// Interaction logic for SadFace.xaml
    /// </summary>
    public partial class SadFace : UserControl
    {
        public SadFace()
        {
            // Loads the layout defined in SadFace.xaml into this control.
            InitializeComponent();
        }
    }
}
