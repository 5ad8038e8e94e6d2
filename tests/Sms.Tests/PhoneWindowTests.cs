/*
 * End-to-end tests for SmsMainForm, the phone browser window. The window is connected to a
 * PhoneStandIn, and the tests list phone memory and archive folders, open, delete, synchronize and
 * export messages. The window runs its work as asynchronous tasks held in its private currentTask
 * field. Every step waits by pumping Application.DoEvents until that task completes, because the
 * window needs its message loop to finish the work. The archive-root setting is redirected to a
 * temporary folder for each test and restored in Dispose.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[Collection(PhoneStandIn.Collection)]
public class PhoneWindowTests : IDisposable
{
    private const string Imei = "354321001234561";
    private readonly PhoneStandIn phone = new PhoneStandIn();
    private readonly string archive = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Field initializers run before the constructor body, so this keeps the user's archive root
    /// before the constructor overrides it.
    /// </summary>
    private readonly string archiveRoot = AppSettings.GetString(1824490370);
    private readonly SmsMainForm window;

    public PhoneWindowTests()
    {
        AppSettings.SetString(1824490370, archive);
        // A known phone: Connect asks no first-time question.
        PhoneRegistry.Register("SIEMENS S65", Imei);
        window = new SmsMainForm();
        window.Show();
        Call("StartConnect");
        // StartConnect only starts the task. The loop keeps the message queue running until the
        // connection has finished.
        IAsyncResult task = MessageWindowTests.Field<IAsyncResult>(window, "currentTask");
        while (!task.IsCompleted)
            Application.DoEvents();
    }

    public void Dispose()
    {
        // Disconnect runs only if the session is still connected, because several tests disconnect
        // on their own.
        if (MessageWindowTests.Field<ModemSession>(window, "session").IsConnected)
            Call("Disconnect");
        window.Dispose();
        phone.Dispose();
        AppSettings.SetString(1824490370, archiveRoot);
        if (Directory.Exists(archive))
            Directory.Delete(archive, true);
    }

    private object Call(string name, params object[] arguments)
    {
        // Exceptions thrown inside the called method reach the test wrapped in
        // TargetInvocationException.
        return typeof(SmsMainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, arguments);
    }

    private void WaitForTask()
    {
        // The field is read again on every pass, because the window can replace currentTask with a
        // new task.
        while (!MessageWindowTests.Field<IAsyncResult>(window, "currentTask").IsCompleted)
            Application.DoEvents();
    }

    private ListView.ListViewItemCollection OpenFolder(int folderIndex)
    {
        // Waits for any running task before changing folderIndex, then forces a refresh and waits
        // again. The returned collection is live, so later deletes show up in it.
        WaitForTask();
        typeof(SmsMainForm).GetField("folderIndex", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, folderIndex);
        Call("StartRefreshForced");
        WaitForTask();
        return MessageWindowTests.Field<ListView>(window, "messageList").Items;
    }

    private static ListViewItem Find(ListView.ListViewItemCollection items, string text)
    {
        // Matches either the item's own text or the start of its third column. Returns null when
        // nothing matches.
        foreach (ListViewItem item in items)
            if (item.Text == text || item.SubItems[2].Text.StartsWith(text))
                return item;
        return null;
    }

    private string PhoneFile(string folder, string name)
    {
        return Path.Combine(phone.DataFolder, "files", "Data", "Sms Archive", folder, name);
    }

    [Fact]
    public void FoldersListMemoryMessagesAndArchiveFiles()
    {
        ListView.ListViewItemCollection items = OpenFolder(0);
        Assert.Equal(4, items.Count);
        // The two parts of a concatenated message appear as one list item whose SmsFile holds both
        // memory indices, 2 and 3.
        SmsFile joined = (SmsFile)Find(items, "This is the first part").Tag;
        Assert.Equal("This is the first part of a long message, and this is the second part.", joined.GetText());
        Assert.Equal(new int[] { 2, 3 }, joined.GetIndices());

        items = OpenFolder(1);
        Assert.Equal(2, items.Count);
        SmsFile file = (SmsFile)Find(items, "0002").Tag;
        // Archive items are loaded only on demand, so the file is loaded here before its text is
        // read.
        Assert.True((bool)Call("EnsureMessageLoaded", file));
        Assert.Equal("Archive part one, archive part two.", file.GetText());
    }

    [Fact]
    public void ConnectFromAnArchiveFolderOfAnOlderModelListsPhoneMemory()
    {
        Call("Disconnect");
        File.WriteAllText(Path.Combine(phone.DataFolder, "identity.json"), "{\"manufacturer\": \"SIEMENS\", \"model\": \"S45\", \"imei\": \"" + Imei + "\"}");
        FolderTree tree = MessageWindowTests.Field<FolderTree>(window, "folderTree");
        // An archive folder is selected before connecting. After Connect the window has still
        // switched to folder 0, which lists the four messages in phone memory.
        tree.SelectedNode = tree.Nodes[1].Nodes[0];
        Call("Connect");
        Assert.Equal(0, MessageWindowTests.Field<int>(window, "folderIndex"));
        Assert.Equal(4, MessageWindowTests.Field<ListView>(window, "messageList").Items.Count);
    }

    [Fact]
    public void ConnectClickedDuringATaskOrWithoutAPortLeavesTheButtonsUsable()
    {
        ToolBar toolBar = MessageWindowTests.Field<ToolBar>(window, "toolBar");
        ToolBarButton connect = MessageWindowTests.Field<ToolBarButton>(window, "connectButton");
        Call("StartRefreshForced");
        // Buttons[0] is clicked while the forced refresh is still running. Once that task
        // finishes, the connect button must be enabled again.
        Call("OnToolBarButtonClick", toolBar, new ToolBarButtonClickEventArgs(toolBar.Buttons[0]));
        WaitForTask();
        Assert.True(connect.Enabled);

        Call("Disconnect");
        // Deleting the port file takes the port away, so the next Connect fails and shows a modal
        // error.
        File.Delete(Path.Combine(phone.Folder, "COM" + phone.Port));
        Call("RefreshPorts");
        Timer closeError = new Timer();
        closeError.Interval = 200;
        // A Windows Forms timer ticks on the UI thread even inside the dialog's modal loop, so it
        // can close the error box that would otherwise block Connect.
        closeError.Tick += delegate
        {
            foreach (Form form in Application.OpenForms)
                if (form.Modal)
                {
                    form.Close();
                    break;
                }
        };
        closeError.Start();
        Call("Connect");
        closeError.Dispose();
        Assert.True(connect.Enabled);
        Assert.True(MessageWindowTests.Field<ComboBox>(window, "portComboBox").Enabled);
    }

    [Fact]
    public void DoubleClickOpensTheFileThatTheSelectionIsReading()
    {
        ListView list = MessageWindowTests.Field<ListView>(window, "messageList");
        ListView.ListViewItemCollection items = OpenFolder(1);
        // The list order is not fixed, so the item is picked by its text.
        ListViewItem item = items[0].Text == "0001" ? items[0] : items[1];
        item.Focused = true;
        item.Selected = true;
        Call("OnListItemActivate", list, EventArgs.Empty);
        // The message window must show the very SmsFile object that the list item holds, not a
        // second copy.
        Assert.Same(item.Tag, MessageWindowTests.Field<SmsFile>(AppResources.MessageWindow, "smsFile"));
        Assert.Equal(1, ((SmsFile)item.Tag).SegmentCount());
    }

    [Fact]
    public void DeleteRemovesMessagesFromThePhone()
    {
        ListView.ListViewItemCollection items = OpenFolder(0);
        MessageWindowTests.Field<ListView>(window, "messageList").SelectedItems.Clear();
        Find(items, "This is the first part").Selected = true;
        Call("DeleteMessages");
        // Deleting the joined item removes both of its memory indices from sms.json and leaves
        // index 1 in place.
        Assert.Equal(3, items.Count);
        string memory = File.ReadAllText(Path.Combine(phone.DataFolder, "sms.json"));
        Assert.DoesNotContain("\"index\": 2,", memory);
        Assert.DoesNotContain("\"index\": 3,", memory);
        Assert.Contains("\"index\": 1,", memory);

        items = OpenFolder(3);
        Find(items, "0001").Selected = true;
        Call("DeleteMessages");
        Assert.Empty(items);
        // Only the Sent copy is deleted; the Inbox file with the same number stays.
        Assert.False(File.Exists(PhoneFile("Sent", "0001.smo")));
        Assert.True(File.Exists(PhoneFile("Inbox", "0001.smi")));
    }

    [Fact]
    public void SynchronizeWritesEachFolderIntoThePhonesArchive()
    {
        Call("Synchronize");
        // The phone's archive folder lies under the redirected archive root, with one subfolder
        // for each phone folder.
        string folder = PhoneRegistry.GetEntry(Imei).Folder;
        Assert.StartsWith(archive, folder);
        Assert.Equal(6, Directory.GetFiles(Path.Combine(folder, "Inbox")).Length);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "Sent")).Length);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "Draft")).Length);
        SmsFile copy = new SmsFile("0002.smi");
        Assert.True(copy.Load(File.OpenRead(Path.Combine(folder, "Inbox", "0002.smi"))));
        Assert.Equal("Archive part one, archive part two.", copy.GetText());
    }

    [Fact]
    public void ExportWritesOneFilePerMessageOrPerConversation()
    {
        Directory.CreateDirectory(archive);
        ExportForm export = new ExportForm();
        ArrayList messages = window.GetAllMessages(export, 1);
        Assert.Equal(6, messages.Count);

        // With true, each of the six messages gets its own text file, named after its date and
        // time.
        export.Export(messages, 1, true, archive, false);
        Assert.Equal(6, Directory.GetFiles(archive, "*.txt").Length);
        Assert.Contains("Hello! Meet me at 18:00 near the metro.", File.ReadAllText(Path.Combine(archive, "03.11.24-10_15_00.txt")));

        // With false and format 5, the messages are grouped into one XML file per conversation
        // peer, three in all.
        export.Export(messages, 5, false, archive, false);
        Assert.Equal(3, Directory.GetFiles(archive, "Разговор с *.xml").Length);
        string conversation = File.ReadAllText(Path.Combine(archive, "Разговор с +79265554433.xml"));
        // Splitting on "<MESSAGE " gives one more piece than there are elements, so this counts
        // two messages with that peer.
        Assert.Equal(2, conversation.Split(new string[] { "<MESSAGE " }, StringSplitOptions.None).Length - 1);
    }
}
