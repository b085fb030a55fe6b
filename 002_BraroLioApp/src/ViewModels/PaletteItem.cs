/*
 * Describes one immutable command palette row: its group, display text, optional badges, the
 * underlying search entry, and a primary action with an optional alternate action, each with a
 * hint. WithGroup copies the row with a different group.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BraroLio.App.ViewModels;

using BraroLio.App.Services;
using BraroLio.App.Views;
using BraroLio.Core.Library;
using BraroLio.Core.Search;

public sealed record PaletteItem
{
    public required string Group { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public Wpf.Ui.Controls.SymbolRegular Symbol { get; init; }
    public string? EngineBadge { get; init; }
    public bool HasEngineBadge => EngineBadge is not null;
    public string? RenderPipeline { get; init; }
    public bool IsPinned { get; init; }
    public string? Badge { get; init; }
    public bool HasBadge => Badge is not null;
    public required SearchEntry Entry { get; init; }
    public bool IsCommon { get; init; }
    public required string PrimaryHint { get; init; }
    public string? AltHint { get; init; }
    /// <summary>
    /// Keyed on RunAlt alone, whatever AltHint holds.
    /// </summary>
    public bool HasAlt => RunAlt is not null;
    public required Func<Task> Run { get; init; }
    public Func<Task>? RunAlt { get; init; }

    public PaletteItem WithGroup(string group) => this with { Group = group };
}
