/*
 * Tests for label jobs posted to the barcode endpoint of the running app. Environment variables
 * point the Citizen and Bixolon printers at one temporary file, and Labels splits that file into
 * single labels for the asserts. Bixolon tests first register a queue twice: with lpadmin in CUPS,
 * and as a key under the Windows printers registry path holding its port and driver. Dispose
 * removes both forms of both queue names. A test posts a job, waits for the expected number of
 * labels or for a message box, and checks coordinates and texts in the printed lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Label jobs posted to /barcode, printed on the stand-in devices.</summary>
public class LabelTests : IDisposable
{
    /// <summary>
    /// Windows lists its print queues under this HKLM path; AddBixolonQueue writes a Port and a
    /// Printer Driver value there for each queue it creates.
    /// </summary>
    private const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
    private readonly LisApp app;
    /// <summary>
    /// Each test instance gets its own file name, and both the Citizen and the Bixolon output are
    /// sent to it, so Labels reads whatever either printer wrote in this test.
    /// </summary>
    private readonly string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

    /// <summary>
    /// These variables are set again for every test instance. Tests that clear CITIZEN_PRINTER or
    /// change BIXOLON_PORT therefore do not affect the tests that run after them.
    /// </summary>
    public LabelTests(LisApp app)
    {
        this.app = app;
        Environment.SetEnvironmentVariable("CITIZEN_PRINTER", "USB:CL-S521");
        Environment.SetEnvironmentVariable("CITIZEN_OUTPUT", output);
        Environment.SetEnvironmentVariable("BIXOLON_PORT", "USB001");
        Environment.SetEnvironmentVariable("BIXOLON_OUTPUT", output);
    }

    public void Dispose()
    {
        // Both queue names are removed whether or not the test created them. With the false
        // argument, DeleteSubKeyTree does not throw when the key is missing.
        foreach (string queue in new[] { "BIXOLON_SLP", "BIXOLON_SLP2" })
        {
            LisApp.Run("lpadmin", "-x " + queue);
            Registry.LocalMachine.DeleteSubKeyTree(PrintersKey + "\\" + queue, false);
        }
    }

    private static void AddBixolonQueue(string queue, string port)
    {
        // This makes an enabled queue with the raw model whose device is /dev/null. The printed
        // text comes from the output variables, not from this device.
        LisApp.Run("lpadmin", "-p " + queue + " -E -v file:///dev/null -m raw");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PrintersKey + "\\" + queue))
        {
            key.SetValue("Port", port);
            key.SetValue("Printer Driver", "SLP-DX420");
        }
    }

    /// <summary>Posts the job and returns the labels once the printer has the expected count.</summary>
    private string[] Print(JObject job, int labels)
    {
        Assert.Equal(HttpStatusCode.OK, LisApp.Post("barcode", job.ToString()).StatusCode);
        string[] printed = null;
        // Each poll stores its read in printed, so the method returns the last read. That read can
        // hold more labels than requested if more were written.
        LisApp.Until(() => (printed = Labels()).Length >= labels, labels + " labels");
        return printed;
    }

    private string[] Labels()
    {
        // Every label in the output begins with "label ", and RemoveEmptyEntries drops the empty
        // piece before the first one. A missing file gives an empty array.
        return File.Exists(output) ? File.ReadAllText(output).Split(new[] { "label " }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
    }

    private static JObject Sample(int n)
    {
        // Sample n carries n in every field (BB1, R1, S1, 환자1), so the asserts can tell which
        // sample landed in which column of which label.
        return new JObject { ["bbName"] = "BB" + n, ["reqNO"] = "R" + n, ["rackSampSeq"] = "S" + n, ["patNM"] = "환자" + n };
    }

    [Fact]
    public void Citizen21_PrintsSamplesSideBySide_WithTheWindowsDarknessAndSpeed()
    {
        // The form controls are changed on the UI thread. The finally block restores 15 and 18,
        // which CitizenOtherBtype expects as the defaults.
        app.OnUi(() => { ((NumericUpDown)LisApp.Field(app.Main, "nudDarkness")).Value = 22; ((NumericUpDown)LisApp.Field(app.Main, "nudSpeed")).Value = 7; });
        try
        {
            // With btype 21 and three samples, samples 1 and 2 share the first label at x=30 and
            // x=450. Sample 3 is alone on the second label, so its right column at x=450 prints
            // empty.
            string[] labels = Print(new JObject { ["btype"] = "21", ["labelType"] = "2", ["printData"] = new JArray(Sample(1), Sample(2), Sample(3)) }, 2);

            Assert.Equal(2, labels.Length);
            Assert.Contains("darkness=22 speed=7", labels[0]);
            Assert.Contains("x=30 y=170: BB1", labels[0]);
            Assert.Contains("x=450 y=20: 환자2", labels[0]);
            Assert.Contains("x=30 y=120: R3", labels[1]);
            Assert.Contains("x=450 y=170: \n", labels[1]);
        }
        finally
        {
            app.OnUi(() => { ((NumericUpDown)LisApp.Field(app.Main, "nudDarkness")).Value = 15; ((NumericUpDown)LisApp.Field(app.Main, "nudSpeed")).Value = 18; });
        }
    }

    [Fact]
    public void Citizen22_PrintsEachSampleInBothColumns_AndThreeColumnLabels()
    {
        // With btype 22 and labelType 2, each sample fills both columns, so R2 appears at x=30 and
        // at x=450. LabelType 3 below adds a column at x=590 and gives three labels for three
        // samples.
        string[] labels = Print(new JObject { ["btype"] = "22", ["labelType"] = "2", ["printData"] = new JArray(Sample(1), Sample(2)) }, 2);
        Assert.Contains("x=450 y=120: R1", labels[0]);
        Assert.Contains("x=30 y=120: R2", labels[1]);
        Assert.Contains("x=450 y=120: R2", labels[1]);

        labels = Print(new JObject { ["btype"] = "22", ["labelType"] = "3", ["printData"] = new JArray(Sample(3), Sample(4), Sample(5)) }, 3);
        Assert.Contains("x=590 y=1: 환자5", labels[2]);
    }

    [Fact]
    public void CitizenOtherBtype_PrintsOneLabelPerSample()
    {
        // With any other btype, each sample gets its own label in the x=30 column only, printed at
        // the default darkness 15 and speed 18.
        string[] labels = Print(new JObject { ["btype"] = "11", ["printData"] = new JArray(Sample(1), Sample(2)) }, 2);

        Assert.Equal(2, labels.Length);
        Assert.Contains("darkness=15 speed=18", labels[0]);
        Assert.Contains("x=30 y=170: BB1", labels[0]);
        Assert.Contains("x=30 y=20: 환자2", labels[1]);
        Assert.DoesNotContain("x=450", labels[1]);
    }

    [Fact]
    public void Citizen_WithNoPrinterAttached_ShowsThePrintError()
    {
        // The request is still answered with OK. The error appears only as a message box, which
        // the test closes, and nothing is written to the output.
        Environment.SetEnvironmentVariable("CITIZEN_PRINTER", null);
        Assert.Equal(HttpStatusCode.OK, LisApp.Post("barcode", new JObject { ["btype"] = "11", ["printData"] = new JArray(Sample(1)) }.ToString()).StatusCode);
        // No printer found leaves the connect result at 0, so the first print fails.
        Assert.StartsWith("Print Error : ", LisApp.CloseMessageBox());
        Assert.Empty(Labels());
    }

    private static JObject Bixolon51(string printDiv)
    {
        // One entry with printCopy 2 and printCount1 2. The brcName has spaces inside and around
        // its parentheses so that the test can check they are removed.
        return new JObject
        {
            ["btype"] = "51",
            ["printData"] = new JArray(new JObject
            {
                ["printDiv"] = printDiv, ["printCopy"] = "2", ["printCount1"] = "2", ["printCount2"] = "0",
                ["barcode"] = "ABCD12300042", ["reqDate"] = "20240315", ["brcName"] = " 혈액 ( 일반 ) ",
            })
        };
    }

    [Fact]
    public void Bixolon51_PrintsOnTheUsbPrinterOfTheSpooler_AndExpandsPrintDiv()
    {
        AddBixolonQueue("BIXOLON_SLP", "USB001");

        JObject job = Bixolon51("01");
        // The second entry is a deep copy with its own barcode, so the expansion is shown to apply
        // to each entry separately.
        JObject second = (JObject)job["printData"][0].DeepClone();
        second["barcode"] = "EFGH45600999";
        ((JArray)job["printData"]).Add(second);
        HttpResponseMessage response = LisApp.Post("barcode", job.ToString());

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("BIXOLON 바코드 출력 명령 완료", response.Content.ReadAsStringAsync().Result);
        // 01: printCount1 serial barcodes of every entry, each printCopy times.
        string[] labels = Labels();
        // The trailing number is counted up with carry: ABCD12300042 is followed by ...43, and
        // EFGH45600999 is followed by EFGH45601000. Each barcode appears twice because printCopy
        // is 2.
        Assert.Equal(new[] { "ABCD12300042", "ABCD12300042", "ABCD12300043", "ABCD12300043", "EFGH45600999", "EFGH45600999", "EFGH45601000", "EFGH45601000" },
            labels.Select(l => l.Split('\n').First(line => line.StartsWith("barcode x=43")).Split(' ').Last().Trim()));
        Assert.Contains("port=USB001", labels[0]);
        Assert.Contains("paper width=816 height=360 direction=0", labels[0]);
        // With printDiv 01, reqDate 20240315 prints as 24년03월15일 and the barcode is grouped as
        // ABCD-123-00042. With 02 the date stays 20240315, as the later assert shows.
        Assert.Contains("text x=183 y=344 size=20 rotation=2 bold=False: 24년03월15일", labels[0]);
        Assert.Contains("text x=133 y=284 size=20 rotation=3 bold=False: ABCD-123-00042", labels[0]);
        Assert.Contains(": 혈액(일반)", labels[0]);

        // 02: each entry printCopy times, as it is.
        File.Delete(output);
        Assert.Equal(HttpStatusCode.OK, LisApp.Post("barcode", Bixolon51("02").ToString()).StatusCode);
        labels = Labels();
        Assert.Equal(2, labels.Length);
        Assert.Contains("size=20 rotation=2 bold=False: 20240315", labels[1]);
    }

    [Fact]
    public void Bixolon51_WithoutOneUsbPrinter_AnswersHttp500AfterTheMessage()
    {
        HttpResponseMessage response;
        // No queue is registered yet, so the app shows the not-found message. After the box is
        // closed, the request gets HTTP 500 with the failure text.
        string message = LisApp.PostClosingMessageBox("barcode", Bixolon51("02").ToString(), out response);
        Assert.StartsWith("Windows에 등록된 BIXOLON USB 프린터를 찾지 못했습니다.", message);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.StartsWith("BIXOLON 바코드 출력에 실패했습니다.", response.Content.ReadAsStringAsync().Result);

        AddBixolonQueue("BIXOLON_SLP", "USB001");
        AddBixolonQueue("BIXOLON_SLP2", "USB002");
        message = LisApp.PostClosingMessageBox("barcode", Bixolon51("02").ToString(), out response);
        Assert.StartsWith("BIXOLON USB 프린터가 여러 개입니다.", message);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);

        // Only the CUPS queue of BIXOLON_SLP2 is removed here; its registry key stays until
        // Dispose. The remaining queue's port is USB001 while BIXOLON_PORT says USB009, and the
        // port open fails with SDK code 71.
        LisApp.Run("lpadmin", "-x BIXOLON_SLP2");
        Environment.SetEnvironmentVariable("BIXOLON_PORT", "USB009");
        message = LisApp.PostClosingMessageBox("barcode", Bixolon51("02").ToString(), out response);
        Assert.Contains("SDK 코드 71 (Port open error)", message);
        Assert.Empty(Labels());
    }

    [Fact]
    public void Bixolon52_PrintsALabelPerItem_WithQrCode()
    {
        // The one entry prints a label for each comma-separated item, CBC and then ESR. The QR
        // text joins the barcode, the date and the item with a literal \n.
        JObject job = new JObject { ["btype"] = "52", ["items"] = "CBC,ESR", ["printData"] = new JArray(new JObject { ["barcode"] = "B1", ["reqDate"] = "2024-03-15" }) };

        string[] labels = Print(job, 2);

        Assert.Contains("paper width=320 height=160", labels[0]);
        Assert.Contains("text x=23 y=74 size=15 rotation=0 bold=True: CBC", labels[0]);
        Assert.Contains("qrcode x=203 y=44 size=3: B1\\n2024-03-15\\nESR", labels[1]);
    }

    [Fact]
    public void Bixolon53_Dept517AndTheDefaultLayout()
    {
        // The first row (dept 517, printKind TRUE) gets the 517 layout: date at y=19 and an empty
        // line at y=79. The copy (dept 100, printKind false) gets the default layout: NO1 is shown
        // as 00001 at x=93, and the empty NO2 prints as a single space at x=283.
        JObject row = new JObject
        {
            ["labName"] = "LAB", ["deptCode"] = "517", ["deptName"] = "병리", ["printKind"] = "TRUE",
            ["NO1"] = "S24-00001", ["PAT_NAME1"] = "환자1", ["BLOCK_CNT1"] = "A1", ["REQ_DATE1"] = "2024-03-15", ["CUST_NAME1"] = "병원1",
            ["NO2"] = "", ["PAT_NAME2"] = "", ["BLOCK_CNT2"] = "", ["NO3"] = "", ["PAT_NAME3"] = "", ["BLOCK_CNT3"] = "",
        };
        JObject other = (JObject)row.DeepClone();
        other["deptCode"] = "100";
        other["printKind"] = "false";

        string[] labels = Print(new JObject { ["btype"] = "53", ["printData"] = new JArray(row, other) }, 2);

        Assert.Contains("paper width=560 height=160 direction=2", labels[0]);
        Assert.Contains("text x=13 y=19 size=15 rotation=0 bold=False: 2024-03-15", labels[0]);
        Assert.Contains("text x=13 y=79 size=18 rotation=0 bold=False: \n", labels[0]);
        Assert.Contains("text x=13 y=34 size=21 rotation=0 bold=False: 환자1", labels[1]);
        Assert.Contains("text x=93 y=69 size=20 rotation=0 bold=False: 00001", labels[1]);
        Assert.Contains("text x=283 y=69 size=20 rotation=0 bold=False:  ", labels[1]);
    }
}
