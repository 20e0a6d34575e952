/*
 * Opens the selected meeting's folder through the operating system shell when the user taps.
 */
using Avalonia.Controls;
using Avalonia.Input;
using MeetingBuddy.App.ViewModels;
using System.Diagnostics;
using System.IO;

namespace MeetingBuddy.App.Views;

public partial class MeetingsView : UserControl
{
    public MeetingsView() => InitializeComponent();

    private void OnOpenSelected(object sender, TappedEventArgs e)
    {
        // Nothing happens unless a MeetingRow is selected and its folder exists on disk.
        if (MeetingsGrid.SelectedItem is MeetingRow row && Directory.Exists(row.FolderPath))
        {
            try
            {
                // UseShellExecute lets the shell open the folder path with its default handler;
                // any launch error is swallowed, so a failed open does nothing.
                Process.Start(new ProcessStartInfo(row.FolderPath) { UseShellExecute = true });
            }
            catch
            {
                // ignored
            }
        }
    }
}
