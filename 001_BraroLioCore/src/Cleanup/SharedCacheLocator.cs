/*
 * Locates the shared Epic launcher VaultCache folders and the Unreal shared DerivedDataCache
 * folder from a SharedCacheOptions set of paths. Vault candidates come from VaultCacheDirectories
 * entries in the [Launcher] section of each settings file, followed by the default folder. Each
 * candidate is normalized by FullPath, must end in a folder of the expected name, and must pass
 * CacheFolderGuard.ValidateCacheFolder, whose non-null return means rejection. Unreadable files
 * and malformed paths are skipped rather than thrown.
 */
namespace BraroLio.Core.Cleanup;

/// <summary>
/// 查找共享缓存时用到的位置。
/// </summary>
public sealed class SharedCacheOptions
{
    /// <summary>Epic 启动器的设置文件，从里面读它登记的 VaultCache 目录。</summary>
    public IReadOnlyList<string> EpicLauncherSettingsFiles { get; init; } = [];

    /// <summary>Epic 启动器没写进设置时的默认值。</summary>
    public string DefaultVaultCacheFolder { get; init; } = "";

    /// <summary>Unreal Engine 的共享派生数据缓存的位置，不写进启动器设置，只有默认值。</summary>
    public string UnrealSharedDerivedDataCacheFolder { get; init; } = "";

    /// <summary>按本机的默认位置填好。</summary>
    public static SharedCacheOptions Default()
    {
        // Paths are built from the current user's local app data folder and the machine-wide
        // program data folder; nothing here checks that they exist.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var epic = Path.Combine(local, "EpicGamesLauncher", "Saved", "Config");
        return new SharedCacheOptions
        {
            EpicLauncherSettingsFiles =
            [
                Path.Combine(epic, "Windows", "GameUserSettings.ini"),
                Path.Combine(epic, "WindowsEditor", "GameUserSettings.ini"),
            ],
            DefaultVaultCacheFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "VaultCache"),
            UnrealSharedDerivedDataCacheFolder = Path.Combine(local, "UnrealEngine", "Common", "DerivedDataCache"),
        };
    }
}

/// <summary>
/// 找出 Epic 启动器的 VaultCache 和 Unreal Engine 的共享派生数据缓存文件夹。
/// <b>只读真实的设置和默认位置，不猜安装目录</b>。
/// </summary>
public static class SharedCacheLocator
{
    /// <summary>
    /// 查找所有存在的、合法的**共享 Vault 缓存**。
    /// </summary>
    public static IReadOnlyList<string> FindVaultCacheFolders(SharedCacheOptions options)
    {
        var candidates = new List<string>();

        // Epic 启动器设置里登记的目录
        foreach (var settingsFile in options.EpicLauncherSettingsFiles)
            candidates.AddRange(ReadVaultCacheDirectories(settingsFile));

        if (!string.IsNullOrWhiteSpace(options.DefaultVaultCacheFolder))
            candidates.Add(options.DefaultVaultCacheFolder);

        var result = new List<string>();
        foreach (var candidate in candidates)
        {
            var full = FullPath(candidate);
            if (full is null) continue;
            // 路径结尾必须真是个叫 VaultCache 的文件夹 —— 不然一份配成 "D:\" 的配置文件
            // 就会让清理器把整个盘扫一遍、觉得到处都是缓存
            if (!string.Equals(Path.GetFileName(full), "VaultCache", StringComparison.OrdinalIgnoreCase)) continue;
            if (CacheFolderGuard.ValidateCacheFolder(full, full, true) is not null) continue; // 没通过文件夹检查的不算
            // Duplicates are dropped case-insensitively, keeping the first occurrence, so a
            // settings entry that repeats the default folder appears once and ahead of it.
            if (!result.Contains(full, StringComparer.OrdinalIgnoreCase)) result.Add(full);
        }
        return result;
    }

    /// <summary>
    /// 查找 Unreal Engine 的**共享派生数据缓存**；不存在或没通过检查就返回 null。
    /// </summary>
    public static string? FindUnrealSharedDerivedDataCache(SharedCacheOptions options)
    {
        // The configured path gets the same normalization and folder-name check as vault
        // candidates; an empty option makes FullPath return null, so the result is null.
        var folder = FullPath(options.UnrealSharedDerivedDataCacheFolder);
        if (folder is null
            || !string.Equals(Path.GetFileName(folder), "DerivedDataCache", StringComparison.OrdinalIgnoreCase)
            || CacheFolderGuard.ValidateCacheFolder(folder, folder, true) is not null) return null;
        return folder;
    }

    /// <summary>
    /// 从 Epic 启动器设置文件的 <c>[Launcher]</c> 段读出 <c>VaultCacheDirectories</c> 登记的目录。
    /// </summary>
    internal static IEnumerable<string> ReadVaultCacheDirectories(string? file)
    {
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return [];
        string[] lines;
        try { lines = File.ReadAllLines(file); }
        catch { return []; } // 权限不够、被锁住、读损即放弃——漏掉一个路径也不会误删任何东西

        var result = new List<string>();
        var inLauncherSection = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Any bracketed line switches sections, so entries are only collected between
            // [Launcher] and the next header.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inLauncherSection = string.Equals(line, "[Launcher]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inLauncherSection) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            // Example: +VaultCacheDirectories="D:/Vault/VaultCache" gives the name
            // VaultCacheDirectories and, after the quotes are trimmed, the value
            // D:/Vault/VaultCache; a line with no '=' or starting with '=' was already skipped
            // above.
            var name = line[..eq].Trim().TrimStart('+');
            if (!string.Equals(name, "VaultCacheDirectories", StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(eq + 1)..].Trim().Trim('"');
            if (value.Length > 0) result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// 把配置里的路径规范成完整的绝对路径（去掉结尾的分隔符）；不是完整路径或不合法就返回 null。
    /// </summary>
    private static string? FullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var normalized = path.Trim().Replace('/', Path.DirectorySeparatorChar);
            // Only fully qualified paths pass, so relative or drive-relative paths such as C:Cache
            // return null; trimming the trailing separator lets Path.GetFileName see the last
            // folder, e.g. D:\X\VaultCache\ becomes D:\X\VaultCache.
            return Path.IsPathFullyQualified(normalized)
                ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(normalized))
                : null;
        }
        catch
        {
            return null;
        }
    }
}
