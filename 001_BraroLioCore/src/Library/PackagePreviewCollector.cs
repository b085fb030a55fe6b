/*
 * Collects preview images into buckets keyed by scope, guarding every access with one lock. Scope
 * keys use forward slashes, have leading and trailing slashes trimmed and ignore case, so
 * "Pack\Art" and "/pack/art/" share a bucket. ForScope returns a copy of one bucket.
 */
namespace BraroLio.Core.Library;

/// <summary>
/// 预览图采集：按范围收集素材包里的预览图，线程安全。
/// </summary>
public sealed class PackagePreviewCollector
{
	private readonly object _lock = new();
	private readonly Dictionary<string, List<PackagePreviewImage>> _byScope = new(StringComparer.OrdinalIgnoreCase);

	internal void Add(string scope, IEnumerable<PackagePreviewImage> images)
	{
		lock (_lock)
		{
			var key = Norm(scope);
			if (!_byScope.TryGetValue(key, out var bag))
			{
				_byScope[key] = bag = [];
			}

			bag.AddRange(images);
		}
	}

	public IReadOnlyList<PackagePreviewImage> ForScope(string scope)
	{
		lock (_lock)
		{
			return _byScope.TryGetValue(Norm(scope), out var bag) ? [.. bag] : [];
		}
	}

	public IReadOnlyList<PackagePreviewImage> All()
	{
		lock (_lock)
		{
			return _byScope.Values.SelectMany(c => c).ToList();
		}
	}

	private static string Norm(string c) => c.Replace('\\', '/').Trim('/');
}
