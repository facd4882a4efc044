/*
 * Observable collection that adds many items with one Reset event instead of one event per item.
 * Reset clears the collection first, and both methods still notify when no item is added.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TellaTra.Maui.Controls;

public class ObservableCollectionFast<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items)
    {
        foreach (var item in items)
            Items.Add(item);
        RaiseReset();
    }

    public void Reset(IEnumerable<T> items)
    {
        Items.Clear();
        AddRange(items);
    }

    void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer name that bindings listen for.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
