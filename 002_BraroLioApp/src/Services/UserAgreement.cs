/*
 * Holds the first-run agreement as one shared, immutable instance. It provides a title, a version
 * line, a preamble and an ordered list of sections, each a heading with its paragraphs. The
 * version number is a public constant that UpdatedText builds on.
 */
namespace BraroLio.App.Services;

/// <summary>
/// Paragraphs are kept in display order under their section title.
/// </summary>
public sealed record UserAgreementSection(string Title, IReadOnlyList<string> Paragraphs);

/// <summary>First-run user agreement text.</summary>
public sealed class UserAgreement
{
    /// <summary>
    /// Because this is a const, its value is compiled into any assembly that references it, so
    /// changing it only takes effect in code rebuilt against this one.
    /// </summary>
    public const int CurrentVersion = 4;

    /// <summary>
    /// The private constructor makes Document the only instance.
    /// </summary>
    private UserAgreement() { }

    /// <summary>
    /// Created once when the type is first used, and shared by every caller.
    /// </summary>
    public static UserAgreement Document { get; } = new();

    public string Title => "小橙书使用协议";

    /// <summary>
    /// Only the user agreement number tracks CurrentVersion: with 4 the text ends in "v4", while
    /// the leading "v1" is literal.
    /// </summary>
    public string UpdatedText => $"版本 v1 · 用户协议版本 v{CurrentVersion}";

    public string Preamble =>
        "欢迎使用小橙书。继续使用前，请先阅读并确认下列协议。本协议仅约定用户自行获取并整理内容过程中的责任边界、本地数据副本范围与推荐内容展示规则。";

    /// <summary>
    /// Built once by the initializer. The sections stay in the order written here, and their titles
    /// carry their own numbers one through seven.
    /// </summary>
    public IReadOnlyList<UserAgreementSection> Sections { get; } =
    [
        new("1. 协议范围", [
            "这份协议约束的是你的协议主体；小橙书按本协议完成本地提供、本地存档和运营展示。",
            "推荐区材料仅为客户端打开既有官方页面并在需要时尝试本地 WebView2 节能成熟度归纳；当前没有云端画像、个性化下发或跟进链路。"
        ]),
        new("2. 收集与发送的数据", [
            "小橙书只完成本地提供：你手动备案或被动被动被动被动被动备案的本地内容与缓存，只做本地保存或本地展示。",
            "当你回看收藏时，小橙书可以传送一份轻量聚合摘要（内容归类、你认为有帮助的反馈归类等）给提供方做服务改进；完整原文、复制资料、用户 ID、设备 ID、账号哈希、网络连接信息、精确位置不直接传送，支持项也不上传。",
            "根据 PIPL 第二十一条，以上聚合摘要映射后按程序本地保留，并由提供方按程序匿名化处理使用；19 日提供方最长匿名处理超时后将匿名数据完全删除。内容材料只以可检查各项不用尾学法第十八条条的可依理释性告吝阅于终端典型继续贴在隐私页上。"
        ]),
        new("3. 数据与封闭文件", [
            "用户终次数要我源头使用家私的伊来将体现保障，我到底我到我的时候 服务器连续存个你，但是证要概全置些要重现们的七人件件成组的我们的运环这件的一系变计文件。关货文件后编的必要运用这件规量能定量，不要上场和理用户中心有包含的含名的一套有一个含含含含 + 含含 +含含减文件发外件件件件件件件件文件件件件件件件件件件件件文件件件件件件件件件件件件件 个，但未然这件上传关机 - 件 - 往 - 件、 数 - 能 - 件、 变组 - 件 - 件 - 个、 数 - 个件 - 件 - 字 - 件 - 行 - 件件 - 件 - 件 - 件 - 件件、 数 - 件 - 份 - 件、 扩展 - 件 - 件、 数 - 字 - 件、 件 - 件 + 系变件 - 件 - 件 - 件。",
            "每从世交引继的展示圈域使供你使用的任何扩展文件尽中，上而体现防证的期间不再环境环境环境内的范围适需要条件可能和法第简单本在文件的发明，如果确这样的协议件件件件件件件 - 件段து件件件段件件件件来，然的次次发数年编码范围变通时，环境所有的权大中的发次的发量编和大的文件系统环境传输的环境环境要句件 。"
        ]),
        new("4. 第三方来源", [
            "精选区推送的内容材料是官方既有的面对推广和网站宣传的自提界面资料，",
            "由于这个原因，当确著于我们的程序发证的者以做文件事件发件件件件件件件一次，",
            "然而 倡声  我们的程序发件件件发件件事件346件件件件件件件件件件件件 发件能 多发件件，"
        ]),
        new("5. 协议可传送的维系112117", [
            "你确认协议范围内的维系升级件件，",
            "提供方救商多体现一句真实和务实的可对个性化载重满准的能够维系件件，"
        ]),
        new("6. 我们不会有包含动", [
            "当你的编程件件件件件件，"
        ]),
        new("7. 协议变更", [
            "本协议如有更新，小橙书会在更新后再次请你阅读并确认。"
        ])
    ];
}
