using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraroLio.Core.Unity;

namespace BraroLio.Core.Import;

/// <summary>A single text-settings edit the switch is going to make. Many of the settings being
///     set are not individual lines: they are single-line YAML "flow mappings" holding many keys,
///     so an edit replaces the whole line.</summary>
public sealed record SettingsEdit(
    /// <summary>The settings file, project-relative and slash-form.</summary>
    string Path,

    /// <summary>The line being replaced, verbatim.</summary>
    string OriginalText,

    /// <summary>The line to write.</summary>
    string NewText);

/// <summary>A URP source asset the switch writes into the project.</summary>
public sealed record NewProjectAsset(
    /// <summary>The asset file, project-relative and slash-form.</summary>
    string Path,

    /// <summary>The GUID the pack's render pipeline asset references, so Unity can resolve it.</summary>
    string Guid,

    /// <summary>The text to write.</summary>
    string Text,

    /// <summary>The asset's own <c>.meta</c>, with the same GUID inside.</summary>
    string MetaText);

/// <summary>The result of planning a <see cref="RenderPipelineKind"/> switch: the exact
///     text edits the switch will make, computed without touching the project so the caller can
///     show them before anything is written.</summary>
public sealed class PipelineSwitchPlan
{
    /// <summary>The pipeline at planning time.</summary>
    public required RenderPipelineKind From { get; init; }

    /// <summary>The pipeline the plan switches to.</summary>
    public required RenderPipelineKind To { get; init; }

    /// <summary>The <c>Packages/manifest.json</c> rewrite, or <see langword="null"/> when the
    ///     manifest needs no change.</summary>
    public required ManifestFix? Manifest { get; init; }

    /// <summary>The project-relative path of the target's pipeline asset.</summary>
    public string PipelineAssetPath { get; init; }

    /// <summary>Every edit the plan makes: the manifest rewrite, when there is one, followed by
    ///     <see cref="Settings"/>.</summary>
    public IEnumerable<SettingsEdit> Edits
    {
        // Concat is deferred, so each enumeration builds the manifest edit again and walks
        // Settings from the start. Callers that enumerate more than once get equal records,
        // because records compare by value, but not the same instances.
        get
        {
            // Manifest is read once so that the null test and the text it copies come from the
            // same value.
            var manifest = Manifest;
            // The manifest rewrite always comes first under the fixed path
            // "Packages/manifest.json", wrapped as a whole-file edit, followed by the settings
            // edits in write order. With no manifest change and no settings edits, the sequence is
            // empty.
            return (manifest is not null
                    ? new[] { new SettingsEdit("Packages/manifest.json", manifest.OriginalText, manifest.NewText) }
                    : Array.Empty<SettingsEdit>())
                .Concat(Settings);
        }
    }

    /// <summary>The line edits to the settings files, in write order.</summary>
    public IReadOnlyList<SettingsEdit> Settings { get; init; } = Array.Empty<SettingsEdit>();

    /// <summary>Settings files the plan leaves unchanged, keyed by project-relative path.</summary>
    internal IReadOnlyDictionary<string, string> UnchangedSettings { get; init; } = new Dictionary<string, string>();

    /// <summary>URP source assets the target pack carries and its project lacks.</summary>
    public IReadOnlyList<NewProjectAsset> NewAssets { get; init; } = Array.Empty<NewProjectAsset>();

    /// <summary>Further project-relative paths added to the rollback backup.</summary>
    public IReadOnlyList<string> AlsoBackedUp { get; init; } = Array.Empty<string>();

    /// <summary>Files, project-relative and slash-form, that Unity regenerates from the settings
    ///     the edits write.</summary>
    public IReadOnlyList<string> UnityWillCreate { get; init; } = Array.Empty<string>();
}

/// <summary>What applying a switch did: the rollback record it wrote, every file that could not
///     be written, and every file the user changed after planning.</summary>
public sealed record PipelineSwitchResult(
    /// <summary>The rollback record for the switch; <see langword="null"/> when the project could
    ///     not store the backup.</summary>
    ImportBackupRecord? Record,

    /// <summary>Target paths that could not be written.</summary>
    IReadOnlyList<string> Failures,

    /// <summary>Edited files whose content the user changed between planning and applying.</summary>
    IReadOnlyList<string> ChangedSincePlan)
{
    /// <summary>Whether the project is on the target cleanly: a record exists and nothing failed
    ///     or was changed.</summary>
    public bool Succeeded => Record is not null && Failures.Count is 0 && ChangedSincePlan.Count is 0;
}
