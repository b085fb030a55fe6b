/*
 * Deletes a batch of cards one at a time through RemoveAsync, stopping if cancelled.
 */
namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task<int> DeleteManyAsync(IReadOnlyCollection<string> cardIds, CancellationToken cancellationToken = default)
    {
        int removed = 0;
        foreach (string cardId in cardIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await RemoveAsync(cardId).ConfigureAwait(false);
            // Counts each distinct id attempted, even one that matched no stored card.
            removed++;
        }

        return removed;
    }
}
