using System;
using System.Windows.Forms;

/// <summary>
/// The phone's folders: phone memory and phone archive, each with incoming, sent and drafts.
/// Only folders are selected, never the two roots. A folder's index is child << 1 | root.
/// SetCount and ClearCounts are also called from worker threads.
/// </summary>
internal class FolderTree : TreeView
{
    private static readonly string[] RootNames = { "Память телефона", "Архив телефона" };
    private static readonly string[] FolderNames = { "Входящие", "Отправленные", "Черновики" };

    public FolderTree()
    {
        HideSelection = false;
        ShowPlusMinus = false;
        ShowRootLines = false;
        for (int root = 0; root < RootNames.Length; root++)
        {
            TreeNode node = Nodes.Add(RootNames[root]);
            for (int folder = 0; folder < FolderNames.Length; folder++)
                node.Nodes.Add(FolderNames[folder]);
        }
        ExpandAll();
        SelectedNode = Nodes[0].Nodes[0];
    }

    /// <summary>
    /// Shows the message count after the folder's name; 0 shows the name alone.
    /// </summary>
    public void SetCount(int folderIndex, int count)
    {
        if (InvokeOnOwner(new Action<int, int>(SetCount), folderIndex, count))
            return;
        string name = FolderNames[folderIndex >> 1];
        Nodes[folderIndex & 1].Nodes[folderIndex >> 1].Text = count > 0 ? name + " (" + count + ")" : name;
    }

    public void ClearCounts()
    {
        if (InvokeOnOwner(new MethodInvoker(ClearCounts)))
            return;
        for (int folderIndex = 0; folderIndex < RootNames.Length * FolderNames.Length; folderIndex++)
            SetCount(folderIndex, 0);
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

    protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
    {
        if (e.Node.Parent != null)
        {
            base.OnBeforeSelect(e);
            return;
        }
        // A root passes the selection on to its first folder; the keyboard moving up out of a
        // root's folders goes to the last folder of the root above. The move is posted, so it
        // runs after this selection change is over.
        e.Cancel = true;
        TreeNode target = e.Node.FirstNode;
        if (e.Action == TreeViewAction.ByKeyboard && SelectedNode != null && SelectedNode.Parent == e.Node)
            target = e.Node.PrevNode == null ? null : e.Node.PrevNode.LastNode;
        if (target != null && IsHandleCreated)
            BeginInvoke(new MethodInvoker(delegate { SelectedNode = target; }));
    }

    protected override void OnBeforeCollapse(TreeViewCancelEventArgs e)
    {
        // The folders stay in view.
        e.Cancel = true;
        base.OnBeforeCollapse(e);
    }
}
