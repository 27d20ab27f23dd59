/*
 * Code-behind that only loads the view's markup when constructed.
 */
using Avalonia.Controls;

namespace PelraLio.Views;

public partial class ScreenProtectorView : UserControl
{
    public ScreenProtectorView()
    {
        InitializeComponent();
    }
}
