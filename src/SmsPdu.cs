/*
 * Parses one GSM SMS transfer PDU that is prefixed by its service-centre address, as a phone lists
 * it. The constructor runs ReadPdu, which reads the service centre and the first octet, hands off
 * to ReadDeliver, ReadSubmit or ReadStatusReport by message type, and ends in ReadUserData. The
 * fields are stored raw and decoded only when read. The nested structs each wrap one field
 * (address, first octet, data coding scheme, validity) and decode its bits on demand. DecodeText
 * reloads bitReader and overwrites userDataSize, and the concatenation properties overwrite
 * headerEntry, so those fields hold scratch values after such calls.
 */
using System;
using System.IO;
using System.Text;
public partial class SmsPdu
{
    /// <summary>
    /// Mixes values for several parts of the data coding scheme, so many names share a number.
    /// PduStatus compares masked results against them instead of testing single flags.
    /// </summary>
    [Flags()]
    public enum StatusFlags : byte
    {
        None  = 0,
        Bit0  = 1,
        Bit1  = 2,
        Bit2  = 3,
        Code0  = 0,
        Code1  = 1,
        Code2  = 2,
        Code3  = 3,
        Zero  = 0,
        Alphabet8Bit  = 4,
        AlphabetUcs2  = 8,
        Replaced  = 12,
        Forwarded  = 16,
        Rejected  = 32,
        GeneralGroup  = 48,
        WaitingDiscardGroup  = 192,
        WaitingStoreGroup  = 208,
        WaitingStoreUcs2Group  = 224,
        DataClassGroup = 240,
        ReservedGroup = 128
    }

    /// <summary>
    /// PduAddress masks the type-of-address octet with 15 for the numbering plan and with 112 for
    /// the type of number.
    /// </summary>
    [Flags()]
    public enum AddressFlags : byte
    {
        International = 96,
        Alphanumeric = 80,
        National = 3,
        Subscriber = 10,
        Unknown = 16,
        Private = 8,
        Reserved = 32,
        Extension = 48,
        Isdn = 1,
        IsdnExtended = 9,
        Pinned = 64,
        Short = 4
    }

    /// <summary>
    /// Holds masked values of the first octet: 0 to 3 are message types, and 8, 16 and 24 are the
    /// validity formats that ValidityFormat returns.
    /// </summary>
    [Flags()]
    public enum MessageType : byte
    {
        Deliver = 0,
        DeliverAlias = 0,
        Submit = 1,
        SubmitAlias = 1,
        StatusReport = 2,
        StatusReportAlias = 2,
        Command = 3,
        Reserved = 0,
        ValidityRelative = 16,
        ValidityEnhanced = 8,
        ValidityAbsolute = 24,
        Compressed = 32,
        Padding = 4,
        Extended = 32,
        Bit7 = 128,
        Bit6 = 64
    }

    /// <summary>
    /// Keeps an address exactly as read: the length octet, the type-of-address octet, then the
    /// packed digits.
    /// </summary>
    public struct PduAddress
    {

        public byte[] bytes;

        public SmsPdu.AddressFlags NumberingPlan()
        {
            return (SmsPdu.AddressFlags)((byte)(bytes[1] & 15));
        }

        public SmsPdu.AddressFlags TypeOfNumber()
        {
            // Bits 4 to 6 are the type of number; ToString tests them against 16 and 80.
            return (SmsPdu.AddressFlags)((byte)(bytes[1] & 112));
        }

        public void Reset()
        {
            bytes = null;
        }

        public void Read(BinaryReader reader)
        {
            // PeekChar reads the length octet without consuming it. That octet counts digits, not
            // octets, so CalculateOctetCount converts it, and 2 is added for the length and type
            // octets themselves.
            bytes = reader.ReadBytes(PduCodec.CalculateOctetCount(reader.PeekChar(), PduCodec.EncodingUnit.Nibble) + 2);
        }

        public override string ToString()
        {
            if (bytes != null && bytes.Length >= 2)
            {
                // Digits start after the length and type-of-address octets; a 2-byte address gives
                // an empty digit array, and a service centre of length zero (1 byte) reads as empty.
                byte[] array = new byte[bytes.Length - 2];
                Array.Copy(bytes, 2, array, 0, array.Length);
                // 16 is the international type of number and gets a "+". 80 is alphanumeric, whose
                // payload is GSM 7-bit text. Any other type is read as plain semi-octet digits.
                switch (bytes[1] & 112)
                {
                    case 16:
                        return "+" + PduCodec.DecodeSemiOctets(-1, array);
                    case 80:
                        return PduCodec.DecodeGsm7Text(-1, array);
                    default:
                        return PduCodec.DecodeSemiOctets(-1, array);
                }
            }
            return string.Empty;
        }
    }

    public struct PduHeader
    {

        public byte flags;

        public SmsPdu.MessageType MessageType()
        {
            // Bits 0 and 1: 0 is Deliver, 1 is Submit, 2 is StatusReport and 3 is Command.
            return (SmsPdu.MessageType)((byte)(flags & 3));
        }

        public bool HasMoreMessages()
        {
            return (flags & 4) > 0;
        }

        public SmsPdu.MessageType ValidityFormat()
        {
            // Bits 3 and 4: 0 means no validity field, 16 relative, 8 enhanced and 24 absolute.
            return (SmsPdu.MessageType)((byte)(flags & 24));
        }

        public bool HasUserDataHeader()
        {
            // Bit 6 says that the user data starts with a header; ReadUserData and DecodeText both
            // branch on it.
            return (flags & 64) > 0;
        }

        public bool IsReply()
        {
            return (flags & 128) > 0;
        }
    }

    public struct PduStatus
    {

        public byte value;

        public SmsPdu.StatusFlags MessageClass()
        {
            // MessageClass and IndicationType both read the low two bits; which meaning applies
            // depends on the coding group.
            return (SmsPdu.StatusFlags)((byte)(value & 3));
        }

        public SmsPdu.StatusFlags IndicationType()
        {
            return (SmsPdu.StatusFlags)((byte)(value & 3));
        }

        /// <summary>
        /// Picks the alphabet from the data coding scheme: AlphabetUcs2 (8) is treated as UCS-2,
        /// Alphabet8Bit (4) as 8-bit, anything else falls back to GSM 7-bit in DecodeText.
        /// </summary>
        public SmsPdu.StatusFlags Alphabet()
        {
            // ReservedGroup (128) passes the first test but matches neither branch, so it reaches
            // the final return and is read as UCS-2.
            SmsPdu.StatusFlags group = this.CodingGroup();
            if (group <= SmsPdu.StatusFlags.WaitingDiscardGroup)
            {
                if (group == SmsPdu.StatusFlags.GeneralGroup)
                {
                    // Example: 0x08 gives 8 (UCS-2), 0x04 gives 4 (8-bit) and 0x00 gives 0
                    // (7-bit); 0x0C gives 12, which DecodeText reads as 7-bit.
                    return (SmsPdu.StatusFlags)((byte)(value & 12));
                }
                if (group == SmsPdu.StatusFlags.WaitingDiscardGroup)
                {
                    return SmsPdu.StatusFlags.None;
                }
            }
            else
            {
                if (group == SmsPdu.StatusFlags.WaitingStoreGroup)
                {
                    return SmsPdu.StatusFlags.None;
                }
                if (group == SmsPdu.StatusFlags.WaitingStoreUcs2Group)
                {
                    return SmsPdu.StatusFlags.AlphabetUcs2;
                }
                if (group == SmsPdu.StatusFlags.DataClassGroup)
                {
                    // Example: 0xF4 gives 4, which is 8-bit, and 0xF1 gives 0, which is 7-bit.
                    return (SmsPdu.StatusFlags)((byte)(value & 4));
                }
            }
            return SmsPdu.StatusFlags.AlphabetUcs2;
        }

        /// <summary>
        /// Folds every high nibble up to 48 into GeneralGroup so Alphabet handles all general-coding
        /// groups in one branch.
        /// </summary>
        public SmsPdu.StatusFlags CodingGroup()
        {
            if ((value & 240) <= 48)
            {
                return SmsPdu.StatusFlags.GeneralGroup;
            }
            // High nibbles 0xC to 0xF are returned as they are (192, 208, 224, 240), and 0x4 to
            // 0xB fall to ReservedGroup. Example: 0x08 gives GeneralGroup, 0xF4 gives
            // DataClassGroup and 0x48 gives ReservedGroup.
            if ((value & 192) == 192)
            {
                return (SmsPdu.StatusFlags)((byte)(value & 240));
            }
            return SmsPdu.StatusFlags.ReservedGroup;
        }

        public bool HasDeliveryFlag()
        {
            return (value & 8) > 0;
        }

        public bool HasMessageClass()
        {
            return (value & 16) > 0;
        }

        public bool IsCompressed()
        {
            return (value & 32) > 0;
        }
    }

    /// <summary>
    /// Holds a Submit's validity period, whose size is chosen by the format bits of the first
    /// octet.
    /// </summary>
    public struct PduValidity
    {

        public byte[] bytes;
        private SmsPdu.MessageType format;
        public void Read(BinaryReader reader, SmsPdu.MessageType format)
        {
            this.format = format;
            // Relative is one octet, while absolute and enhanced are seven. For any other format
            // nothing is read and bytes keeps its earlier value.
            switch (this.format)
            {
                case SmsPdu.MessageType.ValidityRelative:
                    bytes = new byte[1];
                    bytes[0] = reader.ReadByte();
                    break;
                case SmsPdu.MessageType.ValidityAbsolute:
                    bytes = reader.ReadBytes(7);
                    break;
                case SmsPdu.MessageType.ValidityEnhanced:
                    bytes = reader.ReadBytes(7);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Only the relative form is converted. Absolute, enhanced and no-validity all give
        /// TimeSpan.MinValue, and so does any PDU that is not a Submit, because its format stays 0.
        /// </summary>
        public TimeSpan ToTimeSpan()
        {
            switch (this.format)
            {
                case SmsPdu.MessageType.ValidityRelative:
                    return this.RelativeValidity();
                case SmsPdu.MessageType.ValidityAbsolute:
                case SmsPdu.MessageType.Deliver:
                case SmsPdu.MessageType.ValidityEnhanced:
                    return TimeSpan.MinValue;
                default:
                    return TimeSpan.MinValue;
            }
        }

        /// <summary>
        /// Example per range: 0 gives 5 minutes and 143 gives 720; 144 gives 750 minutes and 167
        /// gives 1440; 168 gives 2 days and 196 gives 30; 197 gives 35 days (5 weeks) and 254 gives
        /// 434 days (62 weeks); 255 gives TimeSpan.MaxValue.
        /// </summary>
        private TimeSpan RelativeValidity()
        {
            if (bytes[0] <= 143)
            {
                return TimeSpan.FromMinutes((double)((bytes[0] + 1) * 5));
            }
            if (bytes[0] <= 167)
            {
                return TimeSpan.FromMinutes((double)(720 + (bytes[0] - 143) * 30));
            }
            if (bytes[0] <= 196)
            {
                return TimeSpan.FromDays((double)(bytes[0] - 166));
            }
            if (bytes[0] <= 254)
            {
                return TimeSpan.FromDays((double)((bytes[0] - 192) * 7));
            }
            return TimeSpan.MaxValue;
        }
    }

    private SmsPdu.PduAddress serviceCenter;
    private SmsPdu.PduHeader header;
    private SmsPdu.PduAddress originator;
    private SmsPdu.PduAddress recipient;
    private byte protocolId;
    private byte messageReference;
    private SmsPdu.PduStatus dataCoding;
    private SmsPdu.PduValidity validity;
    /// <summary>
    /// Seven BCD octets, set for Deliver and StatusReport and left null for Submit.
    /// </summary>
    private byte[] timestamp;
    /// <summary>
    /// The raw UDL, which includes the header: septets for 7-bit text, octets for 8-bit and UCS-2.
    /// </summary>
    private byte userDataLength;
    private EmbeddedMedia userDataHeader;
    private byte[] userData;
    private byte[] dischargeTime;
    private byte status;
    /// <summary>
    /// Octets of body read in ReadUserData; DecodeText later reuses it for fill bits and then for
    /// header septets.
    /// </summary>
    private int userDataSize;
    private int index;
    private byte[] rawData;
    private int size;
    private BitReader bitReader = new BitReader();
    /// <summary>
    /// Scratch slot filled by FindEntry in the concatenation properties.
    /// </summary>
    private ClipEntry headerEntry;

    /// <summary>
    /// Reads one PDU, its service-centre field first, as the phone lists it; RawData keeps the
    /// bytes the PDU took, without anything after it.
    /// </summary>
    public SmsPdu(Stream stream)
    {
        // The reader is not disposed, because disposing a BinaryReader also closes the stream it
        // wraps.
        BinaryReader reader = new BinaryReader(stream);
        long start = stream.Position;
        try
        {
            // An end of stream in any other message type propagates to the caller. So does one hit
            // before the first octet was read, since flags 0 reads as Deliver.
            this.ReadPdu(reader);
        }
        catch (EndOfStreamException) when (this.header.MessageType() == SmsPdu.MessageType.StatusReport)
        {
            // A status report may end at TP-ST; the optional fields after it keep their defaults.
        }
        // size is what ReadPdu consumed. The stream is rewound and the same span read again into
        // rawData, which leaves the position right after the PDU.
        this.size = (int)(stream.Position - start);
        stream.Position = start;
        this.rawData = reader.ReadBytes(this.size);
    }

    private int GetSeptetFillBits(int headerOctets)
    {
        // Returns the bits that pad a user-data header of headerOctets octets up to a septet
        // boundary.
        // Example: 6 octets = 48 bits, 48 % 7 = 6, so 1 fill bit.
        headerOctets = headerOctets * 8 % 7;
        if (headerOctets > 0)
        {
            return 7 - headerOctets;
        }
        return 0;
    }

    private int GetOctetFillBits(int septetCount)
    {
        // Gives the bits that pad septetCount septets to a whole octet, except that an exact fit
        // gives 8, not 0. Example: 3 septets are 21 bits, 21 % 8 = 5, so 3; 8 septets are 56 bits,
        // so 8.
        septetCount = septetCount * 7 % 8;
        if (septetCount > 0)
        {
            return 8 - septetCount;
        }
        return 8;
    }

    private string DecodeText()
    {
        string text;
        SmsPdu.StatusFlags alphabet = this.dataCoding.Alphabet();
        // A zero user-data length leaves userData null, which is empty text in any alphabet.
        if (this.userData == null)
        {
            text = string.Empty;
        }
        // Alphabet8Bit (4) marks 8-bit data, decoded with the system ANSI code page.
        else if (alphabet == SmsPdu.StatusFlags.Alphabet8Bit)
        {
            text = Encoding.Default.GetString(this.userData);
        }
        else if (alphabet == SmsPdu.StatusFlags.AlphabetUcs2)
        {
            // AlphabetUcs2 (8) marks UCS-2, which is big-endian UTF-16.
            text = Encoding.BigEndianUnicode.GetString(this.userData);
        }
        else if (this.header.HasUserDataHeader())
        {
            // userData starts right after the header, whose octets ReadUserData read separately,
            // so the fill bits after the header are skipped before decoding septets.
            this.bitReader.Load(this.userData);
            this.userDataSize = this.GetSeptetFillBits(this.userDataHeader.length + 1);
            if (this.userDataSize > 0)
            {
                this.bitReader.Skip(this.userDataSize);
            }
            // The UDL also counts the header's septets, so they are subtracted. Example: a 6-octet
            // header (length 5 plus its length octet) with 1 fill bit spans 49 bits, which is 7
            // septets, so a UDL of 160 leaves 153 text septets.
            this.userDataSize = PduCodec.CalculateSeptetCount(this.userDataHeader.length + 1, PduCodec.EncodingUnit.Octet);
            text = PduCodec.DecodeGsm7Text((int)this.userDataLength - this.userDataSize, this.bitReader.ReadRemaining());
        }
        else
        {
            text = PduCodec.DecodeGsm7Text((int)this.userDataLength, this.userData);
        }
        text = text.Replace("\0", "\n");
        return text;
    }

    /// <summary>
    /// Builds a summary with Russian labels in place of user data: the recipient, the submission
    /// time, then a label picked by the status octet followed by the discharge time. Codes 0, 1, 2,
    /// 34 and 35 have labels; any other status is written as its decimal number, so 64 gives "64:
    /// ".
    /// </summary>
    private string FormatStatusReport()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("Сообщение для ");
        stringBuilder.Append(this.recipient.ToString());
        stringBuilder.Append(Environment.NewLine);
        stringBuilder.Append("Отправлено: ");
        stringBuilder.Append(PduCodec.DecodeBcdDateTime(this.timestamp).ToString());
        stringBuilder.Append(Environment.NewLine);
        switch (this.status)
        {
            case 0:
                stringBuilder.Append("Доставлено: ");
                break;
            case 1:
                stringBuilder.Append("Передано: ");
                break;
            case 2:
                stringBuilder.Append("Заменено: ");
                break;
            case 34:
                stringBuilder.Append("Нет ответа: ");
                break;
            case 35:
                stringBuilder.Append("Отказано: ");
                break;
            default:
                stringBuilder.Append(this.status.ToString() + ": ");
                break;
        }
        stringBuilder.Append(PduCodec.DecodeBcdDateTime(this.dischargeTime).ToString());
        return stringBuilder.ToString();
    }

    private void ReadPdu(BinaryReader reader)
    {
        // The service-centre length counts octets, including the type octet, unlike other address
        // lengths, so PeekChar() + 1 reads the length octet and the whole field. Example: 07 reads
        // 8 bytes, and 00 reads only the length octet.
        this.serviceCenter.bytes = reader.ReadBytes(reader.PeekChar() + 1);
        this.header.flags = reader.ReadByte();
        // Type 3 (Command) reads no type-specific fields and goes straight to ReadUserData.
        switch (this.header.MessageType())
        {
            case SmsPdu.MessageType.Submit:
                this.ReadSubmit(reader);
                break;
            case SmsPdu.MessageType.Deliver:
                this.ReadDeliver(reader);
                break;
            case SmsPdu.MessageType.StatusReport:
                this.ReadStatusReport(reader);
                break;
        }
        this.ReadUserData(reader);
    }

    private void ReadDeliver(BinaryReader reader)
    {
        this.originator.Read(reader);
        this.protocolId = reader.ReadByte();
        this.dataCoding.value = reader.ReadByte();
        this.timestamp = reader.ReadBytes(7);
    }

    private void ReadSubmit(BinaryReader reader)
    {
        // Submit carries no timestamp, so timestamp stays null.
        this.messageReference = reader.ReadByte();
        this.recipient.Read(reader);
        this.protocolId = reader.ReadByte();
        this.dataCoding.value = reader.ReadByte();
        this.validity.Read(reader, this.header.ValidityFormat());
    }

    private void ReadStatusReport(BinaryReader reader)
    {
        // Field order: reference, recipient address, service-centre time, discharge time and
        // status; then the parameter-indicator octet is skipped before PID and DCS are read.
        this.messageReference = reader.ReadByte();
        this.recipient.Read(reader);
        this.timestamp = reader.ReadBytes(7);
        this.dischargeTime = reader.ReadBytes(7);
        this.status = reader.ReadByte();
        reader.ReadByte();
        this.protocolId = reader.ReadByte();
        this.dataCoding.value = reader.ReadByte();
    }

    private void ReadUserData(BinaryReader reader)
    {
        this.userDataLength = reader.ReadByte();
        // A UDL of 0 reads nothing more and leaves userData null, which DecodeText shows as empty
        // text.
        if (this.userDataLength > 0)
        {
            if (this.header.HasUserDataHeader())
            {
                // EmbeddedMedia.Read consumes the header first, so userData holds only what
                // follows it.
                this.userDataHeader.Read(reader);
            }
            SmsPdu.StatusFlags alphabet = this.dataCoding.Alphabet();
            if (alphabet == SmsPdu.StatusFlags.AlphabetUcs2 || alphabet == SmsPdu.StatusFlags.Alphabet8Bit)
            {
                this.userDataSize = this.userDataLength;
            }
            else
            {
                // For 7-bit text the UDL counts septets, so it is turned into octets; for example,
                // 160 septets fill 140 octets.
                this.userDataSize = PduCodec.CalculateOctetCount((int)this.userDataLength, PduCodec.EncodingUnit.Septet);
            }
            if (this.header.HasUserDataHeader())
            {
                // The header octets plus its length octet were already read, so they are taken off
                // the byte count.
                this.userDataSize -= 1 + this.userDataHeader.length;
            }
            // If the stream ends early, ReadBytes returns a shorter array instead of throwing.
            this.userData = reader.ReadBytes(this.userDataSize);
        }
    }

    public EmbeddedMedia UserDataHeader
    {
        get
        {
            return this.userDataHeader;
        }
    }

    public SmsPdu.PduStatus DataCoding
    {
        get
        {
            return this.dataCoding;
        }
    }

    public int MessageReference
    {
        get
        {
            return (int)this.messageReference;
        }
    }

    public int ConcatReference
    {
        get
        {
            if (this.header.HasUserDataHeader())
            {
                // Entry 8, the concatenation header with a 16-bit reference, is preferred over
                // entry 0, which has an 8-bit reference. -1 means the message is not marked as a
                // part.
                if (this.userDataHeader.FindEntry(8, ref this.headerEntry))
                {
                    // Example: Value[0]=0x34, Value[1]=0x12 gives 0x1234.
                    return (int)(this.headerEntry.Value[0] | this.headerEntry.Value[1] << 8);
                }
                if (this.userDataHeader.FindEntry(0, ref this.headerEntry))
                {
                    return (int)this.headerEntry.Value[0];
                }
            }
            return -1;
        }
    }

    public int PartCount
    {
        get
        {
            if (this.header.HasUserDataHeader())
            {
                // The total number of parts is the third value byte of entry 8 or the second of
                // entry 0; a message without either counts as one part.
                if (this.userDataHeader.FindEntry(8, ref this.headerEntry))
                {
                    return (int)this.headerEntry.Value[2];
                }
                if (this.userDataHeader.FindEntry(0, ref this.headerEntry))
                {
                    return (int)this.headerEntry.Value[1];
                }
            }
            return 1;
        }
    }

    public int PartNumber
    {
        get
        {
            if (this.header.HasUserDataHeader())
            {
                // The part's sequence number is the fourth value byte of entry 8 or the third of
                // entry 0, and 1 when neither is present.
                if (this.userDataHeader.FindEntry(8, ref this.headerEntry))
                {
                    return (int)this.headerEntry.Value[3];
                }
                if (this.userDataHeader.FindEntry(0, ref this.headerEntry))
                {
                    return (int)this.headerEntry.Value[2];
                }
            }
            return 1;
        }
    }

    public byte[] RawData
    {
        get
        {
            return this.rawData;
        }
    }

    public string Address
    {
        get
        {
            // Submit and StatusReport carry the recipient and Deliver the originator; Command
            // gives an empty string.
            switch (this.header.MessageType())
            {
                case SmsPdu.MessageType.Submit:
                case SmsPdu.MessageType.StatusReport:
                    return this.recipient.ToString();
                case SmsPdu.MessageType.Deliver:
                    return this.originator.ToString();
                default:
                    return string.Empty;
            }
        }
    }

    public string ServiceCenter
    {
        get
        {
            return this.serviceCenter.ToString();
        }
    }

    public DateTime Timestamp
    {
        get
        {
            return PduCodec.DecodeBcdDateTime(this.timestamp);
        }
    }

    public DateTime DischargeTime
    {
        get
        {
            return PduCodec.DecodeBcdDateTime(this.dischargeTime);
        }
    }

    public SmsPdu.PduHeader Header
    {
        get
        {
            return this.header;
        }
    }

    public TimeSpan Validity
    {
        get
        {
            return this.validity.ToTimeSpan();
        }
    }

    public string Body
    {
        get
        {
            // For a status report, the summary from FormatStatusReport replaces the user data;
            // other types decode the text again on each access.
            if (this.header.MessageType() == SmsPdu.MessageType.StatusReport)
            {
                return this.FormatStatusReport();
            }
            return this.DecodeText();
        }
    }
}
