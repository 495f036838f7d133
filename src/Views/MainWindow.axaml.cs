using Avalonia.Controls;
using Avalonia.Input;
using EldaTor.Services;
using EldaTor.ViewModels;

namespace EldaTor.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        CrashLog.Write("MainWindow ctor");
        Title = "EldaTor";
        Width = 460;
        Height = 780;
        MinWidth = 420;
        MinHeight = 640;
        Background = Avalonia.Media.Brush.Parse("#03100A");

        // Registered before any DataContext is set, so the first one (the shared view model that
        // InitShell takes, or the one App assigns) is wired too.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is AppViewModel vm)
            {
                vm.CopyText = text => Clipboard?.SetTextAsync(text);
                vm.ShowTray = SetTrayVisibility;
            }
        };

        if (OsInfo.IsServer)
        {
            // Server systems skip the window XAML and use a small code-built control tree.
            CrashLog.Write("server skip window xaml");
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Manual startup location is required, otherwise Position is ignored.
            Position = new Avalonia.PixelPoint(80, 80);
            Topmost = true;
            CrashLog.Write("server ui build");
            Content = ServerUi.Build();
            CrashLog.Write("server ui built");
        }
        else
        {
            // AcrylicBlur is tried first; None is the fallback where blur is unsupported.
            TransparencyLevelHint = new[]
            {
                WindowTransparencyLevel.AcrylicBlur,
                WindowTransparencyLevel.None
            };
            // The converter resources must exist before the XAML that looks them up is loaded.
            AddConverterResources(Resources);
            InitializeComponent();
            CrashLog.Write("MainWindow inited");
            InitShell();
        }
        InitWindowState();

        Opened += (_, _) =>
        {
            CrashLog.Write($"opened pos={Position} size={Bounds} screens={Screens.ScreenCount}");
            if (OsInfo.IsServer)
            {
                // Activate once for initial focus, then release Topmost after a short delay.
                Activate();
                _ = UnstickTopmost();
            }
        };

        KeyDown += (_, e) =>
        {
            // Escape is marked handled only when Back() reports it navigated, so unhandled Escape
            // keeps routing.
            if (e.Key == Key.Escape && DataContext is AppViewModel vm && vm.Back())
                e.Handled = true;
        };
    }

    private void OnNavClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { Tag: string section })
            App.AppState.SwitchSection?.Invoke(section);
    }

    private async System.Threading.Tasks.Task UnstickTopmost()
    {
        // The 2000 ms delay keeps the server window above others just long enough after opening;
        // any exception from the delay or the property set is swallowed so the discarded task
        // never faults.
        try { await System.Threading.Tasks.Task.Delay(2000); Topmost = false; }
        catch { }
    }
}
