/*
 * Tests the update flow against the backend each test starts and disposes: fetching the latest
 * release, downloading it with progress reports, extracting it, and running the swap script. The
 * swap script replaces the app files after a given process exits and then runs a restart script.
 * The tests also check that a hash mismatch and a file that is not a zip each raise
 * UpdateException.
 */
using Avalonia.Headless.XUnit;
using EldaTor.Models;
using EldaTor.Services;
using EldaTor.ViewModels;
using Xunit;

namespace EldaTor.Tests;

/// <summary>The About tab's jobs against the stand-in backend's release.</summary>
public class UpdateTests
{
    /// <summary>
    /// Records every reported progress value so a test can check the last one.
    /// </summary>
    private sealed class Seen : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [AvaloniaFact]
    public async Task A_newer_release_is_found_and_flagged()
    {
        await using var api = await Backend.Start();
        using var vm = new AppViewModel();

        await vm.RefreshUpdatesCommand.ExecuteAsync(null);

        Assert.True(vm.UpdateAvailable);
        Assert.StartsWith("Доступна версия 1.3.0 · ", vm.UpdateStatus);
        Assert.Equal("О программе •", vm.UpdateTabLabel);
        Assert.NotEqual("", vm.LatestNotes);
    }

    [AvaloniaFact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task Install_downloads_verifies_extracts_and_the_script_swaps_the_files_and_restarts()
    {
        await using var api = await Backend.Start();
        var updates = new UpdateService();
        var release = await updates.FetchLatest(default);
        var seen = new Seen();
        var folder = updates.Extract(await updates.Download(release, seen, default));
        // A finished download must report 100 as its final progress value.
        Assert.Equal(100, seen.Values[^1]);

        var app = Directory.CreateTempSubdirectory("eldator-app-").FullName;
        File.WriteAllText(Path.Combine(app, "RELEASE.txt"), "old");
        var restart = Path.Combine(app, "restart.sh");
        File.WriteAllText(restart, "#!/bin/sh\ntouch \"$(dirname \"$0\")/restarted\"\n");
        File.SetUnixFileMode(restart, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // This short-lived sleep process is the running app whose exit the swap script waits for;
        // it ends after about one second.
        using var running = System.Diagnostics.Process.Start("sleep", "1");

        using var script = UpdateService.LaunchSwap(folder, app, running.Id, restart);
        // Because the watched process sleeps for a second, the script must still be running at 500
        // ms, and it must then finish within 10 s.
        Assert.False(script.WaitForExit(500));
        Assert.True(script.WaitForExit(10_000));

        Assert.Equal("EldaTor 1.3.0\n", File.ReadAllText(Path.Combine(app, "RELEASE.txt")));
        // restart.sh creates "restarted" next to itself, so this file appearing proves the script
        // ran the restart step after the swap.
        await Ui.Until(() => File.Exists(Path.Combine(app, "restarted")), 5, "restart");
    }

    [AvaloniaFact]
    public async Task A_damaged_package_is_refused()
    {
        await using var api = await Backend.Start();
        var updates = new UpdateService();
        var release = await updates.FetchLatest(default);
        // Overwriting the expected hash makes the downloaded bytes fail verification.
        release.Sha256 = new string('0', 64);

        var error = await Assert.ThrowsAsync<UpdateException>(() => updates.Download(release, new Seen(), default));
        Assert.Contains("повреждён", error.Message);

        // A text file with a .zip name checks that Extract reports bad archives as UpdateException
        // rather than another exception type.
        var notZip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "broken.zip");
        File.WriteAllText(notZip, "not a zip");
        Assert.Throws<UpdateException>(() => updates.Extract(notZip));
    }
}
