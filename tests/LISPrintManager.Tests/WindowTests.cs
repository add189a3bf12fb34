/*
 * Drives the main window of the program LisApp started, through its private controls and tray
 * menu, always on the UI thread via app.OnUi or BeginInvoke. The tests cover the darkness and
 * speed edit-save cycle, showing and hiding the window, and the tray's update and exit prompts.
 * LisApp.CloseMessageBox closes those prompts and returns their text.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    private readonly LisApp app;

    public WindowTests(LisApp app) { this.app = app; }

    /// <summary>
    /// Reads a private field of the main form by name, so renaming a designer control breaks these
    /// tests.
    /// </summary>
    private T Control<T>(string name) { return (T)LisApp.Field(app.Main, name); }

    [Fact]
    public void EditSaveAndReset_DarknessAndSpeed()
    {
        app.OnUi(Control<ContextMenuStrip>("contextMenuStrip").Items[0].PerformClick);
        Button save = Control<Button>("btnSave");
        NumericUpDown darkness = Control<NumericUpDown>("nudDarkness");
        NumericUpDown speed = Control<NumericUpDown>("nudSpeed");

        // btnSave toggles: the first click unlocks the fields and shows 저장, and the next click
        // saves and locks them again under 수정.
        app.OnUi(save.PerformClick);
        Assert.Equal("저장", save.Text);
        Assert.True(darkness.Enabled && speed.Enabled);
        app.OnUi(() => { darkness.Value = 20; speed.Value = 5; save.PerformClick(); });
        Assert.Equal("수정", save.Text);
        Assert.False(darkness.Enabled || speed.Enabled);
        Assert.Equal(20, darkness.Value);

        app.OnUi(save.PerformClick);
        // Save is clicked first so that the reset is tried from edit mode. btnInit must restore 15
        // and 18 and leave the form locked.
        app.OnUi(Control<Button>("btnInit").PerformClick);
        Assert.Equal(15, darkness.Value);
        Assert.Equal(18, speed.Value);
        Assert.Equal("수정", save.Text);
        Assert.False(darkness.Enabled || speed.Enabled);
    }

    [Fact]
    public void TrayOpen_DoubleClick_AndClosing_ShowAndHideTheWindow()
    {
        ContextMenuStrip menu = Control<ContextMenuStrip>("contextMenuStrip");
        Assert.Equal("열기", menu.Items[0].Text);

        app.OnUi(menu.Items[0].PerformClick);
        Assert.True(app.OnUi(() => app.Main.Visible));

        app.OnUi(app.Main.Close);
        Assert.False(app.OnUi(() => app.Main.Visible));
        // Closing only hides the form. It stays undisposed so the tray can show it again.
        Assert.False(app.Main.IsDisposed);

        // Double click hides the shown window. (Showing the minimized one is not tried: Mono keeps
        // no minimized state for a window without a window manager.)
        app.OnUi(menu.Items[0].PerformClick);
        app.OnUi(() => typeof(LISPrintManager.frmMain).GetMethod("NotifyIcon_DoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(app.Main, new object[] { null, EventArgs.Empty }));
        Assert.False(app.OnUi(() => app.Main.Visible));
    }

    [Fact]
    public void TrayUpdateAndExit_SayUpToDate_OrAskFirst()
    {
        ToolStripItem update = Control<ContextMenuStrip>("contextMenuStrip").Items[1];
        string list = System.IO.Path.Combine(LisApp.WebRoot, "update", "_list");

        // BeginInvoke returns at once, leaving the test thread free to close the modal box that
        // the click opens.
        app.Main.BeginInvoke((MethodInvoker)update.PerformClick);
        Assert.Equal("이미 최신 파일로 업데이트 되어 있습니다.", LisApp.CloseMessageBox());

        System.IO.File.WriteAllText(list, "absent.dll::2000-01-01;");
        try
        {
            app.Main.BeginInvoke((MethodInvoker)update.PerformClick);
            Assert.Equal("업데이트를 실행하시겠습니까?", LisApp.CloseMessageBox());
        }
        finally
        {
            System.IO.File.WriteAllText(list, "");
        }
        app.Main.BeginInvoke((MethodInvoker)Control<ContextMenuStrip>("contextMenuStrip").Items[3].PerformClick);
        Assert.Equal("종료하시겠습니까?", LisApp.CloseMessageBox());
        // Not answered with Yes: the program goes on.
        Assert.Contains("listening", LisApp.Get("printlist"));
    }
}
