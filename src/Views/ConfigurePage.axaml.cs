/*
 * Code-behind for the Configure page; its constructor only loads the XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EldaTor.Views;

public partial class ConfigurePage : UserControl
{
    public ConfigurePage()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
