using EldaTor.ViewModels;

namespace EldaTor.Core;

/// <summary>
/// What the desktop window shares with its pages: the one view model, the section switch that
/// the window installs, and the page shown in its frame.
/// </summary>
public sealed class AppState
{
    public AppViewModel? MainViewModel { get; set; }
    public Action<string>? SwitchSection { get; set; }
    public bool IsMainPageVisible { get; set; }
    public object? FrameContent { get; set; }
}
