/*
 * Finds the Unity and Unreal editors installed on this machine and turns a GameProject into either
 * a ready launch (an executable plus arguments) or a failure that explains what is missing.
 * Scanning reads Unity Hub's JSON records, the Hub's secondary install folder and the configured
 * roots. It also reads Epic's launcher list and, if enabled, the registry. Each source is added in
 * a fixed order, the first entry for a version key wins, and an entry is kept only if its
 * executable exists on disk. Resolve dispatches on the engine and then looks up the sorted lists
 * that the scan produced.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraroLio.Core.Projects;

/// <summary>
/// 本机已安装编辑器的扫描结果，以及「这个项目该怎么用它打开」的查找。
/// 扫描是同步的文件读取，启动时读一次即可。
/// </summary>
public sealed class InstalledEditors
{
    /// <summary>
    /// Label used for a source-built engine, both when it is found beside the project and when the
    /// association looks like a GUID.
    /// </summary>
    private const string UnrealSourceBuildName = "Unreal Engine（源码版）";

    /// <summary>
    /// Stores the lists as given. When they come from Scan, each list is already de-duplicated and
    /// sorted by version text.
    /// </summary>
    public InstalledEditors(
        IReadOnlyList<InstalledEditor> unity,
        IReadOnlyList<InstalledEditor> unreal)
    {
        Unity = unity;
        Unreal = unreal;
    }

    public IReadOnlyList<InstalledEditor> Unity { get; }

    public IReadOnlyList<InstalledEditor> Unreal { get; }

    /// <summary>
    /// Neither scanner lets file or registry errors escape, so a machine with nothing installed
    /// simply yields two empty lists.
    /// </summary>
    public static InstalledEditors Scan(EditorLocatorOptions options) =>
        new(ScanUnity(options), ScanUnreal(options));

    /// <summary>
    /// The token is passed only to Task.Run. It can stop the work before it starts, but Scan itself
    /// never checks it once running.
    /// </summary>
    public static Task<InstalledEditors> ScanAsync(
        EditorLocatorOptions options,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Scan(options), cancellationToken);

    public InstalledEditor? FindUnity(string version)
    {
        // A blank request matches nothing, even though the list is never searched.
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // Exact match ignoring case, so "2022.3.10F1" finds an editor stored as "2022.3.10f1".
        // Stored versions are already trimmed by AddUnity, so only the request needs trimming.
        return Unity.FirstOrDefault(candidate =>
            string.Equals(candidate.Version, version.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public InstalledEditor? FindUnreal(string association)
    {
        // A blank association is treated as no match rather than being normalized.
        if (string.IsNullOrWhiteSpace(association))
        {
            return null;
        }

        // Both sides go through the same normalization, so "5.3" finds an editor recorded as
        // "5.3.2". A braced GUID also matches its lower-case form without braces.
        var key = Version(association);
        return Unreal.FirstOrDefault(candidate =>
            Version(candidate.Version) == key);
    }

    /// <summary>给项目列表的「打开」要用的启动器。</summary>
    public EditorLaunchPlan Resolve(GameProject project) =>
        project.Engine switch
        {
            "unity" => ResolveUnity(project),
            "unreal" => ResolveUnreal(project),
            _ => EditorLaunchPlan.Failed(
                project.EngineDisplayName,
                new EditorProblem(
                    "技艺宝盒还不认识这个项目用的引擎",
                    "目前只支持 Unity 和 Unreal Engine 项目。",
                    [
                        "先用这个引擎自己的启动器打开它",
                    ],
                    null,
                    "不支持这个引擎")),
        };

    /// <summary>
    /// Only an exact version match produces a launch. Every other outcome is a failure carrying
    /// install steps and an optional hint.
    /// </summary>
    private EditorLaunchPlan ResolveUnity(GameProject project)
    {
        // A null, empty or whitespace-only EngineVersion all end up in the "version unreadable"
        // branch.
        var version = project.EngineVersion?.Trim();
        if (string.IsNullOrEmpty(version))
        {
            return EditorLaunchPlan.Failed(
                "Unity",
                new EditorProblem(
                    "读不到这个项目用的是哪个 Unity 版本",
                    "项目里的 ProjectSettings\\ProjectVersion.txt 不见了或者内容不对，通常是项目还没用 Unity 完整打开过，或者文件被误删。",
                    [
                        "先用 Unity Hub 打开一次这个项目，Unity 会重新生成这个文件",
                        "回到这里，点「打开」",
                    ],
                    null,
                    "读不到 Unity 版本"));
        }

        // This same text appears in the failure title, the short label and the launch plan name.
        var engineName = "Unity " + version;
        var editor = FindUnity(version);
        if (editor is not null)
        {
            // Unity receives the project root folder after -projectPath, not ProjectFile.
            return EditorLaunchPlan.Ready(
                editor.ExecutablePath,
                ["-projectPath", project.Path],
                engineName);
        }

        // Versions sharing major.minor with the requirement, newest first by version number
        // (so "2022.3.10f1" sorts above "2022.3.9f1").
        var sameLine = Unity
            .Where(candidate => MatchesSameLine(candidate.Version, version))
            .Select(candidate => candidate.Version)
            .OrderByDescending(v => BraroLio.Core.Import.UnityVersionNumber.Parse(v))
            .ToList();

        // The same-line hint takes priority. If other Unity editors exist but none in the same
        // line, the hint stays null. For example, a required 2022.3.9f1 with 2022.3.10f1 and
        // 2021.3.5f1 installed gives the hint "2022.3.10f1" only. The "locate" hint appears only
        // when no Unity editor was found at all.
        string? alternative = null;
        if (sameLine.Count > 0)
        {
            alternative = $"你已经装了同一系列的 {string.Join("、", sameLine)}，也可以在 Unity Hub 里把项目换到这个版本。换版本会升级项目文件，换之前请先备份整个项目。";
        }
        else if (Unity.Count == 0)
        {
            alternative = "如果编辑器装在别的位置，在 Unity Hub 的「安装」页点「定位」，把它添加进去。";
        }

        // The failure always lists the steps to install the exact required version.
        return EditorLaunchPlan.Failed(
            engineName,
            new EditorProblem(
                $"这台电脑上没有找到 {engineName}",
                "Unity 项目要用创建它的那个版本打开。换别的版本会自动升级项目，可能出问题，所以这里不会替你换版本。",
                [
                    "打开 Unity Hub，进入「安装」页",
                    "点「安装编辑器」，选择 " + version,
                    "装好后回到这里，点「打开」",
                ],
                alternative,
                "未安装 " + engineName));
    }

    /// <summary>
    /// First settles which .uproject to launch, then matches the association, with a fallback for
    /// source builds.
    /// </summary>
    private EditorLaunchPlan ResolveUnreal(GameProject project)
    {
        // A stored ProjectFile is used only if it still exists. Otherwise the first .uproject in
        // the root folder, by case-insensitive path order, is used.
        var uproject = project.ProjectFile;
        if (string.IsNullOrWhiteSpace(uproject) || !File.Exists(uproject))
        {
            uproject = ListFiles(project.Path, "*.uproject").FirstOrDefault();
        }

        // ListFiles returns an empty list when the folder is missing or unreadable, so this also
        // covers a project folder that has been moved.
        if (uproject is null)
        {
            // This is the only failure here that sets OffersNewLocation, which lets the user point
            // the project at a new folder.
            return EditorLaunchPlan.Failed(
                "Unreal Engine",
                new EditorProblem(
                    "项目文件夹里找不到 .uproject 文件",
                    "UE 要通过 .uproject 文件打开项目，它可能被改名、移动或删除了。",
                    [
                        "确认项目文件夹里还有 .uproject 文件",
                    ],
                    "如果整个项目挪到了别的文件夹，点「选择新位置」选那个文件夹，备注和待办都会保留。",
                    "缺少 .uproject 文件")
                {
                    OffersNewLocation = true,
                });
        }

        // An empty association triggers a search for an engine checked out alongside the project.
        var association = project.EngineVersion?.Trim();
        if (string.IsNullOrEmpty(association))
        {
            // The search starts at the folder that holds the chosen .uproject, which may not be
            // project.Path.
            var enginePath = TryUnrealEngineNextToProject(Path.GetDirectoryName(uproject)!);
            if (enginePath is not null)
            {
                // Unreal gets a single argument, the .uproject path.
                return EditorLaunchPlan.Ready(enginePath, [uproject], UnrealSourceBuildName);
            }

            return EditorLaunchPlan.Failed(
                "Unreal Engine",
                new EditorProblem(
                    "这个项目没有写明用哪个 UE 版本",
                    ".uproject 里的 EngineAssociation 是空的，一般表示它要和源码版引擎放在同一个目录里，但上层目录里没有找到引擎。",
                    [
                        "在资源管理器里右键 .uproject 文件，选「Switch Unreal Engine version」",
                        "选好引擎版本后回到这里，点「打开」",
                    ],
                    null,
                    "没有指定 UE 版本"));
        }

        // "5.3" is neither braced nor a GUID. A value such as "{…}" or a bare GUID is treated as a
        // source-build binding.
        var isSourceBuild = association.StartsWith('{') || Guid.TryParse(association, out _);
        var engineName = isSourceBuild ? UnrealSourceBuildName : "Unreal Engine " + association;
        // Lookup runs for both kinds. Registry entries keyed by a GUID match after Version strips
        // the braces and lower-cases the text.
        var editor = FindUnreal(association);
        if (editor is not null)
        {
            return EditorLaunchPlan.Ready(editor.ExecutablePath, [uproject], engineName);
        }

        // No alternative versions are listed for a missing source build. The hint only points to
        // switching the engine version.
        if (isSourceBuild)
        {
            return EditorLaunchPlan.Failed(
                engineName,
                new EditorProblem(
                    "没有找到这个项目绑定的源码版引擎",
                    "项目绑定的是一个自己编译的引擎，它的位置记录在注册表里，现在找不到了，可能是引擎文件夹被移动或删除了。",
                    [
                        "运行一次源码版引擎目录里的 Setup.bat 或 GenerateProjectFiles.bat，重新登记引擎",
                        "回到这里，点「打开」",
                    ],
                    "也可以右键 .uproject 文件，选「Switch Unreal Engine version」换成已经安装的版本。",
                    "找不到源码版引擎"));
        }

        // The regex filter drops GUID-keyed registry entries, so only numbered releases are
        // offered. The list is sorted as text, not by number.
        var installedVersions = Unreal
            .Select(candidate => candidate.Version)
            .Where(v => UnrealVersionRegex.IsMatch(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The hint is null when no numbered release is installed.
        string? alternative = installedVersions.Count > 0
            ? $"你已经装了 {string.Join("、", installedVersions)}，也可以右键 .uproject 文件，选「Switch Unreal Engine version」换成其中一个。换之前请先备份整个项目。"
            : null;

        return EditorLaunchPlan.Failed(
            engineName,
            new EditorProblem(
                "这台电脑上没有找到 " + engineName,
                "UE 项目要用它绑定的引擎版本打开，Epic 启动器的安装记录里没有这个版本。",
                [
                    "打开 Epic 启动器，进入「虚幻引擎」\u00A0›\u00A0「库」",
                    "点「引擎版本」旁的「+」，安装 " + association,
                    "装好后回到这里，点「打开」",
                ],
                alternative,
                "未安装 UE " + association));
    }

    /// <summary>两个 Unity 版本标识是不是属于同一个系列。</summary>
    internal static bool MatchesSameLine(string installed, string required) =>
        string.Equals(GetUnityLine(installed), GetUnityLine(required), StringComparison.OrdinalIgnoreCase);

    // ---------------------------------------------------------------------
    //  Unity Hub 入口
    // ---------------------------------------------------------------------

    /// <summary>
    /// 找 Unity Hub 可执行文件，依次看三处标准安装位置。
    /// </summary>
    public static string? FindUnityHubExecutable()
    {
        // Checks the 64-bit and 32-bit Program Files folders, then the per-user install under
        // LocalApplicationData, in that order.
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Unity Hub", "Unity Hub.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Unity Hub", "Unity Hub.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Unity Hub", "Unity Hub.exe"),
        };

        // Returns the first candidate that exists, so a machine-wide install is chosen before a
        // per-user one.
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Null means Unity Hub was not found in any of the three places.
        return null;
    }

    /// <summary>
    /// 把 UE 的引擎关联统一成可比较的键：形如 "5.3" 的取主、次版本，
    /// 其余（源码版的 GUID）去掉花括号并转小写。
    /// </summary>
    internal static string Version(string association)
    {
        // Used both as the dictionary key while scanning and as the comparison key in FindUnreal.
        var value = association.Trim();
        // The regex is anchored only at the start, so "5.3.2" and "5.3-custom" both become "5.3".
        var match = UnrealVersionRegex.Match(value);
        if (match.Success)
        {
            return match.Groups[1].Value + "." + match.Groups[2].Value;
        }

        // Values that are not numbered lose their braces and are lower-cased, e.g. "{AbC}" becomes
        // "abc".
        return value.Trim('{', '}').ToLowerInvariant();
    }

    /// <summary>在引擎根目录下找 UE 编辑器可执行文件，找不到返回 null。</summary>
    internal static string? FindUnrealEditorExecutable(string? engineRoot)
    {
        // A blank root yields null without touching the disk.
        if (string.IsNullOrWhiteSpace(engineRoot))
        {
            return null;
        }

        // Looks under Engine/Binaries/Win64 and checks UnrealEditor.exe before UE4Editor.exe, so a
        // root holding both returns the first.
        foreach (var executableName in new[] { "UnrealEditor.exe", "UE4Editor.exe" })
        {
            var probe = Path.Combine(engineRoot, "Engine", "Binaries", "Win64", executableName);
            if (File.Exists(probe))
            {
                return probe;
            }
        }

        return null;
    }

    /// <summary>从项目目录起往上最多看六层，找和项目放在一起的源码版引擎。</summary>
    private static string? TryUnrealEngineNextToProject(string projectDirectory)
    {
        var directory = new DirectoryInfo(projectDirectory);
        // Level 0 is the starting folder itself, and at most six folders are checked. The loop
        // stops early at the drive root, when Parent is null. For D:\Src\Games\MyGame, it checks
        // that folder, then D:\Src\Games, D:\Src and D:\.
        for (var level = 0; directory is not null && level < 6; level++, directory = directory.Parent)
        {
            var executable = FindUnrealEditorExecutable(directory.FullName);
            if (executable is not null)
            {
                return executable;
            }
        }

        return null;
    }

    // ---------------------------------------------------------------------
    //  Unity
    // ---------------------------------------------------------------------

    private static List<InstalledEditor> ScanUnity(EditorLocatorOptions options)
    {
        // Keyed by trimmed version, ignoring case. Because AddUnity skips keys that already exist,
        // earlier sources win: Hub records beat the legacy file, and both beat folder scans.
        var found = new Dictionary<string, InstalledEditor>(StringComparer.OrdinalIgnoreCase);

        // 1) Unity Hub 自己的安装记录。
        foreach (var (version, executablePath) in ReadUnityHubInstallations(options.UnityHubEditorsFile))
        {
            AddUnity(version, executablePath, found);
        }

        // The legacy record file is read after the current one, so it only fills in versions the
        // current file lacks.
        foreach (var (version, executablePath) in ReadUnityHubInstallations(options.UnityHubLegacyEditorsFile))
        {
            AddUnity(version, executablePath, found);
        }

        // 2) Unity Hub 的「编辑器安装位置」设置，里面每个子目录按一个版本看待。
        var secondaryRoots = new List<string>();

        // A missing, unreadable or non-string file gives null, and that source is then skipped.
        var secondaryInstallPath = ReadUnityHubSecondaryInstallPath(options.UnityHubSecondaryInstallPathFile);
        if (!string.IsNullOrWhiteSpace(secondaryInstallPath))
        {
            secondaryRoots.Add(secondaryInstallPath);
        }

        // 3) 选项里额外给出的编辑器根目录。
        secondaryRoots.AddRange(options.UnityEditorRoots);

        // Roots are scanned in order: the Hub's own install folder first, then the roots from the
        // options.
        foreach (var root in secondaryRoots)
        {
            foreach (var directory in ListSubdirectories(root))
            {
                // Each folder's name is taken as the version, with the executable expected at
                // Editor/Unity.exe. AddUnity drops any folder where that file does not exist.
                AddUnity(Path.GetFileName(directory), Path.Combine(directory, "Editor", "Unity.exe"), found);
            }
        }

        // Sorted as case-insensitive text, which is the order used by FindUnity and shown to
        // users.
        return found.Values
            .OrderBy(editor => editor.Version, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// 读 Unity Hub 写的安装清单。认三种形状：
    /// {"data":[{version,location}]}、以版本为键的对象、裸数组。
    /// location 可以是字符串，也可以是字符串数组，取第一个，是编辑器可执行文件的路径。
    /// </summary>
    internal static IEnumerable<(string Version, string Location)> ReadUnityHubInstallations(string? filePath)
    {
        // A blank path or a missing file counts as an empty source.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return [];
        }

        var result = new List<(string, string)>();

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            var root = document.RootElement;

            IEnumerable<JsonElement> records;
            // The first shape is a "data" array of records. A "data" property of any other kind
            // falls through to the keyed-object branch.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                records = data.EnumerateArray().ToList();
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                // 版本号本身就是键名的格式。
                records = root.EnumerateObject().Select(property => property.Value).ToList();
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                // A bare top-level array of records.
                records = root.EnumerateArray().ToList();
            }
            else
            {
                // A root that is a string, number or literal yields no records.
                records = [];
            }

            foreach (var record in records)
            {
                // A record is skipped unless it is an object with a string "version" and some
                // "location".
                if (record.ValueKind != JsonValueKind.Object
                    || !record.TryGetProperty("version", out var versionProperty)
                    || versionProperty.ValueKind != JsonValueKind.String
                    || !record.TryGetProperty("location", out var locationProperty))
                {
                    continue;
                }

                // From an array, the first string element is taken. Any other JSON kind gives
                // null, and the record is then dropped.
                var location = locationProperty.ValueKind switch
                {
                    JsonValueKind.Array => locationProperty.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetString())
                        .FirstOrDefault(),
                    JsonValueKind.String => locationProperty.GetString(),
                    _ => null,
                };

                var version = versionProperty.GetString();
                // Both values must be non-blank. Trimming and the on-disk check are left to
                // AddUnity.
                if (!string.IsNullOrWhiteSpace(location) && !string.IsNullOrWhiteSpace(version))
                {
                    result.Add((version!, location!));
                }
            }
        }
        catch
        {
            // 记录文件坏了或者被占用，就当这个来源不存在，交给文件夹扫描兜底。
        }

        // If a parse error occurs, the catch leaves result empty, so the caller falls back on
        // folder scanning.
        return result;
    }

    /// <summary>
    /// 读 Unity Hub 记下的「编辑器安装位置」。文件内容是一个 JSON 字符串。
    /// </summary>
    private static string? ReadUnityHubSecondaryInstallPath(string? filePath)
    {
        // A blank path or a missing file means no secondary install folder.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            // Only a JSON string at the root is accepted; an object or array gives null.
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString()
                : null;
        }
        catch
        {
            // Malformed JSON is treated the same as a missing file.
            return null;
        }
    }

    // ---------------------------------------------------------------------
    //  Unreal Engine
    // ---------------------------------------------------------------------

    /// <summary>
    /// UE 的版本标识形如 "5.3"。不要求三段式，因为 UE 自己也只写两段。
    /// </summary>
    private static readonly Regex UnrealVersionRegex = new(@"^(\d+)\.(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// 把 Unity 版本号归到系列「主版本.次版本」，比如 6000.3.14f1 归到 6000.3。
    /// 以「Unity 6」开头的写法一律归到 6000.0。
    /// </summary>
    internal static string GetUnityLine(string version)
    {
        // Examples: "6000.3.14f1" becomes "6000.3", "Unity 2022.3" becomes "2022.3", and "Unity 6"
        // becomes "6000.0".
        var value = version.Trim();

        if (value.StartsWith("Unity", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the leading "Unity" and any spaces after it before the checks that follow.
            value = value[Math.Min(5, value.Length)..].Trim();

            // Any remainder starting with "6" maps to "6000.0", including a full number such as
            // "6000.3.1f1" when it is written after "Unity".
            if (value.StartsWith("6", StringComparison.Ordinal))
            {
                return "6000.0";
            }
        }

        var parts = value.Split('.');
        if (parts.Length >= 2)
        {
            // Only the leading digits of each part count, so "2022.3b" still gives major "2022"
            // and minor "3".
            var major = new string(parts[0].TakeWhile(char.IsDigit).ToArray());
            var minor = new string(parts[1].TrimStart().TakeWhile(char.IsDigit).ToArray());

            if (!string.IsNullOrEmpty(major) && !string.IsNullOrEmpty(minor))
            {
                return major + "." + minor;
            }
        }

        // Text that has no numeric major.minor is returned trimmed but otherwise unchanged, so it
        // only matches identical text.
        return value;
    }

    private static List<InstalledEditor> ScanUnreal(EditorLocatorOptions options)
    {
        // Keyed by the normalized Version key, so "5.3" and "5.3.2" compete for one slot. Launcher
        // entries are added first and win over registry entries.
        var found = new Dictionary<string, InstalledEditor>(StringComparer.OrdinalIgnoreCase);

        // 1) Epic 启动器自己的安装记录。
        foreach (var (version, engineRoot) in ReadUnrealLauncherInstallations(options.UnrealLauncherInstalledFile))
        {
            AddUnreal(version, engineRoot, found);
        }

        // 2) 注册表里登记的引擎，包括源码版。
        if (options.ReadRegistry)
        {
            // Registry reading is skipped entirely when the options turn it off.
            foreach (var (version, engineRoot) in ReadUnrealRegistryInstallations())
            {
                AddUnreal(version, engineRoot, found);
            }
        }

        // Sorted by the original version text, not by the normalized key.
        return found.Values
            .OrderBy(editor => editor.Version, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// 读 Epic 启动器的安装清单 LauncherInstalled.dat，取里面的虚幻引擎。
    /// 文件长这样：
    /// {"InstallationList":[{"InstallLocation":"D:\\Epic\\UE_4.27","AppName":"UE_4.27", ...}]}
    /// AppName 形如 UE_4.27 才是引擎，其它应用也会出现在这张表里，要排除掉。
    /// </summary>
    internal static IEnumerable<(string Version, string EngineRoot)> ReadUnrealLauncherInstallations(string? filePath)
    {
        // A blank path or a missing file means no launcher installations.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return [];
        }

        var result = new List<(string, string)>();

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            // A root without an InstallationList array yields nothing.
            if (!document.RootElement.TryGetProperty("InstallationList", out var list)
                || list.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            foreach (var item in list.EnumerateArray())
            {
                // Both AppName and InstallLocation must be JSON strings, otherwise the item is
                // skipped.
                var appName = item.TryGetProperty("AppName", out var appNameProperty)
                    && appNameProperty.ValueKind == JsonValueKind.String
                        ? appNameProperty.GetString()
                        : null;
                var installLocation = item.TryGetProperty("InstallLocation", out var locationProperty)
                    && locationProperty.ValueKind == JsonValueKind.String
                        ? locationProperty.GetString()
                        : null;

                if (appName is null || installLocation is null)
                {
                    continue;
                }

                // AppName 的前缀按不区分大小写识别。
                if (!appName.StartsWith("UE_", StringComparison.OrdinalIgnoreCase))
                {
                    // Items whose AppName lacks the engine prefix are other launcher apps.
                    continue;
                }

                // "UE_5.3" becomes "5.3". A remainder that does not start with digits, a dot and
                // digits is dropped.
                var version = appName["UE_".Length..];
                if (UnrealVersionRegex.IsMatch(version))
                {
                    result.Add((version, installLocation));
                }
            }
        }
        catch
        {
        }

        // Whatever was collected before any parse error is returned.
        return result;
    }

    /// <summary>
    /// 读 HKLM 和 HKCU 下登记的引擎，转成 (版本号, 引擎根目录) 的序列。
    /// </summary>
    private static IEnumerable<(string Version, string EngineRoot)> ReadUnrealRegistryInstallations()
    {
        // Each hive is read in its own try block, so a failure in the machine hive does not lose
        // the user entries.
        var result = new List<(string, string)>();

        try
        {
            // Under the machine hive, each subkey name is used as the version, paired with its
            // InstalledDirectory value.
            using var machineKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey("SOFTWARE\\EpicGames\\Unreal Engine", writable: false);

            if (machineKey is not null)
            {
                foreach (var name in machineKey.GetSubKeyNames())
                {
                    using var subKey = machineKey.OpenSubKey(name, writable: false);
                    if (subKey?.GetValue("InstalledDirectory") is string directory && !string.IsNullOrWhiteSpace(directory))
                    {
                        result.Add((name, directory));
                    }
                }
            }
        }
        catch
        {
            // 没有读注册表的权限是常见情况，跳过即可。
        }

        try
        {
            // Under the user hive, each value name is used as the version as it stands, with the
            // value data as the engine root.
            using var userKey = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey("Software\\Epic Games\\Unreal Engine\\Builds", writable: false);

            if (userKey is not null)
            {
                foreach (var name in userKey.GetValueNames())
                {
                    if (userKey.GetValue(name) is string directory && !string.IsNullOrWhiteSpace(directory))
                    {
                        result.Add((name, directory));
                    }
                }
            }
        }
        catch
        {
        }

        // Duplicates across hives are settled later by AddUnreal, where the first one added wins.
        return result;
    }

    /// <summary>目录下的子目录，只看第一层，不递归。</summary>
    private static List<string> ListSubdirectories(string directory)
    {
        try
        {
            // A missing or blank folder gives an empty list, as do access errors caught below.
            return string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)
                ? []
                : Directory.EnumerateDirectories(directory).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// 目录下符合模式的文件，只看第一层，按路径排序。
    /// </summary>
    private static List<string> ListFiles(string directory, string pattern)
    {
        try
        {
            // Sorted so the "first .uproject" choice in ResolveUnreal is stable.
            return string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)
                ? []
                : Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }
        catch
        {
            return [];
        }
    }

    private static void AddUnity(string version, string executablePath, Dictionary<string, InstalledEditor> found)
    {
        // Blank inputs are dropped silently.
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        // First source wins, and later duplicates are ignored even if their path differs.
        if (found.ContainsKey(version.Trim()))
        {
            return;
        }

        try
        {
            // Only paths that exist on disk are kept, so stale Hub records are filtered out.
            if (File.Exists(executablePath))
            {
                // The trimmed version is the key and the stored value. The path is made absolute
                // before storing.
                found[version.Trim()] = new InstalledEditor(
                    "unity",
                    version.Trim(),
                    Path.GetFullPath(executablePath));
            }
        }
        catch
        {
            // 路径有非法字符时 GetFullPath 会抛，跳过这一个。
        }
    }

    private static void AddUnreal(string version, string engineRoot, Dictionary<string, InstalledEditor> found)
    {
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(engineRoot))
        {
            return;
        }

        // The key is normalized, e.g. "5.3.2" becomes "5.3", so a later install of the same
        // major.minor is ignored.
        var normalized = Version(version);
        if (found.ContainsKey(normalized))
        {
            return;
        }

        // The entry is kept only if an editor executable exists under the engine root.
        var executable = FindUnrealEditorExecutable(engineRoot.Trim());
        if (executable is not null)
        {
            // Stores the trimmed original text, so listed versions keep details such as a patch
            // number or GUID braces.
            found[normalized] = new InstalledEditor(
                "unreal",
                version.Trim(),
                executable);
        }
    }
}
