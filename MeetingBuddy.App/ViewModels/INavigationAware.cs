namespace MeetingBuddy.App.ViewModels;

/// <summary>A page that wants to know each time the shell shows it.</summary>
public interface INavigationAware
{
    void OnNavigatedTo();
}
