namespace BraroLio.Core.Import;

/// <summary>
/// 脚本撤回的结果。Removed 指真正删了文件；AlreadyGone 指文件本来就不在。
/// Failures 是没能删掉的脚本路径。
/// </summary>
public sealed record ScriptRemovalResult(ImportBackupRecord Record,
    int Removed,
    IReadOnlyList<string> Failures,
    int AlreadyGone);
