/*
 * Immutable record reporting whether older data exists, where, and its card and image counts.
 */
namespace BraroLio.Core.Data;

public sealed record LegacyDataInfo(
    bool Exists,
    string Root,
    string DatabasePath,
    int AssetCardCount,
    int ImageFileCount);
