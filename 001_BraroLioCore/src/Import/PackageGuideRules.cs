/*
 * Holds the matching rules the package guide uses for Unity and Unreal content. They say which
 * extensions or name prefixes make a file type, which folder names mean which purpose, which
 * folders hold third-party libraries, and which keywords point to demo scenes and documentation.
 * Every property is init-only, and the defaults are built once as static objects. A custom rule
 * set is therefore made with an object initializer that swaps whole lists. Folder and scene names
 * are compared in Normalize form. DocKeywords, DocIgnoreKeywords and the nested-package keywords
 * keep spaces and punctuation, so they are not in that form.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 素材导览按什么认东西：文件类型、文件夹的用途、说明文档和演示场景的关键词。
/// 名字都先经过 <see cref="Normalize"/>（小写，只留字母和数字）再比。
/// </summary>
public sealed class PackageGuideRules
{
    /// <summary>
    /// One shared instance. Its engine rules point at the static DefaultUnity and DefaultUnreal
    /// objects themselves, not at copies.
    /// </summary>
    public static PackageGuideRules Default { get; } = new();

    /// <summary>
    /// A new PackageGuideRules shares the static Unity rules unless its initializer replaces them.
    /// The Unreal property below works the same way.
    /// </summary>
    public EngineGuideRules Unity { get; init; } = EngineGuideRules.DefaultUnity;

    public EngineGuideRules Unreal { get; init; } = EngineGuideRules.DefaultUnreal;

    /// <summary>场景名或所在文件夹里带这些词的，像是作者拿来展示的主场景。</summary>
    public IReadOnlyList<string> SceneKeywords { get; init; } =
        ["demo", "overview", "showcase", "example", "sample", "preview", "presentation", "main"];

    /// <summary>场景名里带这些词的往后排。</summary>
    public IReadOnlyList<string> SceneLowKeywords { get; init; } = ["test", "empty", "blank", "template", "lightmap"];

    /// <summary>这些文件夹里的场景不是这个素材自己的（第三方库、编辑器工具）。</summary>
    public IReadOnlySet<string> SceneIgnoreFolders { get; init; } = new HashSet<string>
    {
        "plugins", "editor", "textmeshpro", "standardassets", "thirdparty", "startercontent",
    };

    /// <summary>说明文档的扩展名（小写，带点）。</summary>
    public IReadOnlySet<string> DocExtensions { get; init; } = new HashSet<string>
    {
        ".pdf", ".txt", ".md", ".html", ".htm", ".rtf", ".doc", ".docx",
    };

    /// <summary>文件名里带这些词的是说明文档（文件名已转小写）。</summary>
    public IReadOnlyList<string> DocKeywords { get; init; } =
        ["readme", "read me", "read_me", "documentation", "manual", "guide", "getting started", "quickstart", "quick start", "instructions", "说明", "教程"];

    /// <summary>放在这些文件夹里的也算说明文档（文件夹名按 <see cref="Normalize"/> 比开头）。</summary>
    public IReadOnlyList<string> DocFolderKeywords { get; init; } = ["doc", "manual", "readme", "guide", "help", "tutorial"];

    /// <summary>文件名里带这些词的不是给用户看的说明（许可证、更新记录等）。</summary>
    public IReadOnlyList<string> DocIgnoreKeywords { get; init; } =
        ["license", "licence", "eula", "changelog", "change log", "third-party", "thirdparty", "third party", "notice", "credits"];

    /// <summary>小写，只留字母和数字："_Demo Scenes" 变成 "demoscenes"。</summary>
    public static string Normalize(string name)
    {
        // The capacity can be the input length because each kept char maps to exactly one char.
        // For example, "_Demo Scenes" keeps 10 of its 12 characters.
        var kept = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // IsLetterOrDigit accepts letters from any script, so CJK names survive, while spaces,
            // underscores, hyphens and dots are dropped. Characters outside the Basic Multilingual
            // Plane arrive as surrogate halves, which this check rejects.
            if (char.IsLetterOrDigit(ch))
            {
                // Invariant lowercasing makes the result independent of the current culture.
                kept.Append(char.ToLowerInvariant(ch));
            }
        }

        // The result is empty when the name has no letter or digit, as with "__ --".
        return kept.ToString();
    }
}

/// <summary>一个引擎的导览规则。</summary>
public sealed class EngineGuideRules
{
    /// <summary>文件类型，按顺序认；第一条对上的算数。</summary>
    public IReadOnlyList<GuideTypeRule> Types { get; init; } = [];

    /// <summary>文件夹的用途，按顺序认；前两条（场景、演示）排在最前面。</summary>
    public List<FolderGuideRule> Folders { get; init; } = [];

    /// <summary>别人的库、插件放的文件夹（名字已规范化）。</summary>
    public IReadOnlySet<string> LibraryFolders { get; init; } = new HashSet<string>();

    /// <summary>Unity 按名字认的特殊文件夹。</summary>
    public IReadOnlyList<SpecialFolderRule> SpecialFolders { get; init; } = [];

    /// <summary>补充包的名字里带什么词说明它是什么。</summary>
    public IReadOnlyList<NestedPackageRule> NestedPackages { get; init; } = [];

    /// <summary>
    /// Unity rules. File types are matched by extension only, so every Prefixes list stays empty;
    /// ".fbx", for example, lands on "model". The first two folder rules are scenes and demos, and
    /// only the scene rule has an Expect type. The demo and documentation rules have no FromType,
    /// so a folder is never given those purposes from its content alone. LibraryFolders are written
    /// in Normalize form, while SpecialFolders keep names as Unity writes them.
    /// </summary>
    internal static EngineGuideRules DefaultUnity { get; } = new()
    {
        Types =
        [
            new("scene", "场景", [".unity"]),
            new("prefab", "预制体", [".prefab"]),
            new("model", "模型", [".fbx", ".obj", ".blend", ".dae", ".3ds", ".max", ".ma", ".mb"]),
            new("material", "材质", [".mat"]),
            new("texture", "贴图", [".png", ".jpg", ".jpeg", ".tga", ".psd", ".tif", ".tiff", ".exr", ".hdr", ".bmp", ".gif"]),
            new("shader", "着色器", [".shader", ".shadergraph", ".shadersubgraph", ".cginc", ".hlsl", ".compute"]),
            new("script", "脚本", [".cs", ".js"]),
            new("animation", "动画", [".anim", ".controller", ".overridecontroller", ".mask"]),
            new("audio", "音频", [".wav", ".mp3", ".ogg", ".aif", ".aiff", ".flac"]),
            new("font", "字体", [".ttf", ".otf", ".fontsettings"]),
            new("vfx", "特效", [".vfx"]),
        ],
        Folders =
        [
            new("场景", "场景文件在这里，在 Project 窗口里双击打开。", ["scenes", "scene", "maps", "levels"], ["scene"], ["scene"]),
            new("演示", "作者用来展示效果的内容，正式项目里用不上可以不导入。", ["demo", "demos", "example", "examples", "sample", "samples", "showcase"], [], []),
            new("预制体", "做好的成品，直接拖进场景就能用。", ["prefabs", "prefab"], [], ["prefab"]),
            new("模型", "模型文件，拖进场景前最好先配好材质。", ["models", "model", "meshes", "mesh", "fbx"], [], ["model"]),
            new("材质", "材质，拖到模型上就能换上。", ["materials", "material", "mats"], [], ["material"]),
            new("贴图", "图片素材，材质和界面会用到。", ["textures", "texture", "sprites", "images", "tex"], [], ["texture"]),
            new("着色器", "着色器决定材质怎么画出来，不要单独删。", ["shaders", "shader"], [], ["shader"]),
            new("脚本", "代码，挂在物体上才起作用。", ["scripts", "script", "code", "runtime"], [], ["script"]),
            new("动画", "动画片段和动画控制器。", ["animations", "animation", "anims", "animators", "animator"], [], ["animation"]),
            new("音频", "声音素材。", ["audio", "sounds", "sound", "music", "sfx"], [], ["audio"]),
            new("字体", "字体文件。", ["fonts", "font"], [], ["font"]),
            new("说明", "作者写的说明文档。", ["documentation", "docs", "doc", "manual", "readme"], [], []),
        ],
        LibraryFolders = new HashSet<string> { "plugins", "textmeshpro", "standardassets", "thirdparty", "externals", "vendor" },
        SpecialFolders =
        [
            new("Editor", "只在 Unity 编辑器里用的脚本"),
            new("Editor Default Resources", "编辑器工具用的资源"),
            new("Resources", "运行时按名字加载的资源"),
            new("StreamingAssets", "原样打进游戏包里的文件"),
            new("Plugins", "插件和 DLL"),
            new("Gizmos", "场景视图里的图标"),
        ],
        NestedPackages =
        [
            new(["urp", "universal", "lwrp"], "URP 版本"),
            new(["hdrp", "high definition", "highdefinition"], "HDRP 版本"),
            new(["built-in", "builtin", "built in", "standard"], "内置管线版本"),
            new(["demo", "example", "sample"], "示例内容"),
        ],
    };

    /// <summary>
    /// Unreal rules. Only maps are recognized by extension; every other type has no extensions and
    /// is recognized by a name prefix, tried in list order. The mesh folder rule accepts two
    /// FromType values (static and skeletal), and the material rule also accepts material
    /// instances. SpecialFolders and NestedPackages are left at their empty defaults, so Unreal has
    /// neither.
    /// </summary>
    internal static EngineGuideRules DefaultUnreal { get; } = new()
    {
        Types =
        [
            new("map", "关卡", [".umap"]),
            new("blueprint", "蓝图", [], ["BP_", "ABP_", "WBP_"]),
            new("staticmesh", "静态网格体", [], ["SM_", "S_"]),
            new("skeletalmesh", "骨骼网格体", [], ["SK_", "SKM_"]),
            new("materialinstance", "材质实例", [], ["MI_", "MIC_"]),
            new("material", "材质", [], ["M_", "MF_"]),
            new("texture", "贴图", [], ["T_", "TX_"]),
            new("niagara", "Niagara 特效", [], ["NS_", "NE_", "FX_"]),
            new("cascade", "粒子特效", [], ["P_", "PS_"]),
            new("animation", "动画", [], ["A_", "AM_", "AS_", "BS_"]),
            new("sound", "声音", [], ["SW_", "SC_", "Snd_"]),
        ],
        Folders =
        [
            new("关卡", "关卡在这里，在内容浏览器里双击打开。", ["maps", "map", "levels", "level"], ["map"], ["map"]),
            new("演示", "作者用来展示效果的内容。", ["demo", "demos", "example", "examples", "showcase"], [], []),
            new("蓝图", "蓝图，拖进关卡就能用。", ["blueprints", "blueprint", "bp"], [], ["blueprint"]),
            new("网格体", "模型，拖进关卡就能用。", ["meshes", "mesh", "staticmeshes", "models"], [], ["staticmesh", "skeletalmesh"]),
            new("材质", "材质和材质实例。", ["materials", "material"], [], ["material", "materialinstance"]),
            new("贴图", "贴图，材质会用到。", ["textures", "texture"], [], ["texture"]),
            new("特效", "粒子和 Niagara 特效。", ["fx", "vfx", "effects", "particles", "niagara"], [], ["niagara", "cascade"]),
            new("动画", "动画序列和动画蓝图。", ["animations", "animation", "anims"], [], ["animation"]),
            new("声音", "声音素材。", ["audio", "sounds", "sound", "music"], [], ["sound"]),
        ],
        LibraryFolders = new HashSet<string> { "startercontent", "megascans", "developers", "collections" },
    };
}

/// <summary>一种文件类型：Unity 按扩展名认，Unreal 的 .uasset 按名字前缀认。</summary>
public sealed record GuideTypeRule(string Id, string Label, IReadOnlyList<string> Exts, IReadOnlyList<string>? Prefixes = null)
{
    /// <summary>
    /// Turns a null positional Prefixes into an empty list. Building a rule without prefixes
    /// therefore gives an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> Prefixes { get; init; } = Prefixes ?? [];
}

/// <summary>
/// 一种用途的文件夹：名字（规范化后）在 <see cref="Names"/> 里，而且（<see cref="Expect"/> 不空时）
/// 里面有这些类型的文件；名字说明不了时，一种类型占七成以上的文件夹按 <see cref="FromType"/> 认。
/// </summary>
public sealed record FolderGuideRule(string Title, string Text, IReadOnlyList<string> Names, IReadOnlyList<string> Expect, IReadOnlyList<string> FromType);

/// <summary>
/// Name is kept as Unity writes it, with spaces and capitals, as in "Editor Default Resources". It
/// is not in Normalize form.
/// </summary>
public sealed record SpecialFolderRule(string Name, string Text);

/// <summary>
/// Keywords keep spaces and hyphens, as in "high definition" and "built-in", so they are not in
/// Normalize form.
/// </summary>
public sealed record NestedPackageRule(IReadOnlyList<string> Keywords, string Text);
