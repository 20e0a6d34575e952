using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using MeetingBuddy.App.Configuration;
using MeetingBuddy.App.MaxAccuracy;
using MeetingBuddy.App.State;
using MeetingBuddy.App.Update;
using MeetingBuddy.App.ViewModels;
using MeetingBuddy.App.Views;
using MeetingBuddy.Core.Diarization;
using MeetingBuddy.Core.Recording;
using MeetingBuddy.Core.Summarization;
using MeetingBuddy.Core.Transcription;
using MeetingBuddy.Platform.Windows.Audio;

namespace MeetingBuddy.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window only hides when closed, so the app ends by Quit (tray) or an update.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var recorder = new MeetingRecorder(
                new WasapiAudioCaptureService(),
                new WhisperTranscriptionService(modelType: TranscriptionQualityExtensions.LiveModel),
                new SherpaSpeakerDiarizer(),
                quality => new WhisperBatchTranscriber(quality.ToModel(TranscriptionRuntime.IsGpuActive),
                    threads: ResourceLimits.Threads()),
                maxAccuracy: new MaxAccuracyService());
            var state = new RecordingSessionState(recorder);
            var summary = new ClaudeSummaryService(AppConfig.ResolveApiKey, AppConfig.SummaryModel,
                endpoint: AppConfig.ClaudeApiUrl);
            var update = new UpdateViewModel(new UpdateService()) { RequestShutdown = () => desktop.Shutdown() };
            var settings = new SettingsViewModel(state, update);
            var shell = new MainShellViewModel(state,
                new RecordViewModel(state, summary, new WasapiMeetingDetector()),
                new MeetingsViewModel(state), settings, update);
            var window = new MainWindow { DataContext = shell };
            settings.PickFolderAsync = async () =>
                (await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions()))
                .FirstOrDefault()?.TryGetLocalPath();
            desktop.MainWindow = window;
            // Stopping an active meeting on the way out saves its audio and transcript.
            desktop.Exit += (_, _) => recorder.DisposeAsync().AsTask().Wait();

            var open = new NativeMenuItem("Open");
            open.Click += (_, _) => { window.Show(); window.Activate(); };
            var quit = new NativeMenuItem("Quit");
            quit.Click += (_, _) => desktop.Shutdown();
            TrayIcon.SetIcons(this, new TrayIcons
            {
                new TrayIcon
                {
                    Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MeetingBuddy.App/Assets/app.ico"))),
                    ToolTipText = "MeetingBuddy",
                    Menu = new NativeMenu { open, quit },
                },
            });

            // The update timer first ticks after six hours, so the day's check runs now.
            _ = update.RunDailyCheckAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
