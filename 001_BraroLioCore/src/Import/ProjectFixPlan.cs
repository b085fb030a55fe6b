using System;
using System.Collections.Generic;
using System.IO;

namespace BraroLio.Core.Import;

/// <summary>A plan item: one material whose .mat text would be changed.</summary>
public sealed record MaterialFixItem(
    string MaterialPath, string FromShader, string ToShader,
    IReadOnlyList<string> NotCarried, // source properties with no twin in the target shader
    string OriginalText, string NewText, bool LooksDifferent = false);

/// <summary>
/// Holds both the original and new graph text, as the material item does.
/// </summary>
public sealed record GraphFixItem(
    string GraphPath, RenderPipelineKind Target, IReadOnlyList<string> Materials,
    string OriginalText, string NewText);

public sealed record SceneFixItem(string Path, int ObjectCount, int SlotCount, long Length, DateTime LastWriteUtc)
{
    /// <summary>
    /// Extension match ignores case, so ".UNITY" counts; any other extension is not a scene.
    /// </summary>
    public bool IsScene =>
        Path.EndsWith(".unity", StringComparison.OrdinalIgnoreCase);
}

public sealed record ManifestFix(string Package, string Version, string OriginalText, string NewText);

public sealed record MaterialFixSkip(string MaterialPath, string Reason);
