/*
 * Builds, in code, the data templates for the main window's item lists: entry buttons, read-only
 * cards and action buttons. Each template creates new controls for every item and binds their text
 * to that item's properties, looked up by name at run time. Buttons reach commands on the window's
 * data context through WindowCommand and pass the item itself as the parameter, so one command
 * serves every row. The brushes are static and shared by all templates, and AddConverterResources
 * registers converters under string keys so lookups by those keys can find them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace EldaTor.Views;

public partial class MainWindow : Window
{
    private static readonly IBrush StatusBrush = new SolidColorBrush(Color.FromUInt32(0xFF7CFFC4));
    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.FromUInt32(0xFF9CC9B3));
    private static readonly IBrush CardBackground = new SolidColorBrush(Color.FromUInt32(0x14FFFFFF));

    /// <summary>
    /// The indexer overwrites any entry with the same key, so a second call swaps in new converter
    /// instances rather than failing.
    /// </summary>
    private static void AddConverterResources(IResourceDictionary resources)
    {
        resources["EnumEqConverter"] = new EnumEqConverter();
        resources["InverseBoolConverter"] = new InverseBoolConverter();
        resources["NotNullConverter"] = new NotNullConverter();
    }

    /// <summary>
    /// Inside an item template the DataContext is the item, not the window's view model, so the
    /// path is read from the nearest Window ancestor; "SelectCommand" becomes that window's
    /// DataContext.SelectCommand.
    /// </summary>
    private static Binding WindowCommand(string commandName)
    {
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };
    }

    private static IDataTemplate CreateEntryTemplate()
    {
        // Both lambda arguments are ignored; the item reaches these controls only through the
        // DataContext they inherit, which the bindings below read.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            button.Classes.Add("glass");
            button.Bind(Button.CommandProperty, WindowCommand("SelectCommand"));
            // A Binding with no path targets the DataContext itself, so the clicked entry object
            // is what SelectCommand receives.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var panel = new StackPanel { Spacing = 4 };

            var name = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 16
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(name);

            var status = new TextBlock
            {
                Foreground = StatusBrush,
                FontSize = 12
            };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            panel.Children.Add(status);

            button.Content = panel;
            return button;
        });
    }

    private static IDataTemplate CreateCardTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                Background = CardBackground,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var panel = new StackPanel { Spacing = 6 };

            var title = new TextBlock
            {
                FontWeight = FontWeight.Bold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var body = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = MutedBrush
            };
            // Only the body wraps, so long Body text breaks across lines inside the card while
            // Title and Footer keep the default single line.
            body.Bind(TextBlock.TextProperty, new Binding("Body"));
            panel.Children.Add(body);

            var footer = new TextBlock
            {
                FontSize = 11,
                Foreground = MutedBrush
            };
            footer.Bind(TextBlock.TextProperty, new Binding("Footer"));
            panel.Children.Add(footer);

            border.Child = panel;
            return border;
        });
    }

    private static IDataTemplate CreateActionButtonTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            button.Classes.Add("glass");
            // Label becomes the button's content, and two lines below the whole item is passed to
            // ExecuteCommand.
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(Button.CommandProperty, WindowCommand("ExecuteCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        });
    }
}
