using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Runs stubs/phone/phone.py on a copy of its sample data in a temp folder, which is the
/// current directory (where the program opens COMn) until Dispose. Tests using it join the
/// "phone" collection so that they do not run at the same time.
/// </summary>
internal sealed class PhoneStandIn : IDisposable
{
    public const string Collection = "phone";

    private readonly Process process;
    private readonly string previousDirectory;

    public PhoneStandIn(int port = 3, bool mute = false)
    {
        Port = port;
        string stubs = Path.Combine(RepoRoot, "stubs", "phone");
        Folder = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
        DataFolder = Path.Combine(Folder, "data");
        CopyFolder(Path.Combine(stubs, "data"), DataFolder);

        ProcessStartInfo start = new ProcessStartInfo("python3",
            "\"" + Path.Combine(stubs, "phone.py") + "\" --data \"" + DataFolder + "\" --port COM" + port + (mute ? " --mute" : ""));
        start.WorkingDirectory = Folder;
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        process = Process.Start(start);
        string line = process.StandardOutput.ReadLine();
        if (line == null || !line.StartsWith("ready"))
        {
            Dispose();
            throw new InvalidOperationException("phone stand-in did not start: " + line);
        }
        previousDirectory = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Folder;
    }

    public int Port { get; private set; }

    /// <summary>The working folder, holding the COMn link and data/.</summary>
    public string Folder { get; private set; }

    /// <summary>The stand-in's copy of stubs/phone/data; its deletes show here.</summary>
    public string DataFolder { get; private set; }

    /// <summary>The folder above the test assembly that holds stubs/.</summary>
    public static string RepoRoot
    {
        get
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            if (dir == null)
                throw new DirectoryNotFoundException("no stubs folder above " + AppDomain.CurrentDomain.BaseDirectory);
            return dir.FullName;
        }
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from))
            CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    public void Dispose()
    {
        if (previousDirectory != null)
            Environment.CurrentDirectory = previousDirectory;
        if (!process.HasExited)
        {
            process.Kill();
            process.WaitForExit();
        }
        process.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
