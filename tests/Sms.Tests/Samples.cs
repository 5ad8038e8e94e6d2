using System;
using System.IO;

/// <summary>
/// PDUs as the phone lists them (service centre first) and Siemens message files built from them.
/// </summary>
internal static class Samples
{
    // Two parts of a concatenated 7-bit SMS-SUBMIT to +79031112233: "Hello from " and "the second part".
    public const string SubmitPart1 = "07919762020010F051000B919730112132F30000A712050003420201906536FB0D32CBDF6D10";
    public const string SubmitPart2 = "07919762020010F051000B919730112132F30000A716050003420202E8E832685E1EBFDD64103C2CA703";
    // UCS-2 SMS-DELIVER from +79031112233 at 05.03.2024 14:07:30: "Привет".
    public const string Ucs2Deliver = "07919762020010F0040B919730112132F30008423050417003210C041F04400438043204350442";
    // 7-bit SMS-DELIVER, part 2 of 2 with reference 0x17: "tail text".
    public const string HeaderDeliver = "07919762020010F0440B919730112132F300004230504180002110050003170202E8E1341B442FE3E9";
    // 7-bit SMS-DELIVER from the alphanumeric sender "Operator": "Hi yo".
    public const string AlphanumericDeliver = "07919762020010F0040ED04F78591EA6BFE500004230609000002105C83428FF06";
    // SMS-STATUS-REPORT for +79031112233, delivered.
    public const string StatusReport = "07919762020010F006050B919730112132F342305041700321423050419000210000000000";
    // 7-bit SMS-DELIVER from +79031112233: "Ok".
    public const string PlainDeliver = "07919762020010F0040B919730112132F300004230504170032102CF35";

    public static readonly DateTime FileTime = new DateTime(2024, 3, 5, 14, 7, 30);

    public static SmsPdu Pdu(string hex)
    {
        return new SmsPdu(PduCodec.HexStringToStream(hex));
    }

    /// <summary>
    /// A version 0 or 2 SMI/SMO file; entries are pairs of status byte and PDU hex.
    /// </summary>
    public static byte[] Smi(int version, params object[] entries)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(new byte[] { 0x0B, 0x0B, (byte)version, (byte)(version == 2 ? 12 : 0), 0 });
        if (version == 2)
        {
            writer.Write(new byte[] { 2, (byte)(entries.Length / 2), 0, 0 });
            writer.Write(PduCodec.EncodeBcdDateTime(FileTime));
            writer.Write((byte)0);
        }
        for (int i = 0; i < entries.Length; i += 2)
        {
            byte[] pdu = new byte[175];
            for (int j = 0; j < pdu.Length; j++)
                pdu[j] = 0xFF;
            byte[] raw = PduCodec.HexStringToBytes((string)entries[i + 1]);
            raw.CopyTo(pdu, 0);
            writer.Write((byte)(int)entries[i]);
            writer.Write(pdu);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The concatenated outgoing message, stored with its second part first.
    /// </summary>
    public static SmsFile Outgoing(string name)
    {
        SmsFile message = new SmsFile(name);
        message.Load(new MemoryStream(Smi(2, 5, SubmitPart2, 5, SubmitPart1)));
        return message;
    }
}
