using System;
using System.Collections;
using System.IO;
using System.Text;

/// <summary>
/// The phones this program has been connected to, by id (the IMEI), each with its folder in the
/// local archive. Kept across runs in string setting -516508345 as "id\tname" lines.
/// </summary>
internal static class PhoneRegistry
{
    public class PhoneEntry
    {
        // Sub-folders of a phone's folder by folder kind: 0 incoming, 1 sent, 2 drafts.
        public static readonly string[] FolderNames = new string[] { "Inbox", "Sent", "Draft" };

        public readonly string Name;
        public readonly string Id;

        public PhoneEntry(string name, string id)
        {
            Name = name;
            Id = id;
        }

        // "name (id)" under the archive root (setting 1824490370), characters a file name
        // cannot hold replaced by '_' (Windows' set too: Mono on Linux forbids only '/').
        public string Folder
        {
            get
            {
                StringBuilder name = new StringBuilder(ToString());
                for (int i = 0; i < name.Length; i++)
                {
                    if (Array.IndexOf(Path.GetInvalidFileNameChars(), name[i]) != -1 || "\\/:*?\"<>|".IndexOf(name[i]) != -1)
                        name[i] = '_';
                }
                return Path.Combine(AppSettings.GetString(1824490370), name.ToString().Trim());
            }
        }

        public string GetFolder(int kind)
        {
            return Path.Combine(Folder, FolderNames[kind]);
        }

        public override string ToString()
        {
            return Name + " (" + Id + ")";
        }
    }

    private const int SettingKey = -516508345;
    private static readonly object sync = new object();
    private static ArrayList entries;

    public static bool Contains(string id)
    {
        return GetEntry(id) != null;
    }

    // Adds a phone and stores the registry. A phone already there keeps its name, and so its
    // archive folder.
    public static void Register(string name, string id)
    {
        if (id == null || id.Length == 0)
            return;
        lock (sync)
        {
            Load();
            if (IndexOf(id) != -1)
                return;
            // Tabs and line breaks separate the stored fields, so none may stay in a name.
            name = (name == null ? string.Empty : name).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            entries.Add(new PhoneEntry(name, id));
            StringBuilder text = new StringBuilder();
            foreach (PhoneEntry entry in entries)
                text.Append(entry.Id).Append('\t').Append(entry.Name).Append('\n');
            AppSettings.SetString(SettingKey, text.ToString());
        }
    }

    // Null when the phone was never registered.
    public static PhoneEntry GetEntry(string id)
    {
        lock (sync)
        {
            Load();
            int index = IndexOf(id);
            return index == -1 ? null : (PhoneEntry)entries[index];
        }
    }

    // In the order the phones were first connected.
    public static PhoneEntry[] GetEntries()
    {
        lock (sync)
        {
            Load();
            return (PhoneEntry[])entries.ToArray(typeof(PhoneEntry));
        }
    }

    private static int IndexOf(string id)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (((PhoneEntry)entries[i]).Id == id)
                return i;
        }
        return -1;
    }

    // Reads the setting once; lines without a tab, an id or with a repeated id are skipped.
    private static void Load()
    {
        if (entries != null)
            return;
        entries = new ArrayList();
        foreach (string line in AppSettings.GetString(SettingKey).Split('\n'))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0 && IndexOf(line.Substring(0, tab)) == -1)
                entries.Add(new PhoneEntry(line.Substring(tab + 1).TrimEnd('\r'), line.Substring(0, tab)));
        }
    }
}
