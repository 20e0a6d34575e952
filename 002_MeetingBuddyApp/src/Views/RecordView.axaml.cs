using Avalonia.Controls;
using Avalonia.Threading;
using MeetingBuddy.App.ViewModels;

namespace MeetingBuddy.App.Views;

public partial class RecordView : UserControl
{
    public RecordView()
    {
        InitializeComponent();
        // Hooks are attached on each DataContext change, not in the constructor, because the view
        // model arrives after construction.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is RecordViewModel vm)
        {
            // Keep the newest transcript line in view by scrolling to the bottom
            // whenever the view model asks for it.
            vm.ScrollToEndRequested += (_, _) => Dispatcher.UIThread.Post(() =>
                TranscriptScroll.Offset = new Avalonia.Vector(
                    TranscriptScroll.Offset.X, TranscriptScroll.Extent.Height),
                DispatcherPriority.Background);
            // Hands the view model a way to show the provisioning window; it needs the hosting
            // Window, so it reports false when the view has no Window as its top level.
            vm.EnsureProvisionedAsync = EnsureProvisionedAsync;
        }
    }

    private async System.Threading.Tasks.Task<bool> EnsureProvisionedAsync()
    {
        return TopLevel.GetTopLevel(this) is Window window && await ProvisioningWindow.RunAsync(window);
    }
}
