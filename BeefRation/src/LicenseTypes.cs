using System.IO;
using System.Text.Json;

namespace BeefRation;

/// <summary>Where the licence server is; read from license.json shipped beside the program.</summary>
public sealed class LicenseSettings
{
    public string ServerUrl { get; init; } = "";

    public static LicenseSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "license.json");
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<LicenseSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
        if (string.IsNullOrWhiteSpace(settings?.ServerUrl))
        {
            throw new InvalidOperationException("程序目录下的 license.json 没有写许可证服务器地址。");
        }
        // The clients append paths such as "/api/auth/login", so no trailing slash is kept.
        return new LicenseSettings { ServerUrl = settings.ServerUrl.Trim().TrimEnd('/') };
    }
}

/// <summary>NetworkUnavailable: the server could not be reached. SessionEnding: the server refused this account or machine.</summary>
public sealed class LicenseException(string message, bool offline = false, bool authRejected = false) : Exception(message)
{
    public bool NetworkUnavailable { get; } = offline;
    public bool SessionEnding { get; } = authRejected;
}

public sealed record LicenseAccount(string UserName, string Phone, DateTimeOffset RegisteredAt, DateTimeOffset ValidUntil);

public sealed record RemoteVersions(int CatalogRevision, string AppVersion, string AppMinVersion, bool AppMandatory);
