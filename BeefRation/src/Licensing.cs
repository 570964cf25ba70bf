/*
 * Talks to a licence server over HTTP with JSON: it sends SMS codes, registers, logs in, resets
 * passwords and checks licences, and each request carries a machine fingerprint hashed from the
 * registry MachineGuid. The account a successful call returns can be sealed by LocalLicenseStore
 * into an AES-GCM file whose key comes from that same fingerprint. So a copy opens only where its
 * recorded fingerprint matches the current machine. UpdateClient asks the same server for catalog
 * and installer offers, downloads only under its /releases/ path within a size cap, and checks the
 * SHA-256 hash and the optional RSA signature before accepting the bytes. PrintSheets lays rows
 * out as a table and prints them through the system print dialog.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BeefRation.Core;
using Microsoft.Win32;

namespace BeefRation;

/// <summary>
/// Each public method posts an anonymous object to a path under ServerUrl through SendAsync.
/// Failures reach callers as LicenseException: offline is set when the server could not be reached,
/// and authRejected is set on HTTP 403.
/// </summary>
public sealed class LicenseClient(LicenseSettings settings)
{
    /// <summary>
    /// Static, so every LicenseClient instance shares one connection pool; the 20-second limit
    /// surfaces as TaskCanceledException, which SendAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Web defaults use camelCase and case-insensitive names, so reply fields such as ok or
    /// validUntil bind to the DTO properties below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly LicenseSettings _settings = settings;

    /// <summary>
    /// One reply shape for every endpoint; fields absent from a reply keep their defaults: Ok
    /// false, strings empty, dates null and revision 0.
    /// </summary>
    private sealed class LicenseResponseDto
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Phone { get; set; } = "";
        public DateTimeOffset? RegisteredAt { get; set; }
        public DateTimeOffset? ValidUntil { get; set; }
        public int CatalogRevision { get; set; }
        public string AppVersion { get; set; } = "";
        public string AppMinVersion { get; set; } = "";
        public bool AppMandatory { get; set; }
    }

    /// <summary>
    /// Fingerprint() runs while the body is being built, so an unreadable machine code throws
    /// before any request is sent.
    /// </summary>
    public Task SendCodeAsync(string phone, string purpose)
        => PostAsync("/api/sms/send", new
        {
            phone,
            purpose,
            fingerprint = Fingerprint()
        });

    /// <summary>
    /// machineName travels beside the fingerprint; only the fingerprint is hashed.
    /// </summary>
    public Task<LicenseAccount> RegisterAsync(string userName, string phone, string password, string code)
        => PostAccountAsync("/api/auth/register", new
        {
            userName,
            phone,
            password,
            code,
            fingerprint = Fingerprint(),
            machineName = MachineIdentity.MachineName
        });

    public Task<LicenseAccount> LoginAsync(string phone, string password)
        => PostAccountAsync("/api/auth/login", new
        {
            phone,
            password,
            fingerprint = Fingerprint(),
            machineName = MachineIdentity.MachineName
        });

    public Task ResetPasswordAsync(string phone, string password, string code)
        => PostAsync("/api/auth/reset-password", new
        {
            phone,
            password,
            code,
            fingerprint = Fingerprint()
        });

    /// <summary>
    /// Same account rule as PostAccountAsync, but the same reply also yields the catalog revision
    /// and app version data.
    /// </summary>
    public async Task<(LicenseAccount account, RemoteVersions versions)> CheckAsync(string phone)
    {
        var response = await SendAsync("/api/license/check", new
        {
            phone,
            fingerprint = Fingerprint()
        });
        // A reply with Ok true but no ValidUntil still fails; a missing RegisteredAt falls back to
        // ValidUntil.
        var validUntil = response.ValidUntil ?? throw new LicenseException("服务器没有返回使用期限。");
        var account = new LicenseAccount(
            response.UserName,
            response.Phone,
            response.RegisteredAt ?? validUntil,
            validUntil);
        var versions = new RemoteVersions(
            response.CatalogRevision,
            response.AppVersion ?? "",
            response.AppMinVersion ?? "",
            response.AppMandatory);
        return (account, versions);
    }

    /// <summary>
    /// The reply is discarded; only the exception SendAsync throws on failure matters to callers.
    /// </summary>
    private async Task PostAsync(string path, object body)
    {
        await SendAsync(path, body);
    }

    private async Task<LicenseAccount> PostAccountAsync(string path, object body)
    {
        var response = await SendAsync(path, body);
        var validUntil = response.ValidUntil ?? throw new LicenseException("服务器没有返回使用期限。");
        return new LicenseAccount(response.UserName, response.Phone, response.RegisteredAt ?? validUntil, validUntil);
    }

    /// <summary>
    /// Transport failures become offline errors; otherwise the body is parsed whatever the status,
    /// so the server's own Message can be shown when it rejects a request.
    /// </summary>
    private async Task<LicenseResponseDto> SendAsync(string path, object body)
    {
        HttpResponseMessage response;
        try
        {
            // ServerUrl and path are joined by plain concatenation, and every path starts with a
            // slash, so a trailing slash in the setting would double it.
            response = await Http.PostAsJsonAsync(_settings.ServerUrl + path, body, JsonOptions);
        }
        catch (HttpRequestException)
        {
            throw new LicenseException("无法连接许可证服务器（" + _settings.ServerUrl + "）。", offline: true);
        }
        catch (TaskCanceledException)
        {
            // No cancellation token is passed, so a cancellation here comes from the client's
            // 20-second timeout.
            throw new LicenseException("连接许可证服务器超时。", offline: true);
        }

        using (response)
        {
            LicenseResponseDto? payload = null;
            try
            {
                // An unparseable body leaves payload null, which falls into the generic message
                // below.
                payload = await response.Content.ReadFromJsonAsync<LicenseResponseDto>(JsonOptions);
            }
            catch (JsonException)
            {
                payload = null;
            }

            // Any of the three conditions rejects, so a 200 reply with ok false fails just like an
            // error status.
            if (payload is null || !response.IsSuccessStatusCode || !payload.Ok)
            {
                var message = string.IsNullOrWhiteSpace(payload?.Message) ? "操作没有完成。" : payload.Message;
                throw new LicenseException(message, authRejected: response.StatusCode == HttpStatusCode.Forbidden);
            }

            return payload;
        }
    }

    /// <summary>
    /// Logs the real registry failure and gives the user one fixed message instead.
    /// </summary>
    private static string Fingerprint()
    {
        try
        {
            return MachineIdentity.Fingerprint();
        }
        catch (Exception ex)
        {
            AppLog.Write(ex);
            throw new LicenseException("无法读取这台电脑的机器码。");
        }
    }
}

/// <summary>
/// Serialisable snapshot of a server-confirmed account plus the fingerprint of the machine it was
/// stored on.
/// </summary>
public sealed class LocalLicense
{
    public string UserName { get; set; } = "";
    public string Phone { get; set; } = "";
    public DateTimeOffset RegisteredAt { get; set; }
    public DateTimeOffset ValidUntil { get; set; }
    public string Fingerprint { get; set; } = "";

    /// <summary>
    /// Reads the current machine's fingerprint directly, so an unreadable MachineGuid throws
    /// InvalidOperationException here rather than LicenseException.
    /// </summary>
    public static LocalLicense From(LicenseAccount account) => new()
    {
        UserName = account.UserName ?? "",
        Phone = account.Phone ?? "",
        RegisteredAt = account.RegisteredAt,
        ValidUntil = account.ValidUntil,
        Fingerprint = MachineIdentity.Fingerprint()
    };

    /// <summary>
    /// The fingerprint is dropped; accounts carry only the server fields.
    /// </summary>
    public LicenseAccount ToAccount() => new(UserName, Phone, RegisteredAt, ValidUntil);

    /// 只要本机上的这份授权与最新一次服务器确认的内容一致就不用重写；内容变了才落盘。
    public bool Matches(LocalLicense other) =>
        string.Equals(Phone, other.Phone, StringComparison.Ordinal) &&
        string.Equals(UserName, other.UserName, StringComparison.Ordinal) &&
        string.Equals(Fingerprint, other.Fingerprint, StringComparison.OrdinalIgnoreCase) &&
        UtcSecond(ValidUntil) == UtcSecond(other.ValidUntil) &&
        UtcSecond(RegisteredAt) == UtcSecond(other.RegisteredAt);

    /// <summary>
    /// Truncates to whole UTC seconds, so offsets and sub-second ticks don't matter:
    /// 10:00:00.7+08:00 and 02:00:00.2Z both give the same count.
    /// </summary>
    private static long UtcSecond(DateTimeOffset value) => value.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond;
}

// 本机授权的密封副本：version(1) nonce(12) tag(16) ciphertext，AES-GCM 加密，密钥派生自机器码。
public sealed class LocalLicenseStore(string directory)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// First byte of the file; TryRead rejects any other value.
    /// </summary>
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// One fixed file name inside the given directory.
    /// </summary>
    private readonly string _path = Path.Combine(directory, "license.cache");

    /// <summary>
    /// Keeps the cache beside the database file, falling back to LocalApplicationData\BeefRation
    /// when GetDirectoryName returns null.
    /// </summary>
    public static LocalLicenseStore ForDatabase(AppDatabase database) =>
        new(Path.GetDirectoryName(database.FilePath)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeefRation"));

    /// <summary>
    /// Every failure yields null, so callers can't tell them apart: a missing file, a wrong version
    /// or length, a tag mismatch, bad JSON, a foreign fingerprint or an invalid phone.
    /// </summary>
    public LocalLicense? TryRead()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var file = File.ReadAllBytes(_path);
            // The minimum is 1 + 12 + 16 = 29 bytes; a file of exactly 29 bytes has empty
            // ciphertext.
            if (file.Length < 1 + NonceSize + TagSize || file[0] != Version)
            {
                return null;
            }

            // The key comes from this machine's fingerprint, so a file written under another
            // fingerprint fails tag verification in Decrypt.
            var fingerprint = MachineIdentity.Fingerprint();
            // GCM ciphertext is as long as its plaintext, so the buffer is the file length minus
            // the 29 header bytes.
            var plain = new byte[file.Length - 1 - NonceSize - TagSize];
            using var gcm = new AesGcm(DeriveKey(fingerprint), TagSize);
            // Argument order is nonce, ciphertext, tag, output, matching the offsets Write uses.
            gcm.Decrypt(
                file.AsSpan(1, NonceSize),
                file.AsSpan(1 + NonceSize + TagSize),
                file.AsSpan(1 + NonceSize, TagSize),
                plain);
            var license = JsonSerializer.Deserialize<LocalLicense>(plain, JsonOptions);
            if (license is null)
            {
                return null;
            }
            // 副本被挪到别的机器上时，派生密钥而来的解密本应已经失败；这一步再显式核对一次机器码。
            if (!string.Equals(license.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase) ||
                !PhoneNumber.TryNormalize(license.Phone, out _))
            {
                // Only whether the phone normalises matters; the normalised value is discarded.
                return null;
            }
            return license;
        }
        catch
        {
            // This also catches the tag-mismatch CryptographicException from Decrypt and any
            // registry failure.
            return null;
        }
    }

    /// <summary>
    /// Returns true only when a new file was written. It returns false both when the stored copy
    /// already matches and when any error occurs; errors are logged.
    /// </summary>
    public bool SyncFromServer(LicenseAccount account)
    {
        try
        {
            var wanted = LocalLicense.From(account);
            // TryRead decrypts the current file first, and Matches ignores sub-second drift, so
            // repeated checks with unchanged data don't rewrite the file.
            if (TryRead() is { } existing && existing.Matches(wanted))
            {
                return false;
            }

            Write(wanted);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write(ex);
            return false;
        }
    }

    /// <summary>
    /// The key comes from the licence's own Fingerprint field, not the current machine, so TryRead
    /// later succeeds only if that field equals this machine's fingerprint. Unlike the other
    /// members, this one lets exceptions escape.
    /// </summary>
    public void Write(LocalLicense license)
    {
        var plain = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(license, JsonOptions));
        // A fresh random nonce on every write keeps a nonce from repeating under the same machine
        // key across rewrites.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var gcm = new AesGcm(DeriveKey(license.Fingerprint), TagSize))
        {
            gcm.Encrypt(nonce, plain, cipher, tag);
        }
        // A 200-byte JSON body gives a 229-byte file: version at 0, nonce at 1–12, tag at 13–28,
        // ciphertext at 29–228.
        var file = new byte[1 + NonceSize + TagSize + cipher.Length];
        file[0] = Version;
        Buffer.BlockCopy(nonce, 0, file, 1, NonceSize);
        Buffer.BlockCopy(tag, 0, file, 1 + NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, file, 1 + NonceSize + TagSize, cipher.Length);
        var folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        File.WriteAllBytes(_path, file);
    }

    /// <summary>
    /// Best-effort delete; any error is swallowed, so the file may survive.
    /// </summary>
    public void Invalidate()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
            // 尽力清理。
        }
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, an AES-256 key; the prefix differs from the one in MachineIdentity,
    /// so the key is not the fingerprint itself.
    /// </summary>
    private static byte[] DeriveKey(string fingerprint) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("BeefRation.LocalLicense.v1|" + fingerprint));
}

// 机器码：取自 Windows 安装时生成的 MachineGuid，先读 64 位视图，再读 32 位视图。
public static class MachineIdentity
{
    /// <summary>
    /// The GUID is lowercased before hashing, so differences in letter case give the same result:
    /// 64 lowercase hex characters.
    /// </summary>
    public static string Fingerprint()
    {
        var guid = ReadMachineGuid();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("BeefRation.Machine.v1|" + guid.ToLowerInvariant()));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Tries the 64-bit view first, then the 32-bit view; the value is trimmed, and empty or
    /// non-string values are skipped.
    /// </summary>
    private static string ReadMachineGuid()
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (crypto?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    return guid.Trim();
                }
            }
            catch (System.Security.SecurityException)
            {
            }
        }
        // Both views failed; the Fingerprint wrappers in the two clients turn this into
        // LicenseException.
        throw new InvalidOperationException("无法读取这台电脑的机器码。");
    }

    /// <summary>
    /// Sent only as machineName on register and login.
    /// </summary>
    public static string MachineName => Environment.MachineName;
}

// 更新下载：原料库与程序安装包都先向服务器取下载信息，下载后再校验哈希与签名。
public sealed class UpdateClient(LicenseSettings settings)
{
    // 原料库与安装包可能很大；代理或下载源若回跳明文地址，必须停在这里而不是追下去
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        // Longer than LicenseClient's 20 seconds because this shared client also carries the file
        // downloads.
        Timeout = TimeSpan.FromMinutes(10)
    };

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly LicenseSettings _settings = settings;

    /// <summary>
    /// Sha256 is compared through FeedCatalogFile.HashEquals; Signature may be empty, which
    /// UpdateSignature.Verify accepts.
    /// </summary>
    private sealed class CatalogDto
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public int Revision { get; set; }
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    private sealed class AppDto
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// Steps run in order and each one throws on failure: fetch the offer, download into memory,
    /// check the hash, check the signature, then hand the bytes to FeedCatalogFile.TryAccept.
    /// </summary>
    public async Task DownloadCatalogAsync(string phone)
    {
        var offer = await PostAsync<CatalogDto>("/api/catalog/current", new
        {
            phone,
            fingerprint = Fingerprint()
        });
        // A revision below 1, including the default 0 from a missing field, counts as no catalog.
        if (!offer.Ok || offer.Revision < 1)
        {
            throw new LicenseException(string.IsNullOrWhiteSpace(offer.Message) ? "当前没有可下载的原料库。" : offer.Message);
        }

        // The cap is 8 × 1024 × 1024 = 8,388,608 bytes, held whole in memory.
        var content = await DownloadAsync(offer.Url, 8L * 1024 * 1024, null);
        if (!FeedCatalogFile.HashEquals(FeedCatalogFile.Sha256(content), offer.Sha256))
        {
            throw new LicenseException("原料库校验没有通过。");
        }
        if (!UpdateSignature.Verify(content, offer.Signature))
        {
            throw new LicenseException("原料库签名没有通过。");
        }
        if (!FeedCatalogFile.TryAccept(content, offer.Revision, offer.Sha256))
        {
            throw new LicenseException("原料库内容不能使用。");
        }
    }

    /// <summary>
    /// Returns the path of the verified installer; only verified bytes ever reach that name.
    /// </summary>
    public async Task<string> DownloadAppAsync(string phone, IProgress<double>? progress)
    {
        var offer = await PostAsync<AppDto>("/api/app/latest", new
        {
            phone,
            fingerprint = Fingerprint()
        });
        if (!offer.Ok || string.IsNullOrWhiteSpace(offer.Version))
        {
            throw new LicenseException(string.IsNullOrWhiteSpace(offer.Message) ? "当前没有可下载的安装包。" : offer.Message);
        }

        var updates = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BeefRation",
            "updates");
        Directory.CreateDirectory(updates);
        // Keeps only digits and dots, so "v1.2.3-beta" becomes "1.2.3" and the server's text can't
        // add path separators. "beta" alone becomes empty and falls back to "update".
        var safeVersion = new string(offer.Version.Where(c => char.IsDigit(c) || c == '.').ToArray());
        if (safeVersion.Length == 0)
        {
            safeVersion = "update";
        }
        var destination = Path.Combine(updates, "BeefRation-Setup-" + safeVersion + ".exe");
        var temp = destination + ".download";
        try
        {
            // 安装包先下载到临时文件，校验通过后再改名
            await DownloadToAsync(offer.Url, temp, 800L * 1024 * 1024, progress);
            // The whole file is read back for hashing, up to the 800 MiB cap.
            var content = await File.ReadAllBytesAsync(temp);
            if (!FeedCatalogFile.HashEquals(FeedCatalogFile.Sha256(content), offer.Sha256))
            {
                throw new LicenseException("安装包校验没有通过。");
            }
            if (!UpdateSignature.Verify(content, offer.Signature))
            {
                throw new LicenseException("安装包签名没有通过。");
            }
            // overwrite replaces an earlier installer of the same version.
            File.Move(temp, destination, overwrite: true);
            return destination;
        }
        catch
        {
            // Any failure, verification included, removes the partial file and rethrows the
            // original exception.
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// FileMode.Create truncates a temp file left by an earlier attempt.
    /// </summary>
    private async Task DownloadToAsync(string url, string path, long maxBytes, IProgress<double>? progress)
    {
        await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await CopyDownloadAsync(url, output, maxBytes, progress);
    }

    private async Task<byte[]> DownloadAsync(string url, long maxBytes, IProgress<double>? progress)
    {
        using var output = new MemoryStream();
        await CopyDownloadAsync(url, output, maxBytes, progress);
        return output.ToArray();
    }

    /// <summary>
    /// The prefix check is case-insensitive. With redirects off, a 3xx reply is not followed and
    /// fails the status check below.
    /// </summary>
    private async Task CopyDownloadAsync(string url, Stream output, long maxBytes, IProgress<double>? progress)
    {
        // 只认许可证服务器上的下载地址，避免被篡改的地址把请求带到别处
        if (!url.StartsWith(_settings.ServerUrl + "/releases/", StringComparison.OrdinalIgnoreCase))
        {
            throw new LicenseException("更新文件地址不在许可证服务器上。");
        }

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it, so the size cap
            // applies while reading.
            response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (HttpRequestException)
        {
            // Unlike LicenseClient, no offline flag is set on download failures.
            throw new LicenseException("无法下载更新文件。");
        }
        catch (TaskCanceledException)
        {
            throw new LicenseException("下载更新文件超时。");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseException("更新文件没有下载到。");
            }
            await CopyBodyAsync(response, output, maxBytes, progress);
        }
    }

    /// <summary>
    /// Two size checks: the declared Content-Length up front, then a running count in case the
    /// header is absent or wrong. Without the header, total stays 0 and no progress is reported.
    /// </summary>
    private static async Task CopyBodyAsync(HttpResponseMessage response, Stream output, long maxBytes, IProgress<double>? progress)
    {
        var total = response.Content.Headers.ContentLength ?? 0;
        if (total > maxBytes)
        {
            throw new LicenseException("更新文件太大。");
        }
        await using var input = await response.Content.ReadAsStreamAsync();
        var buffer = new byte[81920];
        long done = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer);
            if (read == 0)
            {
                break;
            }
            done += read;
            // With the 8 MiB cap and full 81,920-byte reads, 102 chunks make 8,355,840 bytes
            // (allowed); the 103rd makes 8,437,760 and throws before it is written.
            if (done > maxBytes)
            {
                throw new LicenseException("更新文件太大。");
            }
            output.Write(buffer, 0, read);
            if (total > 0)
            {
                // Progress is a percentage: 40,960,000 of 81,920,000 bytes reports 50.
                progress?.Report(done * 100.0 / total);
            }
        }
    }

    /// <summary>
    /// Unlike LicenseClient.SendAsync, this does not check Ok; callers do. A 403 is handled before
    /// other error statuses so it can set authRejected.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object body) where T : class
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsJsonAsync(_settings.ServerUrl + path, body, JsonOptions);
        }
        catch (HttpRequestException)
        {
            throw new LicenseException("无法连接许可证服务器（" + _settings.ServerUrl + "）。");
        }
        catch (TaskCanceledException)
        {
            throw new LicenseException("连接许可证服务器超时。");
        }

        using (response)
        {
            T? payload = null;
            try
            {
                payload = await response.Content.ReadFromJsonAsync<T>(JsonOptions);
            }
            catch (JsonException)
            {
                payload = null;
            }

            if (payload is null)
            {
                // A body that can't be parsed gets a message that depends only on the status.
                throw new LicenseException(response.IsSuccessStatusCode ? "服务器没有返回更新信息。" : "操作没有完成。");
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                var forbidden = MessageOf(payload);
                throw new LicenseException(string.IsNullOrWhiteSpace(forbidden) ? "账号已失效，请重新登录。" : forbidden, authRejected: true);
            }
            if (!response.IsSuccessStatusCode)
            {
                var message = MessageOf(payload);
                throw new LicenseException(string.IsNullOrEmpty(message) ? "操作没有完成。" : message);
            }
            return payload;
        }
    }

    /// <summary>
    /// T carries only a class constraint, so Message is read by reflection; a missing or null
    /// property gives "".
    /// </summary>
    private static string MessageOf<T>(T payload) =>
        typeof(T).GetProperty("Message")?.GetValue(payload) as string ?? "";

    /// <summary>
    /// Same wrapper as in LicenseClient: logs the registry failure and throws one fixed
    /// LicenseException.
    /// </summary>
    private static string Fingerprint()
    {
        try
        {
            return MachineIdentity.Fingerprint();
        }
        catch (Exception ex)
        {
            AppLog.Write(ex);
            throw new LicenseException("无法读取这台电脑的机器码。");
        }
    }

    /// <summary>
    /// Only IOException is swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // 临时文件残留不影响已校验的安装包。
        }
    }
}

// 更新文件签名：公钥随程序发布（update-public.xml）。清单里没有签名时只保留 HTTPS 这一层；
// 一旦清单带了签名，就必须验过才算通过。
internal static class UpdateSignature
{
    /// <summary>
    /// Checks in order: an empty signature passes, over 4,096 characters fails, and a missing key
    /// file fails. Otherwise it decodes Base64, loads the XML public key and verifies RSA PKCS#1
    /// v1.5 with SHA-256 over the whole content.
    /// </summary>
    public static bool Verify(byte[] content, string signature)
    {
        var trimmed = (signature ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }
        // The length cap bounds the Base64 decode.
        if (trimmed.Length > 4096)
        {
            return false;
        }
        // The key file is read from the program directory on every call.
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "update-public.xml");
        if (!File.Exists(path))
        {
            return false;
        }
        try
        {
            var raw = Convert.FromBase64String(trimmed);
            using var rsa = RSA.Create();
            rsa.FromXmlString(File.ReadAllText(path));
            return rsa.VerifyData(content, raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or IOException)
        {
            // Format, crypto and IO errors mean failure; other exception types propagate.
            return false;
        }
    }
}

/// <summary>
/// Formats the assembly version as major.minor.build for comparisons with the server's version
/// strings.
/// </summary>
internal static class AppBuild
{
    /// 程序版本：主版本.次版本.构建号。
    public static string Current
    {
        get
        {
            var version = typeof(AppBuild).Assembly.GetName().Version;
            if (version is null)
            {
                return "0.0.0";
            }
            var build = version.Build < 0 ? 0 : version.Build;
            return $"{version.Major}.{version.Minor}.{build}";
        }
    }
}

// 明细表打印：把行数据交给系统打印对话框并直接打印，不经过预览窗口。
public static class PrintSheets
{
    /// <summary>
    /// Returns silently if the dialog is cancelled. Otherwise it builds a FlowDocument sized to the
    /// printable area, with a title, an optional subtitle and a table of one column per header,
    /// then prints it.
    /// </summary>
    public static void Print(string title, string subtitle, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows, bool landscape)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // ShowDialog returns bool?; both null and false mean no printing.
        var show = dialog.ShowDialog();
        if (show != true)
        {
            return;
        }
        if (landscape && dialog.PrintTicket is not null)
        {
            dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
        }

        // Setting ColumnWidth to the page width keeps the FlowDocument in one column instead of
        // splitting it into several.
        var document = new System.Windows.Documents.FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
            FontSize = 11,
            PagePadding = new System.Windows.Thickness(28),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = dialog.PrintableAreaWidth
        };
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(title))
        {
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 4)
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(subtitle))
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });
        }

        var table = new System.Windows.Documents.Table { CellSpacing = 0 };
        // The header count fixes the column count for every row.
        foreach (var _ in headers)
        {
            table.Columns.Add(new System.Windows.Documents.TableColumn());
        }
        var group = new System.Windows.Documents.TableRowGroup();
        table.RowGroups.Add(group);
        var headerRow = new System.Windows.Documents.TableRow
        {
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E2CDB0"))
        };
        foreach (var h in headers)
        {
            headerRow.Cells.Add(Cell(h, new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1F1B16")), true));
        }
        group.Rows.Add(headerRow);
        foreach (var row in rows)
        {
            var line = new System.Windows.Documents.TableRow();
            for (var i = 0; i < headers.Count; i++)
            {
                // Short rows are padded with empty cells and extra cells are dropped: with 3
                // headers, row ["a"] prints "a", "", "".
                line.Cells.Add(Cell(i < row.Count ? row[i] : "", System.Windows.Media.Brushes.Black, false));
            }
            group.Rows.Add(line);
        }
        document.Blocks.Add(table);
        // FlowDocument implements IDocumentPaginatorSource explicitly, hence the cast; the title
        // also names the print job.
        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, title);
    }

    /// <summary>
    /// The header flag only changes the font weight; each caller passes its own colour.
    /// </summary>
    private static System.Windows.Documents.TableCell Cell(string text, System.Windows.Media.Brush foreground, bool header) =>
        new(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text))
        {
            Margin = new System.Windows.Thickness(2)
        })
        {
            Foreground = foreground,
            FontWeight = header ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new System.Windows.Thickness(0.4),
            Padding = new System.Windows.Thickness(4, 2, 4, 2)
        };
}
