/*
 * Runs a pre-import check of an Unreal asset package against a target project and returns a report
 * of per-file states and user-facing findings. Run opens the source, reads the project profile,
 * and validates every target path before any content is read, rejecting duplicates. It then
 * streams each file once through Probe, which reads the header, pulls out a version and a
 * redirector flag, and classifies the file as new, changed or identical against the one already in
 * the project. Verdicts turns the classified entries, free disk space and editor state into
 * findings sorted by level. RunAsync only moves Run onto the thread pool.
 */
using System.IO;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Import;

/// <summary>匣子给 UE 素材包做的入包体检：导入会不会搞坏项目、导进去能不能打开。</summary>
public static class UeImportChecker
{
    /// <summary>文件头探测长度。</summary>
    const int HeaderBytes = 65536;

    /// <summary>
    /// The token goes both to Task.Run, so an already cancelled token keeps the work from starting,
    /// and to Run, which passes it on to the source reads.
    /// </summary>
    public static Task<UeImportCheckReport> RunAsync(string sourcePath, GameProject project,
        IProgress<ImportCheckProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Run(sourcePath, project, progress, cancellationToken), cancellationToken);

    public static UeImportCheckReport Run(string sourcePath, GameProject project,
        IProgress<ImportCheckProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(new ImportCheckProgress("正在读素材清单"));
        var source = UeAssetSource.Open(sourcePath, cancellationToken);
        var profile = UeProjectProfile.Read(project);

        // Targets are compared case-insensitively, so Content/A.uasset and content/a.uasset count
        // as duplicates and abort the check.
        var seenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in source.Files)
        {
            // Every target is vetted before any file content is read, so a bad path stops the
            // check with no partial work; the resolved path is discarded here and resolved again
            // in Probe.
            if (!ProjectPathGuard.TryResolveSafeProjectPath(
                    profile.Root, file.TargetPath, ProjectPathGuard.UeImportTopFolders, out _, true))
            {
                throw new ImportCheckException("检测到异常文件夹链接或超出项目范围的路径，已停止体检：" + file.TargetPath);
            }
            if (!seenTargets.Add(file.TargetPath))
                throw new ImportCheckException("素材包里存在重复的目标路径：" + file.TargetPath);
        }

        // Entries are keyed by source path so the ForEachFile callback can find the entry for each
        // streamed file; Probe fills in status, version and redirector flag in place.
        var entries = source.Files.Select(file => new UeImportEntry(file))
            .ToDictionary(e => e.File.SourcePath, StringComparer.OrdinalIgnoreCase);
        var total = source.TotalSize;

        // 头部探测 + 与现有文件比对
        try
        {
            // The progress fraction f is scaled by the total size for display, so with a 200 MB
            // total and f of 0.25 the first size shown is 50 MB.
            source.ForEachFile((file, stream) =>
            {
                var entry = entries[file.SourcePath];
                Probe(entry, stream, profile.Root);
            }, new Progress<double>(f => progress?.Report(new ImportCheckProgress(
                $"正在读素材（{AssetCard.FormatSize((long)(total * f))} / {AssetCard.FormatSize(total)}）", f))), cancellationToken);
        }
        catch (ImportCheckException)
        {
            // Errors already worded for the user, including the path check in Probe, pass through
            // unchanged instead of being wrapped by the next handler.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not IOException and not UnauthorizedAccessException)
        {
            // Cancellation, I/O and access errors propagate as they are; any other failure while
            // reading is reported as a damaged or incomplete package.
            throw new ImportCheckException("这个素材读到一半出错了，可能压缩包没下载完整或者已经损坏。重新下载一次再试。", ex);
        }

        // Sorting by target path gives the report and the file lists in findings a stable
        // case-insensitive order, whatever order the source streamed files in.
        var ordered = entries.Values.OrderBy(e => e.File.TargetPath, StringComparer.OrdinalIgnoreCase).ToList();
        // The editor counts as open when the usage checker returns any reason; this only changes
        // how the overwrite finding is graded and worded.
        var editorOpen = ProjectUsageChecker.FindInUseReason(project) != null;
        var findings = Verdicts(source, profile, ordered, UnityImportChecker.DiskFreeBytes(profile.Root), editorOpen);
        return new UeImportCheckReport
        {
            Source = source,
            Project = profile,
            Entries = ordered,
            Findings = findings,
            Guide = PackageGuide.ForUnreal(source),
        };
    }

    /// <summary>读文件头算出版本、判断是不是改名留下的指路文件，再和项目里的同名文件比对。</summary>
    static void Probe(UeImportEntry entry, Stream stream, string projectRoot)
    {
        // The header buffer is the file size capped at 65536 bytes, with a negative size treated
        // as zero: a 10 KiB file is read to its end, while a 1 MiB file yields only its first 64
        // KiB and leaves the rest of the stream for HashEquals.
        var head = new byte[(int)Math.Min(HeaderBytes, Math.Max(entry.File.Size, 0))];
        // headLen can be shorter than the buffer if the stream ends early, so every later use
        // slices the buffer to headLen.
        var headLen = ReadFully(stream, head);
        var ext = Path.GetExtension(entry.File.SourcePath);

        if (ext.Equals(".uasset", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".umap", StringComparison.OrdinalIgnoreCase))
        {
            // Only .uasset and .umap headers are parsed; other files keep a null Version and are
            // never flagged as redirectors, so EngineFinding ignores them.
            entry.Version = UeAssetVersion.Read(head.AsSpan(0, headLen));
            // 头部含 ObjectRedirector 且文件很小，才算改名留下的指路文件。
            entry.IsRedirector = entry.File.Size < 16 * 1024
                && head.AsSpan(0, headLen).IndexOf("ObjectRedirector"u8) >= 0;
        }

        // The path is resolved again here to get the full on-disk target used for the comparison.
        if (!ProjectPathGuard.TryResolveSafeProjectPath(
                projectRoot, entry.File.TargetPath, ProjectPathGuard.UeImportTopFolders, out var target, true))
        {
            throw new ImportCheckException("检测到异常文件夹链接或超出项目范围的路径：" + entry.File.TargetPath);
        }
        // Cheap checks come first: a missing file is New and a length mismatch is Changed without
        // further reading; only equal lengths lead to a full byte comparison.
        var existing = new FileInfo(target);
        if (!existing.Exists) entry.Status = PackageEntryStatus.New;
        else if (existing.Length != entry.File.Size) entry.Status = PackageEntryStatus.Changed;
        else entry.Status = HashEquals(head.AsSpan(0, headLen), stream, target)
            ? PackageEntryStatus.Identical : PackageEntryStatus.Changed;
    }

    /// <summary>先比已经读过的头部，再把剩下的内容和现有文件逐块比对。</summary>
    static bool HashEquals(ReadOnlySpan<byte> head, Stream source, string target)
    {
        try
        {
            // ReadWrite sharing lets the comparison read a file that another process still holds
            // open for writing.
            using var existing = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920,
                FileOptions.SequentialScan);
            var headBuffer = new byte[Math.Max(head.Length, 1)];
            var headExisting = ReadFully(existing, headBuffer);
            // The existing file's first bytes are compared with the header already consumed from
            // the source, since those bytes cannot be read from the stream again.
            if (headExisting != head.Length || !headBuffer.AsSpan(0, headExisting).SequenceEqual(head)) return false;
            var a = new byte[256 * 1024];
            var b = new byte[256 * 1024];
            while (true)
            {
                // Each round takes up to 256 KiB from the source and then asks for exactly that
                // many bytes from the existing file, so the chunks line up; true comes back only
                // when both sides run out in the same round.
                var got = ReadFully(source, a);
                var other = ReadFully(existing, b, got);
                if (got != other || !a.AsSpan(0, got).SequenceEqual(b.AsSpan(0, other))) return false;
                if (got == 0) return true;
            }
        }
        catch (IOException)
        {
            // An I/O error on the existing file counts as a difference, so the entry becomes
            // Changed instead of failing the check.
            return false;
        }
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so this loops until want bytes arrive or the stream
    /// reports its end, and returns the count actually read; the default of -1 means fill the whole
    /// buffer.
    /// </summary>
    static int ReadFully(Stream stream, byte[] buffer, int want = -1)
    {
        if (want < 0) want = buffer.Length;
        var done = 0;
        while (done < want)
        {
            var n = stream.Read(buffer, done, want - done);
            if (n <= 0) break;
            done += n;
        }
        return done;
    }

    /// <summary>
    /// Builds findings from entries already classified by Probe, taking free space and editor state
    /// as arguments instead of reading them itself.
    /// </summary>
    internal static List<ImportFinding> Verdicts(UeAssetSource source, UeProjectProfile project,
        List<UeImportEntry> entries, long? diskFreeBytes, bool editorOpen)
    {
        var findings = new List<ImportFinding>();

        // A package holding only cooked game files, or nothing importable, gets a single problem
        // finding and returns early, skipping every other check.
        if (source.CookedFiles.Count > 0 && entries.Count == 0)
        {
            findings.Add(new ImportFinding("cooked", FindingLevel.Problem, "这是打包后的游戏文件，不能导入编辑器",
                "里面是 .pak / .ucas / .utoc 这类打包好的文件，UE 编辑器打不开，也不能拿来继续做。",
                new[] { "找素材的原始版本（里面是 .uasset 文件的那种）" },
                Files: source.CookedFiles, FileCount: source.CookedFiles.Count));
            return findings;
        }
        if (entries.Count == 0)
        {
            findings.Add(new ImportFinding("no-assets", FindingLevel.Problem, "没有找到 UE 资源文件",
                "素材里没有 .uasset / .umap 文件。它可能是 Unity 素材、模型源文件，或者还套着一层压缩包。",
                new[] { "打开素材文件夹看看里面是什么", "如果还有一层压缩包，先解压出来再导入" }));
            return findings;
        }

        // Engine, roots, overwrite, redirector and disk findings are always added, so any package
        // with entries gets at least these five.
        findings.Add(EngineFinding(project, entries));
        findings.Add(RootsFinding(source));
        findings.Add(OverwriteFinding(entries, editorOpen));

        // Files is capped at 200 paths while FileCount keeps the full count; the other file lists
        // use the same cap.
        var redirectors = entries.Where(e => e.IsRedirector).Select(e => e.File.TargetPath).ToList();
        findings.Add(redirectors.Count > 0
            ? new ImportFinding("redirectors", FindingLevel.Warning,
                $"素材里有 {redirectors.Count} 个重定向器",
                "重定向器是作者改名、挪位置以后留下的“指路文件”。直接复制进来以后，有的引用可能还指向旧位置。",
                new[] { "导入后在内容浏览器里右键素材的文件夹", "选「Fix Up Redirectors」（新版本叫「Update Redirector References」）" },
                Files: redirectors.Take(200).ToList(), FileCount: redirectors.Count, RuleId: "E-REF-02")
            : new ImportFinding("redirectors", FindingLevel.Ok, "没有残留的重定向器",
                "素材里没有作者改名后留下的指路文件。"));

        findings.Add(DiskFindings(project, entries, diskFreeBytes));

        // The estimate adds the root length, one separator and the target path and warns from 250
        // characters; a 20-character root with a 229-character target gives 250 and is flagged.
        var deep = entries.Where(e => project.Root.Length + 1 + e.File.TargetPath.Length >= 250)
            .Select(e => e.File.TargetPath).ToList();
        if (deep.Count > 0)
        {
            findings.Add(new ImportFinding("path-length", FindingLevel.Warning, "有的文件放进项目后路径会太长",
                $"{deep.Count} 个文件的完整路径会超过 Windows 的 260 个字符上限，复制、打包时可能失败。",
                new[] { "把项目挪到短一点的路径，例如 D:\\Proj" },
                Files: deep.Take(200).ToList(), FileCount: deep.Count, RuleId: "E-PKG-05"));
        }

        // Any character above code point 127 marks the root as non-ASCII.
        if (project.Root.Any(c => c > 127))
        {
            findings.Add(new ImportFinding("non-ascii-path", FindingLevel.Info, "项目路径里有中文或其他非英文字符",
                "导入没有影响，但打包时部分工具不支持这样的路径。",
                new[] { "以后要打包的话，把项目放到只有英文、数字和下划线的路径下" }, RuleId: "E-PKG-06"));
        }

        if (source.SampleProjectFile != null)
        {
            findings.Add(new ImportFinding("sample-project", FindingLevel.Info, "素材是一个完整的示例项目",
                "只会导入它的 Content。它的项目设置（输入映射、默认地图、游戏模式）和插件开关不会带过来，"
                + "演示地图里角色不能动时要自己设置。",
                Files: new[] { source.SampleProjectFile }, FileCount: 1));
        }
        if (source.Plugins.Count > 0)
        {
            findings.Add(new ImportFinding("plugins", FindingLevel.Info,
                $"素材里带着 {source.Plugins.Count} 个插件",
                "一键导入只放 Content。要用插件的话，把它的 Plugins 下的文件夹复制到项目的 Plugins 文件夹里；"
                + "带 C++ 代码的插件第一次打开项目时要编译。",
                Files: source.Plugins, FileCount: source.Plugins.Count, RuleId: "E-MOD-01"));
        }
        if (source.SkippedFiles > 0)
        {
            findings.Add(new ImportFinding("skipped", FindingLevel.Ok, "说明和广告文件不会复制",
                $"素材里 {source.SkippedFiles} 个不是 UE 资源的文件（说明文档、网址快捷方式、源文件等）不放进项目。"));
        }

        // Findings are sorted by Level descending, and the original index breaks ties so findings
        // of equal level keep the order they were added in.
        return findings.Select((f, i) => (Finding: f, Index: i))
            .OrderByDescending(x => x.Finding.Level).ThenBy(x => x.Index)
            .Select(x => x.Finding).ToList();
    }

    static ImportFinding EngineFinding(UeProjectProfile project, List<UeImportEntry> entries)
    {
        // Only entries with a parsed, versioned header count; a null Version or an unversioned
        // asset is left out.
        var versioned = entries.Where(e => e.Version is { Unversioned: false }).ToList();
        if (versioned.Count == 0)
            return new ImportFinding("engine-version", FindingLevel.Info, "读不出素材是用哪个 UE 版本保存的", "资源文件里没有写版本号。");

        // The newest and oldest versions are picked by the pair (Ue5, Ue4) and mapped to the first
        // engine minor that can read them; a UE5 number of 1010 maps to UE 5.4.
        var highest = UeEngineVersions.Minimum(versioned.Select(e => e.Version!.Value).MaxBy(v => (v.Ue5, v.Ue4)));
        var oldest = UeEngineVersions.Minimum(versioned.Select(e => e.Version!.Value).MinBy(v => (v.Ue5, v.Ue4)));
        // When the association has no parsable major.minor, such as a custom engine identifier,
        // only the highest required version is reported.
        if (project.EngineVersion is not { } engine)
            return new ImportFinding("engine-version", FindingLevel.Info, "项目用的是源码版引擎，没法比较版本",
                $"素材最高是 {UeEngineVersions.Text(highest)} 保存的。项目的引擎版本要不低于这个才打得开。");

        // Each versioned entry is checked on its own, so a single file too new for the project's
        // engine makes this a problem.
        var openFail = versioned.Where(e => !UeEngineVersions.CanOpen(engine, e.Version!.Value)).Select(e => e.File.TargetPath).ToList();
        if (openFail.Count > 0)
            return new ImportFinding("engine-version", FindingLevel.Problem,
                $"素材是用 {UeEngineVersions.Text(highest)} 保存的，UE {engine.Item1}.{engine.Item2} 打不开",
                $"UE 不能打开新版本保存的资源（会报 contains a newer version than the current process supports），也没法降级。"
                + $"{openFail.Count} 个文件需要 {UeEngineVersions.Text(highest)} 或更新。",
                new[] { $"用 {UeEngineVersions.Text(highest)} 或更新的版本打开项目再导入（升级项目前先备份）",
                        $"或者找素材作者要适合 UE {engine.Item1}.{engine.Item2} 的版本" },
                Files: openFail.Take(200).ToList(), FileCount: openFail.Count, RuleId: "E-VER-01");

        // This note is reached only when every file can be opened, and applies to a UE5 project
        // whose oldest asset maps to UE4.
        if (engine.Item1 == 5 && oldest.Item1 == 4)
            return new ImportFinding("engine-version", FindingLevel.Info,
                $"这是 {UeEngineVersions.Text(oldest)} 时代的老素材",
                $"UE {engine.Item1}.{engine.Item2} 能打开，第一次打开会转换、编译着色器，比较慢；"
                + "个别老功能（Matinee、APEX 破碎、PhysX）在 UE5 里没有了。");
        return new ImportFinding("engine-version", FindingLevel.Ok, "引擎版本合适",
            $"素材最高是 {UeEngineVersions.Text(highest)} 保存的，项目是 UE {engine.Item1}.{engine.Item2}。");
    }

    static ImportFinding RootsFinding(UeAssetSource source)
    {
        // Root names containing a dot are treated as loose files placed directly under Content,
        // the rest as folders; roots A, B, C and D produce Content 下的 A、B、C 等.
        var asContent = source.RootNames.Where(n => n.Contains('.')).ToList();
        var folders = source.RootNames.Where(n => !n.Contains('.')).ToList();
        var landing = folders.Count switch
        {
            0 => "Content",
            1 => "Content/" + folders[0],
            _ => "Content 下的 " + string.Join("、", folders.Take(3)) + (folders.Count > 3 ? " 等" : ""),
        };
        var looseNote = asContent.Count > 0 ? $"另外 {asContent.Count} 个文件直接放在 Content 下（作者就是这么放的）。" : "";
        return new ImportFinding("roots", FindingLevel.Ok, "保留原来的文件夹名",
            $"会放到 {landing}，和作者做素材时一样，素材里的引用不会断。{looseNote}");
    }

    static ImportFinding OverwriteFinding(List<UeImportEntry> entries, bool editorOpen)
    {
        var changed = entries.Where(e => e.Status == PackageEntryStatus.Changed).Select(e => e.File.TargetPath).ToList();
        var identical = entries.Count(e => e.Status == PackageEntryStatus.Identical);
        var fresh = entries.Count(e => e.Status == PackageEntryStatus.New);
        // Any changed file makes this a replacement finding, graded Problem when the editor is
        // open and Warning otherwise; steps for closing the editor are offered only in the open
        // case.
        if (changed.Count > 0)
        {
            const string title = "overwrite";
            var level = editorOpen ? FindingLevel.Problem : FindingLevel.Warning;
            var message = editorOpen
                ? $"{changed.Count} 个文件会被替换，要先关掉 UE 编辑器"
                : $"{changed.Count} 个文件会被替换";
            var detail = "项目里已经有这些文件，内容和素材里的不一样（你改过，或者是这个素材的旧版本）。"
                         + "导入时会先备份，不满意可以还原。"
                         + (editorOpen ? "UE 编辑器开着时替换已经加载的资源，编辑器可能崩溃或者又把旧的存回去。" : "")
                         + (identical > 0 ? $"另外 {identical} 个文件和项目里的一模一样，不会动。" : "");
            return new ImportFinding(title, level, message, detail,
                editorOpen ? new[] { "在 UE 里保存并关掉这个项目", "回到这里点「重新体检」" } : null,
                Files: changed.Take(200).ToList(), FileCount: changed.Count);
        }
        // With no changes or new files but some identical ones, the package is reported as already
        // imported.
        if (identical > 0 && fresh == 0)
            return new ImportFinding("overwrite", FindingLevel.Ok, "这个素材已经导入过了",
                "素材里的文件项目里都有，内容也一样，再导入一次不会有变化。");
        return new ImportFinding("overwrite", FindingLevel.Ok, "不会替换项目里的文件",
            (identical > 0 ? $"会新增 {fresh} 个文件；另外 {identical} 个项目里已经有了，内容一样。" : $"会新增 {fresh} 个文件。")
            + (editorOpen ? "UE 编辑器开着也没关系，新文件会自己出现在内容浏览器里。" : ""));
    }

    /// <summary>按要写入体积的两倍估算所需空间（含着色器缓存）。</summary>
    static ImportFinding DiskFindings(UeProjectProfile project, List<UeImportEntry> entries, long? diskFreeBytes)
    {
        // Identical files are not written, so only new and changed sizes count, and that total is
        // doubled to cover caches.
        var toWrite = entries.Where(e => e.Status != PackageEntryStatus.Identical).Sum(e => e.File.Size);
        var needed = toWrite * 2;
        var drive = UnityImportChecker.DiskLabel(project.Root);
        if (toWrite == 0)
            return new ImportFinding("disk-space", FindingLevel.Ok, "硬盘空间够用", "没有要新写入的文件。");
        // A null free-space value means it could not be read, so only the estimate is shown.
        if (diskFreeBytes is not { } free)
            return new ImportFinding("disk-space", FindingLevel.Info, "读不出硬盘还剩多少空间",
                $"导入大约需要 {AssetCard.FormatSize(needed)}。");
        // Below toWrite plus 512 MiB is a problem, below needed plus 2 GiB a warning: with 1 GiB
        // to write, 1.3 GiB free is a problem, 3 GiB free a warning and 5 GiB free is fine.
        if (free < toWrite + 512L * 1024 * 1024)
            return new ImportFinding("disk-space", FindingLevel.Problem, drive + "的空间不够",
                $"素材有 {AssetCard.FormatSize(toWrite)}，第一次打开时还要编译着色器、写缓存，大约需要 {AssetCard.FormatSize(needed)}，"
                + $"{drive}只剩 {AssetCard.FormatSize(free)}。",
                new[] { "先清理一些空间，例如在技艺宝盒里「清理缓存」", "或者把项目挪到空间大的盘" });
        if (free < needed + 2L * 1024 * 1024 * 1024)
            return new ImportFinding("disk-space", FindingLevel.Warning, drive + "的空间有点紧",
                $"素材有 {AssetCard.FormatSize(toWrite)}，第一次打开时还要编译着色器、写缓存，大约需要 {AssetCard.FormatSize(needed)}，"
                + $"{drive}还剩 {AssetCard.FormatSize(free)}。",
                new[] { "导入前最好先清理一些空间，例如在技艺宝盒里「清理缓存」" });
        return new ImportFinding("disk-space", FindingLevel.Ok, "硬盘空间够用",
            $"大约需要 {AssetCard.FormatSize(needed)}（含着色器缓存），{drive}还剩 {AssetCard.FormatSize(free)}。");
    }
}
