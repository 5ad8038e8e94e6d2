using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// The program's shared resources: its folder, the embedded art, the name hash and the single
/// instances of its windows and of the AT command channel.
/// </summary>
internal class AppResources
{
	/// <summary>
	/// The folder of the settings file, ending in a separator so a file name can be appended.
	/// </summary>
	public static string SettingsFolder = AppPath + Path.DirectorySeparatorChar;

	public static string AppPath
	{
		get { return Path.GetDirectoryName(ResourceAssembly.Location); }
	}

	public static Assembly ResourceAssembly
	{
		get { return typeof(AppResources).Assembly; }
	}

	/// <summary>
	/// Starts at 5381 and takes each character in with h = h * 33 ^ c, in 32-bit arithmetic.
	/// </summary>
	public static int GetHash(string text)
	{
		int hash = 5381;
		for (int i = 0; i < text.Length; i++)
		{
			hash = unchecked(hash * 33) ^ text[i];
		}
		return hash;
	}

	/// <summary>
	/// The AT command channel of the phone session; ModemSession's constructor sets it.
	/// </summary>
	internal static AtCommandSender atSender;

	public static AtCommandSender GetAtSender()
	{
		return atSender;
	}

	public static int GetLanguageID(string name)
	{
		return GetHash(name);
	}

	private static SmsMainForm listForm;
	private static MainForm messageWindow;
	private static SettingsDialog settingsForm;
	private static SyncProgressDialog syncDialog;
	private static ExportForm exportForm;
	private static ArchivesForm archivesForm;
	private static ImageList toolBarImages;
	private static ImageList statusImages;
	private static ImageList imageList;
	private static Icon appIcon;

	public static Font DefaultFont = new Font("Tahoma", 8.25f);

	public static Icon AppIcon
	{
		get
		{
			if (appIcon == null)
				appIcon = new Icon(ResourceAssembly.GetManifestResourceStream("AppIcon"));
			return appIcon;
		}
	}

	public static Bitmap GetBitmap(string name)
	{
		return new Bitmap(ResourceAssembly.GetManifestResourceStream(name));
	}

	/// <summary>
	/// Scales a size given at 96 dpi to the screen's resolution.
	/// </summary>
	public static Size ScaleSize(Size size)
	{
		using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
		{
			return new Size((int)(size.Width * graphics.DpiX / 96), (int)(size.Height * graphics.DpiY / 96));
		}
	}

	/// <summary>
	/// An image list cut from a strip of square images of the given size.
	/// </summary>
	private static ImageList LoadImageList(string name, int size)
	{
		ImageList images = new ImageList();
		images.ColorDepth = ColorDepth.Depth24Bit;
		images.ImageSize = new Size(size, size);
		images.Images.AddStrip(GetBitmap(name));
		return images;
	}

	public static ImageList GetToolBarImages()
	{
		if (toolBarImages == null)
			toolBarImages = LoadImageList("ToolBarImages", 32);
		return toolBarImages;
	}

	public static ImageList GetStatusImages()
	{
		if (statusImages == null)
			statusImages = LoadImageList("StatusImages", 16);
		return statusImages;
	}

	public static ImageList GetImageList()
	{
		if (imageList == null)
			imageList = LoadImageList("Images", 16);
		return imageList;
	}

	public static SmsMainForm ListForm
	{
		get
		{
			if (listForm == null)
				listForm = new SmsMainForm();
			return listForm;
		}
	}

	public static MainForm MessageWindow
	{
		get
		{
			if (messageWindow == null)
				messageWindow = new MainForm();
			return messageWindow;
		}
	}

	public static SettingsDialog GetSettingsForm()
	{
		if (settingsForm == null)
			settingsForm = new SettingsDialog();
		return settingsForm;
	}

	public static SyncProgressDialog GetSyncDialog()
	{
		if (syncDialog == null)
			syncDialog = new SyncProgressDialog();
		return syncDialog;
	}

	public static ExportForm GetExportForm()
	{
		if (exportForm == null)
			exportForm = new ExportForm();
		return exportForm;
	}

	public static ArchivesForm GetArchivesForm()
	{
		if (archivesForm == null)
			archivesForm = new ArchivesForm();
		return archivesForm;
	}
}
