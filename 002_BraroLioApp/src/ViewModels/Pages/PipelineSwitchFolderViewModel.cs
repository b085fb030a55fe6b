/*
 * Wraps a PipelineSwitchFolder for display by copying its two folder names and turning its three
 * counts into label strings and matching visibility flags.
 */
using BraroLio.Core.Import;

namespace BraroLio.App.ViewModels.Pages;

public sealed class PipelineSwitchFolderViewModel
{
    private readonly PipelineSwitchFolder _data;

    public PipelineSwitchFolderViewModel(PipelineSwitchFolder folder)
    {
        _data          = folder;
        FolderName     = _data.FolderName;
        AssetFolder    = _data.AssetFolder;
        // A positive count becomes a label plus the N0-formatted number (1234 shows as "1,234"
        // under a comma culture); zero or negative gives an empty string.
        FixedText      = _data.Fixed > 0      ? $"好了 {_data.Fixed:N0}" : "";
        BrokenText     = _data.Broken > 0     ? $"变粉 {_data.Broken:N0}" : "";
        StillText      = _data.StillPink > 0  ? $"照旧粉 {_data.StillPink:N0}" : "";
    }

    public string FolderName   { get; }
    public string AssetFolder  { get; }
    public string FixedText    { get; }
    public string BrokenText   { get; }
    public string StillText    { get; }

    /// <summary>
    /// These flags read the counts from _data on each access, while the texts were fixed in the
    /// constructor.
    /// </summary>
    public bool HasFixed   => _data.Fixed > 0;
    public bool HasBroken  => _data.Broken > 0;
    public bool HasStill   => _data.StillPink > 0;
}
