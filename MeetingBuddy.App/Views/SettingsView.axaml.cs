using Avalonia.Controls;

namespace MeetingBuddy.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
