using CommunityToolkit.Mvvm.ComponentModel;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.App.ViewModels;
using MeetingBuddy.Core.Abstractions;
using MeetingBuddy.Core.Recording;
using MeetingBuddy.Core.Transcription;

namespace MeetingBuddy.App.State;

/// <summary>
/// The single recording-session state shared by both UI shells (tray menu and main window). It holds
/// the output folder, transcription quality, GPU choice and CPU/GPU caps, and a transient busy flag.
/// It also holds the recorder and the recording/idle state that enables or disables the controls.
/// </summary>
public sealed partial class RecordingSessionState : ObservableObject
{
    public MeetingRecorder Recorder { get; }

    [ObservableProperty] private string _outputFolder;

    [ObservableProperty] private QualityOption _selectedQuality;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GpuSliderEnabled), nameof(CpuSliderEnabled))]
    private bool _useGpu;

    // CPU/GPU utilization caps in percent. They are seeded from AppConfig and pushed to ResourceLimits
    // whenever they change.
    [ObservableProperty] private double _cpuPercent;
    [ObservableProperty] private double _gpuPercent;

    /// <summary>
    /// Every derived property below must be listed here and on IsBusy, or bound controls miss the
    /// change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart), nameof(CanStop), nameof(SettingsEnabled), nameof(CpuSliderEnabled), nameof(GpuSliderEnabled))]
    private bool _isRecording;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart), nameof(CanStop), nameof(SettingsEnabled), nameof(CpuSliderEnabled), nameof(GpuSliderEnabled))]
    private bool _isBusy;   // transient

    [ObservableProperty]
    private SettingsSection _settingsSection;

    public bool CanStart => !IsRecording && !IsBusy;
    public bool CanStop => IsRecording && !IsBusy;

    /// <summary>Whether the session settings can be edited; shared by both shells.</summary>
    public bool SettingsEnabled => CanStart;
    /// <summary>
    /// Exactly one slider is editable while idle: the CPU one without GPU, the GPU one with it.
    /// </summary>
    public bool CpuSliderEnabled => CanStart && !UseGpu;
    public bool GpuSliderEnabled => CanStart && UseGpu;

    public RecordingSessionState(MeetingRecorder recorder)
    {
        Recorder = recorder;
        // A null saved folder falls back to Documents\MeetingBuddy.
        _outputFolder = AppConfig.OutputFolder ?? DefaultOutputFolder();
        // An unknown saved quality value falls back to the first option.
        _selectedQuality = QualityOption.All.FirstOrDefault(o => o.Value == AppConfig.TranscriptionQuality) ?? QualityOption.All[0];
        _useGpu = AppConfig.UseGpu;
        // Assigning the fields directly skips the On...Changed hooks, so nothing is saved or
        // pushed to ResourceLimits here.
        _cpuPercent = AppConfig.CpuPercent;
        _gpuPercent = AppConfig.GpuPercent;
    }

    public static string DefaultOutputFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MeetingBuddy");

    partial void OnOutputFolderChanged(string value) => AppConfig.SaveOutputFolder(value);
    /// <summary>
    /// Percent becomes a fraction, for example 75 becomes 0.75.
    /// </summary>
    partial void OnCpuPercentChanged(double value) => ResourceLimits.CpuFraction = value / 100.0;
    partial void OnGpuPercentChanged(double value) => ResourceLimits.GpuFraction = value / 100.0;
}
