/*
 * Runs CloudStub as a child process for the CloudStub collection: InitializeAsync finds the
 * repository root, starts the already built stub with a temporary downloads folder, and waits
 * until both its ports accept connections, and DisposeAsync kills it. Tests run one at a time,
 * which the shared stub and the process-wide XDG_DATA_HOME set by TestFolders rely on.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrinoTra.Windows.Tests;

[CollectionDefinition("CloudStub")]
public sealed class CloudStubCollection : ICollectionFixture<CloudStubFixture>;

// Starts stubs/CloudStub (the cloud and the download host) for the tests that need it.
public sealed class CloudStubFixture : IAsyncLifetime
{
    private Process? _stub;

    public string DownloadsFolder { get; } = Directory.CreateTempSubdirectory("evrakcep-downloads-").FullName;

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;

        while (!Directory.Exists(Path.Combine(root, "stubs", "CloudStub")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        // Running with --no-build in the test assembly's own build configuration starts the stub
        // binaries built alongside it.
        var configuration = typeof(CloudStubFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        _stub = Process.Start("dotnet", ["run", "--no-build", "-c", configuration, "--project", Path.Combine(root, "stubs", "CloudStub"), "--", "--downloads", DownloadsFolder]);

        foreach (var (host, port) in new[] { ("localhost", 54321), ("downloads.example", 443) })
        {
            // Polls every 100 ms; after 600 failed attempts, about a minute, or once the stub has
            // exited, the SocketException propagates and setup fails.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(host, port);
                    break;
                }
                catch (SocketException) when (attempt < 600 && !_stub.HasExited)
                {
                    await Task.Delay(100);
                }
            }
        }
    }

    public Task DisposeAsync()
    {
        // dotnet run starts the stub as a child process, so the whole tree is killed.
        _stub?.Kill(entireProcessTree: true);
        return Task.CompletedTask;
    }
}

internal static class TestFolders
{
    // Points LocalApplicationData (XDG_DATA_HOME here) at a new folder, apart from the user's.
    public static string NewLocalApplicationData()
    {
        var folder = Directory.CreateTempSubdirectory("evrakcep-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }
}
