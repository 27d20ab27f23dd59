using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PelraLio.ViewModels;

namespace PelraLio.Views;

public partial class BudgetsView : UserControl
{
    public BudgetsView()
    {
        // Loads the XAML; named controls stay null until this runs.
        InitializeComponent();
    }
}
