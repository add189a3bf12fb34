// The program as its users start it, for the tests: LISPrintManager started in this process with
// the argument Y (its window and its service on localhost:19768), with LISPrintManager.ini
// pointing the report server, API host and database at this machine, and the LIS web server
// stand-in serving a folder on port 19769.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LISPrintManager;
using Xunit;

[assembly: AssemblyFixture(typeof(LisApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class LisApp : IDisposable
{
    public const string Service = "http://localhost:19768/";
    public const int WebPort = 19769;
    public static readonly string Dir = Application.StartupPath;
    public static readonly string WebRoot = Path.Combine(Dir, "lisweb");
    public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

    private readonly Process webServer;
    private readonly Thread uiThread;

    public frmMain Main { get; private set; }

    public LisApp()
    {
        foreach (string folder in new[] { "update", "rpt", "etc", "sign" })
            Directory.CreateDirectory(Path.Combine(WebRoot, folder));
        File.WriteAllText(Path.Combine(WebRoot, "update", "_list"), "");
        WriteIni(Dir, "Y", "3", "4");
        // C:\ of the code's paths is a folder of the working directory under Mono.
        Directory.CreateDirectory("C:/AMH/patient_info");
        Directory.CreateDirectory("c:/File_Down");
        webServer = StartMono(Path.Combine(Dir, "LisWebServer.exe"), "\"" + WebRoot + "\" " + WebPort, Dir);
        uiThread = new Thread(() => typeof(frmMain).Assembly.GetType("LISPrintManager.Program")
            .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { "Y" } }));
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.IsBackground = true;
        uiThread.Start();
        Until(() => Get("printlist").Contains("listening"), "the service to answer");
        Main = Application.OpenForms.OfType<frmMain>().Single();
        // The window hides itself 2 s after loading.
        Until(() => !OnUi(() => Main.Visible), "the window to hide itself");
    }

    public static void WriteIni(string folder, string isWriteLog, string offsetX, string offsetY)
    {
        string server = "http://127.0.0.1:" + WebPort;
        File.WriteAllText(Path.Combine(folder, "LISPrintManager.ini"), string.Format(
            "[app]\nisWriteLog={0}\nlabelOffsetX={1}\nlabelOffsetY={2}\nreportServer={3}\napiServer={3}\ndbHost=127.0.0.1\ndbUser=SLS\ndbPassword=YOUR_DB_PASSWORD\n", isWriteLog, offsetX, offsetY, server));
    }

    /// <summary>Runs a command to its end and returns what it wrote.</summary>
    public static string Run(string file, string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    public static Process StartMono(string exe, string arguments, string workingDirectory)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory,
        };
        return Process.Start(start);
    }

    public static void Until(Func<bool> condition, string what, int seconds = 60)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (condition()) return;
            }
            catch (Exception) when (DateTime.Now < end)
            {
            }
            if (DateTime.Now >= end) throw new TimeoutException("Waited in vain for " + what);
            Thread.Sleep(200);
        }
    }

    public static string Get(string path)
    {
        return Http.GetStringAsync(Service + path).Result;
    }

    public static HttpResponseMessage Post(string path, string json)
    {
        return Http.PostAsync(Service + path, new StringContent(json)).Result;
    }

    /// <summary>Posts while a message box is expected: closes it and returns its text.</summary>
    public static string PostClosingMessageBox(string path, string json, out HttpResponseMessage response)
    {
        var post = Http.PostAsync(Service + path, new StringContent(json));
        string text = CloseMessageBox();
        response = post.Result;
        return text;
    }

    /// <summary>Waits for the program's message box, closes it and returns its text.</summary>
    public static string CloseMessageBox()
    {
        Form box = null;
        Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null, "a message box");
        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
        box.Invoke((MethodInvoker)box.Close);
        Until(() => !Application.OpenForms.Cast<Form>().Contains(box), "the message box to close");
        return text;
    }

    public T OnUi<T>(Func<T> action)
    {
        return (T)Main.Invoke(action);
    }

    public void OnUi(Action action)
    {
        Main.Invoke(action);
    }

    public static object Field(object target, string name)
    {
        return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    /// <summary>This month's log of the program in folder (by default the one started here).</summary>
    public static string LogText(string folder = null)
    {
        string log = Path.Combine(folder ?? Dir, "log", DateTime.Now.ToString("yyyyMM") + ".log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    public void Dispose()
    {
        try { webServer.Kill(); } catch (InvalidOperationException) { }
        Main.Invoke((MethodInvoker)Application.Exit);
        uiThread.Join(10000);
    }
}
