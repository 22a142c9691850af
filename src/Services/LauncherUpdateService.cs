using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace NorraNor.Services;

public sealed record LauncherRelease(string Version, string Url, string ExecutableSha256);

/// <summary>
/// Finds, downloads and applies a newer launcher from the realm's launcher.json; every file is
/// checked against the release's SHA-256 before it is kept, started or copied.
/// </summary>
public sealed class LauncherUpdateService
{
    public const string CurrentVersion = "0.2.7";
    public const string ReleaseUrl = "https://www.raldeza.info/cata/launcher.json";
    private readonly HttpClient http; private readonly string releaseUrl, downloadFolder;
    public LauncherUpdateService(HttpClient? client = null, string? releaseUrl = null, string? downloadFolder = null)
    {
        http = client ?? new(){Timeout=TimeSpan.FromMinutes(10)};
        this.releaseUrl = releaseUrl ?? ReleaseUrl;
        this.downloadFolder = downloadFolder ?? Path.Combine(Settings.Root, "updates");
    }
    public async Task<LauncherRelease?> CheckAsync()
    {
        using var document=JsonDocument.Parse(await http.GetStringAsync(releaseUrl)); var root=document.RootElement;
        string Get(string name)=>root.ValueKind==JsonValueKind.Object&&root.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()!.Trim():"";
        string version=Get("version"), sha=Get("sha256").ToUpperInvariant();
        if(sha.Length!=64||!sha.All(Uri.IsHexDigit))throw new InvalidDataException("The launcher release has no SHA-256 checksum.");
        // As for patches, a relative URL resolves against launcher.json and must stay on its HTTPS
        // origin.
        var origin=new Uri(releaseUrl); var uri=new Uri(origin,Get("url")); if(uri.Scheme!=Uri.UriSchemeHttps||uri.Authority!=origin.Authority)throw new InvalidDataException("Launcher downloads require the realm HTTPS origin.");
        return Version.Parse(version)>Version.Parse(CurrentVersion) ? new(version,uri.AbsoluteUri,sha) : null;
    }
    public async Task<string> DownloadAsync(LauncherRelease release)
    {
        Directory.CreateDirectory(downloadFolder); var origin=new Uri(releaseUrl);
        string file=Path.Combine(downloadFolder,"RALDEZA-Launcher-"+Version.Parse(release.Version)+".exe"), temp=file+"."+Guid.NewGuid().ToString("N")+".download";
        try
        {
            using(var response=await http.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead))
            {
                // A redirect could leave the realm origin, so the final request URI is checked too.
                response.EnsureSuccessStatusCode(); if(response.RequestMessage?.RequestUri is not {Scheme:"https"} final||final.Authority!=origin.Authority)throw new InvalidDataException("Launcher download redirected outside the realm origin.");
                await using var source=await response.Content.ReadAsStreamAsync(); await using var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write);
                await source.CopyToAsync(output);
            }
            await RequireHashAsync(temp,release.ExecutableSha256); File.Move(temp,file,true); return file;
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Starts the downloaded launcher in its apply mode; the caller then shuts down so that its
    /// executable can be replaced.
    /// </summary>
    public static async Task StartReplacementAsync(string file, string sha256)
    {
        await RequireHashAsync(file,sha256);
        var start=new ProcessStartInfo(file){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(Path.GetFullPath(file))};
        foreach(var argument in new[]{"--apply-launcher-update",file,Environment.ProcessPath ?? throw new IOException("The launcher's own path is unknown."),Environment.ProcessId.ToString(),sha256})start.ArgumentList.Add(argument);
        using var process=Process.Start(start) ?? throw new IOException("The launcher update could not start.");
    }
    /// <summary>
    /// Run by the replacement: args are --apply-launcher-update, source, target, old process id and
    /// the source's SHA-256.
    /// </summary>
    public static async Task ApplyAsync(string[] args)
    {
        if(args.Length!=5||!int.TryParse(args[3],out var pid)||!File.Exists(args[1])||string.IsNullOrWhiteSpace(args[2]))throw new ArgumentException("Invalid launcher update arguments.");
        string source=Path.GetFullPath(args[1]), target=Path.GetFullPath(args[2]);
        // The old launcher holds its file open until it exits; a process that is already gone throws
        // ArgumentException here.
        try{using var old=Process.GetProcessById(pid); using var wait=new CancellationTokenSource(TimeSpan.FromSeconds(30)); await old.WaitForExitAsync(wait.Token);}
        catch(ArgumentException){}
        catch(OperationCanceledException){throw new TimeoutException("The previous launcher did not close.");}
        await RequireHashAsync(source,args[4]);
        // The copy lands beside the target first, so the target is only replaced by a rename of a
        // complete file.
        var staged=target+"."+Guid.NewGuid().ToString("N")+".new";
        try{File.Copy(source,staged);File.Move(staged,target,true);}finally{if(File.Exists(staged))File.Delete(staged);}
        using var process=Process.Start(new ProcessStartInfo(target){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(target)});
    }
    private static async Task RequireHashAsync(string file, string sha256)
    {
        if(!(await PatchService.ComputeHashAsync(file,"SHA256",default)).Equals(sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The launcher update failed its SHA-256 check.");
    }
}
