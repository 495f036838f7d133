/*
 * Drives the main window headlessly and checks what the user sees. Open sets the shared main view
 * model before building the window, then shows it and drains the UI dispatcher. Click fires a
 * button's Click event and its command, then drains again, so asserts see the updated tree. Page
 * reads the PageFrame content and Texts gathers the visible text. The tests cover navigation and
 * title-bar buttons, the welcome page, settings that persist, the crash log, screen, tab and
 * overlay switching, and marking a notification read on the server.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EldaTor.Services;
using EldaTor.ViewModels;
using EldaTor.Views;
using EldaTor.Views.Controls;
using Xunit;

namespace EldaTor.Tests;

/// <summary>The desktop window, its pages and the server-edition tree, headless.</summary>
public class WindowTests
{
    private static MainWindow Open(AppViewModel vm)
    {
        App.AppState.MainViewModel = vm;
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static void Click(Button button)
    {
        // Both the routed Click handlers and the bound command are invoked, so buttons wired
        // either way respond.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        button.Command?.Execute(button.CommandParameter);
        // Runs queued dispatcher work so bindings and page swaps are applied before the caller
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The null-forgiving access means a window without a PageFrame throws instead of returning
    /// null.
    /// </summary>
    private static object? Page(Window window) => window.FindControl<ContentControl>("PageFrame")!.Content;

    /// <summary>
    /// Only effectively visible text counts, so hidden pages or overlays do not match. The query is
    /// lazy, so each call reads the current tree.
    /// </summary>
    private static IEnumerable<string> Texts(Visual root) => root.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text!);

    [AvaloniaFact]
    public void App_opens_the_window_with_its_navigation_on_the_welcome_page()
    {
        // Sends data kept under the XDG data directory to a fresh empty folder, so startup sees no
        // earlier state.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("eldator-").FullName);
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // Calling this with a classic desktop lifetime makes App create and assign MainWindow as
        // it would at startup.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Same(App.AppState.MainViewModel, window.DataContext);
        Assert.IsType<MainPage>(Page(window));
        Assert.True(window.FindControl<RadioButton>("NavWelcome")!.IsChecked);
        Assert.Contains("Журнал", Texts(window));
        window.Close();
        ((AppViewModel)window.DataContext!).Dispose();
    }

    [AvaloniaFact]
    public async Task Each_navigation_button_shows_its_page_and_the_title_bar_minimises_and_closes()
    {
        await using var api = await Backend.Start();
        using var vm = new AppViewModel();
        var window = Open(vm);

        // Each pair names a navigation RadioButton and the page type PageFrame must show after it
        // is clicked. The last pair returns to the welcome page.
        foreach (var (nav, page) in new[] { ("NavSetup", typeof(SetupPage)), ("NavConfigure", typeof(ConfigurePage)),
                     ("NavSettings", typeof(SettingsPage)), ("NavLogs", typeof(LogsPage)), ("NavWelcome", typeof(MainPage)) })
        {
            var button = window.FindControl<RadioButton>(nav)!;
            Click(button);
            Assert.IsType(page, Page(window));
            Assert.True(button.IsChecked);
        }

        // The title-bar buttons are driven only through their Click event. Closing is checked by
        // the window no longer being visible.
        window.FindControl<Button>("MinBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.FindControl<Button>("CloseBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task The_welcome_page_shows_balance_and_server_and_its_button_connects()
    {
        await using var api = await Backend.Start();
        using var vm = await Ui.SignedIn();
        // Waits until a server has been auto-picked and probing has stopped, so the welcome page
        // has a server to show.
        await Ui.Until(() => vm.AutoPickId is not null && !vm.Probing);
        var window = Open(vm);
        Dispatcher.UIThread.RunJobs();

        // Matches only the start and end of the balance text, so any formatting in between is
        // accepted.
        Assert.Contains(Texts(window), t => t.StartsWith("300") && t.EndsWith("₽"));
        Assert.Contains("Стенд · живой", Texts(window));
        Assert.Contains("#1", Texts(window));
        // The connect button has no name to look up, so it is found by the TextBlock inside it.
        var connect = window.GetVisualDescendants().OfType<Button>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Подключить"));
        Click(connect);
        Assert.IsType<Models.VpnState.Connecting>(vm.Vpn);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_settings_field_survives_a_restart_and_the_logs_page_shows_the_crash_log()
    {
        await using var api = await Backend.Start();
        // The first view model is disposed before the second is created, so the second must read
        // the URL back from storage.
        using (var vm = new AppViewModel())
        {
            var window = Open(vm);
            Click(window.FindControl<RadioButton>("NavSettings")!);
            // The Open button's CommandParameter follows the text typed into this first input,
            // which shows the binding is live.
            window.GetVisualDescendants().OfType<RNeonInput>().First().Text = "https://shop.example/buy";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("https://shop.example/buy", window.GetVisualDescendants().OfType<Button>()
                .First(b => b.Content as string == "Открыть").CommandParameter);
            window.Close();
        }
        using var again = new AppViewModel();
        Assert.Equal("https://shop.example/buy", again.PurchaseURL);

        // The marker is written before the logs window opens, and the page must show it in its
        // single TextBox.
        CrashLog.Write("marker for the logs page");
        var logs = Open(again);
        Click(logs.FindControl<RadioButton>("NavLogs")!);
        Assert.Contains("marker for the logs page", logs.GetVisualDescendants().OfType<TextBox>().Single().Text);
        logs.Close();
    }

    [AvaloniaFact]
    public async Task The_setup_page_shows_the_screen_tab_and_overlay_the_view_model_names_and_escape_closes_it()
    {
        await using var api = await Backend.Start();
        using var vm = new AppViewModel();
        // The window is opened only once the view model has reached the Login screen.
        await Ui.Until(() => vm.Screen == ScreenKind.Login);
        var window = Open(vm);
        Click(window.FindControl<RadioButton>("NavSetup")!);
        Assert.Contains("Войти через Telegram", Texts(window));

        // Setting the view model properties directly must switch the page to the Home screen and
        // the About tab.
        vm.Screen = ScreenKind.Home;
        vm.Tab = TabKind.About;
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Проверить обновления", Texts(window));
        Assert.Contains("Профиль", Texts(window));
        Assert.DoesNotContain("Войти через Telegram", Texts(window));

        // An open overlay replaces the tab content, so the Profile text must disappear.
        vm.Overlay = OverlayKind.Topup;
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Пополнение", Texts(window));
        Assert.DoesNotContain("Профиль", Texts(window));
        // Pressing Escape on the window must clear the overlay back to None.
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.Equal(OverlayKind.None, vm.Overlay);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Clicking_the_unread_notification_card_marks_it_read_on_the_server()
    {
        await using var api = await Backend.Start();
        using var vm = await Ui.SignedIn();
        var window = Open(vm);
        Click(window.FindControl<RadioButton>("NavSetup")!);
        vm.OpenOverlayCommand.Execute(OverlayKind.Notifications);
        // Waits until the list holds an unread notification before looking for its card.
        await Ui.Until(() => vm.Notifications.Any(n => !n.Read), what: "notifications");
        Dispatcher.UIThread.RunJobs();

        // Clicks the first visible button whose DataContext is an unread notification.
        Click(window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.DataContext is Models.AppNotification { Read: false }));
        // Waits for the async command to finish so the server has been updated before it is
        // queried.
        await Ui.Until(() => !vm.OpenNotificationCommand.IsRunning);
        // A new ApiClient using the stored token reads the profile straight from the server, so
        // the assertion checks server state rather than the view model.
        var (profile, _) = await new ApiClient(() => new AppStore().Token).ProfileWithRaw();
        Assert.Equal(0, profile.User.UnreadNotifications);
        window.Close();
    }
}
