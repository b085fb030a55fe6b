/*
 * Discover page layout: cards or a list, with Card as default.
 */
namespace BraroLio.App.Services
{
    public enum DiscoverViewMode { Card, List }
}
