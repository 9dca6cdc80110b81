/*
 * A ListBox whose rows can be dragged onto one another. A left press on a row followed by a move
 * past the system drag distance starts a drag carrying the row's container under a data format
 * only this class reads, and dropping it on another row raises ItemReordered. The class handlers
 * below run before the drag handlers attached to an instance, take only that format and mark it
 * handled, so any other drag data (doses from the library, files from the shell) passes through to
 * those handlers untouched.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalveLix.Controls;

public class DragListBox : ListBox
{
    /// <summary>
    /// Data format of a row drag. The data is the dragged ListBoxItem itself.
    /// </summary>
    private const string RowDragFormat = "DragListBoxRowFormat";

    /// <summary>
    /// Where the left button went down, in this control's coordinates.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// The row under the last left press, or null when the press was not on a row (a scroll bar,
    /// the empty area) or the button has been released.
    /// </summary>
    private ListBoxItem _dragItem;

    /// <summary>
    /// Raised when a dragged row is dropped on another row, or on no row (TargetItem null).
    /// </summary>
    public event EventHandler<ItemReorderEventArgs> ItemReordered;

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // Only recorded: the press itself stays unhandled, so selection and the buttons inside a
        // row get their click as usual.
        _dragStart = e.GetPosition(this);
        _dragItem = Helpers.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        _dragItem = null;
    }

    /// <summary>
    /// The drag starts on the bubbling move, not the preview one. A move that something below or
    /// an instance preview handler has marked handled (a pressed button inside the row, or the
    /// owner refusing queue edits) never gets here, so it starts no drag.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        Vector diff = _dragStart - e.GetPosition(this);
        if (_dragItem != null && e.LeftButton == MouseButtonState.Pressed &&
            (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
        {
            ListBoxItem item = _dragItem;
            // Cleared before the drag, since DoDragDrop blocks until the drop finishes.
            _dragItem = null;
            Trace.WriteLine("DragListBox: Row drag started.");
            DragDrop.DoDragDrop(item, new DataObject(RowDragFormat, item), DragDropEffects.Move);
        }
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        if (e.Data.GetDataPresent(RowDragFormat))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        if (e.Data.GetDataPresent(RowDragFormat))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }

    /// <summary>
    /// A row dropped on itself raises nothing, so a short drag within one row leaves the order as
    /// it was.
    /// </summary>
    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (e.Data.GetDataPresent(RowDragFormat))
        {
            var sourceItem = (ListBoxItem)e.Data.GetData(RowDragFormat);
            // The row under the pointer, found from the element hit by the drop.
            var targetItem = Helpers.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (targetItem != sourceItem)
            {
                ItemReordered?.Invoke(this, new ItemReorderEventArgs(sourceItem, targetItem));
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }
}
