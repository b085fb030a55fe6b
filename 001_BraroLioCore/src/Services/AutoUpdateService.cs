/*
 * Downloads an update package, checks its SHA-256 against the published value, and stages it with
 * the updater files in a fresh temp folder. The updater is then launched as a separate process to
 * install it. DownloadAndPrepareAsync does the download, check and staging, and returns a
 * PreparedUpdatePackage that StartUpdater takes next. Progress moves from 0 up to 0.96 during the
 * download, is 0.98 while hashing, and is 1 when staging is done. Validation runs first, so while
 * AutomaticInstallationEnabled is false the prepare step throws before any folder is created.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BraroLio.Core.Services;

public sealed class AutoUpdateService
{
    /// <summary>
    /// 128 KiB per read and write while streaming the download to disk.
    /// </summary>
    private const int BufferSize = 131072;

    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// ValidatePackageInfo checks this flag before anything else, so its value decides whether
    /// preparation can get past validation.
    /// </summary>
    public static bool AutomaticInstallationEnabled => false;

    public async Task<PreparedUpdatePackage> DownloadAndPrepareAsync(
        AppVersionInfo latest,
        IProgress<UpdateProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var validationError = ValidatePackageInfo(latest);
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            throw new InvalidOperationException(validationError);
        }

        // The GUID suffix gives each call its own folder, so repeated or parallel preparations of
        // the same version never share files.
        var tempRoot = Path.Combine(Path.GetTempPath(), "BraroLio", "updates", $"{latest.Version}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempRoot);

        var packagePath = Path.Combine(tempRoot, BuildPackageFileName(latest));
        progress?.Report(new UpdateProgressInfo("正在下载更新包...", 0));

        await DownloadPackageAsync(latest.DownloadUrl, packagePath, progress, cancellationToken);

        progress?.Report(new UpdateProgressInfo("正在校验更新包...", 0.98));
        // The computed hash is lowercase hex and the comparison ignores case, so an uppercase
        // published hash still matches once trimmed.
        var actualHash = await ComputeSha256Async(packagePath, cancellationToken);
        if (!string.Equals(actualHash, latest.Sha256Hash.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"更新包校验失败。期望 SHA256：{latest.Sha256Hash}，实际 SHA256：{actualHash}");
        }

        var applicationDirectory = AppContext.BaseDirectory;
        // Every file whose name starts with the updater's name is copied, so the launcher's
        // companion files go with it. It then runs from the temp folder rather than from the
        // directory it is given as target.
        var updaterFiles = Directory.EnumerateFiles(applicationDirectory, "GalvaRio.Updater.*", SearchOption.TopDirectoryOnly).ToList();
        if (updaterFiles.Count == 0)
        {
            throw new FileNotFoundException("更新器文件不存在，请重新下载完整版本。", Path.Combine(applicationDirectory, "GalvaRio.Updater.exe"));
        }

        foreach (var updaterSource in updaterFiles)
        {
            File.Copy(updaterSource, Path.Combine(tempRoot, Path.GetFileName(updaterSource)), overwrite: true);
        }

        // The pattern match above can succeed without the launcher itself being present, so the
        // launcher is checked on its own.
        var updaterPath = Path.Combine(tempRoot, "GalvaRio.Updater.exe");
        if (!File.Exists(updaterPath))
        {
            throw new FileNotFoundException("更新器启动文件不存在，请重新下载完整版本。", updaterPath);
        }

        var currentExecutablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExecutablePath) || !File.Exists(currentExecutablePath))
        {
            throw new InvalidOperationException("无法定位当前客户端程序。");
        }

        var targetDirectory = Path.GetDirectoryName(currentExecutablePath);
        if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
        {
            throw new InvalidOperationException("无法定位当前客户端安装目录。");
        }

        progress?.Report(new UpdateProgressInfo("更新包已准备好，等待重启安装...", 1));
        return new PreparedUpdatePackage(
            PackagePath: packagePath,
            UpdaterPath: updaterPath,
            TargetDirectory: targetDirectory,
            RestartExecutablePath: currentExecutablePath);
    }

    /// <summary>
    /// The updater receives the package, target directory, executable to restart and this process's
    /// id as separate ArgumentList entries, so paths with spaces need no manual quoting. The method
    /// does not wait for the updater.
    /// </summary>
    public void StartUpdater(PreparedUpdatePackage package)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = package.UpdaterPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(package.UpdaterPath)
        };

        startInfo.ArgumentList.Add("--package");
        startInfo.ArgumentList.Add(package.PackagePath);
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(package.TargetDirectory);
        startInfo.ArgumentList.Add("--restart");
        startInfo.ArgumentList.Add(package.RestartExecutablePath);
        startInfo.ArgumentList.Add("--pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());

        Process.Start(startInfo);
    }

    /// <summary>
    /// Returns null when the info is usable; otherwise it returns the first failing rule's message,
    /// checked in order: feature flag, non-empty URL, absolute HTTPS URL, then a 64-hex-digit hash
    /// after trimming.
    /// </summary>
    public static string? ValidatePackageInfo(AppVersionInfo latest)
    {
        if (!AutomaticInstallationEnabled)
        {
            return "自动安装已关闭：当前版本尚不支持自动安装。请点击“是”按钮跳转到官方下载地址下载使用。或直接访问官网www.download-portal.example首页下载使用。";
        }

        if (string.IsNullOrWhiteSpace(latest.DownloadUrl))
        {
            return "更新包下载地址为空。";
        }

        if (!Uri.TryCreate(latest.DownloadUrl, UriKind.Absolute, out var downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps)
        {
            return "更新包下载地址必须是 HTTPS。";
        }

        if (string.IsNullOrWhiteSpace(latest.Sha256Hash) ||
            !Regex.IsMatch(latest.Sha256Hash.Trim(), "^[a-fA-F0-9]{64}$"))
        {
            return "更新包 SHA256 不完整或格式不正确。";
        }

        return null;
    }

    private async Task DownloadPackageAsync(
        string url,
        string destinationPath,
        IProgress<UpdateProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed chunk by chunk
        // instead of being buffered whole in memory.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destination = File.Create(destinationPath);

        var buffer = new byte[BufferSize];
        long totalRead = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read <= 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalRead += read;

            // With a known length, for example 50 MB read of 100 MB, progress is 0.5. It is
            // clamped to 0.96 so the download never reports past the hashing step. With no length,
            // or a length of zero, it stays at 0 and only the byte count changes.
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                var progressValue = Math.Clamp(totalRead / (double)totalBytes.Value, 0d, 0.96d);
                progress?.Report(new UpdateProgressInfo(
                    $"正在下载更新包... {FormatBytes(totalRead)} / {FormatBytes(totalBytes.Value)}",
                    progressValue));
            }
            else
            {
                progress?.Report(new UpdateProgressInfo($"正在下载更新包... {FormatBytes(totalRead)}", 0d));
            }
        }
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static string BuildPackageFileName(AppVersionInfo latest)
    {
        var extension = ".zip";
        if (Uri.TryCreate(latest.DownloadUrl, UriKind.Absolute, out var uri))
        {
            var ext = Path.GetExtension(uri.LocalPath);
            if (string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                extension = ".zip";
            }
        }

        // Each run of disallowed characters becomes one dash, so a version of " 1.2 beta/rc "
        // becomes "1.2-beta-rc".
        var safeVersion = Regex.Replace(latest.Version.Trim(), @"[^a-zA-Z0-9._-]+", "-");
        return $"BraroLio-{safeVersion}-update{extension}";
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches GB. For example, 1536
    /// gives "1.5 KB", and 5 TB shows as "5120 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }
}

/// <summary>
/// Progress is a fraction from 0 to 1 as reported by AutoUpdateService.
/// </summary>
public sealed record UpdateProgressInfo(string Message, double Progress);

/// <summary>
/// Carries everything StartUpdater passes to the updater process.
/// </summary>
public sealed record PreparedUpdatePackage(
    string PackagePath,
    string UpdaterPath,
    string TargetDirectory,
    string RestartExecutablePath);
