/*
 * Groups message cards under a label, copying the given items once into an observable collection
 * whose size Count reports on each read.
 */
using System.Collections.ObjectModel;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>A labelled group of message cards.</summary>
public class MessageGroupViewModel : BaseViewModel
{
    public string Label { get; }
    public int Count => Items.Count;
    public ObservableCollection<MessageItemViewModel> Items { get; } = new();

    public MessageGroupViewModel(string label, System.Collections.Generic.IEnumerable<MessageItemViewModel> items)
    {
        Label = label;
        foreach (var item in items) Items.Add(item);
    }
}
