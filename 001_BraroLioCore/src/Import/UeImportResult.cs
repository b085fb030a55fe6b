namespace BraroLio.Core.Import;

/// <summary>
/// 一次 UE 复制的结果。停下或出错时 Copied / CopiedBytes 是停下前已经复制好的。
/// </summary>
public sealed record UeImportResult(int Copied, long CopiedBytes, bool Cancelled = false, string? Error = null)
{
    public bool Succeeded => !Cancelled && Error == null;
}
