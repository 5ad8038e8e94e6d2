/*
 * Connects to a phone over a chosen COM port through a ModemSession and reads its messages in two
 * ways: AT listings for the phone-memory folders and file reads for the archive folders. Each of
 * the six folder slots caches its messages in `folders`, and the message list and viewer are
 * filled from that cache. Long operations run as worker delegates started with BeginInvoke, and
 * `currentTask` holds the latest one; the Start methods start a new task only once that handle has
 * completed. The worker bodies touch controls from their own thread and pass only list updates
 * through Invoke. Window bounds and sort order are written to AppSettings on every move and on
 * closing.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class SmsMainForm : Form
{
    /// <summary>
    /// Each delegate wraps one long operation of the form; the Start methods run them through
    /// BeginInvoke, so the work leaves the UI thread.
    /// </summary>
    private WorkerAction connectWorker;
    private WorkerAction disconnectWorker;
    private WorkerAction syncWorker;
    private WorkerAction syncDialogWorker;
    private WorkerAction showSelectedWorker;
    private WorkerAction openMessageWorker;
    private ParameterizedWorkerAction refreshWorker;
    private WorkerAction deleteWorker;
    private Bitmap headerBitmap;
    private ModemSession session;
    /// <summary>
    /// Handle of the latest worker started from the Start methods; a new task starts only once it
    /// has completed, and the tree refuses a folder change while it runs.
    /// </summary>
    private IAsyncResult currentTask;
    /// <summary>
    /// Handle of the sync dialog's modal loop, started from Synchronize; while it is still running,
    /// a second Synchronize returns at once.
    /// </summary>
    private IAsyncResult syncDialogTask;
    /// <summary>
    /// Folder slot 0..5. Bit 0 is the tree parent's index (0 phone, 1 archive) and the higher bits
    /// are the node's position, so the third node under the archive parent gives 2&lt;&lt;1|1 = 5.
    /// </summary>
    private int folderIndex;
    /// <summary>
    /// Row of the message open in the message window; RefreshList sets it to -1, which stops
    /// previous/next navigation until an item is activated again.
    /// </summary>
    private int openedIndex;
    /// <summary>
    /// Archive directory the file session last entered, (folderIndex&gt;&gt;1)+1 and so 1..3; 0
    /// after an AT exchange, which EnsureMessageLoaded takes to mean the session is not in file
    /// mode.
    /// </summary>
    private int phoneDirectory;
    /// <summary>
    /// Set while SelectCurrentFolder changes the tree selection in code, so OnTreeBeforeSelect lets
    /// that change through without its checks or refresh.
    /// </summary>
    private bool suppressTreeSelect;
    private SmsFile selectedMessage;
    private TransformRegistry.TextTransform textTransform;
    /// <summary>
    /// One cached message list per folder slot, indexed by folderIndex; a null slot has not been
    /// read yet. Connect creates the array and Disconnect drops it.
    /// </summary>
    private ArrayList[] folders;
    /// <summary>
    /// Port numbers behind the combo box entries, in the same order, so SelectedIndex maps straight
    /// to a port.
    /// </summary>
    private int[] portNumbers;
    private bool decodeAddresses;
    /// <summary>
    /// Port taken from settings; start-up connection uses it first while it is free.
    /// </summary>
    private int portNumber;
    private bool reverseTranslit;
    private FolderTree folderTree;
    private MessageListView messageList;
    private ToolBarButtonSizer toolBar;
    private ComboBox portComboBox;
    private ImageButton refreshPortsButton;
    private ToolBarButton connectButton;
    private ToolBarButton syncButton;
    private ToolBarButton refreshButton;
    private ToolBarButton deleteButton;
    private ToolBarButton settingsButton;
    private ToolBarButton sortButton;
    private ToolBarButton translitButton;
    private ToolBarButton exportButton;
    private ToolBarButton archivesButton;
    private ToolBarButton fileModeButton;
    private ToolBarButton separator1;
    private ToolBarButton separator2;
    private ToolBarButton separator3;
    private MessageViewer messageViewer;
    private StatusPanel phoneStatus;
    private StatusPanel statusPanel;
    private IContainer components;

    /// <summary>
    /// Controls are created before LoadSettings, which sets the sort button and list, and the
    /// workers are assigned before the automatic connect at the end, which invokes connectWorker.
    /// </summary>
    public SmsMainForm()
    {
        InitializeComponent();
        SetIcon();
        session = new ModemSession();
        LoadSettings();
        // Called once by hand so headerBitmap exists before the first background paint and the
        // list gets its background.
        OnColorsChanged(null, null);
        AppSettings.AddSettingsChanged(new EventHandler(OnSettingsChanged));
        ThemeColors.AddColorsChanged(new EventHandler(OnColorsChanged));
        RefreshPorts();

        connectWorker = new WorkerAction(Connect);
        disconnectWorker = new WorkerAction(Disconnect);
        syncWorker = new WorkerAction(Synchronize);
        syncDialogWorker = new WorkerAction(ShowSyncDialog);
        showSelectedWorker = new WorkerAction(ShowSelectedMessage);
        openMessageWorker = new WorkerAction(OpenMessage);
        refreshWorker = new ParameterizedWorkerAction(RefreshList);
        deleteWorker = new WorkerAction(DeleteMessages);

        if (AppSettings.GetBool(703833444))
            StartConnect();
    }

    private void SetIcon()
    {
        base.Icon = AppResources.AppIcon;
    }

    private void LoadSettings()
    {
        // These are client sizes, matching SaveSettings, which stores the client area's screen
        // rectangle rather than the outer window.
        ClientSize = new Size(AppSettings.GetInt(1948405999), AppSettings.GetInt(-1178409546));
        if (AppSettings.GetInt(-399312924) == 2)
        {
            sortButton.ImageIndex = 6;
            messageList.SetSortOrder(2);
        }
        else
        {
            sortButton.ImageIndex = 5;
            messageList.SetSortOrder(1);
        }
        decodeAddresses = AppSettings.GetBool(-1589315514);
        portNumber = AppSettings.GetInt(1935735189);
        textTransform = TransformRegistry.GetTransformById(AppSettings.GetInt(-591090691));
        reverseTranslit = AppSettings.GetBool(-391118283);
        if (reverseTranslit)
            translitButton.Pushed = true;
        // Placed last: the move saves the window's settings, which must be loaded by then.
        Point origin = PointToScreen(new Point(0, 0));
        // PointToScreen gives the client origin for the form's current location; when that
        // location is the screen origin it is just the frame offset, so subtracting it puts the
        // client corner back where it was saved, e.g. stored 200,150 with offset 4,30 gives
        // Location 196,120.
        Location = new Point(AppSettings.GetInt(188362642) - origin.X, AppSettings.GetInt(656486626) - origin.Y);
    }

    private void SaveSettings()
    {
        // Only bounds, sort order and the transliteration toggle are written here; OnMove calls
        // this on every move.
        Rectangle bounds = RectangleToScreen(ClientRectangle);
        AppSettings.SetInt(188362642, bounds.Left);
        AppSettings.SetInt(656486626, bounds.Top);
        AppSettings.SetInt(1948405999, bounds.Width);
        AppSettings.SetInt(-1178409546, bounds.Height);
        AppSettings.SetInt(-399312924, messageList.GetSortOrder());
        AppSettings.SetBool(-391118283, reverseTranslit);
    }

    private void OnSettingsChanged(object sender, EventArgs e)
    {
        // A missing transform counts as id 0, so a transform from settings is loaded when none is
        // set.
        int currentId = textTransform == null ? 0 : textTransform.GetId();
        int newId = AppSettings.GetInt(-591090691);
        if (currentId != newId)
            textTransform = TransformRegistry.GetTransformById(newId);

        toolBar.ShowToolTips = AppSettings.GetBool(-1495527325);

        bool oldDecode = decodeAddresses;
        decodeAddresses = AppSettings.GetBool(-1589315514);
        // The list and session are touched only when connected and idle, because a running worker
        // may be using both.
        if (session.IsConnected && (currentTask == null || currentTask.IsCompleted))
        {
            bool rebuild = false;
            // Changed address decoding matters only for phone folders (bit 0 clear), since archive
            // rows show file names instead of addresses.
            if (oldDecode != decodeAddresses && (folderIndex & 1) == 0)
                rebuild = true;
            if (currentId != newId && reverseTranslit)
                rebuild = true;
            if (rebuild)
                RebuildList();
            ShowSelectedMessage();
        }

        // The left operand is read before the assignment, so this compares the old port with the
        // new one and stores the new one; the ports are listed again only on a change, which also
        // re-selects the combo entry for the new port.
        if (portNumber != (portNumber = AppSettings.GetInt(1935735189)))
            RefreshPorts();
    }

    private void OnColorsChanged(object sender, EventArgs e)
    {
        BackColor = ThemeColors.LightestTone;
        headerBitmap = ThemeColors.ApplyPaletteTheme(AppResources.GetBitmap("PhoneHeader"));
        // The background follows the current folder kind: 0 for phone, 1 for archive.
        SetListBackground(folderIndex & 1);
        messageList.RefreshView(0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        folderTree = new FolderTree();
        messageList = new MessageListView();
        toolBar = new ToolBarButtonSizer();
        connectButton = new ToolBarButton();
        syncButton = new ToolBarButton();
        refreshButton = new ToolBarButton();
        deleteButton = new ToolBarButton();
        settingsButton = new ToolBarButton();
        sortButton = new ToolBarButton();
        translitButton = new ToolBarButton();
        exportButton = new ToolBarButton();
        archivesButton = new ToolBarButton();
        fileModeButton = new ToolBarButton();
        separator1 = new ToolBarButton();
        separator2 = new ToolBarButton();
        separator3 = new ToolBarButton();
        portComboBox = new ComboBox();
        refreshPortsButton = new ImageButton();
        messageViewer = new MessageViewer();
        statusPanel = new StatusPanel();
        phoneStatus = new StatusPanel();
        SuspendLayout();

        folderTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        folderTree.Location = new Point(5, 40);
        folderTree.Size = new Size(155, 330);
        folderTree.TabIndex = 0;
        folderTree.BeforeSelect += new TreeViewCancelEventHandler(OnTreeBeforeSelect);

        messageList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        messageList.HideSelection = false;
        messageList.Location = new Point(165, 40);
        messageList.Size = new Size(430, 200);
        messageList.TabIndex = 1;
        messageList.ItemActivate += new EventHandler(OnListItemActivate);
        messageList.SelectedIndexChanged += new EventHandler(OnListSelectedIndexChanged);
        messageList.KeyDown += new KeyEventHandler(OnListKeyDown);

        toolBar.Appearance = ToolBarAppearance.Flat;
        toolBar.AutoSize = false;
        toolBar.ButtonSize = new Size(37, 38);
        toolBar.ShowToolTips = AppSettings.GetBool(-1495527325);
        toolBar.Divider = false;
        toolBar.ImageList = AppResources.GetToolBarImages();
        toolBar.Location = new Point(0, 0);
        toolBar.Size = new Size(500, 38);
        toolBar.TabIndex = 5;
        toolBar.Buttons.AddRange(new ToolBarButton[]
        {
            connectButton,
            syncButton,
            separator1,
            refreshButton,
            deleteButton,
            separator2,
            settingsButton,
            sortButton,
            translitButton,
            separator3,
            exportButton,
            archivesButton,
            fileModeButton
        });
        toolBar.ButtonClick += new ToolBarButtonClickEventHandler(OnToolBarButtonClick);

        connectButton.ImageIndex = 0;
        connectButton.ToolTipText = "Подключиться";
        syncButton.ImageIndex = 1;
        syncButton.ToolTipText = "Синхронизация";
        refreshButton.ImageIndex = 2;
        refreshButton.ToolTipText = "Обновить";
        deleteButton.ImageIndex = 3;
        deleteButton.ToolTipText = "Удалить";
        settingsButton.ImageIndex = 4;
        settingsButton.ToolTipText = "Настройки";
        sortButton.ToolTipText = "Сортировка";
        translitButton.ImageIndex = 7;
        translitButton.Style = ToolBarButtonStyle.ToggleButton;
        translitButton.ToolTipText = "Обратная транслитерация";
        exportButton.ImageIndex = 8;
        exportButton.ToolTipText = "Экспорт";
        archivesButton.ImageIndex = 9;
        archivesButton.ToolTipText = "Локальные архивы";
        fileModeButton.ImageIndex = 10;
        fileModeButton.ToolTipText = "Режим работы с файлами";
        separator1.Style = ToolBarButtonStyle.Separator;
        separator2.Style = ToolBarButtonStyle.Separator;
        separator3.Style = ToolBarButtonStyle.Separator;

        portComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        portComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        portComboBox.Location = new Point(475, 10);
        portComboBox.Size = new Size(120, 21);
        portComboBox.TabIndex = 7;

        refreshPortsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        refreshPortsButton.Location = new Point(445, 10);
        refreshPortsButton.Size = new Size(25, 21);
        refreshPortsButton.TabIndex = 6;
        refreshPortsButton.Text = "•";
        refreshPortsButton.Click += new EventHandler(OnRefreshPortsClick);

        messageViewer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        messageViewer.Location = new Point(165, 245);
        messageViewer.Size = new Size(430, 125);
        messageViewer.TabIndex = 3;

        phoneStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        phoneStatus.SetImageIndex(-1);
        phoneStatus.SetImageList(AppResources.GetStatusImages());
        phoneStatus.Location = new Point(5, 375);
        phoneStatus.Size = new Size(155, 20);

        statusPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        statusPanel.SetImageIndex(-1);
        statusPanel.SetImageList(AppResources.GetStatusImages());
        statusPanel.Location = new Point(165, 375);
        statusPanel.Size = new Size(430, 20);

        KeyPreview = true;
        AutoScale = false;
        ClientSize = new Size(600, 400);
        Controls.Add(portComboBox);
        Controls.Add(refreshPortsButton);
        Controls.Add(toolBar);
        Controls.Add(folderTree);
        Controls.Add(messageList);
        Controls.Add(messageViewer);
        Controls.Add(statusPanel);
        Controls.Add(phoneStatus);
        Font = AppResources.DefaultFont;
        StartPosition = FormStartPosition.Manual;
        Text = "13.norrador: MoonWalker 0.4";
        ResumeLayout(false);
    }

    /// <summary>
    /// This is the only Start method that also accepts a null task, because nothing has run before
    /// the first connection.
    /// </summary>
    private void StartConnect()
    {
        if (currentTask == null || currentTask.IsCompleted)
            currentTask = connectWorker.BeginInvoke(null, null);
    }

    /// <summary>
    /// Runs on a worker thread. The toolbar disables connectButton before starting a connection, so
    /// finding it enabled means the automatic connect from the constructor.
    /// </summary>
    private void Connect()
    {
        ModemSession.ModemEventKind result;
        statusPanel.SetImageIndex(11);
        statusPanel.Text = "Подключение ...";
        refreshPortsButton.Enabled = false;
        portComboBox.Enabled = false;

        if (connectButton.Enabled)
        {
            connectButton.Enabled = false;
            // On automatic connect, the saved port is used while its status is 0, the value
            // RefreshPorts lists as free; otherwise the combo choice is used, and with nothing
            // selected the attempt becomes PortUnavailable without touching the session.
            if (FrameCodec.GetPortStatus(portNumber) != 0)
                result = portComboBox.SelectedIndex == -1 ? ModemSession.ModemEventKind.PortUnavailable : session.Connect(portNumbers[portComboBox.SelectedIndex]);
            else
                result = session.Connect(portNumber);
        }
        else
        {
            result = portComboBox.SelectedIndex == -1 ? ModemSession.ModemEventKind.PortUnavailable : session.Connect(portNumbers[portComboBox.SelectedIndex]);
        }

        // On failure the controls are re-enabled and the status cleared, so the user can pick
        // another port and try again.
        if (result != ModemSession.ModemEventKind.Connected)
        {
            string error;
            switch (result)
            {
                case ModemSession.ModemEventKind.NoResponse:
                    error = "Устройство не отвечает";
                    break;
                case ModemSession.ModemEventKind.PortUnavailable:
                    error = "Невозможно открыть выбранный порт";
                    break;
                case ModemSession.ModemEventKind.WrongDevice:
                    error = "Неверное устройство";
                    break;
                default:
                    error = "Невозможно установить соединение";
                    break;
            }
            MessageBox.Show(this, error, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);
            connectButton.Enabled = true;
            refreshPortsButton.Enabled = true;
            portComboBox.Enabled = true;
            statusPanel.Reset();
            return;
        }

        connectButton.Enabled = true;
        StringBuilder phoneName = new StringBuilder();
        phoneName.Append(session.Manufacturer);
        phoneName.Append(" ");
        phoneName.Append(session.Model);
        // The phone status icon follows session.Result: 12, 14 and 15 for the three named results,
        // 13 for any other.
        switch (session.Result)
        {
            case ModemSession.OperationResult.Success:
                phoneStatus.SetImageIndex(12);
                break;
            case ModemSession.OperationResult.Timeout:
                phoneStatus.SetImageIndex(14);
                break;
            case ModemSession.OperationResult.Cancelled:
                phoneStatus.SetImageIndex(15);
                break;
            default:
                phoneStatus.SetImageIndex(13);
                break;
        }
        phoneStatus.Text = phoneName.ToString();
        // A fresh array of six empty slots, so every folder is read again for this phone.
        folders = new ArrayList[6];

        if (AppSettings.GetBool(-1227230443))
        {
            // Sets the phone clock to local time in the AT+CCLK form yy/MM/dd,HH:mm:ss; the
            // backslashes make the slashes literal, since an unescaped "/" in a .NET date format
            // becomes the culture's date separator.
            AppResources.GetAtSender().SendCommand("AT+CCLK=\"" + DateTime.Now.ToString("yy\\/MM\\/dd,HH:mm:ss") + "\"");
            Thread.Sleep(250);
        }
        // Selects the preferred message storage before any listing is read.
        AppResources.GetAtSender().SendCommand("AT+CPMS=MT");

        bool synchronize;
        // A phone seen before follows the saved sync setting; a new one is registered first, then
        // the user is asked whether to make archive copies.
        if (PhoneRegistry.Contains(session.Identity))
        {
            synchronize = AppSettings.GetBool(1056589954);
        }
        else
        {
            PhoneRegistry.Register(session.Manufacturer + " " + session.Model, session.Identity);
            synchronize = MessageBox.Show(this, "Телефон подключен первый раз.\nСоздать архивные копии сообщений?", "Синхронизация", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        if (synchronize)
            Synchronize();
        else if (AppSettings.GetBool(1092482997))
            LoadAllFolders(null, 17);

        // Runs on this worker thread, and so does the RefreshList it calls.
        SelectCurrentFolder();
        statusPanel.Reset();
    }

    private void StartDisconnect()
    {
        if (currentTask.IsCompleted)
            currentTask = disconnectWorker.BeginInvoke(null, null);
    }

    /// <summary>
    /// Only the item clearing goes through Invoke; the other controls are set directly from the
    /// worker thread.
    /// </summary>
    private void Disconnect()
    {
        folders = null;
        folderTree.ClearCounts();
        messageList.Invoke(new MethodInvoker(messageList.Items.Clear));
        messageViewer.Clear();
        statusPanel.SetImageIndex(11);
        statusPanel.Text = "Отключение ...";
        session.CloseSession();
        connectButton.Enabled = true;
        phoneStatus.Reset();
        statusPanel.Reset();
        refreshPortsButton.Enabled = true;
        portComboBox.Enabled = true;
    }

    private void StartSync()
    {
        if (currentTask.IsCompleted)
            currentTask = syncWorker.BeginInvoke(null, null);
    }

    /// <summary>
    /// Called by the sync worker or directly from Connect on the connect worker.
    /// </summary>
    private void Synchronize()
    {
        if (syncDialogTask != null && !syncDialogTask.IsCompleted)
            return;

        SyncProgressDialog dialog = AppResources.GetSyncDialog();
        // Flag 1 reads phone folders, 16 adds archive folders unless the setting turns them off,
        // and 256 keeps lists already cached.
        int flags = 1;
        if (!AppSettings.GetBool(-1217274118))
            flags |= 16;
        if (AppSettings.GetBool(1509791366))
            flags |= 256;

        // The dialog's modal loop runs on its own worker, so this thread stays free to feed it
        // progress.
        syncDialogTask = syncDialogWorker.BeginInvoke(null, null);
        PhoneRegistry.PhoneEntry entry = PhoneRegistry.GetEntry(session.Identity);
        int total = 0;
        if (!LoadAllFolders(dialog, flags))
        {
            dialog.Abort();
            return;
        }
        // The total counts messages in all six slots, whichever kinds were read.
        for (int i = 0; i < 6; i++)
        {
            if (folders[i] != null)
                total += folders[i].Count;
        }
        dialog.Write(1, total);
        dialog.Save(folders, entry);
    }

    private void ShowSyncDialog()
    {
        AppResources.GetSyncDialog().ShowDialog(this);
    }

    private void StartOpenMessage()
    {
        if (currentTask.IsCompleted)
            currentTask = openMessageWorker.BeginInvoke(null, null);
    }

    /// <summary>
    /// Reads the Tag of row openedIndex, and the row must exist; an archive message is read from
    /// the phone first, and the window is left as it is if that fails.
    /// </summary>
    private void OpenMessage()
    {
        selectedMessage = (SmsFile)messageList.Items[openedIndex].Tag;
        if (EnsureMessageLoaded(selectedMessage))
            AppResources.MessageWindow.LoadSmsFile(selectedMessage);
    }

    private void StartShowSelected()
    {
        if (currentTask.IsCompleted)
            currentTask = showSelectedWorker.BeginInvoke(null, null);
    }

    /// <summary>
    /// The first selected row wins, otherwise the focused row; an empty list or a failed load
    /// clears the viewer.
    /// </summary>
    private void ShowSelectedMessage()
    {
        if (messageList.Items.Count > 0)
        {
            if (messageList.SelectedItems.Count > 0)
                selectedMessage = (SmsFile)messageList.SelectedItems[0].Tag;
            else
                selectedMessage = (SmsFile)messageList.FocusedItem.Tag;

            if (EnsureMessageLoaded(selectedMessage))
            {
                messageViewer.ShowMessage(selectedMessage);
                return;
            }
        }
        messageViewer.Clear();
    }

    private void StartRefreshForced()
    {
        if (currentTask.IsCompleted)
            currentTask = refreshWorker.BeginInvoke(true, null, null);
    }

    private void StartRefresh()
    {
        if (currentTask.IsCompleted)
            currentTask = refreshWorker.BeginInvoke(false, null, null);
    }

    /// <summary>
    /// state is a bool: true re-reads the folder from the phone, false re-reads it only when its
    /// slot has never been filled.
    /// </summary>
    private void RefreshList(object state)
    {
        openedIndex = -1;
        messageList.Invoke(new MethodInvoker(messageList.Items.Clear));
        messageViewer.Clear();
        if ((bool)state || folders[folderIndex] == null)
        {
            statusPanel.SetStatus(11, "");
            if ((folderIndex & 1) != 0)
            {
                LoadArchiveFolder();
            }
            else
            {
                // An AT listing takes the session out of file mode, so the recorded directory is
                // dropped and later file reads enter it again.
                phoneDirectory = 0;
                ReadPhoneMessages();
            }
            statusPanel.Reset();
        }
        // Cleared, filled and scrolled on the list's own thread, and focused after the update:
        // under Mono a list is drawn while a worker's items change, a worker's scrolling hangs,
        // and the focused item is not found among items added since BeginUpdate.
        messageList.Invoke(new MethodInvoker(delegate
        {
            messageList.BeginUpdate();
            if ((folderIndex & 1) != 0)
                FillArchiveList();
            else
                FillPhoneList();
            messageList.RefreshView(0);
            messageList.EndUpdate();
            FocusLastItem();
        }));
    }

    /// <summary>
    /// The AT listing is chosen by folder position: 1 for the first folder, 3 for the second, 2 for
    /// any other. The first folder also gets a second listing with 0, appended to the same result.
    /// </summary>
    private bool ReadPhoneMessages()
    {
        ArrayList result = new ArrayList(120);
        // True for every folder but slot 0, so the loop runs once; for slot 0 it runs twice.
        bool unreadDone = folderIndex != 0;
        session.State = ModemSession.ConnectionState.Rs232;
        bool ok;
        switch (folderIndex >> 1)
        {
            case 0:
                ok = AppResources.GetAtSender().Execute("AT^SMGL=1", 500) == AtCommandSender.Response.Ok;
                break;
            case 1:
                ok = AppResources.GetAtSender().Execute("AT^SMGL=3", 300) == AtCommandSender.Response.Ok;
                break;
            default:
                ok = AppResources.GetAtSender().Execute("AT^SMGL=2", 300) == AtCommandSender.Response.Ok;
                break;
        }
        while (true)
        {
            ArrayList listing = ReadMessageListing();
            for (int i = 0; i < listing.Count; i++)
                result.Add(listing[i]);
            if (unreadDone)
                break;
            // ok combines both listings, so the method fails if either one fails, yet the merged
            // list is stored in any case.
            ok &= AppResources.GetAtSender().Execute("AT^SMGL=0", 300) == AtCommandSender.Response.Ok;
            unreadDone = true;
        }
        folders[folderIndex] = result;
        UpdateFolderCount();
        return ok;
    }

    /// <summary>
    /// Switches the session to file mode, enters the folder's directory and keeps only .smi and
    /// .smo entries, matched case-insensitively through ToLower. On failure an empty list is stored
    /// and false returned.
    /// </summary>
    private bool LoadArchiveFolder()
    {
        ArrayList result = new ArrayList();
        session.State = ModemSession.ConnectionState.Obex;
        bool ok = ChangeToPhoneFolder() && session.TryReadListing();
        if (ok)
        {
            MessageListReader.MessageCollection entries = session.Messages;
            for (int i = 0; i < entries.SecondaryCount; i++)
            {
                MessageListReader.MessageComparer entry = entries.GetSecondaryAt(i);
                string name = entry.Name.ToLower();
                if (name.EndsWith(".smi") || name.EndsWith(".smo"))
                    result.Add(new SmsFile(entry));
            }
        }
        folders[folderIndex] = result;
        UpdateFolderCount();
        return ok;
    }

    /// <summary>
    /// Runs on the delete worker. Tags are collected first, then each message is deleted according
    /// to its kind and removed from the cache only after its deletion was issued.
    /// </summary>
    private void DeleteMessages()
    {
        statusPanel.SetStatus(11, "Удаление ...");
        ArrayList selected = new ArrayList();
        for (int i = 0; i < messageList.SelectedItems.Count; i++)
            selected.Add(messageList.SelectedItems[i].Tag);

        for (int i = 0; i < selected.Count; i++)
        {
            SmsFile message = (SmsFile)selected[i];
            if (message.GetMessageType() == SmsFile.MessageType.Memory)
            {
                session.State = ModemSession.ConnectionState.Rs232;
                phoneDirectory = 0;
                // A joined multi-part message holds one memory index per part, so each part gets
                // its own AT+CMGD.
                int[] indices = message.GetIndices();
                for (int j = 0; j < indices.Length; j++)
                    AppResources.GetAtSender().Execute("AT+CMGD=" + indices[j], 300);
            }
            else
            {
                session.State = ModemSession.ConnectionState.Obex;
                // The directory is entered only when the session is not already in this folder's
                // one.
                if (phoneDirectory != (folderIndex >> 1) + 1)
                    ChangeToPhoneFolder();
                // A failed file deletion leaves the message in the cache, so it stays in the list.
                if (!session.DeleteFile(message.GetEntry().Name))
                    continue;
            }
            folders[folderIndex].Remove(message);
        }

        UpdateFolderCount();
        // With the slot now filled, RefreshList(false) refills the list from the cache instead of
        // reading the phone again.
        RefreshList(false);
        statusPanel.Reset();
    }

    /// <summary>
    /// Must run on the list's thread; RefreshList and RebuildList call it inside BeginUpdate.
    /// </summary>
    private void FillPhoneList()
    {
        ArrayList list = folders[folderIndex];
        int count = list.Count;
        for (int i = 0; i < count; i++)
        {
            SmsFile message = (SmsFile)list[i];
            string address = decodeAddresses
                ? TextCodec.FormatNumber(message.GetSegment(0).Address)
                : message.GetSegment(0).Address;
            ListViewItem item = new ListViewItem(address);
            // Status 0 and 1 rows show the last segment's timestamp; any status above 1 shows an
            // empty date.
            string date = message.GetStatus() > 1
                ? string.Empty
                : message.GetSegment(-1).Timestamp.ToString(MessageExporter.XmlTimeFormat);
            item.SubItems.Add(date);
            message.SetTransform(reverseTranslit ? textTransform : null);
            item.SubItems.Add(message.GetPreview());
            // Icon 7 for status 0 or 3 and 8 for 1 or 2; a message missing parts moves two icons
            // on, e.g. 2 of 3 parts with status 1 gives 10.
            switch (message.GetStatus())
            {
                case 0:
                case 3:
                    item.ImageIndex = 7;
                    break;
                case 1:
                case 2:
                    item.ImageIndex = 8;
                    break;
            }
            if (message.SegmentCount() < message.PartCount())
                item.ImageIndex = item.ImageIndex + 2;
            item.Tag = message;
            messageList.Items.Add(item);
        }
    }

    /// <summary>
    /// Rows show the file name without its four-character extension, the modification time and the
    /// size.
    /// </summary>
    private void FillArchiveList()
    {
        ArrayList list = folders[folderIndex];
        int count = list.Count;
        for (int i = 0; i < count; i++)
        {
            SmsFile message = (SmsFile)list[i];
            MessageListReader.MessageComparer entry = message.GetEntry();
            ListViewItem item = new ListViewItem(entry.Name.Substring(0, entry.Name.Length - 4));
            item.SubItems.Add(entry.ModificationTime.ToString(MessageExporter.XmlTimeFormat));
            message.SetTransform(reverseTranslit ? textTransform : null);
            item.SubItems.Add(RussianUnitFormatter.FormatSize(entry.Size));
            // Names ending in "i" (.smi) get icon 7, the others 8; odd rows get a faint dark tint
            // with alpha 10.
            item.ImageIndex = entry.Name.EndsWith("i") ? 7 : 8;
            item.BackColor = (i & 1) == 0 ? Color.Transparent : Color.FromArgb(10, 0, 0, 0);
            item.Tag = message;
            messageList.Items.Add(item);
        }
    }

    /// <summary>
    /// The conditions are tested in order, so the confirmation only appears when a deletion could
    /// start, and its default button is the second one, which answers no.
    /// </summary>
    private void DeleteSelected()
    {
        if (session.IsConnected
            && messageList.SelectedItems.Count > 0
            && currentTask.IsCompleted
            && MessageBox.Show("Сообщения удаляются безвозвратно. Продолжить?", string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            currentTask = deleteWorker.BeginInvoke(null, null);
        }
    }

    /// <summary>
    /// Probes COM1 to COM9. The custom format copies "COM", ": " and the space and fills the 0
    /// placeholder with the digit, so port 3 gives "COM3: ".
    /// </summary>
    private void RefreshPorts()
    {
        portComboBox.BeginUpdate();
        portComboBox.Items.Clear();
        ArrayList ports = new ArrayList(9);
        for (int port = 1; port < 10; port++)
        {
            string text = port.ToString("COM0: ");
            int status = FrameCodec.GetPortStatus(port);
            // Only statuses 0, 5, 21 and 31 get an entry with a label; any other port is left out
            // of the box and of portNumbers.
            if (status == 0)
                text += "свободен";
            else if (status == 5)
                text += "занят";
            else if (status == 21 || status == 31)
                text += "не готов";
            else
                continue;
            ports.Add(port);
            portComboBox.Items.Add(text);
        }
        if (ports.Count > 0)
        {
            // The saved port is selected if it was listed, otherwise the last listed port.
            int index = ports.IndexOf(AppSettings.GetInt(1935735189));
            if (index == -1)
                portComboBox.SelectedIndex = ports.Count - 1;
            else
                portComboBox.SelectedIndex = index;
        }
        portComboBox.EndUpdate();
        portNumbers = (int[])ports.ToArray(typeof(int));
    }

    private void FocusLastItem()
    {
        int index = messageList.Items.Count;
        // The post-decrement tests the count and then yields the last row, e.g. 5 items focus row
        // 4.
        if (index-- > 0)
        {
            messageList.Items[index].Focused = true;
            messageList.FocusedItem.Selected = true;
            messageList.EnsureVisible(index);
            ShowSelectedMessage();
        }
    }

    /// <summary>
    /// Moves the selection from an archive node to the same folder under the phone parent when the
    /// phone's size class is below Series55, then fills the list from the cache or the phone.
    /// </summary>
    private void SelectCurrentFolder()
    {
        suppressTreeSelect = true;
        if (session.SizeClass < ModemSession.MessageSizeClass.Series55 && folderTree.SelectedNode.Parent.Index > 0)
        {
            // The tree's own handler is held off here, so the index leaves the archive itself.
            folderTree.SelectedNode = folderTree.Nodes[0].Nodes[folderIndex >> 1];
            folderIndex &= ~1;
            SetListBackground(0);
        }
        suppressTreeSelect = false;
        RefreshList(false);
    }

    /// <summary>
    /// Goes to the root first and then opens the relative path, e.g. the second folder on a
    /// Series55 phone gives Sms\Sent. phoneDirectory is recorded before either step, so it is set
    /// even when they fail.
    /// </summary>
    private bool ChangeToPhoneFolder()
    {
        string path = session.SizeClass == ModemSession.MessageSizeClass.Series55
            ? "Sms\\"
            : "Data\\Sms Archive\\";
        phoneDirectory = (folderIndex >> 1) + 1;
        switch (phoneDirectory)
        {
            case 1:
                path += "Inbox";
                break;
            case 2:
                path += "Sent";
                break;
            case 3:
                path += "Draft";
                break;
        }
        if (!session.ChangeToRoot())
            return false;
        if (!session.OpenFolder(path))
            return false;
        return true;
    }

    private void SetListBackground(int archive)
    {
        Bitmap background;
        if (archive == 1)
            background = AppResources.GetBitmap("ArchiveListBackground");
        else
            background = AppResources.GetBitmap("PhoneListBackground");
        background = ThemeColors.ApplyPaletteTheme(background);
        messageList.SetBackground(background);
    }

    /// <summary>
    /// A message that already has segments is used as it is. Otherwise only archive messages can be
    /// loaded, and only while connected, by reading the file into memory; an empty read returns
    /// false.
    /// </summary>
    private bool EnsureMessageLoaded(SmsFile message)
    {
        if (message.SegmentCount() > 0)
            return true;
        if (!session.IsConnected)
            return false;
        if (message.GetMessageType() != SmsFile.MessageType.Archive)
            return false;

        // A recorded directory of 0 means the session left file mode, so the mode is switched back
        // and the status progress is ended after the read.
        bool firstAccess = phoneDirectory == 0;
        if (firstAccess)
            session.State = ModemSession.ConnectionState.Obex;
        if (phoneDirectory != (folderIndex >> 1) + 1)
            ChangeToPhoneFolder();

        MemoryStream stream = new MemoryStream();
        session.ReadFile(message.GetEntry().Name, stream);
        if (firstAccess)
            statusPanel.EndProgress();
        if (stream.Length <= 0L)
            return false;
        return message.Load(stream);
    }

    /// <summary>
    /// Parses the lines read after an AT listing: each header line is followed by a hex PDU line.
    /// Multi-part messages are then joined into one SmsFile each.
    /// </summary>
    private ArrayList ReadMessageListing()
    {
        ArrayList messages = new ArrayList();
        SortedList parts = new SortedList();
        string[] lines = AppResources.GetAtSender().ReadLines();

        for (int i = 1; i + 2 < lines.Length; i++)
        {
            // "^SMGL: " is seven characters and needs a number after it; 13 characters is the
            // shortest line accepted.
            if (lines[i].Length < 13 || !lines[i].StartsWith("^SMGL: "))
                continue;

            int comma = lines[i].IndexOf(",", 6);
            int index;
            int status;
            if (comma == -1)
            {
                // The substring starts at the space after the colon, which NumberStyles.Integer
                // accepts as leading white space.
                index = int.Parse(lines[i].Substring(6), NumberStyles.Integer);
                status = int.Parse(lines[i].Substring(6), NumberStyles.Integer);
            }
            else
            {
                index = int.Parse(lines[i].Substring(6, comma - 6), NumberStyles.Integer);
                // The status is the single character after the first comma.
                status = int.Parse(lines[i].Substring(comma + 1, 1), NumberStyles.Integer);
            }

            int lastComma = lines[i].LastIndexOf(",");
            // The last field of the header is the PDU length, not counting the leading prefix.
            int length = int.Parse(lines[i].Substring(lastComma + 1), NumberStyles.Integer);
            i++;
            if (lines[i].Length < 2)
                continue;
            // The first two characters of the PDU line give the prefix octet count, plus one for
            // that count itself; doubling gives hex characters, e.g. length 24 and prefix 07 need
            // (24+7+1)*2 = 64, and shorter lines are skipped.
            length += int.Parse(lines[i].Substring(0, 2)) + 1;
            length *= 2;
            if (length > lines[i].Length)
                continue;

            SmsPdu pdu = new SmsPdu(PduCodec.HexStringToStream(lines[i]));
            messages.Add(new SmsFile(pdu, index, status));
        }

        // Later entries with the same concatenation reference are pulled into the first one found,
        // one per part number, up to the stated total. RemoveAt with j-- keeps the scan from
        // skipping an entry. Parts 2,1,3 found in that order become [1,2,3] through the
        // SortedList, and the joined message takes part 1's status.
        for (int i = 0; i < messages.Count; i++)
        {
            SmsFile message = (SmsFile)messages[i];
            int total = message.PartCount();
            if (total <= 1)
                continue;

            parts.Clear();
            parts.Add(message.GetSegment(0).PartNumber, message);
            int reference = message.GetSegment(0).ConcatReference;
            for (int j = i + 1; parts.Count < total && j < messages.Count; j++)
            {
                SmsFile other = (SmsFile)messages[j];
                if (other.GetSegment(0).ConcatReference != reference)
                    continue;
                if (parts.ContainsKey(other.GetSegment(0).PartNumber))
                    continue;
                parts.Add(other.GetSegment(0).PartNumber, other);
                messages.RemoveAt(j--);
            }

            SmsFile[] sorted = new SmsFile[parts.Count];
            parts.Values.CopyTo(sorted, 0);
            messages[i] = new SmsFile(sorted, sorted[0].GetStatus());
        }
        return messages;
    }

    /// <summary>
    /// Reads folders of both kinds by flags: 1 phone, 16 archives (skipped below Series55), 256
    /// keeps non-empty cached lists. The kind of the current folder goes first, then the other. A
    /// true Step from the sink stops with false. folderIndex is borrowed as the slot for the
    /// reading helpers and restored at the end.
    /// </summary>
    private bool LoadAllFolders(IDataSink sink, int flags)
    {
        int savedFolder = folderIndex;
        bool phoneDone = (flags & 1) == 0;
        bool archivesDone = (flags & 16) == 0 || session.SizeClass < ModemSession.MessageSizeClass.Series55;
        bool reload = (flags & 256) == 0;
        bool result = false;

        // The sink is told 3 or 6 folders, by whether archives will be read.
        if (sink != null)
            sink.Write(0, archivesDone ? 3 : 6);
        statusPanel.SetStatus(11, "");

        bool archives = (folderIndex & 1) > 0;
        bool stopped = false;
        while (!stopped)
        {
            // Steps by two, so one kind's three slots are visited, e.g. 1, 3, 5 for archives.
            for (folderIndex = archives ? 1 : 0; folderIndex < 6; folderIndex += 2)
            {
                if (sink != null && sink.Step())
                {
                    result = false;
                    stopped = true;
                    break;
                }

                ArrayList list = folders[folderIndex];
                if (reload || list == null || list.Count == 0)
                {
                    bool loaded = archives ? LoadArchiveFolder() : ReadPhoneMessages();
                    if (!loaded)
                    {
                        stopped = true;
                        break;
                    }
                }

                // Archive listings hold only file names, so each message file is read here as
                // well.
                if (archives)
                {
                    for (int i = 0; i < folders[folderIndex].Count; i++)
                    {
                        if (sink != null && sink.Step())
                        {
                            result = false;
                            stopped = true;
                            break;
                        }
                        if (!EnsureMessageLoaded((SmsFile)folders[folderIndex][i]))
                        {
                            stopped = true;
                            break;
                        }
                    }
                    if (stopped)
                        break;
                }

                if (sink != null)
                    sink.Step();
            }
            if (stopped)
                break;

            result = true;
            if (archives)
                archivesDone = true;
            else
                phoneDone = true;
            if (phoneDone && archivesDone)
                break;
            archives = !archives;
        }

        statusPanel.EndProgress();
        folderIndex = savedFolder;
        return result;
    }

    /// <summary>
    /// Keeps the focused row, the selected row and the scroll position across a refill from the
    /// cache, which gives the same rows in the same order. Must run on the list's thread.
    /// </summary>
    private void RebuildList()
    {
        int focusedIndex = -1;
        int selectedIndex = -1;
        int visibleIndex = -1;

        if (messageList.FocusedItem != null)
            focusedIndex = messageList.FocusedItem.Index;
        if (messageList.SelectedItems.Count > 0)
            selectedIndex = messageList.SelectedIndices[0];

        // Scans upward every 2 pixels at x 0 for the lowest row hit; if it sticks out below the
        // client area the row above is used, so EnsureVisible brings back the same rows.
        for (int y = Height - 1; y >= 0; y -= 2)
        {
            ListViewItem item = messageList.GetItemAt(0, y);
            if (item == null)
                continue;
            visibleIndex = item.Index;
            if (messageList.GetItemRect(visibleIndex).Bottom > messageList.ClientRectangle.Bottom && visibleIndex > 0)
                visibleIndex--;
            break;
        }

        messageList.BeginUpdate();
        messageList.Items.Clear();
        if ((folderIndex & 1) != 0)
            FillArchiveList();
        else
            FillPhoneList();
        if (focusedIndex != -1)
            messageList.Items[focusedIndex].Focused = true;
        if (selectedIndex != -1)
            messageList.Items[selectedIndex].Selected = true;
        if (visibleIndex != -1)
            messageList.EnsureVisible(visibleIndex);
        messageList.RefreshView(0);
        messageList.EndUpdate();
    }

    /// <summary>
    /// Any null or empty slot shows a count of 0 in the tree.
    /// </summary>
    private void UpdateFolderCount()
    {
        if (folders[folderIndex] != null && folders[folderIndex].Count > 0)
            folderTree.SetCount(folderIndex, folders[folderIndex].Count);
        else
            folderTree.SetCount(folderIndex, 0);
    }

    /// <summary>
    /// Also hides the message window; if the form is still visible it is hidden and the message
    /// window closed, and an open session is closed.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        SaveSettings();
        AppResources.MessageWindow.Visible = false;
        if (Visible)
        {
            Visible = false;
            AppResources.MessageWindow.Close();
        }
        if (session.IsConnected)
            session.CloseSession();
    }

    protected override void OnMove(EventArgs e)
    {
        SaveSettings();
    }

    /// <summary>
    /// Draws a 41-pixel header from headerBitmap: source column 5 is stretched over the middle,
    /// columns 0..4 go to the left edge and columns 7..11 to the right. Nearest-neighbour sampling
    /// keeps the stretched column sharp, e.g. width 600 stretches it over x 5..594.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        base.OnPaintBackground(pevent);
        Graphics graphics = pevent.Graphics;
        int width = ClientSize.Width;
        Rectangle target = new Rectangle(5, 0, width - 10, 41);
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.DrawImage(headerBitmap, target, 5, 0, 1, 41, GraphicsUnit.Pixel, null, null, IntPtr.Zero);
        target.X = 0;
        target.Width = 5;
        graphics.DrawImage(headerBitmap, target, 0, 0, 5, 41, GraphicsUnit.Pixel, null, null, IntPtr.Zero);
        target.X = width - 5;
        graphics.DrawImage(headerBitmap, target, 7, 0, 5, 41, GraphicsUnit.Pixel, null, null, IntPtr.Zero);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
    }

    /// <summary>
    /// KeyPreview is set, so Delete reaches the form first and is marked handled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete)
        {
            DeleteSelected();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void OnListSelectedIndexChanged(object sender, EventArgs e)
    {
        StartShowSelected();
    }

    private void OnListItemActivate(object sender, EventArgs e)
    {
        openedIndex = messageList.FocusedItem.Index;
        // Shown before the message goes in: under Mono a body set before the window first
        // appears is laid out again on showing, which fails for some texts.
        AppResources.MessageWindow.Visible = true;
        // The reading that the selection started ends first: the session reads one file at a
        // time.
        while (!currentTask.IsCompleted)
            Application.DoEvents();
        OpenMessage();
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete)
        {
            DeleteSelected();
            e.Handled = true;
        }
    }

    /// <summary>
    /// While connected, an archive node is refused on phones below Series55. When a change is
    /// allowed the slot is recomputed from the node, and the list is refreshed only while
    /// connected.
    /// </summary>
    private void OnTreeBeforeSelect(object sender, TreeViewCancelEventArgs e)
    {
        if (suppressTreeSelect)
            return;

        if (currentTask != null && !currentTask.IsCompleted)
        {
            e.Cancel = true;
            return;
        }

        TreeNode parent = e.Node.Parent;
        if (session.IsConnected && session.SizeClass < ModemSession.MessageSizeClass.Series55 && parent.Index > 0)
        {
            e.Cancel = true;
            return;
        }

        // The background is swapped only when the folder kind changes.
        if ((folderIndex & 1) != e.Node.Parent.Index)
            SetListBackground(e.Node.Parent.Index);

        folderIndex = e.Node.Index << 1 | e.Node.Parent.Index;
        if (session.IsConnected)
            StartRefresh();
    }

    /// <summary>
    /// Cases are positions in Buttons; separators sit at 2, 5 and 9 and have none.
    /// </summary>
    private void OnToolBarButtonClick(object sender, ToolBarButtonClickEventArgs e)
    {
        int index = toolBar.Buttons.IndexOf(e.Button);
        switch (index)
        {
            case 0:
                // A running task would keep the connect or disconnect from starting.
                if (currentTask != null && !currentTask.IsCompleted)
                    return;
                connectButton.Enabled = false;
                if (session.IsConnected)
                    StartDisconnect();
                else
                    StartConnect();
                return;
            case 1:
                if (session.IsConnected)
                    StartSync();
                return;
            case 3:
                if (session.IsConnected)
                    StartRefreshForced();
                return;
            case 4:
                if (session.IsConnected)
                    DeleteSelected();
                return;
            case 6:
                AppResources.GetSettingsForm().ShowDialog(this);
                return;
            case 7:
                // Toggles between orders 1 and 2, with icons 5 and 6 matching LoadSettings.
                if (messageList.GetSortOrder() == 2)
                {
                    sortButton.ImageIndex = 5;
                    messageList.SetSortOrder(1);
                }
                else
                {
                    sortButton.ImageIndex = 6;
                    messageList.SetSortOrder(2);
                }
                messageList.RefreshView(0);
                return;
            case 8:
                // A toggle button's Pushed state has already flipped when ButtonClick fires.
                reverseTranslit = translitButton.Pushed;
                if (session.IsConnected && (currentTask == null || currentTask.IsCompleted))
                {
                    RebuildList();
                    ShowSelectedMessage();
                }
                return;
            case 10:
                AppResources.GetExportForm().ShowDialog(this);
                return;
            case 11:
                AppResources.GetArchivesForm().SetPhone(session.Identity);
                AppResources.GetArchivesForm().Visible = true;
                return;
            case 12:
                // Hides the main form and shows the message window in view mode 0.
                Visible = false;
                AppResources.MessageWindow.SetViewMode(0);
                AppResources.MessageWindow.Visible = true;
                return;
        }
    }

    private void OnRefreshPortsClick(object sender, EventArgs e)
    {
        RefreshPorts();
    }

    /// <summary>
    /// Steps back through the list and wraps from row 0 to the last row; OpenMessage runs on the
    /// caller's thread.
    /// </summary>
    public void SelectPreviousItem()
    {
        if (!session.IsConnected || openedIndex == -1)
            return;
        if (openedIndex > 0)
            openedIndex--;
        else
            openedIndex = messageList.Items.Count - 1;
        OpenMessage();
    }

    /// <summary>
    /// Steps forward and wraps from the last row to row 0.
    /// </summary>
    public void SelectNextItem()
    {
        if (!session.IsConnected || openedIndex == -1)
            return;
        if (openedIndex + 1 < messageList.Items.Count)
            openedIndex++;
        else
            openedIndex = 0;
        OpenMessage();
    }

    /// <summary>
    /// Loads folders by the same flags as LoadAllFolders and flattens slots 0..5 in order; when not
    /// connected or loading stops, the sink is flushed and null returned.
    /// </summary>
    public ArrayList GetAllMessages(IDataSink sink, int flags)
    {
        if (!session.IsConnected || !LoadAllFolders(sink, flags))
        {
            sink.Flush();
            return null;
        }
        ArrayList result = new ArrayList();
        for (int folder = 0; folder < 6; folder++)
        {
            if (folders[folder] == null)
                continue;
            for (int i = 0; i < folders[folder].Count; i++)
                result.Add(folders[folder][i]);
        }
        return result;
    }

    public int GetSelectedCount()
    {
        return messageList.SelectedItems.Count;
    }

    /// <summary>
    /// Returns the selected messages in selection order, reading archive bodies first; a failed
    /// read still adds the message. An empty selection returns an empty list and writes nothing to
    /// the sink.
    /// </summary>
    public ArrayList GetSelectedMessages(IDataSink sink, int flags)
    {
        if (!session.IsConnected)
        {
            sink.Flush();
            return null;
        }
        int count = messageList.SelectedItems.Count;
        ArrayList result = new ArrayList(count);
        if (count == 0)
            return result;

        sink.Write(0, count);
        for (int i = 0; i < count; i++)
        {
            SmsFile message = (SmsFile)messageList.SelectedItems[i].Tag;
            result.Add(message);
            if (message.GetMessageType() == SmsFile.MessageType.Archive)
                EnsureMessageLoaded(message);
            sink.Step();
        }
        return result;
    }

    private delegate void WorkerAction();

    private delegate void ParameterizedWorkerAction(object state);
}
