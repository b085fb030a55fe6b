using System.Text.Json;
using BraroLio.Core.Data;
using BraroLio.Core.IO;

namespace BraroLio.Core.Analysis;

/// <summary>
/// Loads the encrypted feature library that the content server hands out, and keeps its sync
/// state. The library is product data: its key and salt do not ship with this source, so
/// <see cref="ActiveAppSecret"/> and <see cref="ActiveSalt"/> are empty, nothing is decrypted, and
/// the sync in RemoteContentService does nothing. Without a library the semantic enhancer and the
/// error doctor catalogue start empty.
/// </summary>
public static class FeatureLibraryLoader
{
    public sealed record FeatureSyncState(DateTimeOffset LastSyncUtc, string? ETag);

    /// <summary>Not shipped with the source.</summary>
    public static string? ActiveAppSecret => null;

    /// <summary>Not shipped with the source.</summary>
    public static string? ActiveSalt => null;

    public static string RemoteCachePath => Path.Combine(AppDataPaths.Root, "Cache", "semantic-features.dat");

    private static string SyncStatePath => Path.Combine(AppDataPaths.Root, "Cache", "semantic-features.sync.json");

    public static bool HasRemoteCache => File.Exists(RemoteCachePath);

    /// <summary>
    /// The cached download when it can be opened; null otherwise.
    /// </summary>
    public static FeatureLibrary? Load()
    {
        var secret = ActiveAppSecret;
        if (string.IsNullOrWhiteSpace(secret) || !HasRemoteCache) return null;
        try
        {
            return LoadFromEncrypted(File.ReadAllBytes(RemoteCachePath), secret);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Opens a downloaded library. No decryption ships with the source, so every payload counts as
    /// one that cannot be opened and null is returned.
    /// </summary>
    public static FeatureLibrary? LoadFromEncrypted(byte[] data, string appSecret)
    {
        return null;
    }

    public static void SaveSyncState(FeatureSyncState state)
    {
        try
        {
            AtomicFileWriter.WriteAllText(SyncStatePath, JsonSerializer.Serialize(state));
        }
        catch
        {
        }
    }

    public static FeatureSyncState? TryReadSyncState()
    {
        try
        {
            return File.Exists(SyncStatePath)
                ? JsonSerializer.Deserialize<FeatureSyncState>(File.ReadAllText(SyncStatePath))
                : null;
        }
        catch
        {
            return null;
        }
    }
}
