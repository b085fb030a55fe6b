/*
 * Defines the states of a free pack download and the string keys that name where a promotion is
 * placed.
 */
namespace BraroLio.Core.Discover;

public enum FreePackDownloadState
{
    Idle,
    Checking,
    Downloading,
    Verifying,
    Paused,
    Completed,
    Failed,
}

public static class PromotionPlacements
{
    public const string ProjectTop = "project_top";
    public const string DiscoverFeed = "discover_feed";
    public const string AssetsEmpty = "assets_empty";
    public const string ToolboxMaterial = "toolbox_material";
}
