/*
 * Keeps a per-project count of fix rounds and stores it as one JSON file for each project.
 * RecordFixApplied adds a fix label to the open round and arms re-check mode. EvaluateReport later
 * compares a fresh diagnosis report against the stored snapshot. When the log is clean and has
 * materially changed, or the advance is forced, it closes the round into History, increments the
 * round number and reports how many rules were resolved or are new. The two calls share state only
 * through the file that Load reads and Save writes, keyed by a hash of the normalized project
 * path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraroLio.Core.Data;
using BraroLio.Core.Projects;

namespace BraroLio.Core.ErrorDoctor;

/// <summary>
/// One closed round and the fix labels applied in it; EvaluateReport only creates one when that
/// round had at least one fix.
/// </summary>
public sealed class ErrorDoctorCompletedRound
{
    public int RoundNumber { get; set; }
    public List<string> AppliedFixes { get; set; } = [];
    public DateTime CompletedAt { get; set; }
}

/// <summary>
/// Each flag is set on exactly one return path of EvaluateReport, and ResolvedRuleCount and
/// NewRuleCount are nonzero only on the path that advances the round.
/// </summary>
public sealed record ErrorDoctorRoundEvaluation(
    int RoundNumber,
    bool AwaitingRecheck,
    bool LogUnchangedSinceFix,
    bool JustAdvancedRound,
    int ResolvedRuleCount,
    int NewRuleCount,
    int RemainingIssueCount,
    IReadOnlyList<string> CurrentRoundFixes,
    IReadOnlyList<ErrorDoctorCompletedRound> History);

/// <summary>
/// The persisted state for one project, with a baseline snapshot that ApplySnapshot keeps up to
/// date.
/// </summary>
public sealed class ErrorDoctorRoundSession
{
    public string ProjectPath { get; set; } = "";
    /// <summary>
    /// Load discards any stored session whose value here is below 1, so a round is never numbered 0
    /// or negative.
    /// </summary>
    public int RoundNumber { get; set; } = 1;
    public bool AwaitingRecheck { get; set; }
    public List<string> CurrentRoundFixes { get; set; } = [];
    public List<string> LastMatchedRuleIds { get; set; } = [];
    public int LastUnrecognizedCount { get; set; }
    public string? LastLogPath { get; set; }
    /// <summary>
    /// This write time and the size below are compared by IsLogMaterialChange to decide whether a
    /// new log run appeared after a fix.
    /// </summary>
    public DateTime? LastLogWriteUtc { get; set; }
    public long LastLogFileSizeBytes { get; set; }
    public List<ErrorDoctorCompletedRound> History { get; set; } = [];
    public DateTime UpdatedAt { get; set; }
}

public static class ErrorDoctorRoundStore
{
    public static string Root => Path.Combine(AppDataPaths.Root, "ErrorDoctorRounds");

    public static ErrorDoctorRoundSession? Load(string projectPath, string? rootOverride = null)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) return null;
        var file = FilePathFor(projectPath, rootOverride);
        if (!File.Exists(file)) return null;
        try
        {
            var session = JsonSerializer.Deserialize<ErrorDoctorRoundSession>(File.ReadAllText(file));
            // A null here makes callers start a fresh session at round 1.
            if (session == null || session.RoundNumber < 1) return null;
            // A JSON null for a list would leave the property null, so each list is replaced with
            // an empty one before callers use Contains or Add.
            session.CurrentRoundFixes ??= [];
            session.LastMatchedRuleIds ??= [];
            session.History ??= [];
            return session;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or corrupt file is treated as missing, and the next Save replaces it.
            return null;
        }
    }

    /// <summary>
    /// Failures while deleting are swallowed, so after a failed Reset the old session can still
    /// load.
    /// </summary>
    public static void Reset(string projectPath, string? rootOverride = null)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) return;
        var file = FilePathFor(projectPath, rootOverride);
        try
        {
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Called right after a fix has been applied. Records the fix under the
    /// current round and arms re-check mode so the next <see cref="EvaluateReport"/>
    /// call can decide whether to advance.
    /// </summary>
    public static ErrorDoctorRoundSession RecordFixApplied(
        string projectPath,
        string fixTitle,
        ProjectLogDiagnosisReport? latestReport = null,
        string? rootOverride = null)
    {
        var session = Load(projectPath, rootOverride)
            ?? new ErrorDoctorRoundSession
            {
                ProjectPath = ProjectStore.NormalizePathKey(projectPath),
                RoundNumber = 1
            };

        // All blank titles collapse into one default label, and the duplicate check is ordinal, so
        // titles that differ only in case are both kept.
        var label = string.IsNullOrWhiteSpace(fixTitle) ? "应用修复" : fixTitle.Trim();
        if (!session.CurrentRoundFixes.Contains(label, StringComparer.Ordinal))
            session.CurrentRoundFixes.Add(label);
        session.AwaitingRecheck = true;
        // Without a report the baseline from the previous snapshot is kept.
        if (latestReport != null) ApplySnapshot(session, latestReport);
        session.UpdatedAt = DateTime.Now;
        Save(session, rootOverride);
        return session;
    }

    /// <summary>
    /// Compares <paramref name="report"/> against the round armed by the
    /// last applied fix and decides whether to advance to the next round.
    /// Also (re)initializes the session on first launch or after an
    /// external reset. <paramref name="forceAdvance"/> advances even when
    /// the log has not changed.
    /// </summary>
    public static ErrorDoctorRoundEvaluation EvaluateReport(
        string projectPath,
        ProjectLogDiagnosisReport report,
        bool forceAdvance = false,
        string? rootOverride = null)
    {
        var session = Load(projectPath, rootOverride);
        var matched = report.Matches
            .Select(m => m.Match.Rule.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Example: 2 distinct rules and 3 unrecognized errors give 5; with no rules or errors but
        // 4 API hints, the hints count as a single issue, giving 1.
        var blockingCount = matched.Count
            + report.UnrecognizedErrors.Count
            + (matched.Count == 0 && report.UnrecognizedErrors.Count == 0
                && report.ApiHints.Count > 0 ? 1 : 0);

        // First contact with this repo: nothing's been fixed yet.
        if (session == null)
        {
            session = new ErrorDoctorRoundSession
            {
                ProjectPath = ProjectStore.NormalizePathKey(projectPath),
                RoundNumber = 1,
                AwaitingRecheck = false
            };
            // The first report becomes the baseline without arming re-check, so it cannot advance
            // the round.
            ApplySnapshot(session, report);
            session.UpdatedAt = DateTime.Now;
            Save(session, rootOverride);
            return new ErrorDoctorRoundEvaluation(1, false, false, false,
                0, 0, blockingCount, [], []);
        }

        var cleanLog = report.Status is ProjectLogStatus.NoLogFound or ProjectLogStatus.NoErrorsFound;
        if (!session.AwaitingRecheck)
        {
            // Plain rescan with no pending fix: don't advance rounds, but
            // refresh the baseline so a future fix counts new rule/log
            // deltas relative to the current state.
            if (cleanLog)
            {
                ApplySnapshot(session, report);
                session.UpdatedAt = DateTime.Now;
                Save(session, rootOverride);
            }
            // A rescan that is not clean saves nothing, so the baseline stays at its last clean or
            // fix-time state.
            return new ErrorDoctorRoundEvaluation(session.RoundNumber, false, false, false,
                0, 0, blockingCount, [.. session.CurrentRoundFixes], [.. session.History]);
        }

        if (!cleanLog)
        {
            // A fix is pending but errors remain, so the round stays open and re-check stays armed
            // because nothing is saved.
            return new ErrorDoctorRoundEvaluation(session.RoundNumber, true, false, false,
                0, 0, blockingCount, [.. session.CurrentRoundFixes], [.. session.History]);
        }

        var logChanged = IsLogMaterialChange(session, report);
        if (!forceAdvance && !logChanged)
        {
            // A clean log whose file matches the fix-time snapshot may be an old run, so the round
            // waits unless forceAdvance is set.
            return new ErrorDoctorRoundEvaluation(session.RoundNumber, true, true, false,
                0, 0, blockingCount, [.. session.CurrentRoundFixes], [.. session.History]);
        }

        // Clean log + meaningful change (new active log OR forced). Advance.
        var previousRules = new HashSet<string>(session.LastMatchedRuleIds, StringComparer.OrdinalIgnoreCase);
        var nextRules = new HashSet<string>(matched, StringComparer.OrdinalIgnoreCase);
        // Example: previous {A, B} and current {B, C} give resolved 1 (A) and new 1 (C), compared
        // case-insensitively.
        var resolved = previousRules.Count(id => !nextRules.Contains(id));
        var newRules = nextRules.Count(id => !previousRules.Contains(id));

        // A forced advance with no recorded fixes still increments the round but adds no empty
        // history entry.
        if (session.CurrentRoundFixes.Count > 0)
        {
            session.History.Add(new ErrorDoctorCompletedRound
            {
                RoundNumber = session.RoundNumber,
                AppliedFixes = [.. session.CurrentRoundFixes],
                CompletedAt = DateTime.Now
            });
        }

        session.RoundNumber++;
        session.AwaitingRecheck = false;
        session.CurrentRoundFixes.Clear();
        ApplySnapshot(session, report);
        session.UpdatedAt = DateTime.Now;
        Save(session, rootOverride);

        // The returned number is the newly opened round, and its fix list is always empty.
        return new ErrorDoctorRoundEvaluation(session.RoundNumber, false, false, true,
            resolved, newRules, blockingCount, [], [.. session.History]);
    }

    /// <summary>
    /// Returns false when the report has no active log, so a NoLogFound report can only advance
    /// when forced. A missing baseline or a different log path counts as a change; otherwise it
    /// checks for a newer write time, then a different size.
    /// </summary>
    private static bool IsLogMaterialChange(ErrorDoctorRoundSession session, ProjectLogDiagnosisReport report)
    {
        var candidate = report.ActiveLog;
        if (candidate == null) return false;
        if (string.IsNullOrWhiteSpace(session.LastLogPath) || session.LastLogWriteUtc is null) return true;
        if (!string.Equals(session.LastLogPath, candidate.FilePath, StringComparison.OrdinalIgnoreCase)) return true;
        var current = GetLastWriteUtcSafe(candidate);
        // The 50 ms tolerance absorbs timestamp jitter: stored 10:00:00.000 against current
        // 10:00:00.040 is not newer, so the size comparison decides.
        if (current > session.LastLogWriteUtc.Value.AddMilliseconds(50)) return true;
        return candidate.FileSizeBytes != session.LastLogFileSizeBytes;
    }

    /// <summary>
    /// The rule IDs and unrecognized count are always replaced, but the log path, time and size are
    /// only overwritten when an active log exists.
    /// </summary>
    private static void ApplySnapshot(ErrorDoctorRoundSession session, ProjectLogDiagnosisReport report)
    {
        session.LastMatchedRuleIds = report.Matches
            .Select(m => m.Match.Rule.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        session.LastUnrecognizedCount = report.UnrecognizedErrors.Count;
        var candidate = report.ActiveLog;
        if (candidate != null)
        {
            session.LastLogPath = candidate.FilePath;
            session.LastLogWriteUtc = GetLastWriteUtcSafe(candidate);
            session.LastLogFileSizeBytes = candidate.FileSizeBytes;
        }
    }

    /// <summary>
    /// Prefers the file system's current write time and falls back to the candidate's recorded
    /// time; a non-UTC kind is converted with ToUniversalTime, which treats Unspecified as local
    /// time.
    /// </summary>
    private static DateTime GetLastWriteUtcSafe(ProjectLogCandidate candidate)
    {
        try
        {
            if (File.Exists(candidate.FilePath))
                return File.GetLastWriteTimeUtc(candidate.FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return candidate.LastWriteTime.Kind == DateTimeKind.Utc
            ? candidate.LastWriteTime
            : candidate.LastWriteTime.ToUniversalTime();
    }

    // Write via temp-file + move so a mid-write crash can never truncate
    // the only round file (which would silently restart the project at
    // round 1).
    private static void Save(ErrorDoctorRoundSession session, string? rootOverride)
    {
        // FilePathFor normalizes the path again, so a session built from either a raw or a
        // normalized path maps to the same file.
        var file = FilePathFor(session.ProjectPath, rootOverride);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var json = JsonSerializer.Serialize(session, JsonOptions);
        // The random suffix gives each save its own temp file, so two concurrent saves never write
        // the same temp path.
        var tempFile = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tempFile, json, Encoding.UTF8);
            File.Move(tempFile, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the move fails, clean up the temp file and fall back to a
            // direct, non-atomic write.
            try { if (File.Exists(tempFile)) File.Delete(tempFile); }
            catch { /* best effort */ }
            // An exception from this fallback write is not caught and reaches the caller of
            // RecordFixApplied or EvaluateReport.
            File.WriteAllText(file, json, Encoding.UTF8);
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string FilePathFor(string projectPath, string? rootOverride)
    {
        var normalized = ProjectStore.NormalizePathKey(projectPath);
        // The first 16 hex characters cover 8 bytes of the SHA-256 digest, so the same normalized
        // path always yields the same file name.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        var hash = Convert.ToHexString(bytes)[..16];
        // A blank override falls back to the shared Root under the app data folder.
        var dir = string.IsNullOrWhiteSpace(rootOverride) ? Root : rootOverride;
        return Path.Combine(dir, hash + ".json");
    }
}
