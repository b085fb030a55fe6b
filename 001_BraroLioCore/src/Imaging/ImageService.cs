/*
 * Reads, resizes, encodes and batch-processes images through two codecs. TGA goes to TgaCodec and
 * everything else goes to WicImageCodec, chosen by file extension or a format hint. RunBatchAsync
 * feeds each file loaded by Load into a caller-supplied processing delegate and writes the result
 * with Save, which writes a temporary file beside the target and then moves it over. Static
 * helpers collect input paths from files and folders and plan output file names without touching
 * instance state. The async wrappers run the synchronous methods on the thread pool, and the class
 * holds no fields.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 图片核心服务：读图、保存、工具公共基础层。
/// 所有公共方法以绝对路径访问文件，不修改进程当前工作目录。
/// </summary>
public sealed class ImageService
{
    // ====================================================================
    // 读图
    // ====================================================================

    public ImageMetadata Inspect(string filePath)
    {
        // Existence is checked before opening, so a missing file raises FileNotFoundException
        // carrying the resolved full path rather than a raw open error.
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("文件路径不能为空。", nameof(filePath));
        // A relative path is resolved against the process current directory; the method reads that
        // directory but never changes it.
        string full = Path.GetFullPath(filePath);
        if (!File.Exists(full)) throw new FileNotFoundException("找不到指定的图片文件。", full);

        var fi = new FileInfo(full);
        // The codec is picked from the extension alone, not from file content, so TGA data under
        // another extension is handed to WIC.
        var format = ImageFormatHelper.FromExtension(full);

        // The stream is disposed when the method returns, after the codec has finished; the file
        // length from FileInfo is passed alongside it.
        using var fs = OpenRead(full);
        return format == ImageFileFormat.Tga
            ? TgaCodec.Inspect(fs, fi.Length)
            : WicImageCodec.Inspect(fs, fi.Length);
    }

    /// <summary>
    /// The token is checked only before Inspect starts; once running, the inspection itself is not
    /// interrupted.
    /// </summary>
    public Task<ImageMetadata> InspectAsync(string filePath, CancellationToken ct = default)
        => Task.Run(() => { ct.ThrowIfCancellationRequested(); return Inspect(filePath); }, ct);

    public ImageBuffer Load(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("文件路径不能为空。", nameof(filePath));
        string full = Path.GetFullPath(filePath);
        if (!File.Exists(full)) throw new FileNotFoundException("找不到指定的图片文件。", full);

        var format = ImageFormatHelper.FromExtension(full);
        using var fs = OpenRead(full);
        return format == ImageFileFormat.Tga
            ? TgaCodec.Decode(fs)
            : WicImageCodec.Decode(fs);
    }

    public Task<ImageBuffer> LoadAsync(string filePath, CancellationToken ct = default)
        => Task.Run(() => { ct.ThrowIfCancellationRequested(); return Load(filePath); }, ct);

    /// <summary>读取一张有最长边上限的预览图（仅用于视图显示，不参与导出）。</summary>
    public ImageBuffer LoadPreview(string filePath, int maxEdge = 1024)
    {
        // Zero or negative bounds are rejected before any file access.
        if (maxEdge <= 0) throw new ArgumentOutOfRangeException(nameof(maxEdge));
        string full = Path.GetFullPath(filePath);
        if (!File.Exists(full)) throw new FileNotFoundException("找不到指定的图片文件。", full);

        var format = ImageFormatHelper.FromExtension(full);
        using var fs = OpenRead(full);

        if (format == ImageFileFormat.Tga)
        {
            // TGA 没有 WIC 解码器可做缩放，直接解码后手动缩放。
            var img = TgaCodec.Decode(fs);
            // An image already within the bound on both edges is returned as decoded, with no
            // resampling.
            if (img.Width <= maxEdge && img.Height <= maxEdge) return img;
            // The longer edge is scaled to maxEdge. For example, 4096×2048 with maxEdge 1024 gives
            // scale 0.25 and 1024×512, and 8000×3 gives 3×0.128≈0.38, which rounds to 0 and is
            // raised to 1 by Math.Max.
            double scale = maxEdge / (double)Math.Max(img.Width, img.Height);
            int w = Math.Max(1, (int)Math.Round(img.Width * scale));
            int h = Math.Max(1, (int)Math.Round(img.Height * scale));
            return Resize(img, w, h, ImageResampleFilter.HighQuality);
        }

        // For non-TGA files the bound is handed to the WIC decoder, so scaling happens during
        // decode rather than after a full-size load.
        return WicImageCodec.Decode(fs, maxEdge);
    }

    public Task<ImageBuffer> LoadPreviewAsync(string filePath, int maxEdge = 1024, CancellationToken ct = default)
        => Task.Run(() => { ct.ThrowIfCancellationRequested(); return LoadPreview(filePath, maxEdge); }, ct);

    // ====================================================================
    // 缩放
    // ====================================================================
    public ImageBuffer Resize(ImageBuffer source, int width, int height,
        ImageResampleFilter filter = ImageResampleFilter.HighQuality)
    {
        // Resampling always goes through WIC, including buffers that came from the TGA decoder.
        return WicImageCodec.Resize(source, width, height, filter);
    }

    // ====================================================================
    // 保存（原子写入）
    // ====================================================================

    /// <summary>
    /// <para>先写入同目录临时文件，成功后再原子替换目标文件，
    /// 避免工具"覆盖原图"时出错导致用户原图损坏。</para>
    /// </summary>
    public void Save(ImageBuffer image, string outputPath, ImageSaveOptions options)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("输出路径不能为空。", nameof(outputPath));

        // The target is resolved once and used for directory creation, format inference and the
        // temporary name.
        string full = Path.GetFullPath(outputPath);
        string? dir = Path.GetDirectoryName(full);
        // Missing parent folders are created; GetDirectoryName yields null for a root path, which
        // skips creation.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // An explicit format wins over the path's extension, so requesting Tga while saving to a
        // .png path still writes TGA bytes.
        ImageFileFormat effective = ResolveEffectiveFormat(options.Format, full);

        // 如果目标格式和 options.Format 不一致，克隆一份 ImageSaveOptions 修正格式。
        ImageSaveOptions resolvedOptions = options.Format == effective
            ? options
            : options with { Format = effective };

        // The temporary file sits in the target's folder with a 32-hex-digit GUID suffix, so
        // concurrent saves to one target do not collide and the final move stays on one volume.
        string tempPath = $"{full}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The inner using block closes the temporary stream before the move, because an open
            // handle would make the replace fail.
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                WriteEncodedStream(image, fs, resolvedOptions);
            }

            // 原子替换：新文件在临时位置写完后再替换。
            File.Move(tempPath, full, overwrite: true);
        }
        catch
        {
            // 出错时清理临时文件，原图不受影响。
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (IOException) { }
            // The original exception is rethrown; an IOException while deleting the temporary file
            // is swallowed so it does not replace it.
            throw;
        }
    }

    public byte[] EncodeToMemory(ImageBuffer image, ImageSaveOptions options)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        // With no path to infer from, Unknown goes straight to PNG.
        var effective = options.Format == ImageFileFormat.Unknown ? ImageFileFormat.Png : options.Format;
        var resolved = options.Format == effective ? options : options with { Format = effective };
        using var ms = new MemoryStream();
        WriteEncodedStream(image, ms, resolved);
        return ms.ToArray();
    }

    public ImageBuffer DecodeFromMemory(byte[] data, ImageFileFormat formatHint = ImageFileFormat.Unknown)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var ms = new MemoryStream(data, writable: false);
        // Only a Tga hint selects TgaCodec; Unknown or any other hint goes to WIC, so TGA bytes
        // need the hint to decode.
        return formatHint == ImageFileFormat.Tga
            ? TgaCodec.Decode(ms)
            : WicImageCodec.Decode(ms);
    }

    // ====================================================================
    // Unknown 格式选择规则：优先使用非 Unknown 的 options.Format，
    // 否则从目标路径后缀推断，最终退回 PNG。
    // ====================================================================
    private static ImageFileFormat ResolveEffectiveFormat(ImageFileFormat requested, string fullPath)
    {
        // Example: Unknown with "out.tga" resolves from the extension; Unknown with an
        // unrecognised extension falls through to PNG on the next line.
        var resolved = requested == ImageFileFormat.Unknown
            ? ImageFormatHelper.FromExtension(fullPath)
            : requested;
        return resolved == ImageFileFormat.Unknown ? ImageFileFormat.Png : resolved;
    }

    private static void WriteEncodedStream(ImageBuffer image, Stream stream, ImageSaveOptions options)
    {
        // TGA encoding uses only TgaUseRle from the options; every other field reaches only the
        // WIC encoder.
        if (options.Format == ImageFileFormat.Tga)
        {
            TgaCodec.Encode(image, stream, options.TgaUseRle);
            return;
        }
        WicImageCodec.Encode(image, stream, options);
    }

    // ====================================================================
    // 批量采集路径（禁止在 UI 线程调用）
    // ====================================================================
    public static List<string> CollectImageFiles(
        IEnumerable<string> selectedPaths,
        bool includeSubdirectories = true,
        CancellationToken ct = default,
        Action<int>? onFoundCount = null,
        int? maxFiles = null)
    {
        ArgumentNullException.ThrowIfNull(selectedPaths);

        var result = new List<string>();
        // Both sets compare case-insensitively, so a file selected directly and also found inside
        // a selected folder is listed once.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Recursion is switched off here because subfolders are walked by hand with a stack, which
        // lets seenDirectories and the cap cut the walk short.
        var enumOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
            // 避免重解析点（目录联接/符号链接）带来的循环与跨盘遍历。
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        int visited = 0;
        int lastReportedCount = 0;
        // Null, zero or negative maxFiles means no cap; for example maxFiles 0 becomes
        // int.MaxValue.
        int cap = maxFiles is > 0 ? maxFiles.Value : int.MaxValue;

        foreach (string rawPath in selectedPaths)
        {
            ct.ThrowIfCancellationRequested();
            if (result.Count >= cap) break;
            if (string.IsNullOrWhiteSpace(rawPath)) continue;

            string full;
            // A path that GetFullPath rejects is skipped silently rather than failing the whole
            // collection.
            try { full = Path.GetFullPath(rawPath); }
            catch { continue; }

            if (File.Exists(full))
            {
                TryAddFile(full, ref seenFiles, result, onFoundCount, ref lastReportedCount);
                continue;
            }
            // A path that is neither an existing file nor an existing folder is ignored.
            if (!Directory.Exists(full)) continue;

            // 迭代式目录遍历（不使用递归）。
            var pending = new Stack<string>();
            // A folder already walked is skipped. If a child folder is selected before its parent,
            // the parent walk will not push it again.
            if (!seenDirectories.Add(full)) continue;
            pending.Push(full);

            // The stack gives depth-first order, which does not matter because the list is sorted
            // at the end.
            while (pending.Count > 0 && result.Count < cap)
            {
                ct.ThrowIfCancellationRequested();
                string dir = pending.Pop();

                // 先把当前目录下的文件收集完。
                try
                {
                    // An IO or access error stops listing this folder but keeps any files already
                    // added from it.
                    foreach (string file in Directory.EnumerateFiles(dir, "*", enumOptions))
                    {
                        // The shared counter covers files and folders; when its low five bits are
                        // zero, cancellation is checked, so roughly every 32 entries.
                        if ((++visited & 0x1F) == 0) ct.ThrowIfCancellationRequested();
                        TryAddFile(file, ref seenFiles, result, onFoundCount, ref lastReportedCount);
                        if (result.Count >= cap) break;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

                // Without subdirectories, each selected folder contributes only its own top-level
                // files.
                if (!includeSubdirectories || result.Count >= cap) continue;

                try
                {
                    foreach (string subdir in Directory.EnumerateDirectories(dir, "*", enumOptions))
                    {
                        if ((++visited & 0x1F) == 0) ct.ThrowIfCancellationRequested();
                        // Reparse points are excluded by enumOptions, so junctions and links
                        // cannot feed loops into the stack.
                        if (seenDirectories.Add(subdir)) pending.Push(subdir);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // A cancellation at the very end still throws instead of returning a partial list.
        ct.ThrowIfCancellationRequested();
        // Sends the final count when throttling left it unreported, e.g. 100 files when the last
        // report was 65.
        if (onFoundCount != null && result.Count != lastReportedCount) onFoundCount(result.Count);

        // The returned order is case-insensitive ordinal and independent of input order.
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static void TryAddFile(
        string path,
        ref HashSet<string> seenFiles,
        List<string> result,
        Action<int>? onFoundCount,
        ref int lastReportedCount)
    {
        // Files the helper does not accept are dropped before deduplication.
        if (!ImageFormatHelper.IsSupportedInputFile(path)) return;
        if (!seenFiles.Add(path)) return;

        result.Add(path);

        if (onFoundCount is null) return;
        // 进度提示节流：首个即时触发（小文件夹有首屏反馈），随后每 64 个更新一次，避免刷 UI。
        if (result.Count == 1 || result.Count - lastReportedCount >= 64)
        {
            // With throttling, counts 1, 65 and 129 are reported, each at least 64 past the last
            // report.
            lastReportedCount = result.Count;
            onFoundCount(result.Count);
        }
    }

    // ====================================================================
    // 单文件输出路径规划
    // ====================================================================
    public static string BuildOutputPath(
        string sourcePath,
        ToolOutputMode outputMode,
        string? outputDirectory,
        string fileNameSuffix,
        ImageFileFormat targetFormat,
        bool avoidOverwriteInSaveAs = true)
    {
        string full = Path.GetFullPath(sourcePath);
        string sourceDir = Path.GetDirectoryName(full) ?? Environment.CurrentDirectory;
        string baseName = Path.GetFileNameWithoutExtension(full);
        // Unknown keeps the source's own extension; any other format takes the helper's default
        // extension.
        string targetExt = targetFormat == ImageFileFormat.Unknown
            ? Path.GetExtension(full)
            : ImageFormatHelper.GetDefaultExtension(targetFormat);

        // Overwrite mode ignores the output folder and suffix. The path equals the source only
        // when the target extension matches it.
        if (outputMode == ToolOutputMode.OverwriteOriginalWithBackup)
        {
            return Path.Combine(sourceDir, baseName + targetExt);
        }

        string outDir = string.IsNullOrWhiteSpace(outputDirectory)
            ? sourceDir
            : Path.GetFullPath(outputDirectory);

        // Only null or empty becomes "_processed"; a whitespace-only suffix is used as given.
        string effectiveSuffix = string.IsNullOrEmpty(fileNameSuffix) ? "_processed" : fileNameSuffix;

        string candidate = Path.Combine(outDir, baseName + effectiveSuffix + targetExt);
        // With avoidance off, the candidate is returned even if it already exists.
        if (!avoidOverwriteInSaveAs) return candidate;

        // A candidate is accepted only if nothing exists there and it is not the source path,
        // compared case-insensitively.
        if (!File.Exists(candidate) && !string.Equals(candidate, full, StringComparison.OrdinalIgnoreCase))
        {
            return candidate;
        }

        // Example: when photo_processed.png exists, photo_processed_1.png, _2 and so on are tried
        // up to _9999.
        for (int i = 1; i < 10000; i++)
        {
            string alt = Path.Combine(outDir, $"{baseName}{effectiveSuffix}_{i}{targetExt}");
            if (!File.Exists(alt) && !string.Equals(alt, full, StringComparison.OrdinalIgnoreCase))
            {
                return alt;
            }
        }

        // After 9999 occupied names, six hex characters from a new GUID are used, without an
        // existence check.
        return Path.Combine(outDir, $"{baseName}{effectiveSuffix}_{Guid.NewGuid().ToString("N")[..6]}{targetExt}");
    }

    // ====================================================================
    // 批量执行：返回结构化结果，单项失败不中断其他项
    // ====================================================================
    public Task<ImageBatchResult> RunBatchAsync(
        IReadOnlyList<string> sourcePaths,
        string toolId,
        string toolDisplayName,
        ToolOutputMode outputMode,
        Func<string, string> resolveOutputPath,
        Func<ImageBuffer, string, (ImageBuffer?, ImageSaveOptions, string?)> processItem,
        IProgress<ImageBatchProgress>? progress = null,
        CancellationToken ct = default,
        Func<string, string?>? trySkipBeforeLoad = null,
        Action<string>? preflightBeforeLoad = null)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        ArgumentNullException.ThrowIfNull(resolveOutputPath);
        ArgumentNullException.ThrowIfNull(processItem);

        // The token is not passed to Task.Run; cancellation is observed only inside the loop.
        return Task.Run(() =>
        {
            // The trim scope spans the whole batch and is disposed when the task body exits.
            using var _ = HeapTrim.BeginBatchTrim();

            var items = new List<ImageBatchItemResult>(sourcePaths.Count);
            // A backup session exists only in overwrite mode; otherwise no backups are made and
            // the result carries a null backup batch.
            ToolBackupService.ToolBackupSession? session = outputMode == ToolOutputMode.OverwriteOriginalWithBackup
                ? ToolBackupService.BeginSession(toolId, toolDisplayName)
                : null;

            bool wasCanceled = false;

            try
            {
                for (int index = 0; index < sourcePaths.Count; index++)
                {
                    // Cancellation is checked between items, so an item already started runs to
                    // completion unless something inside throws OperationCanceledException.
                    if (ct.IsCancellationRequested) { wasCanceled = true; break; }

                    string src = sourcePaths[index];
                    string srcName = Path.GetFileName(src);
                    // Progress uses a 1-based position and is reported before the item is
                    // processed.
                    progress?.Report(new ImageBatchProgress(index + 1, sourcePaths.Count, srcName));

                    // Declared outside the try so that failures after the size is read still
                    // report the original size.
                    long originalSize = 0L;
                    try
                    {
                        if (!File.Exists(src))
                        {
                            items.Add(new ImageBatchItemResult(src, null, BatchItemStatus.Failed, 0L, 0L, "找不到原文件"));
                            continue;
                        }
                        originalSize = new FileInfo(src).Length;

                        // 解码前跳过：返回跳过原因时不解码，直接记为 Skipped。
                        if (trySkipBeforeLoad?.Invoke(src) is { } skipReason)
                        {
                            items.Add(new ImageBatchItemResult(src, null, BatchItemStatus.Skipped, originalSize, 0L, skipReason));
                            continue;
                        }
                        // 解码前预检查：抛出异常时该项记为 Failed。
                        preflightBeforeLoad?.Invoke(src);

                        // The output path is resolved before decoding, so a throwing resolver
                        // fails the item without paying for a load.
                        string outPath = resolveOutputPath(src);
                        var loaded = Load(src);

                        var (outImage, outOptions, outLabel) = processItem(loaded, src);

                        // A null image means the tool chose not to write; the item is Skipped with
                        // the tool's label or a default reason.
                        if (outImage is null)
                        {
                            items.Add(new ImageBatchItemResult(src, null, BatchItemStatus.Skipped, originalSize, 0L, outLabel ?? "无需处理"));
                            continue;
                        }

                        // 写盘前，对覆盖场景先备份原文件。
                        if (session is not null && File.Exists(outPath))
                        {
                            // Only an existing output file is backed up, so an overwrite that
                            // changes the extension creates a new file with no backup.
                            session.BackupIfExists(outPath);
                        }

                        Save(outImage, outPath, outOptions);
                        // The size is read after Save's move, so it reflects the final file.
                        long outSize = new FileInfo(outPath).Length;
                        items.Add(new ImageBatchItemResult(src, outPath, BatchItemStatus.Succeeded, originalSize, outSize, null));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation from any step ends the whole batch, and the interrupted
                        // item gets no entry.
                        wasCanceled = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception marks just this item Failed with its message, and
                        // the loop continues.
                        items.Add(new ImageBatchItemResult(src, null, BatchItemStatus.Failed, originalSize, 0L, ex.Message));
                    }
                }
            }
            finally
            {
                // Runs in finally, so it executes whether the loop finishes, breaks or throws.
                session?.AbortIfEmpty();
            }

            // Commit is reached only when the loop did not throw; the result bundles the item
            // list, any backup batch and the cancel flag.
            var backupBatch = session?.Commit();
            return new ImageBatchResult(items, backupBatch, wasCanceled);
        });
    }

    /// <summary>
    /// The share flags let other processes read, write or delete the file while it is open for
    /// decoding.
    /// </summary>
    private static FileStream OpenRead(string fullPath)
    {
        return new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
    }
}
