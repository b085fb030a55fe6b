/*
 * Bundles one game's card, images, extras and version tests; Card and Extras must be given at
 * creation.
 */
using BraroLio.Core.Models;

namespace BraroLio.Core.Library;

/// <summary>游戏记忆库中的单条游戏条目。</summary>
public sealed class LibraryEntry {

    public required AssetCard Card { get; init; }
    public List<AssetImage> Images { get; init; } = [];
    public required AssetExtras Extras { get; init; }
    /// <summary>
    /// Unlike the other members, this list can be replaced after creation; it starts empty.
    /// </summary>
    public List<VersionTest> VersionTests { get; set; } = [];
}
