using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BeefRation.Core;

/// <summary>
/// A downloaded base library, kept beside the database with the revision and hash it was accepted
/// under. It takes effect on the next start, when AppDatabase.OpenDefault loads it.
/// </summary>
public static class FeedCatalogFile
{
    private const string TableFile = "feed-catalog.csv";
    private const string StateFile = "feed-catalog.json";
    // Set when the class is first used, which AppDatabase.OpenDefault does at start: a revision
    // accepted from then on arrived after this process loaded its library.
    private static readonly DateTime LoadedAt;

    static FeedCatalogFile() => LoadedAt = DateTime.UtcNow;

    public sealed record CatalogState(int Revision, bool PendingRestart);

    private sealed record StoredState(int Revision, string Sha256, DateTime AcceptedAt);

    private static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeefRation");

    public static bool TryAccept(byte[] content, int revision, string sha256, string? folder = null)
    {
        if (revision < 1 || !HashEquals(Sha256(content), sha256)) return false;
        try
        {
            if (FeedLibrary.Parse(Encoding.UTF8.GetString(content)).Count == 0) return false;
        }
        catch (DomainException) { return false; }
        folder ??= DefaultFolder;
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, TableFile), content);
        File.WriteAllText(Path.Combine(folder, StateFile),
            JsonSerializer.Serialize(new StoredState(revision, sha256.ToLowerInvariant(), DateTime.UtcNow)));
        return true;
    }

    /// <summary>
    /// Null when nothing was accepted, or when the stored table no longer matches its hash.
    /// </summary>
    public static IReadOnlyList<BaseIngredient>? TryLoadVerified(string? folder = null)
    {
        var content = ReadVerified(folder ?? DefaultFolder, out _);
        if (content is null) return null;
        try { return FeedLibrary.Parse(Encoding.UTF8.GetString(content)); }
        catch (DomainException) { return null; }
    }

    /// <summary>
    /// The revision of the verified stored table (0 when there is none), and whether it was
    /// accepted after this process loaded its library.
    /// </summary>
    public static CatalogState ReadState(string? folder)
    {
        return ReadVerified(folder ?? DefaultFolder, out var state) is null || state is null
            ? new CatalogState(0, false)
            : new CatalogState(state.Revision, state.AcceptedAt >= LoadedAt);
    }

    public static string Sha256(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));

    public static bool HashEquals(string? left, string? right) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes((left ?? "").ToLowerInvariant()),
            Encoding.ASCII.GetBytes((right ?? "").ToLowerInvariant()));

    private static byte[]? ReadVerified(string folder, out StoredState? state)
    {
        state = null;
        try
        {
            state = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(Path.Combine(folder, StateFile)));
            var content = File.ReadAllBytes(Path.Combine(folder, TableFile));
            return state is not null && HashEquals(Sha256(content), state.Sha256) ? content : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
