public partial class MessageListReader
{
    /// <summary>
    /// Created once by the constructor and reused: ParseXml clears it before each parse, and
    /// Messages hands out this same instance.
    /// </summary>
    private MessageCollection messages;

    public MessageListReader ()
    {
        messages = new MessageCollection ();
    }

    /// <summary>
    /// Parses at once, so errors show up as a message box during construction.
    /// </summary>
    public MessageListReader (string xml) : this ()
    {
        this.ParseXml(xml);
    }

    /// <summary>
    /// Elements are recognised by a hash of their lower-cased name, so matching ignores case. One
    /// name yields Kind 1 and another Kind 0, and all other elements are skipped along with their
    /// attributes. XmlResolver is null, so no external resources are fetched. Any exception, such
    /// as a non-numeric size, stops the parse and is shown in a MessageBox, and the entries added
    /// before it remain.
    /// </summary>
    public void ParseXml (string xml)
    {
        System.IO.StringReader sr = new System.IO.StringReader(xml);
        System.Xml.XmlTextReader xr = new System.Xml.XmlTextReader(sr);
        xr.XmlResolver = null;

        try
        {
            messages.Clear();

            // Moves to the first element, the root. The loop below starts with Read, which moves
            // past the root, so the root never becomes an entry.
            do
            {
            } while(xr.MoveToContent() != System.Xml.XmlNodeType.Element);

            MessageComparer entry;
            while(xr.Read())
            {
                if(xr.NodeType != System.Xml.XmlNodeType.Element)
                    continue;

                entry = new MessageComparer ();

                int hash = AppResources.GetHash(xr.Name.ToLower());
                if (hash == 1353197619)
                    entry.Kind = 1;
                else if (hash == 2087597251)
                    entry.Kind = 0;
                else
                    continue;

                // Attributes are matched the same way; unknown ones are ignored, and a repeated
                // one overwrites the earlier value.
                while(xr.MoveToNextAttribute())
                {
                    switch(AppResources.GetHash(xr.Name.ToLower()))
                    {
                    case 2087876002:
                        entry.Name = xr.Value; break;
                    case 2088346912:
                        entry.Size = int.Parse(xr.Value); break;
                    case -1323974780:
                        entry.CreationTime = PduCodec.ParseCompactDateTime(xr.Value); break;
                    case -374753915:
                        entry.ModificationTime = PduCodec.ParseCompactDateTime(xr.Value); break;
                    case 828355328:
                        entry.AccessTime = PduCodec.ParseCompactDateTime(xr.Value); break;
                    case 776923571:
                        entry.UserRights = ParseAccessRights(xr.Value); break;
                    case -1587273187:
                        entry.GroupRights = ParseAccessRights(xr.Value); break;
                    case 1055521446:
                        entry.OtherRights = ParseAccessRights(xr.Value); break;
                    case 172404922:
                        entry.Value = xr.Value; break;
                    case 182256644:
                        entry.Label = xr.Value; break;
                    }
                }

                // Entries without a name are dropped, and a duplicate name of the same Kind
                // replaces the earlier entry in the collection.
                if (!string.IsNullOrEmpty(entry.Name))
                    messages.Add(entry);
            }
        } catch(System.Exception e)
        {
            System.Windows.Forms.MessageBox.Show(e.Message);
        }
    }

    /// <summary>
    /// Letters are found anywhere in the string, so "read" contains r and d and gives Read|Delete =
    /// 5; a string with none of the letters gives 0.
    /// </summary>
    private AccessRights ParseAccessRights (string rights)
    {
        AccessRights result = 0;

        rights = rights.ToLower();

        // Read replaces the starting zero, while Delete and Write are OR-ed in. For example, "RW"
        // gives Read|Write = 3.
        if (rights.IndexOf("r") != -1)
            result = AccessRights.Read;
        if (rights.IndexOf("d") != -1)
            result |= AccessRights.Delete;
        if (rights.IndexOf("w") != -1)
            result |= AccessRights.Write;

        return result;
    }
    
    [System.Flags ()]
    public enum AccessRights
    {
            Read = 1,
            Write = 2,
            Delete = 4
    }

    public MessageCollection Messages
    {
        get { return messages; }
    }

    public partial class MessageCollection
    {
        /// <summary>
        /// Both lists are keyed by lower-cased name and kept sorted by key, so index order follows
        /// the names, not the document order.
        /// </summary>
        private System.Collections.SortedList primaryEntries;
        private System.Collections.SortedList secondaryEntries;

        public MessageCollection ()
        {
            primaryEntries = new System.Collections.SortedList ();
            secondaryEntries = new System.Collections.SortedList ();
        }

        /// <summary>
        /// Folders (Kind 1) go to the primary list and files to the secondary one, each keyed by
        /// the lower-cased name.
        /// </summary>
        public void Add (MessageComparer entry)
        {
            if (entry.Kind == 1)
                primaryEntries[entry.Name.ToLower ()] = entry;
            else
                secondaryEntries[entry.Name.ToLower ()] = entry;
        }

        public int IndexOf (object value)
        {
            return 0;
        }

        public void Clear ()
        {
            primaryEntries.Clear ();
            secondaryEntries.Clear ();
        }

        public bool Contains (object value)
        {
            return false;
        }

        /// <summary>
        /// Checks both lists without regard to case; a folder and a file may share a name because
        /// they are kept in separate lists.
        /// </summary>
        public bool ContainsKey (string key)
        {
            key = key.ToLower ();

            if (secondaryEntries.IndexOfKey(key) != -1 || primaryEntries.IndexOfKey (key) != -1)
                return true;

            return false;
        }

        public bool ContainsEntry (ref MessageComparer entry)
        {
            string key = entry.Name.ToLower ();

            if (secondaryEntries.IndexOfKey(key) != -1 || primaryEntries.IndexOfKey (key) != -1)
                return true;

            return false;
        }

        public void CopyTo (System.Array array, int index)
        {
        }

        public int IndexOfEntry (object value)
        {
            return 0;
        }

        public void Insert (int index, object value)
        {
        }

        public void Remove (object value)
        {
        }

        public void RemoveAt (int index)
        {
        }

        public void Reset ()
        {
        }

        public int PrimaryCount
        {
            get { return primaryEntries.Count; }
        }

        public int SecondaryCount
        {
            get { return secondaryEntries.Count; }
        }

        /// <summary>
        /// Index space: the primary entries come first, then the secondary ones.
        /// </summary>
        public int Count
        {
            get { return primaryEntries.Count + secondaryEntries.Count; }
        }

        public MessageComparer GetPrimaryAt (int index)
        {
            return (MessageComparer) primaryEntries.GetByIndex(index);
        }

        public void SetPrimaryAt (int index, MessageComparer value)
        {
        }

        public MessageComparer GetSecondaryAt (int index)
        {
            return (MessageComparer) secondaryEntries.GetByIndex(index);
        }

        public void SetSecondaryAt (int index, MessageComparer value)
        {
        }

        /// <summary>
        /// With 3 primary and 2 secondary entries, index 2 is primary entry 2 and index 3 maps to
        /// secondary entry 0; an index of Count or more throws from GetByIndex.
        /// </summary>
        public MessageComparer this [int index]
        {
            get
            {
                if (index >= primaryEntries.Count)
                    return (MessageComparer) secondaryEntries.GetByIndex(index - primaryEntries.Count);
                return (MessageComparer) primaryEntries.GetByIndex(index);
            }
        }

        /// <summary>
        /// Applies the same mapping to each index in turn; the result keeps the order of indices,
        /// and the same index may appear more than once.
        /// </summary>
        public MessageComparer [] this [int [] indices]
        {
            get
            {
                MessageComparer [] entries = new MessageComparer [indices.Length];
                int last = entries.Length - 1, idx = 0;

                while(idx <= last)
                {
                    if (indices[idx] < primaryEntries.Count)
                        entries[idx] = (MessageComparer) primaryEntries.GetByIndex(indices[idx]);
                    else
                        entries[idx] = (MessageComparer) secondaryEntries.GetByIndex(indices[idx] - primaryEntries.Count);
                    idx++;
                }

                return entries;
            }
        }
    }
}
