/*
 * Describes one file or folder inside an asset package: its path relative to the package root,
 * size, file type, Chinese name and bilingual tags, with flags for importance, a likely main
 * scene, a likely preview and favourite. The text members join the tags and turn the importance,
 * main-scene and preview flags into short labels, or an empty string when a flag is false.
 */
using System;
using System.Collections.Generic;

namespace BraroLio.Core.Models;

public sealed class AssetItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string AssetCardId { get; set; } = "";

    public string OriginalName { get; set; } = "";
    public string ZhName { get; set; } = "";
    public string FileType { get; set; } = "";

    // 相对包根目录的路径。
    public string RelativePath { get; set; } = "";

    public List<string> ZhTags { get; set; } = new();
    public List<string> EnTags { get; set; } = new();

    public long Size { get; set; }
    public bool IsFolder { get; set; }

    public bool IsImportant { get; set; }
    public bool IsPossibleMainScene { get; set; }
    public bool IsPossiblePreview { get; set; }
    public bool IsFavorite { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public string ZhTagsText => string.Join("、", ZhTags);
    public string EnTagsText => string.Join(", ", EnTags);

    public string ImportantText => IsImportant ? "重要" : "";
    public string MainSceneText => IsPossibleMainScene ? "可能" : "";
    public string PreviewText => IsPossiblePreview ? "可能" : "";
}
