/*
 * Keeps the Discover page's offline copies on disk: each cache key maps to one JSON file under
 * RootDirectory holding the value and its cache time, and each image URL maps to a hashed file
 * under images. Keys are folded into file-name characters by SafeKey. Both the single-key paths
 * and the ReadAll prefix search go through it, so they find the same files. Read failures come
 * back as null or empty, and IO and access failures on write are dropped.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraroLio.Core.Data;
using BraroLio.Core.IO;

namespace BraroLio.Core.Discover;

/// <summary>
/// 发现页离线缓存：每个键一个 JSON 文件（内容 + 缓存时间），图片按 URL 的哈希保存在 images 下。
/// 缓存只是加速与离线兜底，读写失败一律当作没有缓存。
/// </summary>
public sealed class DiscoverCacheStore
{
    /// <summary>
    /// Only these extensions are kept from a URL's path; any other extension, or none, is stored as
    /// .img.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp"];
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public DiscoverCacheStore()
        : this(Path.Combine(AppDataPaths.Root, "Cache", "Discover"))
    {
    }

    public DiscoverCacheStore(string rootDirectory)
    {
        RootDirectory = rootDirectory;
    }

    public string RootDirectory { get; }

    public string ImagesDirectory => Path.Combine(RootDirectory, "images");

    public DiscoverCacheEntry<T>? Read<T>(string key)
    {
        return ReadFile<T>(PathForKey(key));
    }

    /// <summary>Every entry whose key starts with the prefix.</summary>
    public IEnumerable<DiscoverCacheEntry<T>> ReadAll<T>(string keyPrefix)
    {
        if (!Directory.Exists(RootDirectory))
        {
            yield break;
        }

        // The prefix goes through SafeKey like every key, so a prefix such as list- matches the
        // files PathForKey wrote for keys starting with it.
        foreach (var path in Directory.EnumerateFiles(RootDirectory, SafeKey(keyPrefix) + "*.json"))
        {
            if (ReadFile<T>(path) is { } entry)
            {
                yield return entry;
            }
        }
    }

    public void Write<T>(string key, T value, DateTimeOffset cachedAtUtc)
    {
        // IO and access errors are swallowed, so a cache that cannot be written stays as it was.
        try
        {
            AtomicFileWriter.WriteAllText(PathForKey(key), JsonSerializer.Serialize(new DiscoverCacheEntry<T>(value, cachedAtUtc), JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Where the image of this URL is kept, whether it is there yet or not.</summary>
    public string GetImagePath(string url)
    {
        var trimmed = url.Trim();
        // First 32 hex characters (16 bytes) of the SHA-256 of the trimmed URL, lower-cased, so
        // URLs that differ only in surrounding spaces share one file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(trimmed)))[..32].ToLowerInvariant();
        // The extension comes from the URL's path only: a path ending in /Cover.JPG followed by a
        // query string gives .jpg, and a relative URL gives none.
        var extension = Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            ? Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()
            : string.Empty;
        if (!ImageExtensions.Contains(extension))
        {
            extension = ".img";
        }

        return Path.Combine(ImagesDirectory, hash + extension);
    }

    /// <summary>The local copy of the image, or an empty string when there is none.</summary>
    public string TryGetCachedImagePath(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        var path = GetImagePath(url);
        try
        {
            // A zero-length file counts as missing, so a file left empty is fetched again.
            return File.Exists(path) && new FileInfo(path).Length > 0 ? path : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private string PathForKey(string key) => Path.Combine(RootDirectory, SafeKey(key) + ".json");

    /// <summary>
    /// Lower-cases the key and turns every character except ASCII letters, digits, '-' and '_' into
    /// '_'. For example, Detail|42 becomes detail_42, so keys that differ only in case or in such
    /// characters share one file.
    /// </summary>
    private static string SafeKey(string key)
    {
        var builder = new StringBuilder(key.Length);
        foreach (var c in key.ToLowerInvariant())
        {
            builder.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        }

        return builder.ToString();
    }

    /// <summary>
    /// A missing file, an IO or access error, or malformed JSON all give null.
    /// </summary>
    private static DiscoverCacheEntry<T>? ReadFile<T>(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<DiscoverCacheEntry<T>>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
