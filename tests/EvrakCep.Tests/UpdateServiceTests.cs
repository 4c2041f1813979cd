/*
 * Tests UpdateService against the stub's download host. PublishUpdate zips a two-file package into
 * the fixture's downloads folder and writes a windows.json manifest pointing to it.
 * CheckAndStageAsync is then expected to stage a newer version, to refuse a wrong hash and delete
 * its staging folder, or to return null for a version that is not newer. A separate test runs
 * TryApplyStagedUpdate on a staged folder built by hand.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrinoTra.Windows.Tests;

[Collection("CloudStub")]
public sealed class UpdateServiceTests(CloudStubFixture stub)
{
    [Fact]
    public async Task NewerVersionIsDownloadedAndStaged()
    {
        TestFolders.NewLocalApplicationData();
        // Passing no hash publishes the archive's true SHA-256.
        PublishUpdate("9.0.0", hash: null);

        var staged = await UpdateService.CheckAndStageAsync(default);

        Assert.Equal("9.0.0", staged!.Version);
        Assert.True(File.Exists(Path.Combine(staged.DirectoryPath, "EvrakCep.exe")));
        Assert.True(File.Exists(Path.Combine(staged.DirectoryPath, "appsettings.json")));
    }

    [Fact]
    public async Task WrongHashIsRefusedAndItsFolderRemoved()
    {
        var data = TestFolders.NewLocalApplicationData();
        // A hash that does not match the archive must make staging fail.
        PublishUpdate("9.0.0", hash: new string('0', 64));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAndStageAsync(default));

        Assert.Equal("Güncelleme doğrulanamadı.", error.Message);
        // The folder named after the version under updates must be gone after the refusal.
        Assert.False(Directory.Exists(Path.Combine(data, "EvrakCep", "updates", "9.0.0")));
    }

    [Fact]
    public async Task VersionThatIsNotNewerIsNoUpdate()
    {
        TestFolders.NewLocalApplicationData();
        // The test expects 1.2.0 not to be newer than the version under test.
        PublishUpdate("1.2.0", hash: null);

        Assert.Null(await UpdateService.CheckAndStageAsync(default));
    }

    [Fact]
    public void StagedUpdateIsCopiedOnlyForApplyUpdate()
    {
        var stage = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("evrakcep-update-").FullName, "stage")).FullName;
        Directory.CreateDirectory(Path.Combine(stage, "runtimes"));
        File.WriteAllText(Path.Combine(stage, "EvrakCep.exe"), "yeni");
        File.WriteAllText(Path.Combine(stage, "runtimes", "native.dll"), "yerel");
        var destination = Path.Combine(Directory.CreateTempSubdirectory("evrakcep-install-").FullName, "EvrakCep");

        // Without --apply-update the call does nothing and returns false, so the app would go on
        // to open its window.
        Assert.False(UpdateService.TryApplyStagedUpdate(["--background"]));
        // With --apply-update followed by three values, the stage folder's files, subfolders
        // included, must land in a destination that did not exist before.
        Assert.True(UpdateService.TryApplyStagedUpdate(["--apply-update", int.MaxValue.ToString(), stage, destination]));

        Assert.Equal("yeni", File.ReadAllText(Path.Combine(destination, "EvrakCep.exe")));
        Assert.Equal("yerel", File.ReadAllText(Path.Combine(destination, "runtimes", "native.dll")));
    }

    private void PublishUpdate(string version, string? hash)
    {
        var package = Directory.CreateTempSubdirectory("evrakcep-package-").FullName;
        File.WriteAllText(Path.Combine(package, "EvrakCep.exe"), version);
        File.WriteAllText(Path.Combine(package, "appsettings.json"), "{}");
        var updates = Directory.CreateDirectory(Path.Combine(stub.DownloadsFolder, "updates")).FullName;
        var archive = Path.Combine(updates, "EvrakCep.zip");
        // ZipFile.CreateFromDirectory throws when the archive already exists, so an earlier test's
        // archive is removed first.
        File.Delete(archive);
        ZipFile.CreateFromDirectory(package, archive);

        const string url = "https://downloads.example/updates/EvrakCep.zip";
        hash ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive)));
        // Both architectures point to the same archive and hash, so the test passes whichever
        // entry the update check reads.
        var manifest = new UpdateManifest { Version = version, WindowsX64Url = url, WindowsX64Sha256 = hash, WindowsArm64Url = url, WindowsArm64Sha256 = hash };
        File.WriteAllText(Path.Combine(updates, "windows.json"), JsonSerializer.Serialize(manifest, JsonDefaults.Options));
    }
}
