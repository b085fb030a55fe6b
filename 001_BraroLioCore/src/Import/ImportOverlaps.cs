/*
 * Turns an import check report into the project paths it would write, then compares several such
 * lists in the order given. For every earlier and later pair, Find counts the writes that land on
 * the same normalised path or the same guid. It indexes the keys of earlier packages and returns
 * one ImportOverlap per overlapping pair, ordered by earlier package and then by later package.
 */
namespace BraroLio.Core.Import;

/// 装进来会把哪些项目路径写一遍。报告不一样,从报告里取出来的方式不一样
public static class ImportOverlaps
{
	/// 每对包之间最多留这么多条样例,否则一对互相覆盖的大包能把结果撑爆
	public const int MaxSamples = 50;
	/// <summary>
	/// Unreal-style reports carry no guid, so their writes can only clash by path. An unrecognised
	/// report type writes nothing.
	/// </summary>
	public static IReadOnlyList<ImportWrite> WritesOf(IImportCheckReport report) => report switch
	{
		// 只有真正要落盘的才算覆盖。Identical 和 MovedIdentical 不落盘,也就不覆盖谁
		ImportCheckReport r => r.Package.Files.Where(c => c.Status is not PackageEntryStatus.Identical and not PackageEntryStatus.MovedIdentical)
				.Select(c => new ImportWrite(c.ProjectPath ?? c.Path, c.Guid, c.Size)).ToList(),
		UeImportCheckReport r => r.Entries.Where(c => c.Status != PackageEntryStatus.Identical)
				.Select(c => new ImportWrite(c.File.TargetPath, null, c.File.Size)).ToList(),
		_ => new List<ImportWrite>()
	};

	/// 一次写入在索引里的键:规范化后的路径,有 guid 的再加一个 guid 键
	static IEnumerable<string> Keys(ImportWrite write)
	{
		// Backslashes become slashes and outer slashes are dropped, so "\Assets\A.png" gives
		// "p:Assets/A.png". Case is ignored by the index comparer.
		yield return "p:" + write.Path.Replace('\\', '/').Trim('/');
		if (!string.IsNullOrEmpty(write.Guid)) yield return "g:" + write.Guid;
	}

	/// 两个文件是不是同一份内容:guid 相同且大小相同即认为内容相同
	static bool SameContent(ImportWrite a, ImportWrite b) => !string.IsNullOrEmpty(a.Guid) && string.Equals(a.Guid, b.Guid, StringComparison.OrdinalIgnoreCase) && a.Size == b.Size;

	/// 两两求交(指定的几个包之间,自己不跟自己比)。报告不建包之间的关系,这里补上。结果里先给先落盘的包,再给后落盘的包
	public static IReadOnlyList<ImportOverlap> Find(IReadOnlyList<IReadOnlyList<ImportWrite>> packages)
	{
		var since = new Dictionary<string, List<(int Pack, ImportWrite Write)>>(StringComparer.OrdinalIgnoreCase);
		// Keyed by (earlier, later); the sorted key order sets the order of the result.
		var builders = new SortedDictionary<(int, int), (int Total, List<string> Samples)>();
		for (var q = 0; q < packages.Count; q++)
		{
			List<(string Key, ImportWrite Write)> own = new();
			foreach (var write in packages[q])
			{
				// Holds each earlier package once, so a write that matches it by both path and
				// guid counts only once.
				var counted = new HashSet<int>();
				foreach (var key in Keys(write))
				{
					own.Add((key, write));
					if (!since.TryGetValue(key, out var hits)) continue;
					foreach (var (pack, other) in hits)
					{
						// 同一个包里的重复不算,内容相同的写入也不算覆盖
						if (pack == q || SameContent(other, write)) continue;
						counted.Add(pack);
					}
				}
				foreach (var pack in counted)
				{
					var key = (pack, q);
					var builder = builders.TryGetValue(key, out var b) ? b : (Total: 0, Samples: new List<string>());
					// Samples stop at MaxSamples, but Total keeps counting every overlapping
					// write.
					if (builder.Samples.Count < MaxSamples) builder.Samples.Add(write.Path);
					builders[key] = (builder.Total + 1, builder.Samples);
				}
			}
			// A package's writes join the index only after the whole package is scanned, so the
			// lookups above see earlier packages only.
			foreach (var (key, write) in own)
			{
				if (!since.TryGetValue(key, out var list)) { list = new List<(int, ImportWrite)>(); since[key] = list; }
				list.Add((q, write));
			}
		}
		return builders.Select(c => new ImportOverlap(c.Key.Item1, c.Key.Item2, c.Value.Total, c.Value.Samples)).ToList();
	}
}
