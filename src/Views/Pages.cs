using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.VisualTree;
using EldaTor.Services;

namespace EldaTor.Views;

/// <summary>Setup section: sign-in and the whole client, the same tree server editions get.</summary>
public sealed class SetupPage : UserControl
{
    private IDisposable? _viewport;

    public SetupPage()
    {
        Content = ServerUi.Build();
        // The tree scrolls by itself and docks its tab bar to the bottom, so it takes the height
        // that the window's scrolling frame shows (less its margin) rather than growing inside it.
        AttachedToVisualTree += (_, _) => _viewport = this.FindAncestorOfType<ScrollViewer>()?
            .GetObservable(ScrollViewer.ViewportProperty)
            .Subscribe(new AnonymousObserver<Size>(size => Height = Math.Max(0, size.Height - 24)));
        DetachedFromVisualTree += (_, _) => _viewport?.Dispose();
    }
}

/// <summary>Logs section: the crash log, read-only, and a button that opens it in its own window.</summary>
public sealed class LogsPage : UserControl
{
    public LogsPage()
    {
        var open = new Button { Content = "Открыть в отдельном окне", Margin = new Thickness(0, 0, 0, 8) };
        open.Classes.Add("glass");
        open.Click += (_, _) => MainWindow.ShowLogsWindow();
        DockPanel.SetDock(open, Dock.Top);
        Content = new DockPanel { Children = { open, LogText() } };
    }

    internal static TextBox LogText() => new()
    {
        Text = CrashLog.Read(),
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
    };
}

public sealed class LogsDialogWindow : Window
{
    public LogsDialogWindow()
    {
        Title = "Журнал EldaTor";
        Width = 720;
        Height = 520;
        Content = LogsPage.LogText();
    }
}
