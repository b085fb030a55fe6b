/*
 * Holds the process-wide error-doctor rules, API hints and a matcher built from them. Initialize
 * filters its input, swaps all three fields together under one lock, and then notifies
 * subscribers. Every getter first calls EnsureInitialized, which starts the feature library loader
 * while nothing is installed yet.
 */
namespace BraroLio.Core.ErrorDoctor;

public static class ErrorDoctorCatalog
{
    private static readonly object Sync = new();
    /// <summary>
    /// Volatile, so the unlocked check in EnsureInitialized reads the latest matcher reference
    /// published inside the lock.
    /// </summary>
    private static volatile ErrorDoctorMatcher? _matcher;
    private static IReadOnlyList<ErrorDoctorRule> _rules = Array.Empty<ErrorDoctorRule>();
    private static IReadOnlyList<ErrorDoctorApiHint> _apiHints = Array.Empty<ErrorDoctorApiHint>();
    private static bool _initialized;

    public static event EventHandler? Updated;

    public static IReadOnlyList<ErrorDoctorRule> Rules
    { get { EnsureInitialized(); return _rules; } }

    public static IReadOnlyList<ErrorDoctorApiHint> ApiHints
    { get { EnsureInitialized(); return _apiHints; } }

    public static ErrorDoctorMatcher CurrentMatcher
    { get { EnsureInitialized(); return _matcher ?? new ErrorDoctorMatcher(Array.Empty<ErrorDoctorRule>(), Array.Empty<ErrorDoctorApiHint>(), null); } }

    public static void Initialize(IEnumerable<ErrorDoctorRule> rules, IEnumerable<ErrorDoctorApiHint>? apiHints = null)
    {
        // A null argument counts as empty. Rules without an Id or Title are dropped, and so are
        // hints without an OldApi or NewApi.
        var nextRules = (rules ?? Array.Empty<ErrorDoctorRule>()).Where(c => !string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Title)).ToList();
        var nextApiHints = (apiHints ?? Array.Empty<ErrorDoctorApiHint>()).Where(c => !string.IsNullOrWhiteSpace(c.OldApi) && !string.IsNullOrWhiteSpace(c.NewApi)).ToList();
        var matcher = new ErrorDoctorMatcher(nextRules, nextApiHints, null);
        lock (Sync) { _rules = nextRules; _apiHints = nextApiHints; _matcher = matcher; _initialized = true; }
        var handler = Updated;
        if (handler == null) return;
        // Each subscriber is called on its own and its exception is swallowed, so one failing
        // handler neither skips the rest nor fails Initialize.
        foreach (EventHandler item in handler.GetInvocationList().Cast<EventHandler>())
        {
            try { item(null, EventArgs.Empty); } catch { }
        }
    }

    private static void EnsureInitialized()
    {
        // Returns early only after Initialize has run and a matcher exists; otherwise it asks the
        // feature library loader to load on every call.
        if (_initialized && _matcher != null) return;
        BraroLio.Core.Analysis.FeatureLibraryLoader.Load();
    }
}
