/*
 * Defines the cleanable cache folders for the "unity" and "unreal" engine keys, and bundles a
 * chosen set of cache items for cleaning. Each CacheCategory pairs user-facing text and a risk
 * level with a function that turns a root path into the folders to clear. ForEngine hands out a
 * fixed list per engine key. Two categories take a machine-wide cache folder instead of a project
 * root; they are kept out of both lists and name processes that must not be running.
 * CacheCleanupRequest ties a list of CacheItem entries to an optional GameProject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Cleanup
{
    /// <summary>
    /// Every instance is built by the static properties below and is immutable, so the same object,
    /// such as VisualStudioCache, can be shared by both engine lists.
    /// </summary>
    public sealed class CacheCategory
    {
        /// <summary>
        /// Maps a root path to candidate folders; a resolved folder does not have to exist, and the
        /// only checks done here are the Source folder tests.
        /// </summary>
        private readonly Func<string, IEnumerable<string>> _resolve;

        /// <summary>
        /// The constructor is private, so the static properties in this class are the only way to
        /// get a category.
        /// </summary>
        private CacheCategory(string key, string title, string whatItIs, string afterDelete, CacheRisk risk,
            Func<string, IEnumerable<string>> resolve, bool clearContentsOnly = false,
            IReadOnlyList<string>? blockingProcesses = null, string? blockingProcessMessage = null)
        {
            Key = key;
            Title = title;
            WhatItIs = whatItIs;
            AfterDelete = afterDelete;
            Risk = risk;
            _resolve = resolve;
            ClearContentsOnly = clearContentsOnly;
            // An omitted list becomes an empty array, so callers can loop over BlockingProcesses
            // without a null check.
            BlockingProcesses = blockingProcesses ?? Array.Empty<string>();
            BlockingProcessMessage = blockingProcessMessage;
        }

        public string Key { get; }

        public string Title { get; }

        public string WhatItIs { get; }

        public string AfterDelete { get; }

        public CacheRisk Risk { get; }

        /// <summary>
        /// Only Safe categories start selected; every Caution category needs an explicit opt-in.
        /// </summary>
        public bool SelectedByDefault => Risk == CacheRisk.Safe;

        /// <summary>Clear what is inside this folder without deleting the folder itself.</summary>
        public bool ClearContentsOnly { get; }

        /// <summary>
        /// Process names (without extension) that must not be running while this category is cleaned.
        /// </summary>
        public IReadOnlyList<string> BlockingProcesses { get; }

        /// <summary>Tells the user what running program blocks this category and what to do about it.</summary>
        public string? BlockingProcessMessage { get; }

        /// <summary>
        /// Passes the root straight to the resolver; for the two machine-wide categories this root
        /// is the cache folder itself, not a project.
        /// </summary>
        internal IEnumerable<string> ResolvePaths(string projectPath) => _resolve(projectPath);

        /// <summary>Cleanup rules are named per engine; never apply one engine's rules to another engine's project.</summary>
        public static IReadOnlyList<CacheCategory> ForEngine(string engine) => engine switch
        {
            "unity" => UnityCategories,
            "unreal" => UnrealCategories,
            _ => Array.Empty<CacheCategory>()
        };

        /// <summary>
        /// The given folder inside every plugin of the project's Plugins folder (a folder holding a
        /// .uplugin file, at most three levels deep) that has a Source folder; system folders and
        /// reparse points are skipped.
        /// </summary>
        private static IEnumerable<string> InProjectPlugins(string projectPath, string folderName)
        {
            var pluginsDir = Path.Combine(projectPath, "Plugins");
            // A project with no Plugins folder contributes no plugin paths.
            if (!Directory.Exists(pluginsDir)) return Array.Empty<string>();
            try
            {
                // Example: Plugins/Foo/Foo.uplugin next to Plugins/Foo/Source gives
                // Plugins/Foo/<folderName>, while a plugin without Source is dropped. Distinct
                // merges plugin folders that hold more than one .uplugin file. ToList runs the
                // lazy enumeration inside the try, so errors raised while walking the tree are
                // caught here.
                return Directory.EnumerateFiles(pluginsDir, "*.uplugin", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        MaxRecursionDepth = 3,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
                    })
                    .Select(Path.GetDirectoryName)
                    .Where(dir => dir != null && Directory.Exists(Path.Combine(dir, "Source")))
                    .Select(dir => Path.Combine(dir!, folderName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                // Any enumeration failure yields no plugin paths rather than failing the whole
                // category.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Targets the single Library folder directly under the project root.
        /// </summary>
        public static CacheCategory UnityLibrary { get; } = new(
            key: "unity.library",
            title: "Library（素材导入缓存）",
            whatItIs: "Unity 把素材导入后生成的缓存，项目越大越占地方，常见几 GB 到几十 GB。",
            afterDelete: "下次打开项目时 Unity 会重新导入全部素材：小项目几分钟，大项目可能要半小时到几小时。" +
                         "上次打开的场景、窗口布局会恢复默认，素材和代码不受影响。",
            risk: CacheRisk.Safe,
            resolve: path => new[] { Path.Combine(path, "Library") });

        public static CacheCategory UnityTemp { get; } = new(
            key: "unity.temp",
            title: "Temp（临时文件）",
            whatItIs: "Unity 运行时用的临时文件。正常关掉 Unity 后会自动删掉，还留着说明上次没有正常退出。",
            afterDelete: "没有影响，Unity 下次打开时会重新建。",
            risk: CacheRisk.Safe,
            resolve: path => new[] { Path.Combine(path, "Temp") });

        public static CacheCategory UnityObj { get; } = new(
            key: "unity.obj",
            title: "obj（脚本编译中间文件）",
            whatItIs: "Visual Studio、Rider 编译 C# 脚本时生成的中间文件。",
            afterDelete: "下次编译脚本时自动重新生成，多花几秒到一分钟。",
            risk: CacheRisk.Safe,
            resolve: path => new[] { Path.Combine(path, "obj") });

        public static CacheCategory UnityLogs { get; } = new(
            key: "unity.logs",
            title: "Logs（日志）",
            whatItIs: "Unity 编辑器、包管理器写的日志。",
            afterDelete: "没有影响，只是以后查问题时看不到这些旧日志。",
            risk: CacheRisk.Safe,
            resolve: path => new[] { Path.Combine(path, "Logs") });

        public static CacheCategory UnrealDerivedDataCache { get; } = new(
            key: "unreal.ddc",
            title: "DerivedDataCache（着色器和资源缓存）",
            whatItIs: "UE 编译好的着色器和处理过的资源，都可以重新生成。",
            afterDelete: "下次打开项目时要重新编译着色器，打开会慢很多：可能要几十分钟到几小时，看项目大小和电脑配置。",
            risk: CacheRisk.Safe,
            resolve: path => new[] { Path.Combine(path, "DerivedDataCache") });

        /// <summary>
        /// Combines the project's own Intermediate folder with the Intermediate folder of every
        /// in-project plugin that has source.
        /// </summary>
        public static CacheCategory UnrealIntermediate { get; } = new(
            key: "unreal.intermediate",
            title: "Intermediate（编译中间文件）",
            whatItIs: "编译 C++、生成项目文件、编译着色器时留下的中间文件；带源代码的项目插件里的也算在这里。",
            afterDelete: "纯蓝图项目没有影响。C++ 项目下次编译时要从头编译（几分钟到半小时），用 Visual Studio 前要重新生成项目文件（右键 .uproject →“Generate Visual Studio project files”）。",
            risk: CacheRisk.Safe,
            resolve: path => new[] { Path.Combine(path, "Intermediate") }
                .Concat(InProjectPlugins(path, "Intermediate")));

        /// <summary>
        /// Only these three Saved subfolders are listed, so Saved/Config and other Saved content
        /// are left alone.
        /// </summary>
        public static CacheCategory UnrealSavedLogs { get; } = new(
            key: "unreal.saved-logs",
            title: "Saved 里的日志和崩溃报告",
            whatItIs: "Saved\\Logs、Saved\\Crashes、Saved\\ShaderDebugInfo：编辑器日志、崩溃报告和着色器调试信息。",
            afterDelete: "没有影响，只是以后查问题时看不到这些旧日志和崩溃报告。项目设置（Saved\\Config）不会动。",
            risk: CacheRisk.Safe,
            resolve: path => new[]
            {
                Path.Combine(path, "Saved", "Logs"),
                Path.Combine(path, "Saved", "Crashes"),
                Path.Combine(path, "Saved", "ShaderDebugInfo")
            });

        public static CacheCategory UnrealSavedCooked { get; } = new(
            key: "unreal.saved-cooked",
            title: "Saved 里的烘焙数据（Cooked）",
            whatItIs: "打包游戏时生成的烘焙数据。",
            afterDelete: "下次打包时重新生成，第一次打包会慢一些。",
            risk: CacheRisk.Safe,
            resolve: path => new[] { Path.Combine(path, "Saved", "Cooked") });

        /// <summary>
        /// Marked Caution because packaged output may sit here, so it is not selected by default.
        /// </summary>
        public static CacheCategory UnrealStagedBuilds { get; } = new(
            key: "unreal.staged-builds",
            title: "Saved 里的打包暂存（StagedBuilds）",
            whatItIs: "打包游戏时的暂存文件夹。",
            afterDelete: "下次打包时重新生成。注意：如果打包时没有另外选输出位置，打好的游戏可能就在这里，删之前先确认已经拷走。",
            risk: CacheRisk.Caution,
            resolve: path => new[] { Path.Combine(path, "Saved", "StagedBuilds") });

        public static CacheCategory UnrealAutosaves { get; } = new(
            key: "unreal.autosaves",
            title: "Saved 里的自动保存和备份",
            whatItIs: "Saved\\Autosaves、Saved\\Backup：编辑器自动保存的关卡和资源，以及覆盖文件前留下的备份。",
            afterDelete: "项目本身不受影响，但编辑器崩溃后就没法从这些备份里找回没保存的修改了。",
            risk: CacheRisk.Caution,
            resolve: path => new[]
            {
                Path.Combine(path, "Saved", "Autosaves"),
                Path.Combine(path, "Saved", "Backup")
            });

        /// <summary>
        /// Binaries are only listed where a Source folder shows they can be rebuilt.
        /// </summary>
        public static CacheCategory UnrealBinaries { get; } = new(
            key: "unreal.binaries",
            title: "Binaries（编译好的程序）",
            whatItIs: "C++ 项目和带源代码的项目插件编译出来的程序（.dll）。没有源代码的插件（例如商城买的已编译插件）不会列进来，因为删了就恢复不了。",
            afterDelete: "下次打开项目前要先重新编译：UE 会提示模块缺失、问你要不要重新编译，需要装好对应版本的 Visual Studio，一般几分钟到半小时。没装 Visual Studio 就打不开项目。",
            risk: CacheRisk.Caution,
            resolve: path =>
            {
                var paths = new List<string>();
                // A project without a Source folder keeps its Binaries, because nothing here could
                // rebuild them.
                if (Directory.Exists(Path.Combine(path, "Source")))
                {
                    paths.Add(Path.Combine(path, "Binaries"));
                }
                // Plugin Binaries go through the same Source check inside InProjectPlugins.
                paths.AddRange(InProjectPlugins(path, "Binaries"));
                return paths;
            });

        /// <summary>
        /// Appears in both engine lists under one key, "ide.vs".
        /// </summary>
        public static CacheCategory VisualStudioCache { get; } = new(
            key: "ide.vs",
            title: ".vs（Visual Studio 缓存）",
            whatItIs: "Visual Studio 的代码提示数据库和个人设置，UE 的 C++ 项目里常常有好几 GB。",
            afterDelete: "下次用 Visual Studio 打开要重新建立代码提示索引（几分钟）；打开过的文件、断点、启动项目这些个人设置会恢复默认。",
            risk: CacheRisk.Caution,
            resolve: path => new[] { Path.Combine(path, ".vs") });

        /// <summary>
        /// The resolver returns its input unchanged, so the caller must pass the cache folder.
        /// ClearContentsOnly keeps that folder and removes only what is inside it, and the launcher
        /// process in BlockingProcesses must not be running during cleanup.
        /// </summary>
        public static CacheCategory EpicVaultCache { get; } = new(
            key: "epic.vault-cache",
            title: "Epic 启动器素材缓存（VaultCache）",
            whatItIs: "Epic 启动器 / Fab 下载素材时留下的安装包，往项目里添加素材时用。",
            afterDelete: "已经加到项目里的素材不受影响；以后再把这些素材加到别的项目时，Epic 启动器会重新下载。",
            risk: CacheRisk.Caution,
            resolve: path => new[] { path },
            clearContentsOnly: true,
            blockingProcesses: new[] { "EpicGamesLauncher" },
            blockingProcessMessage: "Epic 启动器正在运行，可能正在下载素材。先在任务栏托盘里退出 Epic 启动器，再清理这一项。");

        /// <summary>
        /// Follows the same pass-through and contents-only pattern as EpicVaultCache, but lists
        /// several editor and shader-compiler process names; any one of them running blocks
        /// cleanup.
        /// </summary>
        public static CacheCategory UnrealSharedDerivedDataCache { get; } = new(
            key: "unreal.shared-ddc",
            title: "UE 公共着色器缓存（本机 DerivedDataCache）",
            whatItIs: "这台电脑上所有 UE 项目共用的着色器和资源缓存（UE 默认的本机缓存）。",
            afterDelete: "所有 UE 项目下次打开时都要重新编译着色器，第一次打开会很慢（几十分钟到几小时）。",
            risk: CacheRisk.Caution,
            resolve: path => new[] { path },
            clearContentsOnly: true,
            blockingProcesses: new[] { "UnrealEditor", "UE4Editor", "ShaderCompileWorker", "UnrealEditor-Cmd", "UE4Editor-Cmd" },
            blockingProcessMessage: "有 UE 编辑器（或着色器编译程序）正在运行，它正在用这份缓存。先关掉所有 UE 编辑器，再清理这一项。");

        /// <summary>
        /// Neither engine list holds the two machine-wide categories, so ForEngine never returns
        /// them; they must be referenced directly.
        /// </summary>
        public static IReadOnlyList<CacheCategory> UnityCategories { get; } = new[]
        {
            UnityLibrary, UnityTemp, UnityObj, UnityLogs, VisualStudioCache
        };

        public static IReadOnlyList<CacheCategory> UnrealCategories { get; } = new[]
        {
            UnrealDerivedDataCache, UnrealIntermediate, UnrealSavedLogs, UnrealSavedCooked,
            UnrealStagedBuilds, UnrealAutosaves, UnrealBinaries, VisualStudioCache
        };
    }

    /// <summary>
    /// Project is null when the items belong to machine-wide caches rather than to a single
    /// project.
    /// </summary>
    public sealed record CacheCleanupRequest(GameProject? Project, IReadOnlyList<CacheItem> Items)
    {
        /// <summary>
        /// Falls back to a fixed label when no project is attached.
        /// </summary>
        public string OwnerName => Project?.Name ?? "这台电脑上的公共缓存";
    }
}
