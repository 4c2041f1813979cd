/*
 * Checks that CloudConfiguration.Load reads the appsettings.json beside the test binaries, and
 * that an http URL or a blank anon key is refused with its own message.
 */
namespace BrinoTra.Windows.Tests;

public sealed class CloudConfigurationTests
{
    [Fact]
    public void ShippedFileLoads()
    {
        var configuration = CloudConfiguration.Load();

        Assert.Equal("https://localhost:54321", configuration.SupabaseUrl);
        Assert.NotEmpty(configuration.SupabaseAnonKey);
    }

    [Theory]
    [InlineData("{ \"supabaseUrl\": \"http://localhost:54321\", \"supabaseAnonKey\": \"anahtar\" }", "Bulut bağlantı adresi geçerli değil.")]
    [InlineData("{ \"supabaseUrl\": \"https://localhost:54321\", \"supabaseAnonKey\": \" \" }", "Bulut bağlantı anahtarı eksik.")]
    public void InvalidFileIsRefused(string json, string message)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var shipped = File.ReadAllText(path);

        try
        {
            File.WriteAllText(path, json);
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(CloudConfiguration.Load).Message);
        }
        finally
        {
            // Restoring the shipped file in finally keeps later tests, which run one at a time,
            // loading the valid settings.
            File.WriteAllText(path, shipped);
        }
    }
}
