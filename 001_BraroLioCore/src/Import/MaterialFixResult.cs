/*
 * Groups a backup record, counts and string lists into one immutable result.
 */
using System.Collections.Generic;

namespace BraroLio.Core.Import;

/// <summary>
/// ObjectsFixed and ScenesWritten default to zero when omitted.
/// </summary>
public sealed record MaterialFixResult(
    ImportBackupRecord Record,
    int Written,
    IReadOnlyList<string> Failures,
    IReadOnlyList<string> ChangedSincePreview,
    int ObjectsFixed = 0,
    int ScenesWritten = 0);
