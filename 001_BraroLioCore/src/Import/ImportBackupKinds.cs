/*
 * Names the string kinds stored in backup records and sorts records into groups by kind. A record
 * with an empty kind counts as an import. Error doctor covers two kinds, and pink repair covers
 * two others.
 */
namespace BraroLio.Core.Import;

/// <summary><see cref="ImportBackupRecord.Kind"/> 的取值。</summary>
public static class ImportBackupKinds
{
    public const string Import = "import";
    public const string MaterialRepair = "pink-repair";
    public const string ScriptRemoval = "script-removal";
    public const string PipelineSwitch = "pipeline-switch";
    public const string ErrorDoctor = "error-doctor";
    public const string PackageFallback = "package-fallback";

    /// <summary>素材导入（老记录没写种类，也算导入）。</summary>
    public static bool IsImport(ImportBackupRecord record) =>
        string.IsNullOrEmpty(record.Kind) || record.Kind == Import;

    /// <summary>
    /// Package fallback records are shown together with error doctor records.
    /// </summary>
    public static bool IsErrorDoctor(ImportBackupRecord record) =>
        record.Kind is ErrorDoctor or PackageFallback;

    /// <summary>「修复粉色材质」页面做的：改材质，或把编译不过的脚本放进回收站。</summary>
    public static bool IsPinkRepair(ImportBackupRecord record) =>
        record.Kind is MaterialRepair or ScriptRemoval;
}
