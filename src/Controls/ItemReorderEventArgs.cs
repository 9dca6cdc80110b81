/*
 * Data for DragListBox.ItemReordered: the row that was dragged and the row it was dropped on.
 */
using System;
using System.Windows.Controls;

namespace ZalveLix.Controls;

public class ItemReorderEventArgs : EventArgs
{
    public ItemReorderEventArgs(ListBoxItem sourceItem, ListBoxItem targetItem)
    {
        SourceItem = sourceItem;
        TargetItem = targetItem;
    }

    /// <summary>
    /// The container of the dragged row; its Content is the row's item.
    /// </summary>
    public ListBoxItem SourceItem { get; }

    /// <summary>
    /// The container of the row under the pointer at the drop, or null when the drop landed on no
    /// row.
    /// </summary>
    public ListBoxItem TargetItem { get; }
}
