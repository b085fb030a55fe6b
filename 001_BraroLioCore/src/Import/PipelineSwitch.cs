using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Import;

/// <summary>A single text-settings edit the switch is going to make. Many of the settings being
///     set are not individual lines: they are single-line YAML "flow mappings" holding many keys,
///     so an edit replaces the whole line.</summary>
public sealed record SettingsEdit(
    /// <summary>The settings file, project-relative and slash-form.</summary>
    string Path,

    /// <summary>The line being replaced, verbatim.</summary>
    string OriginalText,

    /// <summary>The line to write.</summary>
    string NewText);

/// <summary>A URP source asset the switch writes into the project.</summary>
public sealed record NewProjectAsset(
    /// <summary>The asset file, project-relative and slash-form.</summary>
    string Path,

    /// <summary>The GUID the pack's render pipeline asset references, so Unity can resolve it.</summary>
    string Guid,

    /// <summary>The text to write.</summary>
    string Text,

    /// <summary>The asset's own <c>.meta</c>, with the same GUID inside.</summary>
    string MetaText);

/// <summary>The result of planning a <see cref="RenderPipelineKind"/> switch: the exact
///     text edits the switch will make, computed without touching the project so the caller can
///     show them before anything is written.</summary>
public sealed class PipelineSwitchPlan
{
    /// <summary>The pipeline at planning time.</summary>
    public required RenderPipelineKind From { get; init; }

    /// <summary>The pipeline the plan switches to.</summary>
    public required RenderPipelineKind To { get; init; }

    /// <summary>The <c>Packages/manifest.json</c> rewrite, or <see langword="null"/> when the
    ///     manifest needs no change.</summary>
    public required ManifestFix? Manifest { get; init; }

    /// <summary>The project-relative path of the target's pipeline asset.</summary>
    public string PipelineAssetPath { get; init; }

    /// <summary>Every edit the plan makes: the manifest rewrite, when there is one, followed by
    ///     <see cref="Settings"/>.</summary>
    public IEnumerable<SettingsEdit> Edits
    {
        // Concat is deferred, so each enumeration builds the manifest edit again and walks
        // Settings from the start. Callers that enumerate more than once get equal records,
        // because records compare by value, but not the same instances.
        get
        {
            // Manifest is read once so that the null test and the text it copies come from the
            // same value.
            var manifest = Manifest;
            // The manifest rewrite always comes first under the fixed path
            // "Packages/manifest.json", wrapped as a whole-file edit, followed by the settings
            // edits in write order. With no manifest change and no settings edits, the sequence is
            // empty.
            return (manifest is not null
                    ? new[] { new SettingsEdit("Packages/manifest.json", manifest.OriginalText, manifest.NewText) }
                    : Array.Empty<SettingsEdit>())
                .Concat(Settings);
        }
    }

    /// <summary>The line edits to the settings files, in write order.</summary>
    public IReadOnlyList<SettingsEdit> Settings { get; init; } = Array.Empty<SettingsEdit>();

    /// <summary>Settings files the plan leaves unchanged, keyed by project-relative path.</summary>
    internal IReadOnlyDictionary<string, string> UnchangedSettings { get; init; } = new Dictionary<string, string>();

    /// <summary>URP source assets the target pack carries and its project lacks.</summary>
    public IReadOnlyList<NewProjectAsset> NewAssets { get; init; } = Array.Empty<NewProjectAsset>();

    /// <summary>Further project-relative paths added to the rollback backup.</summary>
    public IReadOnlyList<string> AlsoBackedUp { get; init; } = Array.Empty<string>();

    /// <summary>Files, project-relative and slash-form, that Unity regenerates from the settings
    ///     the edits write.</summary>
    public IReadOnlyList<string> UnityWillCreate { get; init; } = Array.Empty<string>();
}

/// <summary>What applying a switch did: the rollback record it wrote, every file that could not
///     be written, and every file the user changed after planning.</summary>
public sealed record PipelineSwitchResult(
    /// <summary>The rollback record for the switch; <see langword="null"/> when the project could
    ///     not store the backup.</summary>
    ImportBackupRecord? Record,

    /// <summary>Target paths that could not be written.</summary>
    IReadOnlyList<string> Failures,

    /// <summary>Edited files whose content the user changed between planning and applying.</summary>
    IReadOnlyList<string> ChangedSincePlan)
{
    /// <summary>Whether the project is on the target cleanly: a record exists and nothing failed
    ///     or was changed.</summary>
    public bool Succeeded => Record is not null && Failures.Count is 0 && ChangedSincePlan.Count is 0;
}

/// <summary>What the preview suggests: switch, weigh it, or fix the materials instead.</summary>
public enum PipelineSwitchAdvice
{
    /// <summary>Materials get fixed and none breaks.</summary>
    SwitchAndFix,

    /// <summary>At least as many get fixed as break.</summary>
    ConsiderSwitching,

    /// <summary>More break than get fixed.</summary>
    FixMaterialsInstead,

    /// <summary>Nothing gets fixed and some break.</summary>
    NotWorthwhile,

    /// <summary>No material changes either way.</summary>
    NoChange,
}

/// <summary>One asset folder's materials in a switch preview.</summary>
public sealed record PipelineSwitchFolder(
    /// <summary>The asset folder, project-relative and slash-form, e.g. "Assets/Toon".</summary>
    string AssetFolder,

    /// <summary>Materials pink now that the switch fixes.</summary>
    int Fixed,

    /// <summary>Materials fine now that the switch turns pink.</summary>
    int Broken,

    /// <summary>Materials pink before and after.</summary>
    int StillPink)
{
    /// <summary>The folder without its first segment: "Assets/Toon" gives "Toon".</summary>
    public string FolderName =>
        AssetFolder.Contains('/') ? AssetFolder[(AssetFolder.IndexOf('/') + 1)..] : AssetFolder;
}

/// <summary>What switching the project to <see cref="To"/> would do to its materials and
///     scripts, computed from two scans of the same files: as the project is, and as it would be.</summary>
public sealed class PipelineSwitchPreview
{
    public required RenderPipelineKind From { get; init; }
    public required RenderPipelineKind To { get; init; }

    /// <summary>The scan of the project as it is.</summary>
    public required PinkMaterialReport Before { get; init; }

    /// <summary>The scan of the project as it would be after the switch.</summary>
    public required PinkMaterialReport After { get; init; }

    /// <summary>Materials pink now and fine after the switch.</summary>
    public IReadOnlyList<string> FixedMaterials { get; init; } = Array.Empty<string>();

    /// <summary>Materials fine now and pink after the switch.</summary>
    public IReadOnlyList<string> BrokenMaterials { get; init; } = Array.Empty<string>();

    /// <summary>Materials pink both now and after.</summary>
    public IReadOnlyList<string> StillPinkMaterials { get; init; } = Array.Empty<string>();

    /// <summary>Scripts that fail to compile now and compile after the switch.</summary>
    public int FixedScriptCount { get; init; }

    public PipelineSwitchAdvice Advice { get; init; }

    /// <summary>Why the switch cannot be made automatically; null when it can.</summary>
    public string? SwitchProblem { get; init; }

    /// <summary>Materials after the switch whose folder carries a supplement for the target.</summary>
    public int WaitingForSupplementCount { get; init; }

    /// <summary>Materials after the switch that the repair swaps keeping their look.</summary>
    public int AutoFixCount { get; init; }

    /// <summary>Materials after the switch that the repair swaps to a guessed standard shader.</summary>
    public int LooksDifferentCount { get; init; }

    /// <summary>Materials after the switch that the repair cannot fix.</summary>
    public int CannotFixCount { get; init; }

    /// <summary>Asset folders with a change, most changed first.</summary>
    public IReadOnlyList<PipelineSwitchFolder> Folders { get; init; } = Array.Empty<PipelineSwitchFolder>();

    /// <summary>The URP version the manifest gets, when the switch to URP installs it.</summary>
    public string? UrpVersionToInstall { get; init; }

    /// <summary>The Built-in post-processing package (v2) is installed.</summary>
    public bool HasPostProcessingStack { get; init; }
}

/// <summary>Switches a Unity project between the Built-in pipeline and URP: previews what it does
///     to the materials, plans the settings edits, and applies them after a backup.</summary>
public static class PipelineSwitch
{
    public const string UrpPackage = UnityProjectProfile.UrpPackage;

    private const string PostProcessingPackage = "com.unity.postprocessing";

    /// <summary>Where the switch creates the URP assets.</summary>
    public const string UrpFolder = "Assets/BraroLio/URP";

    private const string GraphicsPath = "ProjectSettings/GraphicsSettings.asset";
    private const string QualityPath = "ProjectSettings/QualitySettings.asset";
    private const string LockPath = "Packages/packages-lock.json";

    private static readonly Regex GraphicsLine = new(@"^[ \t]*m_CustomRenderPipeline:[ \t]*\{[^}\r\n]*\}[ \t]*$", RegexOptions.Multiline);
    private static readonly Regex QualityLine = new(@"^[ \t]*customRenderPipeline:[ \t]*\{[^}\r\n]*\}[ \t]*$", RegexOptions.Multiline);

    /// <summary>The pipeline a switch goes to: Built-in and URP swap, anything else has none.</summary>
    public static RenderPipelineKind OtherPipeline(RenderPipelineKind kind) => kind switch
    {
        RenderPipelineKind.BuiltIn => RenderPipelineKind.Urp,
        RenderPipelineKind.Urp => RenderPipelineKind.BuiltIn,
        _ => RenderPipelineKind.Unknown,
    };

    /// <summary>Why the project cannot be switched to <paramref name="target"/> automatically;
    ///     null when it can.</summary>
    public static string? Problem(UnityProjectProfile profile, RenderPipelineKind target)
    {
        if (profile.Pipeline == RenderPipelineKind.Hdrp)
            return "项目用的是 HDRP，这里只能在内置管线和 URP 之间切换";
        if (target == RenderPipelineKind.Unknown)
            return "读不出项目现在用的渲染管线";
        if (target == RenderPipelineKind.Urp)
        {
            if (profile.EditorVersion is not { } version)
                return "读不出项目用的 Unity 版本";
            if ((version.Major, version.Minor).CompareTo((2019, 3)) < 0)
                return $"切到 URP 需要 Unity 2019.3 或更新版本，项目用的是 Unity {profile.EditorVersionText}";
        }
        return null;
    }

    /// <summary>The newest switch of this project that has not been restored.</summary>
    public static ImportBackupRecord? LatestOpenRecord(string projectRoot) =>
        ImportBackupStore.List(projectRoot).FirstOrDefault(r => !r.IsRestored && r.Kind == ImportBackupKinds.PipelineSwitch);

    /// <summary>Scans the project as it is and as it would be on <paramref name="target"/>, and
    ///     compares the two. Reads only.</summary>
    public static PipelineSwitchPreview Preview(string projectRoot, RenderPipelineKind target,
        IProgress<PinkScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var profile = UnityProjectProfile.Read(projectRoot);
        string? urpVersion = null;
        string? problem = Problem(profile, target);
        if (target == RenderPipelineKind.Urp && !profile.HasPackage(UrpPackage))
        {
            urpVersion = PinkMaterialRepair.InstalledPackageVersion(profile.EditorVersionText, UrpPackage);
            if (urpVersion.Length == 0)
            {
                urpVersion = null;
                problem ??= $"本机没找到 Unity {profile.EditorVersionText} 自带的 URP，不知道该往包列表里写哪个版本";
            }
        }

        var (before, assumed) = PinkMaterialScanner.Scan(projectRoot,
            current => Assume(current, target, urpVersion), progress, cancellationToken);
        var after = assumed ?? before;
        var pinkBefore = before.Materials.Select(m => m.MaterialPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pinkAfter = after.Materials.Select(m => m.MaterialPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fixedMaterials = pinkBefore.Where(p => !pinkAfter.Contains(p)).Order(StringComparer.OrdinalIgnoreCase).ToList();
        var broken = pinkAfter.Where(p => !pinkBefore.Contains(p)).Order(StringComparer.OrdinalIgnoreCase).ToList();
        var still = pinkAfter.Where(pinkBefore.Contains).Order(StringComparer.OrdinalIgnoreCase).ToList();
        var scriptsAfter = after.BrokenScripts.Select(s => s.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fixedScripts = before.BrokenScripts.Count(s => !scriptsAfter.Contains(s.Path));

        var supplements = PipelineSupplements.Find(projectRoot, after, progress, cancellationToken);
        var plan = PinkMaterialRepair.Plan(projectRoot, after.Without(supplements.WaitingMaterials), cancellationToken);

        var folders = fixedMaterials.Select(p => (Folder: PipelineSupplements.AssetFolderOf(p), Kind: 0))
            .Concat(broken.Select(p => (Folder: PipelineSupplements.AssetFolderOf(p), Kind: 1)))
            .Concat(still.Select(p => (Folder: PipelineSupplements.AssetFolderOf(p), Kind: 2)))
            .GroupBy(x => x.Folder, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PipelineSwitchFolder(g.Key, g.Count(x => x.Kind == 0), g.Count(x => x.Kind == 1), g.Count(x => x.Kind == 2)))
            .OrderByDescending(f => f.Fixed + f.Broken)
            .ThenBy(f => f.AssetFolder, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var gains = fixedMaterials.Count + fixedScripts;
        var advice = (gains, broken.Count) switch
        {
            (0, 0) => PipelineSwitchAdvice.NoChange,
            (_, 0) => PipelineSwitchAdvice.SwitchAndFix,
            (0, _) => PipelineSwitchAdvice.NotWorthwhile,
            var (g, b) when g >= b => PipelineSwitchAdvice.ConsiderSwitching,
            _ => PipelineSwitchAdvice.FixMaterialsInstead,
        };

        return new PipelineSwitchPreview
        {
            From = profile.Pipeline,
            To = target,
            Before = before,
            After = after,
            FixedMaterials = fixedMaterials,
            BrokenMaterials = broken,
            StillPinkMaterials = still,
            FixedScriptCount = fixedScripts,
            Advice = advice,
            SwitchProblem = problem,
            WaitingForSupplementCount = supplements.WaitingMaterials.Count,
            AutoFixCount = plan.Swapped.Count + plan.Graphs.Sum(g => g.Materials.Count),
            LooksDifferentCount = plan.Guessed.Count,
            CannotFixCount = plan.Skipped.Count,
            Folders = folders,
            UrpVersionToInstall = urpVersion,
            HasPostProcessingStack = profile.HasPackage(PostProcessingPackage),
        };
    }

    /// <summary>The exact edits a switch to <paramref name="to"/> makes, without writing
    ///     anything. Throws <see cref="InvalidOperationException"/> with the reason when the
    ///     project cannot be switched automatically.</summary>
    public static PipelineSwitchPlan Plan(string projectRoot, RenderPipelineKind to, string? urpVersionToInstall = null)
    {
        var profile = UnityProjectProfile.Read(projectRoot);
        if (Problem(profile, to) is { } problem)
            throw new InvalidOperationException(problem);
        var graphics = ReadSettings(projectRoot, GraphicsPath)
                       ?? throw new InvalidOperationException("读不了项目的 Graphics 设置（ProjectSettings/GraphicsSettings.asset）");
        var quality = ReadSettings(projectRoot, QualityPath);
        var graphicsLine = GraphicsLine.Match(graphics);
        if (!graphicsLine.Success)
            throw new InvalidOperationException("Graphics 设置里找不到渲染管线这一项");

        var settings = new List<SettingsEdit>();
        var unchanged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var newAssets = new List<NewProjectAsset>();
        ManifestFix? manifest = null;
        var assetPath = "";
        var unityWillCreate = new List<string>();

        if (to == RenderPipelineKind.Urp)
        {
            if (!profile.HasPackage(UrpPackage))
            {
                if (string.IsNullOrWhiteSpace(urpVersionToInstall))
                    throw new InvalidOperationException("不知道该往包列表里写哪个版本的 URP");
                var manifestText = PinkMaterialRepair.ReadText(PinkMaterialRepair.Full(projectRoot, MaterialFixPlan.ManifestPath))
                                   ?? throw new InvalidOperationException("读不了 Packages/manifest.json");
                var added = PinkMaterialRepair.AddManifestDependency(manifestText, UrpPackage, urpVersionToInstall)
                            ?? throw new InvalidOperationException("Packages/manifest.json 的格式没看懂，没法安全写入");
                manifest = new ManifestFix(UrpPackage, urpVersionToInstall, manifestText, added);
            }

            assetPath = UrpFolder + "/UniversalRenderPipelineAsset.asset";
            var rendererPath = UrpFolder + "/UniversalRenderer.asset";
            var assetGuid = ExistingGuid(projectRoot, assetPath);
            if (assetGuid is null)
            {
                assetGuid = System.Guid.NewGuid().ToString("N");
                var rendererGuid = ExistingGuid(projectRoot, rendererPath) ?? System.Guid.NewGuid().ToString("N");
                if (!File.Exists(PinkMaterialRepair.Full(projectRoot, rendererPath)))
                    newAssets.Add(new NewProjectAsset(rendererPath, rendererGuid,
                        Asset("de640fe3d0db1804a85f9fc8f5cadab6", "UniversalRenderer",
                            "  m_RendererFeatures: []\n  m_RendererFeatureMap: \n  m_OpaqueLayerMask:\n    serializedVersion: 2\n    m_Bits: 4294967295\n  m_TransparentLayerMask:\n    serializedVersion: 2\n    m_Bits: 4294967295\n"),
                        Meta(rendererGuid)));
                newAssets.Add(new NewProjectAsset(assetPath, assetGuid,
                    Asset("bf2edee5c58d82540a51f03df9d42094", "UniversalRenderPipelineAsset",
                        "  k_AssetVersion: 9\n  m_RendererType: 1\n  m_RendererData: {fileID: 0}\n  m_RendererDataList:\n"
                        + $"  - {{fileID: 11400000, guid: {rendererGuid}, type: 2}}\n  m_DefaultRendererIndex: 0\n  m_SupportsHDR: 1\n  m_MSAA: 1\n  m_RenderScale: 1\n"
                        + "  m_MainLightRenderingMode: 1\n  m_MainLightShadowsSupported: 1\n  m_AdditionalLightsRenderingMode: 1\n  m_ShadowDistance: 50\n"),
                    Meta(assetGuid)));
            }
            settings.Add(new SettingsEdit(GraphicsPath, graphicsLine.Value,
                Indent(graphicsLine.Value) + $"m_CustomRenderPipeline: {{fileID: 11400000, guid: {assetGuid}, type: 2}}"));
            // 各画质等级没单独指定管线的跟着 Graphics 走，不改
            if (quality is not null)
                unchanged[QualityPath] = quality;
            unityWillCreate.Add("ProjectSettings/URPProjectSettings.asset");
        }
        else
        {
            if (!IsNone(graphicsLine.Value))
                settings.Add(new SettingsEdit(GraphicsPath, graphicsLine.Value, Indent(graphicsLine.Value) + "m_CustomRenderPipeline: {fileID: 0}"));
            if (quality is not null)
            {
                var lines = QualityLine.Matches(quality).Select(m => m.Value).Where(l => !IsNone(l)).Distinct().ToList();
                foreach (var line in lines)
                    settings.Add(new SettingsEdit(QualityPath, line, Indent(line) + "customRenderPipeline: {fileID: 0}"));
                if (lines.Count == 0)
                    unchanged[QualityPath] = quality;
            }
        }

        var alsoBackedUp = manifest is not null && File.Exists(PinkMaterialRepair.Full(projectRoot, LockPath))
            ? new[] { LockPath }
            : Array.Empty<string>();
        return new PipelineSwitchPlan
        {
            From = profile.Pipeline,
            To = to,
            Manifest = manifest,
            PipelineAssetPath = assetPath,
            Settings = settings,
            UnchangedSettings = unchanged,
            NewAssets = newAssets,
            AlsoBackedUp = alsoBackedUp,
            UnityWillCreate = unityWillCreate,
        };
    }

    /// <summary>Backs up what the plan touches, then writes it. Nothing is written when a file
    ///     changed since planning.</summary>
    public static PipelineSwitchResult Apply(GameProject project, PipelineSwitchPlan plan)
    {
        var root = project.Path;
        var edits = plan.Edits.ToList();
        var changed = new List<string>();
        foreach (var file in edits.GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
        {
            var text = PinkMaterialRepair.ReadText(PinkMaterialRepair.Full(root, file.Key));
            var whole = file.Key.Equals(MaterialFixPlan.ManifestPath, StringComparison.OrdinalIgnoreCase);
            if (text is null || file.Any(e => whole ? text != e.OriginalText : !text.Contains(e.OriginalText, StringComparison.Ordinal)))
                changed.Add(file.Key);
        }
        changed.AddRange(plan.UnchangedSettings
            .Where(s => PinkMaterialRepair.ReadText(PinkMaterialRepair.Full(root, s.Key)) != s.Value)
            .Select(s => s.Key));
        changed.AddRange(plan.NewAssets.Where(a => File.Exists(PinkMaterialRepair.Full(root, a.Path))).Select(a => a.Path));
        if (changed.Count > 0)
            return new PipelineSwitchResult(null, [], changed);

        var fresh = plan.NewAssets.Select(a => a.Path).ToList();
        var createdFolder = plan.NewAssets.Count > 0 ? FirstMissingFolder(root, UrpFolder) : null;
        ImportBackupRecord record;
        try
        {
            record = ImportBackupStore.Create(new ImportBackupRecord
            {
                Kind = ImportBackupKinds.PipelineSwitch,
                Engine = "unity",
                ProjectId = project.Id,
                ProjectName = project.Name,
                ProjectPath = root,
                PackageTitle = $"切换渲染管线：{RenderPipelineNames.Of(plan.From)} → {RenderPipelineNames.Of(plan.To)}",
            }, edits.Select(e => e.Path).Concat(plan.AlsoBackedUp).Distinct(StringComparer.OrdinalIgnoreCase));
        }
        catch (InvalidOperationException exception)
        {
            return new PipelineSwitchResult(null, [exception.Message], []);
        }
        if (fresh.Count > 0)
        {
            // 新建的资产记成这次带进来的，还原时放进回收站
            record.NewPaths = fresh;
            record.FreshPaths = fresh;
            record.CreatedFolders = createdFolder is null ? [] : [createdFolder];
            ImportBackupStore.Save(record);
        }

        var failures = new List<string>();
        foreach (var asset in plan.NewAssets)
            if (Write(root, asset.Path, asset.Text, failures))
                Write(root, asset.Path + ".meta", asset.MetaText, failures);
        foreach (var file in edits.GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
        {
            var whole = file.Key.Equals(MaterialFixPlan.ManifestPath, StringComparison.OrdinalIgnoreCase);
            var text = whole ? file.First().NewText
                : file.Aggregate(PinkMaterialRepair.ReadText(PinkMaterialRepair.Full(root, file.Key)) ?? "",
                    (current, edit) => current.Replace(edit.OriginalText, edit.NewText, StringComparison.Ordinal));
            Write(root, file.Key, text, failures);
        }
        return new PipelineSwitchResult(record, failures, []);
    }

    /// <summary>The profile as it would read after the switch: the target pipeline, and URP in
    ///     the packages when the switch installs it.</summary>
    private static UnityProjectProfile Assume(UnityProjectProfile profile, RenderPipelineKind target, string? urpVersion)
    {
        var packages = profile.Packages.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        if (urpVersion is not null)
            packages[UrpPackage] = urpVersion;
        return profile with { Pipeline = target, Packages = packages };
    }

    /// <summary>The outermost folder of <paramref name="folder"/> that does not exist yet; null
    ///     when it all exists.</summary>
    internal static string? FirstMissingFolder(string root, string folder)
    {
        var parts = folder.Split('/');
        for (var i = 1; i <= parts.Length; i++)
        {
            var path = string.Join('/', parts[..i]);
            if (!Directory.Exists(PinkMaterialRepair.Full(root, path)))
                return path;
        }
        return null;
    }

    private static string? ReadSettings(string root, string path) =>
        PinkMaterialRepair.ReadText(PinkMaterialRepair.Full(root, path)) is { } text
            ? text.StartsWith("%YAML", StringComparison.Ordinal)
                ? text
                : throw new InvalidOperationException("项目设置是二进制格式，先在 Unity 的「Edit」›「Project Settings」›「Editor」里把「Asset Serialization」改成「Force Text」")
            : null;

    private static bool IsNone(string line) => Regex.IsMatch(line, @"\{\s*fileID:\s*0\s*\}");

    private static string Indent(string line) => line[..(line.Length - line.TrimStart().Length)];

    private static string? ExistingGuid(string root, string path) =>
        File.Exists(PinkMaterialRepair.Full(root, path))
            ? UnityAssetIndex.Guid(PinkMaterialRepair.Full(root, path + ".meta"), new byte[512])
            : null;

    private static string Asset(string scriptGuid, string name, string fields) =>
        "%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n--- !u!114 &11400000\nMonoBehaviour:\n  m_ObjectHideFlags: 0\n"
        + "  m_CorrespondingSourceObject: {fileID: 0}\n  m_PrefabInstance: {fileID: 0}\n  m_PrefabAsset: {fileID: 0}\n"
        + "  m_GameObject: {fileID: 0}\n  m_Enabled: 1\n  m_EditorHideFlags: 0\n"
        + $"  m_Script: {{fileID: 11500000, guid: {scriptGuid}, type: 3}}\n  m_Name: {name}\n  m_EditorClassIdentifier: \n" + fields;

    private static string Meta(string guid) =>
        $"fileFormatVersion: 2\nguid: {guid}\nNativeFormatImporter:\n  externalObjects: {{}}\n  mainObjectFileID: 11400000\n  userData: \n  assetBundleName: \n  assetBundleVariant: \n";

    private static bool Write(string root, string path, string text, List<string> failures) =>
        PinkMaterialRepair.TryWrite(PinkMaterialRepair.Full(root, path), text, failures, path);
}
