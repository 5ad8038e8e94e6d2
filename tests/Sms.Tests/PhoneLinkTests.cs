/*
 * Integration tests for the serial and OBEX link, run against a PhoneStandIn that serves a phone's
 * replies from files in its DataFolder. They cover port probing, connecting and identifying the
 * phone, AT command replies, OBEX listing, reading, deleting and putting of files, and switching
 * the session state back to AT commands. The Collection attribute puts this class in the same
 * xUnit collection as PhoneWindowTests, so tests that share the port never run in parallel.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[Collection(PhoneStandIn.Collection)]
public class PhoneLinkTests
{
    /// <summary>
    /// Connects on port 3, where each test starts a PhoneStandIn, and fails the test unless the
    /// result is Connected.
    /// </summary>
    private static ModemSession Connect()
    {
        ModemSession session = new ModemSession();
        Assert.Equal(ModemSession.ModemEventKind.Connected, session.Connect(3));
        return session;
    }

    [Fact]
    public void PortStatusTellsOpenPortFromAbsentOne()
    {
        using (new PhoneStandIn(3))
        {
            Assert.Equal(0, FrameCodec.GetPortStatus(3));
            // No phone is listening on port 4, so its status differs from that of the open port.
            Assert.Equal(2, FrameCodec.GetPortStatus(4));
        }
    }

    [Fact]
    public void ConnectIdentifiesPhoneAndReadsAddressBook()
    {
        using (new PhoneStandIn(3))
        {
            ModemSession session = Connect();
            Assert.Equal("S65", session.Model);
            Assert.Equal("354321001234561", session.Identity);
            Assert.Equal(ModemSession.MessageSizeClass.Series65, session.SizeClass);
            Assert.Equal(ModemSession.OperationResult.Success, session.Result);
            // After Connect, numbers from the phone's address book format as contact names. A
            // number with no entry comes back as given.
            Assert.Equal("Иван Петров", TextCodec.FormatNumber("+79161234567"));
            Assert.Equal("Офис", TextCodec.FormatNumber("88001234567"));
            Assert.Equal("+70000000000", TextCodec.FormatNumber("+70000000000"));
            session.CloseSession();
        }
    }

    [Fact]
    public void ConnectTellsWhyItFailed()
    {
        // One session object is reused through all three failures, so a failed Connect must leave
        // it able to try again.
        ModemSession session = new ModemSession();
        using (new PhoneStandIn(3))
            Assert.Equal(ModemSession.ModemEventKind.PortUnavailable, session.Connect(4));
        using (new PhoneStandIn(3, mute: true))
            Assert.Equal(ModemSession.ModemEventKind.NoResponse, session.Connect(3));
        using (PhoneStandIn phone = new PhoneStandIn(3))
        {
            string identity = Path.Combine(phone.DataFolder, "identity.json");
            // Only the manufacturer in identity.json is changed, and that alone is enough to
            // reject the device.
            File.WriteAllText(identity, File.ReadAllText(identity).Replace("SIEMENS", "NOKIA"));
            Assert.Equal(ModemSession.ModemEventKind.WrongDevice, session.Connect(3));
        }
    }

    [Fact]
    public void MessageListingComesEchoFirstResultLast()
    {
        using (PhoneStandIn phone = new PhoneStandIn(3))
        {
            ModemSession session = Connect();
            AtCommandSender at = AppResources.GetAtSender();
            Assert.Equal(AtCommandSender.Response.Ok, at.Execute("AT^SMGL=1", 500));
            string[] lines = at.ReadLines();
            string data = File.ReadAllText(Path.Combine(phone.DataFolder, "sms.json"));
            // The reply holds the echoed command, one header line and one PDU line for each stored
            // message whose stat is 1, and a final result line.
            Assert.Equal(2 + 2 * Regex.Matches(data, "\"stat\": 1,").Count, lines.Length);
            Assert.Equal("AT^SMGL=1", lines[0]);
            for (int i = 1; i + 1 < lines.Length; i += 2)
            {
                Assert.StartsWith("^SMGL: ", lines[i]);
                // Every PDU line must appear verbatim as a pdu value in sms.json.
                Assert.Contains("\"pdu\": \"" + lines[i + 1] + "\"", data);
            }
            Assert.Equal("OK", lines[lines.Length - 1]);
            // An unknown command yields Error rather than Ok.
            Assert.Equal(AtCommandSender.Response.Error, at.Execute("AT+NONE", 500));
            session.CloseSession();
        }
    }

    [Fact]
    public void ObexListsReadsAndDeletesArchiveFiles()
    {
        using (PhoneStandIn phone = new PhoneStandIn(3))
        {
            // Enough files for a listing, and one long enough for a file, to end in the reply
            // that finishes the Get.
            string inbox = Path.Combine(phone.DataFolder, "files", "Data", "Sms Archive", "Inbox");
            byte[] data = new byte[3000];
            // A fixed seed keeps the random content the same on every run.
            new Random(3).NextBytes(data);
            for (int i = 0; i < 20; i++)
                File.WriteAllBytes(Path.Combine(inbox, "1" + i.ToString("000") + ".smi"), data);
            ModemSession session = Connect();
            // The state is switched to OBEX by hand after connecting. Folder paths use backslash
            // separators.
            session.State = ModemSession.ConnectionState.Obex;
            Assert.True(session.ChangeToRoot());
            Assert.True(session.OpenFolder("Data\\Sms Archive\\Inbox"));
            Assert.True(session.TryReadListing());
            string[] files = Directory.GetFiles(Path.Combine(phone.DataFolder, "files", "Data", "Sms Archive", "Inbox"));
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(files.Length, session.Messages.Count);
            for (int i = 0; i < files.Length; i++)
                Assert.Equal(Path.GetFileName(files[i]), session.Messages[i].Name);

            string name = session.Messages[0].Name;
            MemoryStream stream = new MemoryStream();
            session.ReadFile(name, stream);
            Assert.Equal(File.ReadAllBytes(files[0]), stream.ToArray());
            stream = new MemoryStream();
            // All twenty generated files share the same 3000 bytes, so 1000.smi must read back
            // exactly as data.
            session.ReadFile("1000.smi", stream);
            Assert.Equal(data, stream.ToArray());
            Assert.True(session.DeleteFile(name));
            Assert.False(File.Exists(files[0]));

            // Setting the state back to Rs232 must leave the link answering plain AT commands
            // again.
            session.State = ModemSession.ConnectionState.Rs232;
            Assert.Equal(AtCommandSender.Response.Ok, AppResources.GetAtSender().Execute("AT", 1000));
            session.CloseSession();
        }
    }

    [Fact]
    public void ObexPutsFilesThatFillTheirLastFrame()
    {
        using (PhoneStandIn phone = new PhoneStandIn(3))
        {
            ModemSession session = Connect();
            session.State = ModemSession.ConnectionState.Obex;
            Assert.True(session.OpenFolder("Data\\Sms Archive\\Inbox"));
            // The frame head, the name "a.smi", the time, the size and the chunk head leave 979
            // bytes in the first frame.
            byte[] data = new byte[1024 - 3 - 15 - 19 - 5 - 3];
            new Random(5).NextBytes(data);
            string local = Path.Combine(phone.Folder, "a.smi");
            File.WriteAllBytes(local, data);
            session.SendFiles(new string[] { local });
            string sent = Path.Combine(phone.DataFolder, "files", "Data", "Sms Archive", "Inbox", "a.smi");
            Assert.Equal(data, File.ReadAllBytes(sent));
            File.Delete(sent);
            // The file is put a second time through the session's private controller, with an
            // explicit file time and a stream as the source.
            ModemController controller = MessageWindowTests.Field<ModemController>(session, "controller");
            Assert.True(controller.SendFileWithTime("a.smi", Samples.FileTime, new MemoryStream(data)));
            Assert.Equal(data, File.ReadAllBytes(sent));

            // Closed from OBEX, the session can be set again.
            session.CloseSession();
            session.State = ModemSession.ConnectionState.Rs232;
        }
    }
}
