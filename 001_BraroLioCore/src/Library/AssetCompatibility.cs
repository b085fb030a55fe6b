/*
 * Decides, before import, whether an asset package suits the current project, using only strings:
 * the asset's software type and version, the user's own try-out records, and the project's engine
 * and version. The public Evaluate first runs the private overload, which turns away cross-engine
 * packs, lets the user's latest matching test record win, and otherwise compares versions by the
 * Unity or UE rules. It may then replace an Ok or Unknown Unity result with a render-pipeline
 * warning. CompatResult carries the level with Chinese headline and detail text, and maps the
 * level to a short badge.
 */
namespace BraroLio.Core.Library;

using System;
using System.Collections.Generic;
using System.Linq;
using BraroLio.Core.Import;
using BraroLio.Core.Models;

/// <summary>素材能不能放进项目的判断结果。</summary>
public sealed record CompatResult(CompatLevel Level, string Headline, string Detail)
{
    /// <summary>
    /// Both the rule-based Incompatible and the user's own TestedBad record count as blocking;
    /// TestedCaution and PipelineDiffers do not.
    /// </summary>
    public bool IsIncompatible => (Level is CompatLevel.Incompatible or CompatLevel.TestedBad);

    public string Badge => Level switch
    {
        CompatLevel.Incompatible => "不兼容",
        CompatLevel.TestedBad => "试过不能用",
        CompatLevel.TestedCaution => "试过有小问题",
        CompatLevel.TestedGood => "试过能用",
        CompatLevel.PipelineDiffers => "管线不同",
        CompatLevel.Unknown => "不确定",
        _ => "",
    };
}

/// <summary>
/// 判断一个素材包能不能放进这个项目。
///
/// 判断是本地的纯计算：看素材的软件类型、版本字符串和用户自己记下的试用记录，再和项目的引擎、版本比较。
///
/// 这里的判断是导入前用来**提醒**的；它看的是类型和版本字符串，拿不到资源文件里的
/// 引擎版本——后者归导入前体检。
/// </summary>
public static class AssetCompatibility
{
    /// <summary>
    /// The pipeline arguments are optional, so leaving either out, or passing an unrecognised
    /// value, skips the pipeline check and returns the version verdict unchanged.
    /// </summary>
    public static CompatResult Evaluate(
        string softwareType, string assetVersion, IEnumerable<VersionTest> tests,
        string projectEngine, string projectVersion, string? fileName = null,
        string? assetPipeline = null, string? projectPipeline = null)
    {
        // The version verdict comes first; the pipeline check below only overrides it when it is
        // Ok or Unknown.
        var r = Evaluate(softwareType, assetVersion, tests, projectEngine, projectVersion, fileName);

        // 渲染管线只对 Unity 项目有意义，而且只在版本本来没问题时才报——版本不合适时，报它只是在吓唬人。
        if (softwareType == "Unity" && projectEngine == "unity" && r.Level is CompatLevel.Ok or CompatLevel.Unknown
            && PipelineLabel(assetPipeline) is { } ap && PipelineLabel(projectPipeline) is { } pp && assetPipeline != projectPipeline)
        {
            // The pipeline result replaces the Unknown verdict, so its warning is appended here to
            // keep it visible.
            var hint = r.Level == CompatLevel.Unknown ? "另外，素材的引擎版本没认出来。" : "";
            return new CompatResult(CompatLevel.PipelineDiffers, "渲染管线不同",
                $"素材是{LabelPart(ap)}的，项目用的是{ProjectLabelPart(pp)}：导入后材质多半会变成粉色，"
                + $"要转换材质，或者换用素材的{LabelPart(pp)}版本。导入前体检会列出是哪些材质。{hint}");
        }
        return r;
    }

    /// <summary>
    /// Only builtin, urp and hdrp are recognised; anything else, null included, yields null and
    /// turns the pipeline check off.
    /// </summary>
    private static string? PipelineLabel(string? p) => p switch { "builtin" => "内置管线", "urp" => "URP", "hdrp" => "HDRP", _ => null };
    // 标签要嵌进一句中文里：中文标签直接接上，拉丁字母的标签前后留空格（后面紧跟全角标点时只留前面的）。
    // 判断靠第一个字的码位。
    private static string LabelPart(string s) => s[0] >= 128 ? s : " " + s + " ";
    /// <summary>
    /// For example 'HDRP' becomes ' HDRP' here but ' HDRP ' from LabelPart, while '内置管线' is used as
    /// is by both.
    /// </summary>
    private static string ProjectLabelPart(string s) => s[0] >= 128 ? s : " " + s;

    /// <summary>
    /// Order matters: engine-neutral models and textures return Ok before anything else,
    /// cross-engine packs are rejected next, unknown types stop at Unknown, and only then do test
    /// records and version numbers count.
    /// </summary>
    private static CompatResult Evaluate(string softwareType, string assetVersion, IEnumerable<VersionTest> tests,
        string projectEngine, string projectVersion, string? fileName)
    {
        switch (softwareType)
        {
            case "ThreeD" or "Texture":
                return new(CompatLevel.Ok, "通用素材，Unity、UE 都能用", "模型、贴图不分引擎，导入以后可能要自己配一下材质。");
        }

        // Any project engine other than "unity" is treated as UE, both here and in the version
        // checks below.
        var wanted = projectEngine == "unity" ? "Unity" : "UE";
        switch (softwareType)
        {
            case "Unity":
                if (projectEngine != "unity")
                {
                    return new(CompatLevel.Incompatible, "这是 Unity 的素材", "Unity 的素材包不能直接导入 UE 项目。");
                }
                break;
            case "UnrealEngine":
                if (projectEngine == "unity")
                {
                    return new(CompatLevel.Incompatible, "这是 UE 的素材", "UE 的素材不能直接导入 Unity 项目。");
                }
                break;
            default:
                return new(CompatLevel.Unknown, "没认出是哪个引擎的素材",
                    "不确定能不能用在这个 " + wanted + " 项目上，可以先做一次导入前体检。");
        }

        // 用户自己亲自试过的记录优先。
        if (TestedVersion(tests, projectEngine == "unity", projectVersion) is { } tested)
        {
            return tested;
        }

        if (projectEngine != "unity")
        {
            return UeVersion(assetVersion, projectVersion);
        }
        return UnityVersion(assetVersion, projectVersion, fileName);
    }

    /// <summary>
    /// Majors of 6000 and above are shown without the "Unity " prefix; older year-numbered streams
    /// get it.
    /// </summary>
    private static string StreamName(UnityVersionNumber v) => v.Major >= 6000 ? v.StreamText : "Unity " + v.StreamText;

    /// <summary>
    /// 用户自己记下来"这个版本试过，有没有问题"。
    /// 不看子版本号：同一个 2021.3 系列写下的"正常"能管到 2021.3.30f1。
    /// </summary>
    private static CompatResult? TestedVersion(IEnumerable<VersionTest> tests, bool unity, string projectVersion)
    {
        string engine;
        Func<string, bool> sameStream;
        if (unity)
        {
            // If the project version cannot be parsed, no record can match, and the caller falls
            // through to the normal version rules.
            if (UnityVersionNumber.Parse(projectVersion) is not { } project)
            {
                return null;
            }
            engine = StreamName(project);
            // A record whose version fails to parse never matches.
            sameStream = v => UnityVersionNumber.Parse(v) is { } u && u.SameStream(project);
        }
        else
        {
            if (UeEngineVersions.ParseAssociation(projectVersion) is not { } project)
            {
                return null;
            }
            engine = UeEngineVersions.Text(project);
            // A UE record matches when the first two parsed components equal the project's,
            // whatever follows them.
            sameStream = v => UeEngineVersions.ParseAssociation(v) is { } a && a.Item1 == project.Item1 && a.Item2 == project.Item2;
        }

        var softwareType = unity ? "Unity" : "UnrealEngine";
        // Records still marked "未测试" or with an empty status are ignored; among the rest the most
        // recently updated wins, so a newer record overrides an older verdict for the same stream.
        var hit = tests.Where(t => t.SoftwareType == softwareType && t.Status is not ("未测试" or "")
                && sameStream(t.SoftwareVersion))
            .OrderByDescending(t => t.UpdatedAt).FirstOrDefault();
        if (hit == null)
        {
            return null;
        }
        // An empty or whitespace-only problem description falls back to a generic line saying this
        // is the user's own record.
        var note = hit.ProblemDescription.Trim();
        var detail = note.Length > 0 ? note : "这是你自己记下的试用记录。";
        // Any status not listed here is reported as a minor-problem caution rather than good or
        // bad.
        return hit.Status switch
        {
            "正常" or "推荐版本" or "基本正常" => new(CompatLevel.TestedGood, "在 " + engine + " 上试过，能正常用", detail),
            "无法使用" => new(CompatLevel.TestedBad, "在 " + engine + " 上试过，用不了", detail),
            "有明显问题" => new(CompatLevel.TestedBad, "在 " + engine + " 上试过，问题比较大", detail),
            _ => new(CompatLevel.TestedCaution, "在 " + engine + " 上试过，有小问题", detail),
        };
    }

    private static CompatResult UnityVersion(string assetVersion, string projectVersion, string? fileName)
    {
        // A missing or unparsable project version gives Unknown before the asset is even looked
        // at.
        if (UnityVersionNumber.Parse(projectVersion) is not { } p)
        {
            return new(CompatLevel.Unknown, "读不出项目的 Unity 版本",
                "项目里的 ProjectSettings/ProjectVersion.txt 不见了或内容不对，没法比较版本。");
        }

        // 素材信息里没写版本时，再看文件名里有没有带着制作版本（"Characters_StarterAssets_v3.0_2020.3.27f1"）。
        var fromFile = false;
        // When the stored version does not parse, the file name without its extension is searched
        // instead, so the example above yields 2020.3.27f1 and the text says the version came from
        // the file name.
        var asset = UnityVersionNumber.Parse(assetVersion);
        if (asset is null)
        {
            if (UnityVersionNumber.FromFileName(System.IO.Path.GetFileNameWithoutExtension(fileName)) is { } inName)
            {
                asset = inName;
                fromFile = true;
            }
        }
        if (asset is not { } a)
        {
            return new(CompatLevel.Unknown, "不知道素材是用哪个 Unity 版本做的",
                "没有商店信息，文件名里也没写版本。大多数素材在相近的版本之间都能用，导入前体检会再看一遍。");
        }

        var from = fromFile ? "从文件名看，素材是 " + StreamName(a) + " 做的" : "素材是 " + StreamName(a) + " 做的";
        // 素材比项目新、又不是同一个系列时，旧版本的编辑器用不了。
        if (a > p && !a.SameStream(p))
            return new(CompatLevel.Incompatible, "素材比项目新", from + "，项目是 " + StreamName(p) + "。Unity 不支持把新版本做的场景、预制体拿到旧版本里用。");
        // 差得很远时提醒一下：Unity 6 项目配 2020 以前的素材；年份版本之间差 4 个大版本以上；或者素材是 2017 以前的。
        var gap = p.Major >= 6000 && a.Major < 2020 || p.Major < 6000 && a.Major >= 2017 && p.Major - a.Major >= 4 ? true : a.Major < 2017;
        if (gap)
            return new(CompatLevel.Ok, "老素材，一般能用",
                from + "，比项目的 " + StreamName(p) + " 老很多。导入时 Unity 会自动升级一部分过时的脚本写法，升级不了的会报编译错误。");
        return new(CompatLevel.Ok, "版本合适", from + "，项目是 " + StreamName(p) + "。");
    }

    /// <summary>
    /// Both versions must parse, and an unparsable one on either side ends in Unknown rather than a
    /// guess; whether the project can open what the asset's version saved is left wholly to
    /// CanOpenSavedBy.
    /// </summary>
    private static CompatResult UeVersion(string assetVersion, string projectVersion)
    {
        if (UeEngineVersions.ParseAssociation(projectVersion) is not { } project)
        {
            return new(CompatLevel.Unknown, "读不出项目的 UE 版本", "项目用的可能是自己编译的源码版引擎，.uproject 里没写版本号。");
        }
        if (UeEngineVersions.ParseAssociation(assetVersion) is not { } asset)
        {
            return new(CompatLevel.Unknown, "不知道素材是用哪个 UE 版本做的", "素材里没写引擎版本。导入前体检会读资源文件里的版本号，再告诉你打不打得开。");
        }
        if (!UeEngineVersions.CanOpenSavedBy(project, asset))
        {
            return new(CompatLevel.Incompatible, "素材比项目新",
                $"素材是 {UeEngineVersions.Text(asset)} 的，项目是 {UeEngineVersions.Text(project)}。UE 打不开新版本保存的资源，也没法降级。");
        }
        return new(CompatLevel.Ok, "版本合适", $"素材是 {UeEngineVersions.Text(asset)} 的，项目是 {UeEngineVersions.Text(project)}。");
    }
}
