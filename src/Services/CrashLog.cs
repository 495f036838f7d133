using System.Runtime.InteropServices;

namespace EldaTor.Services;

/// <summary>
/// Append-only diagnostic log in the app-data folder. Writing never throws: a log that cannot be
/// written must not take the app down with it.
/// </summary>
internal static class CrashLog
{
    private static readonly object Gate = new();

    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "EldaTor", "crash.log");

    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{(ex is null ? "" : " :: " + ex)}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, line);
            }
        }
        catch
        {
        }
    }

    /// <summary>The whole log, or an empty string while there is none.</summary>
    public static string Read()
    {
        try
        {
            lock (Gate)
                return File.Exists(Path) ? File.ReadAllText(Path) : "";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    public static void ErrorBox(string text)
    {
        if (OperatingSystem.IsWindows())
            MessageBoxW(IntPtr.Zero, text, "EldaTor", 0x10);
        else
            Console.Error.WriteLine(text);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
