/*
 * Runs sidecar provisioning in a modal window: opening it starts ProvisionAsync, progress reports
 * update the bar, percent and status text, and the window closes itself when provisioning ends.
 * Cancel and closing both signal one shared token, and RunAsync returns Succeeded once the dialog
 * closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeetingBuddy.App.MaxAccuracy;

namespace MeetingBuddy.App.Views;

/// <summary>
/// Modal first-run setup window for Maximum accuracy. Owns one SidecarProvisioner: progress
/// streams into the bar; Cancel aborts the provisioning.
/// </summary>
public partial class ProvisioningWindow : Window
{
    private readonly CancellationTokenSource _cts = new();

    public bool Succeeded { get; private set; }

    public ProvisioningWindow()
    {
        InitializeComponent();
        CancelButton.Click += OnCancel;
        Opened += OnOpened;
        // Any close, not just Cancel, requests cancellation through the same token.
        Closing += (_, _) => _cts.Cancel();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling…";
        _cts.Cancel();
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        var provisioner = new SidecarProvisioner();
        // Created on the UI thread, so reports run there and may touch controls; a Fraction of
        // 0.42 shows as 42%.
        var progress = new Progress<SidecarProvisioner.ProvisionProgress>(p =>
        {
            Bar.Value = p.Fraction;
            PercentText.Text = $"{p.Fraction * 100:0}%";
            if (!string.IsNullOrEmpty(p.Status))
            {
                StatusText.Text = p.Status!;
            }
        });

        try
        {
            await provisioner.ProvisionAsync(progress, _cts.Token);
            // Success is read from the provisioner's state, not from the call merely returning.
            Succeeded = provisioner.IsProvisioned;
        }
        catch (OperationCanceledException)
        {
            Succeeded = false;
        }
        catch (Exception ex)
        {
            Succeeded = false;
            StatusText.Text = $"Setup did not finish: {ex.Message}";
            // Holds the error on screen for three seconds before the window closes.
            await Task.Delay(3000);
        }

        Close();
    }

    /// <summary>Show the window modal and wait; returns true when provisioning succeeded.</summary>
    public static async Task<bool> RunAsync(Window owner)
    {
        var dlg = new ProvisioningWindow();
        await dlg.ShowDialog(owner);
        return dlg.Succeeded;
    }
}
