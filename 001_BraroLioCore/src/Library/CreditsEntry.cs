namespace BraroLio.Core.Library;

/// <summary>
/// 单条署名信息，归属在资产条目上。
/// </summary>
/// <param name="CardId"> 合集 id（<see cref="CatalogDiscoveryItem.CardId"/>）。 </param>
/// <param name="Title"> 素材标题。 </param>
/// <param name="License"> 许可证；<c>null</c> 表示来源未核实。 </param>
/// <param name="Author"> 作者姓名。 </param>
/// <param name="Source"> 来源平台。 </param>
public sealed record CreditsEntry(string CardId, string Title, LicenseKind? License, string Author, string Source)
{
	/// <summary> 许可证未知。 </summary>
	public bool IsUnknown => this.License == null;

	/// <summary> 自有内容。 </summary>
	public bool IsOwn => this.License?.Code == "own";

	/// <summary> 是否需要署名（needs_attribution）。 </summary>
	public bool NeedsAttribution => this.License?.NeedsAttribution == true;

	/// <summary> 是否非商用（non_commercial）。 </summary>
	public bool IsNonCommercial => this.License?.NonCommercial == true;

	/// <summary> 需要署名但未写作者名。 </summary>
	public bool MissingAuthor => this.NeedsAttribution && string.IsNullOrWhiteSpace(this.Author);
}
