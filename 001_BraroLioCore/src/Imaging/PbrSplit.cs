using System;
using System.Collections.Generic;

namespace BraroLio.Core.Imaging;

/// <summary>
/// Immutable description of one extracted output channel. <see cref="SourceChannel"/> is
/// the source channel index; <see cref="Invert"/> selects an inverted copy
/// instead of a straight copy.
/// </summary>
public sealed record PbrSplitChannelOutput(int SourceChannel, string Suffix, bool Invert, string DisplayName);

/// <summary>
/// Immutable configuration for a PBR channel-split session.
/// </summary>
public sealed record PbrSplitOptions
{
    public PbrSplitPresetKind Preset { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null when not set. Record equality compares this list
    /// by reference, so two options holding equal channels in different list instances are not
    /// equal.
    /// </summary>
    public IReadOnlyList<PbrSplitChannelOutput> Channels { get; init; } = Array.Empty<PbrSplitChannelOutput>();

    /// <summary>
    /// Has no initializer, so an options instance that never sets it gets the enum's zero value.
    /// </summary>
    public TextureTargetFormat TargetFormat { get; init; }

    /// <summary>TGA only: write RLE-compressed pixel data (default true).</summary>
    public bool TgaUseRle { get; init; } = true;

    /// <summary>Keep 16-bit data rather than downgrading to 8-bit (default true).</summary>
    public bool Preserve16Bit { get; init; } = true;

    /// <summary>
    /// Defaults to an empty string rather than null when not set.
    /// </summary>
    public string OutputDirectory { get; init; } = "";

    /// <summary>Deep-batch: mirror each source file's folder structure under the output directory (default true).</summary>
    public bool PreserveFolderStructure { get; init; } = true;
}

/// <summary>One planned extracted output. <see cref="Invert"/> carries the derived channel's invert flag.</summary>
public sealed record PbrSplitOutputPlan(int SourceChannel, string DisplayName, string OutputPath, bool Invert);

/// <summary>Per-source plan: where each derived channel lands, and which downgrades apply.</summary>
public sealed record PbrSplitItemPlan(
    string SourcePath,
    ImageFileFormat TargetFormat,
    bool Is16BitSource,
    bool WillDowngrade16Bit,
    bool MissingAlphaSource,
    IReadOnlyList<PbrSplitOutputPlan> Outputs);

/// <summary>
/// Plan across all sources: total derived outputs, plus how many sources
/// will be downgraded from 16-bit or are missing an alpha channel.
/// </summary>
public sealed record PbrSplitPlan(
    IReadOnlyList<PbrSplitItemPlan> Items,
    int SourceCount,
    int TotalOutputCount,
    int Downgrade16BitCount,
    int MissingAlphaCount);
