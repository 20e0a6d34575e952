using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MeetingBuddy.App.ViewModels.Navigation;

/// <summary>
/// One row in the sidebar: its label, icon, the page it navigates to and the
/// command that selects it.
/// </summary>
public sealed partial class NavItem : ObservableObject
{
    /// <summary>
    /// Only this flag raises change notices; the other members are fixed once the item is built.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public required string Label { get; init; }
    public required Geometry IconData { get; init; }
    public required ObservableObject Page { get; init; }
    /// <summary>
    /// Each item carries its own command, so the sidebar row doesn't need to know how selection
    /// works.
    /// </summary>
    public required IRelayCommand SelectCommand { get; init; }
}
