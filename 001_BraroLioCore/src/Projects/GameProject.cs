using BraroLio.Core.Import;

namespace BraroLio.Core.Projects;

/// <summary>
/// Resolve only recognizes Engine values exactly "unity" or "unreal". Any other value fails, and
/// EngineDisplayName then echoes the raw Engine.
/// </summary>
public sealed class GameProject
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex GUID without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    /// <summary>
    /// 项目根目录的绝对路径。
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>项目根目录里的入口文件，或单文件项目本身的路径。没有就是 null。</summary>
    public string? ProjectFile { get; set; }

    /// <summary>引擎标识：unity 或 unreal。</summary>
    public string Engine { get; set; } = "";

    /// <summary>展示用的引擎名，能看出项目属于哪个引擎。</summary>
    public string EngineDisplayName => Engine switch
    {
        "unity" => "Unity",
        "unreal" => "Unreal Engine",
        _ => Engine,
    };

    /// <summary>
    /// 项目记录的引擎版本：Unity 取自 ProjectVersion.txt，形如 "6000.3.14f1"；
    /// Unreal 是 .uproject 里的 EngineAssociation。
    /// </summary>
    public string? EngineVersion { get; set; }

    /// <summary>
    /// 项目选用的渲染管线：builtin、urp、hdrp 或 multi（多管线混用）。
    /// </summary>
    public string? RenderPipeline { get; set; }

    /// <summary>
    /// Defaults to "manual" when not set.
    /// </summary>
    public string Source { get; set; } = "manual";

    public bool IsPinned { get; set; }

    public string? Note { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    public DateTime? LastOpenedAt { get; set; }
}
