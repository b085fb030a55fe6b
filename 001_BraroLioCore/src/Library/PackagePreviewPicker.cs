/*
 * Picks up to maxCount preview images from a package; a maxCount of zero or less yields an empty
 * list. Images are ordered icons first, then captures, then the rest, and within that by Rank and
 * path. The first pass skips byte duplicates and, for non-icon, non-capture images, any file whose
 * variant-stripped base name was already taken. The second pass fills the remaining slots with any
 * image whose bytes differ from everything picked.
 */
using System.Security.Cryptography;
using System.Text;

namespace BraroLio.Core.Library;

/// <summary>从素材包的全部预览图里挑出值得展示的几张。</summary>
public static class PackagePreviewPicker
{
	public static List<PackagePreviewImage> Pick(IEnumerable<PackagePreviewImage> images, int maxCount)
	{
		var ordered = images.OrderBy(c => c.Kind == PackagePreviewKind.PackageIcon ? 0 : c.Kind == PackagePreviewKind.PackageCapture ? 1 : 2).ThenBy(c => c.Rank)
			.ThenBy(c => c.SourcePath, StringComparer.OrdinalIgnoreCase).ToList();

		var picked = new List<PackagePreviewImage>();
		var namesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var hashesSeen = new HashSet<string>(StringComparer.Ordinal);

		// 第一遍：按内容与文件名去重
		foreach (var image in ordered)
		{
			if (picked.Count >= maxCount)
			{
				break;
			}

			var hash = HashOf(image.Data);
			// Because && stops early, a base name is recorded only when the hash is new. Icons and
			// captures skip the name check entirely.
			var unique = !hashesSeen.Contains(hash)
				&& (image.Kind is PackagePreviewKind.PackageCapture or PackagePreviewKind.PackageIcon || namesSeen.Add(NameBaseOf(image.SourcePath)));

			if (!unique)
			{
				continue;
			}

			hashesSeen.Add(hash);
			picked.Add(image);
		}

		// 第二遍：仍没攒够时兜底 —— 只放行字节不同的预览图
		foreach (var image in ordered)
		{
			if (picked.Count >= maxCount)
			{
				break;
			}

			// This pass admits name duplicates skipped above, such as Lantern_Red and Lantern_Blue
			// with different bytes; hashesSeen.Add both tests and records the hash.
			if (picked.Contains(image) || !hashesSeen.Add(HashOf(image.Data)))
			{
				continue;
			}

			picked.Add(image);
		}

		return picked;
	}

	/// <summary>
	/// 把文件名归成“变体之前”的形式以便去重：<c>Lantern_Red_A</c> / <c>Lantern_Blue_B</c> / <c>Lantern_C</c>
	/// 全归成 <c>lantern</c>。
	/// </summary>
	internal static string NameBaseOf(string sourcePath)
	{
		var stem = Path.GetFileNameWithoutExtension(sourcePath).ToLowerInvariant();
		var builder = new StringBuilder();
		foreach (var token in stem.Split(['_', '-', ' ', '.', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
		{
			// Drops all-digit tokens, single letters and variant words, then strips digits from
			// what remains; for example, "Rock02_Big" becomes "rock".
			if (token.All(char.IsDigit) || token.Length == 1 || IsVariantWord(token))
			{
				continue;
			}

			builder.Append(new string(token.Where(c => !char.IsDigit(c)).ToArray()));
		}

		// If every token was dropped, as with "A_01", the lowercased stem "a_01" is returned.
		return builder.Length > 0 ? builder.ToString() : stem;
	}

	/// <remarks>① 单个英文字母；② 颜色词 / 状态词 / 尺寸词。</remarks>
	private static bool IsVariantWord(string c) => c is "red" or "blue" or "green" or "black" or "white" or "brown" or "grey" or "gray" or "pink" or "yellow" or "orange"
		or "purple" or "clean" or "dirty" or "damaged" or "broken" or "big" or "small" or "large" or "medium" or "high" or "low" or "lod" or "var" or "variant" or "alt"
		or "a" or "b" or "c" or "d" or "v";

	/// <summary>
	/// Empty data all hashes to "", so at most one empty image can be picked.
	/// </summary>
	private static string HashOf(byte[] data) => data.Length > 0 ? Convert.ToHexString(SHA1.HashData(data)) : "";
}
