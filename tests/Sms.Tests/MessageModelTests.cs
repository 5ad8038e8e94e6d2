/*
 * Unit tests for the message model without a phone. They cover loading and saving Siemens message
 * files, decoding single PDUs, exporting messages and conversations to files, transliteration
 * schemes, parsing a folder-listing XML document and the format of the settings file. Samples
 * supplies the byte and hex fixtures, and the test bodies trace expected values from them.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Xunit;

public class MessageModelTests
{
    [Fact]
    public void ConcatenatedSmoLoadsInPartOrderAndSavesBack()
    {
        // The sample has two segments but yields only the second segment's text. Its statuses are
        // 5 and 5, while GetStatus reports 3, so the message-level status is not simply a copy of
        // one segment's byte.
        SmsFile message = Samples.Outgoing("note.smo");

        Assert.Equal("Hello from the second part", message.GetText());
        Assert.Equal("+79031112233", message.GetSegment(0).Address);
        Assert.Equal(2, message.PartCount());
        Assert.Equal(new byte[] { 5, 5 }, message.GetStatuses());
        Assert.Equal(3, message.GetStatus());
        Assert.Equal(Samples.FileTime, message.GetTimestamp());

        // The saved bytes are reloaded into a fresh SmsFile, so text, statuses and file time must
        // survive a Save/Load round trip.
        MemoryStream saved = new MemoryStream();
        Assert.True(message.Save(saved));
        SmsFile again = new SmsFile("again.smo");
        Assert.True(again.Load(new MemoryStream(saved.ToArray())));
        Assert.Equal(message.GetText(), again.GetText());
        Assert.Equal(message.GetStatuses(), again.GetStatuses());
        Assert.Equal(Samples.FileTime, again.GetTimestamp());
    }

    [Fact]
    public void Version0SmiLoadsAndOtherBytesAreRefused()
    {
        SmsFile message = new SmsFile("old.smi");
        // A version 0 file carries no file time, so GetTimestamp falls back to DateTime.MinValue.
        Assert.True(message.Load(new MemoryStream(Samples.Smi(0, 1, Samples.PlainDeliver))));
        Assert.Equal("Ok", message.GetText());
        Assert.Equal(DateTime.MinValue, message.GetTimestamp());
        Assert.Equal(1, message.GetStatus());

        // Neither a non-Siemens byte stream nor a version 2 file cut short by ten bytes loads.
        // After both failures the earlier text "Ok" is still there, which shows that a failed Load
        // leaves the loaded message untouched.
        Assert.False(message.Load(new MemoryStream(Encoding.ASCII.GetBytes("not a Siemens message"))));
        byte[] cut = Samples.Smi(2, 1, Samples.PlainDeliver);
        Array.Resize(ref cut, cut.Length - 10);
        Assert.False(message.Load(new MemoryStream(cut)));
        Assert.Equal("Ok", message.GetText());
    }

    [Fact]
    public void PdusDecodeBodyAddressTimeAndParts()
    {
        SmsPdu ucs2 = Samples.Pdu(Samples.Ucs2Deliver);
        Assert.Equal("Привет", ucs2.Body);
        Assert.Equal("+79031112233", ucs2.Address);
        Assert.Equal(Samples.FileTime, ucs2.Timestamp);
        // With no concatenation header the reference is -1, which marks a single-part message.
        Assert.Equal(-1, ucs2.ConcatReference);

        SmsPdu part = Samples.Pdu(Samples.HeaderDeliver);
        Assert.Equal("tail text", part.Body);
        Assert.Equal(2, part.PartNumber);
        Assert.Equal(2, part.PartCount);
        Assert.Equal(0x17, part.ConcatReference);

        SmsPdu named = Samples.Pdu(Samples.AlphanumericDeliver);
        Assert.Equal("Operator", named.Address);
        Assert.Equal("Hi yo", named.Body);

        // A zero service-centre length octet: no service centre.
        SmsPdu direct = Samples.Pdu("00" + Samples.PlainDeliver.Substring(16));
        Assert.Equal(string.Empty, direct.ServiceCenter);
        Assert.Equal("Ok", direct.Body);

        SmsPdu report = Samples.Pdu(Samples.StatusReport);
        Assert.Equal(SmsPdu.MessageType.StatusReport, report.Header.MessageType());
        Assert.Equal("+79031112233", report.Address);
        // The expected delivery time is formatted with DateTime.ToString under the current
        // culture, so the check depends on the body using that same formatting.
        Assert.Contains("Доставлено: " + new DateTime(2024, 3, 5, 14, 9, 0), report.Body);
    }

    [Fact]
    public void ExporterWritesEachFormatAndConversationLists()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        SmsFile message = Samples.Outgoing("note.smo");

        // Each of the four format codes writes one file named after the message, with extensions
        // smo, txt, html and xml. The HTML export also writes sms.css next to them.
        foreach (int format in new int[] { 0, 1, 4, 5 })
            Assert.True(MessageExporter.SaveMessage(message, format, folder));

        SmsFile raw = new SmsFile("note.smo");
        Assert.True(raw.Load(File.OpenRead(Path.Combine(folder, "note.smo"))));
        Assert.Equal(message.GetText(), raw.GetText());
        Assert.Equal(string.Join(Environment.NewLine, "+79031112233", "05.03.24 14.07", "Hello from the second part"), File.ReadAllText(Path.Combine(folder, "note.txt")));
        string html = File.ReadAllText(Path.Combine(folder, "note.html"));
        Assert.Contains("<TD class=peer nowrap>+79031112233</TD><TD class=time nowrap>05.03.24 14.07</TD>", html);
        Assert.Contains("Hello from the second part", html);
        Assert.True(File.Exists(Path.Combine(folder, "sms.css")));
        string xml = File.ReadAllText(Path.Combine(folder, "note.xml"));
        // The XML form stores the body as hex of its UTF-8 bytes, and the time with colons after
        // the T.
        Assert.Contains("peer=\"+79031112233\" time=\"20240305T14:07:30\" body=\"" + PduCodec.BytesToHexString(Encoding.UTF8.GetBytes("Hello from the second part")) + "\"", xml);

        SmsFile other = new SmsFile("old.smi");
        other.Load(new MemoryStream(Samples.Smi(0, 1, Samples.PlainDeliver)));
        ArrayList conversation = new ArrayList(new object[] { message, other });
        // Removing sms.css first proves that the conversation export writes the stylesheet itself
        // rather than relying on the single-message export.
        File.Delete(Path.Combine(folder, "sms.css"));
        foreach (int format in new int[] { 1, 4, 5 })
            Assert.True(MessageExporter.SaveMessageList(conversation, format, folder, "+79031112233"));
        // Conversation files are named with a fixed prefix plus the peer number passed to
        // SaveMessageList. Both messages, with different peers, end up in the one file.
        string text = File.ReadAllText(Path.Combine(folder, "Разговор с +79031112233.txt"));
        Assert.StartsWith("Разговор с +79031112233", text);
        Assert.Contains("Hello from the second part", text);
        Assert.Contains("Ok", text);
        html = File.ReadAllText(Path.Combine(folder, "Разговор с +79031112233.html"));
        Assert.Contains("<LINK rel=\"Stylesheet\" href=\"sms.css\">", html);
        Assert.Contains("Ok", html);
        Assert.True(File.Exists(Path.Combine(folder, "sms.css")));
        Assert.Contains("title=\"Разговор с +79031112233\"", File.ReadAllText(Path.Combine(folder, "Разговор с +79031112233.xml")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TransliterationSchemesReverseText()
    {
        string[] names = TransformRegistry.GetNames();
        Assert.Contains("Русский (транслит)", names);
        Assert.Equal("Привет, как дела", TransformRegistry.GetTransformByName("Русский (транслит)").Apply("Privet, kak dela"));
        // names[0] maps Latin letters and digits that look like Cyrillic onto Cyrillic, as in
        // "MOCKBA 3OBET". Text such as "Mixed text" comes back unchanged.
        Assert.Equal("МОСКВА ЗОВЕТ", TransformRegistry.GetTransformByName(names[0]).Apply("MOCKBA 3OBET"));
        Assert.Equal("Mixed text", TransformRegistry.GetTransformByName(names[0]).Apply("Mixed text"));
    }

    [Fact]
    public void FolderListingGivesFoldersAndFiles()
    {
        MessageListReader reader = new MessageListReader("<?xml version=\"1.0\"?><folder-listing version=\"1.0\">"
            + "<folder name=\"Inbox\" modified=\"20240305T140730\" created=\"20240305T140730\"/>"
            + "<file name=\"B.smi\" size=\"180\" modified=\"20240306T090000\" created=\"20240306T090000\" user-perm=\"RWD\"/>"
            + "<file name=\"a.smo\" size=\"356\" modified=\"20240305T140730\" created=\"20240305T140730\"/></folder-listing>");
        // Folders are counted as primary entries and files as secondary entries.
        MessageListReader.MessageCollection entries = reader.Messages;
        Assert.Equal(1, entries.PrimaryCount);
        Assert.Equal("Inbox", entries.GetPrimaryAt(0).Name);
        Assert.Equal(2, entries.SecondaryCount);
        // a.smo comes first although it is listed second, because the secondary entries are
        // sorted: it has the earlier modification time and also the earlier name.
        Assert.Equal("a.smo", entries.GetSecondaryAt(0).Name);
        Assert.Equal(356, entries.GetSecondaryAt(0).Size);
        Assert.Equal(new DateTime(2024, 3, 6, 9, 0, 0), entries.GetSecondaryAt(1).ModificationTime);
        // The user-perm letters "RWD" become the Read, Write and Delete flags. The ContainsKey
        // check below shows that name lookup ignores case.
        Assert.Equal(MessageListReader.AccessRights.Read | MessageListReader.AccessRights.Write | MessageListReader.AccessRights.Delete, entries.GetSecondaryAt(1).UserRights);
        Assert.True(entries.ContainsKey("b.SMI"));
    }

    [Fact]
    public void SettingsFileHoldsKeyTypeAndValueLines()
    {
        AppSettings.SaveToFile();
        // A later save in the same run writes the file again.
        AppSettings.SaveToFile();
        // Each line is the key in hex, a two-digit type code and the value, separated by '='. The
        // encoding is Unicode.
        string[] lines = File.ReadAllLines(AppResources.SettingsFolder + "6B0D75C0", Encoding.Unicode);
        // The value is hex for the 09 type, "1" or "0" for the 03 type, and the hex of its UTF-8
        // bytes for the 12 type.
        Assert.Contains((1935735189).ToString("X") + "=09=" + AppSettings.GetInt(1935735189).ToString("X"), lines);
        Assert.Contains((-1589315514).ToString("X") + "=03=" + (AppSettings.GetBool(-1589315514) ? "1" : "0"), lines);
        Assert.Contains((1824490370).ToString("X") + "=12=" + PduCodec.BytesToHexString(Encoding.UTF8.GetBytes(AppSettings.GetString(1824490370))), lines);
    }
}
