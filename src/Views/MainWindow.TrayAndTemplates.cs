/*
 * Builds the code-only data templates the window uses for entry buttons, removable cards and
 * label-value lines, and manages the tray icon and the flow of window states to the view model.
 * Each template binds by property name to whatever item it is given, so items need Title and
 * Subtitle, Text and Details, or Label and Value. InitWindowState starts the state subscription
 * and OnClosed disposes it together with the tray icon.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using EldaTor.Models;
using EldaTor.Services;
using EldaTor.ViewModels;

namespace EldaTor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Held so OnClosed can end the WindowState subscription; null before InitWindowState and after
    /// close.
    /// </summary>
    private IDisposable? _windowStateSubscription;

    private static readonly IDataTemplate EntryButtonTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Classes.Add("glass");
        // The empty Binding on the next line passes the item itself as the command parameter, so
        // the command knows which entry was clicked.
        button.Bind(Button.CommandProperty, WindowCommand("SelectEntryCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var subtitle = new TextBlock
        {
            Foreground = MutedBrush,
            FontSize = 12
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

        var content = new StackPanel();
        content.Children.Add(title);
        content.Children.Add(subtitle);
        button.Content = content;
        return button;
    });

    private static readonly IDataTemplate RemovableCardTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var card = new Border
        {
            Background = CardBackground,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var dock = new DockPanel();

        var removeButton = new Button
        {
            Width = 90,
            Content = "Удалить"
        };
        // Docked right and added before the text panel, so the panel, as the DockPanel's last
        // child, fills the remaining width.
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Classes.Add("danger");
        removeButton.Bind(Button.CommandProperty, WindowCommand("RemoveEntryCommand"));
        // As with the entry button, the parameter is the bound item, which tells the remove
        // command what to drop.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        dock.Children.Add(removeButton);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));

        var details = new TextBlock
        {
            FontSize = 11,
            Foreground = MutedBrush
        };
        details.Bind(TextBlock.TextProperty, new Binding("Details"));

        var texts = new StackPanel();
        texts.Children.Add(text);
        texts.Children.Add(details);
        dock.Children.Add(texts);

        card.Child = dock;
        return card;
    });

    private static readonly IDataTemplate LabelValueTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var line = new TextBlock { Margin = new Thickness(0, 4, 0, 4) };
        var inlines = line.Inlines!;

        var label = new Run();
        label.Bind(Run.TextProperty, new Binding("Label"));
        inlines.Add(label);
        // The line reads label, space, " · ", space, value; Label "Port" and Value "9050" show as
        // "Port  ·  9050".
        inlines.Add(" ");
        inlines.Add(new Run { Text = " · " });
        inlines.Add(" ");

        var value = new Run();
        value.Bind(Run.TextProperty, new Binding("Value"));
        inlines.Add(value);

        return line;
    });

    /// <summary>
    /// Created by SetTrayVisibility on the first request to show it.
    /// </summary>
    private TrayIcon? _trayIcon;

    /// <summary>
    /// The window's own view model is the one App owns (its DataContext); this only starts passing
    /// window states to it.
    /// </summary>
    private void InitWindowState()
    {
        // No icon exists yet, so this returns at once without creating one.
        SetTrayVisibility(false);
        // GetObservable also yields the current state on subscribe, so the view model gets the
        // initial state as a string such as "Normal"; when DataContext is not an AppViewModel,
        // nothing is sent.
        _windowStateSubscription = this.GetObservable(WindowStateProperty)
            .Subscribe(new AnonymousObserver<WindowState>(windowState => (DataContext as AppViewModel)?.SetWindowState(windowState.ToString())));
    }

    /// <summary>
    /// Shows or hides the tray icon, made on first show with a blank placeholder image; a click on
    /// it brings the window back.
    /// </summary>
    public void SetTrayVisibility(bool visible)
    {
        if (_trayIcon is null)
        {
            // Hiding an icon that was never made needs no work.
            if (!visible) return;
            var blank = new Avalonia.Media.Imaging.WriteableBitmap(new PixelSize(16, 16), new Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
            // The tooltip copies Title only at creation.
            _trayIcon = new TrayIcon { Icon = new WindowIcon(blank), ToolTipText = Title };
            _trayIcon.Clicked += (_, _) =>
            {
                // Show comes first for a hidden window, then the state is restored from minimized,
                // then the window is brought to the front.
                Show();
                WindowState = WindowState.Normal;
                Activate();
            };
        }
        _trayIcon.IsVisible = visible;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Nulling each field makes a repeated cleanup do nothing.
        _windowStateSubscription?.Dispose();
        _windowStateSubscription = null;
        _trayIcon?.Dispose();
        _trayIcon = null;
        base.OnClosed(e);
    }
}
