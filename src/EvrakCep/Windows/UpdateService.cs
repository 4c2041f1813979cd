/*
 * Reads a remote JSON manifest and, when it names a newer version, downloads the package for the
 * current processor architecture, checks its SHA-256 hash and unpacks it under local application
 * data. Applying the update takes two processes. RestartIntoStagedUpdate copies the running
 * executable to the temp folder and launches it with --apply-update, its process id, the staged
 * folder and the install folder. Those four arguments are exactly what TryApplyStagedUpdate
 * parses: it waits for the old process, copies the staged files over the install folder and starts
 * the new executable with --updated.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrinoTra.Windows;

/// <summary>
/// Version is the manifest's version string. DirectoryPath is the extracted stage folder, whose
/// parent is the per-version folder that TryApplyStagedUpdate later deletes.
/// </summary>
public sealed record StagedUpdate(string Version, string DirectoryPath);

public static class UpdateService
{
    private const string ManifestUrl = "https://downloads.example/updates/windows.json";

    public static async Task<StagedUpdate?> CheckAndStageAsync(CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var manifestJson = await http.GetStringAsync(ManifestUrl, cancellationToken);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, JsonDefaults.Options) ?? throw new InvalidOperationException("Güncelleme bilgisi okunamadı.");
        if (!Version.TryParse(manifest.Version, out var remoteVersion))
        {
            throw new InvalidOperationException("Güncelleme sürümü geçersiz.");
        }
        // An assembly without a version counts as 1.0.0. Under Version comparison a manifest of
        // 1.2 beats a current 1.1.9, while an equal or older version returns null, meaning no
        // update.
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        if (remoteVersion <= currentVersion)
        {
            return null;
        }

        var isArm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        var url = isArm64 ? manifest.WindowsArm64Url : manifest.WindowsX64Url;
        var expectedHash = isArm64 ? manifest.WindowsArm64Sha256 : manifest.WindowsX64Sha256;
        // Only absolute https links are accepted. The hash must be 64 characters, the hex length
        // of a SHA-256 digest; its characters themselves are not checked here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var downloadUrl) || downloadUrl.Scheme != Uri.UriSchemeHttps || expectedHash.Length != 64)
        {
            throw new InvalidOperationException("Güncelleme paketi güvenli değil.");
        }

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvrakCep", "updates", manifest.Version);
        // Any earlier attempt for the same version is wiped first, so leftover files cannot mix
        // with the new extract.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(root);
        var archive = Path.Combine(root, "update.zip");

        // Both streams are closed before hashing, so the archive is fully written before it is
        // reopened for reading.
        await using (var sourceStream = await http.GetStreamAsync(downloadUrl, cancellationToken))
        await using (var destinationStream = File.Create(archive))
        {
            await sourceStream.CopyToAsync(destinationStream, cancellationToken);
        }

        string actualHash;
        await using (var archiveStream = File.OpenRead(archive))
        {
            actualHash = Convert.ToHexString(await SHA256.HashDataAsync(archiveStream, cancellationToken));
        }
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case in order to
        // accept lowercase manifest hashes.
        if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            Directory.Delete(root, true);
            throw new InvalidOperationException("Güncelleme doğrulanamadı.");
        }

        var stage = Path.Combine(root, "stage");
        ZipFile.ExtractToDirectory(archive, stage, true);
        // If either required file is missing, the downloaded folder is left on disk, unlike the
        // hash-mismatch path above.
        if (!File.Exists(Path.Combine(stage, "EvrakCep.exe")) || !File.Exists(Path.Combine(stage, "appsettings.json")))
        {
            throw new InvalidOperationException("Güncelleme paketi eksik.");
        }
        return new StagedUpdate(manifest.Version, stage);
    }

    public static void RestartIntoStagedUpdate(StagedUpdate update)
    {
        var currentExecutablePath = Environment.ProcessPath ?? throw new InvalidOperationException("Uygulama yolu bulunamadı.");
        // The executable is copied under a unique name and that copy is run, so the installed
        // executable is not the one in use while it is overwritten.
        var temporaryUpdater = Path.Combine(Path.GetTempPath(), $"EvrakCep-Updater-{Guid.NewGuid():N}.exe");
        File.Copy(currentExecutablePath, temporaryUpdater, true);
        Process.Start(new ProcessStartInfo(
            temporaryUpdater,
            $"--apply-update {Environment.ProcessId} \"{update.DirectoryPath}\" \"{Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)}\"")
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetTempPath()
        });
    }

    public static bool TryApplyStagedUpdate(string[] args)
    {
        // Returns false only when the arguments are not an apply-update request. Every request,
        // including one with a bad process id or a failed copy, returns true.
        if (args.Length != 4 || !args[0].Equals("--apply-update", StringComparison.OrdinalIgnoreCase)) return false;
        if (!int.TryParse(args[1], out var processId))
        {
            return true;
        }

        var source = Path.GetFullPath(args[2]);
        var destination = Path.GetFullPath(args[3]);
        try
        {
            try
            {
                // Waits up to 60 seconds for the old process to exit. If that process is already
                // gone, GetProcessById throws and the empty catch lets the copy continue.
                Process.GetProcessById(processId).WaitForExit(60_000);
            }
            catch
            {
            }
            Directory.CreateDirectory(destination);
            // Directories are recreated first so every file copy below has a parent folder. Files
            // overwrite those with the same relative path, and files that exist only in the
            // destination are kept.
            foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
            }
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), true);
            }
            Process.Start(new ProcessStartInfo(Path.Combine(destination, "EvrakCep.exe"), "--updated")
            {
                UseShellExecute = true,
                WorkingDirectory = destination
            });
            // Deletes the per-version folder, which is the parent of stage, and so also removes
            // update.zip. Any failure here is ignored.
            try { Directory.Delete(Path.GetDirectoryName(source)!, true); } catch { }
        }
        catch (Exception ex)
        {
            // Any copy or launch error is written to a fixed file in the temp folder, replacing
            // the previous one.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "EvrakCep-update-error.txt"), ex.ToString()); } catch { }
        }

        return true;
    }
}
