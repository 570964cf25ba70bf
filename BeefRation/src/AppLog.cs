using System.IO;

namespace BeefRation;

public static class AppLog
{
    /// <summary>Appends to error.log beside the database; logging must never raise a second error.</summary>
    public static void Write(Exception exception)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeefRation");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "error.log"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
