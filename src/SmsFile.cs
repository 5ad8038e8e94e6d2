using System;
using System.Collections;
using System.IO;
using System.Text;

/// <summary>
/// One SMS message: its segments in part order, the status byte of each, the time of the file
/// header and where the message came from.
/// </summary>
internal class SmsFile
{
    public enum MessageType
    {
        Archive,
        File,
        Memory
    }

    // Status bytes in file coding, indexed by the AT coding: unread, read, unsent, sent.
    private static readonly byte[] fileStatuses = new byte[] { 3, 1, 7, 5 };

    private SmsFile.MessageType type;
    private SmsPdu[] segments = new SmsPdu[0];
    private byte[] statuses = new byte[0];
    private int[] indices = new int[0];
    private int status = -1;
    private DateTime timestamp = DateTime.MinValue;
    private MessageListReader.MessageComparer entry;
    private TransformRegistry.TextTransform transform;

    /// <summary>
    /// A local file, read by Load.
    /// </summary>
    public SmsFile(string name)
    {
        this.type = SmsFile.MessageType.File;
        this.entry.Name = name;
    }

    /// <summary>
    /// A file listed in the phone's archive; its segments are read only when Load is called.
    /// </summary>
    public SmsFile(MessageListReader.MessageComparer entry)
    {
        this.type = SmsFile.MessageType.Archive;
        this.entry = entry;
    }

    /// <summary>
    /// One PDU from the phone's memory at the given index; status is in AT coding.
    /// </summary>
    public SmsFile(SmsPdu pdu, int index, int status)
    {
        this.type = SmsFile.MessageType.Memory;
        this.segments = new SmsPdu[] { pdu };
        this.indices = new int[] { index };
        this.status = status;
        this.statuses = new byte[] { SmsFile.fileStatuses[status & 3] };
    }

    /// <summary>
    /// Joins the parts of one concatenated message, given in part order, keeping every part's
    /// memory index.
    /// </summary>
    public SmsFile(SmsFile[] parts, int status)
    {
        ArrayList segmentList = new ArrayList();
        ArrayList statusList = new ArrayList();
        ArrayList indexList = new ArrayList();
        for (int i = 0; i < parts.Length; i++)
        {
            segmentList.AddRange(parts[i].segments);
            statusList.AddRange(parts[i].statuses);
            indexList.AddRange(parts[i].indices);
        }
        this.type = SmsFile.MessageType.Memory;
        this.segments = (SmsPdu[])segmentList.ToArray(typeof(SmsPdu));
        this.statuses = (byte[])statusList.ToArray(typeof(byte));
        this.indices = (int[])indexList.ToArray(typeof(int));
        this.status = status;
    }

    /// <summary>
    /// Reads a Siemens SMI/SMO file from the start of the stream: 0x0B 0x0B, a version byte, a
    /// 16-bit little-endian header length and the header (version 2: total parts, parts in the
    /// file, 2 bytes, a 7-byte time stamp, 1 byte), then per segment a status byte and 175 bytes
    /// of PDU padded with 0xFF. Anything else gives false and leaves the message as it was.
    /// </summary>
    public bool Load(Stream stream)
    {
        BinaryReader reader = new BinaryReader(stream);
        ArrayList segmentList = new ArrayList();
        ArrayList statusList = new ArrayList();
        DateTime time = DateTime.MinValue;
        try
        {
            stream.Position = 0;
            if (reader.ReadByte() != 0x0B || reader.ReadByte() != 0x0B)
                return false;
            int version = reader.ReadByte();
            if (version > 2)
                return false;
            byte[] header = reader.ReadBytes(reader.ReadUInt16());
            if (version == 2)
            {
                if (header.Length < 12)
                    return false;
                byte[] stamp = new byte[7];
                Array.Copy(header, 4, stamp, 0, 7);
                time = PduCodec.DecodeBcdDateTime(stamp);
            }
            while (stream.Position < stream.Length)
            {
                statusList.Add(reader.ReadByte());
                byte[] pdu = reader.ReadBytes(175);
                if (pdu.Length != 175)
                    return false;
                segmentList.Add(new SmsPdu(new MemoryStream(pdu)));
            }
        }
        catch (Exception)
        {
            return false;
        }
        if (segmentList.Count == 0)
            return false;

        this.segments = (SmsPdu[])segmentList.ToArray(typeof(SmsPdu));
        this.statuses = (byte[])statusList.ToArray(typeof(byte));
        int[] partNumbers = new int[this.segments.Length];
        for (int i = 0; i < partNumbers.Length; i++)
            partNumbers[i] = this.segments[i].PartNumber;
        Array.Sort((int[])partNumbers.Clone(), this.segments);
        Array.Sort(partNumbers, this.statuses);
        this.timestamp = time;
        return true;
    }

    /// <summary>
    /// Writes the message as a version 2 SMI/SMO file and closes the stream.
    /// </summary>
    public bool Save(Stream stream)
    {
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(new byte[] { 0x0B, 0x0B, 2, 12, 0 });
        writer.Write((byte)this.PartCount());
        writer.Write((byte)this.SegmentCount());
        writer.Write((short)0);
        writer.Write(PduCodec.EncodeBcdDateTime(this.timestamp));
        writer.Write((byte)0);
        for (int i = 0; i < this.segments.Length; i++)
        {
            byte[] pdu = new byte[175];
            for (int j = 0; j < pdu.Length; j++)
                pdu[j] = 0xFF;
            byte[] raw = this.segments[i].RawData;
            Array.Copy(raw, pdu, Math.Min(raw.Length, pdu.Length));
            writer.Write(this.statuses[i]);
            writer.Write(pdu);
        }
        writer.Close();
        return true;
    }

    public SmsFile.MessageType GetMessageType()
    {
        return this.type;
    }

    public int SegmentCount()
    {
        return this.segments.Length;
    }

    /// <summary>
    /// The number of parts the concatenation header announces, 1 for a single message and 0
    /// before an archive file is loaded.
    /// </summary>
    public int PartCount()
    {
        if (this.segments.Length == 0)
            return 0;
        return this.segments[0].PartCount;
    }

    /// <summary>
    /// The segment at the given place in part order; -1 is the last one.
    /// </summary>
    public SmsPdu GetSegment(int index)
    {
        if (index == -1)
            index = this.segments.Length - 1;
        return this.segments[index];
    }

    /// <summary>
    /// The status bytes of the segments in file coding: 1 read, 3 unread, 5 sent, 7 unsent.
    /// </summary>
    public byte[] GetStatuses()
    {
        return this.statuses;
    }

    /// <summary>
    /// The status in AT coding: 0 unread, 1 read, 2 unsent, 3 sent; a file's comes from its
    /// first status byte.
    /// </summary>
    public int GetStatus()
    {
        if (this.status == -1 && this.statuses.Length > 0)
            return Array.IndexOf(SmsFile.fileStatuses, this.statuses[0]);
        return this.status;
    }

    /// <summary>
    /// The phone-memory indices of all parts.
    /// </summary>
    public int[] GetIndices()
    {
        return this.indices;
    }

    public DateTime GetTimestamp()
    {
        return this.timestamp;
    }

    public MessageListReader.MessageComparer GetEntry()
    {
        return this.entry;
    }

    public TransformRegistry.TextTransform GetTransform()
    {
        return this.transform;
    }

    public void SetTransform(TransformRegistry.TextTransform transform)
    {
        this.transform = transform;
    }

    /// <summary>
    /// The text of all segments in part order. A transform set on the message is applied, to
    /// UCS-2 messages only when that setting is on.
    /// </summary>
    public string GetText()
    {
        StringBuilder text = new StringBuilder();
        for (int i = 0; i < this.segments.Length; i++)
            text.Append(this.segments[i].Body);
        string result = text.ToString();
        if (AppSettings.GetBool(-240228348))
            result = result.Replace("\0", string.Empty);
        if (this.transform != null
            && (this.segments[0].DataCoding.Alphabet() != SmsPdu.StatusFlags.AlphabetUcs2 || AppSettings.GetBool(-954496694)))
            result = this.transform.Apply(result);
        return result;
    }

    public string GetHtmlText()
    {
        string text = System.Net.WebUtility.HtmlEncode(this.GetText());
        return text.Replace("\r\n", "<BR>").Replace("\n", "<BR>");
    }

    /// <summary>
    /// The start of the text on one line, for the message list.
    /// </summary>
    public string GetPreview()
    {
        string text = this.GetText().Replace("\r\n", " ").Replace('\n', ' ');
        if (text.Length > 100)
            text = text.Substring(0, 100);
        return text;
    }

    /// <summary>
    /// The segments in part order, for showing the text with its EMS formatting.
    /// </summary>
    public SmsPdu[] GetRawData()
    {
        return this.segments;
    }
}
