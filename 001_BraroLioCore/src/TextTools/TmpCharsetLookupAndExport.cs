/*
 * Defines init-only data shapes for charset tools: one entry per character with an inclusion flag
 * and a source label, and one result describing an export's outcome.
 */
using System.Text;
using BraroLio.Core.Imaging;

namespace BraroLio.Core.TextTools
{
    /// <summary>
    /// Rune holds a whole Unicode scalar value, including characters beyond the Basic Multilingual
    /// Plane.
    /// </summary>
    public sealed record TmpCharsetLookupItem(Rune Character, string CharText, bool IsIncluded, string SourceLabel);

    public sealed class TmpCharsetExportResult
    {
        public bool Succeeded { get; init; }
        public string OutputPath { get; init; }
        public long OutputBytes { get; init; }
        public int WrittenCharCount { get; init; }
        public bool OverwroteExisting { get; init; }
        public ToolBackupBatch BackupBatch { get; init; }
        public string ErrorMessage { get; init; }
    }
}
