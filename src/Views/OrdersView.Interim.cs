// Interim: stands in for the OrdersView screen until its issue joins the real markup and code-behind.
namespace PelraLio.Views;

public class OrdersView : Avalonia.Controls.UserControl
{
}
