/*
 * Declares a record holding a marketplace search term, two tags and a category.
 */
namespace BraroLio.Core.Analysis;

#pragma warning disable CA1812
/// <summary>
/// Record equality compares all four strings by value.
/// </summary>
public sealed record MarketplaceSearchTerm(string Term, string ZhTag, string EnTag, string Category);
#pragma warning restore CA1812
