// Interim: stands in for the CustomersView screen until its issue joins the real markup and code-behind.
namespace PelraLio.Views;

public class CustomersView : Avalonia.Controls.UserControl
{
}
