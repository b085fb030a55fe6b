/*
 * Resolves the data root from the BRAROLIO_DATA_DIR environment variable, or else from local
 * application data. The paths beneath it are recomputed from Root on each access.
 */
namespace BraroLio.Core.Data;
public static class AppDataPaths
{
    /// <summary>
    /// Values that are empty or only whitespace count as unset.
    /// </summary>
    private static string? ReadOverride(string variableName)=>Environment.GetEnvironmentVariable(variableName) is { } value&&!string.IsNullOrWhiteSpace(value)?value:null;
    public static string DatabaseFileName=>"brarolio.sqlite3";
    public static string DatabasePath=>Path.Combine(Root,DatabaseFileName);
    public static string ImagesDirectory=>Path.Combine(Root,"Images");
    public static string BackupsDirectory=>Path.Combine(Root,"Backups");
    public static void UseRoot(string root)
    {
        if(string.IsNullOrWhiteSpace(root))throw new ArgumentException("数据目录不能为空。",nameof(root));
        // Stored as an absolute path, so relative input resolves against the current directory.
        Root=Path.GetFullPath(root);
    }
    public static string LegacyRoot { get; }=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BraroLio");
    /// <summary>
    /// Relies on LegacyRoot being declared above, because static initializers run in text order.
    /// </summary>
    public static string Root { get; private set; }=ReadOverride("BRAROLIO_DATA_DIR")??LegacyRoot;
}
