using Avalonia.Controls;

namespace MeetingBuddy.App.Views;

public partial class MainShellView : UserControl
{
    public MainShellView() => InitializeComponent();
}
