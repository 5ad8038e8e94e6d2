/*
 * Windows Forms tests for MainForm, the single-message window. Each test gets its own temporary
 * folder holding a two-segment note.smo and a plain.smi that is not a Siemens file. Private
 * handlers and controls are reached through reflection, and the form's state is then read back
 * from its fields. xUnit builds a new instance per test, so every test starts with a fresh window
 * and folder, and Dispose removes both.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class MessageWindowTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly MainForm window = new MainForm();

    public MessageWindowTests()
    {
        Directory.CreateDirectory(folder);
        // The segments are stored second part first, with different status bytes (5 and 7).
        File.WriteAllBytes(Path.Combine(folder, "note.smo"), Samples.Smi(2, 5, Samples.SubmitPart2, 7, Samples.SubmitPart1));
        File.WriteAllText(Path.Combine(folder, "plain.smi"), "not a Siemens message");
    }

    public void Dispose()
    {
        window.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Reads a private instance field by name through reflection. A wrong name makes GetField
    /// return null, which fails with NullReferenceException. The other test classes reuse this
    /// helper.
    /// </summary>
    internal static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    [Fact]
    public void DroppedFileFillsAddressDateBodyAndSegmentDetails()
    {
        DataObject drop = new DataObject(DataFormats.FileDrop, new string[] { Path.Combine(folder, "note.smo") });
        // The drop handler is invoked directly with a null sender and a file-drop DataObject, so
        // no real drag takes place.
        typeof(MainForm).GetMethod("OnFileDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(window, new object[] { null, new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

        Assert.Equal("+79031112233", Field<Control>(window, "addressLabel").Text);
        Assert.Equal("05.03.24 14.07", Field<Control>(window, "dateLabel").Text);
        Assert.Equal("Hello from the second part", Field<Control>(window, "messageBodyBox").Text.TrimEnd());
        ComboBox segments = Field<ComboBox>(window, "segmentComboBox");
        Assert.Equal("Сегмент 1 {0042} ( Сохранён, Не отправлен )", segments.Items[0]);

        // Setting SelectedIndex raises SelectedIndexChanged, and the window fills the PDU detail
        // fields for that segment from the handler.
        segments.SelectedIndex = 1;
        Assert.Equal("SMS-SUBMIT", Field<Control>(window, "pduTypeLabel").Text);
        Assert.Equal("Relative", Field<Control>(window, "validityFormatLabel").Text);
        Assert.Equal("+79262000010", Field<Control>(window, "serviceCenterBox").Text);
        Assert.Equal(" 1 день", Field<Control>(window, "validityLabel").Text);
        Assert.Equal("GSM 7-bit", Field<Control>(window, "alphabetLabel").Text);
        Assert.True(Field<CheckBox>(window, "headerFlag6Box").Checked);
        Assert.Equal("05.03.2024 в 14:07:30", Field<Control>(window, "fileDateBox").Text);
    }

    [Fact]
    public void FailedOpenKeepsTheShownMessageAndNextPassesIt()
    {
        File.WriteAllBytes(Path.Combine(folder, "reply.smi"), Samples.Smi(0, 1, Samples.PlainDeliver));
        window.OpenFile(Path.Combine(folder, "note.smo"));
        string title = window.Text;

        // plain.smi cannot be parsed. The title, the body and the loaded SmsFile (still two
        // segments) must all stay as they were.
        window.OpenFile(Path.Combine(folder, "plain.smi"));

        Assert.Equal(title, window.Text);
        Assert.Equal("Hello from the second part", Field<Control>(window, "messageBodyBox").Text.TrimEnd());
        Assert.Equal(2, Field<SmsFile>(window, "smsFile").SegmentCount());

        // Three files in a ring: three steps of Next from note.smo show both good ones.
        window.OpenFile(Path.Combine(folder, "note.smo"));
        ToolBar toolBar = Field<ToolBar>(window, "toolBar");
        // Buttons[4] is the toolbar button whose click moves to the next file in the folder.
        MethodInfo click = typeof(MainForm).GetMethod("toolBar_ButtonClick", BindingFlags.NonPublic | BindingFlags.Instance);
        string shown = "";
        for (int i = 0; i < 3; i++)
        {
            click.Invoke(window, new object[] { toolBar, new ToolBarButtonClickEventArgs(toolBar.Buttons[4]) });
            // Bodies are appended, so the checks below do not depend on which file each step
            // shows. plain.smi fails to load and leaves the previous body in place.
            shown += Field<Control>(window, "messageBodyBox").Text;
        }
        Assert.Contains("Ok", shown);
        Assert.Contains("Hello from the second part", shown);
    }

    [Fact]
    public void SaveWritesTheFormatOfTheChosenFilter()
    {
        window.OpenFile(Path.Combine(folder, "note.smo"));
        SaveFileDialog dialog = Field<SaveFileDialog>(window, "saveFileDialog");
        MethodInfo save = typeof(MainForm).GetMethod("SaveCurrent", BindingFlags.NonPublic | BindingFlags.Instance);

        // FilterIndex is 1-based. Filter 2 writes a text export that ends with the body.
        dialog.FilterIndex = 2;
        dialog.FileName = Path.Combine(folder, "out.txt");
        save.Invoke(window, null);
        Assert.EndsWith("Hello from the second part", File.ReadAllText(dialog.FileName));

        dialog.FilterIndex = 1;
        // The name has no extension, and the copy is found as copy.smo, so the save adds the
        // message's own extension.
        dialog.FileName = Path.Combine(folder, "copy");
        save.Invoke(window, null);
        SmsFile copy = new SmsFile("copy.smo");
        Assert.True(copy.Load(File.OpenRead(Path.Combine(folder, "copy.smo"))));
        Assert.Equal("Hello from the second part", copy.GetText());

        dialog.FilterIndex = 4;
        dialog.FileName = Path.Combine(folder, "out.xml");
        save.Invoke(window, null);
        Assert.Contains("direction=\"outgoing\" status=\"unsent\"", File.ReadAllText(dialog.FileName));
    }

    [Fact]
    public void ThemeSettingRetintsTheWindow()
    {
        // The setting is read first so the finally block can restore it. It is flipped, and the
        // private static handler that reacts to setting changes is invoked by hand.
        bool before = AppSettings.GetBool(-1082202738);
        MethodInfo changed = typeof(ThemeColors).GetMethod("OnSettingsChanged", BindingFlags.NonPublic | BindingFlags.Static);
        int raised = 0;
        EventHandler count = delegate { raised++; };
        ThemeColors.AddColorsChanged(count);
        try
        {
            AppSettings.SetBool(-1082202738, !before);
            changed.Invoke(null, new object[] { null, null });
            // One settings change must raise ColorsChanged exactly once. The new tones must reach
            // both ThemeColors and the already open window.
            Assert.Equal(1, raised);
            Assert.Equal(ThemeColors.ColorFromLightness(220).ToArgb(), ThemeColors.LightTone.ToArgb());
            Assert.Equal(ThemeColors.ColorFromLightness(0xf5).ToArgb(), window.BackColor.ToArgb());
        }
        finally
        {
            // The handler is removed and the setting restored, and the handler is raised again so
            // that tests run later see the original colours.
            ThemeColors.RemoveColorsChanged(count);
            AppSettings.SetBool(-1082202738, before);
            changed.Invoke(null, new object[] { null, null });
        }
    }
}
