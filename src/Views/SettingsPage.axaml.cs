/*
 * Code-behind for the settings page, which only loads its Avalonia markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using EldaTor.Views.Controls;
using EldaTor.ViewModels;

namespace EldaTor.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
