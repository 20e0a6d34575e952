using Avalonia.Controls;

namespace MeetingBuddy.App.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    // A close by the user only hides the window; programmatic closes pass through.
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!e.IsProgrammatic)
        {
            // Cancelling keeps the window alive so it can be shown again; hiding alone would still
            // let the close go ahead.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }
}
