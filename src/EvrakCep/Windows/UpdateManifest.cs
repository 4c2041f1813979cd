/*
 * Holds an update's version and, for x64 and ARM64 Windows builds, a download URL and SHA-256
 * string.
 */
namespace BrinoTra.Windows;

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string WindowsX64Url { get; set; } = "";
    public string WindowsX64Sha256 { get; set; } = "";
    public string WindowsArm64Url { get; set; } = "";
    public string WindowsArm64Sha256 { get; set; } = "";
}
