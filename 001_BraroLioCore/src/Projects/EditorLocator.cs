/*
 * Describes where to look for installed game-engine editors and what a found editor looks like.
 * The options class only carries candidate manifest paths, editor root folders and a registry
 * flag, and nothing here reads them or checks that they exist. Default builds those candidates
 * from the roaming application-data, program-files and shared application-data folders. The
 * InstalledEditor record pairs an engine name and version with one executable path.
 */
namespace BraroLio.Core.Projects;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// 引擎可执行定位的配置。所有路径均可为空或指向不存在的文件，
/// 仅作探测参考，不直接用于构造命令。
/// </summary>
public sealed class EditorLocatorOptions
{
    /// <summary>Unity Hub 已安装编辑器清单（新版）。</summary>
    public string? UnityHubEditorsFile { get; init; }

    /// <summary>Unity Hub 已安装编辑器清单（旧版）。</summary>
    public string? UnityHubLegacyEditorsFile { get; init; }

    /// <summary>Unity Hub 自定义安装路径文件。</summary>
    public string? UnityHubSecondaryInstallPathFile { get; init; }

    /// <summary>Unity 默认编辑器根目录（每个版本一个子目录）。</summary>
    public IReadOnlyList<string> UnityEditorRoots { get; init; } = Array.Empty<string>();

    /// <summary>UE Launcher 已安装清单。</summary>
    public string? UnrealLauncherInstalledFile { get; init; }

    /// <summary>是否启用 Windows 注册表探测（<see cref="Default"/> 中开启）。</summary>
    public bool ReadRegistry { get; init; }

    /// <summary>返回按当前平台推断的常见清单路径。</summary>
    public static EditorLocatorOptions Default()
    {
        // GetFolderPath returns an empty string when a special folder is unavailable on the
        // current platform. Every path derived from it then becomes relative, which the options
        // contract tolerates.
        var hubDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "UnityHub");
        // Each call returns a new instance with a single editor root, and ReadRegistry is set true
        // whatever the running platform.
        return new EditorLocatorOptions
        {
            UnityHubEditorsFile = Path.Combine(hubDir, "editors-v2.json"),
            UnityHubLegacyEditorsFile = Path.Combine(hubDir, "editors.json"),
            UnityHubSecondaryInstallPathFile = Path.Combine(hubDir, "secondaryInstallPath.json"),
            UnityEditorRoots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Unity", "Hub", "Editor")
            },
            UnrealLauncherInstalledFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic",
                "UnrealEngineLauncher",
                "LauncherInstalled.dat"),
            ReadRegistry = true
        };
    }
}

/// <summary>一个已识别到的编辑器实例（可执行入口）。</summary>
/// <param name="Engine">Unity / UnrealEngine。</param>
/// <param name="Version">5.6.1f1 / 5.7.4 等。</param>
/// <param name="ExecutablePath">绝对路径的可执行入口候选。</param>
public sealed record InstalledEditor(string Engine, string Version, string ExecutablePath);
