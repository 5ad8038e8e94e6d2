/*
 * Exports messages from the phone window into a folder. Showing the dialog loads the stored
 * choices. Export stores them again, asks the phone window for the messages with this form as the
 * IDataSink, and hands them to Export, which writes them through MessageExporter. The busy and
 * cancelled fields link the export to the Cancel button and the window close. Step's
 * Application.DoEvents is the only point where those handlers can run during an export.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Exports the phone's messages, all or the selected ones, into a folder as TXT, HTML, XML or
/// SMI/SMO: a file per message or (not SMI/SMO) a file per conversation. The work runs on the
/// dialog's own thread; Step lets the window handle input so Cancel can be pressed.
/// </summary>
internal class ExportForm : Form, IDataSink
{
    // MessageExporter formats in the order of the format list.
    private static readonly int[] formats = new int[] { 1, 4, 5, 0 };

    private GroupPanel sourceGroup;
    private RadioButton allRadio;
    private RadioButton selectedRadio;
    private GroupPanel formatGroup;
    private ComboBox formatCombo;
    private RadioButton perMessageRadio;
    private RadioButton perPeerRadio;
    private CheckBox skipReportsCheck;
    private AlignedLabel folderLabel;
    private TextBox folderBox;
    private StyledButton browseButton;
    private AlignedLabel stageLabel;
    private ProgressBar progressBar;
    private StyledButton exportButton;
    private StyledButton cancelButton;
    private FolderBrowserDialog folderDialog;
    /// <summary>
    /// True from the start of OnExportClick's work until its finally block; while set, Cancel and
    /// closing only raise cancelled.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Cleared when an export starts, and set by Cancel or a close while busy; Step returns it so
    /// the reading and writing loops can stop.
    /// </summary>
    private bool cancelled;

    public ExportForm()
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
        sourceGroup = new GroupPanel();
        allRadio = new RadioButton();
        selectedRadio = new RadioButton();
        formatGroup = new GroupPanel();
        formatCombo = new ComboBox();
        perMessageRadio = new RadioButton();
        perPeerRadio = new RadioButton();
        skipReportsCheck = new CheckBox();
        folderLabel = new AlignedLabel();
        folderBox = new TextBox();
        browseButton = new StyledButton();
        stageLabel = new AlignedLabel();
        progressBar = new ProgressBar();
        exportButton = new StyledButton();
        cancelButton = new StyledButton();
        folderDialog = new FolderBrowserDialog();
        sourceGroup.SuspendLayout();
        formatGroup.SuspendLayout();
        SuspendLayout();
        sourceGroup.Controls.AddRange(new Control[] { allRadio, selectedRadio });
        sourceGroup.Bounds = new Rectangle(5, 5, 330, 60);
        sourceGroup.Text = "Сообщения";
        sourceGroup.SetTextAlign(HorizontalAlignment.Left);
        allRadio.Bounds = new Rectangle(10, 18, 310, 16);
        allRadio.Text = "Все сообщения";
        selectedRadio.Bounds = new Rectangle(10, 38, 310, 16);
        selectedRadio.Text = "Выделенные сообщения";
        formatGroup.Controls.AddRange(new Control[] { formatCombo, perMessageRadio, perPeerRadio });
        formatGroup.Bounds = new Rectangle(5, 70, 330, 88);
        formatGroup.Text = "Формат";
        formatGroup.SetTextAlign(HorizontalAlignment.Left);
        formatCombo.Bounds = new Rectangle(10, 18, 120, 21);
        formatCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        formatCombo.Items.AddRange(new object[] { "TXT", "HTML", "XML", "SMI/SMO" });
        formatCombo.SelectedIndexChanged += new EventHandler(OnFormatChanged);
        perMessageRadio.Bounds = new Rectangle(10, 45, 310, 16);
        perMessageRadio.Text = "Отдельный файл для каждого сообщения";
        perPeerRadio.Bounds = new Rectangle(10, 65, 310, 16);
        perPeerRadio.Text = "Один файл для каждого разговора";
        skipReportsCheck.Bounds = new Rectangle(10, 163, 320, 16);
        skipReportsCheck.Text = "Пропускать отчёты о доставке";
        folderLabel.Bounds = new Rectangle(10, 185, 320, 15);
        folderLabel.Text = "Папка";
        folderLabel.SetTextAlign(ContentAlignment.MiddleLeft);
        folderBox.Bounds = new Rectangle(10, 201, 290, 20);
        browseButton.Bounds = new Rectangle(305, 200, 25, 21);
        browseButton.Text = "...";
        browseButton.Click += new EventHandler(OnBrowseClick);
        stageLabel.Bounds = new Rectangle(10, 228, 320, 15);
        stageLabel.SetTextAlign(ContentAlignment.MiddleLeft);
        progressBar.Bounds = new Rectangle(10, 245, 320, 16);
        exportButton.Bounds = new Rectangle(165, 270, 80, 25);
        exportButton.Text = "Экспорт";
        exportButton.Click += new EventHandler(OnExportClick);
        cancelButton.Bounds = new Rectangle(250, 270, 80, 25);
        cancelButton.Text = "Отмена";
        cancelButton.Click += new EventHandler(OnCancelClick);
        AcceptButton = exportButton;
        AutoScale = false;
        CancelButton = cancelButton;
        Controls.AddRange(new Control[] { sourceGroup, formatGroup, skipReportsCheck, folderLabel, folderBox, browseButton, stageLabel, progressBar, exportButton, cancelButton });
        Font = AppResources.DefaultFont;
        ForeColor = Color.Black;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "ExportForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Экспорт";
        // Last, when border, control box and title are final: Mono sizes the frame from them.
        ClientSize = new Size(340, 303);
        sourceGroup.ResumeLayout(false);
        formatGroup.ResumeLayout(false);
        ResumeLayout(false);
    }

    // Each showing starts from the stored choices (settings -1565753617 all/selected,
    // 422471665 format, -2010318321 per message, -1724230169 skip reports, 255608247 folder);
    // "selected" is offered only when the phone window has a selection.
    protected override void SetVisibleCore(bool value)
    {
        if (value && !busy)
        {
            // With nothing selected in the phone window, the stored "selected" choice falls back
            // to all messages.
            selectedRadio.Enabled = AppResources.ListForm.GetSelectedCount() > 0;
            (selectedRadio.Enabled && AppSettings.GetInt(-1565753617) == 1 ? selectedRadio : allRadio).Checked = true;
            // A stored format not in formats gives IndexOf -1, which Math.Max turns into TXT. For
            // example, a stored 5 selects index 2 (XML), and a stored 7 selects index 0.
            formatCombo.SelectedIndex = Math.Max(0, Array.IndexOf(formats, AppSettings.GetInt(422471665)));
            (AppSettings.GetBool(-2010318321) || formatCombo.SelectedIndex == 3 ? perMessageRadio : perPeerRadio).Checked = true;
            skipReportsCheck.Checked = AppSettings.GetBool(-1724230169);
            folderBox.Text = AppSettings.GetString(255608247);
            // Clears the stage text and bar left over from an earlier export.
            Flush();
        }
        base.SetVisibleCore(value);
    }

    // SMI/SMO has no conversation writer, so it goes a file per message.
    private void OnFormatChanged(object sender, EventArgs e)
    {
        // Fires for every SelectedIndex assignment, including the one in SetVisibleCore.
        perPeerRadio.Enabled = formatCombo.SelectedIndex != 3;
        if (!perPeerRadio.Enabled)
            perMessageRadio.Checked = true;
    }

    private void OnBrowseClick(object sender, EventArgs e)
    {
        folderDialog.SelectedPath = folderBox.Text;
        if (folderDialog.ShowDialog(this) == DialogResult.OK)
            folderBox.Text = folderDialog.SelectedPath;
    }

    private void OnCancelClick(object sender, EventArgs e)
    {
        // While exporting, this only sets a flag; the dialog stays open until the loop sees it in
        // Step.
        if (busy)
            cancelled = true;
        else
            Close();
    }

    // A close while exporting only cancels the export.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (busy)
        {
            cancelled = true;
            // Keeps the dialog open; the running export notices cancelled at its next Step and
            // returns.
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

    private void OnExportClick(object sender, EventArgs e)
    {
        string folder = folderBox.Text.Trim();
        // Stops a second export from starting inside the first, since Step's DoEvents handles
        // input while busy.
        if (busy)
            return;
        if (folder.Length == 0)
        {
            MessageBox.Show(this, "Укажите папку", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        AppSettings.SetInt(-1565753617, selectedRadio.Checked ? 1 : 0);
        AppSettings.SetInt(422471665, formats[formatCombo.SelectedIndex]);
        AppSettings.SetBool(-2010318321, perMessageRadio.Checked);
        AppSettings.SetBool(-1724230169, skipReportsCheck.Checked);
        AppSettings.SetString(255608247, folder);
        // The flags the phone window's synchronisation reads its folders with.
        int flags = 1;
        // Flag 1 is always set, 16 is added when setting -1217274118 is off, and 256 when setting
        // 1509791366 is on; with both settings false the value is 17.
        if (!AppSettings.GetBool(-1217274118))
            flags |= 16;
        if (AppSettings.GetBool(1509791366))
            flags |= 256;
        bool done = false;
        busy = true;
        cancelled = false;
        SetInputEnabled(false);
        try
        {
            ArrayList messages = selectedRadio.Checked
                ? AppResources.ListForm.GetSelectedMessages(this, flags)
                : AppResources.ListForm.GetAllMessages(this, flags);
            // A null list means either the reading was cancelled or no phone answered; only the
            // second case gets a message box.
            if (messages == null)
            {
                if (!cancelled)
                    MessageBox.Show(this, "Телефон не подключен", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Also succeeds when the folder already exists.
            Directory.CreateDirectory(folder);
            Export(messages, formats[formatCombo.SelectedIndex], perMessageRadio.Checked, folder, skipReportsCheck.Checked);
            // A cancelled export leaves the dialog open, with the inputs enabled again.
            done = !cancelled;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is NotSupportedException)
        {
            MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            busy = false;
            SetInputEnabled(true);
            Flush();
        }
        // Closes only now: while busy a close is taken for a cancel.
        if (done)
            DialogResult = DialogResult.OK;
    }

    private void SetInputEnabled(bool enabled)
    {
        sourceGroup.Enabled = formatGroup.Enabled = skipReportsCheck.Enabled = enabled;
        folderBox.Enabled = browseButton.Enabled = exportButton.Enabled = enabled;
        // Keeps the focus in the window, so Escape reaches Cancel while exporting.
        if (!enabled)
            cancelButton.Focus();
    }

    // Writes messages into folder in a MessageExporter format, a file per message or per
    // conversation (by the peer's number, in time order), until Cancel.
    public void Export(ArrayList messages, int format, bool perMessage, string folder, bool skipReports)
    {
        // Format 0 (SMI/SMO) is always written a file per message, whatever the radio buttons say.
        perMessage |= format == 0;
        ArrayList peers = new ArrayList();
        Hashtable conversations = new Hashtable();
        int count = 0;
        foreach (SmsFile message in messages)
        {
            // An archive file that could not be read has no segments.
            if (message.SegmentCount() == 0)
                continue;
            if (skipReports && message.GetSegment(0).Header.MessageType() == SmsPdu.MessageType.StatusReport)
                continue;
            // Per message, every message goes under the empty key, so peers has a single group. A
            // null address is grouped with the empty one.
            string peer = perMessage ? string.Empty : message.GetSegment(0).Address ?? string.Empty;
            if (!conversations.ContainsKey(peer))
            {
                peers.Add(peer);
                conversations[peer] = new ArrayList();
            }
            ((ArrayList)conversations[peer]).Add(message);
            count++;
        }
        // One step per file written.
        Write(1, perMessage ? count : peers.Count);
        foreach (string peer in peers)
        {
            ArrayList list = (ArrayList)conversations[peer];
            if (!perMessage)
            {
                // The check comes before each file, so a cancel stops before the next write; files
                // already written stay on disk.
                if (Step())
                    return;
                // Sorts the conversation by MessageExporter.GetMessageTime, oldest first.
                list.Sort(new TimeComparer());
                MessageExporter.SaveMessageList(list, format, folder, peer);
                continue;
            }
            foreach (SmsFile message in list)
            {
                if (Step())
                    return;
                MessageExporter.SaveMessage(message, format, folder);
            }
        }
    }

    // Stage 0: reading the messages, count steps; stage 1: writing count files.
    public void Write(int stage, int count)
    {
        stageLabel.Text = stage == 0 ? "Чтение сообщений..." : "Сохранение...";
        // At least 1, so an empty set still gives the bar a valid maximum.
        progressBar.Maximum = Math.Max(count, 1);
        progressBar.Value = 0;
    }

    // Advances the bar, lets the window handle its input; true once Cancel was pressed.
    public bool Step()
    {
        // More steps than the announced count leave the bar full and throw no exception.
        if (progressBar.Value < progressBar.Maximum)
            progressBar.Value++;
        // Here the Cancel click and the close handlers run and can set cancelled.
        Application.DoEvents();
        return cancelled;
    }

    // Nothing more comes: the stage and the bar are cleared.
    public void Flush()
    {
        stageLabel.Text = string.Empty;
        progressBar.Value = 0;
    }

    private class TimeComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            // A message whose time is DateTime.MinValue sorts before all others.
            return MessageExporter.GetMessageTime((SmsFile)x).CompareTo(MessageExporter.GetMessageTime((SmsFile)y));
        }
    }
}
