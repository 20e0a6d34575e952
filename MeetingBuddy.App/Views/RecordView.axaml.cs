using Avalonia.Controls;
using Avalonia.Threading;
using MeetingBuddy.App.ViewModels;

namespace MeetingBuddy.App.Views;

public partial class RecordView : UserControl
{
    private RecordViewModel? _vm;

    public RecordView()
    {
        InitializeComponent();
        // Hooks are attached on each DataContext change, not in the constructor, because the view
        // model arrives after construction. The previous view model's hook is detached first, also
        // when the view leaves the page and its DataContext clears.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm is not null) _vm.ScrollToEndRequested -= OnScrollToEndRequested;
        _vm = DataContext as RecordViewModel;
        if (_vm is { } vm)
        {
            // Keep the newest transcript line in view by scrolling to the bottom
            // whenever the view model asks for it.
            vm.ScrollToEndRequested += OnScrollToEndRequested;
            // Hands the view model a way to show the provisioning window; it needs the hosting
            // Window, so it reports false when the view has no Window as its top level.
            vm.EnsureProvisionedAsync = EnsureProvisionedAsync;
        }
    }

    private void OnScrollToEndRequested(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
            TranscriptScroll.Offset = new Avalonia.Vector(
                TranscriptScroll.Offset.X, TranscriptScroll.Extent.Height),
        DispatcherPriority.Background);

    private async Task<bool> EnsureProvisionedAsync()
    {
        return TopLevel.GetTopLevel(this) is Window window && await ProvisioningWindow.RunAsync(window);
    }
}
