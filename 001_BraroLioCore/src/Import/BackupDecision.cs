namespace BraroLio.Core.Import;

/// <summary>导入前备份怎么做。</summary>
public enum BackupDecision
{
    /// <summary>直接备份，不用问。</summary>
    Automatic,

    /// <summary>要备份的很大：问要不要备份。</summary>
    AskLarge,

    /// <summary>盘上放不下备份：只能不备份导入。</summary>
    AskNoSpace,
}
