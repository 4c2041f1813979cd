/*
 * Appends a timestamped title and the exception's full text, then a blank line, to diagnostics.log
 * in an EvrakCep folder under LocalApplicationData, creating the folder first. Any failure while
 * logging is swallowed, so a call never throws.
 */
namespace BrinoTra.Windows;

public static class DiagnosticsLog
{
    public static void Write(string title, Exception exception)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvrakCep");
            Directory.CreateDirectory(directory);
            File.AppendAllText(
                Path.Combine(directory, "diagnostics.log"),
                $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {title}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
