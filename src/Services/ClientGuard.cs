using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace NorraNor.Services;

/// <summary>
/// Checks on the client folder that run before anything in it changes; each throws an IOException
/// whose message the status line shows.
/// </summary>
public static class ClientGuard
{
    public static void Validate(string gameDir)
    {
        if(string.IsNullOrWhiteSpace(gameDir))throw new IOException("Choose your Cataclysm client folder first.");
        if(!File.Exists(Path.Combine(gameDir,"Wow.exe"))||!Directory.Exists(Path.Combine(gameDir,"Data")))throw new IOException("This is not a Cataclysm 4.3.4 client: choose the folder with Wow.exe and Data.");
    }
    public static void RequireClosed(string gameDir)
    {
        var exe=Path.GetFullPath(Path.Combine(gameDir,"Wow.exe"));
        foreach(var process in Process.GetProcessesByName("Wow")) using(process)
        {
            // A process of another user or one that exits meanwhile cannot be read; it is skipped.
            string? path; try{path=process.MainModule?.FileName;}catch{continue;}
            if(path!=null&&Path.GetFullPath(path).Equals(exe,StringComparison.OrdinalIgnoreCase))throw new IOException("Close the game before the launcher changes its files.");
        }
    }
    /// <summary>
    /// Points the client at the realm in WTF/Config.wtf only, and returns that file's path.
    /// </summary>
    public static string ConfigureRealm(string gameDir) => SetConfig(gameDir, "realmList", "raldeza.info:3725");
    /// <summary>
    /// Selects the client's precise timer, which keeps rune and cooldown clocks steady on current
    /// processors.
    /// </summary>
    public static void EnsureRuneClock(string gameDir) => SetConfig(gameDir, "timingMethod", "1");
    private static string SetConfig(string gameDir,string name,string value)
    {
        Validate(gameDir); var folder=Path.Combine(gameDir,"WTF"); Directory.CreateDirectory(folder); var file=Path.Combine(folder,"Config.wtf");
        // The client reads the variable's name in any case; every line that sets it is replaced and
        // the other lines stay as they are.
        var pattern=new Regex(@"^\s*SET\s+"+name+@"\s",RegexOptions.IgnoreCase); string line=$"SET {name} \"{value}\""; bool found=false;
        var lines=(File.Exists(file)?File.ReadAllLines(file):[]).Select(l=>{if(!pattern.IsMatch(l))return l;found=true;return line;}).ToList();
        if(!found)lines.Add(line);
        File.WriteAllLines(file,lines); return file;
    }
}
