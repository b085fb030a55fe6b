/*
 * Exception whose message is shown to the user as is. It can optionally wrap an inner cause.
 */
namespace BraroLio.Core.Import;

/// <summary>体检或导入没法做下去；消息直接给用户看。</summary>
public sealed class ImportCheckException : Exception
{
    public ImportCheckException(string message) : base(message)
    {
    }

    public ImportCheckException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
