/*
 * Runs AutoLoginService.LaunchAsync against a temporary client folder whose Wow.exe is a shell
 * script starting the GameClient program, which answers over the login pipe. The test expects
 * three results in turn: an IOException while RALDEZA.LoginBridge.dll is absent, a sign-in that
 * reports progress, and a FAILED answer for an empty password.
 */
using NorraNor.Services;

namespace NorraNor.Tests;

/// <summary>
/// PLAY with auto-login, against the game client stand-in (stubs/GameClient) placed as Wow.exe.
/// </summary>
public sealed class AutoLoginTests : IDisposable
{
    readonly DirectoryInfo root = Directory.CreateTempSubdirectory("raldeza-");
    public void Dispose() => root.Delete(true);
    /// <summary>
    /// Lines adds each report at once, unlike Progress&lt;T&gt;, which posts to a context, so the
    /// assertion right after LaunchAsync sees every STATUS text.
    /// </summary>
    sealed class Lines : List<string>, IProgress<string> { public void Report(string value) => Add(value); }

    [Fact]
    public async Task PlaySignsInThroughTheBridgeUpToCharacterSelection()
    {
        var game = root.FullName; var autoLogin = new AutoLoginService();
        // Wow.dll and its runtimeconfig come from the test output folder, and the script written
        // next runs that Wow.dll with the -loginpipe arguments LaunchAsync passes.
        foreach (var file in new[] { "Wow.dll", "Wow.runtimeconfig.json" }) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(game, file));
        var wow = Path.Combine(game, "Wow.exe"); File.WriteAllText(wow, "#!/bin/sh\nexec dotnet \"$(dirname \"$0\")/Wow.dll\" \"$@\"\n");
        // LaunchAsync starts Wow.exe directly, so the script needs the execute bit.
        File.SetUnixFileMode(wow, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await Assert.ThrowsAsync<IOException>(() => autoLogin.LaunchAsync(game, new("thrall", "doomhammer"), null, null, default));
        // Only the bridge file's existence is checked, so any content passes.
        File.WriteAllText(Path.Combine(game, "RALDEZA.LoginBridge.dll"), "bridge");
        var status = new Lines();
        var result = await autoLogin.LaunchAsync(game, new("thrall", "doomhammer"), null, status, default);
        Assert.True(result.SignedIn, result.Message);
        Assert.Contains("Authenticated; loading the character list…", status);
        // An empty password makes the bridge send FAILED; the text after that prefix becomes
        // Message.
        var refused = await autoLogin.LaunchAsync(game, new("thrall", ""), null, null, default);
        Assert.False(refused.SignedIn);
        Assert.Contains("must not be empty", refused.Message);
    }
}
