/*
 * Downloads and installs game patch files and addon packages listed in a remote JSON manifest, and
 * keeps a local hash cache so repeat checks are cheap. VerifyAsync fetches and validates the
 * manifest, remembers it, and returns the entries whose installed copy is missing or differs from
 * its checksum. That list is meant to be passed to InstallAsync, which downloads each entry to a
 * temporary file, checks its hash, and only then replaces the target. Addons are unpacked into a
 * staging folder, inventoried with per-file SHA-256 hashes, and swapped into place with a backup.
 * Every destination path goes through SafeUnderRoot, which confines it to the game folder and
 * refuses paths that cross links.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using NorraNor.Models;

namespace NorraNor.Services;

public sealed class PatchService
{
    public const string ManifestUrl = "https://www.raldeza.info/cata/patches.json";
    /// <summary>
    /// The HTTP client is shared by the manifest fetch and all downloads.
    /// </summary>
    private readonly HttpClient http; private readonly string manifestUrl, cachePath;
    /// <summary>
    /// Cache keyed by full file path. An entry is a hit only if the file's length, last-write
    /// ticks, algorithm and expected hash all equal the stored values.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> cache;
    /// <summary>
    /// Serializes InstallAsync calls so two installs never write the same targets at once.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1,1);
    /// <summary>
    /// Replaced only after a manifest has passed every destination check in VerifyAsync.
    /// </summary>
    private IReadOnlyList<PatchInfo> lastManifest = Array.Empty<PatchInfo>();
    public string ManifestVersion { get; private set; } = "";
    public PatchService(HttpClient? client = null, string? manifest = null, string? cacheFile = null)
    {
        // The default client gets a 60-minute timeout because it also carries large downloads. The
        // manifest fetch adds its own 30-second limit.
        http = client ?? new(){Timeout=TimeSpan.FromMinutes(60)};
        manifestUrl = manifest ?? ManifestUrl;
        cachePath = cacheFile ?? Path.Combine(Settings.Root, "patch-hash-cache.json");
        // A missing, unreadable or malformed cache file leaves an empty cache, so every file is
        // hashed on the next verify.
        try { cache = JsonSerializer.Deserialize<Dictionary<string,CacheEntry>>(File.ReadAllText(cachePath)) ?? new(); } catch { cache = new(); }
    }
    /// <summary>
    /// Checksum of the managed RALDEZA.LoginBridge.dll from the last successful verify; null
    /// before any verify or when the manifest lists none.
    /// </summary>
    public string? ManagedBridgeHash(string gameDir) => lastManifest.FirstOrDefault(p => p.Type == "patch" && SafePatchPath(gameDir,p).Equals(Path.Combine(Path.GetFullPath(gameDir), "RALDEZA.LoginBridge.dll"), StringComparison.OrdinalIgnoreCase))?.Sha256;
    /// <summary>
    /// forceFull skips the cache and rehashes every file. Any network or manifest error propagates
    /// before state is changed.
    /// </summary>
    public async Task<List<PatchInfo>> VerifyAsync(string gameDir, IProgress<string>? log=null, CancellationToken ct=default, bool forceFull=false)
    {
        // The linked token adds a 30-second limit to the manifest request and read only. Later
        // hashing uses the caller's token.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var req=new HttpRequestMessage(HttpMethod.Get,manifestUrl); req.Headers.CacheControl=new(){NoCache=true,NoStore=true};
        using var response=await http.SendAsync(req,timeout.Token); response.EnsureSuccessStatusCode();
        var (version,items)=ParseManifest(await response.Content.ReadAsStringAsync(timeout.Token));
        var destinations=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Resolves every destination before anything is recorded. Two entries that resolve to the
        // same path (compared case-insensitively) abort the whole verify.
        foreach(var item in items){ var dest=item.Type=="addon"?SafeAddonFolder(gameDir,item.AddonFolder):SafePatchPath(gameDir,item); if(!destinations.Add(dest))throw new InvalidDataException("Duplicate managed destination: "+item.File); if(Path.GetFileName(dest).Equals("RALDEZA.LoginBridge.dll",StringComparison.OrdinalIgnoreCase)&&item.Sha256.Length!=64)throw new InvalidDataException("The login bridge must have a SHA-256 checksum.");}
        ManifestVersion=version; lastManifest=items;
        log?.Report($"Manifest {version}: {items.Count} managed item(s).");
        var pending=new List<PatchInfo>();
        // Addons are checked through their inventory file. Patches are checked by hashing the
        // target file.
        foreach(var item in items){ ct.ThrowIfCancellationRequested(); bool ok=item.Type=="addon" ? await VerifyAddonAsync(gameDir,item,forceFull,ct) : await CheckHashAsync(SafePatchPath(gameDir,item),Expected(item),Algorithm(item),forceFull,ct);
            log?.Report((ok?"CURRENT  ":"UPDATE   ")+(item.Type=="addon"?"Interface/AddOns/"+item.AddonFolder:Path.GetRelativePath(gameDir,SafePatchPath(gameDir,item)))); if(!ok)pending.Add(item);}
        // The cache is written once after all items, including entries that were just confirmed or
        // dropped.
        SaveCache(); return pending;
    }
    public async Task InstallAsync(string gameDir, IReadOnlyList<PatchInfo> items, IProgress<(double,string)> progress, CancellationToken ct=default)
    {
        // The client must be closed at the start, and it is checked again before each item because
        // a long download gives it time to start.
        ClientGuard.Validate(gameDir); ClientGuard.RequireClosed(gameDir); await gate.WaitAsync(ct);
        try
        {
            for(int i=0;i<items.Count;i++)
            {
                var item=items[i]; ClientGuard.RequireClosed(gameDir);
                if(item.Type=="addon") { await InstallAddonAsync(gameDir,item,i,items.Count,progress,ct); continue; }
                // The temp name sits beside the target so the final move stays in one directory.
                // The random GUID keeps a leftover file from blocking CreateNew in DownloadAsync.
                string dest=SafePatchPath(gameDir,item), temp=dest+".raldeza-"+Guid.NewGuid().ToString("N")+".download";
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // DownloadAsync throws on a hash mismatch before the move, so the existing file
                // stays untouched. The cache entry is dropped so the next verify rehashes the new
                // file.
                try{ await DownloadAsync(item,temp,i,items.Count,progress,ct); File.Move(temp,dest,true); cache.Remove(dest); progress.Report(((i+1.0)/items.Count,$"Installed {item.File}"));}
                finally{TryDeleteFile(temp);}
            }
        }finally{gate.Release();}
    }
    private async Task DownloadAsync(PatchInfo item, string dest, int index, int count, IProgress<(double,string)> progress, CancellationToken ct)
    {
        // A relative item URL is resolved against the manifest URL. The result must be HTTPS on
        // the same host and port as the manifest.
        var origin=new Uri(manifestUrl); var uri=new Uri(origin,item.Url); if(uri.Scheme!=Uri.UriSchemeHttps||uri.Authority!=origin.Authority)throw new InvalidDataException("Managed downloads require the realm HTTPS origin: "+item.File);
        // The check repeats on the response's request URI so that a redirect to another origin is
        // rejected after the fact.
        using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct); response.EnsureSuccessStatusCode(); if(response.RequestMessage?.RequestUri?.Authority!=origin.Authority||response.RequestMessage?.RequestUri?.Scheme!="https")throw new InvalidDataException("Download redirected outside the realm origin.");
        await using(Stream source=await response.Content.ReadAsStreamAsync(ct), output=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,true))
        {
            var buffer=new byte[128*1024]; long done=0; long total=response.Content.Headers.ContentLength??0;
            // Progress is the item index plus its downloaded fraction, divided by the item count.
            // For example, index 1 of 4 with 50 of 100 bytes gives (1+0.5)/4 = 0.375. Without a
            // Content-Length the fraction stays 0.
            while(await source.ReadAsync(buffer,ct) is int n and > 0){await output.WriteAsync(buffer.AsMemory(0,n),ct); done+=n; progress.Report(((index+(total>0?(double)done/total:0))/Math.Max(1,count),$"Downloading {item.File}"));}
        }
        // Hashing the finished temp file means a truncated or altered download never reaches
        // InstallAsync's move.
        if(!(await ComputeHashAsync(dest,Algorithm(item),ct)).Equals(Expected(item),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(Algorithm(item)+" mismatch: "+item.File+". Existing files were kept.");
    }
    /// <summary>
    /// Returns false for a missing or unreadable inventory, an empty file list, an archive hash
    /// other than the manifest's, or any listed file whose SHA-256 differs.
    /// </summary>
    private async Task<bool> VerifyAddonAsync(string gameDir, PatchInfo item, bool full, CancellationToken ct)
    {
        var folder=SafeAddonFolder(gameDir,item.AddonFolder); var inventoryFile=Path.Combine(folder,".raldeza-managed.json"); if(!File.Exists(inventoryFile))return false;
        AddonInventory inventory;try{inventory=JsonSerializer.Deserialize<AddonInventory>(await File.ReadAllTextAsync(inventoryFile,ct))!;}catch(JsonException){return false;}
        if(inventory is null||inventory.Files.Count==0||!inventory.ArchiveHash.Equals(Expected(item),StringComparison.OrdinalIgnoreCase))return false;
        foreach(var pair in inventory.Files) if(!await CheckHashAsync(SafeUnderRoot(folder,pair.Key),pair.Value,"SHA256",full,ct))return false;
        return true;
    }
    private async Task InstallAddonAsync(string gameDir, PatchInfo item, int index, int count, IProgress<(double,string)> progress, CancellationToken ct)
    {
        var destination=SafeAddonFolder(gameDir,item.AddonFolder); var parent=Path.GetDirectoryName(destination)!; Directory.CreateDirectory(parent);
        // Stage and archive are created in the AddOns parent and the backup beside the
        // destination, so the directory moves below stay within the same parent.
        string stage=Path.Combine(parent,".raldeza-stage-"+Guid.NewGuid().ToString("N")),archive=Path.Combine(parent,".raldeza-"+Guid.NewGuid().ToString("N")+".zip"),backup=destination+".raldeza-old-"+Guid.NewGuid().ToString("N");
        try{
            await DownloadAsync(item,archive,index,count,progress,ct); Directory.CreateDirectory(stage);
            // Entry names go through SafeUnderRoot, which rejects ".." and absolute paths before
            // extraction. Names ending in a slash are folders. ExtractToFile with overwrite false
            // throws on a repeated entry name.
            using(var zip=ZipFile.OpenRead(archive)) foreach(var entry in zip.Entries){ct.ThrowIfCancellationRequested(); var path=SafeUnderRoot(stage,entry.FullName); if(entry.FullName.EndsWith('/')||entry.FullName.EndsWith('\\'))Directory.CreateDirectory(path); else{Directory.CreateDirectory(Path.GetDirectoryName(path)!); entry.ExtractToFile(path,false);}}
            // The addon folder may sit at any depth in the archive. SingleOrDefault throws if more
            // than one folder has that name.
            var source=Directory.EnumerateDirectories(stage,"*",SearchOption.AllDirectories).SingleOrDefault(p=>Path.GetFileName(p).Equals(item.AddonFolder,StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("Addon archive does not contain "+item.AddonFolder);
            var files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Keys are paths relative to the addon folder, which is what VerifyAddonAsync later
            // passes to SafeUnderRoot. The inventory file itself is excluded so it is never
            // hashed.
            foreach(var file in Directory.EnumerateFiles(source,"*",SearchOption.AllDirectories))if(Path.GetFileName(file)!=".raldeza-managed.json")files[Path.GetRelativePath(source,file)]=await ComputeHashAsync(file,"SHA256",ct);
            if(files.Count==0)throw new InvalidDataException("Addon archive contains no files.");
            // The inventory is written inside the staged folder, so it moves into place together
            // with the files.
            await File.WriteAllTextAsync(Path.Combine(source,".raldeza-managed.json"),JsonSerializer.Serialize(new AddonInventory(Expected(item),files)),ct);
            if(Directory.Exists(destination))Directory.Move(destination,backup);
            // If the swap fails, the old folder is moved back from its backup before the error is
            // rethrown.
            try{Directory.Move(source,destination);}catch{if(Directory.Exists(backup))Directory.Move(backup,destination);throw;}
            TryDeleteDirectory(backup);
            progress.Report(((index+1.0)/count,"Installed addon "+item.AddonFolder));
        }finally{TryDeleteFile(archive);TryDeleteDirectory(stage);}
    }
    private async Task<bool> CheckHashAsync(string file,string expected,string algorithm,bool full,CancellationToken ct)
    {
        // Length and write time are captured before hashing and compared afterward. A file that
        // changes mid-hash is reported as not current and is not cached.
        if(!File.Exists(file))return false; var fi=new FileInfo(file); long length=fi.Length, modified=fi.LastWriteTimeUtc.Ticks;
        if(!full&&cache.TryGetValue(file,out var c)&&c==new CacheEntry(length,modified,algorithm,expected))return true;
        string actual=await ComputeHashAsync(file,algorithm,ct); var after=new FileInfo(file);
        if(after.Length!=length||after.LastWriteTimeUtc.Ticks!=modified)return false; bool ok=actual.Equals(expected,StringComparison.OrdinalIgnoreCase);
        if(ok)cache[file]=new CacheEntry(length,modified,algorithm,expected); else cache.Remove(file); return ok;
    }
    internal static async Task<string> ComputeHashAsync(string file,string algorithm,CancellationToken ct)
    {
        await using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,true);
        // Any algorithm name other than exactly "SHA256" is hashed with MD5. The hex output is
        // uppercase, and callers compare it ignoring case.
        byte[] hash = algorithm == "SHA256" ? await SHA256.HashDataAsync(stream, ct) : await MD5.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash);
    }
    /// <summary>
    /// Write errors are swallowed. A lost cache only costs a full rehash later.
    /// </summary>
    private void SaveCache(){try{Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath))!);File.WriteAllText(cachePath,JsonSerializer.Serialize(cache));}catch{}}
    /// <summary>
    /// The SHA-256 value wins whenever one is present, and the MD5 value is used only otherwise.
    /// </summary>
    private static string Expected(PatchInfo p)=>p.Sha256.Length>0?p.Sha256:p.Md5;
    private static string Algorithm(PatchInfo p)=>p.Sha256.Length>0?"SHA256":"MD5";

    public static (string version, List<PatchInfo> items) ParseManifest(string json)
    {
        using var document=JsonDocument.Parse(json);
        var root=document.RootElement;
        // The root must be an object whose clientBuild is the integer 15595 and whose channel
        // string is "cataclysm". Any other manifest is rejected.
        if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("clientBuild",out var buildValue)||!buildValue.TryGetInt32(out var build)||build!=15595||Get(root,"channel")!="cataclysm")throw new InvalidDataException("This is not a Cataclysm 15595 update manifest.");
        var items=new List<PatchInfo>();
        // Type is "addon" when the entry says so and otherwise the default of the array it came
        // from.
        void Read(JsonElement array,string defaultType){foreach(var e in array.EnumerateArray()){
            if(e.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Invalid managed entry.");
            var item=new PatchInfo{
                File=Get(e,"File","file","filename","fileName","name","path"),
                Url=Get(e,"Url","url","download_url","downloadUrl","download","source","remote"),
                Sha256=Get(e,"Sha256","sha256","sha","hash","checksum").ToUpperInvariant(),
                Md5=Get(e,"md5","Md5","MD5").ToUpperInvariant(),
                Type=Get(e,"Type","type")=="addon"?"addon":defaultType,
                TargetFolder=Get(e,"target_folder","TargetFolder","target"),
                AddonFolder=Get(e,"AddonFolder","addon_folder","folder"),
                Version=Get(e,"Version","version")
            };
            // An empty target folder becomes "Interface/AddOns" for addons and "Data" for patches.
            if(item.TargetFolder.Length==0)item.TargetFolder=item.Type=="addon"?"Interface/AddOns":"Data";
            if(item.File.Length==0||item.Url.Length==0)throw new InvalidDataException("Managed entry is missing its filename or download URL.");
            // Checksums were upper-cased during reading, so this test needs exactly 64 hex digits.
            // An MD5 value is read but not checked here.
            if(!ValidHex(item.Sha256,64))throw new InvalidDataException("Missing SHA-256 checksum: "+item.File);
            // The filename must be a bare name with no separator or drive colon. For example,
            // "x/y.MPQ" differs from its GetFileName result, so it is rejected.
            if(item.File!=Path.GetFileName(item.File)||item.File.IndexOfAny(new[]{'/','\\',':'})>=0)throw new InvalidDataException("Unsafe filename.");
            // The login bridge is the one managed patch outside Data: it sits beside Wow.exe (target ".").
            if(item.Type=="patch" && (item.TargetFolder!="Data"||!item.File.EndsWith(".MPQ",StringComparison.OrdinalIgnoreCase)) && !(item.TargetFolder=="."&&item.File.Equals("RALDEZA.LoginBridge.dll",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Only Cataclysm Data MPQs and the login bridge are managed patches.");
            // Addons must target "Interface/AddOns" and be packaged as .zip files.
            if(item.Type=="addon" && (item.TargetFolder!="Interface/AddOns"||!item.File.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Invalid addon package.");
            items.Add(item);
        }}
        var version=root.ValueKind==JsonValueKind.Object ? Get(root,"patch_version","version","Version") : "";
        if(root.ValueKind==JsonValueKind.Array)Read(root,"patch");
        else if(root.ValueKind==JsonValueKind.Object){
            // Only the first array found among these spellings is read. Later spellings are
            // ignored even if they are also present.
            foreach(var name in new[]{"Patches","patches","Files","files","updates","Updates"})if(root.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.Array){Read(p,"patch");break;}
            foreach(var name in new[]{"Addons","addons"})if(root.TryGetProperty(name,out var p)&&p.ValueKind==JsonValueKind.Array){Read(p,"addon");break;}
        }
        if(items.Count==0)throw new InvalidDataException("No managed entries were found in patches.json.");
        return (version,items);
    }
    /// <summary>
    /// Returns the trimmed value of the first listed property that holds a string. A property
    /// holding a number or any other kind is skipped, and "" is returned when none match.
    /// </summary>
    private static string Get(JsonElement e,params string[] names){foreach(var n in names) if(e.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.String)return v.GetString()?.Trim() ?? "";return "";}
    private static bool ValidHex(string s,int length)=>s.Length==length&&s.All(Uri.IsHexDigit);
    private static string SafePatchPath(string root,PatchInfo item)
    {
        // Leading slashes are caught here as well as in SafeUnderRoot, and the file name is
        // reported in the error.
        if(item.File.Replace('\\','/').StartsWith('/'))throw new InvalidDataException("Unsafe managed filename: "+item.File);
        return SafeUnderRoot(root,item.TargetFolder+"/"+item.File);
    }
    private static string SafeAddonFolder(string root,string folder)
    {
        // The folder must be one path segment. Empty, "." and "..", separators, colons and
        // wildcard characters are refused.
        if(string.IsNullOrWhiteSpace(folder)||folder is "."or".."||folder.IndexOfAny(new[]{'/','\\',':','*','?','"','<','>','|'})>=0)throw new InvalidDataException("Unsafe addon folder: "+folder);
        return SafeUnderRoot(root,"Interface/AddOns/"+folder);
    }
    private static string SafeUnderRoot(string root,string relative)
    {
        // Rejects absolute paths, colons, ".." segments, and segments ending in a space or dot.
        // For example, "Data/patch." fails, while a lone "." segment passes.
        relative=relative.Replace('\\','/'); if(relative.StartsWith('/')||relative.Contains(':')||relative.Split('/').Any(p=>p==".."||(p.Length>0&&p!=".")&&(p.EndsWith(' ')||p.EndsWith('.'))))throw new InvalidDataException("Unsafe managed path: "+relative);
        string full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        var result=Path.GetFullPath(Path.Combine(full,relative.Replace('/',Path.DirectorySeparatorChar)));
        // The result must lie strictly below the root, so a path that resolves to the root itself
        // is also rejected.
        if(!result.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unsafe managed path: "+relative);
        // Walks from the result up to the root and refuses any existing file or folder along the
        // way that is a reparse point. Parts that do not exist yet are skipped.
        for(string? current=result;current!=null&&!current.Equals(full,StringComparison.OrdinalIgnoreCase);current=Path.GetDirectoryName(current)) if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Managed path passes through a link: "+relative);
        return result;
    }
    private static void TryDeleteFile(string path){try{File.Delete(path);}catch{}}
    private static void TryDeleteDirectory(string path){try{if(Directory.Exists(path))Directory.Delete(path,true);}catch{}}
    /// <summary>
    /// Stored in the hash cache. Record equality lets CheckHashAsync compare the whole entry in one
    /// test.
    /// </summary>
    public sealed record CacheEntry(long Length,long Modified,string Algorithm,string Expected);
    /// <summary>
    /// Persisted as the addon's inventory file. Files maps each relative path to its SHA-256 hex
    /// string.
    /// </summary>
    public sealed record AddonInventory(string ArchiveHash,Dictionary<string,string> Files);
}
