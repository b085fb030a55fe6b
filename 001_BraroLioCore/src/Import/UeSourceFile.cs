/*
 * Record pairing a file's source path and target path with its size.
 */
namespace BraroLio.Core.Import;

public sealed record UeSourceFile(string SourcePath, string TargetPath, long Size);
