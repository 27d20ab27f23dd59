using Avalonia.Controls;

namespace PelraLio.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Loads the markup layout; the grid is only reachable by name afterwards.
            InitializeComponent();
        }
    }
}
