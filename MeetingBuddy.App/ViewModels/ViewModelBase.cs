/*
 * Shared ObservableObject base for the app's view models; it adds no members.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MeetingBuddy.App.ViewModels;

public abstract class ViewModelBase : ObservableObject { }
