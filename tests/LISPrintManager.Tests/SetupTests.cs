/*
 * Drives the setup program and the installer class, then checks the files, the products record and
 * the LISPrintManager processes they leave. The constructor points MSI_ROOT and MSI_REGISTRY at a
 * fresh temp folder and puts the msiexec folder first on PATH, so each test installs into its own
 * root. Dispose restores PATH and kills any LISPrintManager still running. RunSetup runs the
 * setup's Main on its own thread, reads the window's labels once the close button is enabled, then
 * clicks it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>LISPMS_Setup with the msiexec and msi.dll stand-ins, and the installer class.</summary>
public class SetupTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "msi-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// PATH as it was before the constructor ran, so that Dispose and the failing test rebuild it
    /// from the original rather than stacking prefixes.
    /// </summary>
    private readonly string path = Environment.GetEnvironmentVariable("PATH");

    public SetupTests()
    {
        Environment.SetEnvironmentVariable("MSI_ROOT", root);
        Environment.SetEnvironmentVariable("MSI_REGISTRY", Path.Combine(root, "products"));
        // The ':' separator matches the Linux PATH used with Mono, as the sh script and chmod
        // below also assume.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(LisApp.Dir, "../../../../../stubs/msiexec")) + ":" + path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        KillPrintManagers();
    }

    private static void KillPrintManagers()
    {
        foreach (Process process in Process.GetProcessesByName("LISPrintManager"))
            process.Kill();
    }

    /// <summary>Runs the setup's Main until its window can be closed; returns status and notice.</summary>
    private static string[] RunSetup(bool failing = false)
    {
        Assembly setup = Assembly.LoadFrom(Path.Combine(LisApp.Dir, "LISPMS_Setup.exe"));
        // Main is private static, hence the NonPublic lookup. The thread is STA because the
        // WinForms window and message boxes need a single-threaded apartment.
        Thread thread = new Thread(() => setup.GetType("LISPMS_Setup.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Form window = null;
        // window is assigned inside the predicate, so once the wait ends it holds the visible,
        // undisposed SetupProgressForm that was found.
        LisApp.Until(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "SetupProgressForm" && !f.IsDisposed && f.Visible)) != null, "the setup window", 120);
        // In the failing run the error box is closed first and its text is returned as the third
        // value. In other runs that slot is null.
        string message = failing ? LisApp.CloseMessageBox() : null;
        Func<string, Control> control = name => (Control)window.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
        // Controls belong to the setup thread, so they are read through Invoke. closeButton
        // turning enabled marks the end of the install.
        LisApp.Until(() => (bool)window.Invoke((Func<bool>)(() => control("closeButton").Enabled)), "the setup to end", 120);
        string[] state = (string[])window.Invoke((Func<string[]>)(() => new[] { control("statusLabel").Text, control("noticeLabel").Text, message }));
        window.Invoke((MethodInvoker)((Button)control("closeButton")).PerformClick);
        // Clicking close lets Main return, so the thread must end within 30 seconds.
        Assert.True(thread.Join(30000));
        return state;
    }

    [Fact]
    public void Setup_InstallsAndStartsLISPrintManager_AndReplacesAnInstalledOne()
    {
        string[] state = RunSetup();

        Assert.Equal("설치가 완료되었습니다. LISPrintManager를 시작합니다.", state[0]);
        string[] products = File.ReadAllLines(Path.Combine(root, "products"));
        Assert.Single(products);
        Assert.StartsWith("{EFC6FDBE-0A1F-4FE5-815A-1BD3466F1EA3} {", products[0]);
        string installed = Path.Combine(root, "LISPMS");
        Assert.True(File.Exists(Path.Combine(installed, "LISPrintManager.exe")));
        LisApp.Until(() => Process.GetProcessesByName("LISPrintManager").Length == 1, "the installed program to start");
        int firstRun = Process.GetProcessesByName("LISPrintManager")[0].Id;

        // A file the install never makes. Its absence after the second run shows that the
        // installed product was removed before reinstalling.
        File.WriteAllText(Path.Combine(installed, "marker"), "");
        state = RunSetup();

        Assert.Equal("설치가 완료되었습니다. LISPrintManager를 시작합니다.", state[0]);
        Assert.Equal(products, File.ReadAllLines(Path.Combine(root, "products")));
        Assert.False(File.Exists(Path.Combine(installed, "marker")), "the installed product is removed first");
        Assert.True(File.Exists(Path.Combine(installed, "LISPrintManager.exe")));
        // Passes once the only LISPrintManager process has an id other than firstRun, meaning the
        // old one was stopped and a new one was started.
        LisApp.Until(() => Process.GetProcessesByName("LISPrintManager").Select(p => p.Id).SequenceEqual(new[] { firstRun }) == false
            && Process.GetProcessesByName("LISPrintManager").Length == 1, "the running program to be replaced");
    }

    [Fact]
    public void Setup_WhenMsiexecFails_ShowsTheErrorAndCanBeClosed()
    {
        string failing = Path.Combine(root, "failing");
        Directory.CreateDirectory(failing);
        File.WriteAllText(Path.Combine(failing, "msiexec.exe"), "#!/bin/sh\nexit 1603\n");
        LisApp.Run("chmod", "+x " + Path.Combine(failing, "msiexec.exe"));
        Environment.SetEnvironmentVariable("PATH", failing + ":" + path);

        string[] state = RunSetup(failing: true);

        // A Linux exit code keeps the low 8 bits of Windows Installer's 1603.
        Assert.Equal("LISPMS 설치 중 오류가 발생했습니다. 오류 코드: " + 1603 % 256, state[2]);
        Assert.Equal(state[2], state[0]);
        Assert.Equal("설치가 완료되지 않았습니다.", state[1]);
    }

    [Fact]
    public void InstallerCommit_StartsTheProgram_ButNotASecondOne()
    {
        KillPrintManagers();
        // Run as the package's custom action runs it: Mono's installutil, once per install.
        Action install = () => LisApp.StartMono("/usr/lib/mono/4.5/installutil.exe", "LISPrintManager.exe", LisApp.Dir).WaitForExit();

        install();
        LisApp.Until(() => Process.GetProcessesByName("LISPrintManager").Length == 1, "the program to start");
        // Commit starts the program before installutil ends, so a second one would be there now.
        install();

        Assert.Single(Process.GetProcessesByName("LISPrintManager"));
    }
}
