/*
 * Replaces all of an observable collection's contents and raises one Reset notification rather
 * than one per removed or added item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BraroLio.App.Controls;

public sealed class BatchObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // When items is this collection itself, it is copied first, because clearing Items would
        // otherwise empty the source being enumerated.
        var source = ReferenceEquals(items, this) ? items.ToList() : items as IReadOnlyList<T> ?? items.ToList();
        CheckReentrancy();
        Items.Clear();
        foreach (var item in source) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
