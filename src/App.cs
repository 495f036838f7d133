/*
 * Sets up the Avalonia application and its main window. When Services.OsInfo.IsServer is true,
 * XAML loading is skipped and the look comes from SimpleTheme plus a dark green style set built in
 * code. Otherwise App XAML is loaded and FluentTheme is added. After framework start, UI-thread
 * exceptions are logged, marked handled and shown as a message on the view model. One AppViewModel
 * is stored in AppState before the window exists and is disposed on exit, with CrashLog lines
 * marking each startup step.
 */
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Themes.Simple;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace EldaTor; 
public class App : Application {
    /// <summary>What the desktop window shares with its pages; MainViewModel is set before the window is made.</summary>
    public static Core.AppState AppState { get; } = new();

    public override void Initialize() {
        Services.CrashLog.Write("app initialize");
        // The dark variant is set before the branch, so the server path and the desktop path both
        // render dark.
        RequestedThemeVariant = ThemeVariant.Dark;
        // Returning here skips the XAML load and FluentTheme, so server styling rests only on
        // InitServerUi.
        if (Services.OsInfo.IsServer) {
            InitServerUi();
            return;
        }
        AvaloniaXamlLoader.Load(this);
        Services.CrashLog.Write("app xaml loaded");
        // Inserting at index 0 puts Fluent ahead of the styles loaded from XAML, so those later
        // entries override it.
        Styles.Insert(0, new FluentTheme());
        Services.CrashLog.Write("fluent theme ok");
    }

    void InitServerUi() {
        Services.CrashLog.Write("server skip app xaml");
        // Each step has its own try, so a failed theme still lets the custom styles load. Failures
        // are logged rather than rethrown, so startup goes on even if the window is partly
        // unstyled.
        try {
            Services.CrashLog.Write("simple theme");
            Styles.Add(new SimpleTheme());
            Services.CrashLog.Write("simple theme ok");
        } catch (Exception e) {
            Services.CrashLog.Write("simple theme failed", e);
        }
        try {
            AddServerStyles();
            Services.CrashLog.Write("server styles ok");
        } catch (Exception e) {
            Services.CrashLog.Write("server styles failed", e);
        }
    }

    void AddServerStyles() {
        // Hex strings use #RRGGBB or #AARRGGBB. For example, "#14FFFFFF" is white at alpha 0x14,
        // which is 20/255, about 8% opaque.
        var bg = Brush("#03100A");
        var fg = Brush("#F2FFF8");
        var muted = Brush("#9CC9B3");
        var green = Brush("#2BD97F");
        var fill = Brush("#14FFFFFF");
        var border = Brush("#26FFFFFF");
        var red = Brush("#FF6B6B");
        var redFill = Brush("#22FF6B6B");
        var redBorder = Brush("#66FF6B6B");
        // A two-value Thickness is horizontal then vertical, so accent buttons get 18 on the left
        // and right and 14 on the top and bottom.
        var accentPadding = new Thickness(18, 14);
        var buttonPadding = new Thickness(16, 12);
        var tabPadding = new Thickness(12, 10);
        var inputPadding = new Thickness(14, 10);
        AddStyle(x => x.OfType<Window>(), new Setter(Window.BackgroundProperty, bg), new Setter(Window.ForegroundProperty, fg));
        AddStyle(x => x.OfType<TextBox>(), new Setter(TextBox.BackgroundProperty, fill), new Setter(TextBox.BorderBrushProperty, border), new Setter(TextBox.CornerRadiusProperty, new CornerRadius(14)), new Setter(TextBox.PaddingProperty, inputPadding), new Setter(TextBox.ForegroundProperty, fg));
        // Class selectors only match buttons whose Classes contain the given name, so a plain
        // Button gets none of these three looks.
        AddStyle(x => x.OfType<Button>().Class("accent"), new Setter(Button.BackgroundProperty, green), new Setter(Button.ForegroundProperty, bg), new Setter(Button.FontWeightProperty, FontWeight.Bold), new Setter(Button.CornerRadiusProperty, new CornerRadius(18)), new Setter(Button.PaddingProperty, accentPadding), new Setter(Button.HorizontalAlignmentProperty, HorizontalAlignment.Left), new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        AddStyle(x => x.OfType<Button>().Class("glass"), new Setter(Button.BackgroundProperty, fill), new Setter(Button.ForegroundProperty, fg), new Setter(Button.BorderBrushProperty, border), new Setter(Button.BorderThicknessProperty, new Thickness(1)), new Setter(Button.CornerRadiusProperty, new CornerRadius(16)), new Setter(Button.PaddingProperty, buttonPadding), new Setter(Button.HorizontalAlignmentProperty, HorizontalAlignment.Left), new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        AddStyle(x => x.OfType<Button>().Class("danger"), new Setter(Button.BackgroundProperty, redFill), new Setter(Button.ForegroundProperty, red), new Setter(Button.BorderBrushProperty, redBorder), new Setter(Button.BorderThicknessProperty, new Thickness(1)), new Setter(Button.CornerRadiusProperty, new CornerRadius(16)), new Setter(Button.PaddingProperty, buttonPadding), new Setter(Button.HorizontalAlignmentProperty, HorizontalAlignment.Left));
        AddStyle(x => x.OfType<Button>().Class("tab"), new Setter(Button.BackgroundProperty, Brushes.Transparent), new Setter(Button.ForegroundProperty, muted), new Setter(Button.PaddingProperty, tabPadding));
        AddStyle(x => x.OfType<ScrollViewer>(), new Setter(ScrollViewer.PaddingProperty, new Thickness(0)));
        AddStyle(x => x.OfType<ProgressBar>(), new Setter(ProgressBar.ForegroundProperty, green), new Setter(ProgressBar.BackgroundProperty, fill), new Setter(ProgressBar.HeightProperty, 8.0), new Setter(ProgressBar.CornerRadiusProperty, new CornerRadius(4)));
    }

    /// <summary>
    /// Each call appends to the end of Styles, so entries added later win over SimpleTheme and over
    /// earlier entries for the same property.
    /// </summary>
    void AddStyle(Func<Selector?, Selector> selector, params Setter[] setters) {
        var style = new Style(selector);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        Styles.Add(style);
    }

    /// <summary>
    /// Color.Parse throws on a malformed string, so a bad literal fails the whole AddServerStyles
    /// call, which the caller catches.
    /// </summary>
    internal static IBrush Brush(string hex) =>
        new SolidColorBrush(Color.Parse(hex));

    public override void OnFrameworkInitializationCompleted() {
        Services.CrashLog.Write("framework ready");
        // The handler is attached before the window is created, and setting Handled keeps the
        // process alive after a UI exception.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) => {
            Services.CrashLog.Write("ui", e.Exception);
            e.Handled = true;
            // The message appears only when a main window exists and its DataContext is
            // AppViewModel; otherwise the fault is only logged.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d && d.MainWindow?.DataContext is ViewModels.AppViewModel vm)
                vm.Error = "Сбой интерфейса. Попробуйте ещё раз.";
        };
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
            try {
                Services.CrashLog.Write("creating window");
                var vm = new ViewModels.AppViewModel();
                // The view model is stored before the window is built, so pages that read AppState
                // during construction find it set.
                AppState.MainViewModel = vm;
                desktop.MainWindow = new Views.MainWindow { DataContext = vm };
                desktop.Exit += (_, e) => {
                    Services.CrashLog.Write("exit code=" + e.ApplicationExitCode);
                    // The view model is disposed when the desktop lifetime exits, after the exit
                    // code is logged.
                    vm.Dispose();
                };
                Services.CrashLog.Write("window assigned");
            } catch (Exception e) {
                Services.CrashLog.Write("window failed", e);
                // The error is rethrown after logging, so a failure to build the window still
                // aborts startup.
                throw;
            }
        }
        // The base call runs after MainWindow is assigned, so the lifetime has a window to show.
        base.OnFrameworkInitializationCompleted();
    }
}
