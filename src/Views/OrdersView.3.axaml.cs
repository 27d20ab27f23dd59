using System.Reactive;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ReactiveUI;
using PelraLio.Services;
using PelraLio.ViewModels;

namespace PelraLio.Views;

public partial class OrdersView : UserControl
{
    public OrdersView()
    {
        // Builds the AXAML tree; its controls and bindings exist only after this call.
        InitializeComponent();
    }
}
