using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Progress of a synchronisation: reading the phone's folders, then saving every message into
/// the phone's folder of the local archive. Shown modal on one thread while the work calls in
/// from another, so every change of a control goes through Invoke.
/// </summary>
internal class SyncProgressDialog : Form, IDataSink
{
    private AlignedLabel stageLabel;
    private ProgressBar progressBar;
    private StyledButton cancelButton;
    // Set while the handle exists; ShowDialog creates it anew on each showing, destroys it at
    // the end.
    private ManualResetEvent ready = new ManualResetEvent(false);
    // How long a call from the work waits for the dialog to appear; 0 after one wait failed.
    private int waitTime = 10000;
    private volatile bool cancelled;
    // The bar's position and end as the work counts them; the bar follows in whole percents.
    private int position;
    private int maximum = 1;
    // The run ended while the dialog was not there: it closes as soon as it shows.
    private volatile bool closePending;
    // Set only while the run's end closes the dialog; any other close is a cancel.
    private bool closeAllowed;

    public SyncProgressDialog()
    {
        InitializeComponent();
        Icon = AppResources.AppIcon;
        ThemeColors.AddColorsChanged(new EventHandler(OnColorsChanged));
        OnColorsChanged(null, null);
    }

    private void OnColorsChanged(object sender, EventArgs e)
    {
        BackColor = ThemeColors.LightTone;
    }

    private void InitializeComponent()
    {
        stageLabel = new AlignedLabel();
        progressBar = new ProgressBar();
        cancelButton = new StyledButton();
        SuspendLayout();
        stageLabel.Bounds = new Rectangle(10, 10, 290, 15);
        stageLabel.Text = "Чтение сообщений...";
        stageLabel.SetTextAlign(ContentAlignment.MiddleLeft);
        progressBar.Bounds = new Rectangle(10, 30, 290, 18);
        cancelButton.Bounds = new Rectangle(115, 58, 80, 25);
        cancelButton.Text = "Отмена";
        cancelButton.Click += new EventHandler(OnCancelClick);
        AutoScale = false;
        CancelButton = cancelButton;
        ControlBox = false;
        Controls.Add(stageLabel);
        Controls.Add(progressBar);
        Controls.Add(cancelButton);
        Font = AppResources.DefaultFont;
        ForeColor = Color.Black;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SyncProgressDialog";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Синхронизация";
        // Last, when border, control box and title are final: Mono sizes the frame from them.
        ClientSize = new Size(310, 93);
        ResumeLayout(false);
    }

    // Stage 0 starts a run: reading, count steps. Stage 1: saving count messages.
    public void Write(int stage, int count)
    {
        if (stage == 0)
        {
            cancelled = false;
            closePending = false;
            waitTime = 10000;
        }
        position = 0;
        maximum = Math.Max(count, 1);
        RunOnDialog(delegate
        {
            stageLabel.Text = stage == 0 ? "Чтение сообщений..." : "Сохранение сообщений...";
            progressBar.Maximum = maximum;
            progressBar.Value = 0;
            cancelButton.Enabled = true;
        });
    }

    // Advances the bar one step (it stops at its end); true once the user pressed Cancel.
    public bool Step()
    {
        if (position < maximum)
        {
            position++;
            // Only a change of a whole percent goes to the dialog's thread.
            if (position * 100 / maximum != (position - 1) * 100 / maximum)
            {
                int value = position;
                RunOnDialog(delegate { progressBar.Value = Math.Min(value, progressBar.Maximum); });
            }
        }
        return cancelled;
    }

    // Flush and Abort end the run and close the dialog.
    public void Flush()
    {
        Finish();
    }

    public void Abort()
    {
        Finish();
    }

    // Writes every message of folders (indexed as the phone window's: index >> 1 incoming, sent
    // or drafts, index & 1 memory or archive) raw into the phone's sub-folders, then closes the
    // dialog. Stops at Cancel; skips status reports when setting 1010134849 is on.
    public void Save(ArrayList[] folders, PhoneRegistry.PhoneEntry entry)
    {
        bool skipReports = AppSettings.GetBool(1010134849);
        try
        {
            for (int i = 0; entry != null && i < folders.Length && !cancelled; i++)
            {
                if (folders[i] == null || folders[i].Count == 0)
                    continue;
                string directory = entry.GetFolder(i >> 1);
                Directory.CreateDirectory(directory);
                foreach (SmsFile message in folders[i])
                {
                    if (Step())
                        break;
                    // An archive file that was never read has no segments to write.
                    if (message.SegmentCount() == 0)
                        continue;
                    if (skipReports && message.GetSegment(0).Header.MessageType() == SmsPdu.MessageType.StatusReport)
                        continue;
                    MessageExporter.SaveMessage(message, 0, directory);
                }
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
        {
            RunOnDialog(delegate { MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); });
        }
        finally
        {
            Finish();
        }
    }

    private void Finish()
    {
        if (!RunOnDialog(new MethodInvoker(CloseDialog)))
            closePending = true;
    }

    private void CloseDialog()
    {
        closeAllowed = true;
        Close();
        closeAllowed = false;
    }

    // Runs action on the dialog's thread once its handle exists. If the dialog does not appear
    // in time the action is dropped (false), and later calls stop waiting until it appears.
    private bool RunOnDialog(MethodInvoker action)
    {
        if (!ready.WaitOne(waitTime, false))
        {
            waitTime = 0;
            return false;
        }
        try
        {
            Invoke(action);
        }
        catch (InvalidOperationException)
        {
            // The handle went away after the wait (ObjectDisposedException too): it is closed.
        }
        return true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        waitTime = 10000;
        ready.Set();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        ready.Reset();
        base.OnHandleDestroyed(e);
    }

    // A run that ended before the dialog appeared closes it as soon as it shows.
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible && closePending)
        {
            closePending = false;
            BeginInvoke(new MethodInvoker(CloseDialog));
        }
    }

    // Only the end of the run closes the dialog; a close asked by the user cancels the run.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!closeAllowed)
        {
            e.Cancel = true;
            OnCancelClick(this, EventArgs.Empty);
        }
        base.OnClosing(e);
    }

    private void OnCancelClick(object sender, EventArgs e)
    {
        cancelled = true;
        cancelButton.Enabled = false;
        stageLabel.Text = "Отмена...";
    }
}
