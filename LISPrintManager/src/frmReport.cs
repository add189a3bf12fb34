/*
 * Loads a Crystal Reports file by ID, binds a DataSet to it and fills its image-path parameters
 * from the first row of the first table. It also repositions or hides report objects from
 * REPORT_GRAPH_ columns, then shows the report in the viewer, exports it to PDF or sends it to a
 * printer. A JSON options string drives printer choice, copy count, PDF file name and an optional
 * print log written to the database after each copy. When the report is not previewed, setReport
 * releases it at once. A previewed report stays in _rptReport until the form closes. Separate
 * helpers stamp a watermark PDF under every page of another PDF, and render a PDF to JPG pages
 * stacked into one image.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using Newtonsoft.Json;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.Drawing.Imaging;
using Aspose.Pdf.Devices;
using System.IO;

namespace LISPrintManager
{
    public partial class frmReport : Form
    {
        public frmReport()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Holds the report that setReport loaded. It is cleared and disposed by ReleaseReport,
        /// either at the end of a non-preview setReport or when the form closes after a preview.
        /// </summary>
        private CrystalDecisions.CrystalReports.Engine.ReportDocument _rptReport;

        /// <summary>
        /// The options JSON may carry printerName, count, reportID, fileName, savePrintGubn,
        /// savePrintParam and savePrintEmpId. ds.Tables[0] must have at least one row, because
        /// every row value is read from Rows[0]. Any exception, including int.Parse on a
        /// non-numeric layout column, is logged and rethrown by the outer catch.
        /// </summary>
        public void setReport(string reportID, ref DataSet ds, bool preview, string options)
        {
            dynamic opt = JsonConvert.DeserializeObject(options);
            try
            {
                _rptReport = new CrystalDecisions.CrystalReports.Engine.ReportDocument();

                string printerName = opt.printerName;
                // A missing count gives one printed copy.
                int count = opt.count ?? 1;

                // An empty or whitespace printer name is replaced in the options with the system
                // default printer. The later print path reads opt.printerName, not the local
                // printerName.
                if (opt.printerName == null || printerName.Trim() == "")
                {
                    PrinterSettings ps = new PrinterSettings();
                    opt.printerName = ps.PrinterName;
                }

                string rptPath = Application.StartupPath + "\\files\\rpt\\" + reportID + ".rpt";
                // The {0} placeholder is filled with an image file name below, giving a path under
                // the application's files\images folder.
                string imagePath = Application.StartupPath + "\\files\\images\\{0}";
                _rptReport.Load(rptPath);
                _rptReport.SetDatabaseLogon(CommonInfo.DbUser, CommonInfo.DbPassword);

                // Subreport i receives ds.Tables[i + 1], so when more than one table is passed,
                // the DataSet needs at least one table per subreport after the main table.
                if (ds.Tables.Count > 1)
                {
                    for (int i = 0; i < _rptReport.Subreports.Count; i++)
                    {
                        _rptReport.Subreports[i].SetDataSource(ds.Tables[i + 1]);
                    }
                }

                _rptReport.SetDataSource(ds.Tables[0]);

                DataTable dt = ds.Tables[0];
                DataRow row = dt.Rows[0];

                CrystalDecisions.CrystalReports.Engine.PictureObject picObj = null;
                CrystalDecisions.CrystalReports.Engine.FieldObject fieldObj = null;
                CrystalDecisions.CrystalReports.Engine.TextObject textObj = null;

                //리포트 이미지 파일명 변수값으로 할당
                var reportObjs = _rptReport.ReportDefinition.ReportObjects;
                if (reportObjs != null)
                {
                    for (int i = 0; i < reportObjs.Count; i++)
                    {
                        Console.WriteLine(reportObjs[i].Name);

                        if (reportObjs[i].Name == "fResult1")
                        {
                            Console.Write("----");
                        }
                        else if (reportObjs[i].Name == "picDoctorSign")
                        {
                            string fileName = row["DOCTOR_SIGN"].ToString();
                            _rptReport.SetParameterValue("strDoctorSign", string.Format(imagePath, (fileName.IndexOf(".jpg") > -1 ? fileName : fileName + ".jpg")));
                        }
                        else if (reportObjs[i].Name == "picOutDoctorSign")
                        {
                            string fileName = row["OUT_DOCTOR_ID"].ToString();
                            _rptReport.SetParameterValue("strOutDoctorSign", string.Format(imagePath, (fileName.IndexOf(".jpg") > -1 ? fileName : fileName + ".jpg")));
                        }
                        else if (reportObjs[i].Name == "picLabEmpSign")
                        {
                            string fileName = row["LABEMP_SIGN"].ToString();
                            _rptReport.SetParameterValue("strLabEmpSign", string.Format(imagePath, (fileName.IndexOf(".jpg") > -1 ? fileName : fileName + ".jpg")));
                        }

                        // Any object whose name contains "pic" has CanGrow turned off, so the
                        // picture keeps its designed size.
                        if (reportObjs[i].Name.IndexOf("pic") > -1)
                        {
                            reportObjs[i].ObjectFormat.EnableCanGrow = false;
                        }
                    }

                    //리포트 바코드 이미지 파일명 변수값으로 할당
                    string itmNo = "";
                    string fileNm = "";
                    // The first pass uses an empty suffix and the rest use 1 to 9. The barcode
                    // columns read are BAR_LINE, then BAR_LINE1 to BAR_LINE9, each feeding the
                    // matching strBarLine parameter.
                    for (int i = 0; i < 10; i++)
                    {
                        if (i > 0)
                        {
                            itmNo = i.ToString();
                        }
                        if (dt.Columns.Contains(string.Format("BAR_LINE{0}", itmNo)))
                        {
                            fileNm = row[string.Format("BAR_LINE{0}", itmNo)].ToString();
                            _rptReport.SetParameterValue(string.Format("strBarLine{0}", itmNo), string.Format(imagePath, fileNm + ".jpg"));
                        }
                    }

                    //리포트 i-Care image 파일명 변수값으로 할당(최대 5개)
                    if (Convert.ToString(opt.reportID).IndexOf("L090408") > -1)
                    {
                        for (int i = 1; i < 3; i++)
                        {
                            for (int j = 1; j < 6; j++)
                            {
                                string colNm = "FILE_NAME" + i.ToString() + j.ToString();
                                string parNm = "strFileName" + i.ToString() + j.ToString();
                                if (dt.Columns.Contains(colNm))
                                {
                                    string file = row[colNm].ToString();
                                    if (file.Trim() != "")
                                        _rptReport.SetParameterValue(parNm, string.Format(imagePath, file.ToLower().IndexOf(".jpg") > -1 ? file : file + ".jpg"));
                                    else
                                        _rptReport.SetParameterValue(parNm, string.Format(imagePath, "blank.jpg"));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other reports use FILE_NAME1 to FILE_NAME29. A name is used only when it
                        // is non-empty and the file exists on disk.
                        for (int i = 1; i < 30; i++)
                        {
                            string colNm = "FILE_NAME" + i.ToString();
                            string parNm = "strFileName" + i.ToString();
                            if (dt.Columns.Contains(colNm))
                            {
                                string file = row[colNm].ToString();
                                string filepath = string.Format(imagePath, file.ToLower().IndexOf(".jpg") > -1 ? file : file + ".jpg");

                                if (file.Trim() != "" && new FileInfo(filepath).Exists)
                                    _rptReport.SetParameterValue(parNm, filepath);
                                else
                                {
                                    // blank.jpg is assigned only when the report actually declares
                                    // a parameter with this name.
                                    foreach (var p in _rptReport.ParameterFields)
                                    {
                                        if (((CrystalDecisions.Shared.ParameterField)p).Name == parNm)
                                        {
                                            _rptReport.SetParameterValue(parNm, string.Format(imagePath, "blank.jpg"));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //리포트 위치  및 크기 설정
                    string pos = "", objNm = "", posType = "";
                    int top = 0, left = 0, width = 0;

                    // Layout columns are named REPORT_GRAPH_<type>_<object>. For example,
                    // REPORT_GRAPH_T_fResult1 gives posType "T" and pos "fResult1". REPORT_GRAPH_H
                    // is skipped here because it is a shared base value used by the H case below.
                    foreach (System.Data.DataColumn dc in dt.Columns)
                    {
                        top = 0; left = 0; width = 0;
                        if (dc.ColumnName != "REPORT_GRAPH_H" && dc.ColumnName.IndexOf("REPORT_GRAPH_") > -1)
                        {
                            pos = dc.ColumnName.Replace("REPORT_GRAPH_", "");
                            posType = pos.Substring(0, 1);
                            pos = pos.Substring(2, pos.Length - 2);

                            // Top and left columns move a field or text object only when no width
                            // column exists for that object. Objects that do have a width column
                            // are handled as pictures below.
                            if ((posType == "T" || posType == "L") && !dt.Columns.Contains(string.Format("REPORT_GRAPH_W_{0}", pos)))
                            {
                                try
                                {
                                    // The indexer is inside a try so that a column naming an
                                    // object absent from this report skips that column.
                                    fieldObj = reportObjs[pos] as CrystalDecisions.CrystalReports.Engine.FieldObject;
                                    textObj = reportObjs[pos] as CrystalDecisions.CrystalReports.Engine.TextObject;
                                }
                                catch { continue; }

                                objNm = string.Format("REPORT_GRAPH_T_{0}", pos);
                                if (dt.Columns.Contains(objNm))
                                    top = int.Parse(row[objNm].ToString());
                                objNm = string.Format("REPORT_GRAPH_L_{0}", pos);
                                if (dt.Columns.Contains(objNm))
                                    left = int.Parse(row[objNm].ToString());

                                // If both values are zero, or neither column is present, the
                                // object is suppressed instead of moved.
                                if (left == 0 && top == 0)
                                {
                                    if (fieldObj != null)
                                        fieldObj.ObjectFormat.EnableSuppress = true;
                                    else if (textObj != null)
                                        textObj.ObjectFormat.EnableSuppress = true;
                                    continue;
                                }

                                // Only positive values are applied, so a zero keeps the designed
                                // position on that axis.
                                if (top > 0)
                                {
                                    if (fieldObj != null)
                                        fieldObj.Top = top;
                                    else
                                        textObj.Top = top;
                                }
                                if (left > 0)
                                {
                                    if (fieldObj != null)
                                        fieldObj.Left = left;
                                    else
                                        textObj.Left = left;
                                }

                                continue;
                            }

                            try
                            {
                                picObj = reportObjs[pos] as CrystalDecisions.CrystalReports.Engine.PictureObject;
                            }
                            catch { continue; }

                            // The column's own value is parsed here for every remaining type. Only
                            // W and H then change the picture; for other types the value goes
                            // unused.
                            width = int.Parse(row[dc.ColumnName].ToString());

                            // A width of 0 hides the picture. Otherwise the width is set and the
                            // left position is taken from the matching L column if present.
                            if (posType == "W")
                            {
                                picObj.Width = width;
                                if (width == 0)
                                {
                                    picObj.ObjectFormat.EnableSuppress = true;
                                    continue;
                                }

                                objNm = string.Format("REPORT_GRAPH_L_{0}", pos);
                                if (dt.Columns.Contains(objNm))
                                {
                                    left = int.Parse(row[objNm].ToString());
                                    picObj.Left = left;
                                }
                            }
                            else if (posType == "H" && pos.IndexOf("picNormal") <= -1)
                            {
                                if (width == 0)
                                {
                                    picObj.ObjectFormat.EnableSuppress = true;
                                    continue;
                                }
                                // The height is REPORT_GRAPH_H minus this column's value. For
                                // example, with REPORT_GRAPH_H 1000 and a value of 300, Height
                                // becomes 700 and Top becomes 1000 - 700 = 300.
                                top = int.Parse(row["REPORT_GRAPH_H"].ToString());

                                picObj.Top = top - (top - width);
                                //계산된 높이값
                                picObj.Height = top - width;
                            }
                        }
                    }
                }

                if (preview)
                {
                    // Preview errors are shown and logged but not rethrown, and the report stays
                    // loaded for FormClosing to release.
                    try
                    {
                        rptViewer.ReportSource = _rptReport;
                        rptViewer.Refresh();
                        rptViewer.ToolPanelView = CrystalDecisions.Windows.Forms.ToolPanelViewType.None;
                        this.Focus();
                    }
                    catch (Exception e)
                    {
                        string msg = string.Format("리포트파일 로드 오류:{0}, {1}", reportID, e.Message);
                        MessageBox.Show(msg, "LISPrintManager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Logger.WriteLog("ERROR", msg + e.StackTrace);
                    }
                }
                else
                {
                    string fileName = opt.fileName;
                    string pName = opt.printerName;
                    string paperSize = opt.paperSize;

                    // PDF export happens only when a file name is given and the printer name
                    // contains "pdf" in any case. Otherwise the report goes to the named printer.
                    if (!string.IsNullOrWhiteSpace(fileName) && pName.ToLower().IndexOf("pdf") >= 0)
                    {
                        //---pdf 파일 관련 호출 로직---//
                        string downloadPath = @"c:\File_Down\";
                        if (!Directory.Exists(downloadPath))
                        {
                            Directory.CreateDirectory(downloadPath);
                        }

                        // The full path is compared with the folder's full path, so a fileName
                        // containing ".." or a rooted path that leaves the folder is rejected
                        // before anything is written.
                        string destinationPdf = Path.GetFullPath(downloadPath + fileName + ".pdf");
                        // Mono's GetFullPath ends a folder given with a trailing backslash in "\\/"; the '/' is trimmed.
                        if (!destinationPdf.StartsWith(Path.GetFullPath(downloadPath).TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new ArgumentException(string.Format("잘못된 파일명: {0}", fileName));
                        }
                        _rptReport.ExportToDisk(CrystalDecisions.Shared.ExportFormatType.PortableDocFormat, destinationPdf);
                    }
                    else
                    {
                        _rptReport.PrintOptions.PrinterName = pName;                        

                        _rptReport.PrintOptions.PrinterDuplex = CrystalDecisions.Shared.PrinterDuplex.Simplex;
                        // Each loop pass prints one collated copy, so count passes give count
                        // copies. When savePrintGubn is set, one database call is made per copy.
                        for (int i = 0; i < count; i++)
                        {
                            _rptReport.PrintToPrinter(1, true, 0, 0);
                            
                            //--실제 프린트된 결과text 가져오기
                            string savePrintResult = opt.savePrintGubn ?? "";
                            if(savePrintResult != "")
                            {
                                //--실제 프린트된 param 및 Key 가져오기
                                string param = opt.savePrintParam;
                                string empId = opt.savePrintEmpId;
                                Logger.WriteLog("INFO", string.Format("Print Param: {0}, PrintEmpId: {1}", param, empId));
                                //--프린트 성공한 정보 DB에 보내기
                                clsDatabase db = new clsDatabase();
                                // The array carries the procedure name first, then the Gubun,
                                // Param and EmpId values in that order.
                                string[] sqlParams = new string[] { "SP_REPORT_PRINT_EXEC", null, null, null };
                                //Gubun
                                sqlParams[1] = savePrintResult;
                                //Param
                                sqlParams[2] = param;
                                //EmpId
                                sqlParams[3] = empId;

                                db.execProcEx(sqlParams);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string msg = string.Format("리포트파일 로드 실패:{0}, {1}", reportID, e.Message);
                Logger.WriteLog("ERROR", msg + e.StackTrace);
                throw;
            }
            finally
            {
                // A non-preview report has no further use once printed or exported, so it is
                // released here on both success and failure.
                if (!preview)
                {
                    ReleaseReport();
                }
            }
        }

        /// <summary>
        /// Report file unload
        /// </summary>
        public void ReleaseReport()
        {
            // The field is cleared before closing, so a second call, such as from FormClosing
            // after setReport's finally, returns without touching the same report again. Dispose
            // still runs if Close throws.
            var rpt = _rptReport;
            _rptReport = null;
            if (rpt == null)
                return;
            try
            {
                rpt.Close();
            }
            finally
            {
                rpt.Dispose();
            }
        }

        /// <summary>
        /// 기존 PDF 파일에 워터마크 삽입
        /// </summary>
        /// <param name="originalPdfPath"></param>
        /// <param name="watermarkPdfPath"></param>
        /// <param name="outputPdfPath"></param>
        public void AddWatermark(string originalPdfPath, string watermarkPdfPath, string outputPdfPath)
        {
            // Page 1 of the watermark PDF is drawn under the existing content of every page of the
            // original, at identity scale and zero offset. The result is written to outputPdfPath,
            // replacing any existing file.
            using (PdfReader reader = new PdfReader(originalPdfPath))
            using (PdfReader watermarkReader = new PdfReader(watermarkPdfPath))
            using (FileStream fs = new FileStream(outputPdfPath, FileMode.Create))
            {
                PdfStamper stamper = new PdfStamper(reader, fs);

                for (int i = 0; i < reader.NumberOfPages; i++)
                {
                    // PdfStamper page numbers start at 1, hence i + 1.
                    PdfContentByte pdfContentByte = stamper.GetUnderContent(i + 1);
                    PdfImportedPage watermarkPage = stamper.GetImportedPage(watermarkReader, 1);

                    // 워터마크 페이지 추가
                    pdfContentByte.AddTemplate(watermarkPage, 1f, 0, 0, 1, 0, 0);
                }

                // The stamper is closed inside the using block so the output is finished while the
                // file stream and readers are still open.
                stamper.Close();
            }
        }

        /// <summary>
        /// pdf file to image convert ---------------------------------------
        /// </summary>
        /// <param name="pdfPath"></param>
        /// <param name="outputJpgPath"></param>
        public void ConvertPdfToJpg(string pdfPath, string outputJpgPath)
        {
            // 이미지 파일 목록
            string[] imagePaths;

            // PDF 문서 열기
            using (Aspose.Pdf.Document pdfDocument = new Aspose.Pdf.Document(pdfPath))
            {
                // Each page is rendered at 300 dpi to c:\File_Down\page_N.jpg, and the page files
                // are then merged into one image. The page files are overwritten on each call and
                // left on disk afterwards. Aspose page indexes start at 1, so page N is stored at
                // imagePaths[N - 1].
                imagePaths = new string[pdfDocument.Pages.Count];

                // 페이지별로 JPG 이미지로 변환하여 저장
                for (int pageNumber = 1; pageNumber <= pdfDocument.Pages.Count; pageNumber++)
                {
                    // JPEG 압축 수준 조절 (0~100 사이의 값)
                    int jpegQuality = 100;
                    Aspose.Pdf.Devices.JpegDevice jpegDevice = new Aspose.Pdf.Devices.JpegDevice(new Aspose.Pdf.Devices.Resolution(300, 300),jpegQuality);

                    string savePath = string.Format(@"c:\File_Down\page_{0}.jpg", pageNumber);

                    jpegDevice.Process(pdfDocument.Pages[pageNumber], savePath);
                    imagePaths[pageNumber - 1] = savePath;
                }
            }

            // 새로운 Bitmap 생성 (세로로 이어붙임)
            mergeImage(imagePaths, outputJpgPath);
        }

        /// <summary>
        /// 이미지 합치기2
        /// </summary>
        /// <param name="imagePaths"></param>
        /// <param name="outputJpgPath"></param>
        public void mergeImage(string[] imagePaths, string outputJpgPath)
        {
            //A4
            int maxResizeWidth = 500;
            // Every image is scaled into a 500 by 700 slot, whatever its own size, and the slots
            // are stacked from the top. For example, three pages give a 500 by 2100 bitmap, with
            // the second page drawn starting at y = 700.
            int maxResizeHeight = 700;

            //세로로 합칠경우 높이 x 이미지 수로 할당
            Size newSize = new Size(maxResizeWidth, imagePaths.Length * maxResizeHeight);

            using (Bitmap bitmap = new Bitmap(newSize.Width, newSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                for (int i = 0;i < imagePaths.Length; i++)
                {
                    // Each source bitmap is disposed right after drawing, so its file handle is
                    // released before the merged JPEG is saved.
                    using (Bitmap bit = new Bitmap(imagePaths[i]))
                        g.DrawImage(bit, new System.Drawing.Rectangle(0, (maxResizeHeight * i), maxResizeWidth, maxResizeHeight));
                }

                bitmap.Save(outputJpgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }

        private void frmReport_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a previewed report is still loaded at this point, because setReport releases
            // non-preview reports itself.
            if (_rptReport != null)
            {
                Logger.WriteLog("INFO", string.Format("리포트 종료: {0}", _rptReport.FileName));
                ReleaseReport();
            }
        }
    }
}
