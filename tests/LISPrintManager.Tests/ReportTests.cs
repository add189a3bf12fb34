/*
 * Sets up a PostgreSQL database and report files for the report printing path, and checks what
 * that path produces. LisDatabase recreates the tables and SQL functions that reports read and log
 * to, and places image files under LisApp.WebRoot. Each test writes a server copy of an .rpt file,
 * then posts options to the print endpoint. It then checks the completed CUPS jobs on LIS_Printer,
 * rows in report_print_log, files downloaded into the app's files folder, the text of a preview
 * window, or a message box and the log. Counts of completed jobs only grow, so tests compare them
 * with the count taken before posting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

/// <summary>
/// The LIS database on PostgreSQL, with the procedures that the reports call, and report files
/// on the LIS web server stand-in.
/// </summary>
public sealed class LisDatabase
{
    public LisDatabase()
    {
        // The tables are dropped and recreated so each run starts with the same two rows. The
        // function columns are quoted in upper case so they come back as PAT_NAME and RESULT.
        // SP_REPORT_PRINT_EXEC logs one row per call and returns 'OK'.
        Sql(@"DROP TABLE IF EXISTS report_print_log, lis_result CASCADE;
CREATE TABLE report_print_log (gubun text, param text, emp_id text);
CREATE TABLE lis_result (pat_name text, result text, file_path text, file_name text, doctor_sign text);
INSERT INTO lis_result VALUES ('홍길동', 'WBC 7.2', 'lab/2024', 'graph1.jpg', 'doc1'), ('김철수', 'WBC 5.1', 'lab/2024', 'graph1.jpg', 'doc1');
CREATE OR REPLACE FUNCTION SP_REPORT_PRINT_EXEC(p_gubun text, p_param text, p_emp_id text) RETURNS TABLE (result text) AS
  $$ INSERT INTO report_print_log VALUES (p_gubun, p_param, p_emp_id) RETURNING 'OK'::text $$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION lis_result_by_gubn(p_select_gubn text, p_data text) RETURNS TABLE (""PAT_NAME"" text, ""RESULT"" text) AS
  $$ SELECT pat_name, p_select_gubn || ':' || result FROM lis_result WHERE pat_name = p_data $$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION lis_result_by_params(p_name text, p_prefix text) RETURNS TABLE (""PAT_NAME"" text, ""RESULT"" text) AS
  $$ SELECT pat_name, p_prefix || result FROM lis_result WHERE pat_name = p_name $$ LANGUAGE sql;");
        // The graph path joins DEPT_ with the rows' file_path lab/2024 and file_name graph1.jpg.
        // The sign file is named after doctor_sign doc1. The first report test expects both copied
        // into files/images.
        Directory.CreateDirectory(Path.Combine(LisApp.WebRoot, "DEPT_lab", "2024"));
        File.WriteAllText(Path.Combine(LisApp.WebRoot, "DEPT_lab", "2024", "graph1.jpg"), "graph");
        File.WriteAllText(Path.Combine(LisApp.WebRoot, "sign", "doc1.jpg"), "sign");
    }

    public static object Sql(string sql)
    {
        using (NpgsqlConnection connection = new NpgsqlConnection("Host=127.0.0.1;Port=1521;Database=ORCL;Username=SLS;Password=YOUR_DB_PASSWORD"))
        using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
        {
            connection.Open();
            // ExecuteScalar returns the first column of the first row, so a count or string_agg
            // query yields its single value.
            return command.ExecuteScalar();
        }
    }
}

public class ReportTests : IClassFixture<LisDatabase>
{
    /// <summary>
    /// The quoted aliases give the upper-case column names the reports read. Ordering by pat_name
    /// DESC fixes which row comes first.
    /// </summary>
    private const string Query = "SELECT pat_name AS \"PAT_NAME\", result AS \"RESULT\", file_path, file_name, doctor_sign AS \"DOCTOR_SIGN\" FROM lis_result ORDER BY pat_name DESC";

    private static string ServerReport(string id, string text)
    {
        // The server copy is written and the local copy deleted, so the app has to download the
        // report. The local path is returned for later checks.
        File.WriteAllText(Path.Combine(LisApp.WebRoot, "rpt", id + ".rpt"), text);
        string local = Path.Combine(LisApp.Dir, "files", "rpt", id + ".rpt");
        File.Delete(local);
        return local;
    }

    private static JObject Option(string id, params JProperty[] properties)
    {
        // The defaults are: no preview, the fixed query, no procedures, printer LIS_Printer and
        // one copy. Each given property replaces or adds a key.
        JObject option = new JObject
        {
            ["reportID"] = id, ["preview"] = false, ["query"] = new JArray(Query), ["procedure"] = new JArray(),
            ["printerName"] = "LIS_Printer", ["count"] = 1, ["fileName"] = "", ["caption"] = "",
        };
        foreach (JProperty property in properties)
            option[property.Name] = property.Value;
        return option;
    }

    private static int PrintedJobs()
    {
        // Counts the completed job lines for LIS_Printer, which begin with the queue name and a
        // dash.
        return LisApp.Run("lpstat", "-W completed -o LIS_Printer").Split('\n').Count(line => line.StartsWith("LIS_Printer-"));
    }

    [Fact]
    public void Report_DownloadsTheReport_ReadsTheQuery_PrintsTwice_AndRecordsEachPrint()
    {
        string local = ServerReport("L010101", "Field fName\nPicture picLogo\n");
        File.WriteAllText(Path.Combine(LisApp.WebRoot, "etc", "logo.jpg"), "logo");
        // The log is emptied so that the count below comes from this test only.
        LisDatabase.Sql("DELETE FROM report_print_log");
        int jobs = PrintedJobs();

        JObject option = Option("L010101", new JProperty("count", 2), new JProperty("savePrintGubn", "RESULT"),
            new JProperty("savePrintParam", "2024-0001"), new JProperty("savePrintEmpId", "E01"));
        // The fileName key is removed, so this request also shows a print without it.
        option.Remove("fileName");
        JArray request = new JArray(option);
        Assert.Equal(HttpStatusCode.OK, LisApp.Post("print", request.ToString()).StatusCode);

        // count 2 gives two prints, each logged through SP_REPORT_PRINT_EXEC. Because both rows
        // are equal, the DISTINCT aggregate is one string.
        LisApp.Until(() => Convert.ToInt32(LisDatabase.Sql("SELECT count(*) FROM report_print_log")) == 2, "two recorded prints");
        LisApp.Until(() => PrintedJobs() == jobs + 2, "two print jobs");
        Assert.Equal("RESULT 2024-0001 E01", LisDatabase.Sql("SELECT string_agg(DISTINCT gubun || ' ' || param || ' ' || emp_id, ',') FROM report_print_log"));
        Assert.Equal("Field fName\nPicture picLogo\n", File.ReadAllText(local));
        // The logo is copied from WebRoot/etc, the graph from the DEPT_ path of the query row, and
        // the sign from sign/<DOCTOR_SIGN>.jpg, all into files/images.
        Assert.Equal("logo", File.ReadAllText(Path.Combine(LisApp.Dir, "files", "images", "logo.jpg")));
        Assert.Equal("graph", File.ReadAllText(Path.Combine(LisApp.Dir, "files", "images", "graph1.jpg")));
        Assert.Equal("sign", File.ReadAllText(Path.Combine(LisApp.Dir, "files", "images", "doc1.jpg")));
    }

    /// <summary>Posts a preview and returns the page shown in its window, which it closes.</summary>
    private static string[] Preview(JObject option)
    {
        // A fresh caption lets the test find its own preview among the open frmReport windows.
        string caption = Guid.NewGuid().ToString("N");
        option["preview"] = true;
        option["caption"] = caption;
        Assert.Equal(HttpStatusCode.OK, LisApp.Post("print", new JArray(option).ToString()).StatusCode);
        LISPrintManager.frmReport window = null;
        LisApp.Until(() => (window = Application.OpenForms.OfType<LISPrintManager.frmReport>().FirstOrDefault(f => f.Text == caption)) != null, "the preview");
        Control viewer = (Control)LisApp.Field(window, "rptViewer");
        string[] page = null;
        // The lines of the viewer's first child TextBox are read through Invoke on the window's
        // thread, and read again until the page has text.
        LisApp.Until(() => (page = (string[])window.Invoke((Func<string[]>)(() => ((TextBox)viewer.Controls[0]).Lines))).Length > 0, "the page");
        window.Invoke((MethodInvoker)window.Close);
        return page;
    }

    [Fact]
    public void Preview_ReadsProceduresByGubnAndByParamNames()
    {
        ServerReport("L020202", "Field fName\n");
        JObject byGubn = new JObject { ["NAME"] = "lis_result_by_gubn", ["SELECT_GUBN"] = "G1", ["DATA"] = "홍길동" };
        // PARAM_NAMES lists the DATA keys, name before prefix, in the order of the function's
        // parameters, even though DATA holds them the other way round. The call becomes
        // lis_result_by_params('김철수', 'P:').
        JObject byParams = new JObject { ["NAME"] = "lis_result_by_params", ["PARAM_NAMES"] = "name||prefix|", ["DATA"] = new JObject { ["prefix"] = "P:", ["name"] = "김철수" } };

        // The query is empty, so the rows come only from procedures. With both procedures given,
        // the page shows the first one's row (G1 for 홍길동) and nothing of 김철수.
        string[] page = Preview(Option("L020202", new JProperty("query", new JArray("")), new JProperty("procedure", new JArray(byGubn, byParams))));

        Assert.Equal("Report: L020202.rpt", page[0]);
        Assert.Contains("홍길동 | G1:WBC 7.2", page);
        Assert.DoesNotContain(page, line => line.Contains("김철수"));

        page = Preview(Option("L020202", new JProperty("query", new JArray("")), new JProperty("procedure", new JArray(byParams))));
        Assert.Contains("김철수 | P:WBC 5.1", page);
    }

    [Fact]
    public void Preview_MovesAndSuppressesObjects_AndSetsImageParameters()
    {
        ServerReport("L030303", "Field fMoved\nText tHidden\nPicture picGraph\nPicture picBar\nPicture picDoctorSign\n"
            + "Parameter strDoctorSign\nParameter strFileName1\nParameter strFileName2\n");
        // The REPORT_GRAPH_T_, _L_ and _W_ columns followed by an object name set that object's
        // top, left and width. A zero T or W suppresses the object. DOCTOR_SIGN and FILE_NAMEn
        // name image files.
        string query = "SELECT 'doc1' AS \"DOCTOR_SIGN\", 120 AS \"REPORT_GRAPH_T_fMoved\", 40 AS \"REPORT_GRAPH_L_fMoved\", "
            + "0 AS \"REPORT_GRAPH_T_tHidden\", 300 AS \"REPORT_GRAPH_W_picGraph\", 25 AS \"REPORT_GRAPH_L_picGraph\", 0 AS \"REPORT_GRAPH_W_picBar\", "
            + "500 AS \"REPORT_GRAPH_H\", 'doc1' AS \"FILE_NAME1\", 'none' AS \"FILE_NAME2\", 'nowhere' AS \"FILE_NAME3\"";

        string[] page = Preview(Option("L030303", new JProperty("query", new JArray(query))));

        string images = LisApp.Dir + "\\files\\images\\";
        Assert.Contains("Field fMoved left=40 top=120 width=0 height=0", page);
        Assert.Contains("Text tHidden left=0 top=0 width=0 height=0 suppressed", page);
        Assert.Contains("Picture picGraph left=25 top=0 width=300 height=0", page);
        Assert.Contains("Picture picBar left=0 top=0 width=0 height=0 suppressed", page);
        // doc1 exists in files/images, so it gives a full path. 'none' is not found, so
        // strFileName2 falls back to blank.jpg. FILE_NAME3 has no matching parameter in the
        // report.
        Assert.Contains("Parameter strDoctorSign = " + images + "doc1.jpg", page);
        Assert.Contains("Parameter strFileName1 = " + images + "doc1.jpg", page);
        Assert.Contains("Parameter strFileName2 = " + images + "blank.jpg", page);
    }

    [Fact]
    public void EmptyOrOutsideReportIds_AreRefused_AndTheRestStillPrints()
    {
        ServerReport("L040404", "Field fName\n");
        int jobs = PrintedJobs();
        JArray request = new JArray(Option(" "), Option("../../outside"), Option("L040404"));

        // The post is not awaited, because each refused ID shows a message box that blocks until
        // it is closed. The reply comes only after both boxes are closed.
        var post = LisApp.Http.PostAsync(LisApp.Service + "print", new System.Net.Http.StringContent(request.ToString()));
        // A blank ID is refused as empty, and its print number counts from 1. An ID that climbs
        // out of the rpt folder is refused as a bad path. The third report still prints one job.
        Assert.Contains("(REPORT_ID_EMPTY)\n출력순번: 1", LisApp.CloseMessageBox());
        Assert.Contains("리포트 처리 오류 (RPT 파일 경로)\n보고서 ID: ../../outside", LisApp.CloseMessageBox());
        Assert.Equal(HttpStatusCode.OK, post.Result.StatusCode);

        LisApp.Until(() => PrintedJobs() == jobs + 1, "the third report");
    }

    [Fact]
    public void LocalReport_OlderThanTheServersIsDownloadedAgain_NewerIsKept()
    {
        // A local copy older than the server's is replaced by the download. One dated a day ahead
        // is used as it is.
        string local = ServerReport("L050505", "Field fServer\n");
        File.WriteAllText(local, "Field fOld\n");
        File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddDays(-1));

        Assert.Contains("Field fServer left=0 top=0 width=0 height=0", Preview(Option("L050505")));
        Assert.Equal("Field fServer\n", File.ReadAllText(local));

        File.WriteAllText(local, "Field fLocal\n");
        File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddDays(1));
        Assert.Contains("Field fLocal left=0 top=0 width=0 height=0", Preview(Option("L050505")));
    }

    [Fact]
    public void InitFile_DownloadsNewAndNewerImages_AndKeepsNamesInsideItsFolder()
    {
        string server = Path.Combine(LisApp.WebRoot, "etc", "stamp.jpg");
        string local = Path.Combine(LisApp.Dir, "files", "images", "stamp.jpg");
        File.WriteAllText(server, "v1");
        File.Delete(local);
        // clsCommon is created by reflection, and its public fReportInitFile is run three times. A
        // missing local file is downloaded, an older one is replaced, and a newer one keeps v2.
        object common = Activator.CreateInstance(typeof(LISPrintManager.frmMain).Assembly.GetType("LISPrintManager.clsCommon"));
        Action initFile = () => common.GetType().GetMethod("fReportInitFile").Invoke(common, null);

        initFile();
        Assert.Equal("v1", File.ReadAllText(local));

        File.WriteAllText(server, "v2");
        File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddDays(-1));
        initFile();
        Assert.Equal("v2", File.ReadAllText(local));

        File.WriteAllText(server, "v3");
        File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddDays(1));
        initFile();
        Assert.Equal("v2", File.ReadAllText(local));

        // IsPathInFolder is true only for a path strictly inside the folder. A .. step out of it,
        // a sibling whose name starts the same (images2), and the folder itself all give false.
        var inFolder = common.GetType().GetMethod("IsPathInFolder", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        Assert.True((bool)inFolder.Invoke(null, new object[] { "/srv/images/", "/srv/images/a.jpg" }));
        Assert.False((bool)inFolder.Invoke(null, new object[] { "/srv/images/", "/srv/images/../a.jpg" }));
        Assert.False((bool)inFolder.Invoke(null, new object[] { "/srv/images/", "/srv/images2/a.jpg" }));
        Assert.False((bool)inFolder.Invoke(null, new object[] { "/srv/images/", "/srv/images/" }));
    }

    [Fact]
    public void PdfPrinter_ExportsTheReportToFileDown_AndRefusesNamesLeavingIt()
    {
        ServerReport("L060606", "Field fName\n");
        string name = Guid.NewGuid().ToString("N");
        int jobs = PrintedJobs();

        // With this printer name the report is exported to c:/File_Down/<fileName>.pdf.
        LisApp.Post("print", new JArray(Option("L060606", new JProperty("printerName", "Microsoft Print to PDF"), new JProperty("fileName", name))).ToString());

        string pdf = "c:/File_Down/" + name + ".pdf";
        LisApp.Until(() => File.Exists(pdf) && new FileInfo(pdf).Length > 0, "the PDF");
        // The file may still be being written, so the wait repeats until it is non-empty and
        // PdfReader opens it with one page. An IOException counts as not ready.
        LisApp.Until(() => { try { return new iTextSharp.text.pdf.PdfReader(pdf).NumberOfPages == 1; } catch (IOException) { return false; } }, "a whole PDF");
        Assert.Contains("홍길동 | WBC 7.2", LisApp.Run("pdftotext", "\"" + pdf + "\" -"));

        // A fileName that leaves File_Down is refused. A message box appears, the log holds the
        // name, no file is written one folder up, and no print job is added.
        LisApp.Post("print", new JArray(Option("L060606", new JProperty("printerName", "PDF"), new JProperty("fileName", "../" + name))).ToString());
        Assert.Contains("리포트 처리 오류 (결과지 출력)", LisApp.CloseMessageBox());
        Assert.Contains("잘못된 파일명: ../" + name, LisApp.LogText());
        Assert.False(File.Exists("c:/" + name + ".pdf"));
        Assert.Equal(jobs, PrintedJobs());
    }
}
