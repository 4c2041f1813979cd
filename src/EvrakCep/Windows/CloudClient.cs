/*
 * Talks to the cloud backend over one HttpClient, with the address and key read from
 * appsettings.json in the application's base directory. Every data call goes through SendAsync,
 * which first gets a session from GetSessionAsync and attaches its access token. Results are
 * parsed by ReadAsync with the shared JsonDefaults options. Sessions are persisted through
 * SettingsStore so a restart can reuse them; one that is about to expire is refreshed, and a
 * missing or unrefreshable one is replaced through sign-up. A download writes one pending transfer
 * into the target folder under a free name, then marks it downloaded on the server.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoTra.Windows;

public sealed class CloudConfiguration
{
    public string SupabaseUrl { get; set; } = "";
    public string SupabaseAnonKey { get; set; } = "";

    public static CloudConfiguration Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("Bulut bağlantı dosyası bulunamadı.");
        }

        var configuration = JsonSerializer.Deserialize<CloudConfiguration>(File.ReadAllText(path), JsonDefaults.Options)
            ?? throw new InvalidOperationException("Bulut bağlantı dosyası okunamadı.");

        configuration.SupabaseUrl = configuration.SupabaseUrl.Trim().TrimEnd('/');
        configuration.SupabaseAnonKey = configuration.SupabaseAnonKey.Trim();

        if (!Uri.TryCreate(configuration.SupabaseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Bulut bağlantı adresi geçerli değil.");
        }

        if (string.IsNullOrWhiteSpace(configuration.SupabaseAnonKey))
        {
            throw new InvalidOperationException("Bulut bağlantı anahtarı eksik.");
        }

        return configuration;
    }
}

public sealed class CloudClient : IDisposable
{
    private readonly SettingsStore _settingsStore;
    private readonly HttpClient _http;
    private CloudSession? _session;

    public CloudClient(CloudConfiguration configuration, SettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
        // The trailing slash makes relative paths such as "rest/v1/..." append to the base address
        // instead of replacing its last segment. The key header goes on every request, including
        // auth calls that carry no bearer token.
        _http = new HttpClient { BaseAddress = new Uri(configuration.SupabaseUrl + "/") };
        _http.DefaultRequestHeaders.Add("apikey", configuration.SupabaseAnonKey);
    }

    public async Task<PairingResponse> CreatePairingAsync(string computerName, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, "functions/v1/create-pairing", new { computerName }, cancellationToken);
        return await ReadAsync<PairingResponse>(response, cancellationToken);
    }

    public async Task<int> GetPairedDeviceCountAsync(string computerId, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            HttpMethod.Get,
            $"rest/v1/paired_devices?select=mobile_user_id,paired_at&computer_id=eq.{Uri.EscapeDataString(computerId)}",
            null,
            cancellationToken);
        return (await ReadAsync<List<PairedDevice>>(response, cancellationToken)).Count;
    }

    public async Task<List<TransferItem>> GetPendingAsync(string computerId, CancellationToken cancellationToken)
    {
        // Oldest pending transfers for this computer come first, so downloads run in creation
        // order.
        using var response = await SendAsync(
            HttpMethod.Get,
            $"rest/v1/transfers?select=id,storage_path,original_filename,mime_type&computer_id=eq.{Uri.EscapeDataString(computerId)}&status=eq.pending&order=created_at.asc",
            null,
            cancellationToken);
        return await ReadAsync<List<TransferItem>>(response, cancellationToken);
    }

    public async Task DownloadAsync(TransferItem item, string targetFolder, CancellationToken cancellationToken)
    {
        using (var response = await SendAsync(HttpMethod.Get, "storage/v1/object/transfers/" + item.StoragePath, null, cancellationToken))
        {
            // Path.GetFileName drops any directory part of the sender's file name, so the file
            // lands directly in the target folder.
            var path = FreePath(targetFolder, Path.GetFileName(item.OriginalFilename));
            // CreateNew throws instead of overwriting if another file appears at the chosen path
            // after FreePath checked it.
            var file = new FileStream(path, FileMode.CreateNew);

            try
            {
                await using (file)
                {
                    await response.Content.CopyToAsync(file, cancellationToken);
                }
            }
            catch
            {
                // The partial file is removed before rethrowing, so a failed or cancelled copy
                // leaves nothing behind, and the status update below is never reached.
                File.Delete(path);
                throw;
            }
        }

        // The status update runs only after the file is fully written and the download response is
        // disposed.
        using var _ = await SendAsync(
            HttpMethod.Patch,
            $"rest/v1/transfers?id=eq.{Uri.EscapeDataString(item.Id)}",
            new { status = "downloaded" },
            cancellationToken);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Tries the plain name first, then inserts an increasing number before the extension: if
    /// "fatura.pdf" and "fatura (2).pdf" exist, the result is "fatura (3).pdf".
    /// </summary>
    private static string FreePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);

        for (var number = 2; File.Exists(path); number++)
        {
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)} ({number}){Path.GetExtension(fileName)}");
        }

        return path;
    }

    /// <summary>
    /// The returned response is owned by the caller, which disposes it; non-success statuses are
    /// turned into exceptions here.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var session = await GetSessionAsync(cancellationToken);
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new("Bearer", session.AccessToken);

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonDefaults.Options);
        }

        return EnsureSuccess(await _http.SendAsync(request, cancellationToken));
    }

    /// <summary>
    /// A session counts as expired from one minute before ExpiresAt, e.g. expires_in 3600 triggers
    /// a refresh on the first request after 59 minutes. A rejected refresh deletes the stored
    /// session. A sign-up request with an empty JSON body then supplies a new one, and a rejected
    /// sign-up throws.
    /// </summary>
    private async Task<CloudSession> GetSessionAsync(CancellationToken cancellationToken)
    {
        _session ??= _settingsStore.LoadSession();

        if (_session is not null && _session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            // Auth calls use _http directly rather than SendAsync, which would recurse into
            // GetSessionAsync.
            using var refreshed = await _http.PostAsJsonAsync(
                "auth/v1/token?grant_type=refresh_token",
                new { refresh_token = _session.RefreshToken },
                JsonDefaults.Options,
                cancellationToken);
            _session = refreshed.IsSuccessStatusCode ? await SaveSessionAsync(refreshed, cancellationToken) : null;

            if (_session is null)
            {
                _settingsStore.DeleteSession();
            }
        }

        if (_session is null)
        {
            using var signedUp = await _http.PostAsJsonAsync("auth/v1/signup", new { }, JsonDefaults.Options, cancellationToken);
            _session = await SaveSessionAsync(EnsureSuccess(signedUp), cancellationToken);
        }

        return _session;
    }

    /// <summary>
    /// ExpiresAt is computed from the local clock when the reply arrives. The session is saved
    /// before returning so the next start can reuse it; UserId is empty when the reply has no user
    /// object.
    /// </summary>
    private async Task<CloudSession> SaveSessionAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var auth = await ReadAsync<AuthResponse>(response, cancellationToken);
        var session = new CloudSession
        {
            AccessToken = auth.AccessToken,
            RefreshToken = auth.RefreshToken,
            UserId = auth.User?.Id ?? "",
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(auth.ExpiresIn)
        };
        _settingsStore.SaveSession(session);
        return session;
    }

    /// <summary>
    /// The response is disposed before throwing because the caller never receives it to dispose
    /// itself.
    /// </summary>
    private static HttpResponseMessage EnsureSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new InvalidOperationException($"Bulut sunucusu isteği reddetti (HTTP {(int)response.StatusCode}).");
        }

        return response;
    }

    /// <summary>
    /// A body that deserializes to null, such as the JSON literal null, becomes an exception rather
    /// than a null result.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        => await response.Content.ReadFromJsonAsync<T>(JsonDefaults.Options, cancellationToken)
            ?? throw new InvalidOperationException("Bulut sunucusunun yanıtı okunamadı.");
}

public sealed class CloudSession
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string UserId { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
}

internal sealed class AuthResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    public AuthUser? User { get; set; }
}

internal sealed class AuthUser
{
    public string Id { get; set; } = "";
}

/// <summary>
/// These fields have no JsonPropertyName and bind through case-insensitive matching; ExpiresAt is
/// kept as raw text.
/// </summary>
public sealed class PairingResponse
{
    public string ComputerId { get; set; } = "";

    public string ComputerName { get; set; } = "";

    public string Code { get; set; } = "";

    public string ExpiresAt { get; set; } = "";

    public string QrText { get; set; } = "";
}

public sealed class TransferItem
{
    public string Id { get; set; } = "";

    [JsonPropertyName("storage_path")]
    public string StoragePath { get; set; } = "";

    [JsonPropertyName("original_filename")]
    public string OriginalFilename { get; set; } = "";

    [JsonPropertyName("mime_type")]
    public string MimeType { get; set; } = "";
}

public sealed class PairedDevice
{
    [JsonPropertyName("mobile_user_id")]
    public string MobileUserId { get; set; } = "";

    [JsonPropertyName("paired_at")]
    public string PairedAt { get; set; } = "";
}

/// <summary>
/// Shared by request bodies, responses and the settings and session files: camelCase names when
/// writing, case-insensitive matching when reading, indented output.
/// </summary>
internal static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
