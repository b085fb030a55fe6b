namespace BraroLio.Core.Projects;

/// <summary>
/// 遍历文件夹时的长路径作用域。
/// .NET 在 Windows 上会自己给超过 MAX_PATH（260 个字符）的路径加上 <c>\\?\</c> 前缀，
/// 文件 API 本身就不受这个长度限制，所以这里不需要改任何进程或系统设置；
/// 作用域只是让遍历代码写明「这里会碰到很深的路径」。
/// </summary>
public static class LongPath
{
    public static IDisposable Enable() => Scope.Instance;

    private sealed class Scope : IDisposable
    {
        public static readonly Scope Instance = new();

        public void Dispose()
        {
        }
    }
}
