// Interim: stands in for the SettingsView screen until its issue joins the real markup and code-behind.
namespace PelraLio.Views;

public class SettingsView : Avalonia.Controls.UserControl
{
}
