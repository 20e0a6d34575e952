namespace MeetingBuddy.App.State;

/// <summary>Which part of the settings page the sidebar opened.</summary>
public enum SettingsSection { General, Performance, Updates }
