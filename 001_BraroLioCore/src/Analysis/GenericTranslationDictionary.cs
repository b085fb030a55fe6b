/*
 * Translates English words and short phrases into Chinese through one case-insensitive vocabulary
 * table, and also works in reverse by finding the English keys whose Chinese values occur inside a
 * text. TryTranslatePhrase calls TryTranslateWord for each word and joins the results. FindEnglish
 * searches a reverse list that is cached together with the dictionary instance it was built from.
 * Initialize replaces that instance as a whole, so the next FindEnglish call sees a different
 * reference and rebuilds the reverse list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroLio.Core.Analysis;

/// <summary>
/// 通用词典层：内置扩展词库，可由 .keyword 扁平词典替换。
/// </summary>
public static class GenericTranslationDictionary
{
    /// <summary>
    /// Reverse-lookup cache: the dictionary instance it was built from, plus (Zh, En) pairs kept in
    /// that dictionary's enumeration order and not reordered; null until the first FindEnglish call
    /// that gets past its early return.
    /// </summary>
    private static (object dict, List<(string Zh, string En)> sorted)? _reverse;

    /// <summary>
    /// Lookup follows the current dictionary's OrdinalIgnoreCase comparer, so "Park" and "PARK"
    /// both give "公园".
    /// </summary>
    public static string? TryTranslateWord(string word) =>
        WordToZh.TryGetValue(word, out var z) ? z : null;

    /// <summary>
    /// Returns null unless at least one word is found in the vocabulary, so an empty list or a
    /// phrase of only unknown words gives null.
    /// </summary>
    public static string? TryTranslatePhrase(IReadOnlyList<string> words)
    {
        // Holds one output piece per input word, in input order, whether translated or not.
        var parts = new List<string>();
        var any = false;
        // An unknown word longer than two characters gets only its first letter uppercased and
        // keeps the rest as written, while a word of one or two characters is fully uppercased,
        // for example "ui" becomes "UI".
        foreach (var w in words)
        {
            var z = TryTranslateWord(w);
            if (z != null)
            {
                parts.Add(z);
                any = true;
            }
            else
                parts.Add(w.Length > 2
                    ? char.ToUpperInvariant(w[0]) + w[1..]
                    : w.ToUpperInvariant());
        }

        // Only unknown words were seen, so the reformatted English alone is not returned as a
        // translation.
        if (!any)
            return null;

        // Every piece after the first gets a leading space unless it contains a CJK ideograph, for
        // example ["big","ui","tool"] gives "大型", "UI", "工具" and joins to "大型 UI工具".
        return string.Join("", parts.Select((p, i) =>
            i == 0 || IsChineseLike(p) ? p : " " + p));
    }

    /// <summary>
    /// True when the string is non-null, non-empty and contains at least one character in the CJK
    /// Unified Ideographs range U+4E00 to U+9FFF. A null argument gives false because the lifted
    /// comparison null &gt; 0 is false.
    /// </summary>
    private static bool IsChineseLike(string? c) => c?.Length > 0 && c.Any(x => x >= '\u4E00' && x <= '\u9FFF');

    /// <summary>当前词库（只读视图）。</summary>
    public static IReadOnlyDictionary<string, string> WordToZh => _wordToZh;

    /// <summary>
    /// Returns every English key whose Chinese value appears as an ordinal substring of text.
    /// Several keys can share one value, so text containing "营地" yields "camp", "campsite" and
    /// "camp site".
    /// </summary>
    public static IReadOnlyList<string> FindEnglish(string text)
    {
        // Text that is blank or has no CJK ideograph cannot contain any value, so it returns an
        // empty array without touching the cache.
        if (string.IsNullOrWhiteSpace(text) || !IsChineseLike(text))
            return Array.Empty<string>();

        // The field is read once into a local, so the reference check and the rebuild use the same
        // instance even if Initialize replaces the field in between.
        var dict = _wordToZh;
        // The cache is rebuilt only when it is missing or was built from a different dictionary
        // instance, which happens after Initialize installs a new table.
        if (_reverse == null || !ReferenceEquals(_reverse.Value.dict, dict))
        {
            // Values shorter than two characters are dropped, so single-character entries such as
            // "床" for "bed" or "元" for "meta" are never returned by FindEnglish.
            var pairs = dict.Where(kv => kv.Value.Length >= 2)
                .Select(kv => (Zh: kv.Value, En: kv.Key))
                .ToList();
            _reverse = (dict, pairs);
        }

        // Matches overlap freely: text containing "沼泽地" matches both "沼泽" (swamp) and "沼泽地"
        // (marsh). The result is a new list on each call, in cache order.
        return _reverse.Value.sorted.Where(p => text.Contains(p.Zh, StringComparison.Ordinal)).Select(p => p.En).ToList();
    }

    /// <summary>
    /// Built-in default vocabulary of English keys to Chinese values, with keys compared ignoring
    /// case. Some keys contain spaces, so TryTranslatePhrase, which looks up one word at a time,
    /// only reaches them if the caller passes the spaced form as a single word.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _wordToZh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // 第1层：形容词度 / 性质
        ["big"]="大型",["small"]="小型",["giant"]="巨型",["mini"]="迷你",
        ["old"]="古旧",["new"]="新式",["modern"]="现代",["classic"]="经典",
        ["simple"]="简约",["complex"]="复杂",["advanced"]="高级",["basic"]="基础",
        ["dark"]="暗黑",["light"]="明亮",["bright"]="明亮",["colorful"]="多彩",
        ["clean"]="整洁",["dirty"]="脏污",["broken"]="破损",["damaged"]="损坏",
        ["luxury"]="奢华",["cheap"]="廉价",["premium"]="高级",["deluxe"]="豪华",
        ["mega"]="超大",["super"]="超级",["hyper"]="超级",["extreme"]="极限",
        ["cute"]="可爱",["scary"]="恐怖",["dangerous"]="危险",["safe"]="安全",
        ["fast"]="快速",["slow"]="缓慢",["heavy"]="重型",["light weight"]="轻型",

        // 第2层：场景 / 空间
        ["park"]="公园",["garden"]="花园",["yard"]="庭院",["field"]="田野",
        ["valley"]="山谷",["hill"]="丘陵",["plateau"]="高原",["plain"]="平原",
        ["swamp"]="沼泽",["marsh"]="沼泽地",["oasis"]="绿洲",["volcano"]="火山",
        ["camp"]="营地",["campsite"]="营地",["outpost"]="前哨站",["colony"]="殖民地",
        ["arena"]="竞技场",["coliseum"]="斗兽场",["plaza"]="广场",["square"]="广场",
        ["market"]="市场",["bazaar"]="集市",["port"]="港口",["pier"]="码头",
        ["station"]="车站",["airport"]="机场",["railway"]="铁路",["depot"]="仓库",
        ["farmhouse"]="农舍",["cottage"]="小屋",["cabin"]="小木屋",["hut"]="茅屋",
        ["mansion"]="豪宅",["manor"]="庄园",["villa"]="别墅",["estate"]="庄园",
        ["fortress"]="堡垒",["fort"]="要塞",["stronghold"]="据点",["citadel"]="城堡要塞",
        ["camp site"]="营地",["backyard"]="后院",["courtyard"]="庭院",
        ["hallway"]="走廊",["corridor"]="走廊",["staircase"]="楼梯",["stairs"]="楼梯",
        ["balcony"]="阳台",["terrace"]="露台",["patio"]="露台",["porch"]="门廊",
        ["basement"]="地下室",["attic"]="阁楼",["garage"]="车库",["shed"]="棚屋",
        ["playground"]="游乐场",["gym"]="健身房",["studio"]="工作室",["library"]="图书馆",
        ["museum"]="博物馆",["gallery"]="画廊",["theater"]="剧院",["cinema"]="电影院",
        ["bar"]="酒吧",["club"]="俱乐部",["hotel"]="酒店",["motel"]="汽车旅馆",
        ["airfield"]="机场",["runway"]="跑道",["hangar"]="机库",["silo tower"]="筒仓",
        ["quarry"]="采石场",["mine"]="矿井",["mineshaft"]="矿井",["oilrig"]="钻井平台",
        ["dam"]="水坝",["reservoir"]="水库",["aqueduct"]="引水渠",["fountain"]="喷泉",
        ["pond"]="池塘",["pool"]="水池",["well"]="水井",["stream"]="溪流",
        ["gate"]="大门",["gates"]="大门",["fence"]="栅栏",["fences"]="栅栏",
        ["stairs2"]="楼梯",["column"]="柱子",["columns"]="柱子",["pillar"]="支柱",
        ["arch"]="拱门",["arches"]="拱门",["beam"]="横梁",["beams"]="横梁",
        ["ceiling"]="天花板",["floor"]="地板",["floors"]="地板",["ground"]="地面",
        ["stone wall"]="石墙",["brick"]="砖块",["bricks"]="砖块",["concrete"]="混凝土",
        ["wood"]="木材",["wooden"]="木质",["metal"]="金属",["steel"]="钢铁",
        ["glass"]="玻璃",["marble"]="大理石",["tile"]="瓷砖",["tiles"]="瓷砖",

        // 第3层：物件
        ["box"]="箱子",["boxes"]="箱子",["crate"]="板条箱",["crates"]="板条箱",
        ["barrel"]="木桶",["barrels"]="木桶",["basket"]="篮子",["bag"]="袋子",
        ["bags"]="袋子",["sack"]="麻袋",["bottle"]="瓶子",["bottles"]="瓶子",
        ["jar"]="罐子",["jars"]="罐子",["book"]="书本",["books"]="书本",
        ["clock"]="时钟",["mirror"]="镜子",["mirrors"]="镜子",["vase"]="花瓶",
        ["vases"]="花瓶",["candle"]="蜡烛",["candles"]="蜡烛",["torch"]="火把",
        ["torches"]="火把",["key"]="钥匙",["keys"]="钥匙",["coin"]="硬币",
        ["coins"]="硬币",["money"]="金钱",["gold"]="黄金",["silver"]="白银",
        ["jewelry"]="珠宝",["necklace"]="项链",["ring"]="戒指",["crown"]="皇冠",
        ["flag"]="旗帜",["flags"]="旗帜",["banner"]="横幅",["banners"]="横幅",
        ["sign"]="招牌",["signs"]="招牌",["signage"]="标识牌",["poster"]="海报",
        ["carpet"]="地毯",["rug"]="地毯",["curtain"]="窗帘",["curtains"]="窗帘",
        ["pillow"]="枕头",["pillows"]="枕头",["blanket"]="毯子",["bed"]="床",
        ["beds"]="床",["shelf"]="架子",["shelves"]="架子",["rack"]="支架",
        ["ladder"]="梯子",["rope"]="绳索",["chain"]="锁链",["chains"]="锁链",
        ["net"]="网",["nets"]="网",["basketball"]="篮球",["ball"]="球",["balls"]="球",
        ["toy"]="玩具",["toys"]="玩具",["truck"]="卡车",["trucks"]="卡车",
        ["bus"]="巴士",["train"]="火车",["trailer"]="拖车",["motorcycle"]="摩托车",
        ["bike"]="自行车",["bicycle"]="自行车",["boat"]="小船",["yacht"]="游艇",
        ["cart"]="手推车",["forklift"]="叉车",["crane"]="起重机",["bulldozer"]="推土机",
        ["excavator"]="挖掘机",["star"]="星星",["stars"]="星星",["moon"]="月亮",
        ["sun"]="太阳",["rainbow"]="彩虹",["mist"]="薄雾",["haze"]="霾",
        ["dust"]="尘土",["food"]="食物",["fruit"]="水果",["fruits"]="水果",
        ["vegetable"]="蔬菜",["vegetables"]="蔬菜",["bread"]="面包",["cake"]="蛋糕",
        ["pizza"]="披萨",["drink"]="饮料",["drinks"]="饮料",["meat"]="肉类",
        ["egg"]="鸡蛋",["eggs"]="鸡蛋",["apple"]="苹果",["banana"]="香蕉",

        // 第4层：人物 / 身份
        ["king"]="国王",["queen"]="女王",["prince"]="王子",["princess"]="公主",
        ["guard"]="守卫",["guards"]="守卫",["archer"]="弓箭手",["assassin"]="刺客",
        ["thief"]="盗贼",["merchant"]="商人",["villager"]="村民",["villagers"]="村民",
        ["farmer"]="农夫",["worker"]="工人",["workers"]="工人",["citizen"]="市民",
        ["citizens"]="市民",["crowd"]="人群",["kid"]="儿童",["kids"]="儿童",
        ["child"]="儿童",["children"]="儿童",["baby"]="婴儿",["adult"]="成年人",
        ["elderly"]="老年人",["teacher"]="教师",["student"]="学生",["doctor"]="医生",
        ["nurse"]="护士",["chef"]="厨师",["pilot"]="飞行员",["captain"]="船长",

        // 第5层：动作 / 表情
        ["jump"]="跳跃动作",["jumping"]="跳跃动作",["climb"]="攀爬动作",["climbing"]="攀爬动作",
        ["dance"]="舞蹈动作",["dancing"]="舞蹈动作",["sit"]="坐姿动作",["sitting"]="坐姿动作",
        ["stand"]="站立动作",["standing"]="站立动作",["sleep"]="睡眠动作",["sleeping"]="睡眠动作",
        ["talk"]="对话动作",["talking"]="对话动作",["eat"]="进食动作",["eating"]="进食动作",
        ["crawl"]="爬行动作",["crawling"]="爬行动作",["fall"]="坠落动作",["falling"]="坠落动作",
        ["death"]="死亡动作",["dying"]="死亡动作",["fly"]="飞行动作",["flying"]="飞行动作",
        ["roll"]="翻滚动作",["rolling"]="翻滚动作",["dodge"]="闪避动作",["block"]="格挡动作",
        ["defend"]="防御动作",["cast"]="施法动作",["casting"]="施法动作",

        // 第6层：功能 / 机制
        ["tool"]="工具",["tools"]="工具",["kit"]="套件",["toolkit"]="工具包",
        ["utility"]="实用工具",["utilities"]="实用工具",["system"]="系统",["systems"]="系统",
        ["manager"]="管理器",["builder"]="构建工具",["creator"]="创建工具",["designer"]="设计工具",
        ["viewer"]="查看器",["converter"]="转换工具",["exporter"]="导出工具",["importer"]="导入工具",
        ["optimizer"]="优化工具",["validator"]="校验工具",["cleaner"]="清理工具",["game"]="游戏",
        ["games"]="游戏",["engine"]="引擎",["gameplay"]="玩法机制",["mechanic"]="游戏机制",
        ["mechanics"]="游戏机制",["feature"]="功能",["features"]="功能",

        // 第7层：世界 / 抽象
        ["world"]="世界",["worlds"]="世界",["universe"]="宇宙",["realm"]="领域",
        ["dimension"]="维度",["zone"]="区域",["zones"]="区域",["area"]="区域",
        ["areas"]="区域",["region"]="地区",["biome"]="生物群落",["ecosystem"]="生态系统",
        ["collection"]="合集",["set"]="套装",["sets"]="套装",["series"]="系列",
        ["pack"]="资源包",["packs"]="资源包",["bundle"]="捆绑包",["mega pack"]="超值包",

        // 第8层：通用形容
        ["quantum"]="量子",["meta"]="元",["nova"]="新星",["prime"]="至尊",
        ["core"]="核心",["ultra"]="超级",["ultimate"]="终极",["elite"]="精英",
        ["pro"]="专业",["starter"]="入门",["essential"]="精选",["essentials"]="精选合集",
        ["complete"]="完整版",["master"]="大师",["infinite"]="无限",["eternal"]="永恒",
        ["mystic"]="神秘",["arcane"]="秘法",["celestial"]="天界",["cosmic"]="宇宙",
        ["primal"]="原始",["legendary"]="传奇",["epic"]="史诗",["supreme"]="至高",
        ["royal"]="皇家",["imperial"]="帝国",["golden"]="黄金",["shadow"]="暗影",
        ["shadows"]="暗影",["void"]="虚空",["chaos"]="混沌",["order"]="秩序",
        ["echo"]="回声",["nexus"]="枢纽",["vertex"]="顶点",["prism"]="棱镜",
        ["spectrum"]="光谱",["aurora"]="极光",["zenith"]="巅峰",["horizon"]="地平线",
        ["frontier"]="边境",["genesis"]="创世",["origin"]="起源",["evolution"]="进化",
        ["fusion"]="融合",["synergy"]="协同",["dynasty"]="王朝",["saga"]="传说",
        ["chronicle"]="编年史",["odyssey"]="远征",["vortex"]="涡流",["storm"]="风暴",
        ["blaze"]="烈焰",["frost"]="霜冻",["inferno"]="炼狱",["abyss"]="深渊",["oblivion"]="遗忘之地",
    };

    /// <summary>以 .keyword 扁平词典替换当前词库（空词典时不变）。</summary>
    public static void Initialize(Dictionary<string, string> newDict)
    {
        // A null or empty replacement leaves the current vocabulary and the reverse cache
        // untouched.
        if (newDict == null || newDict.Count == 0)
            return;
        // The entries are copied into a new dictionary with a case-insensitive comparer, so later
        // changes to newDict do not reach the vocabulary. Keys in newDict that differ only in
        // letter case make this constructor throw, and the current vocabulary then stays in place.
        _wordToZh = new Dictionary<string, string>(newDict, StringComparer.OrdinalIgnoreCase);
    }
}
