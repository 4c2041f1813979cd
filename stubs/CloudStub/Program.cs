// Stand-in for EvrakCep's Supabase project and for its update download host, so that the program and its
// tests run without them; it is not Supabase. In memory: anonymous sign-up and token refresh, the
// create-pairing function, REST tables (GET with column=eq.value filters, POST, PATCH) and storage objects.
// It serves https://localhost:54321 and, given `--downloads <folder>`, that folder's files on
// https://downloads.example (port 443), with a self-signed certificate kept trusted in the user's store.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

const string AnonKey = "evrakcep-local-anon-key";
var accessTokens = new Dictionary<string, string>();
var refreshTokens = new Dictionary<string, string>();
var tables = new Dictionary<string, List<JsonObject>>();
var objects = new Dictionary<string, (byte[] Data, string ContentType)>();
var gate = new object();

var builder = WebApplication.CreateBuilder(args);
var downloads = builder.Configuration["downloads"];
var certificate = TrustedCertificate();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(54321, listen => listen.UseHttps(certificate));

    if (downloads is not null)
    {
        kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
    }
});

var app = builder.Build();

if (downloads is not null)
{
    app.MapWhen(
        context => context.Request.Host.Host == "downloads.example",
        files => files.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(downloads)), ServeUnknownFileTypes = true }));
}

app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    string? userId = null;

    lock (gate)
    {
        if (authorization.StartsWith("Bearer "))
        {
            accessTokens.TryGetValue(authorization["Bearer ".Length..], out userId);
        }
    }

    if (context.Request.Headers["apikey"] != AnonKey || (userId is null && !context.Request.Path.StartsWithSegments("/auth")))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    context.Items["user"] = userId;
    await next();
});

app.MapPost("/auth/v1/signup", () => SignIn(Guid.NewGuid().ToString()));

app.MapPost("/auth/v1/token", (JsonObject body) =>
{
    lock (gate)
    {
        if (!refreshTokens.Remove((string?)body["refresh_token"] ?? "", out var userId))
        {
            return Results.BadRequest(new { error = "invalid_grant" });
        }

        foreach (var token in accessTokens.Where(pair => pair.Value == userId).Select(pair => pair.Key).ToList())
        {
            accessTokens.Remove(token);
        }

        return SignIn(userId);
    }
});

app.MapPost("/functions/v1/create-pairing", (HttpContext context, JsonObject body) =>
{
    var userId = (string)context.Items["user"]!;

    lock (gate)
    {
        var computer = Rows("computers").Find(row => (string?)row["user_id"] == userId);

        if (computer is null)
        {
            computer = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["user_id"] = userId };
            Rows("computers").Add(computer);
        }

        computer["name"] = (string?)body["computerName"] ?? "";
        var computerId = (string)computer["id"]!;
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToString("O");
        Rows("pairing_codes").Add(new JsonObject { ["computer_id"] = computerId, ["code"] = code, ["expires_at"] = expiresAt });

        return Results.Json(new
        {
            computerId,
            computerName = (string)computer["name"]!,
            code,
            expiresAt,
            qrText = $"evrakcep://pair?computerId={computerId}&code={code}"
        });
    }
});

app.MapGet("/rest/v1/{table}", (string table, HttpRequest request) =>
{
    lock (gate)
    {
        // Only eq. filters are applied and other query parameters are ignored, whereas PostgREST
        // also applies operators such as neq. or gt.
        return Results.Json(Rows(table).Where(row => Matches(row, request.Query)).Select(row => row.DeepClone()).ToList());
    }
});

app.MapPost("/rest/v1/{table}", (string table, JsonNode body) =>
{
    var rows = (body is JsonArray array ? array.ToList() : [body]).Select(row => row!.DeepClone().AsObject()).ToList();

    lock (gate)
    {
        foreach (var row in rows)
        {
            row["id"] ??= Guid.NewGuid().ToString();
            row["created_at"] ??= DateTimeOffset.UtcNow.ToString("O");
            Rows(table).Add(row);
        }

        // Inserted rows always come back with 201, whereas PostgREST returns them only when the
        // request asks with a Prefer: return=representation header.
        return Results.Json(rows.Select(row => row.DeepClone()).ToList(), statusCode: StatusCodes.Status201Created);
    }
});

app.MapPatch("/rest/v1/{table}", (string table, HttpRequest request, JsonObject body) =>
{
    lock (gate)
    {
        foreach (var row in Rows(table).Where(row => Matches(row, request.Query)))
        {
            foreach (var (column, value) in body)
            {
                row[column] = value?.DeepClone();
            }
        }
    }

    return Results.NoContent();
});

app.MapGet("/storage/v1/object/{**path}", (string path) =>
{
    lock (gate)
    {
        return objects.TryGetValue(path, out var stored) ? Results.Bytes(stored.Data, stored.ContentType) : Results.NotFound();
    }
});

app.MapMethods("/storage/v1/object/{**path}", ["POST", "PUT"], async (string path, HttpRequest request) =>
{
    using var data = new MemoryStream();
    await request.Body.CopyToAsync(data);

    lock (gate)
    {
        // An existing object is overwritten on POST as well as PUT, whereas Supabase Storage
        // refuses to overwrite on upload unless upsert is requested.
        objects[path] = (data.ToArray(), request.ContentType ?? "application/octet-stream");
    }

    return Results.Json(new { Key = path });
});

app.Run();

IResult SignIn(string userId)
{
    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    lock (gate)
    {
        accessTokens[accessToken] = userId;
        refreshTokens[refreshToken] = userId;
    }

    // expires_in is fixed at 3600, but this stub never expires an access token and drops one only
    // when its user refreshes, unlike Supabase Auth, whose access tokens are JWTs that lapse.
    return Results.Json(new
    {
        access_token = accessToken,
        refresh_token = refreshToken,
        token_type = "bearer",
        expires_in = 3600,
        user = new { id = userId }
    });
}

List<JsonObject> Rows(string table)
{
    if (!tables.TryGetValue(table, out var rows))
    {
        // An unknown table name silently becomes an empty table, where PostgREST answers with an
        // error.
        tables[table] = rows = [];
    }

    return rows;
}

static bool Matches(JsonObject row, IQueryCollection query) => query
    .Where(parameter => parameter.Value.ToString().StartsWith("eq."))
    .All(parameter => row[parameter.Key]?.ToString() == parameter.Value.ToString()["eq.".Length..]);

static X509Certificate2 TrustedCertificate()
{
    const string subject = "CN=EvrakCep CloudStub";
    using var personal = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    personal.Open(OpenFlags.ReadWrite);
    var certificate = personal.Certificates
        .Find(X509FindType.FindBySubjectDistinguishedName, subject, validOnly: false)
        .FirstOrDefault(candidate => candidate.HasPrivateKey && candidate.NotAfter > DateTime.Now.AddDays(1));

    if (certificate is null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName("downloads.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], critical: false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
        personal.Add(certificate);
    }

    using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
    root.Open(OpenFlags.ReadWrite);
    root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
    return certificate;
}
