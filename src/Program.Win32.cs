using Avalonia;

namespace EldaTor;

internal static partial class Program
{
    /// <summary>ANGLE first; software rendering where the GPU path is not available.</summary>
    private static Win32PlatformOptions CreateWin32Options() => new()
    {
        RenderingMode = [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software],
    };
}
