using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The local archives: the registered phones, the incoming, sent and drafts folders of the chosen
/// one and their .smi/.smo files. Opening a file shows it in the message window. Closing only
/// hides the window, so it keeps its place for the next showing.
/// </summary>
internal class ArchivesForm : Form
{
    // Indexed by folder kind, as PhoneRegistry.PhoneEntry.GetFolder: 0 incoming, 1 sent, 2 drafts.
    private static readonly string[] folderTitles = new string[] { "Входящие", "Отправленные", "Черновики" };

    private Panel topPanel;
    private AlignedLabel phoneLabel;
    private ComboBox phoneCombo;
    private StyledButton refreshButton;
    private TreeView folderTree;
    private Splitter splitter;
    private ListView fileList;

    public ArchivesForm()
    {
        InitializeComponent();
        Icon = AppResources.AppIcon;
        ThemeColors.AddColorsChanged(new EventHandler(OnColorsChanged));
        OnColorsChanged(null, null);
    }

    private void OnColorsChanged(object sender, EventArgs e)
    {
        BackColor = ThemeColors.LightTone;
    }

    private void InitializeComponent()
    {
        topPanel = new Panel();
        phoneLabel = new AlignedLabel();
        phoneCombo = new ComboBox();
        refreshButton = new StyledButton();
        folderTree = new TreeView();
        splitter = new Splitter();
        fileList = new ListView();
        topPanel.SuspendLayout();
        SuspendLayout();
        topPanel.Controls.AddRange(new Control[] { phoneLabel, phoneCombo, refreshButton });
        topPanel.Dock = DockStyle.Top;
        topPanel.Height = 32;
        phoneLabel.Bounds = new Rectangle(5, 8, 60, 15);
        phoneLabel.Text = "Телефон";
        phoneLabel.SetTextAlign(ContentAlignment.MiddleLeft);
        phoneCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        phoneCombo.Bounds = new Rectangle(70, 5, 300, 21);
        phoneCombo.SelectedIndexChanged += new EventHandler(OnPhoneChanged);
        refreshButton.Bounds = new Rectangle(380, 4, 90, 23);
        refreshButton.Text = "Обновить";
        refreshButton.Click += new EventHandler(OnRefreshClick);
        folderTree.Dock = DockStyle.Left;
        folderTree.HideSelection = false;
        folderTree.Width = 160;
        folderTree.AfterSelect += new TreeViewEventHandler(OnFolderSelected);
        splitter.Dock = DockStyle.Left;
        fileList.Columns.Add("Файл", 110, HorizontalAlignment.Left);
        fileList.Columns.Add("Номер", 120, HorizontalAlignment.Left);
        fileList.Columns.Add("Дата", 110, HorizontalAlignment.Left);
        fileList.Columns.Add("Размер", 80, HorizontalAlignment.Right);
        fileList.Dock = DockStyle.Fill;
        fileList.FullRowSelect = true;
        fileList.HideSelection = false;
        fileList.MultiSelect = false;
        fileList.View = View.Details;
        fileList.ItemActivate += new EventHandler(OnFileActivate);
        AutoScale = false;
        ClientSize = new Size(600, 400);
        // In reverse docking order: the list fills what the top panel and the tree leave.
        Controls.AddRange(new Control[] { fileList, splitter, folderTree, topPanel });
        Font = AppResources.DefaultFont;
        ForeColor = Color.Black;
        MinimumSize = new Size(480, 250);
        Name = "ArchivesForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Локальные архивы";
        topPanel.ResumeLayout(false);
        ResumeLayout(false);
    }

    // Lists the registered phones anew and selects the one with this id, or the first one when
    // the id is empty or unknown (no phone connected).
    public void SetPhone(string id)
    {
        PhoneRegistry.PhoneEntry[] entries = PhoneRegistry.GetEntries();
        int index = 0;
        for (int i = 0; i < entries.Length; i++)
        {
            if (entries[i].Id == id)
                index = i;
        }
        phoneCombo.BeginUpdate();
        phoneCombo.Items.Clear();
        phoneCombo.Items.AddRange(entries);
        phoneCombo.EndUpdate();
        // A new selection shows its folders through OnPhoneChanged.
        if (entries.Length > 0)
            phoneCombo.SelectedIndex = index;
        else
            ShowFolders();
    }

    // The phone shown, or null when none is registered.
    public PhoneRegistry.PhoneEntry GetPhone()
    {
        return phoneCombo.SelectedItem as PhoneRegistry.PhoneEntry;
    }

    private void OnPhoneChanged(object sender, EventArgs e)
    {
        ShowFolders();
    }

    private void OnRefreshClick(object sender, EventArgs e)
    {
        PhoneRegistry.PhoneEntry entry = GetPhone();
        SetPhone(entry == null ? null : entry.Id);
    }

    // One node per folder kind with its file count; the folder selected before stays selected.
    private void ShowFolders()
    {
        PhoneRegistry.PhoneEntry entry = GetPhone();
        int selected = folderTree.SelectedNode == null ? 0 : folderTree.SelectedNode.Index;
        folderTree.BeginUpdate();
        folderTree.Nodes.Clear();
        fileList.Items.Clear();
        for (int kind = 0; entry != null && kind < folderTitles.Length; kind++)
        {
            string path = entry.GetFolder(kind);
            TreeNode node = new TreeNode(folderTitles[kind] + " (" + GetFiles(path).Length + ")");
            node.Tag = path;
            folderTree.Nodes.Add(node);
        }
        folderTree.EndUpdate();
        if (folderTree.Nodes.Count > 0)
            folderTree.SelectedNode = folderTree.Nodes[selected];
    }

    private void OnFolderSelected(object sender, TreeViewEventArgs e)
    {
        ShowFiles((string)e.Node.Tag);
    }

    // The folder's .smi and .smo files, or none when it does not exist yet.
    public static string[] GetFiles(string path)
    {
        if (!Directory.Exists(path))
            return new string[0];
        ArrayList files = new ArrayList(Directory.GetFiles(path, "*.smi"));
        files.AddRange(Directory.GetFiles(path, "*.smo"));
        return (string[])files.ToArray(typeof(string));
    }

    // Lists the folder's files newest first: name, peer number and time from the message (the
    // file's time when it cannot be read), size.
    private void ShowFiles(string path)
    {
        string[] files = GetFiles(path);
        DateTime[] times = new DateTime[files.Length];
        ListViewItem[] items = new ListViewItem[files.Length];
        for (int i = 0; i < files.Length; i++)
        {
            FileInfo info = new FileInfo(files[i]);
            SmsFile message = new SmsFile(info.Name);
            string peer = string.Empty;
            times[i] = info.LastWriteTime;
            try
            {
                using (FileStream stream = info.OpenRead())
                {
                    if (message.Load(stream) && message.SegmentCount() > 0)
                    {
                        peer = message.GetSegment(0).Address;
                        DateTime time = MessageExporter.GetMessageTime(message);
                        if (time != DateTime.MinValue)
                            times[i] = time;
                    }
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // Listed with the file's own time.
            }
            items[i] = new ListViewItem(new string[] { info.Name, peer, times[i].ToString("dd.MM.yy HH:mm"), RussianUnitFormatter.FormatSize((int)info.Length) });
            items[i].Tag = info.FullName;
        }
        Array.Sort(times, items);
        Array.Reverse(items);
        fileList.BeginUpdate();
        fileList.Items.Clear();
        fileList.Items.AddRange(items);
        fileList.EndUpdate();
    }

    // Double-click or Enter on a file opens it in the message window.
    private void OnFileActivate(object sender, EventArgs e)
    {
        if (fileList.SelectedItems.Count == 0)
            return;
        string path = (string)fileList.SelectedItems[0].Tag;
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "Файл не найден", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        AppResources.MessageWindow.Visible = true;
        AppResources.MessageWindow.OpenFile(path);
    }

    // The user's close only hides the window; other closes (the program ending) go through.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Visible = false;
        }
        base.OnFormClosing(e);
    }
}
