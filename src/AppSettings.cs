/*
 * Keeps application settings in a static Hashtable keyed by int, backed by a text file that the
 * static constructor opens once and holds open. On first use the table is filled with defaults,
 * then lines from the file overwrite entries whose keys already exist, and the settings-changed
 * event is raised. The typed getters and setters work only on the in-memory table. Changes reach
 * disk only when SaveToFile rewrites the whole file from position zero, and listeners hear of them
 * only through RaiseSettingsChanged.
 */
using System;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;

public class AppSettings
{
	private static FileStream stream;
	private static Hashtable settings;
	private static IConvertible conv;
	private static EventHandler settingsChanged;

	/// <summary>
	/// Scratch fields shared by loading, saving and the getters; each call overwrites them, so they
	/// carry no meaning between calls.
	/// </summary>
	private static object parsedValue;
	private static bool boolValue;
	private static int number;
	private static string s;

	/// <summary>
	/// Synchronized on a static method locks on the type, so concurrent add and remove calls are
	/// serialized.
	/// </summary>
	[MethodImpl(MethodImplOptions.Synchronized)]
	public static void AddSettingsChanged(EventHandler handler)
	{
		AppSettings.settingsChanged += handler;
	}
	[MethodImpl(MethodImplOptions.Synchronized)]
	public static void RemoveSettingsChanged(EventHandler handler)
	{
		AppSettings.settingsChanged -= handler;
	}

	static AppSettings()
	{
		AppSettings.settings = new Hashtable();
		// OpenOrCreate leaves an empty file on first run, which is too short to load, so the
		// defaults stand; FileShare.ReadWrite lets other handles open the file while this one
		// stays open.
		AppSettings.stream =
			new FileStream(AppResources.SettingsFolder + "6B0D75C0", FileMode.OpenOrCreate,
				FileAccess.ReadWrite, FileShare.ReadWrite, 1024, false);
		// Defaults must come first because LoadFromFile only replaces keys that are already
		// present.
		LoadDefaults();
		if (AppSettings.stream.Length > 164L)
			LoadFromFile();
		RaiseSettingsChanged();
	}

	private static void LoadDefaults()
	{
		// Hashtable.Add throws on a duplicate key, so every key here must be unique.
		AppSettings.settings.Add(2051344185, 0);
		AppSettings.settings.Add(722184073, true);
		AppSettings.settings.Add(-1589315514, true);
		AppSettings.settings.Add(-947722038, false);
		AppSettings.settings.Add(-240228348, true);
		AppSettings.settings.Add(-591090691, 0);
		AppSettings.settings.Add(-954496694, 0);
		AppSettings.settings.Add(-1536171420, false);
		AppSettings.settings.Add(-399312924, 1);
		AppSettings.settings.Add(-1082202738, false);
		AppSettings.settings.Add(-1495527325, false);
		AppSettings.settings.Add(1935735189, 1);
		AppSettings.settings.Add(703833444, false);
		AppSettings.settings.Add(523089614, false);
		AppSettings.settings.Add(-641191180, false);
		AppSettings.settings.Add(-1227230443, true);
		AppSettings.settings.Add(1056589954, false);
		AppSettings.settings.Add(1092482997, false);
		StringBuilder stringBuilder = new StringBuilder(260);
		stringBuilder.Append(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
		// The archive folder sits under the Personal folder, with a Russian path when the UI
		// language is "ru" and an English one otherwise.
		if (!(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru"))
		{
			stringBuilder.Append("\\My Mobile\\SMS Archive");
		}
		else
		{
			stringBuilder.Append("\\Мой Сотовый\\SMS Архив");
		}
		AppSettings.settings.Add(1824490370, stringBuilder.ToString());
		AppSettings.settings.Add(1010134849, false);
		AppSettings.settings.Add(1509791366, true);
		AppSettings.settings.Add(-1217274118, false);
		AppSettings.settings.Add(-1724230169, false);
		AppSettings.settings.Add(-1330015433, true);
		AppSettings.settings.Add(-651730274, true);
		AppSettings.settings.Add(-859980490, true);
		// Centres a window on the primary screen: on a 1920x1080 screen this pair gives 815 and
		// 365, and the later pair gives 660 and 340.
		AppSettings.settings.Add(-357255066, Screen.PrimaryScreen.Bounds.Width / 2 - 145);
		AppSettings.settings.Add(-401286506, Screen.PrimaryScreen.Bounds.Height / 2 - 175);
		AppSettings.settings.Add(1084385435, 280);
		AppSettings.settings.Add(1938514562, 350);
		AppSettings.settings.Add(-242470075, 4);
		AppSettings.settings.Add(188362642, Screen.PrimaryScreen.Bounds.Width / 2 - 300);
		AppSettings.settings.Add(656486626, Screen.PrimaryScreen.Bounds.Height / 2 - 200);
		AppSettings.settings.Add(1948405999, 600);
		AppSettings.settings.Add(-1178409546, 400);
		AppSettings.settings.Add(-391118283, false);
		AppSettings.settings.Add(-1565753617, 0);
		AppSettings.settings.Add(255608247, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
		AppSettings.settings.Add(-516508345, string.Empty);
		AppSettings.settings.Add(1978181430, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
		AppSettings.settings.Add(422471665, 1);
		AppSettings.settings.Add(1891059059, string.Empty);
		AppSettings.settings.Add(-2010318321, true);
		AppSettings.settings.Add(-322604446, true);
		AppSettings.settings.Add(-1750498203, string.Empty);
	}

	private static void LoadFromFile()
	{
		// Reads UTF-16 without detecting a byte-order mark, which matches the encoding SaveToFile
		// writes.
		StreamReader streamReader = new StreamReader(AppSettings.stream, System.
			Text.Encoding.Unicode, false, 1024);

		while (streamReader.Peek() != -1)
		{
			AppSettings.s = streamReader.ReadLine();
			if (!AppSettings.s.StartsWith(";"))
			{
				// A line has the form key=type=value, with the key and type in hex; for example
				// "1A=09=118" sets key 26 to the Int32 280.
				if (AppSettings.s.Length >= 13)
				{
					// Hex parsing takes back negative keys as well, since "X" writes -1 as
					// "FFFFFFFF" and HexNumber reads that as -1 again.
					AppSettings.number = int.Parse(AppSettings.s.Substring(0, AppSettings.s.
						IndexOf("=")), NumberStyles.HexNumber);
					int typeCode = int.Parse(AppSettings.s.Substring(AppSettings.s.IndexOf("=") + 
												1, 2), NumberStyles.HexNumber);
					// The codes are TypeCode values: 3 is Boolean, 9 is Int32 and 18 is String,
					// which is saved as "12" in hex. Any other code skips the line and keeps the
					// default.
					switch (typeCode)
					{
					// Booleans are stored as decimal 1 or 0, and any nonzero value reads as true.
					case 3:
						AppSettings.parsedValue = 
						   int.Parse(AppSettings.s.Substring(AppSettings.s.LastIndexOf("=") + 
										1)) != 0;
						break;
					case 9:
						AppSettings.parsedValue = 
						   int.Parse(AppSettings.s.Substring(AppSettings.s.LastIndexOf("=") + 
										1), NumberStyles.HexNumber);
						break;
					case 18:
						AppSettings.parsedValue = AppSettings.s.Substring(AppSettings.s.LastIndexOf("=") + 
										1);
						AppSettings.parsedValue = System.Text.Encoding.UTF8.GetString(PduCodec.
							HexStringToBytes((string)AppSettings.parsedValue));
						break;
					default:
						continue;
					}
					// Keys missing from the defaults are dropped, so the file cannot add new
					// settings.
					if (AppSettings.settings.Contains(AppSettings.number))
						AppSettings.settings[AppSettings.number] = AppSettings.parsedValue;
				}
			}
		}
	}

	public static void SaveToFile()
	{
		StreamWriter streamWriter = new StreamWriter(AppSettings.stream, 
	   System.Text.Encoding.Unicode, 1024);
		IDictionaryEnumerator enumerator = AppSettings.settings.GetEnumerator();
		// Writing restarts at zero so the whole file is replaced. Both header lines begin with
		// ';', which makes the loader skip them.
		AppSettings.stream.Position = 0;
		streamWriter.Write("; THIS   IS   GENERATED  FILE ;\r\n; PLEASE, " +
		   "DON`T  TRY  TO EDIT ;");
		while (enumerator.MoveNext())
		{
			AppSettings.conv = (IConvertible)enumerator.Key;
			AppSettings.number = AppSettings.conv.ToInt32(null);
			// A newline goes before each entry rather than after it, so every entry follows the
			// header on its own line and the file has no trailing newline.
			streamWriter.WriteLine("");
			streamWriter.Write(AppSettings.number.ToString("X"));
			streamWriter.Write("=");
			AppSettings.conv = (IConvertible)enumerator.Value;
			switch (Type.GetTypeCode(enumerator.Value.GetType()))
			{
			case TypeCode.Boolean:
				streamWriter.Write("03=");
				AppSettings.boolValue = AppSettings.conv.ToBoolean(null);
				// Boolean.GetHashCode gives 1 for true and 0 for false, the form the loader
				// expects.
				AppSettings.number = AppSettings.boolValue.GetHashCode();
				streamWriter.Write(AppSettings.number.ToString());
				break;
			case TypeCode.Int32:
				streamWriter.Write("09=");
				AppSettings.number = AppSettings.conv.ToInt32(null);
				streamWriter.Write(AppSettings.number.ToString("X"));
				break;
			case TypeCode.String:
				streamWriter.Write("12=");
				AppSettings.s = AppSettings.conv.ToString(null);
				AppSettings.s = PduCodec.BytesToHexString(System.Text.Encoding.UTF8.GetBytes
					(AppSettings.s));
				streamWriter.Write(AppSettings.s);
				break;
			default:
				// Other value types are written with type code 00 and no value, which the loader
				// skips.
				streamWriter.Write("00");
				break;
			}
		}
		// Cutting the file at the write position drops leftover bytes when the new content is
		// shorter than the old. The writer is flushed, not closed: closing it would close the
		// shared stream for every later save.
		streamWriter.Flush();
		AppSettings.stream.SetLength(AppSettings.stream.Position);
	}

	public static void RaiseSettingsChanged()
	{
		// The null check prevents invoking the event when no handler is registered.
		if (settingsChanged == null)
			return;
		AppSettings.settingsChanged(null, null);
	}

	/// <summary>
	/// A missing key makes the indexer return null, so the result is 0. Other stored types are
	/// converted, so a stored true gives 1.
	/// </summary>
	public static int GetInt(int key)
	{
		if (AppSettings.settings[key] == null)
			return 0;
		AppSettings.conv = (IConvertible)AppSettings.settings[key];
		return AppSettings.conv.ToInt32(null);
	}
	/// <summary>
	/// The setters change only memory; callers must call SaveToFile to persist a change and
	/// RaiseSettingsChanged to notify listeners.
	/// </summary>
	public static void SetInt(int key, int value)
	{
		if (AppSettings.settings.Contains(key))
			AppSettings.settings[key] = value;
		else
			AppSettings.settings.Add(key, value);
	}

	/// <summary>
	/// A missing key gives false, and a stored nonzero int converts to true.
	/// </summary>
	public static bool GetBool(int key)
	{
		if (AppSettings.settings[key] == null)
			return false;
		AppSettings.conv = (IConvertible)AppSettings.settings[key];
		return AppSettings.conv.ToBoolean(null);
	}
	public static void SetBool(int key, bool value)
	{
		if (AppSettings.settings.Contains(key))
			AppSettings.settings[key] = value;
		else
			AppSettings.settings.Add(key, value);
	}

	/// <summary>
	/// A missing key gives an empty string, and stored ints and bools are converted to their text
	/// form.
	/// </summary>
	public static string GetString(int key)
	{
		if (AppSettings.settings[key] == null)
			return string.Empty;
		AppSettings.conv = (IConvertible)AppSettings.settings[key];
		return AppSettings.conv.ToString(null);
	}
	public static void SetString(int key, string value)
	{
		if (AppSettings.settings.Contains(key))
			AppSettings.settings[key] = value;
		else
			AppSettings.settings.Add(key, value);
	}
}
