/*
 * Avalonia user control whose content comes from its paired markup.
 */
using Avalonia.Controls;

namespace PelraLio.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Builds the markup-defined children; without it the control stays empty.
        this.InitializeComponent();
    }
}
