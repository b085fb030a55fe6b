/*
 * Matches a pasted error snippet or a full log against a rule library and returns ranked
 * diagnoses. Rules and API hints are precompiled once in the constructor, and both entry points
 * filter rules by engine, score each rule, then pass everything to BuildResult for sorting, path
 * gathering and fallback advice. Diagnose handles free text: it tries exact log matching first,
 * then colloquial synonym search, then the API-upgrade rule. DiagnoseLog handles pre-split lines:
 * it skips colloquial search and can be cancelled between rules and every 1024 lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BraroLio.Core.Search;

namespace BraroLio.Core.ErrorDoctor;

/// <summary>
/// 粘贴报错短句或粘贴日志的粗匹配引擎：规则库 → 大白话同义词 → 兜底排查思路。
/// 设计目标：宁可给「没认出来」也不要硬凑一个无关答案。
/// </summary>
public sealed class ErrorDoctorMatcher
{
    /// <summary>每条命中规则最多保留的样例日志行，避免巨量匹配拖垮 UI</summary>
    private const int MaxSampleLinesPerRule = 5;

    /// <summary>素材路径抽取与规则正则共用的匹配超时</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Captures a Unity project-relative path from "Assets/" or "Assets\" up to the nearest
    /// extension; excluding parentheses and colons keeps a trailing "(12,5)" position out of the
    /// captured path.
    /// </summary>
    private static readonly Regex UnityAssetPathRegex = new(
        @"(Assets[/\\][^\r\n:""*?<>|()]+?\.[A-Za-z0-9_]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    private static readonly Regex UnityPackagePathRegex = new(
        @"((?:Packages|Library[/\\]PackageCache)[/\\][A-Za-z0-9_.-]+(?:@[A-Za-z0-9_.+-]+)?[/\\][^\r\n:""*?<>|()]+?\.[A-Za-z0-9_]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// First alternative captures "/Game/..." object paths up to whitespace or punctuation; second
    /// captures on-disk "Content/...uasset" or ".umap" files.
    /// </summary>
    private static readonly Regex UeGamePathRegex = new(
        @"(/Game/[^\s'""`,;()\[\]!?]+|Content[/\\][^\r\n:""*?<>|()]+?\.(?:uasset|umap))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>无 content/ 目录引擎样本所用的插件段路径，如 ProjectName/Plugins/Foo.cpp</summary>
    private static readonly Regex UePluginPathRegex = new(
        @"(Plugins[/\\][^\r\n:""*?<>|()]+?\.(?:uasset|umap|cpp|h|cs|uplugin)|(?<=^|[\s'""`,;:()\[\]])/(?!(?:Game|Engine|Script|Temp|Memory)/)[A-Za-z0-9_]+/[^\s'""`,;()\[\]!?]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// 判断一段输入是「完整日志」而不是「短句粘贴」的启发式：
    /// 含有典型日志特征（CS 编号、Exception、红色/黄色报错前缀、多行 Assets/ 路径等）。
    /// </summary>
    private static readonly Regex RawLogIndicatorRegex = new(
        @"(error\s+CS\d{4}|Exception:|Log[A-Za-z0-9_]+:\s*(Error|Warning)|ExitCode=\d+|Assertion failed|Shader error|Couldn't open|does not contain a definition|could not be found|Enter Safe Mode\?|Assets[/\\].*\.[A-Za-z0-9]+\(\d+,\d+\)|/Game/)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout);

    /// <summary>
    /// 预计算的规则匹配视图：保留原始规则引用（供结果使用），其余字段在构造期转换一次，
    /// 避免每次 Diagnose/DiagnoseLog 调用都重新 Split / Distinct / compile。
    /// </summary>
    private sealed record CompiledRule(
        ErrorDoctorRule Rule,
        string[] AnyPatterns,
        string[] AllPatterns,
        Regex[] Regexes,
        SearchEntry SearchEntry);

    /// <summary>
    /// API 提示的预计算视图：规整后的匹配词与对应的词边界正则。
    /// </summary>
    private sealed record CompiledApiHint(
        ErrorDoctorApiHint Hint,
        string[] Tokens,
        Regex[] TokenRegexes);

    /// <summary>
    /// Precompiled rules in constructor order; FindRuleByAction returns the first match, so that
    /// order decides which rule wins when Action keys are duplicated.
    /// </summary>
    private readonly IReadOnlyList<CompiledRule> _rules;
    private readonly IReadOnlyList<CompiledApiHint> _apiHints;
    /// <summary>
    /// Used only by the colloquial search in MatchAgainstSynonyms.
    /// </summary>
    private readonly SearchSynonyms _synonyms;

    /// <summary>
    /// All regex compilation happens here, so a large rule set costs time at construction rather
    /// than on each diagnosis.
    /// </summary>
    public ErrorDoctorMatcher(
        IReadOnlyList<ErrorDoctorRule> rules,
        IReadOnlyList<ErrorDoctorApiHint>? apiHints = null,
        SearchSynonyms? synonyms = null)
    {
        _rules = rules.Select(Compile).ToList();
        _apiHints = (apiHints ?? Array.Empty<ErrorDoctorApiHint>()).Select(Compile).ToList();
        _synonyms = synonyms ?? DefaultColloquialSynonyms;
    }

    /// <summary>按规则的 Action 键（大小写不敏感）查找规则，找不到返回 null。</summary>
    internal ErrorDoctorRule? FindRuleByAction(string actionKey)
    {
        // Case-insensitive; when several rules share an Action key, the first in constructor order
        // is returned.
        return _rules.FirstOrDefault(r => string.Equals(r.Rule.Action, actionKey, StringComparison.OrdinalIgnoreCase))?.Rule;
    }

    /// <summary>
    /// 诊断粘贴进来的报错短句或日志片段：先按规则匹配，短句没命中时再走大白话同义词，
    /// 最后用旧版 API 提示兜底。
    /// </summary>
    public ErrorDiagnosisResult Diagnose(string? input, string? engineFilter = null, int maxResults = 10)
    {
        // Whitespace-only input counts as empty and gets the IsEmpty result, not fallback advice.
        string trimmed = input?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            return new ErrorDiagnosisResult { Query = "", IsEmpty = true };
        }

        // Out-of-range values are clamped, not rejected: 0 becomes 1 and 200 becomes 50.
        maxResults = Math.Clamp(maxResults, 1, 50);
        // Unrecognised engine names normalise to null, which means no filter at all, not zero
        // rules.
        string? engine = NormalizeEngineFilter(engineFilter);
        string[] lines = NormalizeNewLines(trimmed);
        // Decides whether colloquial search may run. Three or more lines always count as a log.
        bool looksLikeLog = LooksLikeRawLog(trimmed, lines);
        List<CompiledRule> candidates = FilterRules(engine);

        List<ErrorDoctorMatch> matches = [];
        foreach (CompiledRule rule in candidates)
        {
            // Passes the whole trimmed text as well as its lines, so a regex that only matches
            // across lines can still score here; DiagnoseLog cannot do this.
            ErrorDoctorMatch? match = MatchAgainstLog(rule, trimmed, lines, CancellationToken.None);
            if (match is not null)
            {
                matches.Add(match);
            }
        }

        // API hints are skipped entirely when filtering to Unreal.
        List<ErrorDoctorApiHint> apiHints = engine == "unreal" ? [] : CollectMatchedApiHints(trimmed);
        int limit = maxResults;

        // Colloquial search runs only for short non-log input with no rule hits, so its low scores
        // never compete with log-pattern scores of 1000 or more.
        if (!looksLikeLog && matches.Count == 0)
        {
            List<(ErrorDoctorMatch Match, int RawScore)> colloquial = [];
            foreach (CompiledRule rule in candidates)
            {
                (ErrorDoctorMatch? match, int rawScore) = MatchAgainstSynonyms(rule, trimmed);
                if (match is not null)
                {
                    colloquial.Add((match, rawScore));
                }
            }

            if (colloquial.Count > 0)
            {
                // Example: with raw scores 80, 50 and 40, the max is 80, so a candidate needs at
                // least 35 and raw*100 >= 4400, meaning raw >= 44; 80 and 50 are kept and 40 is
                // dropped. If the max is below 50, every candidate is kept.
                int maxRawScore = colloquial.Max(x => x.RawScore);

                // 最高分已经够强时，只保留与最高分相差不远的候选，避免弱相关结果凑数
                IEnumerable<(ErrorDoctorMatch Match, int RawScore)> kept = maxRawScore < 50
                    ? colloquial
                    : colloquial.Where(x => x.RawScore >= 35 && x.RawScore * 100 >= maxRawScore * 55);

                foreach ((ErrorDoctorMatch Match, int RawScore) item in kept)
                {
                    matches.Add(item.Match);
                }

                // Fewer results are shown for the weaker colloquial matches.
                limit = Math.Min(maxResults, 5);
            }
        }

        if (matches.Count == 0 && apiHints.Count > 0)
        {
            // Fires only when nothing else matched. The fixed score of 800 stays below any
            // log-pattern match, and at most three distinct old API names are shown as fragments.
            CompiledRule? upgradeRule = candidates.FirstOrDefault(
                r => string.Equals(r.Rule.Id, "U-API-01", StringComparison.OrdinalIgnoreCase));
            if (upgradeRule is not null)
            {
                matches.Add(new ErrorDoctorMatch
                {
                    Rule = upgradeRule.Rule,
                    Score = 800,
                    MatchKind = ErrorMatchKind.ApiUpgrade,
                    MatchedFragments = apiHints.Select(h => h.OldApi).Distinct().Take(3).ToList()
                });
            }
        }

        // isPastedText true lets BuildFallback sniff engine keywords from the query text.
        return BuildResult(trimmed, engine, matches, apiHints, limit, true);
    }

    /// <summary>
    /// 诊断一份完整日志（逐行）：只做规则匹配与旧版 API 提示，不走大白话搜索。
    /// </summary>
    public ErrorDiagnosisResult DiagnoseLog(
        IReadOnlyList<string> lines,
        string? engineFilter = null,
        int maxResults = 15,
        CancellationToken cancellationToken = default)
    {
        // Only an empty list counts as empty; a list of blank lines goes through matching and
        // reaches the fallback.
        if (lines.Count == 0)
        {
            return new ErrorDiagnosisResult { Query = "", IsEmpty = true };
        }

        maxResults = Math.Clamp(maxResults, 1, 50);
        string? engine = NormalizeEngineFilter(engineFilter);
        List<CompiledRule> candidates = FilterRules(engine);

        List<ErrorDoctorMatch> matches = [];
        foreach (CompiledRule rule in candidates)
        {
            // Checked once per rule. MatchAgainstLog also polls inside its line loops.
            cancellationToken.ThrowIfCancellationRequested();
            // A null fullText disables the whole-text regex pass, so every regex hit here comes
            // from a single line and carries line evidence.
            ErrorDoctorMatch? match = MatchAgainstLog(rule, null, lines, cancellationToken);
            if (match is not null)
            {
                matches.Add(match);
            }
        }

        List<ErrorDoctorApiHint> apiHints = engine == "unreal"
            ? []
            : CollectMatchedApiHintsFromLog(lines, cancellationToken);

        // The query is blank for logs, so BuildFallback chooses its advice from the engine filter
        // alone.
        return BuildResult("", engine, matches, apiHints, maxResults, false);
    }

    private List<CompiledRule> FilterRules(string? normalizedEngine)
    {
        // A null engine keeps every rule, whatever its Engine value.
        return _rules
            .Where(r => normalizedEngine is null
                        || string.Equals(r.Rule.Engine, normalizedEngine, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// 排序截断命中结果并汇总关联素材路径；一条都没有时给出兜底排查思路。
    /// </summary>
    private static ErrorDiagnosisResult BuildResult(
        string query,
        string? normalizedEngine,
        List<ErrorDoctorMatch> matches,
        List<ErrorDoctorApiHint> apiHints,
        int maxResults,
        bool isPastedText)
    {
        // Order is score, then higher Priority, then Id ascending, so equal-score results come out
        // in a stable order between runs.
        List<ErrorDoctorMatch> sorted = matches
            .OrderByDescending(m => m.Score)
            .ThenByDescending(m => m.Rule.Priority)
            .ThenBy(m => m.Rule.Id, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToList();

        // Uses a match's full path list when it has one; otherwise it falls back to sample-line
        // paths. Colloquial and API-upgrade matches have neither, so they add no paths.
        List<string> paths = sorted
            .SelectMany(m => m.AllAssetPaths.Count > 0
                ? m.AllAssetPaths
                : m.MatchedLines
                    .Select(l => l.AssetPath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Cast<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Fallback applies only when there are no matches and no API hints. Hints alone produce a
        // normal result with an empty Matches list.
        if (sorted.Count == 0 && apiHints.Count == 0)
        {
            (string fallbackTitle, IReadOnlyList<string> fallbackSteps) =
                BuildFallback(isPastedText ? query : "", normalizedEngine);

            return new ErrorDiagnosisResult
            {
                Query = query,
                IsEmpty = false,
                Matches = Array.Empty<ErrorDoctorMatch>(),
                ApiHints = Array.Empty<ErrorDoctorApiHint>(),
                ExtractedPaths = Array.Empty<string>(),
                FallbackTitle = fallbackTitle,
                FallbackSteps = fallbackSteps
            };
        }

        return new ErrorDiagnosisResult
        {
            Query = query,
            IsEmpty = false,
            Matches = sorted,
            ApiHints = apiHints,
            ExtractedPaths = paths
        };
    }

    private static CompiledRule Compile(ErrorDoctorRule rule)
    {
        // Blank phrases are dropped and duplicates are removed ignoring case, so "Foo" and " foo "
        // count as one phrase.
        string[] any = (rule.Match?.Any ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        string[] all = (rule.Match?.All ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        List<Regex> compiled = [];
        // Patterns are compiled with the shared 100 ms timeout; an invalid pattern is skipped and
        // the rule keeps its other conditions.
        foreach (string pattern in rule.Match?.Regex ?? [])
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            try
            {
                compiled.Add(new Regex(
                    pattern,
                    RegexOptions.IgnoreCase | RegexOptions.Compiled,
                    RegexTimeout));
            }
            catch (ArgumentException)
            {
                // 规则库里万一混进坏正则，跳过它而不是把整体拖崩
            }
        }

        // Keywords for the colloquial search: the rule's aliases, Id and Category, plus engine
        // names, with "ue" added for Unreal rules.
        var aliases = new List<string>();
        aliases.AddRange(rule.Aliases);
        aliases.Add(rule.Id);
        aliases.Add(rule.Category);
        if (string.Equals(rule.Engine, "unity", StringComparison.OrdinalIgnoreCase))
        {
            aliases.Add("unity");
        }
        else if (string.Equals(rule.Engine, "unreal", StringComparison.OrdinalIgnoreCase))
        {
            aliases.Add("unreal");
            aliases.Add("ue");
        }

        // Cause text and the raw phrases go into details, which SearchText scores separately from
        // the keywords.
        var searchableFacts = new List<string>();
        if (!string.IsNullOrWhiteSpace(rule.Cause))
        {
            searchableFacts.Add(rule.Cause);
        }

        // The raw ANY and ALL phrases are searchable details too, so a partial paste can still score in
        // the colloquial search.
        searchableFacts.AddRange(any);
        searchableFacts.AddRange(all);

        SearchEntry entry = new(
            rule.Title,
            keywords: aliases,
            details: searchableFacts);

        // The original rule object is kept by reference so results point at the same instance the
        // caller supplied.
        return new CompiledRule(rule, any, all, compiled.ToArray(), entry);
    }

    private static CompiledApiHint Compile(ErrorDoctorApiHint hint)
    {
        // A hint with no MatchTokens falls back to matching its OldApi text.
        IReadOnlyList<string> tokens = hint.MatchTokens.Count > 0
            ? hint.MatchTokens
            : [hint.OldApi];

        List<string> normalizedTokens = [];
        List<Regex> regexes = [];
        foreach (string token in tokens)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            string trimmed = token.Trim();
            normalizedTokens.Add(trimmed);

            string escaped = Regex.Escape(trimmed);
            // \b is added only next to a letter or digit. For a token such as "Foo.Bar(", a
            // trailing \b after "(" would demand a word character right after it, so only the
            // leading \b is used.
            string leading = char.IsLetterOrDigit(trimmed[0]) ? @"\b" : "";
            string trailing = char.IsLetterOrDigit(trimmed[^1]) ? @"\b" : "";
            regexes.Add(new Regex(
                leading + escaped + trailing,
                RegexOptions.IgnoreCase | RegexOptions.Compiled,
                RegexTimeout));
        }

        return new CompiledApiHint(hint, normalizedTokens.ToArray(), regexes.ToArray());
    }

    /// <summary>
    /// 单条匹配：正则 / 锚点（同义词由外层另外算）。
    /// <paramref name="ct"/> 仅由 DiagnoseLog 路径传入（会随切换取消作废）；Diagnose 传 None。
    /// 日志大文件循环按 1024 行周期轮询取消，单行正则有 100ms 超时，取消延迟可控。
    /// </summary>
    private static ErrorDoctorMatch? MatchAgainstLog(
        CompiledRule compiled,
        string? fullText,
        IReadOnlyList<string> lines,
        CancellationToken ct)
    {
        List<string> fragments = [];
        List<ErrorMatchedLogLine> sampleLines = [];
        HashSet<int> hitIndices = [];
        List<string> allPaths = [];
        HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);

        // Bonus on top of the 1000 base: ALL +90 once, each regex that hits +80, and ANY up to
        // +50.
        int score = 0;

        // ALL：本次输入里每条都要命中，跨行任意一行即可。
        // 把它拆成 any 会把只出现一半的报错也误判成命中。
        if (compiled.AllPatterns.Length > 0)
        {
            bool allMatched = false;
            // Every line is checked, not just the first hit, so all evidence lines get collected.
            for (int lineIdx = 0; lineIdx < lines.Count; lineIdx++)
            {
                // True at indices 0, 1024, 2048 and so on, so cancellation is polled once per 1024
                // lines.
                if ((lineIdx & 1023) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                if (LineContainsAll(lines[lineIdx], compiled.AllPatterns))
                {
                    allMatched = true;
                    // For window hits the evidence is recorded at the window's first line, even if
                    // the phrases finish on the next two lines.
                    CollectLogEvidence(sampleLines, allPaths, seenPaths, lines, lineIdx, hitIndices);
                }
                else if (lineIdx + 1 < lines.Count)
                {
                    // 再看看「当前行 + 接下来最多两行」拼起来，容纳被拆成多行的报错
                    string window = lineIdx + 2 < lines.Count
                        ? lines[lineIdx] + "\n" + lines[lineIdx + 1] + "\n" + lines[lineIdx + 2]
                        : lines[lineIdx] + "\n" + lines[lineIdx + 1];
                    if (LineContainsAll(window, compiled.AllPatterns))
                    {
                        allMatched = true;
                        CollectLogEvidence(sampleLines, allPaths, seenPaths, lines, lineIdx, hitIndices);
                    }
                }
            }

            if (allMatched)
            {
                // Example: ALL patterns "Shader error" and "pass" yield the single fragment
                // "Shader error + pass".
                fragments.Add(string.Join(" + ", compiled.AllPatterns));
                score += 90;
            }
        }

        if (compiled.Regexes.Length > 0)
        {
            foreach (Regex regex in compiled.Regexes)
            {
                // Tracks hits per regex, so each regex earns at most +80 however many lines it
                // hits.
                bool hitInLine = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    if ((i & 1023) == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                    if (TryRegexMatch(regex, lines[i]))
                    {
                        hitInLine = true;
                        fragments.Add(regex.ToString());
                        CollectLogEvidence(sampleLines, allPaths, seenPaths, lines, i, hitIndices);
                    }
                }

                // The full-text retry is skipped for single-line input, where the whole text is
                // just that one line again.
                if (!hitInLine && fullText is not null && lines.Count > 1 && TryRegexMatch(regex, fullText))
                {
                    // 单行都没中、只有跨行的整段输入命中：同样计分，但没有可收集的行证据
                    fragments.Add(regex.ToString());
                    score += 80;
                }
                else if (hitInLine)
                {
                    score += 80;
                }
            }
        }

        // ANY phrases are tested on single lines only, not on windows or the full text.
        if (compiled.AnyPatterns.Length > 0)
        {
            var anyHits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                if ((i & 1023) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                string line = lines[i];
                foreach (string pattern in compiled.AnyPatterns)
                {
                    if (line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                    {
                        anyHits.Add(pattern);
                        CollectLogEvidence(sampleLines, allPaths, seenPaths, lines, i, hitIndices);
                    }
                }
            }

            if (anyHits.Count > 0)
            {
                foreach (string hit in anyHits)
                {
                    fragments.Add(hit);
                }

                // 命中短语越长越具体，得分略晋升（最多 +50，避免压过「ALL+ALL 都中」的强命中）
                score += Math.Min(50, anyHits.Max(p => p.Length));
            }
        }

        // A rule with no hit under any condition yields no match at all, rather than a zero-score
        // match.
        if (fragments.Count == 0)
        {
            return null;
        }

        // Example: Priority 60, an ALL hit and one regex hit give 1000 + 300 + 170 = 1470.
        // Priority is clamped to 0..100, so its share is at most 500.
        int raw = 1000
                  + Math.Clamp(compiled.Rule.Priority, 0, 100) * 5
                  + score;

        return new ErrorDoctorMatch
        {
            Rule = compiled.Rule,
            Score = raw,
            MatchKind = ErrorMatchKind.LogPattern,
            MatchedFragments = fragments.Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToList(),
            MatchedLines = sampleLines,
            HitCount = Math.Max(hitIndices.Count, 1),
            HitLineNumbers = hitIndices.OrderBy(i => i).Select(i => i + 1).ToList(), // +1：行号为 1-based
            AllAssetPaths = allPaths
        };
    }

    /// <summary>
    /// 基于规则库 + 同义词库的「大白话搜索」：
    /// 把使用者没认出来的报错，换一种说法再给一遍候选。
    /// </summary>
    private (ErrorDoctorMatch? Match, int RawScore) MatchAgainstSynonyms(CompiledRule compiled, string input)
    {
        // Input is scored against the rule's title, aliases and searchable facts, with synonyms
        // expanding the input.
        int raw = SearchText.Score(input, compiled.SearchEntry, _synonyms);

        // 命中太弱（甚至是词形碰巧撞上的不相关词）：直接丢弃，不出这条结果
        if (raw < 25)
        {
            return (null, 0);
        }

        // Priority adds at most 20 here (100 / 5), much less than the weight it has in log
        // matching.
        int score = raw + Math.Clamp(compiled.Rule.Priority, 0, 100) / 5;

        return (new ErrorDoctorMatch
        {
            Rule = compiled.Rule,
            Score = score,
            MatchKind = ErrorMatchKind.ColloquialSearch,
            MatchedFragments = [input]
        }, raw);
    }

    /// <summary>
    /// 粘贴输入里命中的「旧版 API」提示：按词边界匹配旧版 API 词，
    /// 避免更长单词里碰巧包含同样字母时误报。
    /// </summary>
    private List<ErrorDoctorApiHint> CollectMatchedApiHints(string input)
    {
        // With no hints configured, the result is empty and no work is done.
        if (_apiHints.Count == 0)
        {
            return [];
        }

        List<ErrorDoctorApiHint> hits = [];
        foreach (CompiledApiHint hint in _apiHints)
        {
            if (ApiHintTokensOverlap(hint, input))
            {
                hits.Add(hint.Hint);
            }
        }

        return hits;
    }

    /// <summary>
    /// 从粘贴报错日志里逐行收集命中的旧版 API 提示；全部提示都命中后提前结束扫描。
    /// </summary>
    private List<ErrorDoctorApiHint> CollectMatchedApiHintsFromLog(
        IReadOnlyList<string> lines,
        CancellationToken ct)
    {
        if (_apiHints.Count == 0)
        {
            return [];
        }

        // One flag per hint, index-aligned with _apiHints, so each hint is reported once and in
        // configured order.
        var hitFlags = new bool[_apiHints.Count];
        int remaining = _apiHints.Count;

        // The loop stops as soon as every hint has matched, saving the rest of a long log.
        for (int lineIdx = 0; lineIdx < lines.Count && remaining > 0; lineIdx++)
        {
            if ((lineIdx & 1023) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            string line = lines[lineIdx];
            // 过短的行直接跳过；已经命中过的提示不再重复检查。
            if (line.Length < 3)
            {
                // Lines under three characters are skipped for hint matching only.
                continue;
            }

            // Hints already found are skipped, so later lines only test hints that have not
            // matched yet.
            for (int i = 0; i < _apiHints.Count; i++)
            {
                if (hitFlags[i])
                {
                    continue;
                }

                if (ApiHintTokensOverlap(_apiHints[i], line))
                {
                    hitFlags[i] = true;
                    remaining--;
                }
            }
        }

        List<ErrorDoctorApiHint> hits = [];
        for (int i = 0; i < _apiHints.Count; i++)
        {
            if (hitFlags[i])
            {
                hits.Add(_apiHints[i].Hint);
            }
        }

        return hits;
    }

    private static bool ApiHintTokensOverlap(CompiledApiHint hint, string input)
    {
        // 两轮 lazy 判定：先做廉价的 Contains，拿到 Contains 再触发基于 Regex 的严格匹配。
        string text = input;
        // The Contains prefilter is safe because a regex hit requires the token text to be present
        // anyway; it only avoids running regexes on text that cannot match.
        bool anyTokenContained = false;
        foreach (string token in hint.Tokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                anyTokenContained = true;
                break;
            }
        }

        if (!anyTokenContained)
        {
            return false;
        }

        // Any single token matching on word boundaries is enough to report the hint.
        return hint.TokenRegexes.Any(re => TryRegexMatch(re, text));
    }

    private static bool LineContainsAll(string line, string[] allPatterns)
    {
        foreach (string pattern in allPatterns)
        {
            // Returns on the first missing phrase; an empty pattern list would return true, but
            // Compile only keeps non-blank phrases.
            if (!line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>正则匹配；超时按未命中处理。</summary>
    private static bool TryRegexMatch(Regex regex, string text)
    {
        try
        {
            // A timeout counts as no match, so one slow pattern cannot abort a diagnosis.
            return regex.IsMatch(text);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// 按行遍历输入时调用：记下命中行号，把当前行抽出的素材相对路径、该行原文样本收进去。
    /// 该行本身没抽到路径时看上一行；下一行若以 Assets/ 开头，也把其中的路径一并收进来——
    /// 引擎把报错消息和素材路径拆成两行写出来非常常见。
    /// </summary>
    private static void CollectLogEvidence(
        List<ErrorMatchedLogLine> sampleLines,
        List<string> allPaths,
        HashSet<string> seenPaths,
        IReadOnlyList<string> lines,
        int lineIdx,
        HashSet<int> hitIndices)
    {
        // Every hit line is recorded here, even after the sample list is full, so HitCount and
        // HitLineNumbers reflect all hits.
        hitIndices.Add(lineIdx);

        // 以命中行为主路径，没有才往前看一行
        IReadOnlyList<string> candidates = ExtractAssetPaths(lines[lineIdx]);
        // The previous line is checked only when the hit line itself has no path.
        if (candidates.Count == 0 && lineIdx > 0)
        {
            candidates = ExtractAssetPaths(lines[lineIdx - 1]);
        }

        // 下一行以 Assets/ 开头时，说明素材路径被拆到了下一行，一并合并（去重）
        if (lineIdx + 1 < lines.Count && LooksLikeAssetsLine(lines[lineIdx + 1]))
        {
            // Only the next line's paths are merged in; the hit line's other content is not
            // re-read.
            IReadOnlyList<string> nextPaths = ExtractAssetPaths(lines[lineIdx + 1]);
            if (nextPaths.Count > 0)
            {
                candidates = candidates.Count == 0
                    ? nextPaths
                    : candidates.Concat(nextPaths).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // seenPaths belongs to the rule being matched, so the same path hit from many lines is
        // listed once per rule.
        foreach (string path in candidates)
        {
            // 所有素材路径都给面板（去重），页脚才能显示「关联素材（共 N 个）」
            if (seenPaths.Add(path))
            {
                allPaths.Add(path);
            }
        }

        // Stored line numbers are 1-based, matching HitLineNumbers.
        int lineNumber = lineIdx + 1;
        // Paths above are still gathered after the cap; only the sample text stops at
        // MaxSampleLinesPerRule, and a line hit by several conditions is sampled once.
        if (sampleLines.Count >= MaxSampleLinesPerRule || sampleLines.Any(l => l.LineNumber == lineNumber))
        {
            return;
        }

        // Long lines are cut to 320 characters plus "..." to keep the UI light.
        string sample = lines[lineIdx].Trim();
        if (sample.Length > 320)
        {
            sample = sample[..320] + "...";
        }

        sampleLines.Add(new ErrorMatchedLogLine(
            lineNumber,
            sample,
            candidates.FirstOrDefault()));
    }

    /// <summary>是否像一行素材相对路径（以 Assets/ 或 Assets\ 开头）</summary>
    private static bool LooksLikeAssetsLine(string line)
    {
        // Leading whitespace is ignored, so an indented "  Assets/..." line also counts.
        string t = line.Trim();
        return t.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith(@"Assets\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 从一行日志里抓出第一条素材相对路径；没有则返回 null。
    /// 全部路径见 <see cref="ExtractAssetPaths"/>。
    /// </summary>
    public static string? ExtractAssetPath(string line)
    {
        // The first path follows the regex order in ExtractAssetPaths, so a Unity Assets path is
        // preferred over a /Game/ path on the same line.
        return ExtractAssetPaths(line).FirstOrDefault();
    }

    /// <summary>
    /// 从一行日志里抓出全部素材相对路径（去重、统一为 Unix 斜杠、去掉末尾的标点）。
    /// 同一行里多次引用素材是常见的——
    /// 结果区需要的「关联素材」是「这些真实日志行里出现过的所有素材路径」，不能只拿第一条。
    /// </summary>
    public static IReadOnlyList<string> ExtractAssetPaths(string line)
    {
        // Null, empty or whitespace-only lines give an empty list, never null.
        if (string.IsNullOrWhiteSpace(line))
        {
            return [];
        }

        List<string> paths = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        void Add(Regex regex)
        {
            foreach (Match match in regex.Matches(line))
            {
                // Only group 1 is used. Example: "Assets\Foo\Bar.mat," becomes
                // "Assets/Foo/Bar.mat".
                string value = match.Groups[1].Value
                    .Replace('\\', '/')
                    .TrimEnd('.', ',', ';');
                if (value.Length > 0 && seen.Add(value))
                {
                    paths.Add(value);
                }
            }
        }

        // 正则超时视为未命中（拿已抓到的先返回），杜绝恶意日志样本拖垮循环
        try
        {
            // Order matters: results keep this sequence, and a timeout in one regex drops that
            // regex and all later ones while keeping paths already found.
            Add(UnityAssetPathRegex);
            Add(UeGamePathRegex);
            Add(UnityPackagePathRegex);
            Add(UePluginPathRegex);
        }
        catch (RegexMatchTimeoutException)
        {
        }

        return paths;
    }

    /// <summary>
    /// 把输入里的原始换行（CRLF 与 CR）都规整成 LF，避免跨平台切换时 split(\n) 拆出的分行
    /// 尾端残留 \r 破坏 Contains/正则判定。
    /// </summary>
    private static string[] NormalizeNewLines(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>
    /// 判断一段输入是否「看起来像一条完整日志」——行数足够多直接算日志；
    /// 单行/两行时用特征串启发式判断（含 CS 编号、/Game/ 路径等专用指纹）。
    /// 正则超时时按「非日志」处理，让外层退回到短句匹配，宁可少识别也不阻塞 UI。
    /// </summary>
    private static bool LooksLikeRawLog(string input, string[] lines)
    {
        // Three or more lines count as a log without running the indicator regex.
        if (lines.Length >= 3)
        {
            return true;
        }

        try
        {
            // For one or two lines, a single indicator hit such as "error CS0246" or "/Game/"
            // marks the input as a log.
            return RawLogIndicatorRegex.IsMatch(input);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// 把 <c>Diagnose(engineFilter)</c> 传入的引擎过滤词规整成 <c>"unity" | "unreal" | null</c>，
    /// 与 <see cref="ErrorDoctorRule.Engine"/> 的取值严格对齐（比较大小写不敏感）。
    /// </summary>
    private static string? NormalizeEngineFilter(string? engineFilter)
    {
        // Null, empty and whitespace-only filters all mean no filter.
        if (string.IsNullOrWhiteSpace(engineFilter))
        {
            return null;
        }

        // Example: " UE " becomes "unreal", and "Unity" becomes "unity".
        string trimmed = engineFilter.Trim().ToLowerInvariant();
        return trimmed switch
        {
            "unity" => "unity",
            "unreal" or "ue" => "unreal",
            _ => null
        };
    }

    /// <summary>
    /// 兜底步骤——当规则和提示一个都没命中时，按大致的引擎风格给出通用排查思路。
    /// </summary>
    private static (string Title, IReadOnlyList<string> Steps) BuildFallback(string input, string? engineFilter)
    {
        // The text is lower-cased once so the keyword checks below need no case options.
        string lower = input.ToLowerInvariant();

        // Unity wins whenever its keywords appear. Unreal keywords are checked only when there is
        // no filter and no Unity hint.
        bool looksUnity = engineFilter == "unity" ||
                          (engineFilter is null && (lower.Contains("unity")
                                                    || lower.Contains("cs0")
                                                    || lower.Contains("assets/")
                                                    || lower.Contains("prefab")
                                                    || lower.Contains("urp")));
        bool looksUnreal = engineFilter == "unreal" ||
                           (engineFilter is null && !looksUnity &&
                            (lower.Contains("unreal") || lower.Contains("ue5") || lower.Contains("ue4")
                             || lower.Contains("/game/") || lower.Contains("exitcode")
                             || lower.Contains("uproject")));

        // Unity advice, then Unreal advice, then generic advice; the first branch that applies
        // returns.
        if (looksUnity)
        {
            return (
                "这条 Unity 报错暂时没认出来",
                new[]
                {
                    "先看控制台里的第一条红色报错（后面的错经常是被第一条连带引起的）。",
                    "把鼠标点到报错那一行，看最前面有没有显示具体的脚本或素材路径（例如 Assets/某个素材包/...），判断是不是刚导入的素材引起的。",
                    "如果报错提示缺少命名空间或包，去「Package Manager」确认依赖包是否已安装，或者用「导入前体检」重新扫一遍这个包。",
                    "排除了素材本身的问题还是打不开，可以试着先关闭 Unity，备份后清理「Library」缓存再重新打开。"
                });
        }

        if (looksUnreal)
        {
            return (
                "这条 UE 报错暂时没认出来",
                new[]
                {
                    "打开「Output Log」或项目「Saved/Logs」里最新的日志文件，往上找到第一条「Error:」（最后一行往往只是汇总结果）。",
                    "看看日志里有没有提到具体资源路径（/Game/...）或某个插件名，确认是不是刚导入的素材或未启用的插件引起的。",
                    "如果提示版本或模块不匹配，核对一下「.uproject」对应的引擎版本是否和当前打开的引擎一致。",
                    "修改项目设置或清理「Intermediate / Saved」前先留好备份，避免无法恢复。"
                });
        }

        // Generic advice for input that hints at neither engine, including every DiagnoseLog call
        // made without a filter.
        return (
            "这条报错暂时没认出来",
            new[]
            {
                "优先把引擎控制台或日志里的第一条「Error / 红色报错」完整复制过来再搜一次（去掉前面无关的警告或堆栈往往更容易认出来）。",
                "如果知道是哪款引擎，可以先筛选 Unity 或 UE，再用大白话搜现象（例如“材质变粉”“打包失败”“插件找不到”）。",
                "观察报错里有没有提到具体的文件夹或素材名称，先排查刚导入的素材包是否与当前引擎版本、渲染管线一致。",
                "尝试清理缓存、删除文件或改动项目设置前，记得先备份项目。"
            });
    }

    /// <summary>
    /// 内置的大白话 → 技术词 同义词库（构造时未传入同义词库则使用它）。
    /// 含常用口语说法与字母缩写，既补召回，也给排序一个「为什么匹配」的清晰理由。
    /// </summary>
    public static SearchSynonyms DefaultColloquialSynonyms { get; } = SearchSynonyms.FromGroups([
        ["材质变粉", "粉色", "变粉", "粉红", "粉红色", "紫色", "紫红", "洋红", "洋红色", "粉色材质"],
        ["中文变方块", "显示方块", "显示框框", "框框", "口口口", "方块字", "中文乱码"],
        ["键盘没反应", "鼠标没反应", "按键没反应", "输入无效", "输入报错"],
        ["法线反了", "法线凹凸反了", "凹凸反了", "法线凹变凸", "directx 法线", "opengl 法线"],
        ["闪退", "崩溃", "crash", "device removed", "device hung"],
        ["卡死", "打不开", "卡在导入", "进不去"],
        ["版本太新", "版本太高", "低版本打不开", "高版本素材"],
        ["蓝图报错", "蓝图编译失败", "蓝图编译报错", "引脚连不上", "不能连接引脚"],
        ["贴图模糊", "贴图变糊", "贴图糊了", "流送池", "streaming pool"],
        ["灰白格子", "默认棋盘格", "材质球变灰", "引用断裂", "引用丢失"],
        ["空引用", "空指针", "nullreference", "nullreferenceexception"],
        ["安全模式", "safe mode", "enter safe mode"],
        ["预制体丢失", "missing prefab", "红字 prefab"],
        ["脚本丢失", "missing script"],
        ["路径太长", "路径过长", "260 字符", "pathtoolong"],
    ]);
}
