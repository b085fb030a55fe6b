/*
 * Holds the outcome of taking packages into the library: each package that got in becomes an item
 * with its card, extras and previews, and each one that did not is kept with its name and a
 * reason.
 */
namespace BraroLio.Core.Library;

using System.Collections.Generic;
using BraroLio.Core.Models;

/// <summary>一个包进库后的素材卡、附加信息和预览图。</summary>
public sealed class IntakeItem
{
    /// <summary>素材卡。</summary>
    public required AssetCard Card { get; init; }
    public required AssetExtras Extras { get; init; }
    /// <summary>预览图。</summary>
    public IReadOnlyList<PackagePreviewImage> Previews { get; init; } = [];
}

/// <summary>一个没能进库的包，以及原因。</summary>
public sealed record IntakeFailure(string Name, string Reason);

public sealed class IntakeResult
{
    /// <summary>
    /// Required yet nullable, so every result must set its source explicitly even when there is
    /// none.
    /// </summary>
    public required string? SourcePath { get; init; }
    public List<IntakeItem> Items { get; } = [];
    public List<IntakeFailure> Failures { get; } = [];
}
