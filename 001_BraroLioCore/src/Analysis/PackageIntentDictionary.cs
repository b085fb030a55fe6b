/*
 * Classifies free text, such as a package or asset name, by testing it against a static table of
 * intent rules and reporting which rules it gives evidence for. The input is normalized once:
 * camelCase is split, punctuation is collapsed, the text is lowercased and padded with spaces.
 * Each rule's evidence phrases are normalized the same way and then looked up, as whole words for
 * Latin phrases or as plain substrings for phrases with CJK ideographs. Match lazily yields every
 * matching rule in table order, and HasEvidence asks whether one rule id is among them. The table
 * is shared static state that Initialize can replace with any non-empty set, and later matching
 * reads the replacement.
 */
using System.Text.RegularExpressions;

namespace BraroLio.Core.Analysis;

/// <summary>
/// Deterministic, product-aware knowledge layer used across asset-intake fields.
/// It explains what a package is, in grounded categories that match the existing taxonomy.
/// </summary>
public static class PackageIntentDictionary
{
    /// <summary>
    /// Built-in rule table used until Initialize supplies a non-empty replacement. Each entry is
    /// built from an id, a list of evidence phrases, two further lists and a closing string; only
    /// Id and EvidencePhrases are read in this file. Entries are checked in the order listed, and
    /// one source can satisfy several of them. For example, "Farm Animals Pack" normalizes to "
    /// farm animals pack ", which contains both " farm animals " (farm-pack) and " farm animals
    /// pack " (animal-collection), so Match yields farm-pack first and animal-collection later.
    /// Evidence phrases may mix case and punctuation because Contains normalizes them before
    /// comparing.
    /// </summary>
    private static IReadOnlyList<PackageIntentRule> _rules = new[]
    {
        new PackageIntentRule("cartoon-house", new[] { "cartoon house" },
            new[] { "卡通房屋", "室内房间", "家具", "家居场景" },
            new[] { "cartoon house", "interior room", "furniture", "home interior" }, "场景环境"),
        new PackageIntentRule("sallys-home", new[] { "sallys home" },
            new[] { "住宅室内", "室内房间", "家具", "家居场景" },
            new[] { "sallys home", "interior room", "furniture", "home interior" }, "场景环境"),
        new PackageIntentRule("highlighting", new[] { "highlight", "highlighting", "highlighting system", "object highlighting", "outline", "outline glow", "glow" },
            new[] { "高亮系统", "高亮特效", "边缘发光", "描边高亮" },
            new[] { "highlighting system", "highlight", "glow", "outline" }, "特效包"),
        new PackageIntentRule("yi-photoscans", new[] { "yi photoscans" },
            new[] { "照片扫描素材", "写实扫描", "沙漠堤岸", "沙漠植被", "岩石草地" },
            new[] { "photoscans", "realistic scan", "desert embankment", "desert foliage", "rock grass" }, "场景环境"),
        new PackageIntentRule("far-east-environment", new[] { "far east environment", "asian far east environment" },
            new[] { "亚洲风格", "远东环境", "东方自然环境" },
            new[] { "asian style", "far east environment", "east asian environment" }, "场景环境"),
        new PackageIntentRule("nan-xun", new[] { "nan xun", "nanxun" },
            new[] { "南浔古镇", "江南水乡", "古镇场景" },
            new[] { "nan xun", "jiangnan water town", "ancient town environment" }, "场景环境"),
        new PackageIntentRule("stylescape", new[] { "stylescape" },
            new[] { "风格化自然场景", "风格化植被", "植被环境", "自然场景" },
            new[] { "stylescape", "stylized foliage", "foliage environment", "natural environment" }, "场景环境"),
        new PackageIntentRule("great-tree", new[] { "the great tree" },
            new[] { "巨树场景", "巨树", "奇幻场景", "自然环境" },
            new[] { "great tree environment", "giant tree", "fantasy environment", "natural environment" }, "场景环境"),
        new PackageIntentRule("french-village", new[] { "french village" },
            new[] { "法式村庄", "欧洲村庄", "法式建筑", "乡村小镇" },
            new[] { "french village", "european village", "french architecture", "countryside town" }, "场景环境"),
        new PackageIntentRule("blood-pack", new[] { "blood pack", "blood pack01" },
            new[] { "血液特效包", "血液特效", "血迹贴花", "血液粒子", "血迹" },
            new[] { "blood vfx pack", "blood vfx", "blood decal", "blood particles", "blood stains" }, "特效包"),
        new PackageIntentRule("hdri-marvelous-sky", new[] { "hdri marvelous sky" },
            new[] { "HDRI 天空", "HDRI 贴图", "天空盒", "环境光照", "精美天空" },
            new[] { "hdri sky", "hdri texture", "skybox", "environment lighting", "marvelous sky" }, "材质贴图"),
        new PackageIntentRule("simple-military", new[] { "simple military", "cartoon war" },
            new[] { "卡通军事", "卡通战争", "军事场景", "战争道具", "军事载具" },
            new[] { "cartoon military", "cartoon war", "military scene", "war props", "military vehicles" }, "场景环境"),
        new PackageIntentRule("waterfall-vdb", new[] { "waterfall vdb" },
            new[] { "瀑布 VDB", "瀑布特效", "体积特效", "瀑布" },
            new[] { "waterfall vdb", "waterfall vfx", "volumetric vfx", "waterfall" }, "特效包"),
        new PackageIntentRule("dirt-track-decals", new[] { "dirt track decals" },
            new[] { "泥地车辙贴花", "车辙贴花", "泥土贴花", "地面贴花", "泥地贴花", "车轮痕迹" },
            new[] { "dirt track decals", "tire track decals", "dirt decals", "ground decals", "mud decals", "wheel tracks" }, "材质贴图"),
        new PackageIntentRule("chinese-ancient-architecture", new[] { "中国风古建筑", "the streets of asia" },
            new[] { "中式古建筑", "中国风", "亚洲街景", "街景模型" },
            new[] { "chinese ancient architecture", "chinese style", "asian street", "street scene model" }, "模型资源"),
        new PackageIntentRule("chinese-mountain-town", new[] { "chinese mountain town" },
            new[] { "中式山地小镇", "中国风", "山地小镇", "古建筑" },
            new[] { "chinese mountain town", "chinese style", "mountain town", "ancient architecture" }, "场景环境"),
        new PackageIntentRule("simple-celebrations", new[] { "simple celebrations" },
            new[] { "卡通庆典道具", "庆典道具", "节日装饰", "节日道具", "派对装饰", "卡通风" },
            new[] { "cartoon celebration props", "celebration props", "festive decorations", "festival props", "party decorations", "cartoon" }, "场景环境"),
        new PackageIntentRule("simple-office-interiors", new[] { "simple office interiors" },
            new[] { "卡通办公室", "办公室室内", "办公家具", "卡通风", "办公室" },
            new[] { "cartoon office", "office interiors", "office furniture", "cartoon", "office" }, "场景环境"),
        new PackageIntentRule("simple-dungeons", new[] { "simple dungeons" },
            new[] { "卡通地牢", "地牢场景", "地牢道具", "卡通风" },
            new[] { "cartoon dungeon", "dungeon environment", "dungeon props", "cartoon" }, "场景环境"),
        new PackageIntentRule("sword-slashes", new[] { "sword slashes", "sword slash" },
            new[] { "剑气斩击", "斩击特效", "刀光特效", "武器特效" },
            new[] { "sword slashes", "slash vfx", "weapon vfx", "sword trail" }, "特效包"),
        new PackageIntentRule("goldfish", new[] { "goldfish", "goldfish type", "goldfish collection" },
            new[] { "金鱼", "鱼类", "水生动物", "动物模型", "游泳动作" },
            new[] { "goldfish", "fish", "aquatic animal", "animal model", "swimming animation" }, "角色模型"),
        new PackageIntentRule("fantasy-horde-series", new[] { "fantasy horde" },
            new[] { "卡通风" },
            new[] { "toon" }, "角色模型"),


        // Environment themes
        new PackageIntentRule("fantasy-village", new[] { "fantasy village", "medieval village", "fantasy town" },
            new[] { "奇幻村庄", "中世纪风格", "村庄场景", "场景环境" },
            new[] { "fantasy village", "medieval style", "village scene", "environment" }, "场景环境"),
        new PackageIntentRule("fantasy-dungeon", new[] { "fantasy dungeon", "dungeon crawler", "dungeon pack" },
            new[] { "奇幻地牢", "地牢场景", "地牢探索", "场景环境" },
            new[] { "fantasy dungeon", "dungeon environment", "dungeon crawler", "environment" }, "场景环境"),
        new PackageIntentRule("cyberpunk-city", new[] { "cyberpunk city", "cyber city", "neon city" },
            new[] { "赛博朋克城市", "霓虹城市", "科幻场景", "城市街景" },
            new[] { "cyberpunk city", "neon city", "sci-fi environment", "urban scene" }, "场景环境"),
        new PackageIntentRule("sci-fi-corridor", new[] { "sci fi corridor", "spaceship interior", "space station interior" },
            new[] { "科幻走廊", "飞船内部", "太空站场景", "科幻场景" },
            new[] { "sci-fi corridor", "spaceship interior", "space station scene", "sci-fi environment" }, "场景环境"),
        new PackageIntentRule("zombie-apocalypse", new[] { "zombie apocalypse", "zombie survival", "post apocalyptic city" },
            new[] { "丧尸末日", "末日废土", "生存题材", "场景环境" },
            new[] { "zombie apocalypse", "post-apocalyptic", "survival theme", "environment" }, "场景环境"),
        new PackageIntentRule("western-town", new[] { "western town", "wild west", "cowboy town" },
            new[] { "西部小镇", "西部风格", "牛仔场景", "场景环境" },
            new[] { "western town", "wild west style", "cowboy scene", "environment" }, "场景环境"),
        new PackageIntentRule("pirate-ship", new[] { "pirate ship", "pirate island", "pirate cove" },
            new[] { "海盗船", "海盗题材", "海岛场景", "场景环境" },
            new[] { "pirate ship", "pirate theme", "island scene", "environment" }, "场景环境"),
        new PackageIntentRule("steampunk-city", new[] { "steampunk city", "steampunk workshop" },
            new[] { "蒸汽朋克城市", "蒸汽朋克风格", "场景环境" },
            new[] { "steampunk city", "steampunk style", "environment" }, "场景环境"),
        new PackageIntentRule("haunted-house", new[] { "haunted house", "horror mansion", "haunted mansion" },
            new[] { "鬼屋场景", "恐怖场景", "闹鬼房屋", "场景环境" },
            new[] { "haunted house", "horror environment", "haunted mansion", "environment" }, "场景环境"),
        new PackageIntentRule("farm-pack", new[] { "farm pack", "farm animals", "farm environment" },
            new[] { "农场素材包", "农场场景", "农场动物", "场景环境" },
            new[] { "farm pack", "farm environment", "farm animals", "environment" }, "场景环境"),

        // Prop models
        new PackageIntentRule("sci-fi-weapons", new[] { "sci fi weapons", "futuristic weapons", "laser weapons" },
            new[] { "科幻武器", "未来武器", "武器道具", "道具模型" },
            new[] { "sci-fi weapons", "futuristic weapons", "laser weapons", "prop model" }, "道具模型"),
        new PackageIntentRule("medieval-weapons", new[] { "medieval weapons", "medieval swords" },
            new[] { "中世纪武器", "冷兵器", "武器道具", "道具模型" },
            new[] { "medieval weapons", "melee weapons", "weapon props", "prop model" }, "道具模型"),
        new PackageIntentRule("modern-firearms", new[] { "modern firearms", "modern weapons", "firearms pack" },
            new[] { "现代武器", "枪械道具", "武器道具", "道具模型" },
            new[] { "modern firearms", "firearms pack", "weapon props", "prop model" }, "道具模型"),

        // Vehicle models
        new PackageIntentRule("vehicle-pack", new[] { "vehicle pack", "car pack", "vehicle collection" },
            new[] { "载具合集", "汽车模型", "车辆模型" },
            new[] { "vehicle pack", "car pack", "vehicle collection" }, "车辆模型"),
        new PackageIntentRule("racing-car", new[] { "racing car", "race car", "racing game" },
            new[] { "赛车", "赛车玩法", "车辆模型" },
            new[] { "racing car", "race car", "racing gameplay", "vehicle model" }, "车辆模型"),
        new PackageIntentRule("military-vehicles", new[] { "military vehicles", "army vehicles", "tank pack" },
            new[] { "军事载具", "军用车辆", "坦克", "车辆模型" },
            new[] { "military vehicles", "army vehicles", "tank pack", "vehicle model" }, "车辆模型"),

        // More environments
        new PackageIntentRule("space-station", new[] { "space station", "spaceship interior pack" },
            new[] { "太空站", "航天场景", "科幻场景", "场景环境" },
            new[] { "space station", "spacecraft environment", "sci-fi environment" }, "场景环境"),
        new PackageIntentRule("underwater-scene", new[] { "underwater world", "underwater environment", "coral reef" },
            new[] { "水下世界", "水下场景", "珊瑚礁", "场景环境" },
            new[] { "underwater world", "underwater environment", "coral reef", "environment" }, "场景环境"),
        new PackageIntentRule("snow-village", new[] { "snow village", "winter village", "snowy town" },
            new[] { "雪景村庄", "冬季场景", "场景环境" },
            new[] { "snow village", "winter environment", "environment" }, "场景环境"),
        new PackageIntentRule("desert-oasis", new[] { "desert oasis", "desert town" },
            new[] { "沙漠绿洲", "沙漠场景", "场景环境" },
            new[] { "desert oasis", "desert environment", "environment" }, "场景环境"),
        new PackageIntentRule("tropical-island", new[] { "tropical island", "island paradise" },
            new[] { "热带岛屿", "海岛场景", "场景环境" },
            new[] { "tropical island", "island environment", "environment" }, "场景环境"),
        new PackageIntentRule("sewer-tunnel", new[] { "sewer tunnel", "underground sewer" },
            new[] { "下水道场景", "地下隧道", "场景环境" },
            new[] { "sewer tunnel", "underground environment", "environment" }, "场景环境"),
        new PackageIntentRule("factory-interior", new[] { "factory interior", "industrial factory", "warehouse interior" },
            new[] { "工厂内部", "工业场景", "仓库场景", "场景环境" },
            new[] { "factory interior", "industrial environment", "warehouse interior", "environment" }, "场景环境"),
        new PackageIntentRule("school-classroom", new[] { "school classroom", "classroom pack" },
            new[] { "学校教室", "校园场景", "场景环境" },
            new[] { "school classroom", "campus environment", "environment" }, "场景环境"),
        new PackageIntentRule("hospital-interior", new[] { "hospital interior", "hospital pack" },
            new[] { "医院内部", "医院场景", "场景环境" },
            new[] { "hospital interior", "hospital environment", "environment" }, "场景环境"),

        // Characters / Animals
        new PackageIntentRule("animal-collection", new[] { "animal collection", "wild animals", "farm animals pack" },
            new[] { "动物合集", "动物模型", "角色模型" },
            new[] { "animal collection", "wild animals", "animal model" }, "角色模型"),
        new PackageIntentRule("dinosaur-pack", new[] { "dinosaur pack", "dino pack", "jurassic pack" },
            new[] { "恐龙合集", "恐龙模型", "角色模型" },
            new[] { "dinosaur pack", "dino model", "character model" }, "角色模型"),
        new PackageIntentRule("fantasy-characters", new[] { "fantasy characters", "rpg characters", "fantasy heroes" },
            new[] { "奇幻角色", "角色扮演角色", "角色模型" },
            new[] { "fantasy characters", "rpg characters", "character model" }, "角色模型"),
        new PackageIntentRule("sci-fi-characters", new[] { "sci fi characters", "robot characters", "alien characters" },
            new[] { "科幻角色", "机器人角色", "角色模型" },
            new[] { "sci-fi characters", "robot characters", "character model" }, "角色模型"),

        // UI
        new PackageIntentRule("ui-icon-pack", new[] { "ui icon pack", "game icons", "icon pack" },
            new[] { "UI图标合集", "游戏图标", "UI资源" },
            new[] { "ui icon pack", "game icons", "ui resource" }, "UI资源"),
        new PackageIntentRule("inventory-ui", new[] { "inventory ui", "inventory system ui" },
            new[] { "背包界面", "UI资源" },
            new[] { "inventory ui", "ui resource" }, "UI资源"),

        // VFX
        new PackageIntentRule("vfx-elemental", new[] { "elemental vfx", "elemental effects", "fire ice lightning" },
            new[] { "元素特效", "特效包" },
            new[] { "elemental vfx", "elemental effects", "vfx pack" }, "特效包"),
        new PackageIntentRule("vfx-magic-spells", new[] { "magic spells", "spell effects", "magic vfx pack" },
            new[] { "魔法特效", "技能特效", "特效包" },
            new[] { "magic spells", "spell effects", "vfx pack" }, "特效包"),
        new PackageIntentRule("weather-system", new[] { "weather system", "dynamic weather", "weather effects" },
            new[] { "天气系统", "动态天气", "特效包" },
            new[] { "weather system", "dynamic weather", "vfx pack" }, "特效包"),

        // Props / fashion / furniture
        new PackageIntentRule("clothing-accessories", new[] { "clothing pack", "outfit pack", "character clothing", "accessories pack" },
            new[] { "服装配饰", "角色服装", "道具模型" },
            new[] { "clothing pack", "character clothing", "accessories pack", "prop model" }, "道具模型"),
        new PackageIntentRule("armor-set", new[] { "armor set", "armor pack", "knight armor" },
            new[] { "盔甲套装", "服装配饰", "道具模型" },
            new[] { "armor set", "armor pack", "prop model" }, "道具模型"),
        new PackageIntentRule("furniture-fixtures", new[] { "furniture pack", "furniture set", "home furniture" },
            new[] { "家具装饰", "家具合集", "道具模型" },
            new[] { "furniture pack", "furniture set", "prop model" }, "道具模型"),
        new PackageIntentRule("kitchen-props", new[] { "kitchen props", "kitchenware pack", "kitchen set" },
            new[] { "厨具道具", "厨房场景", "道具模型" },
            new[] { "kitchen props", "kitchenware pack", "prop model" }, "道具模型"),
        new PackageIntentRule("electronics-props", new[] { "electronics pack", "tech props", "computer props" },
            new[] { "电子科技", "电子设备道具", "道具模型" },
            new[] { "electronics pack", "tech props", "prop model" }, "道具模型"),
        new PackageIntentRule("food-drink", new[] { "food pack", "food props", "drink props", "restaurant props" },
            new[] { "食物饮品", "餐饮道具", "道具模型" },
            new[] { "food pack", "food props", "prop model" }, "道具模型"),

        // Textures
        new PackageIntentRule("decal-pack", new[] { "decal pack", "decal set", "wall decals" },
            new[] { "贴花", "贴花合集" },
            new[] { "decal pack", "decal set" }, "材质贴图"),
        new PackageIntentRule("hdri-sky", new[] { "hdri pack", "hdri sky pack", "hdri skybox" },
            new[] { "HDRI贴图", "天空盒" },
            new[] { "hdri pack", "hdri sky pack" }, "材质贴图"),
        new PackageIntentRule("sprite-flipbook", new[] { "sprite pack", "flipbook pack", "2d sprite sheet" },
            new[] { "精灵图", "序列帧动画" },
            new[] { "sprite pack", "flipbook pack" }, "特效包"),

        // Audio / plugin / misc
        new PackageIntentRule("ambient-audio", new[] { "ambient sound pack", "ambient audio pack", "nature ambience" },
            new[] { "环境音效", "音效包" },
            new[] { "ambient sound pack", "ambient audio pack" }, "功能插件"),
        new PackageIntentRule("music-pack", new[] { "music pack", "soundtrack pack", "background music pack" },
            new[] { "背景音乐", "音效包" },
            new[] { "music pack", "soundtrack pack" }, "功能插件"),
        new PackageIntentRule("sfx-pack", new[] { "sound fx pack", "sfx pack", "sound effects pack" },
            new[] { "音效包" },
            new[] { "sound fx pack", "sfx pack" }, "功能插件"),
        new PackageIntentRule("low-poly-style", new[] { "low poly pack", "low poly asset pack", "low poly collection" },
            new[] { "低模风格", "低多边形", "场景环境" },
            new[] { "low poly pack", "low poly style", "environment" }, "场景环境"),
        new PackageIntentRule("top-down-genre", new[] { "top down game", "topdown shooter", "top down rpg" },
            new[] { "俯视角玩法", "游戏模板" },
            new[] { "top-down game", "game template" }, "游戏模板"),
        new PackageIntentRule("vr-experience", new[] { "vr experience", "vr game", "virtual reality pack" },
            new[] { "VR虚拟现实", "游戏模板" },
            new[] { "vr experience", "vr game", "game template" }, "游戏模板"),
        new PackageIntentRule("mobile-game-template", new[] { "mobile game template", "hyper casual game", "mobile game kit" },
            new[] { "移动端", "休闲游戏", "游戏模板" },
            new[] { "mobile game template", "hyper casual game", "game template" }, "游戏模板"),
        new PackageIntentRule("holiday-props", new[] { "christmas pack", "halloween pack", "holiday props" },
            new[] { "节日庆典", "道具模型" },
            new[] { "holiday pack", "prop model" }, "道具模型"),
        new PackageIntentRule("modular-building-kit", new[] { "modular building kit", "modular house kit", "modular dungeon kit" },
            new[] { "模块化建筑套件", "建筑模型" },
            new[] { "modular building kit", "building model" }, "建筑模型"),
        new PackageIntentRule("sports-pack", new[] { "sports pack", "football pack", "basketball pack" },
            new[] { "体育", "道具模型" },
            new[] { "sports pack", "prop model" }, "道具模型"),
        new PackageIntentRule("anime-characters", new[] { "anime character", "anime girl pack", "waifu pack" },
            new[] { "二次元风格", "角色模型" },
            new[] { "anime character", "character model" }, "角色模型"),
        new PackageIntentRule("multiplayer-framework", new[] { "multiplayer framework", "networking framework", "netcode pack" },
            new[] { "联机框架", "功能插件" },
            new[] { "multiplayer framework", "plugin" }, "功能插件"),
        new PackageIntentRule("rpg-inventory-system", new[] { "rpg inventory system", "inventory crafting system", "equipment system" },
            new[] { "背包系统", "合成系统", "功能插件" },
            new[] { "rpg inventory system", "crafting system", "plugin" }, "功能插件"),
    };

    /// <summary>
    /// Exposes whichever table is current: the built-in array at first, or the list stored by the
    /// latest Initialize call that was given rules. Match reads this property, not the field.
    /// </summary>
    public static IReadOnlyList<PackageIntentRule> Rules => _rules;

    /// <summary>
    /// Replaces the entire rule table for all later calls. It does not merge with or append to the
    /// built-in rules. Rules dropped from the new set stop matching everywhere, including in
    /// HasEvidence lookups by id.
    /// </summary>
    public static void Initialize(IEnumerable<PackageIntentRule> newRules)
    {
        // A null or empty argument is ignored, so the table in use stays as it was and can never
        // become empty through this method.
        if (newRules == null || !newRules.Any()) return;
        // ToList builds a new list. Later adds or removes on the caller's collection therefore do
        // not change the table, although the rule objects themselves are shared with the caller.
        _rules = newRules.ToList();
    }

    /// <summary>
    /// Returns every rule that has at least one evidence phrase present in the source, in table
    /// order. Because this is an iterator, nothing runs until the result is enumerated, and each
    /// enumeration normalizes and scans again. An empty result means no phrase matched, or the
    /// source was null or blank.
    /// </summary>
    public static IEnumerable<PackageIntentRule> Match(string source)
    {
        // Null, empty or whitespace-only input ends the sequence with no results instead of
        // throwing. The check runs on first enumeration, not at the call to Match.
        if (string.IsNullOrWhiteSpace(source)) yield break;
        // The source is normalized once per enumeration and reused for every phrase of every rule.
        // Only the phrases are normalized per check, inside Contains.
        var normalized = Normalize(source);
        // The current table is fetched once when the loop starts, so an Initialize call made
        // during an enumeration affects only later enumerations. Any stops at a rule's first
        // matching phrase, so each rule is yielded at most once however many of its phrases
        // appear.
        foreach (var rule in Rules)
            if (rule.EvidencePhrases.Any(phrase => Contains(normalized, phrase))) yield return rule;
    }

    /// <summary>
    /// True when some rule whose Id equals ruleId, ignoring ASCII case, matches the source. Any
    /// stops the underlying enumeration at the first such rule. A null or unknown ruleId, or a
    /// blank source, gives false. "Highlighting" and "highlighting" select the same rule.
    /// </summary>
    public static bool HasEvidence(string source, string ruleId)
        => Match(source).Any(rule => rule.Id.Equals(ruleId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Expects an already normalized, space-padded source and a raw phrase, and decides whether the
    /// phrase occurs in that source. The decision is word-bounded for Latin text and a plain
    /// substring test for CJK text.
    /// </summary>
    private static bool Contains(string normalized, string rawPhrase)
    {
        // The phrase goes through the same Normalize as the source, so "Outline-Glow" or
        // "OutlineGlow" in the table become "outline glow" and line up with normalized input. Trim
        // removes the padding Normalize adds, and this method adds its own padding where it is
        // needed.
        var phrase = Normalize(rawPhrase).Trim();
        // A phrase made only of punctuation or symbols normalizes to nothing. Without this guard
        // the Latin branch would search for a bare double space and the CJK branch would match any
        // source.
        if (string.IsNullOrWhiteSpace(phrase)) return false;
        // CJK text has no spaces between words, so a phrase holding any ideograph is matched
        // anywhere in the source, with no boundary check. Latin phrases are wrapped in single
        // spaces, so only whole words match. The source's own padding lets a match sit at the very
        // start or end. For example, " glowing sword " does not contain " glow ", but " outline
        // glow " does.
        return HasCjk(phrase) ? normalized.Contains(phrase, StringComparison.OrdinalIgnoreCase) : normalized.Contains(" " + phrase + " ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns arbitrary text into lowercase words made only of ASCII letters, digits and ideographs
    /// in U+4E00 to U+9FFF. Words are separated by single spaces, and one space is added at each
    /// end. For example, "FantasyVillagePack_v2.unitypackage" becomes " fantasy village pack v2
    /// unitypackage ", which matches the phrase "fantasy village". A blank input yields just the
    /// two padding spaces.
    /// </summary>
    private static string Normalize(string value)
    {
        // This step splits camelCase by putting a space between an ASCII lowercase letter and the
        // uppercase letter after it. It must run before lowercasing, which would erase those
        // boundaries. Runs of capitals are not split: "HDRISky" stays one word and ends up as
        // "hdrisky". Digits also stay joined to the letters before them, so "BloodPack01" becomes
        // "blood pack01". That matches the phrase "blood pack01" but not " blood pack ".
        var spaced = Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
        // Every run of characters outside ASCII letters, digits and the CJK Unified Ideographs
        // block becomes one space. Underscores, hyphens, dots and apostrophes therefore separate
        // words. Accented letters, kana and ideographs outside that block are dropped to spaces as
        // well, so phrases written in them can never match.
        spaced = Regex.Replace(spaced, @"[^A-Za-z0-9\u4e00-\u9fff]+", " ");
        // Lowercasing with the invariant culture gives the same result on every machine.
        // Collapsing whitespace and trimming leaves exactly one space between words. The added
        // leading and trailing spaces are what let the word-bounded check in Contains match the
        // first and last word.
        return " " + Regex.Replace(spaced.ToLowerInvariant(), @"\s+", " ").Trim() + " ";
    }

    /// <summary>
    /// Tests the same ideograph range that Normalize keeps, so any character it can find in a
    /// normalized phrase is one that survived normalization. A single ideograph is enough to switch
    /// Contains to substring matching for the whole phrase, including any Latin words in it.
    /// </summary>
    private static bool HasCjk(string value) => value.Any(c => c is >= '\u4e00' and <= '\u9fff');
}
