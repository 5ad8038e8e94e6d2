using System;
using System.IO;
using System.Windows.Forms;

internal class Program
{
    /// <summary>
    /// With a file argument the message window opens it and runs; without one the phone window
    /// runs and the message window walks its list. The settings are saved when the run ends.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            // Shown first: under Mono the body drops its formatting when it is set before its
            // handle exists.
            AppResources.MessageWindow.Show();
            AppResources.MessageWindow.OpenFile(Path.GetFullPath(args[0]));
            Application.Run(AppResources.MessageWindow);
        }
        else
        {
            SmsMainForm listForm = AppResources.ListForm;
            AppResources.MessageWindow.SetViewMode(1);
            Application.Run(listForm);
        }
        AppSettings.SaveToFile();
    }
}
