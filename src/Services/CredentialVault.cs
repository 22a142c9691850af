using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorraNor.Services;

public sealed record GameCredential(string Username, string Password);

/// <summary>
/// Keeps the realm session and the remembered game login under Settings.Root, encrypted with DPAPI
/// for the current Windows user; a missing or unreadable file loads as null.
/// </summary>
public static class CredentialVault
{
    private static readonly string SessionFile = Path.Combine(Settings.Root, "session.dat"), GameFile = Path.Combine(Settings.Root, "game-login.dat");
    public static string? LoadSession() => Read(SessionFile);
    /// <summary>
    /// Null deletes the stored session, as signing out does.
    /// </summary>
    public static void SaveSession(string? token){if(token==null)Delete(SessionFile);else Write(SessionFile,token);}
    public static GameCredential? LoadGame(){try{return Read(GameFile) is string json ? JsonSerializer.Deserialize<GameCredential>(json) : null;}catch(JsonException){return null;}}
    public static void SaveGame(GameCredential credential) => Write(GameFile, JsonSerializer.Serialize(credential));
    public static void ForgetGame() => Delete(GameFile);
    private static string? Read(string file){try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser));}catch{return null;}}
    private static void Write(string file,string value){Directory.CreateDirectory(Settings.Root);File.WriteAllBytes(file,ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));}
    private static void Delete(string file){if(File.Exists(file))File.Delete(file);}
}
