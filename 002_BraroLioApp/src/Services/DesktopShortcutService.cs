using System.Runtime.InteropServices;

namespace BraroLio.App.Services;

/// <summary>创建或刷新桌面快捷方式的结果。</summary>
public sealed record DesktopShortcutResult(bool Success, bool UpdatedExisting, string Message);

/// <summary>
/// 桌面上的「技艺宝盒」快捷方式（.lnk），通过 Windows 自带的 WScript.Shell 写入，指向当前程序。
/// </summary>
public sealed class DesktopShortcutService : IDesktopShortcutService
{
    private const string ShortcutName = "技艺宝盒.lnk";

    private static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    public bool ShortcutExists() => File.Exists(ShortcutPath);

    public DesktopShortcutResult TryCreateOrUpdate()
    {
        var target = Environment.ProcessPath;
        if (string.IsNullOrEmpty(target))
            return new DesktopShortcutResult(false, false, "找不到软件自己的位置。");
        var existed = ShortcutExists();
        object? shell = null;
        object? link = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("这台电脑上没有可用的快捷方式组件。");
            shell = Activator.CreateInstance(shellType)!;
            dynamic dynShell = shell;
            link = dynShell.CreateShortcut(ShortcutPath);
            dynamic dynLink = link!;
            dynLink.TargetPath = target;
            dynLink.WorkingDirectory = Path.GetDirectoryName(target);
            dynLink.IconLocation = target + ",0";
            dynLink.Save();
            return new DesktopShortcutResult(true, existed, "");
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return new DesktopShortcutResult(false, existed, ex.Message);
        }
        finally
        {
            if (link is not null && Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }
}
