using BraroLio.Core.Library;

namespace BraroLio.App.Services;

/// <summary>
/// 把识别时挑出来的包内预览图（<see cref="PackagePreviewPicker"/> 选好的那几张）写进这张卡片的预览文件夹。
/// </summary>
public sealed class AssetPreviewService
{
    /// <summary>
    /// The folder is emptied first, so a re-identified card keeps only its new previews. Files are
    /// named by position (00.png, 01.jpg, ...), keeping the extension the image had in the package.
    /// </summary>
    public IReadOnlyList<SavedPreview> Save(string folder, IReadOnlyList<PackagePreviewImage> previews)
    {
        if (Directory.Exists(folder))
        {
            foreach (var old in Directory.GetFiles(folder))
            {
                try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        var saved = new List<SavedPreview>();
        foreach (var preview in previews.Where(p => p.Data.Length > 0))
        {
            Directory.CreateDirectory(folder);
            var extension = Path.GetExtension(preview.SourcePath).ToLowerInvariant();
            var file = Path.Combine(folder, $"{saved.Count:D2}{(extension.Length > 1 ? extension : ".png")}");
            File.WriteAllBytes(file, preview.Data);
            saved.Add(new SavedPreview(file, preview.SourcePath, preview.Kind));
        }
        return saved;
    }
}
