/*
 * Presents the application's settings in a fixed-size dialog: an owner-drawn list on the left
 * picks one of five overlapping pages, and each page holds check boxes, combos or a path box bound
 * to AppSettings entries. The constructor builds the controls, fills the port and scheme combos
 * and follows ThemeColors changes. Each time the dialog is shown without a pending acceptance,
 * SetVisibleCore copies the stored values into the controls through the four Load methods. OK
 * writes every control back through the matching Save methods and then calls
 * AppSettings.RaiseSettingsChanged, while Cancel only closes, so edits are dropped and reloaded on
 * the next showing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class SettingsDialog : Form
{
	private ListBox pageList;
	private ScrollableControl viewPage;
	private ScrollableControl connectionPage;
	private ScrollableControl syncPage;
	private ScrollableControl exportPage;
	private ScrollableControl aboutPage;
	private GroupPanel displayGroup;
	private GroupPanel onConnectGroup;
	private CheckBox replaceNumbersCheck;
	private CheckBox useFormattingCheck;
	private CheckBox replaceInTextCheck;
	private CheckBox ignoreNullCheck;
	private CheckBox applyToUnicodeCheck;
	private CheckBox connectOnStartCheck;
	private CheckBox syncClockCheck;
	private CheckBox syncArchiveCheck;
	private CheckBox readAllCheck;
	private AlignedLabel pathLabel;
	private AlignedLabel aboutTitleLabel;
	private StyledButton okButton;
	private StyledButton cancelButton;
	private ComboBox portCombo;
	private TextBox archiveRootBox;
	private StyledButton browseButton;
	/// <summary>
	/// Holds the archive path as well as browsing for it. LoadSyncSettings seeds SelectedPath and
	/// SaveSyncSettings reads it back, so the read-only text box only mirrors this value.
	/// </summary>
	private FolderBrowserDialog folderDialog;
	private LinkLabel forumLink;
	private AlignedLabel aboutTextLabel;
	private GroupPanel txtGroup;
	private GroupPanel htmlGroup;
	private GroupPanel xmlGroup;
	private CheckBox showTooltipsCheck;
	private CheckBox systemColorsCheck;
	private CheckBox lowSpeedCheck;
	private AlignedLabel portLabel;
	private CheckBox initOnlyCheck;
	private GroupPanel transliterationGroup;
	private CheckBox reverseTransliterationCheck;
	private ComboBox schemeCombo;
	private CheckBox sentenceCaseCheck;
	private CheckBox skipReportsCheck;
	private CheckBox useLoadedCheck;
	private CheckBox currentOnlyCheck;
	private CheckBox exportSkipReportsCheck;
	private CheckBox htmlOptionCheck;
	private CheckBox htmlReplaceNumbersCheck;
	private CheckBox xmlBinaryCheck;
	private CheckBox xmlReplaceNumbersCheck;
	private CheckBox txtOptionCheck;
	private CheckBox txtReplaceNumbersCheck;
	private System.ComponentModel.Container components;
	/// <summary>
	/// Panels indexed by pageList.SelectedIndex, so entry i must be the page for list item i.
	/// </summary>
	private ScrollableControl[] pages;
	/// <summary>
	/// Set by OK and cleared by Cancel. While true, SetVisibleCore skips reloading from
	/// AppSettings, so a later showing keeps the controls as they were when OK was pressed.
	/// </summary>
	private bool accepted;
	
	/// <summary>
	/// The order of the steps matters. The combos are filled before any Load method runs, and pages
	/// is assigned before SelectedIndex is set, because setting SelectedIndex raises
	/// SelectedIndexChanged and OnPageListSelectedIndexChanged indexes into pages.
	/// </summary>
	public SettingsDialog ()
	{
		InitializeComponent ();
		this.Font = AppResources.DefaultFont;
		this.Icon = AppResources.AppIcon;
		// Set again now that the border style and control box are final: a frame computed before
		// them (as Mono does) would leave the client area short of the buttons.
		this.ClientSize = new Size (430, 275);
		// In the order of the page list items, which OnPageListSelectedIndexChanged indexes by.
		pages = new ScrollableControl [] { viewPage, connectionPage, syncPage, exportPage, aboutPage };
		// Runs before the first showing, because LoadViewSettings and LoadConnectionSettings
		// select combo items by index or text and need the items to exist.
		FillPortsAndSchemes ();
		// Subscribes for the life of the ThemeColors event, so later theme changes repaint this
		// form's tones while it exists.
		ThemeColors.AddColorsChanged (new EventHandler (this.OnColorsChanged));
		// Applies the current tones at once instead of waiting for the first change notification.
		OnColorsChanged (null, null);
		// Starts on the view page. This fires OnPageListSelectedIndexChanged, which brings
		// pages[0] in front of the other stacked panels.
		pageList.SelectedIndex = 0;
		aboutTitleLabel.Text = "SMS для телефонов Siemens";
		aboutTextLabel.Text = "Чтение SMS из памяти и архива телефона через COM-порт.\n\n" +
			"Просмотр сообщений из файлов .smi и .smo, включая форматирование текста, звуки и анимации.\n\n" +
			"Синхронизация сообщений телефона с локальным архивом.\n\n" +
			"Экспорт сообщений в TXT, HTML, XML и SMI/SMO.";
		forumLink.Text = "Форум";
		// Mono's LinkLabel draws no text aligned to the bottom, so the link itself moves down to
		// where that alignment put its text.
		forumLink.TextAlign = ContentAlignment.TopLeft;
		// The bounds put the link 18 pixels lower and 17 high, inside the 35-pixel band that
		// InitializeComponent gave it from y 200.
		forumLink.Bounds = new Rectangle (0, 218, 295, 17);
	}
	/// <summary>
	/// Releases the component container only on explicit disposal, then lets Form dispose its child
	/// controls.
	/// </summary>
	protected override void Dispose (bool disposing)
	{
		if (disposing)
		{
			if (components != null)
			{
				components.Dispose ();
			}
		}
		base.Dispose (disposing);
	}
	/// <summary>
	/// Ignores both arguments, so the constructor can call it with nulls. Only the form background
	/// and the about-page title take theme tones.
	/// </summary>
	private void OnColorsChanged (object sender, EventArgs e)
	{
		this.BackColor = ThemeColors.LightTone;
		aboutTitleLabel.BackColor = ThemeColors.DarkTone;
		aboutTitleLabel.ForeColor = ThemeColors.LightestTone;
	}
	
	/// <summary>
	/// Fills portCombo with nine entries, COM1 to COM9, in that fixed order, so that item index + 1
	/// equals the port number stored by SaveConnectionSettings. A port listed in the registry also
	/// shows its device name. Then it fills schemeCombo with TransformRegistry names, or disables
	/// it when there are none.
	/// </summary>
	private void FillPortsAndSchemes ()
	{
		// Each value under SERIALCOMM names a serial device and holds the COM name Windows
		// assigned to it. The key is opened read-only and may be absent, which yields null.
		Microsoft.Win32.RegistryKey portsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("HARDWARE\\DEVICEMAP\\SERIALCOMM", false);
		string[] deviceNames = null;
		string[] portNames = null;
		System.Text.StringBuilder builder = new System.Text.StringBuilder ();
		// When the key is missing or empty, both arrays stay null and every port is listed without
		// a device name.
		if (portsKey != null && portsKey.ValueCount > 0)
		{
			// deviceNames and portNames are kept parallel: portNames[i] is the COM name stored
			// under deviceNames[i].
			deviceNames = portsKey.GetValueNames ();
			portNames = new string [deviceNames.Length];
			for (int i = 0; i < deviceNames.Length; i++)
			{
				portNames [i] = (string) portsKey.GetValue (deviceNames [i]);
			}
		}
		if (portsKey != null)
			portsKey.Close ();
		// The builder keeps the prefix "COM" across iterations. Only the part after it is
		// rewritten each time.
		builder.Append ("COM");
		for (int port = 1; port < 10; port++)
		{
			// Cuts the builder back to "COM", removing the previous port number and any appended
			// device name.
			builder.Length = 3;
			builder.Append (port.ToString ());
			// Finds which registry entry, if any, maps to this COM name. Only ports 1 to 9 are
			// looked up, so a device on COM10 or higher is never shown.
			int index = portNames == null ? -1 : Array.IndexOf (portNames, builder.ToString ());
			if (deviceNames != null && index != -1)
			{
				builder.Append (": ");
				// Drops the first eight characters of the value name. For example, a value
				// "\Device\Serial0" holding "COM1" produces the entry "COM1: Serial0".
				builder.Append (deviceNames [index].Substring (8));
			}
			portCombo.Items.Add (builder.ToString ());
		}
		string[] schemeNames = TransformRegistry.GetNames ();
		// With no schemes, the combo stays empty and disabled. LoadViewSettings then leaves it
		// with no selection, and SaveViewSettings stores 0.
		if (schemeNames.Length == 0)
		{
			schemeCombo.Enabled = false;
			return;
		}
		for (int i = 0; i < schemeNames.Length; i++)
		{
			schemeCombo.Items.Add (schemeNames [i]);
		}
	}
	
	/// <summary>
	/// Builds every control and places it by absolute pixel coordinates. The five pages share the
	/// same bounds at the right of the list, and OK and Cancel sit below them. Layout is suspended
	/// on each container while children are added and resumed without a forced pass at the end.
	/// </summary>
	private void InitializeComponent ()
	{
		okButton = new StyledButton ();
		cancelButton = new StyledButton ();
		pageList = new ListBox ();
		applyToUnicodeCheck = new CheckBox ();
		displayGroup = new GroupPanel ();
		useFormattingCheck = new CheckBox ();
		replaceNumbersCheck = new CheckBox ();
		replaceInTextCheck = new CheckBox ();
		ignoreNullCheck = new CheckBox ();
		onConnectGroup = new GroupPanel ();
		syncClockCheck = new CheckBox ();
		syncArchiveCheck = new CheckBox ();
		readAllCheck = new CheckBox ();
		portCombo = new ComboBox ();
		connectOnStartCheck = new CheckBox ();
		viewPage = new ScrollableControl ();
		showTooltipsCheck = new CheckBox ();
		systemColorsCheck = new CheckBox ();
		transliterationGroup = new GroupPanel ();
		sentenceCaseCheck = new CheckBox ();
		reverseTransliterationCheck = new CheckBox ();
		schemeCombo = new ComboBox ();
		connectionPage = new ScrollableControl ();
		portLabel = new AlignedLabel ();
		lowSpeedCheck = new CheckBox ();
		initOnlyCheck = new CheckBox ();
		syncPage = new ScrollableControl ();
		browseButton = new StyledButton ();
		pathLabel = new AlignedLabel ();
		archiveRootBox = new TextBox ();
		skipReportsCheck = new CheckBox ();
		useLoadedCheck = new CheckBox ();
		currentOnlyCheck = new CheckBox ();
		exportPage = new ScrollableControl ();
		exportSkipReportsCheck = new CheckBox ();
		htmlGroup = new GroupPanel ();
		htmlOptionCheck = new CheckBox ();
		htmlReplaceNumbersCheck = new CheckBox ();
		xmlGroup = new GroupPanel ();
		xmlBinaryCheck = new CheckBox ();
		xmlReplaceNumbersCheck = new CheckBox ();
		txtGroup = new GroupPanel ();
		txtOptionCheck = new CheckBox ();
		txtReplaceNumbersCheck = new CheckBox ();
		aboutTitleLabel = new AlignedLabel ();
		aboutPage = new ScrollableControl ();
		aboutTextLabel = new AlignedLabel ();
		forumLink = new LinkLabel ();
		folderDialog = new FolderBrowserDialog ();
		displayGroup.SuspendLayout ();
		onConnectGroup.SuspendLayout ();
		viewPage.SuspendLayout ();
		transliterationGroup.SuspendLayout ();
		connectionPage.SuspendLayout ();
		syncPage.SuspendLayout ();
		exportPage.SuspendLayout ();
		htmlGroup.SuspendLayout ();
		xmlGroup.SuspendLayout ();
		txtGroup.SuspendLayout ();
		aboutPage.SuspendLayout ();
		SuspendLayout ();
		okButton.Location = new Point (260, 245);
		okButton.Name = "_ok";
		okButton.Size = new Size (75, 25);
		okButton.TabIndex = 2;
		okButton.Text = "OK";
		okButton.Click += new EventHandler (this.OnOkClick);
		cancelButton.Location = new Point (345, 245);
		cancelButton.Name = "_cancel";
		cancelButton.Size = new Size (80, 25);
		cancelButton.TabIndex = 1;
		cancelButton.Text = "Отмена";
		cancelButton.Click += new EventHandler (this.OnCancelClick);
		pageList.BackColor = Color.White;
		pageList.BorderStyle = BorderStyle.FixedSingle;
		// Rows are painted by OnPageListDrawItem. The 24-pixel height leaves room for the icon
		// drawn 4 pixels and the text drawn 5 pixels below each row's top.
		pageList.DrawMode = DrawMode.OwnerDrawFixed;
		pageList.ForeColor = Color.Black;
		// Keeps the list exactly 235 pixels tall, level with the page panels, instead of shrinking
		// it to a whole number of 24-pixel rows.
		pageList.IntegralHeight = false;
		pageList.ItemHeight = 24;
		pageList.Items.AddRange (new object [] {"Вид", "Соединение", "Синхронизация", "Экспорт", "О Программе"});
		pageList.Location = new Point (5, 5);
		pageList.Name = "_list";
		pageList.Size = new Size (120, 235);
		pageList.TabIndex = 1;
		pageList.DrawItem += new DrawItemEventHandler (this.OnPageListDrawItem);
		pageList.SelectedIndexChanged += new EventHandler (this.OnPageListSelectedIndexChanged);
		applyToUnicodeCheck.FlatStyle = FlatStyle.System;
		applyToUnicodeCheck.Location = new Point (10, 40);
		applyToUnicodeCheck.Name = "_c_1_5";
		applyToUnicodeCheck.Size = new Size (280, 15);
		applyToUnicodeCheck.TabIndex = 0;
		applyToUnicodeCheck.Text = "Применять к UNICODE-сообщениям";
		displayGroup.Controls.Add (useFormattingCheck);
		displayGroup.Controls.Add (replaceNumbersCheck);
		displayGroup.Controls.Add (replaceInTextCheck);
		displayGroup.Controls.Add (ignoreNullCheck);
		displayGroup.Location = new Point (0, 40);
		displayGroup.Name = "groupBox1";
		displayGroup.Size = new Size (295, 100);
		displayGroup.TabIndex = 0;
		displayGroup.TabStop = false;
		displayGroup.Text = "Отображение сообщения";
		displayGroup.SetTextAlign (HorizontalAlignment.Left);
		// These checked defaults show only until SetVisibleCore calls LoadViewSettings, which
		// overwrites them with stored values.
		useFormattingCheck.Checked = true;
		useFormattingCheck.CheckState = CheckState.Checked;
		useFormattingCheck.FlatStyle = FlatStyle.System;
		useFormattingCheck.Location = new Point (10, 15);
		useFormattingCheck.Name = "_c_1_1";
		useFormattingCheck.Size = new Size (280, 15);
		useFormattingCheck.TabIndex = 0;
		useFormattingCheck.Text = "Использовать форматирование текста";
		replaceNumbersCheck.Checked = true;
		replaceNumbersCheck.CheckState = CheckState.Checked;
		replaceNumbersCheck.FlatStyle = FlatStyle.System;
		replaceNumbersCheck.Location = new Point (10, 35);
		replaceNumbersCheck.Name = "_c_1_2";
		replaceNumbersCheck.Size = new Size (280, 15);
		replaceNumbersCheck.TabIndex = 0;
		replaceNumbersCheck.Text = "Заменять номера телефона именами";
		replaceInTextCheck.Enabled = false;
		replaceInTextCheck.FlatStyle = FlatStyle.System;
		replaceInTextCheck.Location = new Point (20, 55);
		replaceInTextCheck.Name = "_c_1_3";
		replaceInTextCheck.Size = new Size (270, 15);
		replaceInTextCheck.TabIndex = 0;
		replaceInTextCheck.Text = "Также в тексте сообщения";
		ignoreNullCheck.Checked = true;
		ignoreNullCheck.CheckState = CheckState.Checked;
		ignoreNullCheck.FlatStyle = FlatStyle.System;
		ignoreNullCheck.Location = new Point (10, 75);
		ignoreNullCheck.Name = "_c_1_4";
		ignoreNullCheck.Size = new Size (280, 15);
		ignoreNullCheck.TabIndex = 0;
		ignoreNullCheck.Text = "Игнорировать 0x00";
		onConnectGroup.Controls.Add (syncClockCheck);
		onConnectGroup.Controls.Add (syncArchiveCheck);
		onConnectGroup.Controls.Add (readAllCheck);
		onConnectGroup.Location = new Point (0, 95);
		onConnectGroup.Name = "groupBox3";
		onConnectGroup.Size = new Size (295, 80);
		onConnectGroup.TabIndex = 3;
		onConnectGroup.TabStop = false;
		onConnectGroup.Text = "При подключении";
		onConnectGroup.SetTextAlign (HorizontalAlignment.Left);
		syncClockCheck.FlatStyle = FlatStyle.System;
		syncClockCheck.Location = new Point (10, 15);
		syncClockCheck.Name = "_c_2_2";
		syncClockCheck.Size = new Size (280, 15);
		syncClockCheck.TabIndex = 0;
		syncClockCheck.Text = "Синхронизировать часы";
		syncArchiveCheck.FlatStyle = FlatStyle.System;
		syncArchiveCheck.Location = new Point (10, 35);
		syncArchiveCheck.Name = "_c_2_3";
		syncArchiveCheck.Size = new Size (280, 15);
		syncArchiveCheck.TabIndex = 0;
		syncArchiveCheck.Text = "Синхронизировать локальный архив";
		readAllCheck.FlatStyle = FlatStyle.System;
		readAllCheck.Location = new Point (10, 55);
		readAllCheck.Name = "_c_2_4";
		readAllCheck.Size = new Size (280, 15);
		readAllCheck.TabIndex = 0;
		readAllCheck.Text = "Читать все сообщения";
		// A drop-down list allows only the nine entries added by FillPortsAndSchemes, so
		// SelectedIndex always corresponds to a port number from 1 to 9, or is -1.
		portCombo.DropDownStyle = ComboBoxStyle.DropDownList;
		portCombo.Location = new Point (5, 15);
		portCombo.Name = "_ports";
		portCombo.Size = new Size (290, 21);
		portCombo.TabIndex = 2;
		connectOnStartCheck.FlatStyle = FlatStyle.System;
		connectOnStartCheck.Location = new Point (5, 40);
		connectOnStartCheck.Name = "_c_2_1";
		connectOnStartCheck.Size = new Size (285, 15);
		connectOnStartCheck.TabIndex = 0;
		connectOnStartCheck.Text = "Подключаться при запуске";
		viewPage.Controls.Add (displayGroup);
		viewPage.Controls.Add (showTooltipsCheck);
		viewPage.Controls.Add (systemColorsCheck);
		viewPage.Controls.Add (transliterationGroup);
		// All five pages use this same location and size, so they overlap completely and z-order
		// decides which one is seen.
		viewPage.Location = new Point (130, 5);
		viewPage.Name = "_page1";
		viewPage.Size = new Size (295, 235);
		viewPage.TabIndex = 3;
		showTooltipsCheck.FlatStyle = FlatStyle.System;
		showTooltipsCheck.Location = new Point (5, 25);
		showTooltipsCheck.Name = "_c_1_7";
		showTooltipsCheck.Size = new Size (285, 15);
		showTooltipsCheck.TabIndex = 0;
		showTooltipsCheck.Text = "Показывать всплывающие подсказки";
		systemColorsCheck.FlatStyle = FlatStyle.System;
		systemColorsCheck.Location = new Point (5, 5);
		systemColorsCheck.Name = "_c_1_6";
		systemColorsCheck.Size = new Size (285, 15);
		systemColorsCheck.TabIndex = 0;
		systemColorsCheck.Text = "Использовать системные цвета";
		transliterationGroup.Controls.Add (sentenceCaseCheck);
		transliterationGroup.Controls.Add (reverseTransliterationCheck);
		transliterationGroup.Controls.Add (applyToUnicodeCheck);
		transliterationGroup.Controls.Add (schemeCombo);
		transliterationGroup.Location = new Point (0, 140);
		transliterationGroup.Name = "groupBox2";
		transliterationGroup.Size = new Size (295, 95);
		transliterationGroup.TabIndex = 0;
		transliterationGroup.TabStop = false;
		transliterationGroup.Text = "Обратная транслитерация";
		transliterationGroup.SetTextAlign (HorizontalAlignment.Left);
		sentenceCaseCheck.FlatStyle = FlatStyle.System;
		sentenceCaseCheck.Location = new Point (10, 60);
		sentenceCaseCheck.Name = "_c_1_8";
		sentenceCaseCheck.Size = new Size (280, 15);
		sentenceCaseCheck.TabIndex = 0;
		sentenceCaseCheck.Text = "Регистр как в предложениях";
		reverseTransliterationCheck.Enabled = false;
		reverseTransliterationCheck.FlatStyle = FlatStyle.System;
		reverseTransliterationCheck.Location = new Point (10, 102);
		reverseTransliterationCheck.Name = "checkBox12";
		reverseTransliterationCheck.Size = new Size (280, 16);
		reverseTransliterationCheck.TabIndex = 0;
		reverseTransliterationCheck.Text = "Обратная транслитерация";
		schemeCombo.BackColor = Color.White;
		schemeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
		schemeCombo.ForeColor = Color.Black;
		schemeCombo.Location = new Point (10, 15);
		schemeCombo.Name = "_schemes";
		schemeCombo.Size = new Size (280, 21);
		schemeCombo.TabIndex = 8;
		connectionPage.Controls.Add (portLabel);
		connectionPage.Controls.Add (portCombo);
		connectionPage.Controls.Add (onConnectGroup);
		connectionPage.Controls.Add (connectOnStartCheck);
		connectionPage.Controls.Add (lowSpeedCheck);
		connectionPage.Controls.Add (initOnlyCheck);
		connectionPage.Location = new Point (130, 5);
		connectionPage.Name = "_page2";
		connectionPage.Size = new Size (295, 235);
		connectionPage.TabIndex = 4;
		portLabel.Location = new Point (5, 0);
		portLabel.Name = "label3";
		portLabel.Size = new Size (290, 15);
		portLabel.TabIndex = 4;
		portLabel.Text = "Предпочтительный порт";
		lowSpeedCheck.FlatStyle = FlatStyle.System;
		lowSpeedCheck.Location = new Point (5, 60);
		lowSpeedCheck.Name = "_c_2_5";
		lowSpeedCheck.Size = new Size (285, 15);
		lowSpeedCheck.TabIndex = 0;
		lowSpeedCheck.Text = "Скорость 19200 ( для телефонов старее x45 )";
		initOnlyCheck.FlatStyle = FlatStyle.System;
		initOnlyCheck.Location = new Point (15, 80);
		initOnlyCheck.Name = "_c_2_6";
		initOnlyCheck.Size = new Size (275, 15);
		initOnlyCheck.TabIndex = 0;
		initOnlyCheck.Text = "Только инициализация";
		syncPage.Controls.Add (browseButton);
		syncPage.Controls.Add (pathLabel);
		syncPage.Controls.Add (archiveRootBox);
		syncPage.Controls.Add (skipReportsCheck);
		syncPage.Controls.Add (useLoadedCheck);
		syncPage.Controls.Add (currentOnlyCheck);
		syncPage.Location = new Point (130, 5);
		syncPage.Name = "_page3";
		syncPage.Size = new Size (295, 235);
		syncPage.TabIndex = 5;
		browseButton.Location = new Point (265, 15);
		browseButton.Name = "_b_3_1";
		browseButton.Size = new Size (25, 21);
		browseButton.TabIndex = 3;
		browseButton.Text = "...";
		browseButton.Click += new EventHandler (this.OnBrowseClick);
		pathLabel.Location = new Point (5, 0);
		pathLabel.Name = "label1";
		pathLabel.Size = new Size (255, 15);
		pathLabel.TabIndex = 2;
		pathLabel.Text = "Путь";
		archiveRootBox.BackColor = Color.White;
		archiveRootBox.Location = new Point (5, 15);
		archiveRootBox.Name = "_archiveroot";
		// Typing is blocked. The path changes only through OnBrowseClick, and the saved value
		// comes from folderDialog, not from this box.
		archiveRootBox.ReadOnly = true;
		archiveRootBox.Size = new Size (255, 20);
		archiveRootBox.TabIndex = 1;
		archiveRootBox.Text = "";
		skipReportsCheck.FlatStyle = FlatStyle.System;
		skipReportsCheck.Location = new Point (5, 80);
		skipReportsCheck.Name = "_c_3_3";
		skipReportsCheck.Size = new Size (285, 15);
		skipReportsCheck.TabIndex = 0;
		skipReportsCheck.Text = "Пропускать отчёты о доставке";
		useLoadedCheck.FlatStyle = FlatStyle.System;
		useLoadedCheck.Location = new Point (5, 60);
		useLoadedCheck.Name = "_c_3_2";
		useLoadedCheck.Size = new Size (285, 15);
		useLoadedCheck.TabIndex = 0;
		useLoadedCheck.Text = "Использовать уже загруженые сообщения";
		currentOnlyCheck.FlatStyle = FlatStyle.System;
		currentOnlyCheck.Location = new Point (5, 40);
		currentOnlyCheck.Name = "_c_3_1";
		currentOnlyCheck.Size = new Size (285, 15);
		currentOnlyCheck.TabIndex = 0;
		currentOnlyCheck.Text = "Загружать только текущие";
		exportPage.Controls.Add (exportSkipReportsCheck);
		exportPage.Controls.Add (htmlGroup);
		exportPage.Controls.Add (xmlGroup);
		exportPage.Controls.Add (txtGroup);
		exportPage.Location = new Point (130, 5);
		exportPage.Name = "_page4";
		exportPage.Size = new Size (295, 235);
		exportPage.TabIndex = 6;
		exportSkipReportsCheck.FlatStyle = FlatStyle.System;
		exportSkipReportsCheck.Location = new Point (5, 5);
		exportSkipReportsCheck.Name = "_c_4_1";
		exportSkipReportsCheck.Size = new Size (285, 15);
		exportSkipReportsCheck.TabIndex = 0;
		exportSkipReportsCheck.Text = "Пропускать отчёты о доставке";
		htmlGroup.Controls.Add (htmlOptionCheck);
		htmlGroup.Controls.Add (htmlReplaceNumbersCheck);
		htmlGroup.Location = new Point (0, 85);
		htmlGroup.Name = "groupBox5";
		htmlGroup.Size = new Size (295, 60);
		htmlGroup.TabIndex = 2;
		htmlGroup.TabStop = false;
		htmlGroup.Text = "HTML";
		htmlGroup.SetTextAlign (HorizontalAlignment.Left);
		htmlOptionCheck.Enabled = false;
		htmlOptionCheck.FlatStyle = FlatStyle.System;
		htmlOptionCheck.Location = new Point (5, 35);
		htmlOptionCheck.Name = "_c_4_5";
		htmlOptionCheck.Size = new Size (285, 15);
		htmlOptionCheck.TabIndex = 0;
		htmlReplaceNumbersCheck.FlatStyle = FlatStyle.System;
		htmlReplaceNumbersCheck.Location = new Point (5, 15);
		htmlReplaceNumbersCheck.Name = "_c_4_4";
		htmlReplaceNumbersCheck.Size = new Size (285, 15);
		htmlReplaceNumbersCheck.TabIndex = 0;
		htmlReplaceNumbersCheck.Text = "Заменять номера";
		xmlGroup.Controls.Add (xmlBinaryCheck);
		xmlGroup.Controls.Add (xmlReplaceNumbersCheck);
		xmlGroup.Location = new Point (0, 145);
		xmlGroup.Name = "groupBox6";
		xmlGroup.Size = new Size (295, 90);
		xmlGroup.TabIndex = 2;
		xmlGroup.TabStop = false;
		xmlGroup.Text = "XML";
		xmlGroup.SetTextAlign (HorizontalAlignment.Left);
		xmlBinaryCheck.FlatStyle = FlatStyle.System;
		xmlBinaryCheck.Location = new Point (5, 37);
		xmlBinaryCheck.Name = "_c_4_7";
		xmlBinaryCheck.Size = new Size (285, 17);
		xmlBinaryCheck.TabIndex = 0;
		xmlBinaryCheck.Text = "Писать двоичные данные";
		xmlBinaryCheck.Enabled = false;
		xmlReplaceNumbersCheck.FlatStyle = FlatStyle.System;
		xmlReplaceNumbersCheck.Location = new Point (5, 16);
		xmlReplaceNumbersCheck.Name = "_c_4_6";
		xmlReplaceNumbersCheck.Size = new Size (285, 16);
		xmlReplaceNumbersCheck.TabIndex = 0;
		xmlReplaceNumbersCheck.Text = "Заменять номера";
		txtGroup.Controls.Add (txtOptionCheck);
		txtGroup.Controls.Add (txtReplaceNumbersCheck);
		txtGroup.Location = new Point (0, 20);
		txtGroup.Name = "groupBox4";
		txtGroup.Size = new Size (295, 65);
		txtGroup.TabIndex = 2;
		txtGroup.TabStop = false;
		txtGroup.Text = "TXT";
		txtGroup.SetTextAlign (HorizontalAlignment.Left);
		txtOptionCheck.Enabled = false;
		txtOptionCheck.FlatStyle = FlatStyle.System;
		txtOptionCheck.Location = new Point (5, 37);
		txtOptionCheck.Name = "_c_4_3";
		txtOptionCheck.Size = new Size (285, 17);
		txtOptionCheck.TabIndex = 0;
		txtReplaceNumbersCheck.FlatStyle = FlatStyle.System;
		txtReplaceNumbersCheck.Location = new Point (5, 16);
		txtReplaceNumbersCheck.Name = "_c_4_2";
		txtReplaceNumbersCheck.Size = new Size (285, 16);
		txtReplaceNumbersCheck.TabIndex = 0;
		txtReplaceNumbersCheck.Text = "Заменять номера";
		aboutTitleLabel.Location = new Point (0, 0);
		aboutTitleLabel.Name = "label2";
		aboutTitleLabel.Size = new Size (295, 20);
		aboutTitleLabel.TabIndex = 0;
		aboutTitleLabel.SetTextAlign (ContentAlignment.MiddleCenter);
		aboutPage.Controls.Add (aboutTitleLabel);
		aboutPage.Controls.Add (aboutTextLabel);
		aboutPage.Controls.Add (forumLink);
		aboutPage.Location = new Point (130, 5);
		aboutPage.Name = "_page5";
		aboutPage.Size = new Size (295, 235);
		aboutPage.TabIndex = 7;
		aboutTextLabel.Location = new Point (0, 20);
		aboutTextLabel.Name = "label4";
		aboutTextLabel.Size = new Size (295, 175);
		aboutTextLabel.TabIndex = 1;
		aboutTextLabel.SetTextAlign (ContentAlignment.TopLeft);
		forumLink.FlatStyle = FlatStyle.System;
		forumLink.LinkColor = SystemColors.Highlight;
		forumLink.Location = new Point (0, 200);
		forumLink.Name = "linkLabel1";
		forumLink.Size = new Size (295, 35);
		forumLink.TabIndex = 0;
		forumLink.TextAlign = ContentAlignment.BottomLeft;
		forumLink.LinkClicked += new LinkLabelLinkClickedEventHandler (this.OnForumLinkClicked);
		// With scaling off, assigning AppResources.DefaultFont in the constructor does not rescale
		// the hard-coded pixel layout.
		AutoScale = false;
		AutoScaleBaseSize = new Size (5, 13);
		ClientSize = new Size (430, 275);
		ControlBox = false;
		// Every page is added before the list and the buttons. Which page covers the others is
		// then decided by BringToFront, not by this order.
		Controls.Add (exportPage);
		Controls.Add (viewPage);
		Controls.Add (connectionPage);
		Controls.Add (syncPage);
		Controls.Add (aboutPage);
		Controls.Add (pageList);
		Controls.Add (okButton);
		Controls.Add (cancelButton);
		this.ForeColor = Color.Black;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "SettingsDialog";
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		this.Text = "Настройки";
		displayGroup.ResumeLayout (false);
		onConnectGroup.ResumeLayout (false);
		viewPage.ResumeLayout (false);
		transliterationGroup.ResumeLayout (false);
		connectionPage.ResumeLayout (false);
		syncPage.ResumeLayout (false);
		exportPage.ResumeLayout (false);
		htmlGroup.ResumeLayout (false);
		xmlGroup.ResumeLayout (false);
		txtGroup.ResumeLayout (false);
		aboutPage.ResumeLayout (false);
		ResumeLayout (false);
	}
	
	/// <summary>
	/// Reloads all four groups from AppSettings whenever the form becomes visible, unless the last
	/// close was through OK. Hiding passes straight through.
	/// </summary>
	protected override void SetVisibleCore (bool value)
	{
		if (value)
		{
			if (!accepted)
			{
				this.LoadViewSettings ();
				this.LoadConnectionSettings ();
				this.LoadSyncSettings ();
				this.LoadExportSettings ();
			}
		}
		base.SetVisibleCore (value);
	}
	
	/// <summary>
	/// Paints one list row: the background or selection highlight first, then an optional icon at x
	/// 2, then the item text at x 20.
	/// </summary>
	private void OnPageListDrawItem (object sender, DrawItemEventArgs e) {
		// Uses the colour from the event arguments, so a selected row gets the highlight text
		// colour. The brush is disposed at the end of the method.
		Brush brush = new SolidBrush (e.ForeColor);
		Graphics graphics = e.Graphics;
		int imageIndex;
		// Maps the row index to an image in AppResources' image list. For example, row 3 (export)
		// draws image 1, and row 4 (about) falls to the default, drawing text only.
		switch (e.Index)
		{
			case 3:
				imageIndex = 1;
				break;
			case 0:
				imageIndex = 8;
				break;
			case 2:
				imageIndex = 16;
				break;
			case 1:
				imageIndex = 13;
				break;
			default:
				imageIndex = -1;
				break;
		}
		e.DrawBackground ();
		if (imageIndex != -1)
		{
			AppResources.GetImageList ().Draw (graphics, 2, e.Bounds.Top + 4, imageIndex);
		}
		// The text starts at x 20 whether or not an icon was drawn, so all labels line up. It is
		// drawn in the form's font, which the constructor sets to AppResources.DefaultFont.
		graphics.DrawString ((string) pageList.Items [e.Index], this.Font, brush, 20, e.Bounds.Top + 5);
		brush.Dispose ();
	}
	
	/// <summary>
	/// Switches pages by raising the selected panel above the others. The pages that are not
	/// selected stay where they are beneath it.
	/// </summary>
	private void OnPageListSelectedIndexChanged (object sender, EventArgs e)
	{
		int index = pageList.SelectedIndex;
		pages [index].BringToFront ();
		pages [index].Visible = true;
	}
	
	/// <summary>
	/// Copies the view-page settings into their check boxes and selects the stored transliteration
	/// scheme by its display name.
	/// </summary>
	private void LoadViewSettings ()
	{
		useFormattingCheck.Checked = AppSettings.GetBool (722184073);
		replaceNumbersCheck.Checked = AppSettings.GetBool (-1589315514);
		replaceInTextCheck.Checked = AppSettings.GetBool (-947722038);
		ignoreNullCheck.Checked = AppSettings.GetBool (-240228348);
		this.systemColorsCheck.Checked = AppSettings.GetBool (-1082202738);
		showTooltipsCheck.Checked = AppSettings.GetBool (-1495527325);
		// The two transliteration options are loaded with or without a scheme, as they are saved.
		applyToUnicodeCheck.Checked = AppSettings.GetBool (-954496694);
		sentenceCaseCheck.Checked = AppSettings.GetBool (-1536171420);
		// 0 is the value SaveViewSettings stores for "no scheme". Both 0 and an id that
		// TransformRegistry no longer knows leave the combo with no selection.
		int schemeId = AppSettings.GetInt (-591090691);
		if (schemeId == 0)
		{
			schemeCombo.SelectedIndex = -1;
			return;
		}
		if (!TransformRegistry.ContainsId (schemeId))
		{
			schemeCombo.SelectedIndex = -1;
			return;
		}
		TransformRegistry.TextTransform scheme = TransformRegistry.GetTransformById (schemeId);
		// Selects by text, which matches because the combo was filled from
		// TransformRegistry.GetNames.
		schemeCombo.SelectedItem = scheme.GetDisplayName ();
	}
	
	/// <summary>
	/// Writes every view-page control back. The scheme is stored by its numeric id, not by the name
	/// shown in the combo.
	/// </summary>
	private void SaveViewSettings ()
	{
		AppSettings.SetBool (722184073, useFormattingCheck.Checked);
		AppSettings.SetBool (-1589315514, replaceNumbersCheck.Checked);
		AppSettings.SetBool (-947722038, replaceInTextCheck.Checked);
		AppSettings.SetBool (-240228348, ignoreNullCheck.Checked);
		AppSettings.SetBool (-1082202738, this.systemColorsCheck.Checked);
		AppSettings.SetBool (-1495527325, showTooltipsCheck.Checked);
		// Stays 0 when no scheme is selected, including when the combo was disabled for lack of
		// schemes.
		int schemeId = 0;
		if ((-1 != schemeCombo.SelectedIndex))
		{
			// Looks the scheme up again by the selected name to get its id. For example, an id of
			// 5 saved here is what LoadViewSettings later looks up in TransformRegistry.
			schemeId = TransformRegistry.GetTransformByName ((string) schemeCombo.SelectedItem).GetId ();
		}
		AppSettings.SetInt (-591090691, schemeId);
		AppSettings.SetBool (-954496694, applyToUnicodeCheck.Checked);
		AppSettings.SetBool (-1536171420, sentenceCaseCheck.Checked);
		}
	
	/// <summary>
	/// Loads the port and the connection check boxes.
	/// </summary>
	private void LoadConnectionSettings () {
		// The stored port number is 1-based and the combo is 0-based. For example, 3 selects the
		// third entry, "COM3", and 0 leaves nothing selected.
		portCombo.SelectedIndex = AppSettings.GetInt (1935735189) - 1;
		connectOnStartCheck.Checked = AppSettings.GetBool (703833444);
		syncClockCheck.Checked = AppSettings.GetBool (-1227230443);
		syncArchiveCheck.Checked = AppSettings.GetBool (1056589954);
		readAllCheck.Checked = AppSettings.GetBool (1092482997);
		this.lowSpeedCheck.Checked = AppSettings.GetBool (523089614);
		this.initOnlyCheck.Checked = AppSettings.GetBool (-641191180);
	}

	/// <summary>
	/// Writes the connection page back. The port is stored as the combo index + 1, the inverse of
	/// LoadConnectionSettings.
	/// </summary>
	private void SaveConnectionSettings () {
		// With no selection, SelectedIndex is -1, so 0 is stored.
		AppSettings.SetInt (1935735189, portCombo.SelectedIndex + 1);
		AppSettings.SetBool (703833444, connectOnStartCheck.Checked);
		AppSettings.SetBool (-1227230443, syncClockCheck.Checked);
		AppSettings.SetBool (1056589954, syncArchiveCheck.Checked);
		AppSettings.SetBool (1092482997, readAllCheck.Checked);
		AppSettings.SetBool (523089614, this.lowSpeedCheck.Checked);
		AppSettings.SetBool (-641191180, this.initOnlyCheck.Checked);
	}
	
	/// <summary>
	/// Loads the archive path into both the visible box and the folder dialog, so browsing starts
	/// at the saved folder.
	/// </summary>
	private void LoadSyncSettings ()
	{
		archiveRootBox.Text = AppSettings.GetString (1824490370);
		folderDialog.SelectedPath = AppSettings.GetString (1824490370);
		this.currentOnlyCheck.Checked = AppSettings.GetBool (-1217274118);
		this.useLoadedCheck.Checked = AppSettings.GetBool (1509791366);
		this.skipReportsCheck.Checked = AppSettings.GetBool (1010134849);
	}

	/// <summary>
	/// The path is taken from folderDialog.SelectedPath. It equals the box's text because
	/// OnBrowseClick copies it only after the user confirms.
	/// </summary>
	private void SaveSyncSettings ()
	{
		AppSettings.SetString (1824490370, folderDialog.SelectedPath);
		AppSettings.SetBool (-1217274118, this.currentOnlyCheck.Checked);
		AppSettings.SetBool (1509791366, this.useLoadedCheck.Checked);
		AppSettings.SetBool (1010134849, this.skipReportsCheck.Checked);
	}
	
	/// <summary>
	/// Only the four enabled export options are loaded. The remaining check boxes on the export
	/// page are never read or written by the Load and Save methods.
	/// </summary>
	private void LoadExportSettings ()
	{
		exportSkipReportsCheck.Checked = AppSettings.GetBool (-1724230169);
		txtReplaceNumbersCheck.Checked = AppSettings.GetBool (-1330015433);
		htmlReplaceNumbersCheck.Checked = AppSettings.GetBool (-651730274);
		xmlReplaceNumbersCheck.Checked = AppSettings.GetBool (-859980490);
	}

	/// <summary>
	/// Writes back the same four export options that LoadExportSettings reads.
	/// </summary>
	private void SaveExportSettings ()
	{
		AppSettings.SetBool (-1724230169, exportSkipReportsCheck.Checked);
		AppSettings.SetBool (-1330015433, txtReplaceNumbersCheck.Checked);
		AppSettings.SetBool (-651730274, htmlReplaceNumbersCheck.Checked);
		AppSettings.SetBool (-859980490, xmlReplaceNumbersCheck.Checked);
	}
	/// <summary>
	/// Marks the dialog as accepted, closes it and stores all four groups.
	/// </summary>
	private void OnOkClick (object sender, EventArgs e)
	{
		// Set before closing, so the next SetVisibleCore(true) keeps the controls instead of
		// reloading them.
		accepted = true;
		this.Close ();
		this.SaveViewSettings ();
		this.SaveConnectionSettings ();
		this.SaveSyncSettings ();
		this.SaveExportSettings ();
		// Called once, after all four groups are written, so anything reacting to the change sees
		// the complete new set.
		AppSettings.RaiseSettingsChanged ();
	}
	
	private void OnCancelClick (object sender, EventArgs e)
	{
		// Clearing the flag makes the next showing reload every control from AppSettings, which
		// discards the edits made in this session.
		accepted = false;
		this.Close ();
	}
	
	/// <summary>
	/// Updates the displayed path only when the user confirms. Cancelling the folder dialog leaves
	/// both the box and the pending path unchanged.
	/// </summary>
	private void OnBrowseClick (object sender, EventArgs e)
	{
		if (folderDialog.ShowDialog () == DialogResult.OK)
		{
			archiveRootBox.Text = folderDialog.SelectedPath;
		}
	}
	
	/// <summary>
	/// Hands the forum address to Process.Start. The dialog stays open, and nothing uses the result
	/// or which link was clicked.
	/// </summary>
	private void OnForumLinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
	{
		System.Diagnostics.Process.Start ("http://discussion-board.example/viewtopic.php?TopicID=1&page=1");
	}
}
