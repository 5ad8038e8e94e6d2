using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The message list: address or file name, date and preview or size. Items sort by the date
/// text ("yyyyMMddTHH:mm:ss", so an ordinal compare orders by time): order 1 ascending, 2
/// descending. RefreshView, SetSortOrder and SetBackground are also called from worker threads.
/// </summary>
internal class MessageListView : ListView, IComparer
{
    private int sortOrder = 1;
    private int sortColumn = 1;

    public MessageListView()
    {
        View = View.Details;
        FullRowSelect = true;
        Columns.Add("Адрес / файл", 120, HorizontalAlignment.Left);
        Columns.Add("Дата", 120, HorizontalAlignment.Left);
        Columns.Add("Текст / размер", 165, HorizontalAlignment.Left);
        SmallImageList = AppResources.GetImageList();
        ListViewItemSorter = this;
    }

    public int GetSortOrder()
    {
        return sortOrder;
    }

    public void SetSortOrder(int order)
    {
        if (InvokeOnOwner(new Action<int>(SetSortOrder), order))
            return;
        sortOrder = order;
    }

    /// <summary>
    /// Sorts the items again in the current order and redraws them. The column gives the sort
    /// key; 0 means the date column.
    /// </summary>
    public void RefreshView(int column)
    {
        if (InvokeOnOwner(new Action<int>(RefreshView), column))
            return;
        sortColumn = column == 0 ? 1 : column;
        Sort();
        Invalidate();
    }

    public void SetBackground(Bitmap background)
    {
        if (InvokeOnOwner(new Action<Bitmap>(SetBackground), background))
            return;
        BackgroundImage = background;
        BackgroundImageTiled = true;
    }

    int IComparer.Compare(object x, object y)
    {
        ListViewItem first = (ListViewItem)x;
        ListViewItem second = (ListViewItem)y;
        // An empty date sorts first in ascending order; equal keys fall back to the first column
        // so that the order stays the same from one sort to the next.
        int result = string.CompareOrdinal(GetSortKey(first), GetSortKey(second));
        if (result == 0)
            result = string.CompareOrdinal(first.Text, second.Text);
        return sortOrder == 2 ? -result : result;
    }

    private string GetSortKey(ListViewItem item)
    {
        return sortColumn < item.SubItems.Count ? item.SubItems[sortColumn].Text : string.Empty;
    }

    // From another thread, runs the call on the control's thread and returns true; without a
    // handle there is no such thread yet, and the caller acts itself.
    private bool InvokeOnOwner(Delegate method, params object[] args)
    {
        if (!InvokeRequired || !IsHandleCreated)
            return false;
        Invoke(method, args);
        return true;
    }
}
