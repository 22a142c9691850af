/*
 * Drives LauncherUpdateService through a FakeHandler that serves launcher.json and release files
 * at realm.test. A release no newer than CurrentVersion yields null. A newer one is downloaded,
 * hash-checked and applied over a target file. Releases whose URL leaves the origin, or whose
 * bytes hash differently, are refused.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using NorraNor.Services;

namespace NorraNor.Tests;

/// <summary>
/// UPDATE LAUNCHER and the self-update that --apply-launcher-update finishes.
/// </summary>
public sealed class LauncherUpdateTests : IDisposable
{
    const string ReleaseUrl = "https://realm.test/cata/launcher.json";
    readonly DirectoryInfo root = Directory.CreateTempSubdirectory("raldeza-");
    readonly FakeHandler realm = new();
    public void Dispose() => root.Delete(true);
    /// <summary>
    /// Later Add calls overwrite the answer for the same URL, so each fresh service reads the
    /// newest launcher.json.
    /// </summary>
    LauncherUpdateService Service() => new(realm.Client(), ReleaseUrl, Path.Combine(root.FullName, "updates"));
    /// <summary>
    /// With $$, single braces stay JSON and {{...}} interpolate; sha256 is the uppercase hex
    /// SHA-256 of file, 64 digits as CheckAsync requires.
    /// </summary>
    static string Release(string version, string url, byte[] file) => $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{Convert.ToHexString(SHA256.HashData(file))}}"}""";

    [Fact]
    public async Task NewerReleaseIsDownloadedAndAppliedOverTheTarget()
    {
        // The new launcher is a script that leaves a mark, so the test sees that it was started.
        var marker = Path.Combine(root.FullName, "started");
        var launcher = Encoding.UTF8.GetBytes($"#!/bin/sh\necho started > '{marker}'\n");
        realm.Add(ReleaseUrl, Release("0.2.7", "launcher-0.2.7.exe", launcher));
        // 0.2.7 equals CurrentVersion, and only a strictly greater version counts, so CheckAsync
        // returns null.
        Assert.Null(await Service().CheckAsync());
        realm.Add(ReleaseUrl, Release("0.2.8", "launcher-0.2.8.exe", launcher)).Add("https://realm.test/cata/launcher-0.2.8.exe", launcher);
        var release = await Service().CheckAsync();
        Assert.Equal("0.2.8", release!.Version);
        var file = await Service().DownloadAsync(release);
        Assert.Equal(launcher, File.ReadAllBytes(file));
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var target = Path.Combine(root.FullName, "NorraNor.exe"); File.WriteAllText(target, "0.2.7");
        // An already exited process supplies a real id, so ApplyAsync finds it gone or its wait
        // ends at once instead of running into the 30-second limit.
        using var old = Process.Start("true")!; old.WaitForExit();
        await LauncherUpdateService.ApplyAsync(["--apply-launcher-update", file, target, old.Id.ToString(), release.ExecutableSha256]);
        Assert.Equal(launcher, File.ReadAllBytes(target));
        // ApplyAsync starts the target without waiting, so the marker is polled for up to about
        // five seconds (100 × 50 ms).
        for (int i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(50);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public async Task ReleasesOffTheOriginOrWithAnotherHashAreRefused()
    {
        byte[] launcher = [1, 2, 3];
        // An absolute url on another host fails the origin check in CheckAsync itself, before any
        // download.
        realm.Add(ReleaseUrl, Release("0.2.8", "https://elsewhere.test/launcher-0.2.8.exe", launcher));
        await Assert.ThrowsAsync<InvalidDataException>(() => Service().CheckAsync());
        realm.Add(ReleaseUrl, Release("0.2.8", "launcher-0.2.8.exe", launcher)).Add("https://realm.test/cata/launcher-0.2.8.exe", new byte[] { 6, 6, 6 });
        // The served bytes hash differently, so DownloadAsync throws after writing its temporary
        // file; its finally block deletes that file, which leaves the updates folder empty.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await Service().DownloadAsync((await Service().CheckAsync())!));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root.FullName, "updates")));
    }
}
