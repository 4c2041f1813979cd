/*
 * Keeps the app's local state in a per-user folder under local application data. Settings are
 * stored as plain JSON, and the cloud session is encrypted with Windows DPAPI for the current user
 * plus fixed extra entropy. On construction it copies files from the first existing older folder
 * if the current one does not exist yet. Reads never throw: a missing, unreadable or undecryptable
 * file yields defaults or null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrinoTra.Windows;

public sealed class SettingsStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrinoTra.Windows.v1");
    private readonly string _directory;
    private readonly string _settingsPath;
    private readonly string _sessionPath;

    public SettingsStore()
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _directory = Path.Combine(localApplicationData, "EvrakCep");
        // Runs after _directory is assigned, since migration checks and fills that folder.
        MigrateLegacySettings(
            Path.Combine(localApplicationData, "GiderCep"),
            Path.Combine(localApplicationData, "BrinoTra"));
        _settingsPath = Path.Combine(_directory, "settings.json");
        _sessionPath = Path.Combine(_directory, "cloud-session.bin");
    }

    private void MigrateLegacySettings(params string[] legacyDirectories)
    {
        try
        {
            // Migration happens at most once; once the folder exists, older folders are never
            // consulted again.
            if (Directory.Exists(_directory))
            {
                return;
            }

            foreach (var legacyDirectory in legacyDirectories)
            {
                if (!Directory.Exists(legacyDirectory))
                {
                    continue;
                }

                Directory.CreateDirectory(_directory);

                foreach (var fileName in new[] { "settings.json", "cloud-session.bin" })
                {
                    var source = Path.Combine(legacyDirectory, fileName);

                    if (File.Exists(source))
                    {
                        File.Copy(source, Path.Combine(_directory, fileName), overwrite: false);
                    }
                }

                // Only the first existing legacy folder, in argument order, is copied from.
                break;
            }
        }
        catch
        {
        }
    }

    public AppSettings LoadSettings()
    {
        try
        {
            return File.Exists(_settingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonDefaults.Options) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    public void SaveSettings(AppSettings settings)
    {
        Directory.CreateDirectory(_directory);
        // Writing to a temporary file and then moving it over settings.json avoids leaving a
        // half-written settings file if writing fails.
        var temporaryPath = _settingsPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonDefaults.Options));
        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }

    public CloudSession? LoadSession()
    {
        try
        {
            if (!File.Exists(_sessionPath))
            {
                return null;
            }

            var protectedData = File.ReadAllBytes(_sessionPath);
            // Bytes protected under another Windows user, or altered bytes, fail to decrypt and
            // land in the catch. The null returned there makes CloudClient obtain a new session.
            var decrypted = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<CloudSession>(decrypted, JsonDefaults.Options);
        }
        catch
        {
            return null;
        }
    }

    public void SaveSession(CloudSession session)
    {
        Directory.CreateDirectory(_directory);
        var plainData = JsonSerializer.SerializeToUtf8Bytes(session, JsonDefaults.Options);
        var protectedData = ProtectedData.Protect(plainData, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_sessionPath, protectedData);
    }

    public void DeleteSession()
    {
        try { File.Delete(_sessionPath); } catch { }
    }
}
