/*
 * Runs a tray-resident window that listens for HTTP requests on a fixed localhost port and turns
 * them into print jobs. The constructor builds the tray icon and menu, then calls listenerInit,
 * whose loop runs on a thread-pool task and handles one request at a time. Each request's Origin
 * header is first checked against the LIS servers. Paths containing printlist or amhlog return
 * JSON, and barcode paths go to barcodePrint. Any other path is read as a JSON array of report
 * jobs; each job's template is downloaded into files\rpt when it is missing or older than the
 * server copy, then printed. UI work from the listener goes through Invoke, and pmsStatus is the
 * one place the status label changes.
 */
using System;
using System.Collections;
using System.IO;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using Newtonsoft.Json;
using LISPrintManager.Properties;

namespace LISPrintManager
{
    public class frmMain : Form
    {
        /// <summary>
        /// Created once on the listener task. The receive loop runs while this is non-null, and a
        /// stopped or disposed listener ends the loop through the exception handlers.
        /// </summary>
        private HttpListener httpListener;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;

        /// <summary>
        /// Base URL for report templates, to which a report ID and .rpt are appended; ID A1 becomes
        /// ReportServer + /lis/report/images/rpt/A1.rpt.
        /// </summary>
        private string reportUrl = CommonInfo.ReportServer + "/lis/report/images/rpt/";
        private string port = "19768";
        /// <summary>
        /// Prepended to the window and tray title; being empty, the title starts with LIS Print
        /// Manager.
        /// </summary>
        private string devCheck = "";

        /// <summary>
        /// Highest download percentage seen so far. DownloadProgressChanged only moves the bar past
        /// this value, and it is reset to zero before and after each report download.
        /// </summary>
        private int downloadPer = 0;

        /// <summary>
        /// Printer helper used by barcodePrint; report printing in printToLocal creates its own
        /// instance instead.
        /// </summary>
        private clsCommon _common;

        private IContainer components = null;
        private GroupBox groupBox1;
        private Label labMsg;
        private Label label1;
        private ProgressBar progressBar1;
        private Label label2;
        private Button btnInit;
        private Label label3;
        private Label label4;
        private NumericUpDown nudDarkness;
        private NumericUpDown nudSpeed;
        private Button btnSave;

        #region 초기화
        /// <summary>
        /// Order matters here: controls exist before the tray icon is set up, and the listener
        /// starts last so its first Invoke has a window handle to post to.
        /// </summary>
        public frmMain(string opt = "")
        {
            _common = new clsCommon();
            InitializeComponent();

            // Both folders are created on first run, so the report download below always has a
            // folder to write into.
            String rptRealPath = Application.StartupPath + "\\files\\rpt\\";
            string imgRealPath = Application.StartupPath + "\\files\\images\\";

            if (!Directory.Exists(rptRealPath))
            {
                Directory.CreateDirectory(rptRealPath);
            }

            if (!Directory.Exists(imgRealPath))
            {
                Directory.CreateDirectory(imgRealPath);
            }

            string title = $"{devCheck}LIS Print Manager";

            // Reads the file version of the exe in the startup folder; if that fails, the title
            // simply has no version suffix.
            try
            {
                var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Application.StartupPath + "\\" + "LISPrintManager.exe");
                title += $" - {fileInfo.FileVersion}";
            }catch { }
            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = Resources.sdLogo;
            notifyIcon.Text = title;
            this.Text = title;

            //NotifyIcon에 표시될 아이콘을 지정해준다.
            //트레이 아이콘 메뉴
            contextMenuStrip = new ContextMenuStrip();
            var openMenuItem = new ToolStripMenuItem("열기");
            openMenuItem.Click += openMenuItem_Click;
            //열기
            contextMenuStrip.Items.Add(openMenuItem);
            //업데이트 체크
            var updateMenuItem = new ToolStripMenuItem("업데이트");
            updateMenuItem.Click += UpdateMenuItem_Click;
            contextMenuStrip.Items.Add(updateMenuItem);
            //나누기
            var sp = new ToolStripSeparator();
            contextMenuStrip.Items.Add(sp);
            //종료
            var exitMenuItem = new ToolStripMenuItem("종료");
            exitMenuItem.Click += ExitMenuItem_Click;
            contextMenuStrip.Items.Add(exitMenuItem);
            //NotifyIcon에 트레이 아이콘 메뉴에 띄워질 Menu를 지정해준다.
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            //NotifyIcon을 더블클릭했을시 생성되는 이벤트 핸들러 추가
            notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
            //NotifyIcon에 developer가 지정해준 툴팁이 띄워지지 않는오류가 생겨서 Visible을 true로 지정해주어 해결.
            notifyIcon.Visible = true;

            // The listener reports its state through Invoke, which needs the window handle.
            CreateHandle();
            // Returns at once, because the receive loop runs on a background task started through
            // TaskListener.
            listenerInit();
        }
        #endregion

        #region 리스너 및 출력기능
        /// <summary>
        /// 강제 업데이트
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateMenuItem_Click(object sender, EventArgs e)
        {
            // An empty or null result is treated as already up to date; otherwise the value is
            // passed to the updater as its command-line argument.
            var updateFile = CommonInfo.GetUpdateFiles();
            if (string.IsNullOrEmpty(updateFile))
            {
                MessageBox.Show("이미 최신 파일로 업데이트 되어 있습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            if (MessageBox.Show("업데이트를 실행하시겠습니까?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Logger.WriteLog("INFO", $"업데이트 프로그램 실행(강제): {updateFile}", "", false);
                System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, "LISPrintManagerUpdate.exe"), updateFile);
                Logger.WriteLog("INFO", $"메인 프로그램 종료: {updateFile}", "", false);
                // DoEvents lets pending messages run before Application.Exit closes the forms,
                // while the updater process keeps running on its own.
                Application.DoEvents();
                Application.Exit();
            }
        }
        /// <summary>
        /// 보고서 다운로드 또는 출력 실패 시 원인을 사용자에게 표시한다.
        /// </summary>
        private void ShowReportError(string reportID, string phase, string requestUrl, Exception error)
        {
            // For an HTTP error reply, the type shown becomes the status, so a 404 reads HTTP 404
            // NotFound; other exceptions show their class name, such as IOException.
            string errorMessage = error.Message;
            string errorType = error.GetType().Name;
            if (error is WebException webError && webError.Response is HttpWebResponse httpResponse)
            {
                errorType = $"HTTP {(int)httpResponse.StatusCode} {httpResponse.StatusCode}";
            }

            string message = $"리포트 처리 오류 ({phase})\n보고서 ID: {reportID}\n오류: {errorType}\n{errorMessage}";
            // The log gets the URL and the full exception text, while the dialog shows only the
            // phase, ID, type and message.
            Logger.WriteLog("ERROR", $"리포트 처리 실패: 단계={phase}, reportID='{reportID}', URL={requestUrl}, 오류={errorType}, 상세={error}", "", false);
            // Called from the listener task. Invoke blocks until the user closes the modal dialog,
            // so no further request is taken until then.
            this.Invoke((MethodInvoker)(() =>
            {
                if (this.IsDisposed) return;
                // The status is reset before the dialog opens, so the label no longer reads
                // download or printing while the error is shown.
                pmsStatus("init");
                MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }));
        }
        /// <summary>
        /// 보고서 ID 누락은 출력순번이 포함된 명시적인 오류로 표시한다.
        /// </summary>
        private void ShowReportIdError(int sequence)
        {
            // sequence is zero-based, so the first job in the array is reported as 출력순번 1.
            string message = $"보고서 ID가 지정되지 않았습니다. (REPORT_ID_EMPTY)\n출력순번: {sequence + 1}\nLIS의 보고서 설정을 확인하세요.";
            Logger.WriteLog("ERROR", $"리포트 처리 실패: REPORT_ID_EMPTY, 출력순번={sequence + 1}", "", false);
            this.Invoke((MethodInvoker)(() =>
            {
                if (this.IsDisposed) return;
                pmsStatus("init");
                MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }));
        }
        /// <summary>
        /// notifyIcon을 더블클릭했을 시 핸들 처리.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Toggles the window: a hidden or minimized window is shown and restored, and a
            // visible one is hidden and set to minimized.
            if (!this.Visible || this.WindowState == FormWindowState.Minimized)
            {
                this.Show(); //프로그램을 다시 나타나게 한다.
                this.WindowState = FormWindowState.Normal;
            }
            else
            {
                this.Hide(); //프로그램 화면을 숨긴다.
                this.WindowState = FormWindowState.Minimized;
            }
        }
        /// <summary>
        /// 종료
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("종료하시겠습니까?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Application.Exit closes the form with a reason other than UserClosing, so
                // frmMain_FormClosing does not cancel it.
                Application.Exit();
            }
        }
        /// <summary>
        /// 열기
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void openMenuItem_Click(object sender, EventArgs e)
        {
            // Only shows the window; unlike the double-click handler, it does not change a
            // minimized state.
            this.Show();
        }
        /// <summary>
        /// 레포트 출력 메세지 수신처리
        /// </summary>
        private void listenerInit()
        {
            // Task를 따로 분리해서 사용하면 UI Block되

            // 폼이 초기화되고나서 Start하면 해결된다
            TaskListener.Start(async () =>
            {
                // httpListener is null only on the first run. A later call finds it set and
                // reports the error status instead of starting a second listener.
                if (httpListener == null)
                {
                    httpListener = new HttpListener();
                    httpListener.Prefixes.Add(string.Format("http://localhost:{0}/", this.port));

                    if (!httpListener.IsListening)
                    {
                        // If the prefix cannot be registered, Start throws outside the inner try;
                        // TaskListener logs the exception and the listener ends.
                        httpListener.Start();
                        Console.WriteLine("Server is started");
                        this.Invoke((MethodInvoker)(() =>
                        {
                            if (this.IsDisposed) return;
                            pmsStatus("listening");
                        }));

                        // Requests are served one at a time. GetContext blocks this task until the
                        // next request arrives, and all downloads and printing for a request
                        // finish before it is called again.
                        while (httpListener != null)
                        {
                            try
                            {
                                var context = httpListener.GetContext();
                                var response = context.Response;
                                var request = context.Request;

                                // The whole body is read as text, even for GET. An empty body
                                // gives an empty string, which DeserializeObject later turns into
                                // null.
                                var reader = new StreamReader(context.Request.InputStream);
                                var json = reader.ReadToEnd();

                                var nvc = request.QueryString;
                                var source = context.Request.RawUrl;
                                var method = context.Request.HttpMethod;
                                // Default reply for preflights, for report paths and for barcode
                                // requests that are not answered with an error.
                                var strResult = "req success";
                                // 브라우저 요청은 LIS 서버 페이지에서 온 것만 처리 (Origin 없는 요청은 로컬 프로그램)
                                var origin = request.Headers["Origin"];
                                // A missing Origin means a non-browser client and is accepted. A
                                // browser Origin must exactly match the scheme, host and port of
                                // ApiServer or ReportServer.
                                bool originAllowed = string.IsNullOrEmpty(origin) || IsLisOrigin(origin);

                                // The exact origin is echoed back because browsers reject a
                                // wildcard origin when Access-Control-Allow-Credentials is true.
                                if (originAllowed && !string.IsNullOrEmpty(origin)) response.Headers.Set("Access-Control-Allow-Origin", origin);
                                response.Headers.Set("Access-Control-Allow-Methods", "GET,POST");
                                response.Headers.Set("Access-Control-Allow-Headers", "*");
                                response.Headers.Set("Access-Control-Allow-Credentials", "true");

                                // A disallowed origin gets 403 with no body and no further
                                // handling, though the method and credential headers set above are
                                // still sent.
                                if (!originAllowed)
                                {
                                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                                    response.Close();
                                    continue;
                                }

                                // Browser preflights are answered with the default text and status
                                // 200 so the real request can follow; nothing is printed for them.
                                if (method == "OPTIONS")
                                {
                                    var preflightBuf = Encoding.UTF8.GetBytes(strResult);
                                    response.ContentLength64 = preflightBuf.Length;
                                    response.OutputStream.Write(preflightBuf, 0, preflightBuf.Length);
                                    response.Close(); // block까지 pass
                                    continue;
                                }

                                // Routing matches substrings of the lower-cased raw URL, including
                                // its query, so printlist anywhere in the URL selects this branch.
                                // A URL holding barcode as well also runs the barcode steps.
                                if (source.ToLower().IndexOf("printlist") >= 0)
                                {
                                    strResult = printList();
                                }
                                else if (source.ToLower().IndexOf("amhlog") >= 0)
                                {
                                    strResult = amhLogFileCreate(json);
                                    Logger.WriteLog("INFO", $"AMH LOG 파일을 생성", "", false);
                                }

                                //바코드 출력 
                                bool barcode51Handled = false;
                                // Type 51 is printed here, before the reply, so a failure can be
                                // returned as HTTP 500; every other barcode type is printed after
                                // the reply has been sent.
                                if (source.ToLower().IndexOf("barcode") >= 0)
                                {
                                    try
                                    {
                                        dynamic checkData = JsonConvert.DeserializeObject(json);
                                        // btype must be the string 51. A null body or any other
                                        // type falls through to the barcodePrint call after the
                                        // reply.
                                        bool isBarcode51 = checkData != null && (string)checkData.btype == "51";
                                        if (isBarcode51)
                                        {
                                            barcode51Handled = true;
                                            bool printed = false;
                                            // barcodePrint reads the spin-box controls, so it must
                                            // run on the UI thread. Invoke waits for it to finish,
                                            // so printed is settled before it is checked below.
                                            this.Invoke((MethodInvoker)(() =>
                                            {
                                                if (this.IsDisposed) return;
                                                printed = barcodePrint(json);
                                            }));
                                            // printed also stays false when the form was disposed
                                            // and the print was skipped.
                                            if (!printed)
                                            {
                                                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                                                strResult = "BIXOLON 바코드 출력에 실패했습니다. LISPrintManager 로그와 프린터 연결을 확인해주세요.";
                                            }
                                            else
                                            {
                                                strResult = "BIXOLON 바코드 출력 명령 완료";
                                                Logger.WriteLog("INFO", $"C010201 BIXOLON 바코드 출력 명령 완료", "", false);
                                            }
                                        }
                                    }
                                    catch (Exception bixolonEx)
                                    {
                                        // Set on a parse or print exception, so the later barcode
                                        // step does not print the same request again.
                                        barcode51Handled = true;
                                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                                        strResult = "BIXOLON 바코드 출력 요청 오류: " + bixolonEx.Message;
                                        Logger.WriteLog("ERROR", $"C010201 바코드 출력 요청 오류: {bixolonEx}", "", false);
                                    }
                                }

                                // The reply is sent and closed here, before any report or non-51
                                // barcode printing, so the caller sees success even if that later
                                // printing fails.
                                var buf = Encoding.UTF8.GetBytes(strResult);
                                response.ContentLength64 = buf.Length;
                                response.OutputStream.Write(buf, 0, buf.Length);
                                response.Close(); // block까지 pass

                                context = null;
                                // Any path without printlist, barcode or amhlog, including the
                                // root path, is treated as a report print request.
                                if (source.ToLower().IndexOf("printlist") < 0 && source.ToLower().IndexOf("barcode") < 0 && source.ToLower().IndexOf("amhlog") < 0)
                                {
                                    this.Invoke((MethodInvoker)(() =>
                                    {
                                        if (this.IsDisposed) return;
                                        mainShow();
                                        pmsStatus("print");
                                    }));
                                    
                                    // The body must be a JSON array of job objects, each carrying
                                    // reportID; each whole object is re-serialized and handed to
                                    // printToLocal.
                                    dynamic printOption = JsonConvert.DeserializeObject(json);

                                    Console.WriteLine(printOption.Count);
                                    // Jobs run in order. A missing ID, a bad path or a download
                                    // error skips only that job, and the loop continues with the
                                    // next one.
                                    for (var i = 0; i < printOption.Count; i++)
                                    {
                                        Logger.WriteLog("INFO", $"리포트 출력: {i}", "", false);
                                        string printOptionOne = JsonConvert.SerializeObject(printOption[i]);
                                        string reportID = (string)printOption[i].reportID;
                                        bool rptDown = false;
                                        Logger.WriteLog("INFO", $"리포트 요청: 순번={i + 1}, reportID='{reportID}'", "", false);
                                        if (string.IsNullOrWhiteSpace(reportID))
                                        {
                                            ShowReportIdError(i);
                                            continue;
                                        }
                                        //파일 존재여부확인
                                        string rptFolder = Application.StartupPath + "\\files\\rpt\\";
                                        // reportID becomes part of a local path, so an ID such as
                                        // ..\x is rejected by IsInsideFolder below before any file
                                        // or URL is used.
                                        string file = rptFolder + reportID + ".rpt";

                                        //서버에 있는 리포트 정보 비교하여 다운로드..
                                        String requestUrl = reportUrl + reportID + ".rpt";
                                        if (!IsInsideFolder(rptFolder, file))
                                        {
                                            ShowReportError(reportID, "RPT 파일 경로", requestUrl, new ArgumentException("보고서 ID가 올바르지 않습니다."));
                                            continue;
                                        }
                                        var fileinfo = new FileInfo(file);
                                        // An existing local copy is checked by downloading the
                                        // server file in full and reading its Last-Modified and
                                        // Content-Length headers; the downloaded bytes themselves
                                        // are discarded.
                                        if (fileinfo.Exists)
                                        {
                                            try
                                            {
                                                using (WebClient client2 = new WebClient())
                                                {
                                                    client2.DownloadData(new Uri(requestUrl));
                                                    //비교
                                                    DateTime responseFileDate = DateTime.Parse(client2.ResponseHeaders["Last-Modified"]);
                                                    long responseFileSize = long.Parse(client2.ResponseHeaders["Content-Length"]);

                                                    // Local write time minus server time, where a
                                                    // negative value means the server copy is newer.
                                                    // Local 10:00:00 against server 10:00:05 gives
                                                    // Seconds -5, so the file is downloaded again.
                                                    TimeSpan dateDiff = fileinfo.LastWriteTimeUtc.ToLocalTime() - responseFileDate;

                                                    //서버보다 수정된 일시가 작으면.
                                                    if (dateDiff.Days < 0 || dateDiff.Hours < 0 || dateDiff.Minutes < 0 || dateDiff.Seconds < 0)
                                                    {
                                                        rptDown = true;
                                                    }

                                                    Logger.WriteLog("INFO", $"리포트 비교: reportID='{reportID}', 서버수정={responseFileDate:O}, 서버크기={responseFileSize}, 재다운로드={rptDown}", "", false);
                                                }
                                            } catch (Exception downloadError)
                                            {
                                                // A failed check skips this job rather than printing
                                                // with a template that may be out of date.
                                                ShowReportError(reportID, "서버 파일 확인", requestUrl, downloadError);
                                                continue;
                                            }

                                        }
                                        //파일이 없거나 서버 파일이 더 최신일 경우 다시 다운로드...
                                        if (!fileinfo.Exists || rptDown)
                                        {
                                            // Reached when there is no local file or the server
                                            // copy is newer; the download writes to the same path
                                            // as the local file.
                                            Logger.WriteLog("INFO", $"리포트 다운로드 시작: reportID='{reportID}', URL={requestUrl}, 로컬존재={fileinfo.Exists}", "", false);
                                            this.Invoke((MethodInvoker)(() =>
                                            {
                                                if (this.IsDisposed) return;
                                                pmsStatus("download");
                                            }));
                                            //다운로드 바 초기화
                                            try
                                            {
                                                // Reset so the progress handler accepts percentages
                                                // from zero for this download.
                                                downloadPer = 0;
                                                using (WebClient client = new WebClient())
                                                {
                                                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChanged);
                                                    // The await frees this task during the download.
                                                    // Progress events go to DownloadProgressChanged,
                                                    // which updates the bar through SetProgBar.
                                                    await client.DownloadFileTaskAsync(new System.Uri(requestUrl), file);
                                                }
                                            }
                                            catch (Exception downloadError)
                                            {
                                                ShowReportError(reportID, "RPT 파일 다운로드", requestUrl, downloadError);
                                                continue;
                                            }//Progress 초기화

                                            this.Invoke((MethodInvoker)(() =>
                                            {
                                                if (this.IsDisposed) return;
                                                downloadPer = 0;
                                                pmsStatus("complete");
                                                Logger.WriteLog("INFO", $"리포트 파일 다운로드 완료: reportID='{reportID}', URL={requestUrl}", "", false);
                                            }));
                                        }
                                        //출력
                                        try
                                        {
                                            // Printing runs on the UI thread. If printToLocal
                                            // throws, the finally still resets the status and
                                            // hides the window, and Invoke then rethrows the
                                            // exception into the catch below.
                                            this.Invoke((MethodInvoker)(() =>
                                            {
                                                if (this.IsDisposed) return;
                                                pmsStatus("print");
                                                try
                                                {
                                                    printToLocal(printOptionOne);
                                                }
                                                finally
                                                {
                                                    pmsStatus("listening");
                                                    //폼 숨김
                                                    mainHide();
                                                }
                                            }));
                                        }
                                        catch (Exception printError)
                                        {
                                            // A print failure is reported, and the loop goes on to
                                            // the next job.
                                            ShowReportError(reportID, "결과지 출력", requestUrl, printError);
                                        }
                                    }
                                }
                                // Barcode types other than 51 print here, after the reply has been
                                // sent. Their failures are only shown and logged inside
                                // barcodePrint, never returned to the caller.
                                if (source.ToLower().IndexOf("barcode") >= 0 && !barcode51Handled)
                                {
                                    //출력
                                    this.Invoke((MethodInvoker)(() =>
                                    {
                                        if (this.IsDisposed) return;
                                        barcodePrint(json);
                                        Logger.WriteLog("INFO", $"바코드 데이타 전송완료", "", false);
                                    }));
                                }
                            }
                            catch (HttpListenerException httpEx)
                            {
                                // Once the listener has stopped, GetContext throws and the loop
                                // exits instead of logging. Other listener errors are logged, and
                                // the loop waits for the next request.
                                if (httpListener == null || !httpListener.IsListening)
                                {
                                    break;
                                }
                                Logger.WriteLog("ERROR", $"HTTP 요청 수신 오류: {httpEx}", "", false);
                            }
                            catch (ObjectDisposedException)
                            {
                                // A dispose while still listening is rethrown, which leaves the
                                // loop; TaskListener then logs it as the listener's end.
                                if (httpListener == null || !httpListener.IsListening)
                                {
                                    break;
                                }
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other failure, such as an unreadable report request body, is
                                // logged and the loop keeps serving.
                                Logger.WriteLog("ERROR", $"HTTP 요청 처리 오류: {ex}", "", false);
                            }
                        }
                    }
                    else
                    {
                        this.Invoke((MethodInvoker)(() =>
                        {
                            if (this.IsDisposed) return;
                            pmsStatus("stop");
                        }));
                    }
                }
                else
                {
                    // Reached when listenerInit runs again after the listener already exists.
                    this.Invoke((MethodInvoker)(() =>
                    {
                        if (this.IsDisposed) return;
                        pmsStatus("error");
                    }));
                }
            });
        }
        /// <summary>
        /// 프린터 리스트 가져오기
        /// </summary>
        /// <returns></returns>
        private string printList()
        {
            // The status stays listening unless the label text contains error or stop, as it does
            // after pmsStatus shows Listener Error or Stoped!.
            var status = "listening";
            var statusText = "연결중";
            // 리스너 스레드에서 호출되므로 상태 문구는 UI 스레드에서 읽는다
            string msg = (string)this.Invoke((Func<string>)(() => labMsg.Text));
            if (msg.ToLower().IndexOf("error") > -1 || msg.ToLower().IndexOf("stop") > -1)
            {
                status = "error";
                statusText = "에러";
            }

            // A new PrinterSettings holds the system default printer, whose name is returned under
            // the key defalutPtiner with that spelling.
            PrinterSettings ps = new PrinterSettings();

            ArrayList ary = new ArrayList(PrinterSettings.InstalledPrinters);

            var strResult = new { status = status, statusText = statusText, version = Application.ProductVersion, defalutPtiner = ps.PrinterName, printers = ary };
            return JsonConvert.SerializeObject(strResult);
        }
        /// <summary>
        /// AMH Log
        /// </summary>
        /// <param name="pData"></param>
        private string amhLogFileCreate(string pData)
        {
            // Records whether the target folder exists or was created; files are written only when
            // it is true.
            var result = false;
            dynamic data = JsonConvert.DeserializeObject(pData);

            var destinationPath = @"C:\AMH\patient_info"; // 목적지 폴더 경로
                                                          // 폴더가 이미 존재하는지 확인

            if (Directory.Exists(destinationPath))
            {
                result = true;
            }
            else
            {
                try
                {
                    // 폴더 생성
                    Directory.CreateDirectory(destinationPath);
                    result = true;
                    Console.WriteLine("폴더가 성공적으로 생성되었습니다.");
                }
                catch (Exception ex)
                {
                    Logger.WriteLog("ERROR", $"AMH 폴더 생성 중 오류 발생: {ex.Message + ex.StackTrace}", "", false);
                }
            }

            if (result)
            {
                // The try wraps the whole loop, so one failing write stops the remaining files.
                try
                {
                    string fileName = "";
                    string content = "";
                    int cnt = 0;
                    // The body is a JSON array of objects with fileName and data. Each file is
                    // written as UTF-8, replacing any existing file of that name.
                    for (int i = 0; i < data.Count; i++)
                    {
                        fileName = data[i].fileName;
                        content = data[i].data;

                        string targetPath = Path.Combine(destinationPath, fileName);
                        // A name that resolves outside the folder, such as ..\a.txt or an absolute
                        // path, is logged and skipped. Path.Combine returns an absolute second
                        // argument unchanged, so the check is made on the combined path.
                        if (!IsInsideFolder(destinationPath, targetPath))
                        {
                            Logger.WriteLog("ERROR", $"AMH 파일 이름이 올바르지 않습니다: {fileName}", "", false);
                            continue;
                        }

                        // 이미 존재하면 덮어쓰고 싶다면 false
                        using (var writer = new StreamWriter(targetPath, false, Encoding.UTF8)) // append = false
                        {
                            writer.Write(content);
                        }

                        cnt++;
                    }
                    Logger.WriteLog("INFO", $"생성된 로그파일 수: {cnt}", "", false);
                }
                catch (Exception ex)
                {
                    Logger.WriteLog("ERROR", $"AMH 파일 생성 중 오류 발생: {ex.Message + ex.StackTrace}", "", false);
                }
            }
            // The same success reply is returned on every path; folder and file errors appear only
            // in the log.
            var strResult = "{ " +
                " \"statusCode\":\"00\"," +
                " \"statusName\":\"성공\"" +
                "}";
            return strResult;
        }

        /// <summary>
        /// LIS 서버(API, 리포트 서버)의 Origin인지 확인
        /// </summary>
        private static bool IsLisOrigin(string origin)
        {
            // Each configured server URL is reduced by GetLeftPart(Authority) to its scheme, host
            // and any non-default port, then compared with the Origin regardless of case. A server
            // value that does not parse as an absolute URI never matches.
            return new[] { CommonInfo.ApiServer, CommonInfo.ReportServer }.Any(server =>
                Uri.TryCreate(server, UriKind.Absolute, out Uri uri) && string.Equals(uri.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // The root ends in exactly one separator, so base C:\a\rpt does not accept
            // C:\a\rpt2\x. A path such as files\rpt\..\x.rpt resolves outside the base and returns
            // false, and the base folder itself is not counted as inside.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 바코드출력
        /// </summary>
        /// <param name="pData"></param>
        private bool barcodePrint(string pData)
        {
            // Darkness (1–30) and speed (1–25) come from the spin boxes, so this method must run
            // on the UI thread, and its callers use Invoke.
            int darkness = Convert.ToInt32(nudDarkness.Value.ToString());
            int speed = Convert.ToInt32(nudSpeed.Value.ToString());
            dynamic data = JsonConvert.DeserializeObject(pData);
            try
            {
                // Only the 21/22 branch and the final fallback receive darkness and speed; the
                // other branches get the raw JSON alone. Any other btype, including a missing one,
                // falls to fbarcodePrint. An empty body leaves data null, so reading btype throws
                // and the method returns false.
                if (data.btype == "21" || data.btype == "22")
                {
                    _common.fbarcodePrint2X(pData, darkness, speed);
                }
                else if (data.btype == "51" || data.btype == "52" || data.btype == "53")
                {
                    _common.flabelPrint(pData);

                }
                else if (data.btype == "61")//ZEBRA
                {
                    _common.fbarcodePrintZebra(pData);
                }
                else if (data.btype == "62")
                {
                    _common.fbarcodePrintBF(pData);
                }
                else
                {
                    _common.fbarcodePrint(pData, darkness, speed);
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "LISPrintManager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Logger.WriteLog("ERROR", $"바코드 출력시 오류 발생: {ex.Message + ex.StackTrace}", "", false);
                return false;
            }

            // true only means that no exception reached this method.
            return true;
        }
        #endregion

        #region 폼정보
        /// <summary>
        /// 폼 상태 갱신
        /// </summary>
        /// <param name="state"></param>
        public void pmsStatus(string state)
        {
            // Unknown states, including listening and init, fall to the final branch and show
            // Listening... in green.
            if (state == "error")
            {
                labMsg.Text = "Listener Error";
                labMsg.ForeColor = Color.Red;
            }
            else if (state == "stop")
            {
                labMsg.Text = "Stoped!";
                labMsg.ForeColor = Color.Red;
            }
            else if (state == "print")
            {
                labMsg.Text = "Printing...";
                labMsg.ForeColor = Color.Blue;
            }
            else if (state == "download")
            {
                labMsg.Text = "신규리포트 다운로드중...";
                labMsg.ForeColor = Color.Blue;
            }
            else if (state == "complete")
            {
                labMsg.Text = "다운로드 완료";
                labMsg.ForeColor = Color.Blue;
            }
            else
            {
                labMsg.Text = "Listening...";
                labMsg.ForeColor = Color.Green;
            }

            // The files folder path label is rewritten on every status change.
            string imgRealPath = Application.StartupPath + "\\files\\";
            label2.Text = imgRealPath;
        }
        /// <summary>
        /// 메인폼 보이기
        /// </summary>
        private void mainShow()
        {
            this.Show();
        }
        /// <summary>
        /// 메인 폼 숨기기
        /// </summary>
        private void mainHide()
        {
            this.Hide();
        }
        #endregion.
        #region 리포트 출력
        public void printToLocal(string printOptionOne)
        {
            Console.WriteLine("리포트 출력");
            // A new clsCommon is created for each job, and fReportInitFile is called before
            // fReportPrint.
            clsCommon cc = new clsCommon();
            cc.fReportInitFile();
            cc.fReportPrint(printOptionOne);
        }
        #endregion

        #region Progress bar 동작 핸들러 구현
        public delegate void SetProgCallBack(int vv);
        private void SetProgBar(Int32 vv)
        {
            // Progress events can arrive off the UI thread; in that case the method re-invokes
            // itself on the UI thread and sets the value there.
            if (progressBar1.InvokeRequired)
            {
                SetProgCallBack cb = new SetProgCallBack(SetProgBar);
                this.Invoke(cb, new object[] { vv });
            }
            else
            {
                progressBar1.Value = vv;
            }
        }

        private void DownloadProgressChanged(Object sender, DownloadProgressChangedEventArgs e)
        {
            // Only increases are applied, so repeated or lower percentages from the same download
            // are ignored, and the log gets one line per new percentage.
            if (downloadPer < e.ProgressPercentage)
            {
                downloadPer = e.ProgressPercentage;
                Console.WriteLine($"다운로드 진행률: {e.ProgressPercentage}%");
                Logger.WriteLog("INFO", $"리포트 파일 다운로드 진행률: {e.ProgressPercentage}%", "", false);
                SetProgBar(e.ProgressPercentage);
            }
        }
        #endregion
        #region 메인 화면
        /// <summary>
        /// 메인폼이 열릴때 이벤트..
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void frmMain_Load(object sender, EventArgs e)
        {
            // The window stays visible for about two seconds after start and then hides to the
            // tray; the await keeps the UI responsive during the wait.
            await Task.Delay(2000);
            this.Hide();
        }
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close only hides the window, so the listener keeps running. Exits through the
            // tray menu or the updater use Application.Exit and are not cancelled.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                
            }
        }
        #endregion

        #region nudDarkness, nudSpeed
        /// <summary>
        /// 수정/저장
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // The button text doubles as the edit state. 수정 unlocks the spin boxes and becomes 저장,
            // and pressing it again locks them; this handler stores nothing else.
            if(btnSave.Text == "수정") { 
                btnSave.Text = "저장";
                nudDarkness.Enabled = true;
                nudSpeed.Enabled = true;
            }
            else
            { 
                btnSave.Text = "수정";
                nudDarkness.Enabled = false;
                nudSpeed.Enabled = false;
            }
        }
        /// <summary>
        /// 초기화
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnInit_Click(object sender, EventArgs e)
        {
            // Restores the designer defaults of 15 and 18 and returns the controls to the locked
            // state.
            nudDarkness.Value = 15;
            nudSpeed.Value = 18;
            btnSave.Text = "수정";
            nudDarkness.Enabled = false;
            nudSpeed.Enabled = false;

        }
        #endregion

        #region 관리자 기능 함수
        /// <summary>
        /// Task.Run()을 사용하여 위임을 통해 UI 차단을 해결할 수 있는 스레드 관리 클래스
        /// </summary>
        public class TaskListener
        {
            /// <summary>
            /// Runs the async action on the thread pool, so the form's thread never blocks on
            /// GetContext. Any exception that escapes, such as a failed listener Start, is written
            /// to the console and log, and the task then completes normally.
            /// </summary>
            public static Task Start(Func<Task> action)
            {
                return Task.Run(async () =>
                {
                    try
                    {
                        await action();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        Logger.WriteLog("ERROR", $"HTTP 리스너 종료: {e}", "", false);
                    }
                });
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Releases the designer component container before the base form cleanup.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 화면 구성
        /// <summary>
        /// The designer layout sets the limits barcodePrint sees: darkness 1–30 with default 15,
        /// and speed 1–25 with default 18. It also wires FormClosing and Load to the handlers
        /// above.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.groupBox1 = new GroupBox();
            this.labMsg = new Label();
            this.label1 = new Label();
            this.progressBar1 = new ProgressBar();
            this.label2 = new Label();
            this.btnInit = new Button();
            this.label3 = new Label();
            this.label4 = new Label();
            this.nudDarkness = new NumericUpDown();
            this.nudSpeed = new NumericUpDown();
            this.btnSave = new Button();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)(this.nudDarkness)).BeginInit();
            ((ISupportInitialize)(this.nudSpeed)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labMsg);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(7, 1);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(313, 51);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            // 
            // labMsg
            // 
            this.labMsg.ForeColor = Color.FromArgb(0, 192, 0);
            this.labMsg.Location = new Point(76, 21);
            this.labMsg.Name = "labMsg";
            this.labMsg.Size = new Size(231, 12);
            this.labMsg.TabIndex = 1;
            this.labMsg.Text = "정상";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(7, 21);
            this.label1.Name = "label1";
            this.label1.Size = new Size(69, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "서비스상태:";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(7, 49);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(313, 16);
            this.progressBar1.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.Location = new Point(7, 105);
            this.label2.Name = "label2";
            this.label2.Size = new Size(307, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "파일경로";
            // 
            // btnInit
            // 
            this.btnInit.BackColor = Color.LightGray;
            this.btnInit.FlatStyle = FlatStyle.Flat;
            this.btnInit.ForeColor = Color.DimGray;
            this.btnInit.Location = new Point(260, 70);
            this.btnInit.Name = "btnInit";
            this.btnInit.Size = new Size(58, 30);
            this.btnInit.TabIndex = 3;
            this.btnInit.Text = "초기화";
            this.btnInit.UseVisualStyleBackColor = false;
            this.btnInit.Click += new EventHandler(this.btnInit_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(9, 80);
            this.label3.Name = "label3";
            this.label3.Size = new Size(41, 12);
            this.label3.TabIndex = 6;
            this.label3.Text = "농도 : ";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(102, 80);
            this.label4.Name = "label4";
            this.label4.Size = new Size(41, 12);
            this.label4.TabIndex = 7;
            this.label4.Text = "속도 : ";
            // 
            // nudDarkness
            // 
            this.nudDarkness.Enabled = false;
            this.nudDarkness.Location = new Point(49, 75);
            this.nudDarkness.Maximum = new decimal(new int[] { 30, 0, 0, 0 });
            this.nudDarkness.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudDarkness.Name = "nudDarkness";
            this.nudDarkness.Size = new Size(40, 21);
            this.nudDarkness.TabIndex = 8;
            this.nudDarkness.Value = new decimal(new int[] { 15, 0, 0, 0 });
            // 
            // nudSpeed
            // 
            this.nudSpeed.Enabled = false;
            this.nudSpeed.Location = new Point(143, 75);
            this.nudSpeed.Maximum = new decimal(new int[] { 25, 0, 0, 0 });
            this.nudSpeed.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudSpeed.Name = "nudSpeed";
            this.nudSpeed.Size = new Size(40, 21);
            this.nudSpeed.TabIndex = 9;
            this.nudSpeed.Value = new decimal(new int[] { 18, 0, 0, 0 });
            // 
            // btnSave
            // 
            this.btnSave.BackColor = Color.LightGray;
            this.btnSave.FlatStyle = FlatStyle.Flat;
            this.btnSave.ForeColor = Color.DimGray;
            this.btnSave.Location = new Point(188, 70);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(66, 30);
            this.btnSave.TabIndex = 10;
            this.btnSave.Text = "수정";
            this.btnSave.UseVisualStyleBackColor = false;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new SizeF(7F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(326, 129);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.nudSpeed);
            this.Controls.Add(this.nudDarkness);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnInit);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "LISPrintManager";
            this.FormClosing += new FormClosingEventHandler(this.frmMain_FormClosing);
            this.Load += new EventHandler(this.frmMain_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize)(this.nudDarkness)).EndInit();
            ((ISupportInitialize)(this.nudSpeed)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
