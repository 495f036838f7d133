using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EldaTor.Services;

/// <summary>
/// The Windows edition decides which UI is built: server editions get the code-built tree, Server
/// Core has no desktop at all. Elsewhere both flags are false.
/// </summary>
internal static class OsInfo
{
    private static readonly string? InstallationType = ReadInstallationType();

    public static string Describe => $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}";

    public static bool IsServer => InstallationType is "Server" or "Server Core";

    public static bool IsServerCore => InstallationType == "Server Core";

    private static string? ReadInstallationType()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue("InstallationType") as string;
        }
        catch
        {
            return null;
        }
    }
}
