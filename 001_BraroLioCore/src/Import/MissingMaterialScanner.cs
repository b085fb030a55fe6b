/*
 * Finds scene and prefab objects whose renderer material slots are empty or point at GUIDs that
 * `findMissing` reports as absent, and can rewrite those slot references. `Scan` makes two passes.
 * The first parses every file with no missing set, which flags only empty slots and gathers every
 * referenced GUID. Then `findMissing` is called once over the union of those GUIDs, and only files
 * that reference a missing GUID are parsed again. `Parse` is a streaming state machine over `---
 * !u!` blocks: per-block state is reset at each header and flushed by `Finish`, and after the last
 * line renderers are filtered and totalled per owner. `RewriteText` and `RewriteRenderer` call
 * `Parse` with `enumerateLines` and replace the first reference on each reported line.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BraroLio.Core.Import;

/// <summary>
/// 在场景和预制体里找丢了材质的物体：渲染器的材质槽是空的，或者引用的材质在项目里找不到（游戏里显示成粉色）。
/// </summary>
public static class MissingMaterialScanner
{
    /// <summary>
    /// Only blocks whose header class id is in this set have their `m_Materials` slots examined in
    /// `Finish`.
    /// </summary>
    private static readonly HashSet<int> RendererClasses = new() { 23, 96, 120, 137, 199, 212 };

    /// <summary>
    /// 一个文件列几个物体就够用户认出来了，再多就是刷屏
    /// </summary>
    public const int MaxObjectsPerFile = 50;

    /// <summary>
    /// Class ids read from the `--- !u!&lt;class&gt; &amp;&lt;fileId&gt;` header; a header with any
    /// id outside these constants and `RendererClasses` leaves `classId` at 0, so that block's
    /// lines are skipped.
    /// </summary>
    private const int GameObjectClass = 1;

    /// <summary>
    /// Slots on this class count only when the same GameObject id ends up in `meshed`.
    /// </summary>
    private const int MeshRendererClass = 23;

    private const int MeshFilterClass = 33;

    private const int TextMeshClass = 102;

    private const int MonoBehaviourClass = 114;

    /// <summary>
    /// Only this class has its slot count limited by `m_RenderMode`.
    /// </summary>
    private const int ParticleRendererClass = 199;

    /// <summary>
    /// Handled apart from other blocks: only its `propertyPath` overrides are read.
    /// </summary>
    private const int PrefabInstanceClass = 1001;

    /// <summary>
    /// Group 1 is the fileID, which may be negative; group 2 is an optional 32-hex guid. For
    /// example, `{fileID: 0}` matches with group 2 absent, and the whole braced text is the span
    /// that the rewrite methods replace.
    /// </summary>
    private static readonly Regex ReferenceRegex = new(@"\{fileID:\s*(-?\d+)(?:,\s*guid:\s*([0-9a-fA-F]{32}))?[^}]*\}", RegexOptions.Compiled);

    /// <param name="files">所有 YAML，(物理路径, 恢复后的显示路径)</param>
    /// <param name="findMissing">在一组 guid 里找出不存在的那些。注意这一步要看整个项目，场景扫描为了省内存不可能自己做。传 null 只报空槽</param>
    internal static MissingMaterialReport Scan(IReadOnlyList<(string Path, string RestoredPath)> files, Func<HashSet<string>, HashSet<string>>? findMissing, IProgress<PinkScanProgress>? progress, CancellationToken cancellationToken)
    {
        // Returns before any progress report or `findMissing` call.
        if (files.Count == 0)
        {
            return new MissingMaterialReport { OnlyEmptySlots = findMissing == null };
        }
        var unreadable = new List<string>();
        // Only files that yielded owners, uncertain objects or GUIDs are kept, so the second pass
        // never reopens the others.
        var parsed = new List<(string Physical, string Restored, Parsed Sections, HashSet<string> Guids)>();
        // Union of GUIDs across all files, passed to `findMissing` in one call.
        var allGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (physical, restored) = files[i];
            // Progress is reported at files 0, 10, 20 and so on, with a final report after the
            // loop.
            if (i % 10 == 0)
            {
                progress?.Report(new PinkScanProgress("正在看场景和预制体", i, files.Count, restored));
            }
            var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // First pass: with `missing` null only empty slots are flagged, and every non-empty
            // usable GUID is written into `guids`.
            var result = Parse(physical, null, guids, cancellationToken);
            // Null covers both a file that could not be opened and one without a `%YAML` header;
            // both are listed as unreadable rather than as clean.
            if (result is null)
            {
                unreadable.Add(restored);
                continue;
            }
            if (result.Owners.Count > 0 || result.Uncertain.Count > 0 || guids.Count > 0)
            {
                parsed.Add((physical, restored, result, guids));
                allGuids.UnionWith(guids);
            }
        }
        progress?.Report(new PinkScanProgress("正在看场景和预制体", files.Count, files.Count, null));
        // When `findMissing` is null or no GUIDs were seen, the set stays empty, so the re-parse
        // below never runs.
        var missingGuids = findMissing != null && allGuids.Count > 0 ? findMissing(allGuids) : new HashSet<string>();
        var files2 = new List<MissingMaterialFile>();
        var uncertain = new List<MissingMaterialFile>();
        foreach (var (physical, restored, result, guids) in parsed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sections = result;
            // A file is read again only if it references at least one missing GUID. The second
            // parse flags both empty and missing slots and replaces the first result. If that
            // re-read fails, the first-pass result, which holds empty slots only, is kept.
            if (missingGuids.Count > 0 && guids.Overlaps(missingGuids))
            {
                progress?.Report(new PinkScanProgress("正在找丢了材质的物体", 0, 0, restored));
                sections = Parse(physical, missingGuids, null, cancellationToken) ?? result;
            }
            if (sections.Owners.Count > 0)
            {
                files2.Add(ToFile(restored, sections.Owners));
            }
            if (sections.Uncertain.Count > 0)
            {
                uncertain.Add(ToFile(restored, sections.Uncertain));
            }
        }
        // Scenes sort before other files, then by path ignoring case.
        files2.Sort(Compare);
        uncertain.Sort(Compare);
        unreadable.Sort(StringComparer.OrdinalIgnoreCase);
        return new MissingMaterialReport
        {
            FileCount = files.Count,
            Files = files2,
            Uncertain = uncertain,
            Unreadable = unreadable,
            OnlyEmptySlots = findMissing == null,
            MissingGuids = missingGuids,
        };
    }

    /// <summary>
    /// 解析结果：有问题的物体、拿不准的物体、要改的行号
    /// </summary>
    internal sealed record Parsed(List<MissingMaterialObject> Owners, List<MissingMaterialObject> Uncertain, List<int> Lines);

    /// <summary>
    /// 打开磁盘上的文件逐行解析。打不开（被占用、没权限）就算读不了
    /// </summary>
    private static Parsed? Parse(string path, IReadOnlySet<string>? missing, HashSet<string>? guids, CancellationToken cancellationToken)
    {
        // Only `IOException` and `UnauthorizedAccessException` become null; cancellation and other
        // exceptions propagate to the caller.
        try
        {
            // `FileShare.ReadWrite | Delete` lets the open succeed while another process holds the
            // file open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            // BOM detection is on, so a byte-order mark overrides the UTF-8 default.
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 64 * 1024);
            return Parse(reader.ReadLine, missing, guids, false, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <param name="nextLine">逐行取文本，返回 null 表示结束。按行读而不是整文件读入，大场景也不会一下子占很多内存</param>
    /// <param name="missing">这个项目里找不到的 guid。传 null 只认空槽</param>
    /// <param name="guids">不为 null 时记下文件里引用到的所有材质 guid</param>
    /// <param name="enumerateLines">记下要改的行号</param>
    internal static Parsed? Parse(Func<string?> nextLine, IReadOnlySet<string>? missing, HashSet<string>? guids, bool enumerateLines, CancellationToken cancellationToken)
    {
        // An empty source, where the first call returns null, also yields null.
        var header = nextLine();
        if (header is null || !header.StartsWith("%YAML", StringComparison.Ordinal))
        {
            // 不是预制体/场景。按读不了算，不伪装成"扫过了，没有"
            return null;
        }
        // `names` maps GameObject fileId to `m_Name`; `instanceNames` maps a prefab instance
        // fileId to its overridden name; `renderers` gets one entry per renderer block or override
        // that has at least one flagged slot; `scriptObjects` and `meshed` hold GameObject ids.
        var names = new Dictionary<long, string>();
        var instanceNames = new Dictionary<long, string>();
        var renderers = new List<(long GameObject, int Class, List<(int Line, bool Empty)> Slots)>();
        var scriptObjects = new HashSet<long>();
        var meshed = new HashSet<long>();
        // Negative keys stand for prefab instances. Their slots are stored under the negated block
        // id, and the name is looked up under the positive id. A key that names a GameObject is
        // taken as that GameObject, since GameObject ids may be negative too.
        string Name(long id) => names.TryGetValue(id, out var name) ? name : id >= 0 ? "" : instanceNames.GetValueOrDefault(-id, "");
        // Per-block state, all reset at every block header. `fileId` is this block's own id and
        // `gameObject` is the id from its `m_GameObject` reference.
        var classId = 0;
        var fileId = 0L;
        var gameObject = 0L;
        var enabled = true;
        // -1 means no `m_RenderMode` line has been seen.
        var renderMode = -1;
        var hasMesh = false;
        var collectSlots = false;
        // One entry per `m_Materials` item: the Guid is "" for an empty slot and null when no
        // usable GUID was found.
        var slots = new List<(int Line, string? Guid)>();
        // 预制体实例的覆盖：value / objectReference 属于前面那行 propertyPath
        var expectMaterial = false;
        var expectName = false;
        var lineNumber = 0;
        // Runs at each block header and once after the last line, so it sees the state of the
        // block that just ended. For example, a particle block with three slots checks only slot
        // 0, and checks none when `renderMode` is 5. A MeshRenderer with slots ["", "abc"] and
        // `missing` = {"abc"} records (line, true) and (line, false).
        void Finish()
        {
            if ((classId == MeshFilterClass && hasMesh) || classId == TextMeshClass)
            {
                meshed.Add(gameObject);
            }
            if (!RendererClasses.Contains(classId) || !enabled || slots.Count == 0)
            {
                return;
            }
            // 粒子渲染器只算第一个槽；渲染模式 5 时一个也不算
            var count = classId == ParticleRendererClass ? (renderMode == 5 ? 0 : 1) : slots.Count;
            List<(int Line, bool Empty)>? found = null;
            for (var index = 0; index < count; index++)
            {
                var guid = slots[index].Guid;
                // A null Guid never counts; "" counts as empty; any other value counts only when
                // it is in `missing`.
                if (guid != null && (guid.Length == 0 || missing?.Contains(guid) == true))
                {
                    (found ??= new List<(int Line, bool Empty)>()).Add((slots[index].Line, guid.Length == 0));
                }
            }
            if (found != null)
            {
                renderers.Add((gameObject, classId, found));
            }
        }
        while (nextLine() is { } raw)
        {
            lineNumber++;
            // Cancellation is polled only every 20000 lines, so a cancel can take effect up to
            // that many lines late.
            if (lineNumber % 20000 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // For example, `--- !u!23 &4400001` gives class 23 and fileId 4400001; text after the
            // first space following the id is ignored. `amp > 7` requires at least one character
            // between `!u!` and `&`. If parsing fails, `classId` stays 0.
            if (raw.StartsWith("--- !u!", StringComparison.Ordinal))
            {
                Finish();
                classId = 0;
                fileId = 0L;
                gameObject = 0L;
                enabled = true;
                renderMode = -1;
                hasMesh = false;
                collectSlots = false;
                expectMaterial = false;
                expectName = false;
                slots.Clear();
                var amp = raw.IndexOf('&');
                if (amp > 7 && int.TryParse(raw.AsSpan(7, amp - 7).Trim(), out var c))
                {
                    var rest = raw.AsSpan(amp + 1);
                    var space = rest.IndexOf(' ');
                    if (long.TryParse(space < 0 ? rest : rest[..space], out fileId) && (RendererClasses.Contains(c) || c is GameObjectClass or MeshFilterClass or TextMeshClass or MonoBehaviourClass or PrefabInstanceClass))
                    {
                        classId = c;
                    }
                }
                continue;
            }
            // Also reached for untracked blocks, and for GameObject or MonoBehaviour blocks once
            // their one needed line has been read.
            if (classId == 0)
            {
                // 文件开头那几行（%YAML、%TAG）不属于任何块
                continue;
            }
            if (classId == GameObjectClass)
            {
                // `raw[10..]` is the text after the 10-character `  m_Name: ` prefix. Setting
                // `classId` to 0 ignores the rest of the block.
                if (raw.StartsWith("  m_Name: ", StringComparison.Ordinal))
                {
                    names[fileId] = Unquote(raw[10..]);
                    classId = 0;
                }
                continue;
            }
            // 预制体实例：从覆盖里取改过的名字，以及被改成缺失材质的槽位
            if (classId == PrefabInstanceClass)
            {
                // Override lines are trimmed, so their indentation does not matter. Each
                // `propertyPath` line resets both expectations for the `value` or
                // `objectReference` line that follows it.
                var t = raw.AsSpan().TrimStart();
                if (t.StartsWith("propertyPath: "))
                {
                    // Any slot index counts.
                    expectMaterial = t.StartsWith("propertyPath: m_Materials.Array.data[");
                    expectName = t.SequenceEqual("propertyPath: m_Name");
                }
                else if (expectName && t.StartsWith("value: "))
                {
                    // `TryAdd` keeps the first name override seen for an instance.
                    instanceNames.TryAdd(fileId, Unquote(t[7..].ToString()));
                    expectName = false;
                }
                else if (expectMaterial && t.StartsWith("objectReference: "))
                {
                    expectMaterial = false;
                    // 覆盖成空槽不算，只记引用了缺失材质的那一项
                    if (Guid(raw) is { Length: > 0 } g)
                    {
                        guids?.Add(g);
                        if (missing?.Contains(g) == true)
                        {
                            // The key is stored as `-fileId`, and `Name` resolves it through
                            // `instanceNames`. These entries are never empty, so the script check
                            // cannot divert them, and the mesh filter applies only to
                            // `MeshRendererClass`.
                            renderers.Add((-fileId, PrefabInstanceClass, new List<(int Line, bool Empty)> { (lineNumber, false) }));
                        }
                    }
                }
                continue;
            }
            switch (classId)
            {
                case MeshFilterClass or TextMeshClass or MonoBehaviourClass:
                    // MeshFilter 有网格、或者有 TextMesh，说明物体上的 MeshRenderer 确实在画东西；MonoBehaviour 只记它挂在哪个物体上
                    if (raw.StartsWith("  m_GameObject: ", StringComparison.Ordinal))
                    {
                        var match = ReferenceRegex.Match(raw);
                        if (match.Success)
                        {
                            // A failed parse leaves `gameObject` at 0.
                            _ = long.TryParse(match.Groups[1].Value, out gameObject);
                        }
                        // A MonoBehaviour needs nothing more once its GameObject is known;
                        // `classId` 0 also makes `Finish` a no-op for it.
                        if (classId == MonoBehaviourClass)
                        {
                            scriptObjects.Add(gameObject);
                            classId = 0;
                        }
                    }
                    else if (classId == MeshFilterClass && raw.StartsWith("  m_Mesh: ", StringComparison.Ordinal))
                    {
                        // Any `m_Mesh` value other than `{fileID: 0}` counts as having a mesh.
                        hasMesh = !raw.Contains("{fileID: 0}");
                    }
                    break;
                default:
                    // m_Materials 下面每行一个槽位
                    if (collectSlots)
                    {
                        if (raw.StartsWith("  - ", StringComparison.Ordinal))
                        {
                            var g = Guid(raw);
                            slots.Add((lineNumber, g));
                            if (g is { Length: > 0 })
                            {
                                guids?.Add(g);
                            }
                            break;
                        }
                        // 不是槽位行就说明列表结束了。空列表 "m_Materials: []" 写在同一行，不收集
                        collectSlots = false;
                    }
                    if (raw.StartsWith("  m_Materials:", StringComparison.Ordinal))
                    {
                        // An inline `m_Materials: []` contains `[` and starts no collection.
                        collectSlots = !raw.Contains('[');
                    }
                    else if (raw.StartsWith("  m_GameObject: ", StringComparison.Ordinal))
                    {
                        var match = ReferenceRegex.Match(raw);
                        if (match.Success)
                        {
                            _ = long.TryParse(match.Groups[1].Value, out gameObject);
                        }
                    }
                    else if (raw.StartsWith("  m_Enabled: 0", StringComparison.Ordinal))
                    {
                        // Only a literal `  m_Enabled: 0` disables; any other value leaves the
                        // renderer counted.
                        enabled = false;
                    }
                    else if (classId == ParticleRendererClass && raw.StartsWith("  m_RenderMode: ", StringComparison.Ordinal))
                    {
                        // `AsSpan(16)` skips the 16-character `  m_RenderMode: ` prefix; an
                        // unparsable value sets `renderMode` to 0.
                        _ = int.TryParse(raw.AsSpan(16).Trim(), out renderMode);
                    }
                    break;
            }
        }
        // Flushes the last block, which no following header would otherwise close.
        Finish();
        var owners = new Dictionary<long, (int Missing, int Empty)>();
        var uncertain = new Dictionary<long, int>();
        // Line indexes are zero-based with the `%YAML` header as 0, because the header is read
        // before the loop and `lineNumber` is incremented before each later line is used.
        var lines = new List<int>();
        foreach (var (owner, rendererClass, rendererSlots) in renderers)
        {
            // 物体上没有网格时 MeshRenderer 什么都不画，不算
            if (rendererClass == MeshRendererClass && !meshed.Contains(owner))
            {
                continue;
            }
            var hasScript = scriptObjects.Contains(owner);
            var missingNow = 0;
            var emptyNow = 0;
            foreach (var (line, empty) in rendererSlots)
            {
                // 挂着脚本的物体，空槽可能是脚本运行时才填的，记作拿不准，也不改
                if (empty && hasScript)
                {
                    uncertain[owner] = uncertain.GetValueOrDefault(owner) + 1;
                    continue;
                }
                if (empty)
                {
                    emptyNow++;
                }
                else
                {
                    missingNow++;
                }
                if (enumerateLines)
                {
                    lines.Add(line);
                }
            }
            // A renderer whose flagged slots were all uncertain adds nothing to `owners`.
            if (missingNow + emptyNow == 0)
            {
                continue;
            }
            // 一个物体可能在多个渲染器上各丢一块，同一项里把槽位数加起来
            owners.TryGetValue(owner, out var growing);
            owners[owner] = (growing.Missing + missingNow, growing.Empty + emptyNow);
        }
        // Names are resolved only after the whole file is read, so a GameObject block that follows
        // its renderer still supplies the name; an unknown id gives "".
        return new Parsed(owners.Select(pair => new MissingMaterialObject(Name(pair.Key), pair.Value.Missing, pair.Value.Empty)).ToList(), uncertain.Select(pair => new MissingMaterialObject(Name(pair.Key), 0, pair.Value)).ToList(), lines);
    }

    /// <summary>
    /// 对内存里的文本做和 <see cref="RewriteRenderer"/> 一样的替换，不碰磁盘
    /// </summary>
    internal static (string Text, int Count, int Renderers)? RewriteText(string text, IReadOnlySet<string>? missing, string? replacement, CancellationToken cancellationToken = default)
    {
        // `spans` records each line's start and length in `text`, so a line index from `Parse`
        // maps back to the exact original range. Line breaks are never rewritten.
        var position = 0;
        var spans = new List<(int Start, int Length)>();
        String? Read()
        {
            if (position >= text.Length)
            {
                return null;
            }
            // Splits on `\r\n`, `\r` or `\n`. For example, "a\r\nb" gives span (0,1) and moves
            // `position` to 3 because the `\n` after `\r` is consumed, then gives span (3,1). A
            // trailing break yields no extra empty line.
            var end = text.AsSpan(position).IndexOfAny('\r', '\n');
            var start = position;
            int length;
            if (end < 0)
            {
                length = text.Length - position;
                position = text.Length;
            }
            else
            {
                length = end;
                position += end + 1;
                if (text[position - 1] == '\r' && position < text.Length && text[position] == '\n')
                {
                    position++;
                }
            }
            spans.Add((start, length));
            return text[start..(start + length)];
        }
        // `Parse` pulls every line through `Read`, so `spans` is complete before it is indexed
        // below.
        var parsed = Parse(Read, missing, null, true, cancellationToken);
        if (parsed is null)
        {
            return null;
        }
        if (parsed.Lines.Count == 0)
        {
            return (text, 0, 0);
        }
        // Capacity reserves 48 extra characters per reported line.
        var result = new StringBuilder(text.Length + parsed.Lines.Count * 48);
        var copied = 0;
        var count = 0;
        // Lines are de-duplicated and sorted ascending so `copied` only moves forward; only the
        // first reference on each line is replaced.
        foreach (var line in parsed.Lines.Distinct().OrderBy(static value => value))
        {
            var (start, length) = spans[line];
            var match = ReferenceRegex.Match(text, start, length);
            if (!match.Success)
            {
                continue;
            }
            // A null `replacement` appends nothing, which removes the reference.
            result.Append(text, copied, match.Index - copied).Append(replacement);
            copied = match.Index + match.Length;
            count++;
        }
        result.Append(text, copied, text.Length - copied);
        // The second item is the number of flagged owners; the third is the number of replacements
        // actually made.
        return (result.ToString(), parsed.Owners.Count, count);
    }

    /// <summary>
    /// 把空槽和缺失材质的引用换成 replacement。先写临时文件再替换原文件，其余字节（包括换行符和编码）原样保留
    /// </summary>
    internal static (int Materials, int Removed)? RewriteRenderer(string path, IReadOnlySet<string>? missing, string? replacement, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        string? temporaryPath = null;
        try
        {
            long expectedLength;
            DateTime expectedTime;
            Encoding encoding;
            Parsed? parsed;
            var removed = 0;
            // `FileShare.Read` blocks other writers while this handle is open.
            using (var source = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            {
                var info = new FileInfo(fullPath);
                // Length and UTC write time are captured here and compared after the temporary
                // file is written.
                expectedLength = source.Length;
                expectedTime = info.LastWriteTimeUtc;
                encoding = DetectEncoding(source);
                // `DetectEncoding` moved the position, so it is reset before parsing; the readers
                // use `leaveOpen` so the same stream can be read a second time.
                source.Position = 0;
                using (var reader = new StreamReader(source, encoding, true, 64 * 1024, true))
                {
                    // `StreamReader.ReadLine` splits on the same three break forms as `ReadLine`
                    // below, so the line indexes agree.
                    parsed = Parse(reader.ReadLine, missing, null, true, cancellationToken);
                }
                if (parsed is null)
                {
                    return null;
                }
                if (parsed.Lines.Count == 0)
                {
                    return (0, 0);
                }
                var lines = new HashSet<int>(parsed.Lines);
                // A fresh GUID keeps the name unique, and `CreateNew` throws rather than overwrite
                // an existing file.
                temporaryPath = $"{fullPath}.{System.Guid.NewGuid():N}.brarolio-tmp";
                source.Position = 0;
                using var destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024);
                using var reader2 = new StreamReader(source, encoding, true, 64 * 1024, true);
                // The writer uses the detected encoding, so a BOM is written only when the source
                // had one.
                using var writer = new StreamWriter(destination, encoding, 64 * 1024, true);
                var builder = new StringBuilder(256);
                var lineNumber = 0;
                // `lineNumber` starts at 0 for the header line, matching the indexes `Parse`
                // produced.
                while (ReadLine(reader2, builder, out var ending))
                {
                    if (lineNumber % 20000 == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    var line = builder.ToString();
                    if (lines.Contains(lineNumber))
                    {
                        // Only the first reference on a reported line is replaced; a reported line
                        // with no match is copied unchanged.
                        var match = ReferenceRegex.Match(line);
                        if (match.Success)
                        {
                            writer.Write(line.AsSpan(0, match.Index));
                            writer.Write(replacement);
                            writer.Write(line.AsSpan(match.Index + match.Length));
                            removed++;
                        }
                        else
                        {
                            writer.Write(line);
                        }
                    }
                    else
                    {
                        writer.Write(line);
                    }
                    // A final line with no break gets none written, so the file keeps its exact
                    // ending.
                    if (ending.Length > 0)
                    {
                        writer.Write(ending);
                    }
                    lineNumber++;
                }
                writer.Flush();
                // `Flush(true)` pushes the data to disk before the original file is replaced.
                destination.Flush(true);
            }
            // 扫描之后文件被改过就不覆盖。这只是一次检查，挡不住检查之后的改动
            var after = new FileInfo(fullPath);
            // Compared against the values captured before parsing, after `source` has been closed.
            if (!after.Exists || after.Length != expectedLength || after.LastWriteTimeUtc != expectedTime)
            {
                throw new IOException("文件在修复过程中被其他程序修改，已中止写入以保护原文件。");
            }
            // Clearing `temporaryPath` stops the `finally` block from deleting what is now the
            // real file.
            File.Move(temporaryPath, fullPath, true);
            temporaryPath = null;
            return (parsed.Owners.Count, removed);
        }
        // 没走到替换这一步时删掉临时文件
        finally
        {
            // Early returns happen before `temporaryPath` is set, so this deletes only after an
            // exception. Delete failures are swallowed so the original exception still surfaces.
            if (temporaryPath != null)
            {
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// 显示截在固定上限，计数放在截断之前
    /// </summary>
    internal static MissingMaterialFile ToFile(string path, List<MissingMaterialObject> objects)
    {
        // For example, 120 objects give a count of 120 and summed slot totals over all 120, but
        // only the first 50 are listed.
        return new MissingMaterialFile(path, objects.Count, objects.Sum(entry => entry.Missing), objects.Sum(entry => entry.Empty), objects.Take(MaxObjectsPerFile).ToList());
    }

    internal static int Compare(MissingMaterialFile left, MissingMaterialFile right)
    {
        // Scenes come first, then files are ordered by path ignoring case.
        return left.IsScene == right.IsScene
            ? StringComparer.OrdinalIgnoreCase.Compare(left.Path, right.Path)
            : left.IsScene ? -1 : 1;
    }

    /// <summary>
    /// Checks standard byte-order marks. UTF-32 LE is tested before UTF-16 LE because both start
    /// with FF FE. No recognised mark gives UTF-8 without a BOM.
    /// </summary>
    private static Encoding DetectEncoding(FileStream stream)
    {
        Span<byte> preamble = stackalloc byte[4];
        stream.Position = 0;
        var read = stream.Read(preamble);
        if (read >= 4 && preamble[0] == 0xFF && preamble[1] == 0xFE && preamble[2] == 0 && preamble[3] == 0)
        {
            return new UTF32Encoding(false, true);
        }
        if (read >= 4 && preamble[0] == 0 && preamble[1] == 0 && preamble[2] == 0xFE && preamble[3] == 0xFF)
        {
            return new UTF32Encoding(true, true);
        }
        if (read >= 3 && preamble[0] == 0xEF && preamble[1] == 0xBB && preamble[2] == 0xBF)
        {
            return new UTF8Encoding(true);
        }
        if (read >= 2 && preamble[0] == 0xFF && preamble[1] == 0xFE)
        {
            return new UnicodeEncoding(false, true);
        }
        if (read >= 2 && preamble[0] == 0xFE && preamble[1] == 0xFF)
        {
            return new UnicodeEncoding(true, true);
        }
        return new UTF8Encoding(false);
    }

    /// <summary>
    /// Reads one character at a time so the exact break (`\r\n`, `\r` or `\n`) is returned in
    /// `ending`. At end of stream it returns true once more only if characters are pending, so a
    /// trailing break produces no extra empty line.
    /// </summary>
    private static bool ReadLine(StreamReader reader, StringBuilder line, out string ending)
    {
        line.Clear();
        ending = string.Empty;
        while (true)
        {
            var value = reader.Read();
            if (value < 0)
            {
                return line.Length > 0;
            }
            if (value == '\r')
            {
                if (reader.Peek() == '\n')
                {
                    reader.Read();
                    ending = "\r\n";
                }
                else
                {
                    ending = "\r";
                }
                return true;
            }
            if (value == '\n')
            {
                ending = "\n";
                return true;
            }
            line.Append((char)value);
        }
    }

    /// <summary>
    /// Returns null when no reference matches. Without a guid it returns "" only when the fileID is
    /// exactly "0", and null otherwise. A matched guid is lower-cased, and null is returned when it
    /// begins with sixteen zeros.
    /// </summary>
    private static string? Guid(string line)
    {
        var match = ReferenceRegex.Match(line);
        if (!match.Success)
        {
            return null;
        }
        if (!match.Groups[2].Success)
        {
            return match.Groups[1].Value == "0" ? "" : null;
        }
        var value = match.Groups[2].Value.ToLowerInvariant();
        return value.StartsWith("0000000000000000", StringComparison.Ordinal) ? null : value;
    }

    /// <summary>
    /// Trims, then strips one pair of matching outer quotes, so 'Cube' becomes Cube; unbalanced
    /// quotes are left as they are.
    /// </summary>
    private static string Unquote(string value)
    {
        value = value.Trim();
        return value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')) ? value[1..^1] : value;
    }
}
