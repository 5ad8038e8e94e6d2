internal partial class MessageExporter
{

    #region Константы и переменные
    // Indexed by format: 0 raw, 1 TXT, 4 HTML, 5 XML; formats 2 and 3 have no writer.
    static string[] fileExtensions = new string [] { ".smi", ".txt", "", "", ".html", ".xml" };
    /// <summary>
    /// These are the characters SanitizeFileName replaces with '_'; every other character, control
    /// characters included, is kept.
    /// </summary>
    static readonly char [] invalidFileNameChars = new char [] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>
    /// Shared by the text and HTML exports; it is public and writable, so changing it alters all
    /// later exports. The pattern gives two-digit day, month and year, then the hour without a
    /// leading zero and the minutes, separated by dots.
    /// </summary>
    public static string HtmlTimeFormat = "dd.MM.yy H.mm";
    /// <summary>
    /// T is not a format specifier, so it is copied literally; HH is the 24-hour hour.
    /// </summary>
    public static string XmlTimeFormat = "yyyyMMddTHH:mm:ss";

    #endregion

    /// <summary>
    /// GetFileName supplies the name and extension, so each message picks its own file name inside
    /// directory.
    /// </summary>
    public static bool SaveMessage (SmsFile message, int format, string directory)
    {
        return SaveMessageToFile(message, format, directory, GetFileName(message, format));
    }

    /// <summary>
    /// A null fileName means path is already the full file path. FileMode.Create truncates an
    /// existing file, so for formats 2, 3 or any unknown value the stream is closed, false is
    /// returned and an empty file remains.
    /// </summary>
    public static bool SaveMessageToFile (SmsFile message, int format, string path, string fileName)
    {
        if(fileName != null)
            path = System.IO.Path.Combine (path, fileName);

        System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);

        switch(format)
        {
            // The text, XML and HTML writers close the stream through their StreamWriter; the raw
            // case hands it to SmsFile.Save and does not close it here.
            case 1 : return SaveText(message, stream);
            case 0 : return SaveRaw(message, stream);
            case 5 : return SaveXml(message, stream);
            case 4 : return SaveHtml(message, stream);
            case 2 : 
            case 3 : break;
            default : break;
        }
   
        stream.Close();
        return false;
    }

    /// <summary>
    /// Writes all messages into one file named after the peer. For example, peer "Ров" with format
    /// 1 gives the title "Разговор с Ровым" and the file "Разговор с Ровым.txt". Formats 0, 2 and 3
    /// return false without a file, and values above 5 or below 0 throw at the fileExtensions
    /// lookup before any file is opened.
    /// </summary>
    public static bool SaveMessageList (System.Collections.ArrayList messages, int format, string directory, string peer)
    {
        if(format != 0 && format != 2 && format != 3)
        {
            // The same title heads the file's content and, once sanitized, names the file.
            string title = BuildConversationTitle (peer);
            string fileName = SanitizeFileName(title) + fileExtensions[format];

            directory = System.IO.Path.Combine(directory, fileName);
            System.IO.FileStream stream = new System.IO.FileStream(directory, System.IO.FileMode.Create, System.IO.FileAccess.Write);

            if (format == 1)
                return SaveTextList(messages, stream, title);
            else if (format == 4)
                return SaveHtmlList(messages, stream, title);
            else if (format == 5)
                return SaveXmlList(messages, stream, title);

            stream.Close();
        }

        return false;
    }

    /// <summary>
    /// Memory messages whose first segment is Deliver or StatusReport are named by the timestamp of
    /// segment -1, in a pattern without ':'. Other Memory messages are named by the hex hash of
    /// their text. All other messages reuse their entry name minus its last four characters, so
    /// "note.smi" gives "note", and names shorter than four characters throw.
    /// </summary>
    public static string BuildFileName (SmsFile message)
    {
        if(message.GetMessageType() == SmsFile.MessageType.Memory)
        {
            SmsPdu.MessageType type = message.GetSegment(0).Header.MessageType();
            if (type == SmsPdu.MessageType.Deliver || type == SmsPdu.MessageType.StatusReport)
                return message.GetSegment(-1).Timestamp.ToString("dd.MM.yy-HH_mm_ss");

            // The transform is removed while hashing so the name depends on the untransformed
            // text, then put back. When it was null, the null that was set already leaves it
            // unchanged.
            TransformRegistry.TextTransform transform = message.GetTransform();
            message.SetTransform (null);
            string file = AppResources.GetHash (message.GetText()).ToString("X");
            if (transform != null)
                message.SetTransform (transform);

            return file;
        }

        return message.GetEntry().Name.Substring(0, message.GetEntry().Name.Length - 4);
    }

    /// <summary>
    /// For format 0 the extension depends on the first segment: Submit gives ".smo" and anything
    /// else ".smi". Other formats take the table entry, so formats 2 and 3 get no extension.
    /// </summary>
    public static string GetFileName (SmsFile message, int format)
    {
        string fileName = BuildFileName(message);
        switch(format)
        {
            case 0 : 
            {
                if(message.GetSegment(0).Header.MessageType() != SmsPdu.MessageType.Submit)
                {
                    fileName += ".smi";
                    break;
                }

                fileName += ".smo";
            }
            break;

            default:
            {
                fileName += fileExtensions[format];
            }
            break;
        }

        return fileName;
    }

    /// <summary>
    /// Appends the peer to "Разговор с " in an instrumental form chosen by the first suffix that
    /// matches, in this order: "ов" and "ев" add "ым", "ич" adds "ем", and "ва" and "на" swap the
    /// final letter for "ой", "й" for "ем" and "я" for "ей". For example, "Сова" gives "Совой",
    /// "Чай" gives "Чаем" and "Заря" gives "Зарей". A peer that matches nothing, or an empty one,
    /// is appended unchanged.
    /// </summary>
    private static string BuildConversationTitle (string peer)
    {
        System.Text.StringBuilder result = new System.Text.StringBuilder ();
        
        // Try conjugating...
        string lower = peer.ToLower();
        string stem;
        string ending;
        result.Append("Разговор с ");
        if(lower.EndsWith("ов"))
        {
            stem = peer; 
            ending = "ым";
        } else if(lower.EndsWith("ев"))
        {
            stem = peer;
            ending = "ым";
        } else if(lower.EndsWith("ич"))
        {
            stem = peer;
            ending = "ем";
        } else if(lower.EndsWith("ва"))
        {
            stem = peer.Substring(0, peer.Length - 1);
            ending = "ой";
        } else if(lower.EndsWith("на"))
        {
            stem = peer.Substring(0, peer.Length - 1);
            ending = "ой";
        } else if(lower.EndsWith("й"))
        {
            stem = peer.Substring(0, peer.Length - 1);
            ending = "ем";
        } else if(lower.EndsWith("я"))
        {
            stem = peer.Substring(0, peer.Length - 1);
            ending = "ей";
        } else
        {
            result.Append(peer);
            return result.ToString ();
        }

        // An upper-case last letter upper-cases the ending too, so "СОВА" gives "СОВОЙ".
        if(char.IsUpper(peer[peer.Length - 1]))
            ending = ending.ToUpper();

        result.Append(stem);
        result.Append(ending);

        return result.ToString ();    
    }

    /// <summary>
    /// DateTime.MinValue means no time, and callers skip writing the time when they receive it.
    /// Memory messages return the timestamp of segment -1 as it is. Other messages try, in order,
    /// that timestamp, then the message timestamp (both only when segments exist), then the entry's
    /// creation time, then its modification time, which is returned even when it is MinValue.
    /// </summary>
    public static System.DateTime GetMessageTime (SmsFile message)
    {
        System.DateTime time;

        if(message.GetMessageType() == SmsFile.MessageType.Memory)
            return message.GetSegment(-1).Timestamp;
        else
        {
            if (message.SegmentCount() > 0)
            {
                if ((time = message.GetSegment(-1).Timestamp) != System.DateTime.MinValue)
                    return time;

                if ((time = message.GetTimestamp()) != System.DateTime.MinValue)
                    return time;
            }

            if ((time = message.GetEntry().CreationTime) != System.DateTime.MinValue)
                return time;

            return message.GetEntry().ModificationTime;
        }
    }

    /// <summary>
    /// For example, "a/b:c" becomes "a_b_c".
    /// </summary>
    private static string SanitizeFileName (string name)
    {
        for (int i = 0; i < invalidFileNameChars.Length; i++)
        {
            name = name.Replace(invalidFileNameChars[i], '_');
        }
        
        return name;
    }

    /// <summary>
    /// Writes a space, the name, an equals sign and the quoted value, so calls can chain after an
    /// element name. Only the value is escaped, for example a"b becomes a&amp;quot;b, so name must
    /// already be a valid XML name.
    /// </summary>
    private static void WriteAttribute (System.IO.StreamWriter writer, string name, string value)
    {    
        writer.Write(" ");
        writer.Write(name);
        writer.Write("=");
        writer.Write("\"");
        writer.Write(System.Security.SecurityElement.Escape(value));
        writer.Write("\"");
    }

    #region Сохранение сообщения
    private static bool SaveRaw (SmsFile message, System.IO.Stream stream)
    {
        return message.Save (stream);
    }

    private static bool SaveText (SmsFile message, System.IO.Stream stream)
    {
        // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark. The output is the
        // peer line when it is non-empty, the time line when a time is set, then the body with no
        // trailing newline.
        System.IO.StreamWriter writer = new System.IO.StreamWriter(stream, System.Text.Encoding.Unicode);

        string peer = message.GetSegment (0).Address;
        System.DateTime time = GetMessageTime (message);

        // The setting under this key turns number formatting on; SaveTextList reads the same key,
        // while the HTML and XML exports read other keys.
        if (AppSettings.GetBool (-1330015433))
            peer = TextCodec.FormatNumber (peer);

        if (peer.Length > 0)
            writer.WriteLine(peer);
        if (time != System.DateTime.MinValue)
            writer.WriteLine(time.ToString(HtmlTimeFormat));

        writer.Write (message.GetText());
        writer.Close();

        return true;  
    }

    /// <summary>
    /// The HTML pages link sms.css by a relative name, so it is written from the embedded resource
    /// into the output's directory. An existing file is left as it is, and streams that are not
    /// file streams get none.
    /// </summary>
    private static void WriteStyleSheet (System.IO.Stream stream)
    {
        if (stream is System.IO.FileStream)
        {
            string name = System.IO.Path.GetDirectoryName(((System.IO.FileStream)stream).Name) + "\\sms.css";
            if(!System.IO.File.Exists(name))
            {
                System.IO.FileStream fs = new System.IO.FileStream(name, System.IO.FileMode.Create);
                System.IO.Stream s = AppResources.ResourceAssembly.GetManifestResourceStream("A7903085");
						
                byte[] buf = new byte[s.Length];
                s.Read(buf, 0, (int)s.Length);

                fs.Write(buf, 0, (int)s.Length);
                fs.Flush();
                fs.Close();
                s.Close();
            }
        }
    }

    /// <summary>
    /// Emits two table rows: the peer and time, then the body across both columns. The peer is
    /// HTML-encoded, while the output of GetHtmlText goes in unencoded, as markup.
    /// </summary>
    private static void WriteHtmlRow (System.IO.StreamWriter writer, SmsFile message)
    {
        string peer = message.GetSegment (0).Address;
        System.DateTime time = GetMessageTime (message);

        if (AppSettings.GetBool (-651730274))
            peer = TextCodec.FormatNumber (peer);

        writer.Write ("<TR><TD class=peer nowrap>");
        writer.Write (System.Net.WebUtility.HtmlEncode (peer));
        writer.Write ("</TD><TD class=time nowrap>");
        if (time != System.DateTime.MinValue)
            writer.Write (time.ToString (HtmlTimeFormat));
        writer.Write ("</TD></TR><TR><TD class=body colspan=2>");
        writer.Write (message.GetHtmlText ());
        writer.Write ("</TD></TR>");
    }

    private static bool SaveHtml (SmsFile message, System.IO.Stream stream)
    {
        // Runs before the writer is created and uses the FileStream's Name to place sms.css next
        // to the page.
        WriteStyleSheet (stream);

        System.IO.StreamWriter writer = new System.IO.StreamWriter (stream, System.Text.Encoding.Unicode);

        writer.Write ("<HTML><HEAD><META http-equiv=\"Content-Type\" content=\"text/html; charset=unicode\"><META name=\"Generator\" content=\"13.norrador MoonWalker 0.4\"><LINK rel=\"Stylesheet\" href=\"sms.css\"></HEAD><BODY class=main>" +
                    "<TABLE class=main align=center width=50% cellpadding=0 cellspacing=0>");
        WriteHtmlRow (writer, message);
        writer.Write ("</TABLE></BODY></HTML>");
        writer.Close ();

        return true;
    }

    /// <summary>
    /// Wraps one message in a MESSAGELIST root. Submit messages are outgoing, and status 5 in the
    /// first GetStatuses entry means sent; all others are incoming, where 1 means read. The source
    /// is pdu for Memory messages and file otherwise.
    /// </summary>
    private static bool SaveXml (SmsFile message, System.IO.Stream stream)
    {
        System.IO.StreamWriter writer = new System.IO.StreamWriter (stream, System.Text.Encoding.Unicode);

        string value;
        System.DateTime time = GetMessageTime (message);

        writer.Write ("<?xml version=\"1.0\" encoding=\"unicode\" ?><!-- Generated by 13.norrador MoonWalker 0.4 --><MESSAGELIST xmlns=\"messagelist.xsd\"><MESSAGE");

        if (message.GetSegment(0).Header.MessageType() == SmsPdu.MessageType.Submit)
        {
            WriteAttribute (writer, "direction", "outgoing");

            if(message.GetStatuses()[0] == 5)
                value = "sent";
            else
                value = "unsent";
        } else
        {
            WriteAttribute (writer, "direction", "incoming");
            if (message.GetStatuses()[0] == 1)
                value = "read";
            else
                value = "unread";
        }

        WriteAttribute (writer, "status", value);

        string type;
        if(message.GetMessageType() == SmsFile.MessageType.Memory)
            type = "pdu";
        else
            type = "file";

        WriteAttribute (writer, "source", type);
        writer.Write (">");

        writer.Write ("<TEXTUAL");

        // The peer attribute is left out when the address is empty.
        value = message.GetSegment (0).Address;

        if (value.Length > 0)
        {
            if (AppSettings.GetBool (-859980490))
                value = TextCodec.FormatNumber (value);

            WriteAttribute (writer, "peer", value);
        }

        if (time != System.DateTime.MinValue)
            WriteAttribute (writer, "time", time.ToString (XmlTimeFormat));

        value = message.GetText ();

        if (value.Length > 0)
        {
            // The body is stored as the hex of its UTF-8 bytes; for example, "Hi" becomes the
            // bytes 0x48 0x69 before conversion. Line breaks and markup characters therefore reach
            // the attribute only as hex digits.
            value = PduCodec.BytesToHexString (System.Text.Encoding.UTF8.GetBytes(value));
            WriteAttribute(writer, "body", value);
        }

        writer.Write (" />");

        writer.Write("</MESSAGE></MESSAGELIST>");

        writer.Close ();

        return true;
    }

    /// <summary>
    /// Uses the same per-message layout as SaveXml plus a title attribute on the root, except that
    /// peer is always written, even when it is empty.
    /// </summary>
    private static bool SaveXmlList (System.Collections.ArrayList messages, System.IO.Stream stream, string title)
    {
        System.IO.StreamWriter writer = new System.IO.StreamWriter (stream, System.Text.Encoding.Unicode);

        writer.Write("<?xml version=\"1.0\" encoding=\"unicode\" ?><!-- Generated by 13.norrador MoonWalker 0.4 --><MESSAGELIST xmlns=\"messagelist.xsd\"");

        WriteAttribute (writer, "title", title);

        writer.Write (">");

        for (int i = 0; i < messages.Count; i++)
        {
            SmsFile message = (SmsFile) messages[i];

            writer.Write("<MESSAGE");

            string value;
            if(message.GetSegment (0).Header.MessageType() != SmsPdu.MessageType.Submit)
            {
                WriteAttribute (writer, "direction", "incoming");

                if(message.GetStatuses()[0] == 1)
                    value = "read";
                else
                    value = "unread";
            } else
            {
                WriteAttribute (writer, "direction", "outgoing");

                if(message.GetStatuses()[0] == 5)
                    value = "sent";
                else
                    value = "unsent";
            }

            WriteAttribute (writer, "status", value);

            string type;
            if(message.GetMessageType() == SmsFile.MessageType.Memory)
                type = "pdu";
            else
                type = "file";

            WriteAttribute (writer, "source", type);
            writer.Write (">");

            writer.Write ("<TEXTUAL");

            value = message.GetSegment (0).Address;

            if (AppSettings.GetBool (-859980490))
                value = TextCodec.FormatNumber (value);

            WriteAttribute (writer, "peer", value);

            System.DateTime time = GetMessageTime (message);
            if (time != System.DateTime.MinValue)
                WriteAttribute (writer, "time", time.ToString (XmlTimeFormat));

            value = message.GetText ();
            if (value.Length > 0)
            {
                value = PduCodec.BytesToHexString (System.Text.Encoding.UTF8.GetBytes(value));
                WriteAttribute(writer, "body", value);
            }
						
            writer.Write (" />");
            writer.Write("</MESSAGE>");
        }

        writer.Write ("</MESSAGELIST>");

        writer.Close ();

        return true;
    }

    /// <summary>
    /// Layout: the title line, then for each message a blank line, the peer followed by the time
    /// after a space when one is set, and the body on its own line.
    /// </summary>
    private static bool SaveTextList (System.Collections.ArrayList messages, System.IO.Stream stream, string title)
    {
        System.IO.StreamWriter writer = new System.IO.StreamWriter (stream, System.Text.Encoding.Unicode);

        writer.WriteLine (title);

        for (int i = 0; i < messages.Count; i++)
        {
            SmsFile message = (SmsFile) messages[i];

            string peer = message.GetSegment (0).Address;
            if (AppSettings.GetBool (-1330015433))
                peer = TextCodec.FormatNumber (peer);

            writer.WriteLine ();
            writer.Write (peer);

            System.DateTime time = GetMessageTime (message);
            if (time != System.DateTime.MinValue)
                writer.Write (" " + time.ToString (HtmlTimeFormat));

            writer.WriteLine ();
            writer.WriteLine (message.GetText ());
        }

        writer.Close ();

        return true;
    }

    /// <summary>
    /// Writes the same row pairs as SaveHtml, one per message, with the HTML-encoded title in TITLE
    /// and no generator META.
    /// </summary>
    private static bool SaveHtmlList (System.Collections.ArrayList messages, System.IO.Stream stream, string title)
    {
        WriteStyleSheet (stream);

        System.IO.StreamWriter writer = new System.IO.StreamWriter (stream, System.Text.Encoding.Unicode);

        writer.Write ("<HTML><HEAD><META http-equiv=\"Content-Type\" content=\"text/html; charset=unicode\"><LINK rel=\"Stylesheet\" href=\"sms.css\"><TITLE>");
        writer.Write (System.Net.WebUtility.HtmlEncode (title));
        writer.Write ("</TITLE></HEAD><BODY class=main><TABLE class=main align=center width=50% cellpadding=0 cellspacing=0>");

        for (int i = 0; i < messages.Count; i++)
            WriteHtmlRow (writer, (SmsFile) messages[i]);

        writer.Write ("</TABLE></BODY></HTML>");
        writer.Close ();

        return true;
    }
    #endregion
}
