/*
 * Prints or previews a report described by a JSON options string. It loads a DataSet from the
 * options' queries or procedure entries, downloads the images named by the first data row into
 * files\images, and hands the DataSet to a frmReport. In print mode the form and DataSet are
 * disposed when the method ends; in preview mode the DataSet lives until the form closes. Download
 * errors are logged and skipped, while other failures are rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using CrystalDecisions.Shared;
using LISPrintManager.Properties;
using Newtonsoft.Json;

#pragma warning disable CS0162 // 처리할 수 없는 코드가 있습니다.
namespace LISPrintManager
{
    partial class clsCommon
    {
        public void fReportPrint(string options)
        {
            // The options are read dynamically, so a missing member fails only at runtime; query
            // and procedure must be JSON arrays, since their Count is read.
            dynamic obj = JsonConvert.DeserializeObject(options);
            string reportID = obj.reportID;

            bool preview = obj.preview;

            DataSet ds = null;
            string dbName = "query";

            string[] reportArry = new string[obj.query.Count];
            object[] variant = new object[obj.procedure.Count];

            for (int i = 0; i < obj.query.Count; i++)
            {
                reportArry[i] = obj.query[i];
            }

            for (int i = 0; i < obj.procedure.Count; i ++)
            {
                variant[i] = obj.procedure[i];
            }

            Console.WriteLine(obj);
            Logger.WriteLog("INFO", string.Format("DB 실행 정보: {0}", obj));

            // query needs at least one entry because element 0 is read. Procedure mode needs a
            // blank first query and some procedure entries: {"query":[""],"procedure":["p"]} picks
            // it, while {"query":[""],"procedure":[]} still uses query mode.
            if (reportArry[0].Trim() == "" && variant.Length > 0)
            {
                dbName = "procedure";
                ds = fCreateDataSet(dbName, variant);
            }
            else
            {
                ds = fCreateDataSet(dbName, reportArry);
            }

            frmReport f = new frmReport();

            // preview를 종료할 때 DataSet 충돌 방지
            if (preview)
            {
                // In preview the method returns with the form still open, so the finally below
                // skips disposal and this handler disposes the DataSet when the window closes.
                DataSet previewData = ds;
                f.FormClosed += delegate(object sender, FormClosedEventArgs args)
                {
                    previewData.Dispose();
                };
            }

            try
            {

                // 미리보기인 경우
                if (preview)
                {
                    // An empty caption gives the title Preview; the form is shown before any data
                    // is bound.
                    f.Text = obj.caption != "" ? obj.caption : "Preview";

                    f.Size = new Size(1500, Screen.PrimaryScreen.Bounds.Height - 70);
                    f.Show();
                    f.Activate();
                }

                if (ds.Tables.Count > 0)
                {
                    // 해당 Table 데이터 추출: Table[0] 고정
                    DataTable dt = ds.Tables[0];

                    // 조회 데이터가 있는 경우에만 리포트 처리
                    if (dt.Rows.Count > 0)
                    {

                        // Only the first row of the first table drives the image downloads. With
                        // no table or no row, setReport is never called.
                        DataRow dr = dt.Rows[0];

                        // 리포트 이미지 다운로드
                        string imgStartup = Application.StartupPath + @"\files\images\";

                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            // A column qualifies when its lower-cased name contains file_name, its
                            // first-row value is non-blank, and the table has a file_path column.
                            if (dt.Columns.Contains("file_path") && dt.Columns[i].ColumnName.ToLower().IndexOf("file_name") > -1 && dr[dt.Columns[i].ColumnName] != null && dr[dt.Columns[i].ColumnName].ToString().Trim() != "")
                            {
                                try
                                {
                                    string imgName = dr[dt.Columns[i].ColumnName].ToString();
                                    // Example: file_path A\B and x.png give
                                    // <ReportServer>/lis/report/images/DEPT_A/B/x.png, saved as
                                    // files\images\x.png. The local name drops the folder, so
                                    // equal names from different folders share one file.
                                    string imgPath = dr["file_path"].ToString().Replace("\\", "/").Trim() + "/" + imgName;

                                    string url = CommonInfo.ReportServer + "/lis/report/images/DEPT_" + imgPath;
                                    string local = imgStartup + imgName;

                                    // 같은 파일명이 존재하는 경우 체크섬을 통한 최신 파일 확인
                                    bool reDownload = fdownloadCheck(url, local);
                                    // fdownloadCheck runs even when the local file is missing; the
                                    // file is downloaded when it is absent or that check returns
                                    // true.
                                    if (!File.Exists(local) || reDownload)
                                    {
                                        Console.WriteLine("리포트 이미지 다운로드 중...");
                                        Logger.WriteLog("INFO", string.Format("리포트 이미지 다운로드 중: {0}", url), "");
                                        // 파일 다운로드
                                        using (WebClient client = new WebClient())
                                        {
                                            client.DownloadFile(new Uri(url), local);
                                            Console.WriteLine("리포트 이미지 다운로드 완료...");
                                            Logger.WriteLog("INFO", string.Format("리포트 이미지 다운로드 완료: {0}", local), "");
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.Message);
                                    Logger.WriteLog("ERROR", string.Format("리포트 이미지 다운로드 중 오류: {0} ", e.Message + e.StackTrace), "");
                                }

                            }

                            // DOCTOR_SIGN 처리
                            if (dt.Columns[i].ColumnName.ToLower().IndexOf("doctor_sign") > -1 || dt.Columns[i].ColumnName.ToLower().IndexOf("labemp_sign") > -1 || dt.Columns[i].ColumnName.ToLower().IndexOf("out_doctor_id") > -1)
                            {
                                // Signature columns hold an ID that becomes a JPEG under the sign
                                // folder, e.g. D01 gives
                                // <ReportServer>/lis/report/images/sign/D01.jpg.
                                string imgName = dr[dt.Columns[i].ColumnName].ToString() + ".jpg";
                                string url = CommonInfo.ReportServer + "/lis/report/images/sign/" + imgName;
                                string local = imgStartup + imgName;

                                try
                                {
                                    // 같은 파일명이 존재하는 경우 체크섬을 통한 최신 파일 확인
                                    bool reDownload = fdownloadCheck(url, local);
                                    if (!File.Exists(local) || reDownload)
                                    {
                                        Console.WriteLine("싸인 이미지 다운로드 중...");
                                        Logger.WriteLog("INFO", string.Format("싸인 이미지 다운로드 중: {0}", url), "");

                                        // 파일 다운로드
                                        using (WebClient client = new WebClient())
                                        {

                                            client.DownloadFile(new Uri(url), local);
                                            Console.WriteLine("싸인 이미지 다운로드 완료...");
                                            Logger.WriteLog("INFO", string.Format("싸인 이미지 다운로드 완료: {0}", local), "");
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.Message);
                                    Logger.WriteLog("ERROR", string.Format("싸인 이미지 다운로드 중 오류: {0} ", e.Message + e.StackTrace), "");
                                }
                            }

                        }

                        // Because ds is passed by ref, whatever setReport leaves in it is what the
                        // finally disposes in print mode.
                        f.setReport(reportID, ref ds, preview, options);
                    }
                }
            }
            catch
            {

                // A failed preview releases the report, then disposes the form and DataSet in a
                // finally, so cleanup runs even if ReleaseReport throws.
                if (preview)
                {
                    try
                    {
                        f.ReleaseReport();
                    }
                    finally
                    {
                        f.Dispose();
                        if (ds != null)
                        {
                            ds.Dispose();
                        }
                    }
                }

                throw;
            }
            finally
            {
                // In print mode both objects are disposed here on success or failure.
                if (!preview)
                {
                    f.Dispose();
                    if (ds != null)
                    {
                        ds.Dispose();
                    }
                }

            }
        }
    }
}
#pragma warning restore CS0162 // 처리할 수 없는 코드가 있습니다.
