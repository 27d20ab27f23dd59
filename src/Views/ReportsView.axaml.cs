/*
 * Code-behind for an Avalonia user control whose layout is defined in XAML.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelraLio.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        // Loads the paired XAML markup and builds the control tree.
        InitializeComponent();
    }
}
