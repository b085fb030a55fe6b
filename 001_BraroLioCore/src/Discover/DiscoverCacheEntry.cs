namespace BraroLio.Core.Discover;

/// <summary>
/// Discover cache entry with the time it was cached.
/// </summary>
public sealed record DiscoverCacheEntry<T>(T Value, DateTimeOffset CachedAtUtc);
