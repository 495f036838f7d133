/*
 * Wires up the main window's shell. It sets up the custom title bar (drag, close, minimize) and
 * radio-button navigation that swaps PageFrame content, and it opens a logs window. Navigation is
 * published as the AppState.SwitchSection delegate, so any code holding AppState can change pages
 * by a tag string. The static builders create card controls in code. Their text binds to the
 * DataContext of the data item they display, while their commands bind to the view model of the
 * enclosing Window.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using EldaTor.Services;
using EldaTor.ViewModels;

namespace EldaTor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs once the markup is loaded (InitializeComponent); before that, FindControl returns null
    /// and no handlers get attached.
    /// </summary>
    private void InitShell()
    {
        // Use the shared view model when it already exists
        if (App.AppState.MainViewModel != null)
            DataContext = App.AppState.MainViewModel;

        SetupTitleBar();
        // SetupNavigation must run before the Invoke below, since it is what assigns
        // SwitchSection; if SwitchSection were still null, the ?.Invoke would do nothing and no
        // page would be shown.
        SetupNavigation();

        // Window starts on the welcome page
        App.AppState.SwitchSection?.Invoke("Welcome");
    }

    // --- Titlebar ---
    private void SetupTitleBar()
    {
        // FindControl returns null when no control has that name, so each handler below is
        // attached only if its control exists in the markup.
        var titleBar = this.FindControl<Grid>("TitleBarGrid");
        var closeBtn = this.FindControl<Button>("CloseBtn");
        var minBtn   = this.FindControl<Button>("MinBtn");

        // Pressing anywhere on the title bar grid starts a window drag, standing in for the system
        // title bar.
        if (titleBar != null)
            titleBar.PointerPressed += (_, e) => BeginMoveDrag(e);

        if (closeBtn != null)
            closeBtn.Click += (_, _) => Close();

        if (minBtn != null)
            minBtn.Click += (_, _) => WindowState = WindowState.Minimized;
    }

    // --- Navigation ---
    private void SetupNavigation()
    {
        // SwitchSection from AppState — replaces PageFrame content in MainWindow
        App.AppState.SwitchSection = (tag) =>
        {
            // Uncheck all buttons
            UncheckNav("NavWelcome");
            // Every nav button is cleared first, so only the one matching the tag ends up checked.
            UncheckNav("NavSetup");
            UncheckNav("NavConfigure");
            UncheckNav("NavSettings");
            UncheckNav("NavLogs");

            // An unknown tag falls through every case, which leaves all buttons unchecked and the
            // current page unchanged.
            switch (tag)
            {
                case "Welcome":
                    CheckNav("NavWelcome");
                    // Each navigation builds a fresh page instance, so nothing on the previous
                    // page is kept between visits.
                    NavigateTo(new MainPage(), isMainPage: true);
                    break;

                case "Setup":
                    CheckNav("NavSetup");
                    NavigateTo(new SetupPage());
                    break;

                case "Configure":
                    CheckNav("NavConfigure");
                    NavigateTo(new ConfigurePage());
                    break;

                case "Settings":
                    CheckNav("NavSettings");
                    NavigateTo(new SettingsPage());
                    break;

                case "Logs":
                    CheckNav("NavLogs");
                    NavigateTo(new LogsPage());
                    break;
            }
        };
    }

    private void NavigateTo(UserControl page, bool isMainPage = false)
    {
        // The main-page flag is set before the content changes, so anything bound to it sees the
        // new state together with the new page.
        App.AppState.IsMainPageVisible = isMainPage;
        PageFrame.Content = page;
        // A reference to the page just shown is also stored in AppState.FrameContent.
        App.AppState.FrameContent = page;
    }

    private void UncheckNav(string name)
    {
        var btn = this.FindControl<RadioButton>(name);
        if (btn != null) btn.IsChecked = false;
    }

    private void CheckNav(string name)
    {
        var btn = this.FindControl<RadioButton>(name);
        if (btn != null) btn.IsChecked = true;
    }

    // --- Logs window (dialog) ---
    public static void ShowLogsWindow()
    {
        // Each call opens a new, non-modal window, so repeated calls give several log windows.
        var dialog = new LogsDialogWindow();
        dialog.Show();
    }

    // --- Cards ---
    private static Binding WindowBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };

    /// <summary>
    /// Wraps any control in the shared rounded card style, with 8 units of space below each card.
    /// </summary>
    private static Border Card(Control child) =>
        new Border
        {
            Background = CardBackground,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = child
        };

    // Balance bar
    private static Border BuildBalanceCard()
    {
        var cancelBtn = new Button { Width = 110, Content = "Отменить" };
        cancelBtn.Classes.Add("danger");
        // The cancel button is added first and docked right, so the StackPanel added after it
        // fills the remaining width.
        DockPanel.SetDock(cancelBtn, Dock.Right);
        // This binding resolves against the displayed item, not the window.
        cancelBtn.Bind(Visual.IsVisibleProperty, new Binding("IsBalanceVisible"));
        // The command comes from the window's view model, and the parameter below is the item
        // itself (an empty Binding yields the DataContext).
        cancelBtn.Bind(Button.CommandProperty, WindowBinding("CancelBalanceCommand"));
        cancelBtn.Bind(Button.CommandParameterProperty, new Binding());

        var balanceText = new TextBlock { FontWeight = FontWeight.Bold };
        // N0 rounds to a whole number with group separators based on the current culture, e.g.
        // 1500 in en-US gives "1,500 ₽".
        balanceText.Bind(TextBlock.TextProperty, new Binding("BalanceBalance") { StringFormat = "{0:N0} ₽" });

        var noteText = new TextBlock { Foreground = MutedBrush, FontSize = 12 };
        noteText.Bind(TextBlock.TextProperty, new Binding("BalanceNote"));

        var dock = new DockPanel();
        dock.Children.Add(cancelBtn);
        dock.Children.Add(new StackPanel { Children = { balanceText, noteText } });

        return Card(dock);
    }

    // Server selection
    private static Border BuildServerCard()
    {
        var serverText = new TextBlock { FontWeight = FontWeight.Bold };
        serverText.Bind(TextBlock.TextProperty, new Binding("SelectedServerText"));

        var pingText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush };
        pingText.Bind(TextBlock.TextProperty, new Binding("SelectedServerPing"));

        var deleteBtn = new Button { Content = "Удалить" };
        deleteBtn.Classes.Add("danger");
        deleteBtn.Bind(Button.CommandProperty, WindowBinding("DeleteCommand"));
        // The item itself is passed as the parameter so the window-level DeleteCommand knows which
        // entry to act on.
        deleteBtn.Bind(Button.CommandParameterProperty, new Binding());

        return Card(new StackPanel { Spacing = 4, Children = { serverText, pingText, deleteBtn } });
    }

    // Normal connect button
    private static Button BuildConnectNormalButton()
    {
        var titleText = new TextBlock { FontWeight = FontWeight.Bold };
        titleText.Bind(TextBlock.TextProperty, new Binding("NormalText"));

        var priceText = new TextBlock { Foreground = Brush.Parse("#FF7CFFC4") };
        priceText.Bind(TextBlock.TextProperty, new Binding("NormalPing") { StringFormat = "{0} ₽" });

        var btn = new Button
        {
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new StackPanel { Children = { titleText, priceText } }
        };
        btn.Classes.Add("glass");
        // This button follows the same pattern as the cards: its text comes from the item and its
        // command from the window.
        btn.Bind(Button.CommandProperty, WindowBinding("ConnectNormalCommand"));
        btn.Bind(Button.CommandParameterProperty, new Binding());

        return btn;
    }
}
