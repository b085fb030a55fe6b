using BraroLio.Core.Models;

namespace BraroLio.Core.Analysis;

/// <summary>一张素材卡对一次搜索的得分；Reason 说明命中了哪些字段。</summary>
public sealed record AssetSearchResult(AssetCard Card, int Score, string Reason);
