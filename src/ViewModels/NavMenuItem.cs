/*
 * Describes one navigation menu entry: its label, icon, optional target page and tag, and nested
 * child entries in SubItems.
 */
using System.Collections.ObjectModel;
using FluentAvalonia.UI.Controls;

namespace PelraLio.ViewModels;

public class NavMenuItem : ViewModelBase
{
    public string Name { get; init; } = string.Empty;
    public FASymbol IconSymbol { get; init; } = FASymbol.Home;
    public ViewModelBase? TargetPage { get; set; }
    public object? Tag { get; init; }
    public ObservableCollection<NavMenuItem> SubItems { get; init; } = [];
}
