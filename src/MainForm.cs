/*
 * Shows one SMS message file, either read from disk or handed over through LoadSmsFile. OpenFile
 * reads a file into an SmsFile. LoadSmsFile fills the file-level labels and picks a panel layout.
 * FillSegmentList then fills the segment combo box and selects its last entry, and the resulting
 * SelectedIndexChanged fills the summary, PDU header and data-coding panels for that segment. The
 * toolbar opens and saves files, steps through the watched folder's .smi and .smo files or through
 * the list window's items, hands over to the list window, and toggles a details view that widens
 * the window by 340 pixels. viewMode (0 standalone, 1 driven by the list window) and layoutMode (0
 * with file panel, 1 for memory messages) are shared state that decide which buttons are enabled
 * and where the panels sit.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

class MainForm : Form
{
    // ‐‐‐‐ : Элементы

    private ScrollableControl detailsPanel;

    /// <summary>
    /// Mirror bits 0 to 7 of the selected segment's PDU header flags, one box per bit;
    /// DescribeHeader sets them and the Show*Fields methods rename some of their captions.
    /// </summary>
    private CheckBox headerFlag0Box;
    private CheckBox headerFlag1Box;
    private CheckBox headerFlag2Box;
    private CheckBox headerFlag3Box;
    private CheckBox headerFlag4Box;
    private CheckBox headerFlag5Box;
    private CheckBox headerFlag6Box;
    private CheckBox headerFlag7Box;

    /// <summary>
    /// Mirror bits 0 to 7 of the selected segment's data coding value; DescribeDataCoding sets both
    /// their Checked state and several captions, which change with the coding group.
    /// </summary>
    private CheckBox codingFlag0Box;
    private CheckBox codingFlag1Box;
    private CheckBox codingFlag2Box;
    private CheckBox codingFlag3Box;
    private CheckBox codingFlag4Box;
    private CheckBox codingFlag5Box;
    private CheckBox codingFlag6Box;
    private CheckBox codingFlag7Box;

    private AlignedLabel pduTypeLabel;
    private AlignedLabel validityFormatLabel;
    private AlignedLabel messageClassLabel;
    private AlignedLabel alphabetLabel;
    private AlignedLabel codingGroupLabel;
    /// <summary>
    /// A 1x5 control whose bottom edge lies below the last panel, so the auto-scrolling details
    /// panel scrolls a little past the coding panel.
    /// </summary>
    private Control spacerControl;
    /// <summary>
    /// Watches the folder of the last opened file so that folderFiles stays current; its events run
    /// on the form's thread because SynchronizingObject is the form.
    /// </summary>
    private FileSystemWatcher folderWatcher;
    private ToolBarButtonSizer toolBar;
    private MessageBodyBox messageBodyBox;
    private AlignedLabel addressLabel;
    private AlignedLabel dateLabel;
    private SaveFileDialog saveFileDialog;
    private OpenFileDialog openFileDialog;
    private ToolBarButton separatorButton1;
    private ToolBarButton nextButton;
    private ToolBarButton separatorButton2;
    private ToolBarButton openButton;
    private ToolBarButton saveButton;
    private ToolBarButton separatorButton3;
    private ToolBarButton previousButton;
    private ToolBarButton viewSwitchButton;
    private ToolBarButton listButton;

    private IContainer components;

    /// <summary>
    /// The message on display; null until the first successful load, and ShowAddress and ShowBody
    /// return early while it is null.
    /// </summary>
    private SmsFile smsFile;
    /// <summary>
    /// Paths of the watched folder's .smi files followed by its .smo files, rebuilt by
    /// folderWatcher_Changed; previous and next look up filePath in it and open a neighbour.
    /// </summary>
    private string[] folderFiles;
    private string filePath;
    /// <summary>
    /// Title suffix and default save name, recomputed by UpdateTitle from the current message.
    /// </summary>
    private string displayName;
    private Image iconImage;
    /// <summary>
    /// Index of the segment selected in the combo box; all per-segment describe methods read the
    /// segment at this index.
    /// </summary>
    private int segmentIndex;
    /// <summary>
    /// 0 while the form works on its own, 1 while it shows items chosen in the list window; changed
    /// only through SetViewMode.
    /// </summary>
    private int viewMode;
    /// <summary>
    /// 0 shows the file panel above the summary; 1 hides it and gives the summary room for memory
    /// message counts. Changed only through SetLayoutMode.
    /// </summary>
    private int layoutMode;

    private AlignedLabel timeCaptionLabel;
    private TextBox fileDateBox;
    private ComboBox segmentComboBox;
    private AlignedLabel serviceCenterCaptionLabel;
    private TextBox serviceCenterBox;
    private AlignedLabel pduDateCaptionLabel;
    private TextBox pduDateBox;
    private AlignedLabel addressCaptionLabel;
    private TextBox addressBox;
    private AlignedLabel validityLabel;
    private AlignedLabel sourceCaptionLabel;
    private AlignedLabel partCountCaptionLabel;
    private AlignedLabel validityCaptionLabel;
    private AlignedLabel typeLabel;
    private AlignedLabel segmentCountCaptionLabel;
    private AlignedLabel segmentCountLabel;
    private AlignedLabel partCountLabel;
    private GroupPanel fileInfoPanel;
    private AlignedLabel memoryPartCountCaptionLabel;
    private AlignedLabel memorySegmentCountCaptionLabel;
    private AlignedLabel memoryPartCountLabel;
    private AlignedLabel memorySegmentCountLabel;
    private GroupPanel headerPanel;
    private GroupPanel codingPanel;
    private GroupPanel summaryPanel;

    /// <summary>
    /// When set, ShowBody hands the raw bytes to the body box instead of the decoded text.
    /// </summary>
    private bool showRawBody;
    /// <summary>
    /// When set, ShowAddress passes the address through TextCodec.FormatNumber before showing it.
    /// </summary>
    private bool formatAddress;
    /// <summary>
    /// Themed strip image, rebuilt on every colour change and sliced by OnPaintBackground into the
    /// 30-pixel header band.
    /// </summary>
    private Bitmap headerBitmap;

    protected override void Dispose(bool disposing)
    {
        // The container is disposed only on an explicit Dispose, not from the finalizer path.
        if (disposing == true && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    // ‐‐‐‐ : Конструктор & инициализация

    public MainForm()
    {
        // InitializeComponent must run first, because RestoreSettings writes into the save dialog
        // and client size that it creates, and UpdateTitle with no message yet sets the bare
        // program title.
        this.InitializeComponent();
        this.ApplyResources();
        this.RestoreSettings();
        this.UpdateMinimumSize(false);
        this.UpdateTitle();

        // The form subscribes to global settings and colour changes so an open window follows the
        // options without reopening.
        AppSettings.AddSettingsChanged(new EventHandler(this.OnSettingsChanged));
        ThemeColors.AddColorsChanged(new EventHandler(this.OnColorsChanged));

        // The header bitmap must be there before the first paint.
        this.OnColorsChanged(null, null);
    }

    /// <summary>
    /// Places a read-only flag box for one bit. bit &amp; 1 picks the column and bit &gt;&gt; 1 the
    /// row, 20 pixels apart; bit 5 with top 60 lands at x 160, y 100. AutoCheck is off, so clicks
    /// never change it and only code sets Checked.
    /// </summary>
    private CheckBox CreateFlagBox(GroupPanel panel, int bit, int top, string text)
    {
        CheckBox box = new CheckBox();
        box.AutoCheck = false;
        box.FlatStyle = FlatStyle.System;
        box.Location = new Point(10 + (bit & 1) * 150, top + (bit >> 1) * 20);
        box.Size = new Size(150, 18);
        box.Text = text;
        panel.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// Builds an 18-pixel-high label with its text vertically centred and adds it to the parent.
    /// Captions use x 10 and width 110, and values x 125 and width 185.
    /// </summary>
    private AlignedLabel CreateLabel(Control parent, int left, int top, int width, string text)
    {
        AlignedLabel label = new AlignedLabel();
        label.Location = new Point(left, top);
        label.Size = new Size(width, 18);
        label.Text = text;
        label.SetTextAlign(ContentAlignment.MiddleLeft);
        parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Builds a read-only text box in the value column (x 125, width 185), so it lines up with the
    /// value labels beside the captions.
    /// </summary>
    private TextBox CreateBox(Control parent, int top)
    {
        TextBox box = new TextBox();
        box.ReadOnly = true;
        box.Location = new Point(125, top);
        box.Size = new Size(185, 20);
        parent.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// Builds every control in fixed pixel coordinates for a 280x350 compact client area. The
    /// details panel and segment combo box start hidden and are shown only by the view toggle.
    /// Toolbar buttons are later told apart by their position in the Buttons collection.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new Container();
        this.toolBar = new ToolBarButtonSizer();
        this.openButton = new ToolBarButton();
        this.saveButton = new ToolBarButton();
        this.separatorButton1 = new ToolBarButton();
        this.previousButton = new ToolBarButton();
        this.nextButton = new ToolBarButton();
        this.separatorButton2 = new ToolBarButton();
        this.separatorButton3 = new ToolBarButton();
        this.listButton = new ToolBarButton();
        this.viewSwitchButton = new ToolBarButton();
        this.addressLabel = new AlignedLabel();
        this.dateLabel = new AlignedLabel();
        this.messageBodyBox = new MessageBodyBox();
        this.segmentComboBox = new ComboBox();
        this.detailsPanel = new ScrollableControl();
        this.fileInfoPanel = new GroupPanel();
        this.summaryPanel = new GroupPanel();
        this.headerPanel = new GroupPanel();
        this.codingPanel = new GroupPanel();
        this.spacerControl = new Control();
        this.saveFileDialog = new SaveFileDialog();
        this.openFileDialog = new OpenFileDialog();
        this.folderWatcher = new FileSystemWatcher();
        this.SuspendLayout();

        // Кнопки: 0 открыть, 1 сохранить, 3 и 4 предыдущее и следующее, 7 список, 8 вид
        this.toolBar.Appearance = ToolBarAppearance.Normal;
        this.toolBar.AutoSize = false;
        this.toolBar.ButtonSize = new Size(24, 24);
        this.toolBar.Divider = false;
        this.toolBar.ImageList = AppResources.GetImageList();
        this.toolBar.ShowToolTips = true;
        this.toolBar.Size = new Size(280, 30);
        this.toolBar.Buttons.AddRange(new ToolBarButton[]
        {
            this.openButton,
            this.saveButton,
            this.separatorButton1,
            this.previousButton,
            this.nextButton,
            this.separatorButton2,
            this.separatorButton3,
            this.listButton,
            this.viewSwitchButton
        });
        this.toolBar.ButtonClick += new ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
        this.openButton.ImageIndex = 0;
        this.openButton.ToolTipText = "Открыть";
        this.saveButton.ImageIndex = 2;
        this.saveButton.ToolTipText = "Сохранить";
        this.saveButton.Enabled = false;
        this.separatorButton1.Style = ToolBarButtonStyle.Separator;
        this.previousButton.ImageIndex = 3;
        this.previousButton.ToolTipText = "Предыдущее сообщение";
        this.previousButton.Enabled = false;
        this.nextButton.ImageIndex = 4;
        this.nextButton.ToolTipText = "Следующее сообщение";
        this.nextButton.Enabled = false;
        this.separatorButton2.Style = ToolBarButtonStyle.Separator;
        this.separatorButton3.Style = ToolBarButtonStyle.Separator;
        this.listButton.ImageIndex = 5;
        this.listButton.ToolTipText = "Список сообщений";
        this.viewSwitchButton.ImageIndex = 6;
        this.viewSwitchButton.Style = ToolBarButtonStyle.ToggleButton;
        this.viewSwitchButton.ToolTipText = "Подробно";
        this.viewSwitchButton.Enabled = false;

        // Строка адреса и даты под полосой заголовка
        this.addressLabel.Location = new Point(0, 30);
        this.addressLabel.Size = new Size(140, 23);
        this.addressLabel.SetTextAlign(ContentAlignment.MiddleLeft);
        this.dateLabel.Location = new Point(140, 30);
        this.dateLabel.Size = new Size(140, 23);
        this.dateLabel.SetTextAlign(ContentAlignment.MiddleRight);

        this.messageBodyBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.messageBodyBox.AllowDrop = true;
        this.messageBodyBox.BorderStyle = BorderStyle.None;
        this.messageBodyBox.Location = new Point(0, 53);
        this.messageBodyBox.ReadOnly = true;
        this.messageBodyBox.Size = new Size(280, 297);
        this.messageBodyBox.TabIndex = 0;
        this.messageBodyBox.DragDrop += new DragEventHandler(this.OnFileDragDrop);
        this.messageBodyBox.DragEnter += new DragEventHandler(this.OnFileDragEnter);

        this.segmentComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.segmentComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // Anchored to the right edge so that the detail view, 340 pixels wider, shows them there.
        this.segmentComboBox.Location = new Point(-55, 4);
        this.segmentComboBox.Size = new Size(330, 21);
        this.segmentComboBox.Visible = false;
        this.segmentComboBox.SelectedIndexChanged += new EventHandler(this.segmentComboBox_SelectedIndexChanged);

        // Подробный режим: панели справа от текста, по вертикали их ставит SetLayoutMode
        this.detailsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        this.detailsPanel.AutoScroll = true;
        this.detailsPanel.Location = new Point(-60, 30);
        this.detailsPanel.Size = new Size(340, 320);
        this.detailsPanel.Visible = false;
        this.detailsPanel.Controls.AddRange(new Control[] { this.fileInfoPanel, this.summaryPanel, this.headerPanel, this.codingPanel, this.spacerControl });

        this.fileInfoPanel.Location = new Point(0, 0);
        this.fileInfoPanel.Size = new Size(318, 115);
        this.fileInfoPanel.Text = "Файл";
        this.fileInfoPanel.SetTextAlign(HorizontalAlignment.Left);
        this.sourceCaptionLabel = this.CreateLabel(this.fileInfoPanel, 10, 20, 110, "Источник");
        this.typeLabel = this.CreateLabel(this.fileInfoPanel, 125, 20, 185, string.Empty);
        this.partCountCaptionLabel = this.CreateLabel(this.fileInfoPanel, 10, 40, 110, "Частей");
        this.partCountLabel = this.CreateLabel(this.fileInfoPanel, 125, 40, 185, string.Empty);
        this.segmentCountCaptionLabel = this.CreateLabel(this.fileInfoPanel, 10, 60, 110, "Сегментов");
        this.segmentCountLabel = this.CreateLabel(this.fileInfoPanel, 125, 60, 185, string.Empty);
        this.timeCaptionLabel = this.CreateLabel(this.fileInfoPanel, 10, 85, 110, "Сохранено");
        this.fileDateBox = this.CreateBox(this.fileInfoPanel, 85);

        this.summaryPanel.Location = new Point(0, 115);
        this.summaryPanel.Size = new Size(318, 115);
        this.summaryPanel.Text = "Сегмент";
        this.summaryPanel.SetTextAlign(HorizontalAlignment.Left);
        this.addressCaptionLabel = this.CreateLabel(this.summaryPanel, 10, 20, 110, "Отправитель");
        this.addressBox = this.CreateBox(this.summaryPanel, 20);
        this.serviceCenterCaptionLabel = this.CreateLabel(this.summaryPanel, 10, 43, 110, "Сервисный центр");
        this.serviceCenterBox = this.CreateBox(this.summaryPanel, 43);
        this.pduDateCaptionLabel = this.CreateLabel(this.summaryPanel, 10, 66, 110, "Дата");
        this.pduDateBox = this.CreateBox(this.summaryPanel, 66);
        this.validityCaptionLabel = this.CreateLabel(this.summaryPanel, 10, 89, 110, "Срок хранения");
        this.validityLabel = this.CreateLabel(this.summaryPanel, 125, 89, 185, string.Empty);
        // Видны в режиме 1, когда панель вырастает до 165
        this.memoryPartCountCaptionLabel = this.CreateLabel(this.summaryPanel, 10, 115, 110, "Частей");
        this.memoryPartCountLabel = this.CreateLabel(this.summaryPanel, 125, 115, 185, string.Empty);
        this.memorySegmentCountCaptionLabel = this.CreateLabel(this.summaryPanel, 10, 138, 110, "Сегментов");
        this.memorySegmentCountLabel = this.CreateLabel(this.summaryPanel, 125, 138, 185, string.Empty);

        this.headerPanel.Location = new Point(0, 230);
        this.headerPanel.Size = new Size(318, 140);
        this.headerPanel.Text = "Заголовок PDU";
        this.headerPanel.SetTextAlign(HorizontalAlignment.Left);
        this.CreateLabel(this.headerPanel, 10, 20, 110, "Тип PDU");
        this.pduTypeLabel = this.CreateLabel(this.headerPanel, 125, 20, 185, string.Empty);
        this.CreateLabel(this.headerPanel, 10, 40, 110, "Срок хранения");
        this.validityFormatLabel = this.CreateLabel(this.headerPanel, 125, 40, 185, string.Empty);
        this.headerFlag0Box = this.CreateFlagBox(this.headerPanel, 0, 60, "Message Type Indicator");
        this.headerFlag1Box = this.CreateFlagBox(this.headerPanel, 1, 60, string.Empty);
        this.headerFlag2Box = this.CreateFlagBox(this.headerPanel, 2, 60, string.Empty);
        this.headerFlag3Box = this.CreateFlagBox(this.headerPanel, 3, 60, string.Empty);
        this.headerFlag4Box = this.CreateFlagBox(this.headerPanel, 4, 60, string.Empty);
        this.headerFlag5Box = this.CreateFlagBox(this.headerPanel, 5, 60, string.Empty);
        this.headerFlag6Box = this.CreateFlagBox(this.headerPanel, 6, 60, "User Data Header");
        this.headerFlag7Box = this.CreateFlagBox(this.headerPanel, 7, 60, "Reply Path");

        this.codingPanel.Location = new Point(0, 370);
        this.codingPanel.Size = new Size(318, 160);
        this.codingPanel.Text = "Схема кодирования";
        this.codingPanel.SetTextAlign(HorizontalAlignment.Left);
        this.CreateLabel(this.codingPanel, 10, 20, 110, "Группа");
        this.codingGroupLabel = this.CreateLabel(this.codingPanel, 125, 20, 185, string.Empty);
        this.CreateLabel(this.codingPanel, 10, 40, 110, "Класс");
        this.messageClassLabel = this.CreateLabel(this.codingPanel, 125, 40, 185, string.Empty);
        this.CreateLabel(this.codingPanel, 10, 60, 110, "Алфавит");
        this.alphabetLabel = this.CreateLabel(this.codingPanel, 125, 60, 185, string.Empty);
        this.codingFlag0Box = this.CreateFlagBox(this.codingPanel, 0, 80, string.Empty);
        this.codingFlag1Box = this.CreateFlagBox(this.codingPanel, 1, 80, string.Empty);
        this.codingFlag2Box = this.CreateFlagBox(this.codingPanel, 2, 80, string.Empty);
        this.codingFlag3Box = this.CreateFlagBox(this.codingPanel, 3, 80, string.Empty);
        this.codingFlag4Box = this.CreateFlagBox(this.codingPanel, 4, 80, string.Empty);
        this.codingFlag5Box = this.CreateFlagBox(this.codingPanel, 5, 80, string.Empty);
        this.codingFlag6Box = this.CreateFlagBox(this.codingPanel, 6, 80, "Coding Group");
        this.codingFlag7Box = this.CreateFlagBox(this.codingPanel, 7, 80, "Coding Group");

        // Отступ под последней панелью для прокрутки
        this.spacerControl.Location = new Point(0, 530);
        this.spacerControl.Size = new Size(1, 5);

        this.saveFileDialog.Filter = "Сообщение Siemens (*.smi; *.smo)|*.smi;*.smo|Текст (*.txt)|*.txt|HTML (*.html)|*.html|XML (*.xml)|*.xml";
        this.openFileDialog.Filter = "Сообщения Siemens (*.smi; *.smo)|*.smi;*.smo";

        this.folderWatcher.NotifyFilter = NotifyFilters.FileName;
        this.folderWatcher.SynchronizingObject = this;
        this.folderWatcher.Created += new FileSystemEventHandler(this.folderWatcher_Changed);
        this.folderWatcher.Deleted += new FileSystemEventHandler(this.folderWatcher_Changed);
        this.folderWatcher.Renamed += new RenamedEventHandler(this.folderWatcher_Changed);

        this.AllowDrop = true;
        this.DragDrop += new DragEventHandler(this.OnFileDragDrop);
        this.DragEnter += new DragEventHandler(this.OnFileDragEnter);
        this.AutoScale = false;
        this.ClientSize = new Size(280, 350);
        // The details panel lies above the body, which its anchors may stretch under it.
        this.Controls.Add(this.detailsPanel);
        this.Controls.Add(this.segmentComboBox);
        this.Controls.Add(this.toolBar);
        this.Controls.Add(this.addressLabel);
        this.Controls.Add(this.dateLabel);
        this.Controls.Add(this.messageBodyBox);
        this.StartPosition = FormStartPosition.Manual;
        this.ResumeLayout(false);
    }

    private void ApplyResources()
    {
        // The default font and icon come from AppResources and are applied after the controls
        // exist.
        this.Font = AppResources.DefaultFont;
        this.Icon = AppResources.AppIcon;
    }

    private void RestoreSettings()
    {
        // Settings hold the client area's screen position, as SaveSettings writes it. The window
        // Location is that position minus the client origin that PointToScreen reports before the
        // window is moved.
        Point origin = PointToScreen(new Point(0, 0));
        this.Location = new Point(AppSettings.GetInt(-357255066) - origin.X, AppSettings.GetInt(-401286506) - origin.Y);

        // The stored size is always the compact client size, because SaveSettings removes the 340
        // details pixels first.
        this.ClientSize = new Size(AppSettings.GetInt(1084385435), AppSettings.GetInt(1938514562));

        // The restored filter index also picks the export format in SaveCurrent, so the last
        // chosen format is offered again.
        this.saveFileDialog.FilterIndex = AppSettings.GetInt(-242470075);

        this.showRawBody = AppSettings.GetBool(722184073);
        this.formatAddress = AppSettings.GetBool(-1589315514);
    }

    private void SaveSettings()
    {
        Rectangle bounds = RectangleToScreen(this.ClientRectangle);
        // In the details view the client area is 340 pixels wider than the compact view; a client
        // width of 620 is stored as 280, so the next start opens compact at the right size.
        if (viewSwitchButton.Pushed)
        {
            bounds.Width -= 340;
        }
        // These keys must match the ones RestoreSettings reads.
        AppSettings.SetInt(-357255066, bounds.Left);
        AppSettings.SetInt(-401286506, bounds.Top);
        AppSettings.SetInt(1084385435, bounds.Width);
        AppSettings.SetInt(1938514562, bounds.Height);

        AppSettings.SetInt(-242470075, this.saveFileDialog.FilterIndex);
    }

    /// <summary>
    /// Re-reads both display flags and redraws the address and body; both calls do nothing while no
    /// message is loaded.
    /// </summary>
    private void OnSettingsChanged(object sender, EventArgs e)
    {
        this.showRawBody = AppSettings.GetBool(722184073);
        this.formatAddress = AppSettings.GetBool(-1589315514);

        this.ShowAddress();
        this.ShowBody();
    }

    private void OnColorsChanged(object sender, EventArgs e)
    {
        this.BackColor = ThemeColors.LightestTone;

        this.addressLabel.ForeColor = this.dateLabel.ForeColor = ThemeColors.DarkestTone;
        this.segmentComboBox.BackColor = ThemeColors.LightestTone;
        this.messageBodyBox.BackColor = ThemeColors.LightestTone;

        this.pduDateBox.BackColor = ThemeColors.LightestTone;
        this.fileDateBox.BackColor = ThemeColors.LightestTone;

        // The body text is black in the details view and the theme's darkest tone in the compact
        // view, the same rule the view toggle applies.
        this.messageBodyBox.ForeColor = (viewSwitchButton.Pushed == true)
            ? Color.Black : ThemeColors.DarkestTone;

        // The header strip is rebuilt from the theme palette here; OnPaintBackground draws it on
        // every repaint.
        this.headerBitmap = ThemeColors.ApplyPaletteTheme(AppResources.GetBitmap("B3AC156"));
    }

    // ‐‐‐‐ : Методы

    private void FillSegmentList()
    {
        // One builder is reused for every item by resetting its Length, rather than allocating a
        // new one per segment.
        StringBuilder builder = new StringBuilder(64);

        this.segmentComboBox.BeginUpdate();
        this.segmentComboBox.Items.Clear();

        for (int i = 0; i < smsFile.SegmentCount(); i++)
        {
            builder.Length = 0;
            builder.Append("Сегмент ");
            builder.Append(smsFile.GetSegment(i).PartNumber);

            // The concatenation reference is shown only for multi-part files, as four hex digits;
            // part 2 with reference 167 gives "Сегмент 2 {00A7}".
            if (smsFile.PartCount() > 1)
            {
                builder.Append(" {");
                builder.Append(smsFile.GetSegment(i).ConcatReference.ToString("X4"));
                builder.Append("}");
            }

            // Memory messages carry no per-segment status; for other files GetStatuses is indexed
            // in step with the segments.
            if (smsFile.GetMessageType() != SmsFile.MessageType.Memory)
            {
                string status;

                builder.Append(" ");
                // Only the codes 7, 3, 1 and 5 have a text; any other value, 0 included, is shown
                // as unspecified.
                switch (smsFile.GetStatuses()[i])
                {
                    case 7:
                        status = "( Сохранён, Не отправлен )";
                        break;

                    case 3:
                        status = "( Получен, Не прочитан )";
                        break;

                    case 1:
                        status = "( Получен, Прочитан )";
                        break;

                    case 5:
                        status = "( Сохранён, Отправлен )";
                        break;

                    default:
                        status = "( Состояние не указано )";
                        break;
                }

                builder.Append(status);
            }

            this.segmentComboBox.Items.Add(builder.ToString());
        }

        // Selecting the last segment raises SelectedIndexChanged, which fills all per-segment
        // panels. On a file with no segments nothing is selected and the panels keep their earlier
        // content.
        if (smsFile.SegmentCount() > 0)
        {
            this.segmentComboBox.SelectedIndex = smsFile.SegmentCount() - 1;
        }

        this.segmentComboBox.EndUpdate();
    }

    private void ShowAddress()
    {
        // The address comes from the selected segment, so this needs a loaded message with at
        // least one segment.
        if (smsFile == null || smsFile.SegmentCount() <= 0)
        {
            return;
        }

        if (this.formatAddress)
        {
            this.addressBox.Text = TextCodec.FormatNumber(smsFile.GetSegment(segmentIndex).Address);
        }
        else
        {
            this.addressBox.Text = smsFile.GetSegment(segmentIndex).Address;
        }

        // The compact view's header label repeats whatever the details box shows, formatted or
        // not.
        this.addressLabel.Text = this.addressBox.Text;
    }

    private void ShowBody()
    {
        // The body is built from the whole file, not from the selected segment, so changing the
        // segment does not change it.
        if (smsFile == null || smsFile.SegmentCount() <= 0)
        {
            return;
        }

        if (this.showRawBody)
        {
            // Returning here keeps the decoded Text from overwriting the raw view.
            this.messageBodyBox.ShowRawData(smsFile.GetRawData());
            return;
        }

        this.messageBodyBox.Text = smsFile.GetText();
    }

    private void UpdateTitle()
    {
        // Files use their entry name. Memory messages have none, so MessageExporter.BuildFileName
        // builds one; the same name becomes the default save name.
        if (smsFile == null)
        {
            displayName = null;
        }
        else if (smsFile.GetMessageType() != SmsFile.MessageType.Memory)
        {
            displayName = smsFile.GetEntry().Name;
        }
        else
        {
            displayName = MessageExporter.BuildFileName(smsFile);
        }

        // While driven by the list window the title is only the message name, which may be null.
        if (viewMode != 0)
        {
            this.Text = displayName;
            return;
        }

        // Standalone, the title is the program title alone, or with the name in brackets once a
        // message is loaded.
        if (displayName == null)
        {
            this.Text = "13.norrador: MoonWalker 0.4";
            return;
        }

        this.Text = string.Concat("13.norrador: MoonWalker 0.4 [", displayName, "]");
    }

    private void UpdateMinimumSize(bool expanded)
    {
        Size size;

        // The expanded minimum is the compact 280 plus the 340-pixel details panel.
        if (expanded == true)
        {
            // Развёрнуто
            size = new Size(620, 350);
        }
        else
        {
            // Свёрнуто
            size = new Size(280, 350);
        }

        // Both sizes pass through AppResources.ScaleSize before becoming the minimum.
        size = AppResources.ScaleSize(size);
        this.MinimumSize = size;
    }

    internal void SetViewMode(int mode)
    {
        // An unchanged mode returns before any button state or title is touched.
        if (viewMode == mode)
            return;

        viewMode = mode;

        switch (mode)
        {
            // In list mode, previous and next move the list window's selection, so they stay
            // enabled; opening files and returning to the list are disabled.
            case 1:
                this.openButton.Enabled = false;
                this.listButton.Enabled = false;
                this.previousButton.Enabled = true;
                this.nextButton.Enabled = true;
                this.MinimizeBox = false;
                break;

            case 0:
                this.openButton.Enabled = true;
                this.listButton.Enabled = true;

                // Standalone, previous and next are enabled whenever a folder list exists, and a
                // list is dropped by LoadSmsFile while in list mode.
                if (folderFiles == null)
                {
                    this.previousButton.Enabled = false;
                    this.nextButton.Enabled = false;
                }
                else
                {
                    this.previousButton.Enabled = true;
                    this.nextButton.Enabled = true;
                }

                this.MinimizeBox = true;
                break;
        }

        // The title depends on viewMode, so it is recomputed after every change.
        this.UpdateTitle();
    }

    internal void SetLayoutMode(int mode)
    {
        // Layout mode 1 hides the file panel and moves the other panels up, making the summary 50
        // pixels taller to hold the memory message counts.
        if (layoutMode == mode)
            return;

        layoutMode = mode;

        // Mode 0 stacks the panels at 0, 115, 230 and 370 (230 plus the 140-pixel header panel).
        // Mode 1 starts the 165-pixel summary at 0 and puts the header at 165 and the coding panel
        // at 305. Any other value is stored but moves nothing.
        switch (mode)
        {
            case 0:
                this.fileInfoPanel.Visible = true;
                this.summaryPanel.Height = 115;
                this.summaryPanel.Top = 115;
                this.headerPanel.Top = 230;
                this.codingPanel.Top = 370;
                break;

            case 1:
                this.fileInfoPanel.Visible = false;
                this.summaryPanel.Height = 165;
                this.summaryPanel.Top = 0;
                this.headerPanel.Top = 165;
                this.codingPanel.Top = 305;
                break;
        }
    }

    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        Graphics graphics = pevent.Graphics;
        int width = base.ClientSize.Width;

        // Paints only the 30-pixel band behind the toolbar. Column 2 of the bitmap is stretched
        // over the middle, and 2-pixel caps come from columns 0 to 1 and 4 to 5; at width 280 the
        // middle covers x 2 to 277.
        Rectangle rectangle = new Rectangle(2, 0, width - 4, 30);

        // Nearest-neighbour sampling keeps the single stretched column a flat colour instead of
        // blending it with its neighbours.
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;

        graphics.DrawImage(this.headerBitmap, rectangle, 2, 0, 1, 30, GraphicsUnit.Pixel);

        rectangle.X = 0; rectangle.Width = 2;
        graphics.DrawImage(this.headerBitmap, rectangle, 0, 0, 2, 30, GraphicsUnit.Pixel);

        rectangle.X = width - 2;
        graphics.DrawImage(this.headerBitmap, rectangle, 4, 0, 2, 30, GraphicsUnit.Pixel);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
    }

    // ‐‐‐‐ : Обработчики событий

    protected override void OnClosing(CancelEventArgs e)
    {
        // In list mode the first close only hides the form and cancels, so the list window can
        // show it again; a close while already hidden goes through.
        if (viewMode == 1)
        {
            if (base.Visible == true)
            {
                base.Visible = false;
                e.Cancel = true;
            }
        }
        else
        {
            // Standalone, closing the form also closes the list window.
            AppResources.ListForm.Close();
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        // SaveSettings is private and in the shown code runs only here, once the window has
        // loaded.
        this.SaveSettings();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        Size clientSize = base.ClientSize;

        // Only the compact view shows the address and date labels, so only it splits the header
        // row between them; a width of 281 gives address 140 and date 141 starting at x 140.
        if (this.viewSwitchButton.Pushed == false)
        {
            this.addressLabel.Width = clientSize.Width / 2;
            this.dateLabel.Left = this.addressLabel.Width;
            this.dateLabel.Width = clientSize.Width - this.addressLabel.Width;
        }

        base.OnSizeChanged(e);
    }

    // ‐‐‐‐ : Методы загрузки записей

    public void OpenFile(string path)
    {
        // Other readers may open the file at the same time. An exception from opening reaches the
        // caller: the toolbar, previous/next or drag-and-drop.
        FileStream fileStream = new FileStream(path,
            FileMode.Open, FileAccess.Read, FileShare.Read);

        // Установка имени файла

        this.filePath = path;

        // Загрузка записи

        SmsFile file = new SmsFile(Path.GetFileName(this.filePath));

        // On a failed load the file is closed and the form keeps its previous display and message,
        // while filePath already refers to the new file, so previous and next walk on from it.
        if (!file.Load(fileStream))
        {
            fileStream.Close();
            return;
        }

        fileStream.Close();

        // LoadSmsFile assigns the same object again.
        this.smsFile = file;

        base.SuspendLayout();

        // Switching to mode 0 first matters: LoadSmsFile clears folderFiles and filePath when it
        // finds viewMode 1.
        this.SetViewMode(0);
        this.LoadSmsFile(this.smsFile);
        this.FillSegmentList();
        this.ShowBody();

        this.saveButton.Enabled = true;
        this.viewSwitchButton.Enabled = true;

        // The watcher follows the folder of the newly opened file.
        this.folderWatcher.Path = Path.GetDirectoryName(this.filePath);
        this.folderWatcher.EnableRaisingEvents = true;
        // The handler is called directly to build folderFiles now, because the watcher reports
        // only later changes; the handler ignores its arguments.
        this.folderWatcher_Changed(null, null);

        base.ResumeLayout();
    }

    /// <summary>
    /// Also the entry point for messages handed over without a file path, as in list mode.
    /// Redrawing of the whole window is frozen until the matching LockWindowUpdate with IntPtr.Zero
    /// at the end.
    /// </summary>
    public void LoadSmsFile(SmsFile file)
    {
        this.smsFile = file;

        NativeMethods.LockWindowUpdate(base.Handle);
        base.SuspendLayout();

        this.UpdateTitle();

        // File messages fill the file panel with type and counts. Memory messages have no file
        // panel, so their counts go into the extra summary rows shown by layout mode 1.
        if (file.GetMessageType() != SmsFile.MessageType.Memory)
        {
            this.typeLabel.Text = this.smsFile.GetMessageType().ToString();
            this.partCountLabel.Text = this.smsFile.PartCount().ToString();
            this.segmentCountLabel.Text = this.smsFile.SegmentCount().ToString();

            this.SetLayoutMode(0);
        }
        else
        {
            this.memoryPartCountLabel.Text = this.smsFile.PartCount().ToString();
            this.memorySegmentCountLabel.Text = this.smsFile.SegmentCount().ToString();

            this.SetLayoutMode(1);
        }

        // In list mode the folder state is dropped, so after a later switch to mode 0 previous and
        // next stay disabled until a file is opened.
        if (viewMode == 1)
        {
            folderFiles = null;
            filePath = null;
        }

        this.FillSegmentList();
        this.ShowBody();

        this.saveButton.Enabled = true;
        this.viewSwitchButton.Enabled = true;

        base.ResumeLayout();

        NativeMethods.LockWindowUpdate(IntPtr.Zero);
    }

    // ‐‐‐‐ : Методы описания полей

    private void DescribeDataCoding()
    {
        // The class label, alphabet label and several captions depend on the selected segment's
        // coding group. Flag box n is checked exactly when bit n of the value is set; a value of 8
        // checks only codingFlag3Box.
        SmsPdu.PduStatus coding = smsFile.GetSegment(segmentIndex).DataCoding;
        bool hasClass = false;
        bool isWaiting = false;

        // Группа кодирования
        switch (coding.CodingGroup())
        {
            case SmsPdu.StatusFlags.GeneralGroup:
                this.codingGroupLabel.Text = "General";
                this.codingFlag3Box.Text = string.Empty;
                this.codingFlag4Box.Text = "Message Class Indicator";
                this.codingFlag5Box.Text = "Compression";
                hasClass = true;
                break;

            case SmsPdu.StatusFlags.DataClassGroup:
                this.codingGroupLabel.Text = "Data Coding, Message Class";
                this.codingFlag3Box.Text = "Reserved";
                this.codingFlag4Box.Text = "Coding Group";
                this.codingFlag5Box.Text = string.Empty;
                hasClass = true;
                break;

            case SmsPdu.StatusFlags.ReservedGroup:
                this.codingGroupLabel.Text = "Reserved";
                break;

            case SmsPdu.StatusFlags.WaitingDiscardGroup:
                this.codingGroupLabel.Text = "Message Waiting: Discard";
                isWaiting = true;
                break;

            case SmsPdu.StatusFlags.WaitingStoreGroup:
            case SmsPdu.StatusFlags.WaitingStoreUcs2Group:
                this.codingGroupLabel.Text = "Message Waiting: Store";
                isWaiting = true;
                break;
        }

        // MessageClass, IndicationType and Alphabet return StatusFlags members, which are matched
        // against None and Code1 to Code3 or the alphabet members.
        if (hasClass)
        {
            // Класс сообщения
            if (!coding.HasMessageClass())
            {
                this.messageClassLabel.Text = "Not present";
            }
            else
            {
                switch (coding.MessageClass())
                {
                    case SmsPdu.StatusFlags.None:
                        this.messageClassLabel.Text = "Class 0 ( FLASH )";
                        break;

                    case SmsPdu.StatusFlags.Code1:
                        this.messageClassLabel.Text = "Class 1 ( SE )";
                        break;

                    case SmsPdu.StatusFlags.Code2:
                        this.messageClassLabel.Text = "Class 2 ( SIM )";
                        break;

                    case SmsPdu.StatusFlags.Code3:
                        this.messageClassLabel.Text = "Class 3 ( TE )";
                        break;
                }
            }

            this.codingFlag0Box.Text = "Message Class";
            this.codingFlag1Box.Text = string.Empty;
            this.codingFlag2Box.Text = "Alphabet";
        }
        else if (isWaiting)
        {
            // Тип ожидающего сообщения
            switch (coding.IndicationType())
            {
                case SmsPdu.StatusFlags.None:
                    this.messageClassLabel.Text = "Voicemail";
                    break;

                case SmsPdu.StatusFlags.Code1:
                    this.messageClassLabel.Text = "Fax";
                    break;

                case SmsPdu.StatusFlags.Code2:
                    this.messageClassLabel.Text = "E-mail";
                    break;

                case SmsPdu.StatusFlags.Code3:
                    this.messageClassLabel.Text = "Other";
                    break;
            }

            this.codingFlag0Box.Text = "Waiting Message";
            this.codingFlag1Box.Text = string.Empty;
            this.codingFlag2Box.Text = "Reserved";
            this.codingFlag3Box.Text = "Active";
            this.codingFlag4Box.Text = "Coding Group";
            this.codingFlag5Box.Text = string.Empty;
        }

        // Алфавит
        switch (coding.Alphabet())
        {
            case SmsPdu.StatusFlags.None:
                this.alphabetLabel.Text = "GSM 7-bit";
                break;

            case SmsPdu.StatusFlags.Alphabet8Bit:
                this.alphabetLabel.Text = "Custom 8-bit";
                break;

            case SmsPdu.StatusFlags.AlphabetUcs2:
                this.alphabetLabel.Text = "UCS2 16-bit";
                break;
        }

        // Обработка битовых флажков

        this.codingFlag0Box.Checked = ((coding.value & 1) != 0);
        this.codingFlag1Box.Checked = ((coding.value & 2) != 0);
        this.codingFlag2Box.Checked = ((coding.value & 4) != 0);
        this.codingFlag3Box.Checked = ((coding.value & 8) != 0);
        this.codingFlag4Box.Checked = ((coding.value & 16) != 0);
        this.codingFlag5Box.Checked = ((coding.value & 32) != 0);
        this.codingFlag6Box.Checked = ((coding.value & 64) != 0);
        this.codingFlag7Box.Checked = ((coding.value & 128) != 0);
    }

    private void DescribeHeader()
    {
        // Reads the selected segment's header. The PDU type sets the type label, and only
        // SMS-SUBMIT shows a validity period format. Flag box n mirrors bit n of header.flags, as
        // in DescribeDataCoding.
        SmsPdu.PduHeader header = smsFile.GetSegment(segmentIndex).Header;

        // Тип PDU

        switch (header.MessageType())
        {
            case SmsPdu.MessageType.StatusReport:
                this.pduTypeLabel.Text = "SMS-STATUS-REPORT";
                this.validityFormatLabel.Text = string.Empty;
                break;

            case SmsPdu.MessageType.Deliver:
                this.pduTypeLabel.Text = "SMS-DELIVER";
                this.validityFormatLabel.Text = string.Empty;
                break;

            case SmsPdu.MessageType.Submit:
                this.pduTypeLabel.Text = "SMS-SUBMIT";

                // ValidityFormat's result is matched against MessageType members, and Deliver
                // among them is shown as Not present.
                switch (header.ValidityFormat())
                {
                    case SmsPdu.MessageType.Deliver:
                        this.validityFormatLabel.Text = "Not present";
                        break;

                    case SmsPdu.MessageType.ValidityRelative:
                        this.validityFormatLabel.Text = "Relative";
                        break;

                    case SmsPdu.MessageType.ValidityEnhanced:
                        this.validityFormatLabel.Text = "Enhanced";
                        break;

                    case SmsPdu.MessageType.ValidityAbsolute:
                        this.validityFormatLabel.Text = "Absolute";
                        break;
                }
                break;

            // An unknown PDU type clears both labels, while the flag boxes below are still set
            // from the raw bits.
            default:
                this.pduTypeLabel.Text = string.Empty;
                this.validityFormatLabel.Text = string.Empty;
                break;
        }

        // Обработка битовых флажков

        this.headerFlag0Box.Checked = ((header.flags & 1) != 0);
        this.headerFlag1Box.Checked = ((header.flags & 2) != 0);
        this.headerFlag2Box.Checked = ((header.flags & 4) != 0);
        this.headerFlag3Box.Checked = ((header.flags & 8) != 0);
        this.headerFlag4Box.Checked = ((header.flags & 16) != 0);
        this.headerFlag5Box.Checked = ((header.flags & 32) != 0);
        this.headerFlag6Box.Checked = ((header.flags & 64) != 0);
        this.headerFlag7Box.Checked = ((header.flags & 128) != 0);
    }

    // ‐‐‐‐ : Методы сохранения

    private void SaveCurrent()
    {
        // FilterIndex is 1-based in the order of the save filter. It is mapped to the exporter's
        // format code as 1 to 0, 2 to 1, 3 to 4 and 4 to 5, and any other value is passed
        // unchanged.
        int format = this.saveFileDialog.FilterIndex;
        string extension;

        switch (format)
        {
            case 1:
                // For the message format the extension follows the first segment: .smo for
                // SMS-SUBMIT, .smi otherwise, replacing whatever the user typed.
                if (smsFile.GetSegment(0).Header.MessageType() != SmsPdu.MessageType.Submit)
                {
                    extension = ".smi";
                }
                else
                {
                    extension = ".smo";
                }

                this.saveFileDialog.FileName = Path.ChangeExtension(this.saveFileDialog.FileName, extension);
                format--;
                break;

            case 2:
                format--;
                break;

            case 3:
            case 4:
                format++;
                break;
        }

        MessageExporter.SaveMessageToFile(smsFile, format, this.saveFileDialog.FileName, null);
    }

    // ‐‐‐‐ : Методы описания представления

    private void ShowSegmentDetails()
    {
        // Fills the summary for the selected segment and then the header and coding panels. The
        // type-specific Show*Fields run after it and may override some of these fields.
        this.ShowAddress();

        // Дата сегмента
        if (smsFile.GetSegment(segmentIndex).Timestamp != DateTime.MinValue)
        {
            this.pduDateBox.Enabled = true;
            this.pduDateBox.Text = smsFile.GetSegment(segmentIndex).Timestamp.ToString("dd.MM.yyyy в HH:mm:ss");
        }
        else
        {
            this.pduDateBox.Enabled = false;
            this.pduDateBox.Text = "< не доступно >";
        }

        // Дата файла
        if (smsFile.GetMessageType() != SmsFile.MessageType.Memory && smsFile.GetTimestamp() != DateTime.MinValue)
        {
            this.fileDateBox.Enabled = true;
            this.fileDateBox.Text = smsFile.GetTimestamp().ToString("dd.MM.yyyy в HH:mm:ss");
        }
        else
        {
            this.fileDateBox.Enabled = false;
            this.fileDateBox.Text = "< не доступно >";
        }

        this.serviceCenterBox.Text = smsFile.GetSegment(segmentIndex).ServiceCenter;

        this.DescribeHeader();
        this.DescribeDataCoding();
    }

    private void ShowDeliverFields()
    {
        // Renames the header flag captions whose bits mean something else in deliver-type PDUs.
        this.headerFlag2Box.Text = "More Messages to Send";
        this.headerFlag3Box.Text = string.Empty;
        this.headerFlag5Box.Text = "Status Report";

        // The header date prefers the file timestamp for file messages and falls back to the
        // timestamp of GetSegment(-1); it stays empty if both are MinValue.
        DateTime time = DateTime.MinValue;

        if (smsFile.GetMessageType() != SmsFile.MessageType.Memory)
        {
            time = smsFile.GetTimestamp();
        }

        if (time == DateTime.MinValue)
        {
            time = smsFile.GetSegment(-1).Timestamp;
        }

        if (time != DateTime.MinValue)
        {
            this.dateLabel.Text = time.ToString(MessageExporter.HtmlTimeFormat);
        }
        else
        {
            this.dateLabel.Text = string.Empty;
        }

        // Deliver and status-report segments show a sender and a time stamp, and have no validity
        // period.
        this.addressCaptionLabel.Text = "Отправитель";
        this.timeCaptionLabel.Text = "Оттиск времени";
        this.validityLabel.Enabled = false;
        this.validityLabel.Text = "< не применимо >";
    }

    private void ShowSubmitFields()
    {
        // Submit segments carry a validity period, so boxes 2, 3 and 5 are renamed for it.
        this.headerFlag2Box.Text = "Reject Duplicates";
        this.headerFlag3Box.Text = "Validity Period Format";
        this.headerFlag5Box.Text = "Status Report Request";

        // This overrides the segment date that ShowSegmentDetails has just written.
        this.pduDateBox.Enabled = false;
        this.pduDateBox.Text = "< не доступно >";

        if (smsFile.GetMessageType() != SmsFile.MessageType.Memory && smsFile.GetTimestamp() != DateTime.MinValue)
        {
            this.dateLabel.Text = smsFile.GetTimestamp().ToString(MessageExporter.HtmlTimeFormat);
        }
        else
        {
            this.dateLabel.Text = string.Empty;
        }

        this.addressCaptionLabel.Text = "Получатель";
        this.timeCaptionLabel.Text = "Сохранено";
        this.validityLabel.Enabled = true;
        // The validity period of the selected segment is shown as a duration through
        // RussianUnitFormatter.FormatDuration.
        this.validityLabel.Text = RussianUnitFormatter.FormatDuration(smsFile.GetSegment(segmentIndex).Validity);
    }

    private void segmentComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
        // segmentIndex must be stored before any describe method runs, since they all read it.
        segmentIndex = this.segmentComboBox.SelectedIndex;
        this.ShowSegmentDetails();

        // Status reports share the deliver layout. Any other type leaves the captions from the
        // previous segment.
        switch (smsFile.GetSegment(segmentIndex).Header.MessageType())
        {
            case SmsPdu.MessageType.Submit:
                this.ShowSubmitFields();
                break;

            case SmsPdu.MessageType.Deliver:
                this.ShowDeliverFields();
                break;

            case SmsPdu.MessageType.StatusReport:
                this.ShowDeliverFields();
                break;
        }
    }

    // ‐‐‐‐ : Обработчики событий

    private void toolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
    {
        int index;
        Size clientSize;

        // Buttons are identified by their position in the toolbar, separators included (2, 5 and
        // 6), so reordering the AddRange list changes what each case does.
        switch (this.toolBar.Buttons.IndexOf(e.Button))
        {
            case 0:
                // Открыть

                if (this.openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    this.OpenFile(this.openFileDialog.FileName);
                }
                break;

            // The default save name strips the extension from a file's name; a memory message's
            // built name is used as it is.
            case 1:
                // Сохранить

                if (smsFile.GetMessageType() != SmsFile.MessageType.Memory)
                {
                    this.saveFileDialog.FileName = Path.GetFileNameWithoutExtension(this.displayName);
                }
                else
                {
                    this.saveFileDialog.FileName = this.displayName;
                }

                if (this.saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    this.SaveCurrent();
                }
                break;

            case 3:
                // Предыдущее сообщение

                switch (this.viewMode)
                {
                    case 0:
                        // Previous wraps around. A file not found in the list opens the first
                        // entry, and the first entry opens the last; with 5 files, index 0 becomes
                        // 5 and opens entry 4.
                        index = Array.IndexOf(this.folderFiles, this.filePath);

                        if (index == -1)
                        {
                            index = 1;
                        }
                        else if (index == 0)
                        {
                            index = this.folderFiles.Length;
                        }

                        this.OpenFile(this.folderFiles[index - 1]);
                        break;

                    case 1:
                        AppResources.ListForm.SelectPreviousItem();
                        break;
                }
                break;

            case 4:
                // Следующее сообщение

                switch (this.viewMode)
                {
                    case 0:
                        // Next wraps around. From the last entry, or from a file not in the list,
                        // index becomes -1 and entry 0 opens; with 5 files, index 4 opens entry 0.
                        index = Array.IndexOf(this.folderFiles, this.filePath);

                        if (index == -1 || index + 1 == this.folderFiles.Length)
                        {
                            index = -1;
                        }

                        this.OpenFile(this.folderFiles[index + 1]);
                        break;

                    case 1:
                        AppResources.ListForm.SelectNextItem();
                        break;
                }
                break;

            // This form hides and the list window takes over; mode 1 then makes previous and next
            // drive the list.
            case 7:
                // Переход к списку

                base.Visible = false;
                AppResources.ListForm.Visible = true;
                this.SetViewMode(1);
                return;

            case 8:
                // Переключить режим отображения

                base.SuspendLayout();

                // When ButtonClick fires, Pushed already holds the new toggle state, so true means
                // expand.
                if (this.viewSwitchButton.Pushed == true)
                {
                    // Раскрыть окно до подробного режима

                    base.Width += 340;
                    this.UpdateMinimumSize(true);

                    clientSize = base.ClientSize;

                    this.addressLabel.Visible = this.dateLabel.Visible = false;

                    this.messageBodyBox.Top = 30;
                    this.messageBodyBox.Height = clientSize.Height - 30;
                    this.messageBodyBox.Width = clientSize.Width - 340;
                    this.messageBodyBox.ForeColor = Color.Black;

                    this.segmentComboBox.Visible = true;
                    this.detailsPanel.Visible = true;
                }
                else
                {
                    // Свернуть подробный режим

                    this.segmentComboBox.Visible = false;
                    this.detailsPanel.Visible = false;
                    this.UpdateMinimumSize(false);
                    base.Width -= 340;

                    clientSize = base.ClientSize;

                    this.addressLabel.Visible = this.dateLabel.Visible = true;

                    this.messageBodyBox.Top = 53;
                    this.messageBodyBox.Height = clientSize.Height - 53;
                    this.messageBodyBox.Width = clientSize.Width;
                    this.messageBodyBox.ForeColor = this.addressLabel.ForeColor;
                }

                base.ResumeLayout();
                break;
        }
    }

    private void folderWatcher_Changed(object sender, FileSystemEventArgs e)
    {
        string[] incoming, outgoing;

        // .smi files come first and .smo files follow them. With 3 incoming and 2 outgoing the
        // list has 5 entries, and the outgoing ones sit at 3 and 4.
        incoming = Directory.GetFiles(folderWatcher.Path, "*.smi");
        outgoing = Directory.GetFiles(folderWatcher.Path, "*.smo");
        this.folderFiles = new string[incoming.Length + outgoing.Length];

        if (incoming.Length > 0)
        {
            // Входящие
            incoming.CopyTo(this.folderFiles, 0);
        }

        if (outgoing.Length > 0)
        {
            // Исходящие : после входящих
            Array.Copy(outgoing, 0, this.folderFiles, incoming.Length, outgoing.Length);
        }

        // An empty folder disables previous and next, since they would index an empty array.
        if (this.folderFiles.Length < 1)
        {
            this.previousButton.Enabled = false;
            this.nextButton.Enabled = false;
            return;
        }

        this.previousButton.Enabled = true;
        this.nextButton.Enabled = true;
    }

    // ‐‐‐‐ : Перетаскивание

    private void OnFileDragDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped path is opened.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            this.OpenFile(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
        }
    }

    private void OnFileDragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

            // Only the first dropped path is checked, and the match is case-sensitive. Any other
            // drag keeps the default effect, so the drop is refused.
            if (files[0].EndsWith(".smi") || files[0].EndsWith(".smo"))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }
    }
}
