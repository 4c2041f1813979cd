/*
 * Exercises CloudClient against the running CloudStub: pairing and counting paired phones,
 * downloading pending transfers into a folder, keeping and refreshing the saved session, and
 * reporting a refused anon key. Each test first points LocalApplicationData at a new folder, so
 * SettingsStore starts with no session or settings. The phone's side is played by a plain
 * HttpClient signed up as a separate anonymous user. Tests that build a second CloudClient over
 * the same SettingsStore rely on that client reading the saved session, so a restart or an edited
 * session decides which stub user the next call acts as.
 */
using System.Net.Http.Json;

namespace BrinoTra.Windows.Tests;

/// <summary>
/// Shares CloudStubFixture with the update tests, so one stub process serves both classes.
/// </summary>
[Collection("CloudStub")]
public sealed class CloudClientTests
{
    [Fact]
    public async Task PairingGivesACodeAndCountsThePairedPhone()
    {
        TestFolders.NewLocalApplicationData();
        using var cloud = new CloudClient(CloudConfiguration.Load(), new SettingsStore());

        // The stub answers with a zero-padded six-digit code, which the regex checks.
        var pairing = await cloud.CreatePairingAsync("Gider", default);
        Assert.Matches("^[0-9]{6}$", pairing.Code);
        Assert.NotEmpty(pairing.QrText);
        Assert.Equal(0, await cloud.GetPairedDeviceCountAsync(pairing.ComputerId, default));

        using var phone = await PhoneAsync();
        (await phone.PostAsJsonAsync("rest/v1/paired_devices", new { computer_id = pairing.ComputerId, mobile_user_id = "telefon" })).EnsureSuccessStatusCode();

        // The phone's row, written under a different user than the computer's, is what the count
        // now reads back.
        Assert.Equal(1, await cloud.GetPairedDeviceCountAsync(pairing.ComputerId, default));
    }

    [Fact]
    public async Task SyncDownloadsPendingDocumentsWithoutOverwriting()
    {
        TestFolders.NewLocalApplicationData();
        var folder = Directory.CreateTempSubdirectory("evrakcep-target-").FullName;
        using var cloud = new CloudClient(CloudConfiguration.Load(), new SettingsStore());
        var computerId = (await cloud.CreatePairingAsync("Gider", default)).ComputerId;
        using var phone = await PhoneAsync();

        // Both transfers carry the same original filename, fatura.pdf, so the second download has
        // to avoid overwriting the first.
        foreach (var (path, content) in new[] { ($"{computerId}/1.pdf", "ilk"), ($"{computerId}/2.pdf", "ikinci") })
        {
            (await phone.PostAsync("storage/v1/object/transfers/" + path, new StringContent(content))).EnsureSuccessStatusCode();
            (await phone.PostAsJsonAsync("rest/v1/transfers", new
            {
                computer_id = computerId,
                storage_path = path,
                original_filename = "fatura.pdf",
                mime_type = "application/pdf",
                status = "pending"
            })).EnsureSuccessStatusCode();
        }

        var pending = await cloud.GetPendingAsync(computerId, default);
        Assert.Equal(2, pending.Count);

        // Quitting as the first document arrives leaves it whole or not at all: the quit may come
        // before the file is written (usually) or, when the answer is already there, after it.
        var quitFolder = Directory.CreateTempSubdirectory("evrakcep-target-").FullName;
        using var quit = new CancellationTokenSource();
        var context = SynchronizationContext.Current;
        // Installed only around the call that starts the download, so an await inside it that
        // resumes on the current context posts through QuitBeforeResuming; restoring the old
        // context straight after keeps the test's own awaits off it.
        SynchronizationContext.SetSynchronizationContext(new QuitBeforeResuming(quit));
        var quitting = cloud.DownloadAsync(pending[0], quitFolder, quit.Token);
        SynchronizationContext.SetSynchronizationContext(context);
        // Either outcome passes: no exception if the file was finished before the cancel took
        // hold, or an OperationCanceledException; any other exception fails the test.
        Assert.True(await Record.ExceptionAsync(() => quitting) is null or OperationCanceledException);
        // Any file left in the quit folder must hold the whole text ilk; an empty folder also
        // passes, so only a partial file fails.
        Assert.All(Directory.GetFiles(quitFolder), path => Assert.Equal("ilk", File.ReadAllText(path)));

        foreach (var item in pending)
        {
            await cloud.DownloadAsync(item, folder, default);
        }

        Assert.Equal("ilk", File.ReadAllText(Path.Combine(folder, "fatura.pdf")));
        // The second document with the same name is saved as fatura (2).pdf instead of replacing
        // the first.
        Assert.Equal("ikinci", File.ReadAllText(Path.Combine(folder, "fatura (2).pdf")));
        // Nothing is pending after both downloads, so each DownloadAsync must move its transfer
        // out of the pending status.
        Assert.Empty(await cloud.GetPendingAsync(computerId, default));
    }

    [Fact]
    public async Task RestartKeepsTheComputer()
    {
        TestFolders.NewLocalApplicationData();
        var store = new SettingsStore();
        string computerId;

        using (var cloud = new CloudClient(CloudConfiguration.Load(), store))
        {
            computerId = (await cloud.CreatePairingAsync("Gider", default)).ComputerId;
        }

        using var restarted = new CloudClient(CloudConfiguration.Load(), store);
        // The stub's create-pairing reuses the computer row of the same user, so an equal id shows
        // the restarted client signed in with the saved session instead of signing up again.
        Assert.Equal(computerId, (await restarted.CreatePairingAsync("Gider", default)).ComputerId);
    }

    [Fact]
    public async Task ExpiringSessionIsRefreshedAndARefusedOneReplaced()
    {
        TestFolders.NewLocalApplicationData();
        var store = new SettingsStore();
        using var cloud = new CloudClient(CloudConfiguration.Load(), store);
        var computerId = (await cloud.CreatePairingAsync("Gider", default)).ComputerId;
        var expiring = store.LoadSession()!;
        // An expiry of now makes the next client refresh the session before calling the cloud.
        expiring.ExpiresAt = DateTimeOffset.UtcNow;
        store.SaveSession(expiring);

        using var refreshed = new CloudClient(CloudConfiguration.Load(), store);
        Assert.Equal(computerId, (await refreshed.CreatePairingAsync("Gider", default)).ComputerId);
        // The stub removes a refresh token once it is used and issues a new one, so a changed
        // token shows the refresh happened.
        Assert.NotEqual(expiring.RefreshToken, store.LoadSession()!.RefreshToken);

        // Saving the old session again hands the next client a refresh token the stub already
        // consumed and an access token it dropped; the refresh gets invalid_grant, so only a fresh
        // sign-up, with a new user and so a new computer row, can yield a different id.
        store.SaveSession(expiring);
        using var signedUpAnew = new CloudClient(CloudConfiguration.Load(), store);
        Assert.NotEqual(computerId, (await signedUpAnew.CreatePairingAsync("Gider", default)).ComputerId);
    }

    [Fact]
    public async Task RefusedAnonKeyIsReported()
    {
        TestFolders.NewLocalApplicationData();
        var configuration = CloudConfiguration.Load();
        // With any key but the stub's anon key, every request, sign-up included, answers 401.
        configuration.SupabaseAnonKey = "yanlis-anahtar";
        using var cloud = new CloudClient(configuration, new SettingsStore());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.CreatePairingAsync("Gider", default));

        Assert.Equal("Bulut sunucusu isteği reddetti (HTTP 401).", error.Message);
    }

    // As in the app's window, the user's quit is handled before the download resumes on the answer.
    private sealed class QuitBeforeResuming(CancellationTokenSource quit) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
            // Cancelling before queueing means the continuation always finds the token already
            // cancelled.
            quit.Cancel();
            base.Post(callback, state);
        }
    }

    // The phone's side: its own anonymous user, with the calls the mobile app makes.
    private static async Task<HttpClient> PhoneAsync()
    {
        var configuration = CloudConfiguration.Load();
        // The trailing slash keeps relative paths such as auth/v1/signup under the configured URL
        // instead of replacing its last segment.
        var phone = new HttpClient { BaseAddress = new Uri(configuration.SupabaseUrl + "/") };
        phone.DefaultRequestHeaders.Add("apikey", configuration.SupabaseAnonKey);
        using var signup = await phone.PostAsJsonAsync("auth/v1/signup", new { });
        var auth = await signup.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<AuthResponse>(JsonDefaults.Options);
        phone.DefaultRequestHeaders.Authorization = new("Bearer", auth!.AccessToken);
        return phone;
    }
}
