/*
 * Declares the value sets used when reading a project's log: the outcome of a diagnosis, whether
 * the log belongs to the project, which cache folder to reset, how an error was matched, where an
 * asset came from and a fallback package category. It also holds string identifiers for fix
 * actions.
 */
using BraroLio.Core.Discover;

namespace BraroLio.Core.ErrorDoctor;

public enum ProjectLogStatus
{
    DiagnosedWithIssues,
    NoErrorsFound,
    OtherProjectLog,
    NoLogFound,
    Error,
}

public enum ProjectLogOwnership
{
    Matched,
    OtherProject,
    Unknown,
}

public enum UnityCacheFixTarget
{
    Library,
    PackageCache,
}

public static class ErrorDoctorActions
{
    /// <summary>
    /// These are plain const strings, and consts are copied into the code that uses them, so
    /// callers in other assemblies keep the old text until they are rebuilt.
    /// </summary>
    public const string UnityFixPinkMaterials = "unity.fixPinkMaterials";
    public const string UnitySwitchPipeline = "unity.switchPipeline";
    public const string UnitySetActiveInputBoth = "unity.setActiveInputHandling.both";
    public const string UnityAddMissingPackage = "unity.addMissingPackage";
    public const string UnityMovePackageScriptsOut = "unity.movePackageScriptsOut";
    public const string UnityDeleteLibrary = "unity.deleteLibrary";
    public const string UnityDeletePackageCache = "unity.deletePackageCache";
    public const string UeSetEngineAssociation = "ue.setEngineAssociation";
    public const string UeDisableMissingPlugin = "ue.disableMissingPlugin";
    public const string ImportCheck = "import.check";
    public const string ToolNormalFlip = "tool.normalFlip";
    public const string ToolResizeTexture = "tool.resizeTexture";
    public const string ToolTmpChineseFont = "tool.tmpChineseFont";
    public const string ToolCacheCleanup = "tool.cacheCleanup";
}

public enum ErrorMatchKind
{
    LogPattern,
    ColloquialSearch,
    ApiUpgrade,
}

public enum AssetOriginKind
{
    ImportedPackage,
    AssetFolder,
    UnityPackage,
    UnrealPlugin,
    ProjectRoot,
}

public enum FallbackPackageCategory
{
    Unknown,
    ArtAndModels,
    VfxAndEnvironmentEffects,
    ToolOrPlugin,
    GameOrDemoTemplate
}
