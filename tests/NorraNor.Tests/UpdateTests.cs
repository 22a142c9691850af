/*
 * Exercises PatchService's VerifyAsync, InstallAsync and ManagedBridgeHash against a FakeHandler
 * that serves patches.json and files under realm.test/cata. It also runs ClientGuard's Validate,
 * ConfigureRealm and EnsureRuneClock on a temporary client folder. NewClient builds the smallest
 * folder Validate accepts: an empty Wow.exe and a Data directory. Manifest and Entry write the
 * JSON by hand, so each test can vary build, channel, fields and URLs.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using NorraNor.Services;

namespace NorraNor.Tests;

/// <summary>
/// The Updates view's jobs: Verify &amp; Update and Full repair through PatchService, Set realm and
/// the client checks through ClientGuard.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    const string ManifestUrl = "https://realm.test/cata/patches.json", Files = "https://realm.test/cata/files/";
    /// <summary>
    /// H only has to look like a 64-digit hex checksum; the theory's manifests use it and nothing
    /// is downloaded in those cases.
    /// </summary>
    const string H = "ABABABABABABABABABABABABABABABABABABABABABABABABABABABABABABABAB";
    readonly DirectoryInfo root = Directory.CreateTempSubdirectory("raldeza-");
    readonly FakeHandler realm = new();
    public void Dispose() => root.Delete(true);
    string NewClient(){var game=Path.Combine(root.FullName,"client");Directory.CreateDirectory(Path.Combine(game,"Data"));File.WriteAllText(Path.Combine(game,"Wow.exe"),"");return game;}
    /// <summary>
    /// The cache file lives under root, so each test starts without cached hashes.
    /// </summary>
    PatchService Service() => new(realm.Client(), ManifestUrl, Path.Combine(root.FullName, "cache.json"));
    static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// The defaults, build 15595 and channel cataclysm, are what the passing tests use; the theory
    /// changes one value per row.
    /// </summary>
    static string Manifest(string patches, string addons = "[]", int build = 15595, string channel = "cataclysm") => $$"""{"clientBuild":{{build}},"channel":"{{channel}}","version":"7","patches":{{patches}},"addons":{{addons}}}""";
    static string Entry(string file, byte[] data, string url = "", string extra = "") => $$"""{"file":"{{file}}","url":"{{(url == "" ? "files/" + file : url)}}","sha256":"{{Sha(data)}}"{{extra}}}""";
    /// <summary>
    /// Each entry holds "-- " plus its own name, and names may carry folders or .. segments, as the
    /// escape case needs.
    /// </summary>
    static byte[] Zip(params string[] names){using var memory=new MemoryStream();using(var zip=new ZipArchive(memory,ZipArchiveMode.Create))foreach(var name in names){using var writer=new StreamWriter(zip.CreateEntry(name).Open());writer.Write("-- "+name);}return memory.ToArray();}

    [Fact]
    public async Task VerifyAndUpdateInstallsWhatIsMissing()
    {
        var game = NewClient(); byte[] mpq = [1, 2, 3], zip = Zip("RaldezaUI/RaldezaUI.toc", "RaldezaUI/Core.lua"), maps = Zip("RaldezaMaps/RaldezaMaps.toc");
        // An add-on may also stand in the patches array when it gives its type and no target folder.
        realm.Add(ManifestUrl, Manifest($"[{Entry("patch-z.MPQ", mpq)},{Entry("RaldezaMaps.zip", maps, extra: ",\"type\":\"addon\",\"folder\":\"RaldezaMaps\"")}]", $$"""[{{Entry("RaldezaUI.zip", zip, extra: ",\"folder\":\"RaldezaUI\"")}}]"""))
            .Add(Files + "patch-z.MPQ", mpq).Add(Files + "RaldezaUI.zip", zip).Add(Files + "RaldezaMaps.zip", maps);
        var patches = Service();
        var pending = await patches.VerifyAsync(game);
        // The expected order is the two patches-array entries as listed, then the add-on from the
        // addons array.
        Assert.Equal(["patch-z.MPQ", "RaldezaMaps.zip", "RaldezaUI.zip"], pending.Select(p => p.File));
        // A Progress with no handler just drops the reports.
        await patches.InstallAsync(game, pending, new Progress<(double, string)>());
        // Verifying again after the install, with the last flag set, must leave nothing pending.
        Assert.Empty(await patches.VerifyAsync(game, null, default, true));
        Assert.Equal(mpq, File.ReadAllBytes(Path.Combine(game, "Data", "patch-z.MPQ")));
        Assert.True(File.Exists(Path.Combine(game, "Interface", "AddOns", "RaldezaUI", "Core.lua")));
        Assert.True(File.Exists(Path.Combine(game, "Interface", "AddOns", "RaldezaMaps", "RaldezaMaps.toc")));
        // SetConfig creates WTF/Config.wtf when absent and adds the line when no SET timingMethod
        // line matched.
        ClientGuard.EnsureRuneClock(game);
        Assert.Contains("SET timingMethod \"1\"", File.ReadAllLines(Path.Combine(game, "WTF", "Config.wtf")));
    }

    [Fact]
    public void SetRealmReplacesOnlyTheRealmListLine()
    {
        var game = NewClient(); var config = Path.Combine(game, "WTF", "Config.wtf"); Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // The lowercase set realmlist line still matches the case-insensitive pattern, so it is
        // rewritten with SetConfig's casing and value while the other lines keep their places.
        File.WriteAllLines(config, ["SET locale \"enUS\"", "set realmlist \"old.example:3724\"", "SET gxWindow \"1\""]);
        Assert.Equal(config, ClientGuard.ConfigureRealm(game));
        Assert.Equal(["SET locale \"enUS\"", "SET realmList \"raldeza.info:3725\"", "SET gxWindow \"1\""], File.ReadAllLines(config));
    }

    /// <summary>
    /// In order, the rows differ from an accepted manifest in one point each. They carry a build
    /// other than 15595, channel wotlk, an md5 instead of a sha256, a file name with a folder, a
    /// zip among patches, an MPQ aimed at Interface, an add-on that is not a zip, and two patches
    /// whose names differ only in case.
    /// </summary>
    [Theory]
    [InlineData(15354, "cataclysm", $$"""[{"file":"patch-z.MPQ","url":"u","sha256":"{{H}}"}]""", "[]")]
    [InlineData(15595, "wotlk", $$"""[{"file":"patch-z.MPQ","url":"u","sha256":"{{H}}"}]""", "[]")]
    [InlineData(15595, "cataclysm", """[{"file":"patch-z.MPQ","url":"u","md5":"0123456789ABCDEF0123456789ABCDEF"}]""", "[]")]
    [InlineData(15595, "cataclysm", $$"""[{"file":"Data/patch-z.MPQ","url":"u","sha256":"{{H}}"}]""", "[]")]
    [InlineData(15595, "cataclysm", $$"""[{"file":"patch-z.zip","url":"u","sha256":"{{H}}"}]""", "[]")]
    [InlineData(15595, "cataclysm", $$"""[{"file":"patch-z.MPQ","url":"u","sha256":"{{H}}","target_folder":"Interface"}]""", "[]")]
    [InlineData(15595, "cataclysm", "[]", $$"""[{"file":"RaldezaUI.rar","url":"u","sha256":"{{H}}","folder":"RaldezaUI"}]""")]
    [InlineData(15595, "cataclysm", $$"""[{"file":"patch-z.MPQ","url":"u","sha256":"{{H}}"},{"file":"PATCH-Z.MPQ","url":"v","sha256":"{{H}}"}]""", "[]")]
    public async Task VerifyRefusesManifestsItMustNotTrust(int build, string channel, string patches, string addons)
    {
        realm.Add(ManifestUrl, Manifest(patches, addons, build, channel));
        await Assert.ThrowsAsync<InvalidDataException>(() => Service().VerifyAsync(NewClient()));
    }

    [Fact]
    public async Task InstallRefusesBadDownloadsAndKeepsWhatIsInstalled()
    {
        // slip holds one entry inside RaldezaUI and one whose name climbs two folders above where
        // it is extracted.
        var game = NewClient(); byte[] old = [1], fresh = [2], slip = Zip("RaldezaUI/ok.lua", "../../escape.lua");
        File.WriteAllBytes(Path.Combine(game, "Data", "patch-z.MPQ"), old);
        // patch-z is served tampered, patch-y lives off the realm's origin, and the zip climbs out.
        realm.Add(ManifestUrl, Manifest($"[{Entry("patch-z.MPQ", fresh)},{Entry("patch-y.MPQ", fresh, "https://elsewhere.test/patch-y.MPQ")}]", $$"""[{{Entry("RaldezaUI.zip", slip, extra: ",\"folder\":\"RaldezaUI\"")}}]"""))
            .Add(Files + "patch-z.MPQ", new byte[] { 3 }).Add("https://elsewhere.test/patch-y.MPQ", fresh).Add(Files + "RaldezaUI.zip", slip);
        var patches = Service(); var pending = await patches.VerifyAsync(game);
        // VerifyAsync still lists all three, and each fault only shows once that item is
        // installed.
        Assert.Equal(3, pending.Count);
        // Each item is installed alone, so one refusal cannot hide another.
        foreach (var item in pending) await Assert.ThrowsAsync<InvalidDataException>(() => patches.InstallAsync(game, [item], new Progress<(double, string)>()));
        // The old MPQ must survive and no temporary file may stay in Data.
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(game, "Data", "patch-z.MPQ")));
        Assert.Equal(["patch-z.MPQ"], Directory.GetFiles(Path.Combine(game, "Data")).Select(Path.GetFileName));
        Assert.DoesNotContain(realm.Sent, s => s.Request.RequestUri!.Host == "elsewhere.test");
        // Enumerating needs Interface/AddOns to exist, so the folder is expected to be there but
        // empty, and escape.lua must appear nowhere under root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(game, "Interface", "AddOns")));
        Assert.Empty(Directory.EnumerateFiles(root.FullName, "escape.lua", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ChangedManifestChecksumIsHashedAgain()
    {
        var game = NewClient(); byte[] installed = [1, 2, 3];
        File.WriteAllBytes(Path.Combine(game, "Data", "patch-z.MPQ"), installed);
        realm.Add(ManifestUrl, Manifest($"[{Entry("patch-z.MPQ", installed)}]"));
        var patches = Service();
        Assert.Empty(await patches.VerifyAsync(game));
        // The same installed file now has another manifest checksum; the test expects VerifyAsync
        // to hash the file again rather than reuse the earlier result, so it becomes pending.
        realm.Add(ManifestUrl, Manifest($"[{Entry("patch-z.MPQ", [4, 5, 6])}]"));
        Assert.Single(await patches.VerifyAsync(game));
    }

    [Fact]
    public async Task ManagedBridgeHashComesFromTheVerifiedManifest()
    {
        var game = NewClient(); byte[] bridge = [7, 7, 7];
        // Target folder "." places the bridge in the client root beside Wow.exe.
        realm.Add(ManifestUrl, Manifest($$"""[{{Entry("patch-z.MPQ", [1])}},{{Entry("RALDEZA.LoginBridge.dll", bridge, extra: ",\"target_folder\":\".\"")}}]"""));
        var patches = Service();
        // No manifest has been read yet, so null comes back. After VerifyAsync the bridge entry's
        // hash is returned, in the uppercase hex that Sha produces.
        Assert.Null(patches.ManagedBridgeHash(game));
        await patches.VerifyAsync(game);
        Assert.Equal(Sha(bridge), patches.ManagedBridgeHash(game));
    }

    [Theory]
    [InlineData("", "Choose your Cataclysm client folder")]
    [InlineData("Wow.exe", "Wow.exe and Data")]
    [InlineData("Data", "Wow.exe and Data")]
    public void ValidateRefusesWhatIsNotAClient(string missing, string message)
    {
        var game = NewClient();
        // The empty row deletes nothing and validates "" itself, which gives the blank-folder
        // message; the other rows remove one of the two required entries.
        if (missing == "Wow.exe") File.Delete(Path.Combine(game, missing)); else if (missing == "Data") Directory.Delete(Path.Combine(game, missing));
        Assert.Contains(message, Assert.Throws<IOException>(() => ClientGuard.Validate(missing == "" ? "" : game)).Message);
    }
}
