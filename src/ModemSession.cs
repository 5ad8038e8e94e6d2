/*
 * Runs a serial session with a Siemens phone. Connect opens the port through FrameCodec, checks
 * the device with AT commands, reads its details and address book, and then builds a
 * ModemController that shares the same codec and AtCommandSender. The Start, Begin, Pause, Resume
 * and Cancel methods queue one private worker on a thread pool thread through a delegate's
 * BeginInvoke and keep its IAsyncResult in pending. Most of them start a worker only once the
 * previous one has completed, and otherwise do nothing. Folder moves, listings and file transfers
 * all go through controller, which exists only between a successful Connect and CloseSession.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
public partial class ModemSession
{
    public delegate void CompletedHandler();

    /// <summary>
    /// Connect returns only the last four values: Connected on success, or PortUnavailable,
    /// NoResponse or WrongDevice for the step that stopped it.
    /// </summary>
    public enum ModemEventKind
    {
        Info = 0,
        Progress = 1,
        Warning = 2,
        Error = 3,
        Done = 4,
        Connected = 5,
        NoResponse = 6,
        PortUnavailable = 7,
        WrongDevice = 8
    }

    public delegate void StatusChangedHandler(ModemSession.ModemEventKind kind, string text, string detail);
    private delegate void ActionHandler();
    private delegate void ReceiveEvents(int port);
    private delegate void SendCommandHandler(string name);
    private delegate bool CheckHandler();
    private delegate bool StringPredicate(string name);
    private delegate void FileStreamHandler(FileStream[] files, DateTime[] times);
    private delegate void EntriesHandler(MessageListReader.MessageComparer[] entries);

    public sealed class ModemNotifications
    {
    }


    /// <summary>
    /// Kept in result. Connect sets Success once the phone answers AT, and a later failed
    /// ReadAnswer overwrites it with Timeout or Failed. Nothing in this class sets Cancelled or
    /// None.
    /// </summary>
    public enum OperationResult
    {
        Cancelled = 3,
        Success = 0,
        Timeout = 2,
        Failed = 1,
        None = -1
    }

    /// <summary>
    /// Link mode held in state. ApplyMode sends AT^SQWE=0 for Rs232 and AT^SQWE=1 for Bfb, and
    /// opens a controller session for Obex; Closed and Unknown send nothing.
    /// </summary>
    public enum ConnectionState
    {
        Rs232 = 0,
        Bfb = 1,
        Closed = 2,
        Obex = 3,
        Unknown = 5
    }

    /// <summary>
    /// Each value equals the series number that DetectSizeClass derives from the model string, and
    /// Connect passes the chosen value to ModemController.
    /// </summary>
    public enum MessageSizeClass
    {
        Series45 = 45,
        Series55 = 55,
        Series65 = 65
    }
    /// <summary>
    /// Bound in the constructor so that BeginInvoke can run the matching private worker on a thread
    /// pool thread; pauseHandler, cancelHandler and spareHandler all point to the empty Idle.
    /// </summary>
    private ModemSession.ReceiveEvents progressHandler;
    private ModemSession.ActionHandler beginHandler;
    private ModemSession.ActionHandler checkHandler;
    private ModemSession.FileStreamHandler sendFilesHandler;
    private ModemSession.ActionHandler spareHandler;
    private ModemSession.ActionHandler pauseHandler;
    private ModemSession.SendCommandHandler commandHandler;
    private ModemSession.CheckHandler resumeHandler;
    private ModemSession.StringPredicate openHandler;
    private ModemSession.ActionHandler cancelHandler;
    private ModemSession.EntriesHandler deleteHandler;
    private FrameCodec codec;
    private AtCommandSender atSender;
    private ModemController controller;
    /// <summary>
    /// Handle of the last queued worker. It is null until the first worker is queued, and only
    /// StartProgress checks it for null before reading IsCompleted.
    /// </summary>
    private IAsyncResult pending;
    /// <summary>
    /// Starts as Rs232 and is changed only by Connect, CloseSession and the State setter.
    /// </summary>
    private ConnectionState state;
    private bool connected;
    private MessageListReader listReader;
    private string manufacturer;
    private string model;
    private ModemSession.MessageSizeClass sizeClass;
    private ModemSession.OperationResult result;
    private string identity;

    /// <summary>
    /// AtCommandSender is built on the same FrameCodec that Connect opens and that ModemController
    /// later receives. It is also stored in AppResources.atSender, so each new session overwrites
    /// that shared reference.
    /// </summary>
    public ModemSession()
    {
        this.progressHandler = new ModemSession.ReceiveEvents(this.ConnectPort);
        this.beginHandler = new ModemSession.ActionHandler(this.OpenRoot);
        this.checkHandler = new ModemSession.ActionHandler(this.OpenParent);
        this.sendFilesHandler = new ModemSession.FileStreamHandler(this.SendFilesCore);
        this.spareHandler = new ModemSession.ActionHandler(this.Idle);
        this.pauseHandler = new ModemSession.ActionHandler(this.Idle);
        this.commandHandler = new ModemSession.SendCommandHandler(this.SendAndReturn);
        this.resumeHandler = new ModemSession.CheckHandler(this.ChangeToRoot);
        this.openHandler = new ModemSession.StringPredicate(this.OpenFolder);
        this.cancelHandler = new ModemSession.ActionHandler(this.Idle);
        this.deleteHandler = new ModemSession.EntriesHandler(this.DeleteEntries);
        this.codec = new FrameCodec();
        this.atSender = new AtCommandSender(this.codec);
        AppResources.atSender = this.atSender;
        this.listReader = new MessageListReader();
        this.state = ConnectionState.Rs232;
    }

    /// <summary>
    /// Opens the port (19200 baud with the low speed setting, else 115200), checks that a Siemens
    /// phone answers, reads its model, IMEI and address book, and makes the OBEX controller.
    /// </summary>
    public ModemSession.ModemEventKind Connect(int port)
    {
        int baudRate = AppSettings.GetBool(523089614) ? 19200 : 115200;
        if (!this.codec.Open(port, baudRate))
        {
            return ModemSession.ModemEventKind.PortUnavailable;
        }
        // A bare AT with a 1 s timeout is the liveness check. On failure the port is closed again
        // before returning.
        if (this.atSender.Execute("AT", 1000) != AtCommandSender.Response.Ok)
        {
            this.codec.Close();
            return ModemSession.ModemEventKind.NoResponse;
        }
        // Success is recorded before the identity queries, so Result stays Success only if none of
        // the ReadAnswer calls below fails. A failed model, IMEI or address-book query does not
        // stop the connection.
        this.result = ModemSession.OperationResult.Success;
        this.manufacturer = this.ReadAnswer("AT+CGMI");
        // The match is made on the upper-cased answer and accepts SIEMENS anywhere in it, so
        // "Siemens AG" passes.
        if (this.manufacturer == null || this.manufacturer.ToUpper().IndexOf("SIEMENS") == -1)
        {
            this.codec.Close();
            return ModemSession.ModemEventKind.WrongDevice;
        }
        this.model = this.ReadAnswer("AT+CGMM");
        if (this.model == null)
        {
            this.model = string.Empty;
        }
        // DetectSizeClass reads model, so model must be set first; a failed AT+CGMM leaves it
        // empty here.
        this.DetectSizeClass();
        this.identity = this.ReadAnswer("AT+CGSN");
        if (this.identity == null)
        {
            this.identity = string.Empty;
        }
        this.ReadAddressBook();
        // The controller is created only after all AT queries. connected becomes true only once it
        // exists, and the queuing methods check connected before their workers use controller.
        this.controller = new ModemController(this.codec, this.atSender, this.sizeClass, baudRate);
        this.connected = true;
        this.state = ConnectionState.Rs232;
        return ModemSession.ModemEventKind.Connected;
    }

    /// <summary>
    /// Sends a command and returns its first answer line (not the echo, not the result), or null
    /// when it failed; a failure is kept in result.
    /// </summary>
    private string ReadAnswer(string command)
    {
        AtCommandSender.Response response = this.atSender.Execute(command, 5000);
        if (response != AtCommandSender.Response.Ok)
        {
            this.result = response == AtCommandSender.Response.Timeout ? ModemSession.OperationResult.Timeout : ModemSession.OperationResult.Failed;
            return null;
        }
        string[] lines = this.atSender.ReadLines();
        // The last line is never examined because i stops before lines.Length - 1. Example: for
        // "AT+CGMI", "SIEMENS", "OK", index 0 is the echo and "SIEMENS" is returned. If only the
        // echo and one final line arrive, the result is an empty string, not null.
        for (int i = 0; i < lines.Length - 1; i++)
        {
            if (lines[i] != command)
            {
                return lines[i].Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Fills TextCodec from the lines +CPBR: index,"number",type,"name"; type 145 is an
    /// international number, which gets its "+".
    /// </summary>
    private void ReadAddressBook()
    {
        // The name table is cleared first, so a failed query leaves it empty rather than holding
        // stale entries.
        TextCodec.Clear();
        // The test answer gives the index range in parentheses. Example: "+CPBR: (1-250),20,14"
        // yields bounds "1" and "250", so the next command is AT+CPBR=1,250; a single value "(1)"
        // yields AT+CPBR=1,1.
        string range = this.ReadAnswer("AT+CPBR=?");
        if (range == null || range.IndexOf('(') == -1)
        {
            return;
        }
        int open = range.IndexOf('(');
        int close = range.IndexOf(')', open);
        string[] bounds = range.Substring(open + 1, close - open - 1).Split('-');
        if (this.ReadAnswer("AT+CPBR=" + bounds[0] + "," + bounds[bounds.Length - 1]) == null)
        {
            return;
        }
        // Walks the answer lines of the listing command; any line that is not an entry, such as
        // the echo or the final result, is skipped.
        foreach (string line in this.atSender.ReadLines())
        {
            if (!line.StartsWith("+CPBR: "))
            {
                continue;
            }
            // Example: +CPBR: 1,"123",145,"Bob" gives numberStart 10, numberEnd 13, nameStart 20
            // and nameEnd 23. The type is then the 3 characters from index 15, "145", and the name
            // is "Bob". A missing quote makes IndexOf return -1, which the check below catches;
            // nameEnd uses the last quote, so quotes inside a name are kept.
            int numberStart = line.IndexOf('"') + 1;
            int numberEnd = line.IndexOf('"', numberStart);
            int nameStart = line.IndexOf('"', numberEnd + 1) + 1;
            int nameEnd = line.LastIndexOf('"');
            if (numberStart == 0 || numberEnd == -1 || nameStart == 0 || nameEnd < nameStart)
            {
                continue;
            }
            string number = line.Substring(numberStart, numberEnd - numberStart);
            string type = line.Substring(numberEnd + 2, nameStart - numberEnd - 4).Trim();
            if (type == "145" && !number.StartsWith("+"))
            {
                number = "+" + number;
            }
            TextCodec.AddName(number, line.Substring(nameStart, nameEnd - nameStart));
        }
    }

    /// <summary>
    /// Wraps Connect to fit ReceiveEvents and drops its ModemEventKind, so after StartProgress the
    /// outcome shows only through IsConnected and Result.
    /// </summary>
    private void ConnectPort(int port)
    {
        this.Connect(port);
    }

    /// <summary>
    /// Deletes in array order and ignores the bool from DeleteFile, so one failed deletion does not
    /// stop the rest.
    /// </summary>
    private void DeleteEntries(MessageListReader.MessageComparer[] entries)
    {
        foreach (MessageListReader.MessageComparer entry in entries)
        {
            this.controller.DeleteFile(entry.Name);
        }
    }
    /// <summary>
    /// Takes the first digit run in model. One digit is read as a series, e.g. "6" becomes 65; a
    /// larger number is bucketed at 55 and 65. Having no digit at all makes int.Parse throw.
    /// </summary>
    private void DetectSizeClass()
    {
        int length = this.model.Length;
        int start = 0;
        while (start < length && !char.IsDigit(this.model, start))
        {
            start++;
        }
        // end starts one past the first digit, so the number has at least one character. Example:
        // "SL45i" gives start 2 and end 4, so 45, which is below 55 and maps to Series45; "C60"
        // gives 60, which maps to Series55.
        int end = start + 1;
        while (end < length && char.IsDigit(this.model, end))
        {
            end++;
        }
        int number = int.Parse(this.model.Substring(start, end - start));
        // A single digit becomes the middle of its decade: 3 becomes 35 (Series45) and 5 becomes
        // 55 (Series55).
        if (number < 10)
        {
            number *= 10;
            number += 5;
        }
        if (number < 65)
        {
            if (number < 55)
            {
                this.sizeClass = ModemSession.MessageSizeClass.Series45;
            }
            else
            {
                this.sizeClass = ModemSession.MessageSizeClass.Series55;
            }
        }
        else
        {
            this.sizeClass = ModemSession.MessageSizeClass.Series65;
        }
    }

    /// <summary>
    /// Runs Connect on a thread pool thread, but only while disconnected and when no earlier worker
    /// is still running. It is the only starter that accepts a null pending, so it can be the first
    /// call made.
    /// </summary>
    public void StartProgress(int port)
    {
        if (!this.connected)
        {
            if (this.pending == null || this.pending.IsCompleted)
            {
                this.pending = this.progressHandler.BeginInvoke(port, null, null);
            }
        }
    }

    /// <summary>
    /// Unlike the other starters, it does not wait for pending to complete; it queues OpenRoot and
    /// replaces pending with the new handle.
    /// </summary>
    public void BeginSession()
    {
        if (!this.connected)
        {
            return;
        }
        this.pending = this.beginHandler.BeginInvoke(null, null);
    }

    public void CloseSession()
    {
        // ApplyMode reads the old state, so it runs before the transport is shut down; state
        // is set to Closed afterwards.
        this.ApplyMode(ConnectionState.Closed);
        this.state = ConnectionState.Closed;
        this.codec.Close();
        // With controller cleared and connected false, the queuing methods return without doing
        // anything until Connect runs again.
        this.controller = null;
        this.connected = false;
    }

    /// <summary>
    /// Queues OpenParent, which calls SetPath with BackUp and rereads the listing on success. The
    /// method returns false whether or not anything was queued, so the outcome shows only through
    /// Messages.
    /// </summary>
    public bool CanStartCheck()
    {
        if (this.connected && this.pending.IsCompleted)
        {
            this.pending = this.checkHandler.BeginInvoke(null, null);
        }
        return false;
    }

    /// <summary>
    /// Queuing this only replaces pending with a worker that does nothing.
    /// </summary>
    private void Idle()
    {
    }

    /// <summary>
    /// Queues DeleteEntries with the same array reference and never reassigns the ref parameter.
    /// The array is read on the worker thread, so changing it before the worker finishes changes
    /// what is deleted.
    /// </summary>
    public void ProcessEntries(ref MessageListReader.MessageComparer[] entries)
    {
        if (!this.connected)
        {
            return;
        }
        if (!this.pending.IsCompleted)
        {
            return;
        }
        this.pending = this.deleteHandler.BeginInvoke(entries, null, null);
    }

    /// <summary>
    /// Runs on the caller's thread without checking connected or pending; it needs a live
    /// controller, so only call it between Connect and CloseSession.
    /// </summary>
    public bool DeleteFile(string name)
    {
        return this.controller.DeleteFile(name);
    }

    public void ReadFile(string name, Stream stream)
    {
        this.controller.ReadFile(name, stream);
    }

    public void SendFiles(string[] paths)
    {
        // Every file is opened before anything is sent; if one fails to open, the streams already
        // opened are closed.
        FileStream[] streams = new FileStream[paths.Length];
        DateTime[] times = new DateTime[paths.Length];
        for (int i = 0; i < paths.Length; i++)
        {
            try
            {
                streams[i] = new FileStream(paths[i], FileMode.Open, FileAccess.Read, FileShare.Read);
                times[i] = File.GetLastWriteTime(paths[i]);
            }
            catch
            {
                for (int j = 0; j < i; j++)
                {
                    streams[j].Close();
                }
                throw;
            }
        }
        // Unlike BeginSendFiles, this runs on the caller's thread and skips the connected and
        // pending checks. times holds each file's last write time at the same index as its stream.
        this.SendFilesCore(streams, times);
    }

    /// <summary>
    /// The streams go to the worker as they are, so they must stay open until the queued
    /// SendFilesCore has run.
    /// </summary>
    public void BeginSendFiles(FileStream[] files, DateTime[] times)
    {
        if (!this.connected)
        {
            return;
        }
        if (!this.pending.IsCompleted)
        {
            return;
        }
        this.pending = this.sendFilesHandler.BeginInvoke(files, times, null, null);
    }

    private void SendFilesCore(FileStream[] files, DateTime[] times)
    {
        this.controller.SendFiles(files, times);
    }

    public bool TryReadListing()
    {
        // While disconnected it returns false and leaves Messages untouched.
        if (!this.connected)
        {
            return false;
        }
        byte[] array = null;
        // The type string ends in "\0" because an OBEX Type header is null-terminated ASCII text.
        if (!this.controller.ReceiveData("x-obex/folder-listing\0", ref array))
        {
            // Clearing here keeps Messages from holding the entries of the previous folder after a
            // failed read.
            this.listReader.Messages.Clear();
            return false;
        }
        // The listing body is decoded as UTF-8 and parsed into listReader, which backs Messages.
        this.listReader.ParseXml(Encoding.UTF8.GetString(array));
        return true;
    }

    public void PauseSession()
    {
        if (this.connected && this.pending.IsCompleted)
        {
            this.pending = this.pauseHandler.BeginInvoke(null, null);
        }
    }

    /// <summary>
    /// Calls SetPath with a null name and DontCreate. A failed move leaves Messages as it was; a
    /// successful one rereads it.
    /// </summary>
    private void OpenRoot()
    {
        if (!this.controller.SetPath(null, ModemController.ModemFlags.DontCreate))
        {
            return;
        }
        this.TryReadListing();
    }

    public void BeginSendCommand(string folder)
    {
        if (this.connected && this.pending.IsCompleted)
        {
            this.pending = this.commandHandler.BeginInvoke(folder, null, null);
        }
    }

    /// <summary>
    /// Enters folder with flags 0, so unlike OpenFolder the DontCreate flag is not set, then calls
    /// SetPath with BackUp. The second step runs only if the first succeeded.
    /// </summary>
    private void SendAndReturn(string folder)
    {
        if (!this.controller.SetPath(folder, (ModemController.ModemFlags)0))
        {
            return;
        }
        this.controller.SetPath(null, ModemController.ModemFlags.BackUp);
    }

    public void ResumeSession()
    {
        if (this.connected && this.pending.IsCompleted)
        {
            this.pending = this.resumeHandler.BeginInvoke(null, null);
        }
    }

    /// <summary>
    /// Passes an empty name with flags 0, while OpenRoot passes null with DontCreate; this method
    /// does not reread the listing.
    /// </summary>
    public bool ChangeToRoot()
    {
        return this.controller.SetPath(string.Empty, (ModemController.ModemFlags)0);
    }

    /// <summary>
    /// Only entry.Name is passed on. OpenFolder's bool result is dropped, and Messages is not
    /// reread.
    /// </summary>
    public void BeginOpen(MessageListReader.MessageComparer entry)
    {
        if (this.connected && this.pending.IsCompleted)
        {
            this.pending = this.openHandler.BeginInvoke(entry.Name, null, null);
        }
    }

    public bool OpenFolder(string folder)
    {
        return this.controller.SetPath(folder, ModemController.ModemFlags.DontCreate);
    }

    public void CancelSession()
    {
        if (this.connected && this.pending.IsCompleted)
        {
            this.pending = this.cancelHandler.BeginInvoke(null, null);
        }
    }

    /// <summary>
    /// Same steps as OpenRoot, but with the BackUp flag.
    /// </summary>
    private void OpenParent()
    {
        if (!this.controller.SetPath(null, ModemController.ModemFlags.BackUp))
        {
            return;
        }
        this.TryReadListing();
    }

    /// <summary>
    /// Reads the current state to end an OBEX session first, then enters mode. It never writes
    /// state itself; the State setter and CloseSession do that afterwards. Example: going from Obex
    /// to Bfb calls controller.CloseSession and then sends AT^SQWE=1.
    /// </summary>
    public void ApplyMode(ConnectionState mode)
    {
        switch (this.state)
        {
            case ConnectionState.Obex:
                this.controller.CloseSession();
                break;
        }
        switch (mode)
        {
            case ConnectionState.Rs232:
                this.atSender.SendCommand("AT^SQWE=0");
                break;
            case ConnectionState.Bfb:
                this.atSender.SendCommand("AT^SQWE=1");
                break;
            case ConnectionState.Obex:
                this.controller.OpenSession();
                break;
        }
    }

    private ModemController Controller
    {
        get
        {
            return this.controller;
        }
        set
        {
        }
    }

    public bool IsConnected
    {
        get
        {
            return this.connected;
        }
    }

    public ConnectionState State
    {
        get
        {
            return this.state;
        }
        set
        {
            // Setting the current value does nothing, so ApplyMode never reruns a mode already in
            // effect. Otherwise the switch happens before state is updated.
            if (value == this.state)
            {
                return;
            }
            this.ApplyMode(value);
            this.state = value;
        }
    }

    public MessageListReader.MessageCollection Messages
    {
        get
        {
            return this.listReader.Messages;
        }
    }

    public ModemSession.MessageSizeClass SizeClass
    {
        get
        {
            return this.sizeClass;
        }
    }

    public string Manufacturer
    {
        get
        {
            // Returns empty while disconnected, although the field keeps what the last Connect
            // read; Model and Identity follow the same rule.
            if (!this.connected)
            {
                return string.Empty;
            }
            return this.manufacturer;
        }
    }

    public string Model
    {
        get
        {
            if (!this.connected)
            {
                return string.Empty;
            }
            return this.model;
        }
    }

    public string Identity
    {
        get
        {
            if (!this.connected)
            {
                return string.Empty;
            }
            return this.identity;
        }
    }

    public ModemSession.OperationResult Result
    {
        get
        {
            return this.result;
        }
    }
}
