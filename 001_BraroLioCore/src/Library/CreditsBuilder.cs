/*
 * Builds a plain-text list of third-party asset credits in English or Chinese. Order drops own
 * content and sorts entries into three tiers: attribution required, license only, then unverified.
 * Within each tier it sorts by trimmed title, ignoring case. Build splits that ordered list into
 * an attribution group and an "other" group, and Line formats each entry.
 */
using System.Linq;

namespace BraroLio.Core.Library;

/// <summary>
/// “署名 / 来源”清单生成。
/// 顺序确定性，输出以换行结尾。
/// </summary>
public static class CreditsBuilder
{
	/// <summary> 条目排列顺序（自有内容不列出）：署名要求 ▸ 仅需附许可证 ▸ 来源未核实，组内按标题排序。 </summary>
	public static IReadOnlyList<CreditsEntry> Order(IEnumerable<CreditsEntry> entries) =>
		entries.Where(c => !c.IsOwn)
			.OrderBy(c => c.NeedsAttribution ? 0 : c.IsUnknown ? 2 : 1)
			.ThenBy(c => c.Title.Trim(), StringComparer.CurrentCultureIgnoreCase)
			.ToList();

	/// <summary>
	/// 生成内容文本。仅需附许可证的与来源未核实的合并为
	/// “其他素材 / Other Assets”一组。
	/// </summary>
	public static string Build(IEnumerable<CreditsEntry> entries, CreditsLanguage language)
	{
		// Own entries are removed here, so input holding only own content returns an empty string
		// rather than a bare heading.
		var ordered = Order(entries);
		if (ordered.Count == 0)
		{
			return "";
		}

		var english = language == CreditsLanguage.English;
		var attribution = ordered.Where(c => c.NeedsAttribution).ToList();
		var others = ordered.Where(c => !c.NeedsAttribution).ToList();

		var lines = new List<string> { english ? "Third-Party Assets" : "第三方素材" };
		// Group headings appear only when both groups exist; for example, three attribution
		// entries alone give the title, a blank line, then three entry lines.
		var grouped = attribution.Count > 0 && others.Count > 0;

		void AddGroup(List<CreditsEntry> group, string en, string zh)
		{
			if (group.Count == 0)
			{
				return;
			}

			lines.Add("");
			if (grouped)
			{
				lines.Add(english ? en : zh);
			}

			lines.AddRange(group.Select(c => Line(c, language)));
		}

		AddGroup(attribution, "Attribution", "需要署名");
		AddGroup(others, "Other Assets", "其他素材");

		return string.Join(Environment.NewLine, lines) + Environment.NewLine;
	}

	/// <summary> 单条条目格式化。 </summary>
	public static string Line(CreditsEntry entry, CreditsLanguage language)
	{
		var title = entry.Title.Trim();
		var author = (entry.Author ?? "").Trim();
		var source = entry.Source.Trim();

		if (language == CreditsLanguage.English)
		{
			var parts = new List<string> { author.Length > 0 ? $"{title} by {author}" : title };
			// A null License marks an unverified source, so it prints "License unknown" instead of
			// a license name.
			parts.Add(entry.License?.CreditsName ?? "License unknown");
			if (source.Length > 0)
			{
				parts.Add(source);
			}

			return string.Join(" — ", parts);
		}

		var zhParts = new List<string> { title };
		if (author.Length > 0)
		{
			zhParts.Add($"作者：{author}");
		}

		zhParts.Add($"许可证：{entry.License?.Label ?? "未知"}");
		if (source.Length > 0)
		{
			zhParts.Add($"来源：{source}");
		}

		return string.Join(" · ", zhParts);
	}
}
