/*
 * Main starts the desktop app. It logs startup, sends process-wide exception events to CrashLog,
 * and on Windows may relaunch the same executable with a fixed bundle extraction directory and
 * then exit. On Server Core it stops with an error box. Otherwise it calls PublisherGuard.Enforce,
 * routes Avalonia logging into CrashLog through the nested sink, and runs the desktop lifetime
 * built by BuildAvaloniaApp. Any exception escaping these steps is logged and shown in an error
 * box.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using EldaTor.Services;

namespace EldaTor;

internal static partial class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            CrashLog.Write($"start {ApiClient.Version} {OsInfo.Describe} path={Environment.ProcessPath}");
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                CrashLog.Write("unhandled", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                CrashLog.Write("unobserved", e.Exception);
                // Marking the exception observed keeps it from being escalated further once it has
                // been logged.
                e.SetObserved();
            };
            if (OsInfo.IsServer)
            {
                // A single counter, captured by the handler below, is shared by every first-chance
                // event.
                var firstChance = 0;
                AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
                {
                    // The counter is post-incremented before any filter runs, so only events
                    // numbered 0 through 40 are considered; the 42nd and later return here even if
                    // earlier ones were filtered out.
                    if (firstChance++ > 40)
                        return;
                    var ex = e.Exception;
                    if (ex is OperationCanceledException)
                        return;
                    if (ex is FormatException fe && fe.Message.Contains("ASCII digit"))
                        return;
                    // Only these three exception types get a stack trace; all others are logged as
                    // one line.
                    var stack = ex is EntryPointNotFoundException or InvalidOperationException or NullReferenceException
                        ? "\n" + ex.StackTrace
                        : "";
                    CrashLog.Write($"ex {ex.GetType().Name}: {ex.Message}{stack}");
                };
            }

            // A true result means a child process was started, so this instance returns without
            // building any UI.
            if (RelaunchFromLocalAppData(args))
                return;
            if (OsInfo.IsServerCore)
            {
                CrashLog.Write("server core — нет рабочего стола");
                CrashLog.ErrorBox(
                    "EldaTor нужен рабочий стол Windows.\n" +
                    "На Server Core поставьте Desktop Experience или запустите на Windows 10/11.");
                return;
            }

            PublisherGuard.Enforce();
            CrashLog.Write("publisher ok, avalonia…");
            Avalonia.Logging.Logger.Sink = new CrashLogSink();
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            CrashLog.Write("avalonia lifetime ended");
        }
        catch (Exception ex)
        {
            CrashLog.Write("fatal", ex);
            CrashLog.ErrorBox(
                "Не удалось запустить EldaTor.\n" +
                $"Подробности: {CrashLog.Path}\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// На части машин single-file .exe не разворачивает managed-сборку в %TEMP% при запуске с mark-of-the-web
    /// и падает в EntryPointNotFoundException / InvalidOperationException без UI.
    /// Перезапускаем из %LocalAppData%, куда Bundle extract работает стабильно.
    /// </summary>
    private static bool RelaunchFromLocalAppData(string[] args)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        // On Windows the directory is created on every start, even when no relaunch follows.
        var stable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldaTor", "runtime");
        Directory.CreateDirectory(stable);
        // This is the loop guard: the child inherits this variable set to the stable path, so it
        // continues normally. The comparison ignores case, as Windows paths do.
        if (string.Equals(Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR"), stable,
                StringComparison.OrdinalIgnoreCase))
            return false;
        var path = Environment.ProcessPath;
        // Without a readable executable path there is nothing to relaunch, so startup continues in
        // this process.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        CrashLog.Write($"relaunch extract={stable}");
        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory,
        };
        // Every variable with a non-null key is copied, and null values are kept as null.
        foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
        {
            var key = kv.Key?.ToString();
            if (key is not null)
                psi.Environment[key] = kv.Value?.ToString();
        }

        // This is set after the copy so that it overrides any inherited value.
        psi.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = stable;
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        // The child is not awaited. If Start throws, the exception reaches the catch in Main.
        Process.Start(psi);
        return true;
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>();
        if (OperatingSystem.IsWindows())
        {
            var win32 = CreateWin32Options();
            // The rendering modes are logged before use, so they are recorded even if startup
            // fails later.
            CrashLog.Write("win32 modes=" + string.Join(",", win32.RenderingMode));
            builder = builder.With(win32).UseWin32().UseSkia();
            // Server editions get Segoe UI as the default font family instead of the Inter font.
            if (OsInfo.IsServer)
                builder = builder.With(new Avalonia.Media.FontManagerOptions { DefaultFamilyName = "Segoe UI" });
            else
                builder = builder.WithInterFont();
        }
        else
            builder = builder.UsePlatformDetect().WithInterFont();
        return builder;
    }

    private sealed class CrashLogSink : Avalonia.Logging.ILogSink
    {
        /// <summary>
        /// Verbose and Debug events are dropped, while Information and higher pass.
        /// </summary>
        public bool IsEnabled(Avalonia.Logging.LogEventLevel level, string area)
            => level >= Avalonia.Logging.LogEventLevel.Information;

        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source,
            string messageTemplate) =>
            CrashLog.Write($"avalonia {level} {area} {messageTemplate}");

        /// <summary>
        /// Template placeholders are not filled in. Arguments are appended after " :: ", so args
        /// ("a", null) add " :: a | null".
        /// </summary>
        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source,
            string messageTemplate, params object?[] args) =>
            CrashLog.Write($"avalonia {level} {area} {messageTemplate}" +
                           (args != null && args.Length > 0 ? " :: " + string.Join(" | ", args.Select(a => a?.ToString() ?? "null")) : ""));
    }
}
