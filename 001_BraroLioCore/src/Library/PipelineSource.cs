namespace BraroLio.Core.Library;

/// <summary>
/// Where a library entry's render pipeline came from. The numeric value is what asset_entries
/// stores in pipeline_source, so members keep their order.
/// </summary>
public enum PipelineSource
{
    None,
    Manual,
    Materials,
    Names,
    NameGuess,
    OldGuess,
    UnityPackage,
    DirectoryHint
}
