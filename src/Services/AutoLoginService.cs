using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace NorraNor.Services;

public sealed record LaunchResult(bool SignedIn, string Message);

/// <summary>
/// Starts the supplied client and hands its RALDEZA.LoginBridge.dll the game login over a named pipe
/// that only this user can open. The bridge stops at character selection, and the game keeps
/// running whatever the result.
/// </summary>
public sealed class AutoLoginService
{
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);
    public async Task<LaunchResult> LaunchAsync(string gameDir, GameCredential credential, string? character, IProgress<string>? progress, CancellationToken ct)
    {
        if(!File.Exists(Path.Combine(gameDir,"RALDEZA.LoginBridge.dll")))throw new IOException("The login bridge is missing. Run Verify & Update first.");
        var name="RALDEZA.LoginBridge."+Guid.NewGuid().ToString("N");
        await using var pipe=new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly);
        var start=new ProcessStartInfo(Path.Combine(gameDir,"Wow.exe")){WorkingDirectory=gameDir,UseShellExecute=false};
        start.ArgumentList.Add("-loginpipe"); start.ArgumentList.Add(name);
        using var game=Process.Start(start) ?? throw new IOException("The game could not start.");
        // One bound covers the bridge's connection and the whole sign-in; ct is CANCEL DOWNLOAD.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(Limit);
        const string closed="The login bridge closed before sign-in finished. Sign in by hand in the game.";
        try
        {
            progress?.Report("Waiting for the login bridge…");
            await pipe.WaitForConnectionAsync(timeout.Token);
            using var reader=new StreamReader(pipe,leaveOpen:true); await using var writer=new StreamWriter(pipe,leaveOpen:true){AutoFlush=true};
            await writer.WriteLineAsync(JsonSerializer.Serialize(new{account=credential.Username,password=credential.Password,character}).AsMemory(),timeout.Token);
            while(await reader.ReadLineAsync(timeout.Token) is string line)
            {
                if(line.StartsWith("STATUS"))progress?.Report(line[6..].Trim());
                else if(line=="READY")return new(true,"Signed in. Choose your character in the game.");
                else if(line.StartsWith("FAILED"))return new(false,line[6..].Trim());
            }
            return new(false,closed);
        }
        catch(OperationCanceledException) when(!ct.IsCancellationRequested){return new(false,"The login bridge did not answer in time. Sign in by hand in the game.");}
        catch(IOException){return new(false,closed);}
    }
}
