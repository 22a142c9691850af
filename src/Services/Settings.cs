using System.IO;
using System.Text.Json;

namespace NorraNor.Services;

/// <summary>
/// The launcher's own settings, kept in Root/settings.json beside the patch hash cache.
/// </summary>
public sealed class Settings
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALDEZACataclysmLauncher");
    private static string FilePath => Path.Combine(Root, "settings.json");
    public string ClientFolder { get; set; } = "";
    public bool AutoLoginEnabled { get; set; }
    // A missing or unreadable file gives the defaults, as a first start does.
    public static Settings Load(){try{return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();}catch{return new();}}
    public void Save(){Directory.CreateDirectory(Root);File.WriteAllText(FilePath,JsonSerializer.Serialize(this));}
}
