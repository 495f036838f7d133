/*
 * Each step feeds the next. FetchLatest returns the release that Download takes, Download returns
 * the zip path that Extract takes, and Extract returns the folder that LaunchSwapAndRestart copies
 * over the app once this process has ended. Failures surface as UpdateException with a message for
 * the user, and the details go to the crash log.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using EldaTor.Models;

namespace EldaTor.Services;

/// <summary>A failed update check or a package that cannot be installed; the message is shown.</summary>
internal sealed class UpdateException(string message) : Exception(message);

/// <summary>
/// Finds, downloads and installs a newer desktop build. Installing means a detached script that
/// waits for this process to end, copies the new files over the app folder and starts it again.
/// </summary>
internal sealed class UpdateService
{
    /// <summary>
    /// Shared by downloads, extraction and the swap scripts, so deleting it in CleanupStale removes
    /// every leftover at once.
    /// </summary>
    private static readonly string Work = Path.Combine(Path.GetTempPath(), "EldaTor", "update");
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<DesktopRelease> FetchLatest(CancellationToken ct)
    {
        DesktopRelease? release;
        try
        {
            using var res = await _http.GetAsync(ApiClient.BaseUrl + "api/desktop/latest", ct);
            res.EnsureSuccessStatusCode();
            release = await res.Content.ReadFromJsonAsync<DesktopRelease>(ApiClient.JsonOpts, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            CrashLog.Write("update check", e);
            throw new UpdateException("Не удалось проверить обновления");
        }
        // A reply that parses but lacks a version or a url, or a null body, is refused here rather
        // than later in Download.
        if (string.IsNullOrWhiteSpace(release?.Version) || string.IsNullOrWhiteSpace(release.Url))
            throw new UpdateException("Сервер не сообщил о новой версии");
        return release;
    }

    /// <summary>Compares dotted numeric versions; a missing part counts as 0, a suffix is ignored.</summary>
    public static bool IsNewer(string? latest, string current)
    {
        // Example: "v1.10" against "1.9.3" gives [1,10] and [1,9,3]. The second parts differ and
        // 10 > 9, so the result is true. Equal versions such as "1.2" and "1.2.0" give false.
        var a = Parts(latest);
        var b = Parts(current);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    public async Task<string> Download(DesktopRelease release, IProgress<double> percent, CancellationToken ct)
    {
        Directory.CreateDirectory(Work);
        var zip = Path.Combine(Work, $"EldaTor-{release.Version}.zip");
        try
        {
            // release.Url may be relative and is then resolved against the API base; an absolute
            // one replaces the base. Only headers are awaited, so the body streams to disk.
            using var res = await _http.GetAsync(new Uri(new Uri(ApiClient.BaseUrl), release.Url), HttpCompletionOption.ResponseHeadersRead, ct);
            res.EnsureSuccessStatusCode();
            // With neither a Content-Length nor a size in the record, total is 0 and no progress
            // is reported until the final 100.
            var total = res.Content.Headers.ContentLength ?? release.Size;
            await using (var input = await res.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(zip))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0) percent.Report(Math.Min(100, done * 100.0 / total));
                }
            }
            percent.Report(100);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            CrashLog.Write("update download", e);
            throw new UpdateException("Не удалось скачать обновление");
        }
        // A hash is compared only when the release has one. The hex comparison ignores case and
        // surrounding spaces, and a mismatch deletes the file so it is not reused.
        if (!string.IsNullOrWhiteSpace(release.Sha256))
        {
            string hash;
            await using (var file = File.OpenRead(zip))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            if (!hash.Equals(release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zip);
                throw new UpdateException("Пакет обновления повреждён: контрольная сумма не совпала");
            }
        }
        return zip;
    }

    public string Extract(string zip)
    {
        // The folder takes the zip's name without its extension, so a zip named X-2.1.zip unpacks
        // into X-2.1. An older folder of that name is removed first, because ExtractToDirectory
        // will not overwrite existing files.
        var folder = Path.Combine(Work, Path.GetFileNameWithoutExtension(zip));
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            ZipFile.ExtractToDirectory(zip, folder);
        }
        catch (Exception e)
        {
            CrashLog.Write("update extract", e);
            throw new UpdateException("Пакет обновления повреждён");
        }
        if (!Directory.EnumerateFileSystemEntries(folder).Any())
            throw new UpdateException("Пакет обновления пуст");
        return folder;
    }

    public void LaunchSwapAndRestart(string folder)
        => LaunchSwap(folder, AppContext.BaseDirectory, Environment.ProcessId,
            Environment.ProcessPath ?? throw new UpdateException("Не удалось определить путь к программе"));

    /// <summary>
    /// Starts the script that waits for process <paramref name="pid"/> to end, copies
    /// <paramref name="folder"/> over <paramref name="appDir"/> and starts <paramref name="restart"/>.
    /// </summary>
    internal static Process LaunchSwap(string folder, string appDir, int pid, string restart)
    {
        Directory.CreateDirectory(Work);
        appDir = appDir.TrimEnd('/', '\\');
        ProcessStartInfo psi;
        if (OperatingSystem.IsWindows())
        {
            var script = Path.Combine(Work, "swap.cmd");
            // The cmd script polls tasklist once a second until the PID is gone. Then xcopy copies
            // all subfolders, overwriting without a prompt, and start launches the app detached
            // from the script.
            File.WriteAllText(script, string.Join("\r\n",
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                $"xcopy /E /Y /Q /I \"{folder}\\*\" \"{appDir}\\\" >nul",
                $"start \"\" \"{restart}\""));
            psi = new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", script } };
        }
        else
        {
            var script = Path.Combine(Work, "swap.sh");
            // The shell script polls every half second with kill -0, which only tests that the
            // process exists. Then it copies the folder's contents, dot files included, and starts
            // the app in the background.
            File.WriteAllText(script, string.Join("\n",
                $"while kill -0 {pid} 2>/dev/null; do sleep 0.5; done",
                $"cp -Rf '{folder}/.' '{appDir}/'",
                $"'{restart}' >/dev/null 2>&1 &",
                ""));
            psi = new ProcessStartInfo("/bin/sh") { ArgumentList = { script } };
        }
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = Path.GetTempPath();
        CrashLog.Write($"update swap {folder} -> {appDir}");
        return Process.Start(psi) ?? throw new UpdateException("Не удалось запустить установку");
    }

    /// <summary>Removes what an earlier update left behind.</summary>
    public void CleanupStale()
    {
        try
        {
            // Deleting the whole work folder also removes the scripts and any unfinished download;
            // a failure is only logged and never thrown.
            if (Directory.Exists(Work)) Directory.Delete(Work, true);
        }
        catch (Exception e)
        {
            CrashLog.Write("update cleanup", e);
        }
    }

    /// <summary>
    /// Each dotted part keeps its leading digits: "v2.3-beta.x" gives [2,3,0], since "3-beta" reads
    /// as 3 and "x" has no digits.
    /// </summary>
    private static int[] Parts(string? version)
        => (version ?? "").Trim().TrimStart('v', 'V').Split('.')
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
}
