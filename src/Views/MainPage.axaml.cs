/*
 * Code-behind for the welcome page, which only loads its Avalonia markup in the constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using EldaTor.Models;
using EldaTor.Services;
using EldaTor.Core;
using EldaTor.ViewModels;

namespace EldaTor.Views;

public partial class MainPage : UserControl
{
    public MainPage()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
