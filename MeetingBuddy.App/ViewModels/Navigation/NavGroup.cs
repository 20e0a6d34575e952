using System.Collections.Generic;

namespace MeetingBuddy.App.ViewModels.Navigation;

/// <summary>One collapsible section in the sidebar.</summary>
public sealed class NavGroup
{
    /// <summary>
    /// Both members are required, so a group can't be built without a header and an item list.
    /// </summary>
    public required string Header { get; init; }
    public required IReadOnlyList<NavItem> Items { get; init; }
}
