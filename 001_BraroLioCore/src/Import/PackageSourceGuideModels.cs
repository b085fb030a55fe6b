/*
 * Immutable positional records holding scene, folder and note entries, each compared by value
 * through record equality.
 */
using System.Collections.Generic;

namespace BraroLio.Core.Import;

public sealed record PackageGuideScene(string Name, string Path, string Location, bool IsDemo);
public sealed record PackageGuideFolder(int Level, string Name, string Location, string Title, string Text, string Counts, bool IsMain);
/// <summary>
/// Record equality compares Items by list reference, not by the strings it contains.
/// </summary>
public sealed record PackageGuideNote(string Key, string Title, string Text, IReadOnlyList<string> Items);
