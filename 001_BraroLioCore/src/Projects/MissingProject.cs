/*
 * Stores only the minimum needed to describe a registered project whose folder can no longer be
 * found, and builds it from a GameProject.
 */
namespace BraroLio.Core.Projects;

/// <summary>
/// 一个登记了但找不到了的项目。
///
/// 只抽出最少够用的几样东西，而不是把整个 GameProject 交出去。
/// </summary>
public sealed record MissingProject(
    string Id,
    string Name,
    string Engine,
    string OldPath,
    string? ProjectFileName,
    string? EngineVersion)
{
    public static MissingProject From(GameProject project)
    {
        // ProjectFileName keeps only the file name. For example, a project file at
        // "D:\Games\Foo\Foo.uproject" becomes "Foo.uproject", and a blank or whitespace
        // ProjectFile becomes null.
        return new MissingProject(
            project.Id,
            project.Name,
            project.Engine,
            project.Path,
            string.IsNullOrWhiteSpace(project.ProjectFile) ? null : Path.GetFileName(project.ProjectFile),
            project.EngineVersion);
    }
}
