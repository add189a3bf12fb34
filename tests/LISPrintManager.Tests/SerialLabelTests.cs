/*
 * Gives COM1 a serial port that records its bytes, and tests the serial label printers through it.
 * The Com1 fixture starts socat to link a pseudo-terminal as COM1 in the working folder and append
 * what it receives to a temp file. Text decodes that file as EUC-KR. The file grows across tests,
 * so each test remembers its length before posting and reads only what comes after. Zebra (btype
 * 61) and BF (btype 62) jobs go through the barcode endpoint. clsCommon's private helpers for row
 * expansion and text formats are called by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// COM1 of the working folder: a pseudo-terminal made by socat whose bytes are recorded to a file.
/// </summary>
public sealed class Com1 : IDisposable
{
    public readonly string Output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".com1");
    private readonly Process socat;

    public Com1()
    {
        // A stale COM1 link is removed so that the wait below passes only once socat has made a
        // new one.
        File.Delete("COM1");
        // With -u, data flows one way, from the terminal into the file. raw and echo=0 pass the
        // bytes through unchanged, and creat,append let the file grow across tests.
        socat = Process.Start(new ProcessStartInfo("socat", "-u PTY,link=COM1,raw,echo=0 OPEN:" + Output + ",creat,append") { UseShellExecute = false });
        LisApp.Until(() => File.Exists("COM1"), "COM1");
    }

    public string Text()
    {
        return File.Exists(Output) ? Encoding.GetEncoding("euc-kr").GetString(File.ReadAllBytes(Output)) : "";
    }

    public void Dispose()
    {
        socat.Kill();
    }
}

public class SerialLabelTests : IClassFixture<Com1>
{
    private readonly Com1 com1;
    /// <summary>
    /// One clsCommon instance is shared by all the tests in this class.
    /// </summary>
    private static readonly object Common = Activator.CreateInstance(typeof(LISPrintManager.frmMain).Assembly.GetType("LISPrintManager.clsCommon"));

    public SerialLabelTests(Com1 com1) { this.com1 = com1; }

    private static object Call(string method, params object[] arguments)
    {
        return Common.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Common, arguments);
    }

    private static JObject Zebra(string printDiv, string count1, string count2, string copies)
    {
        return new JObject
        {
            ["btype"] = "61",
            ["printData"] = new JArray(new JObject
            {
                ["printDiv"] = printDiv, ["deptGubn"] = "D", ["paperKind"] = "P", ["barcode"] = "202403100042", ["reqDate"] = "20240315",
                ["brcName"] = "혈액 (일반)", ["patName"] = "홍길동", ["custName"] = " 가나다라마바 ", ["sampleName1"] = "", ["sampleName2"] = "",
                ["printCount1"] = count1, ["printCount2"] = count2, ["printCopy"] = copies,
            })
        };
    }

    [Fact]
    public void Zebra61_WritesZplLabelsToCom1()
    {
        // The length before posting marks where this test's bytes begin.
        int start = com1.Text().Length;
        Assert.Equal(HttpStatusCode.OK, LisApp.Post("barcode", Zebra("01", "2", "0", "3").ToString()).StatusCode);

        string[] labels = null;
        LisApp.Until(() => (labels = com1.Text().Substring(start).Split(new[] { "^XA" }, StringSplitOptions.RemoveEmptyEntries)).Length >= 4, "four ZPL labels");
        // printCount1 labels, each on ceil(printCopy / 2) rows.
        Assert.Equal(4, labels.Length);
        // The date prints as 24년03월15일. The second serial's barcode is grouped as 2024-031-00043.
        // The trimmed custName is cut to 가나다.
        Assert.Contains("^FO030,13^A1N,21,21^FD24년03월15일   혈액^FS", labels[0]);
        Assert.Contains("^FO070,36^BY2^B2N,080,N,N,N^FD202403100042^FS", labels[1]);
        Assert.Contains("^FO105,116^A1N,20,20^FD2024-031-00043^FS", labels[2]);
        Assert.Contains("^FD홍길동    가나다^FS", labels[3]);
        Assert.EndsWith("^XZ", labels[3]);
    }

    [Fact]
    public void ZebraRows_FollowPrintDivAndCopies()
    {
        // PrepareZebraBarcodePrintData takes the job as JSON text and returns it with printData
        // expanded to one row per printed label.
        Func<JObject, string[]> barcodes = job => ((JObject)Call("PrepareZebraBarcodePrintData", job.ToString()))["printData"]
            .Select(row => (string)row["barcode"]).ToArray();

        // With 02 the counts are ignored: printCopy 1 gives one row and printCopy 4 gives two.
        Assert.Equal(new[] { "202403100042" }, barcodes(Zebra("02", "5", "9", "1")));
        Assert.Equal(new[] { "202403100042", "202403100042" }, barcodes(Zebra("02", "5", "9", "4")));
        // 03: printCount2 - printCount1 + 1 labels, numbered from the barcode's own index.
        Assert.Equal(new[] { "202403100042", "202403100043", "202403100044" }, barcodes(Zebra("03", "3", "5", "2")));
        // An unknown printDiv such as 09 prints the entry once.
        Assert.Equal(new[] { "202403100042" }, barcodes(Zebra("09", "3", "5", "2")));
    }

    [Fact]
    public void BF62_WritesThreeLabelStripsToCom1()
    {
        int start = com1.Text().Length;
        JObject row = new JObject { ["workDate1"] = "2024-03-15", ["reqNo1"] = "202403150001", ["patName1"] = "홍길동", ["workDate2"] = "240316", ["reqNo2"] = "R-2" };
        // workDate2 240316 has six digits and still formats to 24/03/16. The third strip has no
        // data, so its date field prints empty at 00590.
        Assert.Equal(HttpStatusCode.OK, LisApp.Post("barcode", new JObject { ["btype"] = "62", ["printData"] = new JArray(row) }.ToString()).StatusCode);

        string text = null;
        // "E\r" ends the BF label, so the wait lasts until the whole label has arrived. Bytes
        // before the first STX are skipped in the check.
        LisApp.Until(() => (text = com1.Text().Substring(start)).Contains("E\r"), "the BF label");
        Assert.StartsWith("\u0002m\r\u0002M1500\r\u0002L\rLD11mH20P4S8\r", text.Substring(text.IndexOf('\u0002')));
        Assert.Contains("1\u001b11000001" + "00020KR2424/03/15\r", text);
        Assert.Contains("1\u001b11000001" + "00300KR2424/03/16\r", text);
        Assert.Contains("1\u001b11000001" + "00590KR24\r", text);
        // reqNo1 202403150001 is regrouped as 2024-031-50001, while R-2 passes unchanged.
        Assert.Contains("1\u001b11000006" + "00020KR242024-031-50001\r", text);
        Assert.Contains("1\u001b11000006" + "00300KR24R-2\r", text);
    }

    [Fact]
    public void LabelTextRules_BFFormats_CutString_AndStatusMessages()
    {
        // FormatBFDate keeps the last two digits of the year and the month and day. Seven digits
        // or null give an empty string.
        Assert.Equal("24/03/15", Call("FormatBFDate", "2024.03.15"));
        Assert.Equal("", Call("FormatBFDate", "2024315"));
        Assert.Equal("", Call("FormatBFDate", new object[] { null }));
        // FormatBFReqNo drops the dashes and regroups 12 digits as 4-3-5. A short value like 12345
        // is returned as it is, and null gives an empty string.
        Assert.Equal("2024-031-50001", Call("FormatBFReqNo", "2024-0315-0001"));
        Assert.Equal("12345", Call("FormatBFReqNo", "12345"));
        Assert.Equal("", Call("FormatBFReqNo", new object[] { null }));

        // GetCutString counts bytes in Encoding.Default, so the limit is taken from the actual
        // byte length of one Hangul letter. "a가나" cut to 1 plus that length keeps "a가".
        int bytesPerHangul = Encoding.Default.GetByteCount("가");
        Assert.Equal("abc", Call("GetCutString", "abc", 4));
        Assert.Equal("abcd", Call("GetCutString", "abcdef", 4));
        Assert.Equal("a가", Call("GetCutString", "a가나", 1 + bytesPerHangul));

        // Known codes map to their messages. Any other code, including a negative one, gives
        // Unknown error.
        Assert.Equal("No Error", Call("GetStatusMsg", 0));
        Assert.Equal("Cover Open", Call("GetStatusMsg", 2));
        Assert.Equal("Port open error", Call("GetStatusMsg", 71));
        Assert.Equal("Unknown error", Call("GetStatusMsg", 99));
        Assert.Equal("Unknown error", Call("GetStatusMsg", -1));
    }
}
