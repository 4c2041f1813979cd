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

internal static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
