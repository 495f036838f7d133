using Avalonia.Controls;

namespace EldaTor.Views.Controls;

/// <summary>The Settings page's input: a TextBox that takes the TextBox styles.</summary>
public class RNeonInput : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);
}
