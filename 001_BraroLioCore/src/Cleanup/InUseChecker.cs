using System.Diagnostics;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Cleanup;

/// <summary>
/// 检测"现在有没有编辑器正开着这个工程"。
///
/// <list type="bullet">
///   <item><description>
///     <b>Unity</b>：打开工程时会建 <c>Temp/UnityLockfile</c> 并一直占着。只看它能不能被独占打开，
///     <b>不去读它的内容</b>。
///   </description></item>
///   <item><description>
///     <b>UE</b>：没有锁文件。打开的编辑器会一直开着 <c>Saved/Logs/</c> 下的日志在写，
///     所以看那里有没有被占着的 <c>.log</c>。
///   </description></item>
/// </list>
/// </summary>
public static class ProjectUsageChecker
{
    /// <summary>
    /// 返回"这个工程此刻不能动"的原因；<c>null</c> 表示看起来没人在用。
    /// </summary>
    public static string? FindInUseReason(GameProject project)
    {
        var path = project.Path;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return null;

        if (project.Engine == "unity")
        {
            var lockFile = Path.Combine(path, "Temp", "UnityLockfile");
            if (!IsLocked(lockFile)) return null;
            return "Unity 正在打开这个项目。先在 Unity 里保存并关掉这个项目，再回来清理。";
        }

        if (project.Engine == "unreal")
        {
            var savedLogs = Path.Combine(path, "Saved", "Logs");
            try
            {
                if (Directory.Exists(savedLogs))
                {
                    if (Directory
                        .EnumerateFiles(savedLogs, "*.log", SearchOption.TopDirectoryOnly)
                        .Any(IsLocked))
                        return "UE 编辑器正在打开这个项目（它正在写这个项目的日志）。先在 UE 里保存并关掉项目，再回来清理。";
                }
            }
            catch
            {
                // 看不到日志就看不出来，当成没在用。
            }
        }

        return null;
    }

    /// <summary>
    /// 文件存在、却没法被独占打开，就认为有别的进程正开着它。
    /// </summary>
    internal static bool IsLocked(string file)
    {
        if (!File.Exists(file)) return false;
        try
        {
            // FileShare.None fails with IOException while another process holds the file open; the
            // stream is disposed on return, so the check itself never keeps the file locked.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied means the file can't be judged, so it is treated as not locked rather
            // than in use.
            return false;
        }
    }

    /// <summary>给出的进程名里有没有哪一个正在运行。</summary>
    public static bool IsAnyProcessRunning(IEnumerable<string> processNames)
    {
        foreach (var name in processNames)
        {
            var processes = Array.Empty<Process>();
            try
            {
                processes = Process.GetProcessesByName(name);
                // Returning here still runs the finally block, which disposes every Process object
                // returned for this name.
                if (processes.Length != 0) return true;
            }
            catch
            {
                // 查不到就当这个没在跑
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }
        }
        return false;
    }
}

public sealed record RecycleResult(RecycleStatus Status, string? Error = null);
