using System.Security.Cryptography;
using System.Text.Json;

namespace BraroLio.Core.Services;

/// <summary>
/// The build manifest shipped beside the program (build-manifest.json): the program's files with
/// their SHA-256, so a changed or missing file can be told apart from the official build.
/// </summary>
public static class AppBuildManifest
{
    public const string FileName = "build-manifest.json";

    public static IReadOnlyList<string> Validate() => Validate(AppContext.BaseDirectory);

    /// <summary>Returns one message per problem; an empty list means the layout matches.</summary>
    public static IReadOnlyList<string> Validate(string applicationDirectory)
    {
        var manifestPath = Path.Combine(applicationDirectory, FileName);
        if (!File.Exists(manifestPath))
        {
            return ["缺少构建清单，无法确认是官方发布版本。"];
        }

        Dictionary<string, string>? files;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            files = document.RootElement.GetProperty("files").Deserialize<Dictionary<string, string>>();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException)
        {
            return ["构建清单已损坏。"];
        }

        var issues = new List<string>();
        foreach (var (relativePath, expectedHash) in files ?? [])
        {
            var path = Path.Combine(applicationDirectory, relativePath);
            if (!File.Exists(path))
            {
                issues.Add($"缺少程序文件：{relativePath}");
                continue;
            }

            using var stream = File.OpenRead(path);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(actual, expectedHash?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                issues.Add($"程序文件已被修改：{relativePath}");
            }
        }

        return issues;
    }
}
