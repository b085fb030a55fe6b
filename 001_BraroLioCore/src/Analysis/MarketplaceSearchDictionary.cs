/*
 * Holds one process-wide list of game-marketplace search entries and finds which of them occur
 * inside a free-text query. All of the state is the single static reference _terms. It starts as
 * the built-in table at the bottom of the class, Initialize can swap it for a caller-supplied
 * list, and Terms and Match both read whatever reference is current when they run. No call order
 * is required: Match works against the built-in table until Initialize is called, and Initialize
 * may be called again later to replace the list wholesale. Matching is plain case-insensitive
 * substring search over the raw query, so the query is never split into words.
 */
namespace BraroLio.Core.Analysis;

/// <summary>
/// Match user queries against a dictionary of game-marketplace domain
/// terms so we can expand a short / vague query (e.g. "科幻太空飞船") into a
/// set of alias keywords (e.g. sci-fi, spaceship, space).
/// </summary>
public static class MarketplaceSearchDictionary
{
    /// <summary>
    /// Returns every entry whose Term occurs anywhere in source, ordered from longest Term to
    /// shortest. Because the method is an iterator, nothing runs until the result is enumerated,
    /// and each new enumeration repeats the whole scan and sort, so a caller that reads the result
    /// twice pays twice. A longer hit does not consume its characters. For the query 熊猫, both the
    /// two-character entry 熊猫 (panda) and the one-character entry 熊 (bear) are yielded, in that
    /// order. Entries that share the same Term, such as the two 咖啡 rows, are both yielded.
    /// </summary>
    public static IEnumerable<MarketplaceSearchTerm> Match(string source)
    {
        // Null, empty and all-whitespace queries give an empty sequence rather than an exception.
        // The check sits inside the iterator, so it runs on the first MoveNext, not at the moment
        // Match is called. A query with spaces around real text, such as " 科幻 ", passes this check
        // and is matched normally, because the substring search does not care what surrounds a
        // term.
        if (string.IsNullOrWhiteSpace(source)) yield break;

        // Terms is read once when the loop starts, so an enumeration in progress keeps the list it
        // began with even if Initialize swaps in another one meanwhile. Initialize never edits the
        // old list in place. The full list is sorted on every call, and OrderByDescending is
        // stable, so terms of equal length come out in list order. Length counts UTF-16 code
        // units, so each Chinese character here counts as one. Tracing 科幻太空飞船: no longer term
        // occurs in it, and the hits 科幻, 太空 and 飞船 come out in that order because they are the
        // table's first three rows. Every Term must be non-null, since its Length is read here.
        foreach (var candidate in Terms.OrderByDescending(c => c.Term.Length))
        {
            // OrdinalIgnoreCase compares character codes under a simple case mapping, so case
            // matters only for the Latin letters in the table. A query containing "Pbr" hits both
            // the "PBR" row and the "pbr" row, and "q版" hits both "Q版" and "q版", giving two
            // entries for one word. Chinese characters have no case and must match exactly.
            // Ordinal comparison applies no culture rules, so traditional and simplified forms, or
            // full-width and ASCII letters, count as different characters.
            if (source.Contains(candidate.Term, StringComparison.OrdinalIgnoreCase))
                yield return candidate;
        }
    }

    /// <summary>
    /// Exposes whichever list is current: the built-in array until Initialize succeeds, then the
    /// list that Initialize built. The field is read afresh on every access. A caller that stores
    /// the returned reference therefore keeps a snapshot that later Initialize calls do not change,
    /// while a caller that reads Terms again sees the replacement. Match goes through this property
    /// rather than the field, so it works on exactly what Terms returns at the moment its loop
    /// starts.
    /// </summary>
    public static IReadOnlyList<MarketplaceSearchTerm> Terms => _terms;

    /// <summary>
    /// Replaces the whole dictionary at once and does not merge with the existing entries, so
    /// extending the table means passing the current Terms together with the additions. There is no
    /// locking. The swap is a single reference assignment, so a concurrent reader sees either the
    /// old list or the new one, never a mix of the two. Entries are not inspected here, so
    /// duplicates, overlapping terms and the given order all carry over into Match unchanged.
    /// </summary>
    public static void Initialize(IEnumerable<MarketplaceSearchTerm> newTerms)
    {
        // A null or empty argument is ignored and the current list stays in place, so this method
        // can never clear the dictionary to zero entries. The caller gets no signal that nothing
        // changed. Any() pulls only the first element, but ToList then enumerates the sequence
        // again from the start, so a lazily generated sequence runs its generator twice.
        if (newTerms == null || !newTerms.Any()) return;

        // ToList copies the sequence into a new list held by this class, so later additions to or
        // removals from the caller's collection do not reach the dictionary. The argument's order
        // is kept, and that order decides the yield order among equal-length terms in Match.
        _terms = newTerms.ToList();
    }

    /// <summary>
    /// The default table, used until Initialize succeeds. Each row is built from four strings. Only
    /// Term is read by this class, and the other three travel with the entry to callers of Match.
    /// The comment headers group rows by theme but have no effect: the list is flat, and Match
    /// re-sorts it by Term length. Several Terms appear in more than one row (酒馆, 家具, 商场, 水下, 鸟类,
    /// 贴花, 咖啡). Some Terms sit inside others, such as 直升 in 直升机 or 机器 in 机器人, so one query word can
    /// yield two or more entries. Single-character Terms such as 弩 or 蛇 match inside any longer
    /// word that contains that character.
    /// </summary>
    private static IReadOnlyList<MarketplaceSearchTerm> _terms = new MarketplaceSearchTerm[]
    {
        // --- 科幻风格及场景 ---
        new("科幻", "科幻", "sci-fi", "风格"),
        new("太空", "太空", "space", "科幻"),
        new("飞船", "飞船", "spaceship", "科幻"),
        new("宇宙", "宇宙", "space", "科幻"),
        new("基地", "基地", "base", "场景"),
        new("展厅", "展厅", "showroom", "场景"),
        new("实验", "实验室", "laboratory", "场景"),
        new("机库", "机库", "hangar", "场景"),
        new("赛博", "赛博朋克", "cyberpunk", "风格"),
        new("朋克", "赛博朋克", "cyberpunk", "风格"),
        new("霓虹", "霓虹", "neon", "风格"),
        new("未来", "未来风格", "futuristic", "风格"),

        // --- 工业/废弃 ---
        new("工业", "工业", "industrial", "场景"),
        new("工厂", "工厂", "factory", "场景"),
        new("厂房", "厂房", "factory building", "场景"),
        new("仓库", "仓库", "warehouse", "场景"),
        new("车间", "车间", "workshop", "场景"),
        new("港口", "港口", "harbor", "场景"),
        new("码头", "码头", "dock", "场景"),

        // --- 军事/战争 ---
        new("军事", "军事", "military", "题材"),
        new("战争", "战争", "war", "题材"),
        new("战场", "战场", "battlefield", "场景"),
        new("地堡", "地堡", "bunker", "场景"),
        new("掩体", "地下掩体", "bunker", "场景"),

        // --- 末日/废墟 ---
        new("末日", "末日", "post-apocalyptic", "题材"),
        new("末世", "末日", "post-apocalyptic", "题材"),
        new("废墟", "废墟", "ruins", "场景"),
        new("废土", "废土", "wasteland", "场景"),
        new("废弃", "废弃", "abandoned", "状态"),
        new("破旧", "破旧", "ruined", "状态"),

        // --- 恐怖/阴森 ---
        new("恐怖", "恐怖", "horror", "题材"),
        new("惊悚", "恐怖", "horror", "题材"),
        new("鬼屋", "鬼屋", "haunted house", "场景"),
        new("墓地", "墓地", "cemetery", "场景"),
        new("坟墓", "坟墓", "grave", "场景"),
        new("骷髅", "骷髅", "skeleton", "角色"),
        new("僵尸", "僵尸", "zombie", "角色"),
        new("丧尸", "丧尸", "zombie", "角色"),
        new("亡灵", "亡灵", "undead", "角色"),

        // --- 古代/奇幻/中世纪 ---
        new("中世纪", "中世纪", "medieval", "风格"),
        new("欧式", "欧式", "european", "风格"),
        new("欧洲", "欧式", "european", "风格"),
        new("古代", "古代", "ancient", "风格"),
        new("古风", "古风", "ancient chinese style", "风格"),
        new("国风", "国风", "chinese style", "风格"),
        new("中式", "中式", "chinese style", "风格"),
        new("中国风", "中国风", "chinese style", "风格"),
        new("日式", "日式", "japanese style", "风格"),
        new("古镇", "古镇", "ancient town", "场景"),
        new("古村", "古村", "ancient village", "场景"),
        new("古建", "古建筑", "ancient architecture", "建筑"),
        new("建筑", "建筑", "building", "建筑"),
        new("城堡", "城堡", "castle", "建筑"),
        new("古堡", "古堡", "old castle", "建筑"),
        new("宫殿", "宫殿", "palace", "建筑"),
        new("神庙", "神庙", "temple", "建筑"),
        new("寺庙", "寺庙", "temple", "建筑"),
        new("遗迹", "遗迹", "ruins", "场景"),
        new("遗址", "遗址", "ruins", "场景"),
        new("地牢", "地牢", "dungeon", "场景"),

        // --- 洞穴/地下 ---
        new("山洞", "山洞", "cave", "场景"),
        new("洞穴", "洞穴", "cave", "场景"),
        new("矿洞", "矿洞", "mine cave", "场景"),
        new("溶洞", "溶洞", "karst cave", "场景"),
        new("隧道", "隧道", "tunnel", "场景"),

        // --- 自然/植被 ---
        new("森林", "森林", "forest", "自然"),
        new("丛林", "丛林", "jungle", "自然"),
        new("自然", "自然环境", "natural environment", "自然"),
        new("植物", "植物", "plants", "自然"),
        new("植被", "植被", "foliage", "自然"),
        new("树木", "树木", "trees", "自然"),
        new("草地", "草地", "grassland", "自然"),
        new("草原", "草原", "grassland", "自然"),

        // --- 地形/地貌 ---
        new("山脉", "山脉", "mountains", "自然"),
        new("山地", "山地", "mountain terrain", "自然"),
        new("山体", "山体", "mountain", "自然"),
        new("峡谷", "峡谷", "canyon", "自然"),
        new("悬崖", "悬崖岩壁", "cliff", "自然"),
        new("岩石", "岩石", "rock", "自然"),
        new("石头", "岩石", "rock", "自然"),
        new("石块", "岩石", "rock", "自然"),

        // --- 沙漠/荒漠/雪地 ---
        new("沙漠", "沙漠", "desert", "自然"),
        new("荒漠", "荒漠", "wilderness", "自然"),
        new("戈壁", "戈壁", "gobi desert", "自然"),
        new("雪山", "雪山", "snow mountain", "自然"),
        new("雪景", "雪景", "snow scene", "自然"),
        new("冬季", "冬季", "winter", "自然"),

        // --- 水体 ---
        new("河流", "河流", "river", "水体"),
        new("小河", "小河", "stream", "水体"),
        new("瀑布", "瀑布", "waterfall", "水体"),
        new("湖泊", "湖泊", "lake", "水体"),
        new("海洋", "海洋", "ocean", "水体"),
        new("海岛", "海岛", "island", "水体"),
        new("小岛", "小岛", "island", "水体"),
        new("沙滩", "沙滩", "beach", "水体"),
        new("海底", "海底场景", "underwater scene", "水体"),
        new("水下", "水下场景", "underwater scene", "水体"),
        new("水体", "水体", "water system", "水体"),
        new("水面", "水面", "water surface", "水体"),
        new("水材", "水材质", "water material", "水体"),

        // --- 天空/气象 ---
        new("天空", "天空", "sky", "天空"),
        new("云层", "云层", "clouds", "天空"),

        // --- 室内空间 ---
        new("室内", "室内", "interior", "室内"),
        new("房间", "房间", "room", "室内"),
        new("卧室", "卧室", "bedroom", "室内"),
        new("客厅", "客厅", "living room", "室内"),
        new("厨房", "厨房", "kitchen", "室内"),
        new("家具", "家具", "furniture", "室内"),
        new("家居", "家居场景", "home interior", "室内"),
        new("办公", "办公", "office", "室内"),
        new("教室", "教室", "classroom", "室内"),
        new("商店", "商店", "shop", "室内"),
        new("超市", "超市", "supermarket", "室内"),
        new("商场", "商场", "shopping mall", "室内"),
        new("酒馆", "酒馆", "tavern", "室内"),
        new("咖啡", "咖啡厅", "cafe", "室内"),
        new("餐厅", "餐厅", "restaurant", "室内"),

        // --- 城市/街景 ---
        new("城市", "城市", "city", "城市"),
        new("街道", "街道", "street", "城市"),
        new("街景", "街景", "street scene", "城市"),
        new("小镇", "小镇", "town", "城市"),
        new("城镇", "城镇", "town", "城市"),

        // --- 乡村/农场 ---
        new("村庄", "村庄", "village", "乡村"),
        new("乡村", "乡村", "countryside", "乡村"),
        new("农场", "农场", "farm", "乡村"),

        // --- 路径/道路 ---
        new("道路", "道路", "road", "道路"),
        new("公路", "公路", "highway", "道路"),
        new("赛道", "赛道", "race track", "道路"),
        new("铁轨", "铁轨", "railroad track", "道路"),
        new("铁路", "铁路", "railway", "道路"),

        // --- 美术风格 ---
        new("低模", "低模", "low poly", "风格"),
        new("低面", "低模", "low poly", "风格"),
        new("卡通", "卡通风", "cartoon", "风格"),
        new("Q版", "Q版", "chibi style", "风格"),
        new("q版", "Q版", "chibi style", "风格"),
        new("手绘", "手绘风格", "hand painted", "风格"),
        new("像素", "像素风", "pixel art", "风格"),
        new("写实", "写实风格", "realistic", "风格"),
        new("次世代", "次世代", "next-gen", "风格"),

        // --- 材质/贴图 ---
        new("PBR", "PBR 材质", "pbr material", "材质"),
        new("pbr", "PBR 材质", "pbr material", "材质"),
        new("纹理", "纹理", "texture", "贴图"),
        new("地面", "地面贴图", "ground texture", "贴图"),
        new("贴花", "贴花", "decal", "贴图"),
        new("血迹", "血迹贴花", "blood decal", "贴图"),
        new("血液", "血液特效", "blood vfx", "特效"),
        new("血痕", "血迹贴花", "blood decal", "贴图"),

        // --- UI/交互 ---
        new("图标", "图标", "icons", "UI"),
        new("界面", "界面", "ui", "UI"),

        // --- 特效 ---
        new("技能", "技能特效", "skill vfx", "特效"),
        new("魔法", "魔法特效", "magic vfx", "特效"),
        new("粒子", "粒子特效", "particle vfx", "特效"),
        new("火焰", "火焰", "fire", "特效"),
        new("爆炸", "爆炸", "explosion", "特效"),
        new("烟雾", "烟雾", "smoke", "特效"),
        new("护盾", "护盾特效", "shield vfx", "特效"),
        new("光效", "光效", "light vfx", "特效"),
        new("拖尾", "拖尾特效", "trail vfx", "特效"),
        new("枪口", "枪口闪光", "muzzle flash", "特效"),
        new("弹孔", "弹孔", "bullet hole", "特效"),
        new("描边", "描边高亮", "outline highlight", "特效"),
        new("高亮", "高亮系统", "highlighting system", "特效"),
        new("发光", "边缘发光", "outline glow", "特效"),

        // --- 角色神话类型 ---
        new("动物", "动物模型", "animal model", "角色"),
        new("鸟类", "鸟类", "birds", "角色"),
        new("老虎", "老虎", "tiger", "角色"),
        new("狮子", "狮子", "lion", "角色"),
        new("熊猫", "熊猫", "panda", "角色"),
        new("狐狸", "狐狸", "fox", "角色"),
        new("公鸡", "公鸡", "rooster", "角色"),
        new("人物", "人物角色", "character", "角色"),
        new("女性", "女性角色", "female character", "角色"),
        new("男性", "男性角色", "male character", "角色"),
        new("士兵", "士兵", "soldier", "角色"),
        new("战士", "战士", "warrior", "角色"),
        new("武士", "武士", "samurai", "角色"),
        new("骑士", "骑士", "knight", "角色"),
        new("机器", "机器人", "robot", "角色"),
        new("机甲", "机甲", "mecha", "角色"),
        new("怪物", "怪物", "monster", "角色"),

        // --- 动画/动作 ---
        new("动作", "动作", "animation", "动作"),
        new("动画", "动作", "animation", "动作"),
        new("动捕", "动作捕捉", "motion capture", "动作"),
        new("走路", "走路", "walk", "动作"),
        new("跑步", "跑步", "run", "动作"),
        new("跳跃", "跳跃动作", "jump animation", "动作"),
        new("攻击", "攻击动作", "attack animation", "动作"),
        new("打斗", "打斗动作", "combat animation", "动作"),

        // --- 载具/工具 ---
        new("射击", "射击", "shooting", "射击"),
        new("枪械", "枪械武器", "firearms", "武器"),
        new("武器", "武器道具", "weapon", "武器"),
        new("弓箭", "弓箭", "bow and arrow", "武器"),
        new("刀剑", "刀剑", "sword", "武器"),
        new("坦克", "坦克", "tank", "载具"),
        new("装甲", "装甲车", "armored vehicle", "载具"),
        new("飞机", "飞机", "aircraft", "载具"),
        new("直升", "直升机", "helicopter", "载具"),
        new("战机", "战斗机", "fighter jet", "载具"),
        new("汽车", "汽车", "car", "载具"),
        new("赛车", "赛车", "racing car", "载具"),
        new("自行", "自行车", "bicycle", "载具"),
        new("船舶", "船舶", "ship", "载具"),

        // --- 奇幻生物/角色 ---
        new("奇幻", "奇幻风格", "fantasy", "风格"),
        new("龙族", "龙", "dragon", "角色"),
        new("巨龙", "龙", "dragon", "角色"),
        new("精灵族", "精灵", "elf", "角色"),
        new("矮人", "矮人", "dwarf", "角色"),
        new("兽人", "兽人", "orc", "角色"),
        new("哥布林", "哥布林", "goblin", "角色"),
        new("巫师", "巫师", "wizard", "角色"),
        new("女巫", "女巫", "witch", "角色"),
        new("法师", "法师", "mage", "角色"),
        new("圣骑士", "圣骑士", "paladin", "角色"),
        new("野蛮人", "野蛮人", "barbarian", "角色"),
        new("仙女", "精灵仙女", "fairy", "角色"),
        new("独角兽", "独角兽", "unicorn", "角色"),
        new("凤凰", "凤凰", "phoenix", "角色"),
        new("恶魔", "恶魔", "demon", "角色"),
        new("天使", "天使", "angel", "角色"),
        new("吸血鬼", "吸血鬼", "vampire", "角色"),
        new("狼人", "狼人", "werewolf", "角色"),
        new("药水", "药水道具", "potion", "道具"),
        new("卷轴", "卷轴道具", "scroll", "道具"),
        new("符文", "符文", "rune", "道具"),
        new("水晶", "水晶", "crystal", "道具"),
        new("宝石", "宝石", "gem", "道具"),
        new("宝箱", "宝箱", "chest", "道具"),
        new("酒馆", "酒馆", "tavern", "建筑"),
        new("魔法书", "魔法书", "spellbook", "道具"),
        new("地牢探索", "地牢探索", "dungeon crawler", "玩法"),

        // --- 科幻风格/角色 ---
        new("太空站", "太空站", "space station", "场景"),
        new("外星", "外星生物", "alien", "角色"),
        new("机器人", "机器人", "robot", "角色"),
        new("仿生人", "仿生人", "android", "角色"),
        new("激光", "激光特效", "laser", "特效"),
        new("等离子", "等离子特效", "plasma", "特效"),
        new("全息", "全息投影", "hologram", "特效"),
        new("行星", "星球", "planet", "场景"),
        new("小行星", "小行星", "asteroid", "场景"),
        new("卫星", "卫星", "satellite", "道具"),
        new("驾驶舱", "驾驶舱", "cockpit", "场景"),
        new("无人机", "无人机", "drone", "载具"),
        new("星云", "星云", "nebula", "场景"),
        new("星系", "星系", "galaxy", "场景"),
        new("陨石", "陨石", "meteor", "场景"),

        // --- 军事风格/道具 ---
        new("狙击", "狙击枪", "sniper", "武器"),
        new("霰弹", "霰弹枪", "shotgun", "武器"),
        new("手榴弹", "手榴弹", "grenade", "武器"),
        new("吉普", "吉普车", "jeep", "载具"),
        new("直升机", "直升机", "helicopter", "载具"),
        new("潜艇", "潜艇", "submarine", "载具"),
        new("军舰", "军舰", "warship", "载具"),
        new("战壕", "战壕", "trench", "场景"),
        new("迷彩", "迷彩", "camouflage", "材质"),
        new("弹药", "弹药", "ammo", "道具"),
        new("子弹", "子弹", "bullet", "道具"),
        new("导弹", "导弹", "missile", "武器"),
        new("盔甲", "盔甲", "armor", "道具"),
        new("盾牌", "盾牌", "shield", "道具"),
        new("匕首", "匕首", "dagger", "武器"),
        new("斧头", "斧头", "axe", "武器"),
        new("长矛", "长矛", "spear", "武器"),
        new("弓箭手", "弓箭", "bow", "武器"),
        new("弩", "弩", "crossbow", "武器"),
        new("锤子", "锤子", "hammer", "武器"),

        // --- 西部/港口 ---
        new("牛仔", "牛仔", "cowboy", "角色"),
        new("西部小镇", "西部小镇", "western town", "场景"),
        new("牧场", "牧场", "ranch", "场景"),
        new("马车", "马车", "wagon", "载具"),
        new("警长", "警长", "sheriff", "角色"),
        new("海盗船", "海盗船", "pirate ship", "载具"),
        new("帆船", "帆船", "galleon", "载具"),
        new("海怪", "海怪", "kraken", "角色"),
        new("大炮", "大炮", "cannon", "武器"),

        // --- 蒸汽朋克 ---
        new("蒸汽朋克风", "蒸汽朋克", "steampunk", "风格"),
        new("齿轮", "齿轮", "gear", "道具"),
        new("飞艇", "飞艇", "airship", "载具"),
        new("维多利亚", "维多利亚风格", "victorian", "风格"),

        // --- 恐怖/鬼屋 ---
        new("闹鬼", "闹鬼场景", "haunted", "场景"),
        new("幽灵", "幽灵", "ghost", "角色"),
        new("骷髅头", "骷髅头", "skull", "道具"),
        new("血腥", "血腥特效", "gore", "特效"),
        new("诡异", "诡异氛围", "creepy", "题材"),
        new("精神病院", "精神病院", "asylum", "场景"),
        new("邪教", "邪教题材", "cult", "题材"),

        // --- 农场/谷仓 ---
        new("谷仓", "谷仓", "barn", "建筑"),
        new("农作物", "农作物", "crop", "自然"),
        new("小麦", "小麦", "wheat", "自然"),
        new("奶牛", "奶牛", "cow", "动物"),
        new("拖拉机", "拖拉机", "tractor", "载具"),
        new("粮仓", "粮仓", "silo", "建筑"),
        new("风车", "风车", "windmill", "建筑"),

        // --- 城市建筑 ---
        new("摩天大楼", "摩天大楼", "skyscraper", "建筑"),
        new("公寓", "公寓", "apartment", "建筑"),
        new("地铁", "地铁", "subway", "场景"),
        new("楼顶", "楼顶", "rooftop", "场景"),
        new("广告牌", "广告牌", "billboard", "道具"),
        new("停车场", "停车场", "parking lot", "场景"),
        new("加油站", "加油站", "gas station", "建筑"),
        new("商场", "商场", "mall", "建筑"),
        new("医院", "医院", "hospital", "建筑"),
        new("学校", "学校", "school", "建筑"),
        new("监狱", "监狱", "prison", "建筑"),
        new("消防局", "消防局", "fire station", "建筑"),
        new("教堂", "教堂", "church", "建筑"),
        new("清真寺", "清真寺", "mosque", "建筑"),
        new("下水道", "下水道", "sewer", "场景"),

        // --- 水下/海洋 ---
        new("珊瑚", "珊瑚", "coral", "自然"),
        new("珊瑚礁", "礁石珊瑚礁", "reef", "自然"),
        new("鲨鱼", "鲨鱼", "shark", "动物"),
        new("鲸鱼", "鲸鱼", "whale", "动物"),
        new("海藻", "海藻", "seaweed", "自然"),
        new("沉船", "沉船", "shipwreck", "场景"),
        new("水下", "水下场景", "underwater", "场景"),

        // --- 气候 ---
        new("秋季", "秋季", "autumn", "自然"),
        new("春季", "春季", "spring", "自然"),
        new("夏季", "夏季", "summer", "自然"),
        new("雷暴", "雷暴", "thunderstorm", "特效"),
        new("暴风雪", "暴风雪", "blizzard", "特效"),
        new("沙尘暴", "沙尘暴", "sandstorm", "特效"),
        new("龙卷风", "龙卷风", "tornado", "特效"),
        new("飓风", "飓风", "hurricane", "特效"),
        new("闪电", "闪电", "lightning", "特效"),

        // --- 游戏玩法 ---
        new("第一人称", "第一人称射击", "fps", "玩法"),
        new("角色扮演", "角色扮演", "rpg", "玩法"),
        new("塔防", "塔防玩法", "tower defense", "玩法"),
        new("平台跳跃", "平台跳跃", "platformer", "玩法"),
        new("解谜", "解谜玩法", "puzzle", "玩法"),
        new("沙盒", "沙盒玩法", "sandbox", "玩法"),
        new("肉鸽", "roguelike玩法", "roguelike", "玩法"),
        new("策略游戏", "策略玩法", "strategy", "玩法"),
        new("经营模拟", "经营模拟", "tycoon", "玩法"),
        new("模拟游戏", "模拟游戏", "simulator", "玩法"),
        new("生存游戏", "生存玩法", "survival", "玩法"),

        // --- 动物 ---
        new("狗狗", "狗", "dog", "动物"),
        new("猫咪", "猫", "cat", "动物"),
        new("鹿", "鹿", "deer", "动物"),
        new("狼群", "狼", "wolf", "动物"),
        new("熊", "熊", "bear", "动物"),
        new("兔子", "兔子", "rabbit", "动物"),
        new("蛇", "蛇", "snake", "动物"),
        new("蜘蛛", "蜘蛛", "spider", "动物"),
        new("蝴蝶", "蝴蝶", "butterfly", "动物"),
        new("蜜蜂", "蜜蜂", "bee", "动物"),
        new("恐龙", "恐龙", "dinosaur", "角色"),
        new("鸟类", "鸟类", "birds", "动物"),

        // --- 植被/自然道具 ---
        new("棕榈树", "棕榈树", "palm tree", "自然"),
        new("仙人掌", "仙人掌", "cactus", "自然"),
        new("蘑菇", "蘑菇", "mushroom", "自然"),
        new("蕨类", "蕨类植物", "fern", "自然"),
        new("玫瑰", "玫瑰", "rose", "自然"),
        new("苔藓", "苔藓", "moss", "自然"),
        new("峡谷地形", "峡谷", "canyon", "自然"),
        new("洞穴场景", "洞穴", "cave", "场景"),
        new("岛屿", "岛屿", "island", "自然"),
        new("海滩", "海滩", "beach", "自然"),
        new("湖泊场景", "湖泊", "lake", "水体"),
        new("丛林场景", "丛林", "jungle", "自然"),

        // --- 游戏系统 ---
        new("存档", "存档系统", "save system", "工具"),
        new("对话系统", "对话系统", "dialogue system", "工具"),
        new("背包系统", "背包系统", "inventory system", "工具"),
        new("任务系统", "任务系统", "quest system", "工具"),
        new("寻路", "寻路系统", "pathfinding", "工具"),
        new("程序化生成", "程序化生成", "procedural generation", "工具"),
        new("本地化", "本地化工具", "localization", "工具"),
        new("多人联机", "多人联机", "multiplayer", "工具"),
        new("网络同步", "网络同步", "networking", "工具"),
        new("光线追踪", "光线追踪", "ray tracing", "渲染"),
        new("全局光照", "全局光照", "global illumination", "渲染"),
        new("泛光", "泛光效果", "bloom", "渲染"),

        // --- 风格补充 ---
        new("中世纪风格", "中世纪风格", "medieval", "风格"),
        new("古代风格", "古代风格", "ancient", "风格"),
        new("Q版风格", "Q版风格", "chibi style", "风格"),

        // --- 穿戴/服饰 ---
        new("服装", "服装", "clothing", "服装配饰"),
        new("套装", "服装套装", "outfit", "服装配饰"),
        new("盔甲套装", "盔甲套装", "armor set", "服装配饰"),
        new("帽子", "帽子", "hat", "服装配饰"),
        new("头盔", "头盔", "helmet", "服装配饰"),
        new("靴子", "靴子", "boots", "服装配饰"),
        new("手套", "手套", "gloves", "服装配饰"),
        new("披风", "披风", "cape", "服装配饰"),
        new("配饰", "配饰", "accessory", "服装配饰"),
        new("面具", "面具", "mask", "服装配饰"),
        new("背包", "背包", "backpack", "服装配饰"),

        // --- 电子科技 ---
        new("电子设备", "电子设备", "electronics", "电子科技"),
        new("电脑", "电脑", "computer", "电子科技"),
        new("笔记本电脑", "笔记本电脑", "laptop", "电子科技"),
        new("显示器", "显示器", "monitor", "电子科技"),
        new("手机", "手机", "smartphone", "电子科技"),
        new("平板电脑", "平板电脑", "tablet", "电子科技"),
        new("电线", "电线", "wire", "电子科技"),
        new("线缆", "线缆", "cable", "电子科技"),
        new("电路板", "电路板", "circuit", "电子科技"),
        new("电视机", "电视机", "television", "电子科技"),
        new("音箱", "音箱", "speaker", "电子科技"),
        new("游戏机", "游戏机", "console", "电子科技"),

        // --- 家具道具 ---
        new("家具", "家具", "furniture", "家具装饰"),
        new("沙发", "沙发", "sofa", "家具装饰"),
        new("椅子", "椅子", "chair", "家具装饰"),
        new("桌子", "桌子", "table", "家具装饰"),
        new("书桌", "书桌", "desk", "家具装饰"),
        new("橱柜", "橱柜", "cabinet", "家具装饰"),
        new("衣柜", "衣柜", "wardrobe", "家具装饰"),
        new("书架", "书架", "bookshelf", "家具装饰"),
        new("台灯", "台灯", "lamp", "家具装饰"),
        new("吊灯", "吊灯", "chandelier", "家具装饰"),
        new("家电", "家电", "appliance", "家具装饰"),
        new("冰箱", "冰箱", "refrigerator", "家具装饰"),
        new("烤箱", "烤箱", "oven", "家具装饰"),
        new("水槽", "水槽", "sink", "家具装饰"),

        // --- 食物饮品 ---
        new("甜点", "甜点", "dessert", "食物饮品"),
        new("糖果", "糖果", "candy", "食物饮品"),
        new("巧克力", "巧克力", "chocolate", "食物饮品"),
        new("饼干", "饼干", "cookie", "食物饮品"),
        new("面条", "面条", "noodle", "食物饮品"),
        new("寿司", "寿司", "sushi", "食物饮品"),
        new("汉堡", "汉堡", "burger", "食物饮品"),
        new("咖啡", "咖啡", "coffee", "食物饮品"),
        new("葡萄酒", "葡萄酒", "wine", "食物饮品"),
        new("啤酒", "啤酒", "beer", "食物饮品"),
        new("厨具", "厨具", "kitchenware", "食物饮品"),
        new("餐具", "餐具", "cutlery", "食物饮品"),
        new("杯子", "杯子", "cup", "食物饮品"),

        // --- 自然补充 ---
        new("橡树", "橡树", "oak", "自然"),
        new("松树", "松树", "pine", "自然"),
        new("白桦树", "白桦树", "birch", "自然"),
        new("竹子", "竹子", "bamboo", "自然"),
        new("灌木", "灌木", "bush", "自然"),
        new("巨石", "巨石", "boulder", "自然"),
        new("泥土", "泥土", "dirt", "自然"),
        new("沙地", "沙地", "sand", "自然"),
        new("生物群落", "生物群落", "biome", "自然"),
        new("贴花", "贴花", "decal", "贴花"),
        new("笔刷", "笔刷", "brush", "笔刷"),
        new("HDRI贴图", "HDRI贴图", "hdri", "HDRI"),
        new("印花", "印花贴图", "stamp", "贴花"),
        new("模板贴图", "模板贴图", "stencil", "笔刷"),

        // --- 精灵动画 ---
        new("精灵图", "精灵图", "sprite", "精灵动画"),
        new("精灵图集", "精灵图集", "sprite sheet", "精灵动画"),
        new("序列帧", "序列帧动画", "flipbook", "精灵动画"),

        // --- 玩法补充 ---
        new("横版卷轴", "横版卷轴", "side scroller", "玩法"),
        new("俯视角", "俯视角玩法", "top-down", "玩法"),

        // --- 音频 ---
        new("环境音效", "环境音效", "ambient", "音频"),
        new("音效包", "音效包", "sound fx", "音频"),
        new("背景音乐", "背景音乐", "soundtrack", "音频"),
        new("配音", "配音", "voice over", "音频"),
        new("脚步声", "脚步声", "footstep", "音频"),
        new("循环音效", "循环音效", "loop", "音频"),

        // --- 开发工具补充 ---
        new("行为树", "行为树", "behavior tree", "工具"),
        new("状态机", "状态机", "state machine", "工具"),
        new("物理系统", "物理系统", "physics", "工具"),
        new("布娃娃物理", "布娃娃物理", "ragdoll", "工具"),
        new("关卡设计", "关卡设计工具", "level design", "工具"),
        new("绘制工具", "绘制工具", "painting tool", "工具"),
        new("地形工具", "地形工具", "terrain tool", "工具"),
        new("输入管理", "输入管理", "input management", "工具"),
        new("相机工具", "相机工具", "camera tool", "工具"),
        new("生成式AI", "生成式AI工具", "generative ai", "工具"),

        // --- 教程/VR ---
        new("教程", "教程示例", "tutorial", "教程"),
        new("虚拟现实", "VR虚拟现实", "vr", "VR/AR"),
        new("增强现实", "AR增强现实", "ar", "VR/AR"),
        new("手部追踪", "手部追踪", "hand tracking", "VR/AR"),
        new("传送移动", "传送移动", "teleport", "VR/AR"),
        new("混合现实", "混合现实", "mixed reality", "VR/AR"),

        // --- 移动端 ---
        new("移动端", "移动端", "mobile", "移动端"),
        new("触屏控制", "触屏控制", "touch control", "移动端"),
        new("虚拟摇杆", "虚拟摇杆", "joystick", "移动端"),

        // --- 休闲玩法 ---
        new("休闲游戏", "休闲游戏", "casual game", "玩法"),
        new("超休闲游戏", "超休闲游戏", "hyper casual", "玩法"),

        // --- 游戏系统补充 ---
        new("升级系统", "升级系统", "level up system", "系统"),
        new("技能树", "技能树", "skill tree", "系统"),
        new("合成系统", "合成系统", "crafting system", "系统"),
        new("装备系统", "装备系统", "equipment system", "系统"),
        new("属性系统", "属性系统", "stats system", "系统"),
        new("任务日志", "任务日志", "quest log", "系统"),
        new("成就系统", "成就系统", "achievement system", "系统"),
        new("商店系统", "商店系统", "shop system", "系统"),

        // --- 节日主题 ---
        new("圣诞节", "圣诞节主题", "christmas", "节日"),
        new("万圣节", "万圣节主题", "halloween", "节日"),
        new("复活节", "复活节主题", "easter", "节日"),
        new("新年主题", "新年主题", "new year", "节日"),
        new("情人节", "情人节主题", "valentine", "节日"),
        new("狂欢节", "狂欢节主题", "carnival", "节日"),
        new("节日庆典", "节日庆典", "festival", "节日"),

        // --- 模块化建筑 ---
        new("模块化建筑", "模块化建筑套件", "modular building", "建筑"),
        new("模块化房屋", "模块化房屋", "modular house", "建筑"),
        new("模块化墙体", "模块化墙体", "wall piece", "建筑"),
        new("楼梯构件", "楼梯构件", "staircase", "建筑"),
        new("模块化地牢", "模块化地牢套件", "modular dungeon", "建筑"),

        // --- 后期处理 ---
        new("后期处理", "后期处理特效", "post processing", "渲染"),
        new("景深", "景深效果", "depth of field", "渲染"),
        new("运动模糊", "运动模糊", "motion blur", "渲染"),
        new("色差", "色差效果", "chromatic aberration", "渲染"),
        new("暗角", "暗角效果", "vignette", "渲染"),
        new("调色", "调色效果", "color grading", "渲染"),

        // --- 体育 ---
        new("足球", "足球", "football", "体育"),
        new("篮球", "篮球", "basketball", "体育"),
        new("棒球", "棒球", "baseball", "体育"),
        new("网球", "网球", "tennis", "体育"),
        new("高尔夫", "高尔夫", "golf", "体育"),
        new("滑板", "滑板", "skateboard", "体育"),
        new("滑雪", "滑雪", "skiing", "体育"),
        new("冲浪", "冲浪", "surfing", "体育"),
        new("体育场", "体育场", "stadium", "体育"),

        // --- 联机系统 ---
        new("联机框架", "联机框架", "networking framework", "工具"),
        new("匹配系统", "匹配系统", "matchmaking", "工具"),
        new("排行榜", "排行榜系统", "leaderboard", "工具"),

        // --- 风格补充 ---
        new("二次元", "二次元风格", "anime", "风格"),
        new("萌系", "萌系角色", "moe", "角色"),
        new("卡通渲染", "卡通渲染着色器", "toon shader", "渲染"),
        new("虚拟主播", "虚拟主播角色", "vtuber", "角色"),

        // --- 世界编辑 ---
        new("高度图", "高度图", "heightmap", "工具"),
        new("生物群落绘制", "生物群落绘制工具", "biome painter", "工具"),
        new("植被系统", "植被系统", "vegetation system", "工具"),
        new("草地系统", "草地系统", "grass system", "工具"),
        new("地形侵蚀", "地形侵蚀", "erosion", "工具"),
    };
}
