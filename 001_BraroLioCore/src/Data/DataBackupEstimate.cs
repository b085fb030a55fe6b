/*
 * Holds backup counts and byte sizes; HasAnyData checks the database, images, assets and projects.
 */
namespace BraroLio.Core.Data;
public sealed record DataBackupEstimate(int AssetCount,int ProjectCount,int ScreenshotCount,int ImageFileCount,long DatabaseBytes,long ImagesBytes,long EstimatedTotalBytes)
{
    public bool HasAnyData=>DatabaseBytes>0||ImageFileCount>0||AssetCount>0||ProjectCount>0;
}
