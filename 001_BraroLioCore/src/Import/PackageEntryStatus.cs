namespace BraroLio.Core.Import;

/// <summary>素材包里一个文件和项目比起来是什么情况。</summary>
public enum PackageEntryStatus
{
    /// <summary>项目里没有。</summary>
    New,

    /// <summary>同一位置、同一 GUID，内容一样。</summary>
    Identical,

    /// <summary>项目里有同一 GUID 的文件，只是挪了位置，内容一样。</summary>
    MovedIdentical,

    /// <summary>同一位置、同一 GUID，内容不一样：导入会覆盖。</summary>
    Changed,

    /// <summary>项目里同一 GUID 的文件在别的位置，内容不一样：导入会覆盖那一份。</summary>
    MovedChanged,

    /// <summary>同一位置已有别的 GUID 的文件：Unity 会另存成「名字 1」。</summary>
    PathTaken,
}
