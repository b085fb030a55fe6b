/*
 * Build-channel constants marking this build as the portable, non-store channel.
 */
namespace BraroLio.App.Services;

public static class AppChannel
{
    public const string Id = "portable";
    public const string DisplayName = "官网绿色版";
    public const bool IsStore = false;
}
