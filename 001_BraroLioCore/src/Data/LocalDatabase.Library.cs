using System.Text.Json;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;

namespace BraroLio.Core.Data;

/// <summary>
/// The members AssetLibraryStore reads and writes through, on the asset_cards schema that
/// InitializeAsync creates.
/// </summary>
public sealed partial class LocalDatabase
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; output stays on one
    /// line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };
}
