/*
 * IOException raised when an interrupted data swap cannot be finished or undone.
 */
namespace BraroLio.Core.Data;

public sealed class DataRestoreRecoveryException : IOException
{
    public DataRestoreRecoveryException(Exception innerException)
        : base("数据切换还未收尾。请关闭可能占用数据文件的程序，再重新打开技艺宝盒。", innerException)
    {
    }
}
