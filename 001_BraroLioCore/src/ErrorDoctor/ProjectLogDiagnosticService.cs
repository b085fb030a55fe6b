/*
 * Finds a game project's log files, reads them within a byte budget, matches them against the
 * error rule catalog, and traces the asset paths in the results back to imported packages.
 * DiscoverLogs gathers and sorts candidate logs for each engine. DiagnoseProject picks the active
 * log, refuses an automatically chosen log that belongs to another project, reads it with
 * ReadLines, and hands the lines to the matcher. FindRawErrorLines then scans for fatal lines that
 * no rule covered, and AssetPackageAttribution maps every collected path to import backup records.
 * For Unreal projects, AppendUnrealBuildFindings adds matches taken from the .uproject file, even
 * when no log exists.
 */
using System.Linq;

using System.IO;

using System.Text;

using System.Text.RegularExpressions;

using BraroLio.Core.Import;

using BraroLio.Core.Projects;



namespace BraroLio.Core.ErrorDoctor;



/// <summary>
/// 项目日志诊断服务 —— 编目“定位日志 → 读取日志 → 规则匹配 → 资源归属”的完整流程
///（自动定位当前项目日志、整理为体检报告）。
/// </summary>
/// <remarks>
/// 流程：
/// 1. 先从各引擎默认目录（Unity Editor.log / Editor-prev.log、项目 Logs，UE Saved/Logs、Saved/Crashes）中定位日志，
///    并按命令行 <c>-projectPath</c> 或路径提及判定日志归属；指向其他工程的日志不会被直接诊断；
/// 2. 读取时做大文件防护：超过头部 + 尾部预算时只读取头部与尾部片段；
/// 3. 以规则目录（<see cref="ErrorDoctorCatalog"/> ∪ <see cref="ErrorDoctorMatcher"/> 持久化规则）
///    尽可能匹配问题，匹配报告中出现的资产路径，并按最近导入备份反查拥有 UPK（<see cref="AssetPackageAttribution"/>）。
/// </remarks>
public sealed class ProjectLogDiagnosticService
{
    /// <summary>
    /// Captures the value after -projectPath, either quoted or unquoted. The unquoted form is lazy
    /// and stops before the next " -" flag or at the end of the line, so "-projectPath D:/Game
    /// -logFile x" yields "D:/Game".
    /// </summary>
    private static readonly Regex CommandLineProjectPathRegex = new(
        @"-project[pP]ath\s+(?:""(?<p>[^""]+)""|(?<p>[^\r\n""]+?))(?:\s+-|\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unity error shapes: CS compiler codes, shader errors, build failures, failed assertions, any
    /// "SomethingException:" (with an ASCII or full-width colon), and a nonzero ExitCode. Because
    /// the first exit-code digit must be 1-9 or '-', "ExitCode: 0" does not match but "ExitCode:
    /// 10" does. The ^ alternative works because each trimmed line is tested on its own.
    /// </summary>
    private static readonly Regex UnityRawErrorRegex = new Regex(
        @"(?i)(\berror\s+CS\d+\b|\bShader\s+error\s+in\b|\bBuildFailedException\b|\bScripts\s+have\s+compiler\s+errors\b|\bAssertion\s+failed\b|\b[A-Za-z0-9_]+Exception\s*[:：]|\bFatal\s+error\b|\bUnhandled\s+Exception\b|\bExitCode\s*[:=]\s*[-1-9]\d*|^\s*(?:Error|Exception)\s*[:：])",
        RegexOptions.Compiled);

    /// <summary>
    /// Unreal error shapes: "LogCategory: Error:" lines, ensure and assertion failures, fatal
    /// errors, and Error lines from packaging, cooking and UATHelper.
    /// </summary>
    private static readonly Regex UnrealRawErrorRegex = new Regex(
        @"(?i)(\bLog[A-Za-z0-9_]+:\s*Error:\s*|\bEnsure\s+condition\s+failed:\b|\bFatal\s+error:\b|\bAssertion\s+failed:\b|\bUnhandled\s+Exception:\b|\bPackagingResults:\s*Error:\b|\bCookResults:\s*Error:\b|\bUATHelper:.*?\bError:\b)",
        RegexOptions.Compiled);

    /// <summary>
    /// Summary counts such as "0 error(s)" or "Errors: 0". They contain error keywords, so they are
    /// rejected before the error regex is tried.
    /// </summary>
    private static readonly Regex BenignZeroErrorRegex = new Regex(
        @"(?i)(\b0\s+error\(s\)|\b0\s+errors\b|Error\(s\):\s*0\b|\bErrors:\s*0\b|\bFailed:\s*0\b)",
        RegexOptions.Compiled);

    /// <summary>
    /// An Unreal error header with nothing after "Error:", for example "LogWindows: Error:". It is
    /// treated as benign so that it is not reported as a raw error.
    /// </summary>
    private static readonly Regex EmptyUnrealErrorHeaderRegex = new Regex(
        @"^Log[A-Za-z0-9_]+:\s*Error:\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unity "ExitCode: 3" lines. FindRawErrorLines removes them once a root-cause error is known.
    /// </summary>
    private static readonly Regex ExitCodeThreeRegex = new Regex(
        @"^ExitCode:\s*3\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// When this is null, Matcher reads ErrorDoctorCatalog.CurrentMatcher on every access rather
    /// than capturing it once.
    /// </summary>
    private readonly ErrorDoctorMatcher? _matcherOverride;

    /// <summary>创建服务实例。<paramref name="matcher"/> 为 null 时使用 <see cref="ErrorDoctorCatalog.CurrentMatcher"/>（内置规则 + 用户持久化规则）。</summary>
    public ProjectLogDiagnosticService(ErrorDoctorMatcher? matcher = null)
    {
        _matcherOverride = matcher;
    }

    private ErrorDoctorMatcher Matcher => _matcherOverride ?? ErrorDoctorCatalog.CurrentMatcher;

    /// <summary>
    /// 发现某项目的可诊断日志（去重，按归属、日志类型与修改时间排序）。
    /// </summary>
    public IReadOnlyList<ProjectLogCandidate> DiscoverLogs(
        GameProject project,
        LogLocatorOptions? options = null)
    {
        // Each public entry point builds default options when none are given, so the rest of the
        // code never sees null options.
        options ??= new LogLocatorOptions();
        var all = new List<ProjectLogCandidate>();
        // Deduplicates case-insensitively. The Unity global logs are keyed by their combined path,
        // and directory scans are keyed by FileInfo.FullName.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only "unity" and "unreal" (any case) are handled; any other engine yields an empty list.
        if (string.Equals(project.Engine, "unity", StringComparison.OrdinalIgnoreCase))
        {
            // The default location is LocalApplicationData/Unity/Editor, and options can override
            // it. Ownership of these shared logs is read from their header by AddUnityLog.
            string editorLogDir = options.UnityEditorLogDir
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Unity", "Editor");

            // Unity 编辑器全局日志（按头部内容判定归属）
            AddUnityLog(project, Path.Combine(editorLogDir, "Editor.log"), "Unity 当前编辑器日志 (Editor.log)",
                options, seen, all);
            AddUnityLog(project, Path.Combine(editorLogDir, "Editor-prev.log"), "Unity 上一次编辑器日志 (Editor-prev.log)",
                options, seen, all);

            // 项目本地 Logs 目录
            string logsDir = Path.Combine(project.Path, "Logs");

            if (Directory.Exists(logsDir))
            {
                // Takes the ten newest .log/.txt files. Because they sit inside the project
                // folder, they are marked Matched without their contents being inspected.
                foreach (FileInfo fi in EnumerateNewest(logsDir, ["*.log", "*.txt"], 10))
                {
                    if (!seen.Add(fi.FullName)) continue;

                    all.Add(new ProjectLogCandidate(
                        fi.FullName, fi.Name, "项目 Logs 目录日志",
                        fi.LastWriteTime, fi.Length, ProjectLogOwnership.Matched, project.Path, false, false));
                }
            }
        }
        else if (string.Equals(project.Engine, "unreal", StringComparison.OrdinalIgnoreCase))
        {
            string logsDir = Path.Combine(project.Path, "Saved", "Logs");

            if (Directory.Exists(logsDir))
            {
                // Takes the fifteen newest logs before the cef3 filter runs, so skipped cef3 files
                // still use up slots and fewer than fifteen may be added.
                foreach (FileInfo fi in EnumerateNewest(logsDir, ["*.log"], 15))
                {
                    // cef3.log 为 CEFSharp 内嵌浏览器日志，并非 UE 日志
                    if (fi.Name.StartsWith("cef3", StringComparison.OrdinalIgnoreCase)) continue;

                    if (!seen.Add(fi.FullName)) continue;

                    all.Add(new ProjectLogCandidate(
                        fi.FullName, fi.Name, "UE 项目日志 (Saved/Logs)",
                        fi.LastWriteTime, fi.Length, ProjectLogOwnership.Matched, project.Path, false, false));
                }
            }

            string crashDir = Path.Combine(project.Path, "Saved", "Crashes");

            if (Directory.Exists(crashDir))
            {
                // Uses the overload that scans the .log files in each immediate subfolder of
                // Saved/Crashes. These entries carry the crash flag, which SortCandidates ranks
                // after normal logs.
                foreach (FileInfo fi in EnumerateNewest(crashDir, 10))
                {
                    if (!seen.Add(fi.FullName)) continue;

                    all.Add(new ProjectLogCandidate(
                        fi.FullName, fi.Name, "UE 崩溃日志 (Saved/Crashes)",
                        fi.LastWriteTime, fi.Length, ProjectLogOwnership.Matched, project.Path, true, false));
                }
            }
        }

        // Puts the best candidate first. DiagnoseProject relies on this order when no preferred
        // log is given.
        return SortCandidates(all);
    }

    /// <summary>手动选择的日志文件候选项（用户明确选择的文件不会因归属其他工程而被拒绝诊断）。</summary>
    public ProjectLogCandidate BuildManualCandidate(
        GameProject project,
        string filePath,
        LogLocatorOptions? options = null)
    {
        // Ownership is detected only for Unity. Unreal manual picks stay Unknown. A missing file
        // gets the current time and size 0 instead of failing. The manual-pick flag lets
        // DiagnoseProject diagnose the file even if it names another project.
        options ??= new LogLocatorOptions();
        var fi = new FileInfo(filePath);

        (ProjectLogOwnership ownership, string? owningPath) = string.Equals(project.Engine, "unity", StringComparison.OrdinalIgnoreCase)
            ? DetectOwnership(project, filePath, options.HeadBytesLimit)
            : (ProjectLogOwnership.Unknown, null);

        return new ProjectLogCandidate(
            fi.FullName, fi.Name, "手动选择的日志文件",
            fi.Exists ? fi.LastWriteTime : DateTime.Now, fi.Exists ? fi.Length : 0,
            ownership, owningPath, false, true);
    }

    /// <summary>
    /// 诊断某项目：定位日志 → 读取日志 → 规则匹配 → 资源归属。
    /// </summary>
    public ProjectLogDiagnosisReport DiagnoseProject(
        GameProject project,
        LogLocatorOptions? options = null,
        string? preferredLogPath = null,
        bool allowOtherProjectFallback = false,
        IReadOnlyList<ImportBackupRecord>? importRecordsOverride = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new LogLocatorOptions();

        // The result is copied into a List so that a manually chosen log can be inserted at the
        // front.
        List<ProjectLogCandidate> candidates = DiscoverLogs(project, options).ToList();

        ProjectLogCandidate? active = null;
        if (!string.IsNullOrWhiteSpace(preferredLogPath))
        {
            // 首选日志不在候选列表中但文件存在时，按手动选择处理
            active = candidates.FirstOrDefault(c =>
                string.Equals(c.FilePath, preferredLogPath, StringComparison.OrdinalIgnoreCase));
            // If the preferred path is neither discovered nor on disk, it is ignored, and the
            // first sorted candidate is used.
            if (active == null && File.Exists(preferredLogPath))
            {
                active = BuildManualCandidate(project, preferredLogPath, options);
                // Inserting at index 0 makes the manual pick appear first in the reported
                // Candidates.
                candidates.Insert(0, active);
            }
        }

        // After SortCandidates, this is the newest Matched, non-noise, non-crash log when one
        // exists.
        active ??= candidates.FirstOrDefault();

        if (active == null)
        {
            // 没有日志时仍做工程文件层面的检查
            var buildOutputMatches = new List<LogDiagnosedMatch>();
            // With no log at all, only the Unreal project-file checks run, fed an empty line list.
            // For Unity this always ends in NoLogFound.
            AppendUnrealBuildFindings(project, options, Array.Empty<string>(), buildOutputMatches);
            if (buildOutputMatches.Count > 0)
            {
                // Project-file findings alone are enough to report DiagnosedWithIssues, sorted by
                // score.
                return new ProjectLogDiagnosisReport
                {
                    Project = project,
                    Status = ProjectLogStatus.DiagnosedWithIssues,
                    Candidates = candidates,
                    Matches = buildOutputMatches.OrderByDescending(m => m.Match.Score).ToList()
                };
            }

            return new ProjectLogDiagnosisReport
            {
                Project = project,
                Status = ProjectLogStatus.NoLogFound,
                Candidates = candidates
            };
        }

        // An automatically picked log whose header names a different project is reported as
        // OtherProjectLog and is not read, unless the caller opts into the fallback. Manual picks
        // bypass this check.
        if (!active.IsManualPick && active.Ownership == ProjectLogOwnership.OtherProject && !allowOtherProjectFallback)
        {
            return new ProjectLogDiagnosisReport
            {
                Project = project,
                Status = ProjectLogStatus.OtherProjectLog,
                ActiveLog = active,
                Candidates = candidates,
                FileSizeBytes = active.FileSizeBytes
            };
        }

        LogReadResult read;
        try
        {
            // Cancellation is rethrown unchanged. IO and access errors become an Error report. Any
            // other exception propagates to the caller.
            read = ReadLines(active.FilePath, options, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ProjectLogDiagnosisReport
            {
                Project = project,
                Status = ProjectLogStatus.Error,
                ActiveLog = active,
                Candidates = candidates,
                ErrorMessage = $"无法读取日志文件：{ex.Message}"
            };
        }

        // 目录规则匹配
        ErrorDiagnosisResult match = Matcher.DiagnoseLog(read.Lines, project.Engine, options.MaxRules, cancellationToken);

        // 导入记录：未还原的导入备份，按创建时间倒序
        IReadOnlyList<ImportBackupRecord> importRecords = importRecordsOverride ?? LoadImportRecordsSafe(project.Path);

        // 报告中出现的资产路径 → 按最近导入备份反查拥有 UPK
        var pathRules = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Collects the paths from rule matches and from raw error lines, duplicates included, so
        // that they can be attributed in a single AttributePaths call.
        var allAssetPaths = new List<string>();

        // Holds one entry per rule match. The Unreal project-file findings are appended to it
        // later.
        var matches = new List<LogDiagnosedMatch>(match.Matches.Count);

        // Checks cancellation once per match, because attribution may be slow for matches with
        // many paths.
        foreach (ErrorDoctorMatch m in match.Matches)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Prefers the match's full path list. Otherwise it falls back to the non-blank
            // AssetPath of each matched line.
            IReadOnlyList<string> paths = m.AllAssetPaths.Count > 0
                ? m.AllAssetPaths
                : m.MatchedLines.Select(line => line.AssetPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Cast<string>()
                    .ToList();

            foreach (string path in paths)
            {
                allAssetPaths.Add(path);
                // Builds a map from asset path to the set of rule ids that mentioned it. This map
                // is later passed to the overall Group call, so each package group can show which
                // rules touched it.
                if (!pathRules.TryGetValue(path, out HashSet<string>? ruleIds))
                {
                    ruleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    pathRules[path] = ruleIds;
                }
                ruleIds.Add(m.Rule.Id);
            }

            // Each match carries its own package groups, attributed from only that match's paths.
            IReadOnlyList<AttributedAssetGroup> packageGroups = AssetPackageAttribution.Group(
                AssetPackageAttribution.AttributePaths(project, importRecords, paths));

            // Keeps the rule match together with the packages its paths were traced to.
            matches.Add(new LogDiagnosedMatch
            {
                Match = m,
                RelatedPackages = packageGroups
            });
        }

        // 未被已知规则匹配的致命行 → “原始报错” + 行级归属
        var coveredLineNumbers = new HashSet<int>();
        // Texts are compared ordinally and exactly. FindRawErrorLines checks both the raw and the
        // trimmed form against this set.
        var coveredLineTexts = new HashSet<string>(StringComparer.Ordinal);
        foreach (ErrorDoctorMatch m in match.Matches)
        {
            // Both the rule's hit line numbers and the numbers of its matched lines count as
            // covered, so neither is reported again as a raw error.
            foreach (int lineNumber in m.HitLineNumbers) coveredLineNumbers.Add(lineNumber);
            foreach (ErrorMatchedLogLine line in m.MatchedLines)
            {
                coveredLineNumbers.Add(line.LineNumber);
                coveredLineTexts.Add(line.LineText);
            }
        }

        // The matchedRules flag tells the Unity branch that a rule already explains the failure,
        // which suppresses "ExitCode: 3".
        List<(int lineNumber, string text)> rawErrors = FindRawErrorLines(
            read.Lines,
            project.Engine,
            coveredLineNumbers,
            coveredLineTexts,
            matchedRules: match.Matches.Count > 0,
            options.MaxUnrecognizedErrors,
            cancellationToken);

        // Keyed by the index into rawErrors, not by line number. Only the first asset path
        // extracted from each line is kept.
        var rawAssetPaths = new Dictionary<int, string>();
        for (int i = 0; i < rawErrors.Count; i++)
        {
            IReadOnlyList<string> lineAssetPaths = ErrorDoctorMatcher.ExtractAssetPaths(rawErrors[i].text);
            if (lineAssetPaths.Count > 0)
            {
                string lineAssetPath = lineAssetPaths[0];
                rawAssetPaths[i] = lineAssetPath;
                allAssetPaths.Add(lineAssetPath);
            }
        }

        // Attributes all collected paths at once, using the same import records that the per-match
        // grouping used.
        IReadOnlyList<AttributedAssetPath> attributedPaths = AssetPackageAttribution.AttributePaths(
            project, importRecords, allAssetPaths);

        // 原始报错自身的资产路径按规范化后的路径反查所属 UPK
        Dictionary<string, AttributedAssetPath> attributedByPath = attributedPaths.ToDictionary(
            a => a.RawPath,
            a => a,
            StringComparer.OrdinalIgnoreCase);

        // The result is built in the same ascending line order as rawErrors.
        var rawErrorLines = new List<RawLogErrorLine>(rawErrors.Count);
        for (int i = 0; i < rawErrors.Count; i++)
        {
            (int lineNumber, string lineText) = rawErrors[i];
            rawAssetPaths.TryGetValue(i, out string? rawAssetPath);

            AttributedAssetPath? attributed = null;
            if (rawAssetPath != null)
            {
                // Looks up the normalized form first. If that misses, it scans for a RawPath equal
                // to the path with only its slashes unified, for example "Assets\Foo.prefab"
                // becomes "Assets/Foo.prefab".
                attributedByPath.TryGetValue(NormalizeAssetPathKey(rawAssetPath), out attributed);
                // 规范化后仍未命中时：仅统一斜杠后按路径兜底
                attributed ??= attributedByPath.Values.FirstOrDefault(
                    a => string.Equals(a.RawPath, rawAssetPath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
            }

            // rawAssetPath and attributed stay null for lines without an extractable asset path.
            rawErrorLines.Add(new RawLogErrorLine(lineNumber, lineText, rawAssetPath, attributed));
        }

        // Converts each rule-id set to a list so that it fits the read-only map Group expects.
        IReadOnlyDictionary<string, IReadOnlyList<string>> pathRuleMap = pathRules.ToDictionary(
            kvp => kvp.Key,
            kvp => (IReadOnlyList<string>)kvp.Value.ToList(),
            StringComparer.OrdinalIgnoreCase);

        // Groups every attributed path by package, for the report-level summary.
        IReadOnlyList<AttributedAssetGroup> packageGroupsOverall = AssetPackageAttribution.Group(
            attributedPaths, pathRuleMap);

        // 虚幻工程文件检查：关联的引擎版本未安装、启用了本机缺失的插件
        AppendUnrealBuildFindings(project, options, read.Lines, matches);

        // Sorts by score descending, then rule priority descending, then rule id ascending, so
        // ties have a stable order. Project-file findings score 1000 + 5 × priority clamped to
        // 0..100; for example, priority 40 gives 1200.
        if (matches.Count > 1)
        {
            matches = matches
                .OrderByDescending(m => m.Match.Score)
                .ThenByDescending(m => m.Match.Rule.Priority)
                .ThenBy(m => m.Match.Rule.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // API hints alone or unrecognized raw errors alone are enough to count as findings.
        bool hasFindings = matches.Count > 0 || match.ApiHints.Count > 0 || rawErrorLines.Count > 0;

        // TotalLinesRead counts the lines kept. For a truncated file, that is only the head and
        // tail excerpt.
        return new ProjectLogDiagnosisReport
        {
            Project = project,
            Status = hasFindings ? ProjectLogStatus.DiagnosedWithIssues : ProjectLogStatus.NoErrorsFound,
            ActiveLog = active,
            Candidates = candidates,
            TotalLinesRead = read.Lines.Count,
            WasTruncated = read.WasTruncated,
            FileSizeBytes = read.FileSizeBytes,
            Matches = matches,
            ApiHints = match.ApiHints,
            UnrecognizedErrors = rawErrorLines,
            AttributedPackages = packageGroupsOverall
        };
    }

    /// <summary>路径规范化：统一分隔符、去除首尾空白与末尾斜杠。</summary>
    private static string NormalizeAssetPathKey(string path)
        => path.Replace('\\', '/').Trim().TrimEnd('/');

    // ─── 候选日志定位 ───

    private static void AddUnityLog(
        GameProject project,
        string path,
        string description,
        LogLocatorOptions options,
        HashSet<string> seen,
        List<ProjectLogCandidate> all)
    {
        // Skips files that do not exist or were already added. An IO or access error while
        // building the candidate drops it silently.
        if (!File.Exists(path) || !seen.Add(path)) return;

        try
        {
            var fi = new FileInfo(path);
            (ProjectLogOwnership ownership, string? owningPath) = DetectOwnership(project, path, options.HeadBytesLimit);
            all.Add(new ProjectLogCandidate(
                fi.FullName, fi.Name, description, fi.LastWriteTime, fi.Length,
                ownership, owningPath, false, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// 判定日志文件归属哪个工程：头部命令行参数 -projectPath 优先，
    /// 头部行中提及工程目录次之；均无法判定时归为 Unknown。
    /// </summary>
    internal static (ProjectLogOwnership Ownership, string? OwningPath) DetectOwnership(
        GameProject project, string logPath, int headBytesLimit)
    {
        // Returns the first decisive signal found in the log header. An explicit command-line path
        // can yield Matched or OtherProject, while a mere mention of the project directory only
        // ever yields Matched.
        try
        {
            // Shares read, write and delete access, so a log that a running editor still holds
            // open can be read.
            using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

            // The project's normalized key. Parsed command-line paths are normalized the same way
            // before comparison.
            string targetKey = ProjectStore.NormalizePathKey(project.Path);
            var headLines = new List<string>(256);
            // The scan stops at about headBytesLimit bytes or 600 lines, whichever comes first.
            // Each line counts its UTF-8 length plus 2 for an assumed CRLF.
            long probedBytes = 0;

            // 头部扫描：命令行参数通常位于日志开头
            while (!sr.EndOfStream && probedBytes < headBytesLimit && headLines.Count < 600)
            {
                string? line = sr.ReadLine();
                if (line == null) break;
                headLines.Add(line);
                probedBytes += Encoding.UTF8.GetByteCount(line) + 2;
            }

            for (int i = 0; i < headLines.Count; i++)
            {
                string line = headLines[i];

                // The first header line with a -projectPath argument decides the result, even when
                // it names a different project.
                Match m = CommandLineProjectPathRegex.Match(line);
                if (m.Success)
                {
                    string parsed = m.Groups["p"].Value.Trim();
                    if (!string.IsNullOrEmpty(parsed))
                    {
                        return ClassifyCommandProjectPath(parsed, targetKey);
                    }
                }

                // 独立参数形式：-projectPath 与路径分处两行
                if (string.Equals(line.Trim(), "-projectpath", StringComparison.OrdinalIgnoreCase) && i + 1 < headLines.Count)
                {
                    // Handles an argument list with one token per line. For "-projectpath"
                    // followed by "\"D:/Game\"", the candidate is D:/Game. A following token that
                    // starts with '-' is another flag and is ignored.
                    string candidate = headLines[i + 1].Trim().Trim('"');
                    if (!string.IsNullOrEmpty(candidate) && !candidate.StartsWith('-'))
                    {
                        return ClassifyCommandProjectPath(candidate, targetKey);
                    }
                }
            }

            // Only the slashes are unified here. Case is handled by the case-insensitive search in
            // PathMentionsProjectDirectory.
            string targetLower = targetKey.Replace('\\', '/');
            foreach (string line in headLines)
            {
                if (PathMentionsProjectDirectory(line.Replace('\\', '/'), targetLower))
                {
                    return (ProjectLogOwnership.Matched, project.Path);
                }
            }

            return (ProjectLogOwnership.Unknown, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file cannot be classified, so it is Unknown rather than an error.
            return (ProjectLogOwnership.Unknown, null);
        }
    }

    private static (ProjectLogOwnership Ownership, string? OwningPath) ClassifyCommandProjectPath(
        string parsedPath, string targetKey)
    {
        // Strips whitespace and quotes again, because the two-line form and the regex form both
        // pass through here.
        string trimmed = parsedPath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return (ProjectLogOwnership.Unknown, null);
        }

        string key;
        try
        {
            // If NormalizePathKey throws, for example on a malformed path, the fallback lowercases
            // the path and strips trailing separators. The comparison below ignores case in either
            // case.
            key = ProjectStore.NormalizePathKey(trimmed);
        }
        catch
        {
            key = trimmed.TrimEnd('\\', '/').ToLowerInvariant();
        }

        if (!string.Equals(key, targetKey, StringComparison.OrdinalIgnoreCase))
        {
            // The returned owning path is the trimmed path as written in the log, not the
            // normalized key.
            return (ProjectLogOwnership.OtherProject, trimmed);
        }

        return (ProjectLogOwnership.Matched, trimmed);
    }

    /// <summary>路径分隔符边界匹配：D:/Affine 不匹配 D:/Affine2，D:/Affine/ 或 D:/Affine" 匹配。</summary>
    private static bool PathMentionsProjectDirectory(string lineNormalizedSlashes, string targetLower)
    {
        // Only the first occurrence is tested. For target "d:/affine", "D:/Affine/Assets" passes
        // because the next char is '/', while "D:/Affine2" fails on '2'.
        int idx = lineNormalizedSlashes.IndexOf(targetLower, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return false;
        int end = idx + targetLower.Length;
        bool boundary = end >= lineNormalizedSlashes.Length || lineNormalizedSlashes[end] is '"' or '\'' or ' ' or '/' or ',' or ';';
        return boundary;
    }

    /// <summary>
    /// Scans only the top level, for each pattern. If an IO or access error occurs mid-scan, the
    /// files gathered so far are returned without sorting or the take limit.
    /// </summary>
    private static List<FileInfo> EnumerateNewest(string dir, string[] patterns, int take)
    {
        var list = new List<FileInfo>();

        try
        {
            foreach (string pattern in patterns)
            {
                foreach (string file in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                {
                    list.Add(new FileInfo(file));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return list;
        }

        return list.OrderByDescending(f => f.LastWriteTime).Take(take).ToList();
    }

    /// <summary>
    /// Collects the .log files one level down, from each subdirectory of dir. It has the same
    /// early-return behavior on IO errors as the pattern overload.
    /// </summary>
    private static List<FileInfo> EnumerateNewest(string dir, int take)
    {
        var list = new List<FileInfo>();

        try
        {
            foreach (string sub in Directory.EnumerateDirectories(dir))
            {
                foreach (string file in Directory.EnumerateFiles(sub, "*.log", SearchOption.TopDirectoryOnly))
                {
                    list.Add(new FileInfo(file));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return list;
        }

        return list.OrderByDescending(f => f.LastWriteTime).Take(take).ToList();
    }

    /// <summary>
    /// Ranks by ownership (Matched 0, Unknown 1, OtherProject 2), then puts Unity helper-process
    /// logs after main logs, then crash logs after normal logs, and finally orders by newest write
    /// time.
    /// </summary>
    private static List<ProjectLogCandidate> SortCandidates(List<ProjectLogCandidate> all)
        => all
            .OrderBy(c => c.Ownership == ProjectLogOwnership.Matched ? 0 : (c.Ownership == ProjectLogOwnership.Unknown ? 1 : 2))
            .ThenBy(c => IsUnityRobotNoiseLogFile(c.FileName) ? 1 : 0)
            .ThenBy(c => c.IsCrashLog ? 1 : 0)
            .ThenByDescending(c => c.LastWriteTime)
            .ToList();

    /// <summary>
    /// Unity 子进程与包管理日志（shadercompiler / AssetImportWorker / Packages-Update.log），排序时排在主日志之后。
    /// </summary>
    private static bool IsUnityRobotNoiseLogFile(string fileNameOnlyComponent)
        => fileNameOnlyComponent.StartsWith("shadercompiler-", StringComparison.OrdinalIgnoreCase)
           || fileNameOnlyComponent.StartsWith("AssetImportWorker", StringComparison.OrdinalIgnoreCase)
           || string.Equals(fileNameOnlyComponent, "Packages-Update.log", StringComparison.OrdinalIgnoreCase);

    // ─── 大文件安全读取 ───

    private static LogReadResult ReadLines(string filePath,
        LogLocatorOptions opts, CancellationToken cancellationToken)
    {
        // Uses the same sharing flags as DetectOwnership, so a log can be read while its engine is
        // still writing it.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);

        long fileSize = fs.Length;
        // Example: with a head limit of 100 bytes and a tail limit of 200, a 250-byte file is read
        // whole. A 1000-byte file is read as about 100 head bytes plus the tail from offset 800.
        long budget = opts.HeadBytesLimit + opts.TailBytesLimit;

        if (fileSize <= budget)
        {
            // 文件整体不大：整体读取
            var all = new List<string>();
            // Checks cancellation once per line, so large but within-budget files can still be
            // cancelled.
            using var rdr = new StreamReader(fs, Encoding.UTF8, true);
            while (!rdr.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? line = rdr.ReadLine();
                if (line != null) all.Add(line);
            }

            return new LogReadResult(all, false, fileSize);
        }

        // In the truncated case, head and tail lines are concatenated. Later line numbers are
        // positions in this list, not in the file.
        var lines = new List<string>();

        // 头部片段
        using (var rdr = new StreamReader(fs, Encoding.UTF8, true, 16384, leaveOpen: true))
        {
            long acc = 0;
            // The head also stops at 1000 lines. Bytes are estimated as UTF-8 length plus 2 per
            // line.
            while (!rdr.EndOfStream && acc < opts.HeadBytesLimit && lines.Count < 1000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? line = rdr.ReadLine();
                if (line == null) break;
                lines.Add(line);
                acc += Encoding.UTF8.GetByteCount(line) + 2;
            }
        }

        // 尾部片段
        long tailStart = Math.Max(0, fileSize - opts.TailBytesLimit);
        // leaveOpen keeps fs alive for the tail reader. Seeking also discards whatever the head
        // reader buffered past its last line.
        fs.Seek(tailStart, SeekOrigin.Begin);

        using (var rdr = new StreamReader(fs, Encoding.UTF8, true, 65536, leaveOpen: true))
        {
            // The seek usually lands mid-line, so that fragment is dropped. When the tail starts
            // at offset 0, nothing is dropped.
            if (tailStart > 0 && !rdr.EndOfStream)
            {
                rdr.ReadLine(); // 丢弃被截断的首行
            }

            while (!rdr.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? line = rdr.ReadLine();
                if (line != null) lines.Add(line);
            }
        }

        return new LogReadResult(lines, true, fileSize);
    }

    /// <summary>
    /// 读取日志文本结果；超大文件防护：仅保留头部 + 尾部片段行，不做全文件载入。
    /// </summary>
    private sealed record LogReadResult(List<string> Lines, bool WasTruncated, long FileSizeBytes);

    // ─── 原始报错行扫描（规则未覆盖的致命行） ───

    /// <summary>
    /// 从可读日志行中扫出致命错误行，且不被任一已命中规则的原文行覆盖。
    /// 报错没有对应的规则词条时，把原始行直接暴露给用户。最多返回
    /// <paramref name="maxUnrecognized"/> 条（从日志末尾向前取，靠近崩溃点的报错最有诊断价值），按行号顺序返回。
    /// </summary>
    private static List<(int lineNumber, string text)> FindRawErrorLines(
        IReadOnlyList<string> lines,
        string engine,
        HashSet<int> matchedLineNumbers,
        HashSet<string> matchedLineTexts,
        bool matchedRules,
        int maxUnrecognized,
        CancellationToken cancellationToken)
    {
        // Picks the error pattern by engine. Every engine other than "unreal" uses the Unity
        // pattern.
        bool isUnreal = string.Equals(engine, "unreal", StringComparison.OrdinalIgnoreCase);
        Regex errorRegex = isUnreal ? UnrealRawErrorRegex : UnityRawErrorRegex;
        var found = new List<(int lineNumber, string text)>();
        var foundTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Scans backward from the end and stops once maxUnrecognized lines are found, so the
        // errors nearest the end of the log are kept.
        for (int i = lines.Count - 1; i >= 0 && found.Count < maxUnrecognized; i--)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int lineNumber = i + 1;
            if (matchedLineNumbers.Contains(lineNumber)) continue;

            string rawLine = lines[i];
            // Blank lines and lines over 1000 characters are never reported.
            if (string.IsNullOrWhiteSpace(rawLine) || rawLine.Length > 1000) continue;

            string trimmed = rawLine.Trim();
            // A line is covered if its text matches a rule-matched line, in either raw or trimmed
            // form, even when the line numbers differ.
            if (matchedLineTexts.Contains(rawLine) || matchedLineTexts.Contains(trimmed)) continue;
            // The benign filters run before the error pattern, so a line such as "Errors: 0" is
            // dropped even though it contains an error keyword.
            if (BenignZeroErrorRegex.IsMatch(trimmed) || IsLikelyBenignMentionLine(trimmed, isUnreal)) continue;
            if (!errorRegex.IsMatch(trimmed)) continue;

            // 构建系统要求重新运行（重建 DAG 等）时的 ExitCode: 4 不是真正的失败
            if (trimmed.StartsWith("ExitCode: 4", StringComparison.OrdinalIgnoreCase) &&
                HasNearbyUnrealSubprocessErrorContext(lines, i)) continue;

            // Repeated texts are collapsed case-insensitively. Since the scan runs backward, the
            // copy nearest the end of the log is the one kept.
            if (!foundTexts.Add(trimmed)) continue;
            found.Add((lineNumber, trimmed));
        }

        // Unity：已命中规则或存在编译/着色器报错时，ExitCode: 3 只是其后果，不再单独列出
        if (!isUnreal && found.Count > 0)
        {
            // A root cause exists when any rule matched, or when a compile or shader error appears
            // among the found lines or the rule-covered line texts.
            bool hasRootCause = matchedRules
                || found.Any(f => IsUnityCompileErrorLine(f.text))
                || matchedLineTexts.Any(IsUnityCompileErrorLine);
            if (hasRootCause)
            {
                // Removes only Unity "ExitCode: 3" lines, and only when a root cause was found.
                found.RemoveAll(f => ExitCodeThreeRegex.IsMatch(f.text));
            }
        }

        // Restores ascending line order after the backward scan.
        found.Reverse();
        return found;
    }

    /// <summary>含错误关键字但并非真正报错的行（崩溃栈标题、空的错误头、连接断开提示等）。</summary>
    private static bool IsLikelyBenignMentionLine(string trimmed, bool isUnreal)
    {
        // Unreal lines that mention errors without being one: callstack headers, GetLastError
        // dumps, critical-error and handled-ensure banners, and empty error headers.
        if (isUnreal)
        {
            return trimmed.Contains("[Callstack]", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Contains("Windows GetLastError:", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Contains("=== Critical error:", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Contains("=== Handled ensure:", StringComparison.OrdinalIgnoreCase)
                   || EmptyUnrealErrorHeaderRegex.IsMatch(trimmed);
        }

        // Unity lines treated as benign: a protocol magic-number read failure, and an unhandled
        // exception with the "Not connected" error code.
        return trimmed.Contains("Protocol error - failed to read magic number", StringComparison.OrdinalIgnoreCase)
               || (trimmed.StartsWith("Unhandled exception:", StringComparison.OrdinalIgnoreCase)
                   && trimmed.Contains("Error code 0x80000004 (Not connected)", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Unity 脚本编译或着色器报错行。</summary>
    private static bool IsUnityCompileErrorLine(string line)
        => line.Contains("error CS", StringComparison.OrdinalIgnoreCase)
           || line.Contains("Shader error in", StringComparison.OrdinalIgnoreCase)
           || line.Contains("Scripts have compiler errors", StringComparison.OrdinalIgnoreCase);

    /// <summary>其后 3 行内是否出现构建系统重新运行的提示。</summary>
    private static bool HasNearbyUnrealSubprocessErrorContext(IReadOnlyList<string> lines, int index)
    {
        // Checks the next three lines only. For index 10, that means indices 11 to 13, clipped at
        // the end of the list. It is applied to "ExitCode: 4" lines for either engine.
        int end = Math.Min(lines.Count, index + 4);
        for (int i = index + 1; i < end; i++)
        {
            string line = lines[i];
            if (line.Contains("Rebuilding DAG", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Tundra requires additional run", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Require frontend run", StringComparison.OrdinalIgnoreCase)
                || line.Contains("couldn't be loaded", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps only import backups that are not restored, newest first. Any IO or access error yields
    /// an empty list instead of failing the diagnosis.
    /// </summary>
    private static IReadOnlyList<ImportBackupRecord> LoadImportRecordsSafe(string projectPath)
    {
        try
        {
            return ImportBackupStore.List(projectPath)
                .Where(r => ImportBackupKinds.IsImport(r) && !r.IsRestored)
                .OrderByDescending(r => r.CreatedAt)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<ImportBackupRecord>();
        }
    }

    // ─── 虚幻工程文件检查 ───

    private void AppendUnrealBuildFindings(
        GameProject project,
        LogLocatorOptions options,
        IReadOnlyList<string> logLines,
        List<LogDiagnosedMatch> matches)
    {
        // Runs only for Unreal projects whose folder exists.
        if (!string.Equals(project.Engine, "unreal", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(project.Path)
            || !Directory.Exists(project.Path))
        {
            return;
        }

        string? uprojectPath = null;
        // Prefers the project's recorded file. Otherwise it takes the alphabetically first
        // top-level .uproject, and any exception during enumeration leaves it null.
        if (!string.IsNullOrWhiteSpace(project.ProjectFile) && File.Exists(project.ProjectFile))
        {
            uprojectPath = project.ProjectFile;
        }
        else
        {
            try
            {
                uprojectPath = Directory.EnumerateFiles(project.Path, "*.uproject", SearchOption.TopDirectoryOnly)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
            catch
            {
            }
        }

        if (uprojectPath == null) return;

        string uprojectName = Path.GetFileName(uprojectPath);
        // Scans the installed editors unless the options supply an override.
        InstalledEditors editors = options.EditorsOverride ?? InstalledEditors.Scan(EditorLocatorOptions.Default());

        // 工程关联的引擎版本在本机未安装
        if (!matches.Any(m => string.Equals(m.Match.Rule.Action, "ue.setEngineAssociation", StringComparison.OrdinalIgnoreCase))
            && editors.Unreal.Count > 0
            && ErrorDoctorFixService.TryReadTextOnly(uprojectPath, out string association)
            && !string.IsNullOrWhiteSpace(association)
            && editors.FindUnreal(association) == null)
        {
            // The association finding is added only when no existing match already uses this
            // action, at least one Unreal editor is installed, and the association is read but not
            // found. Line number 0 marks it as coming from the project file, not the log.
            ErrorDoctorRule? rule = ResolveRuleByAction("ue.setEngineAssociation");
            if (rule != null)
            {
                matches.Add(new LogDiagnosedMatch
                {
                    Match = new ErrorDoctorMatch
                    {
                        Rule = rule,
                        Score = 1000 + Math.Clamp(rule.Priority, 0, 100) * 5,
                        MatchKind = ErrorMatchKind.LogPattern,
                        MatchedFragments = ["EngineAssociation: " + association],
                        MatchedLines = [new ErrorMatchedLogLine(0, uprojectName + " 关联的 UE " + association + " 在本机未安装", null)],
                        HitCount = 1,
                        HitLineNumbers = Array.Empty<int>()
                    }
                });
            }
        }

        // 工程启用了本机缺失的插件
        if (!matches.Any(m => string.Equals(m.Match.Rule.Action, "ue.disableMissingPlugin", StringComparison.OrdinalIgnoreCase)))
        {
            // Works on a copy so that the caller's log lines are not extended. If those lines name
            // no plugin, the lines from LoadLogTailLines(project.Path, 5) are appended.
            var pluginLogLines = new List<string>(logLines);
            if (ErrorDoctorFixService.ExtractLogPluginNames(pluginLogLines).Count == 0)
            {
                pluginLogLines.AddRange(ErrorDoctorFixService.LoadLogTailLines(project.Path, 5));
            }

            // The plan decides whether plugins can be disabled. A finding is reported only when
            // CanApply is true.
            UeDisablePluginsPlan plan = ErrorDoctorFixService.PlanUeDisablePlugins(project, pluginLogLines, editors);
            if (plan.CanApply)
            {
                // A plugin counts if the log mentions it or the plan marks it as missing.
                List<UePluginCandidate> missingPlugins = plan.Plugins
                    .Where(p => p.MentionedInLog || p.IsMissing)
                    .ToList();

                if (missingPlugins.Count > 0)
                {
                    ErrorDoctorRule? rule = ResolveRuleByAction("ue.disableMissingPlugin");
                    if (rule != null)
                    {
                        // The message names up to three plugins and the fragments list up to four,
                        // while HitCount uses the full count.
                        string pluginNames = string.Join("、", missingPlugins.Select(p => p.Name).Take(3));
                        matches.Add(new LogDiagnosedMatch
                        {
                            Match = new ErrorDoctorMatch
                            {
                                Rule = rule,
                                Score = 1000 + Math.Clamp(rule.Priority, 0, 100) * 5,
                                MatchKind = ErrorMatchKind.LogPattern,
                                MatchedFragments = missingPlugins.Select(p => p.Name).Take(4).ToList(),
                                MatchedLines = [new ErrorMatchedLogLine(0, uprojectName + " 启用了插件「" + pluginNames + "」，但本机未找到该插件", null)],
                                HitCount = missingPlugins.Count,
                                HitLineNumbers = Array.Empty<int>()
                            }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks in the active matcher's rules first, then falls back to the built-in catalog rules by
    /// action name, ignoring case.
    /// </summary>
    private ErrorDoctorRule? ResolveRuleByAction(string actionKey)
        => Matcher.FindRuleByAction(actionKey)
           ?? ErrorDoctorCatalog.Rules.FirstOrDefault(r => string.Equals(r.Action, actionKey, StringComparison.OrdinalIgnoreCase));
}
