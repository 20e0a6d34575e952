/*
 * Builds the shell's two-group navigation menu and keeps one page on screen. Each menu item
 * carries a select command that goes through Select. Select marks that item alone as selected,
 * runs the item's optional action, swaps CurrentPage and notifies the new page. The three settings
 * items share one settings page and differ only in the settings section they write to the shared
 * RecordingSessionState. At construction the Record item is selected.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeetingBuddy.App.State;
using MeetingBuddy.App.ViewModels.Navigation;

namespace MeetingBuddy.App.ViewModels;

public sealed partial class MainShellViewModel : ObservableObject
{
    /// <summary>
    /// Holds the selected item's page and is assigned only in Select.
    /// </summary>
    [ObservableProperty] private object? _currentPage;

    public UpdateViewModel Update { get; }

    public ObservableCollection<NavGroup> NavGroups { get; } = new();

    public IRelayCommand ShowUpdatesCommand { get; }

    public MainShellViewModel(
        RecordingSessionState state,
        RecordViewModel record,
        MeetingsViewModel history,
        SettingsViewModel settings,
        UpdateViewModel update)
    {
        Update = update;

        // item is declared as null before it is built so that the lambda captures the variable.
        // The command runs only after the assignment, so it sees the finished NavItem.
        NavItem MakeItem(string label, string icon, ObservableObject page, Action? onSelect = null)
        {
            NavItem? item = null;
            item = new NavItem
            {
                Label = label,
                IconData = StreamGeometry.Parse(icon),
                Page = page,
                SelectCommand = new RelayCommand(() => Select(item!, onSelect)),
            };
            return item;
        }

        var recordItem = MakeItem("Record",
            "M12 14c1.66 0 3-1.34 3-3V5c0-1.66-1.34-3-3-3S9 3.34 9 5v6c0 1.66 1.34 3 3 3zm5-3c0 2.76-2.24 5-5 5s-5-2.24-5-5H5c0 3.53 2.61 6.43 6 6.92V21h2v-3.08c3.39-.49 6-3.39 6-6.92h-2z",
            record);
        var historyItem = MakeItem("History",
            "M3 13h2v-2H3v2zm0 4h2v-2H3v2zm0-8h2V7H3v2zm4 4h14v-2H7v2zm0 4h14v-2H7v2zM7 7v2h14V7H7z",
            history);
        // General, Performance and Updates all show the same settings page. Their onSelect sets
        // state.SettingsSection, which runs before CurrentPage changes.
        var generalItem = MakeItem("General",
            "M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z",
            settings, onSelect: () => state.SettingsSection = SettingsSection.General);
        var perfItem = MakeItem("Performance",
            "M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z",
            settings, onSelect: () => state.SettingsSection = SettingsSection.Performance);
        var updatesItem = MakeItem("Updates",
            "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z",
            settings, onSelect: () => state.SettingsSection = SettingsSection.Updates);

        NavGroups.Add(new NavGroup
        {
            Header = "MEETINGS",
            Items = new[] { recordItem, historyItem },
        });
        NavGroups.Add(new NavGroup
        {
            Header = "SETTINGS",
            Items = new[] { generalItem, perfItem, updatesItem },
        });

        // Reuses the Updates item's own command so that the highlight, the section and the page
        // match a click on that item.
        ShowUpdatesCommand = new RelayCommand(() => updatesItem.SelectCommand.Execute(null));

        // Initial page. No onSelect is passed, so no section is set here.
        Select(recordItem);
    }

    private void Select(NavItem item, Action? onSelect = null)
    {
        // Compares by reference, so every other item is cleared and exactly the given one is
        // marked.
        foreach (var group in NavGroups)
            foreach (var it in group.Items)
                it.IsSelected = ReferenceEquals(it, item);
        // Runs before the page switch so the section is already set when OnNavigatedTo fires.
        // OnNavigatedTo runs on every selection, including reselecting the current item.
        onSelect?.Invoke();
        CurrentPage = item.Page;
        (CurrentPage as INavigationAware)?.OnNavigatedTo();
    }

    [RelayCommand]
    private void OpenSelretra()
    {
        // Opens the link through the shell. Any exception from the launch is swallowed, so a
        // failure changes nothing.
        try { Process.Start(new ProcessStartInfo("https://selretra.com") { UseShellExecute = true }); }
        catch { }
    }
}
