using LansaVex.Launcher;

namespace LansaVex.Tests;

public class RuleTests
{
    private static readonly ReleaseClient Client = new(new HttpClient(), new Uri("https://updates.example/patch/v2/"));
    private static readonly string Hash = new('a', 64);

    private static PatchManifest Manifest(params string[] paths) => new()
    {
        SchemaVersion = 2,
        Release = "2.1.0",
        Files = paths.Select(p => new PatchFileEntry { Path = p, Sha256 = Hash, Size = 1, Url = "payloads/" + Hash, DownloadSize = 1 }).ToList(),
    };

    [Fact]
    public void ReleaseVersionAcceptsOnlyThreePlainDecimalFields()
    {
        Assert.Equal(new Version(2, 10, 3), ReleaseVersion.Parse("2.10.3"));
        foreach (var bad in new[] { "2.01.0", "2.0", "v2.0.0", "2.0.0.0", "2..0", "2.-1.0" })
            Assert.Throws<InvalidDataException>(() => ReleaseVersion.Parse(bad));
    }

    [Fact]
    public void ChannelAndManifestValidationRejectsIncompleteData()
    {
        var channel = new ReleaseChannel { Release = "3.0.0", MinimumMajor = 3, ManifestUrl = "manifests/3.0.0.json", ManifestSize = 10, ManifestSha256 = Hash };
        Client.ValidateChannel(channel);
        channel.MinimumMajor = 4;
        Assert.Throws<InvalidDataException>(() => Client.ValidateChannel(channel));
        channel.MinimumMajor = 3; channel.ManifestSha256 = "xyz";
        Assert.Throws<InvalidDataException>(() => Client.ValidateChannel(channel));

        string[] required = ["Main.exe", "MT Mu Launcher.exe", "MT Mu Updater.exe"];
        Client.ValidateManifest(Manifest([.. required, "Data/a.bmd"]));
        Assert.Throws<InvalidDataException>(() => Client.ValidateManifest(Manifest([.. required, ""])));
        Assert.Throws<InvalidDataException>(() => Client.ValidateManifest(Manifest("Main.exe", "MT Mu Launcher.exe")));
        Assert.Throws<InvalidDataException>(() => Client.ValidateManifest(Manifest([.. required, "Data/a.bmd", "data/A.bmd"])));
    }

    [Fact]
    public void PathValidationKeepsEntriesInsideTheGameFolder()
    {
        ReleaseClient.ValidatePath("Data/COM10/a.bmd");
        foreach (var bad in new[] { "a\\b", "a/../b", "./a", "a/b.", "a /b", ".lansavex/x", "Screenshots/a.jpg", "CONFIG.INI", "Data/nul.txt", "a:b", "a//b" })
            Assert.Throws<InvalidDataException>(() => ReleaseClient.ValidatePath(bad));

        var root = Path.Combine(Path.GetTempPath(), "Game");
        Assert.Equal(Path.Combine(root, "Data", "a.bmd"), ManagedPath.Resolve(root, "Data/a.bmd"));
        Assert.Throws<InvalidDataException>(() => ManagedPath.Resolve(root, "a/../../x"));
        Assert.Throws<InvalidDataException>(() => ManagedPath.Resolve(root, "../Game2/x"));
        Assert.Throws<InvalidDataException>(() => ManagedPath.Resolve(root, Path.GetFullPath("/etc/passwd")));
    }

    [Fact]
    public void ResolveRefusesAnotherHostSchemeOrBasePath()
    {
        Assert.Equal(new Uri("https://updates.example/patch/v2/payloads/x"), Client.Resolve("payloads/x"));
        foreach (var bad in new[] { "https://other.example/patch/v2/x", "http://updates.example/patch/v2/x", "https://updates.example:8443/patch/v2/x", "../v1/x", "/patch/v2x" })
            Assert.Throws<InvalidDataException>(() => Client.Resolve(bad));
    }

    [Fact]
    public void CanPlayBlocksOnJournalOrMajorBelowMinimum()
    {
        var store = new InstallationStore(Directory.CreateTempSubdirectory().FullName);
        Assert.True(store.CanPlay(new InstallationState { Release = "2.3.1", MinimumMajor = 2 }));
        Assert.False(store.CanPlay(new InstallationState { Release = "2.3.1", MinimumMajor = 3 }));
        store.Save("transaction.json", new UpdateTransaction());
        Assert.False(store.CanPlay(new InstallationState { Release = "2.3.1", MinimumMajor = 2 }));
    }
}
