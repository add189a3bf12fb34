/*
 * Keeps a local folder of report images in step with the server and opens a connection to a
 * Citizen label printer. fReportInitFile fetches a JSON list of image entries from the API server.
 * For each entry it downloads the image from the report server into files\images under the startup
 * folder when the file is missing or older than the entry's modifyTS, with IsPathInFolder checking
 * each target path first. ConnectLabelPrint searches the COM port and then USB, connects to the
 * first device found, and stores the port that worked in _printPortType so later calls try only
 * that port.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Windows.Forms;
using com.citizen.sdk.LabelPrint;
using Newtonsoft.Json;



using LISPrintManager.Properties;


using System.Text;
using System.Diagnostics;
using System.Runtime.ConstrainedExecution;
using static LISPrintManager.clsDatabase;
using System.Security.Cryptography;

namespace LISPrintManager
{
    partial class clsCommon
    {
        public void fReportInitFile()
        {
            // The update endpoint is read with a GET, and its body is expected to be a JSON array
            // whose items carry name and modifyTS.
            string apiUrl = CommonInfo.ApiServer + "/api/printagent/update";
            string json = "";

            using (WebClient webClient = new WebClient())
            {
                // SSL/TLS 보안 강제 설정 (HTTPS 필수 시)
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                webClient.Encoding = System.Text.Encoding.UTF8;
                // A failure here throws out of the method, because the try block starts only after
                // the list has been fetched.
                json = webClient.DownloadString(apiUrl);

                Console.WriteLine("API 응답:");
                Console.WriteLine(json);
            }


            // dynamic lets the loop read item.name and item.modifyTS without a declared type.
            dynamic data = JsonConvert.DeserializeObject(json);

            var files_path = Application.StartupPath + "\\files\\images\\";
            string name = "";
            string imageUrl = "";
            // Images are fetched from the report server by name, not from the API server that
            // lists them.
            string imageFolderUrl = CommonInfo.ReportServer + "/lis/report/images/etc/";

            if (!Directory.Exists(files_path))
            {
                Directory.CreateDirectory(files_path);
            }


            // An exception on one entry ends the whole loop, so the entries after it are not
            // checked until the next call.
            try
            {
                foreach (dynamic item in data)
                {
                    name = item.name;
                    imageUrl = imageFolderUrl + name;

                    // name comes from the server and may hold separators or ".." segments, so the
                    // resolved full path is checked before any download.
                    string filePath = files_path + name;
                    if (!IsPathInFolder(files_path, filePath))
                    {
                        Logger.WriteLog("ERROR", string.Format("이미지 경로가 저장 폴더 밖을 가리킴: {0}", name), "");
                        continue;
                    }
                    Console.WriteLine(name + "/" + item.modifyTS);

                    if (!File.Exists(filePath))
                    {
                        Logger.WriteLog("INFO", string.Format("신규 이미지 다운로드 중: {0}", imageUrl), "");

                        using (var client2 = new WebClient())
                        {
                            client2.DownloadFile(new Uri(imageUrl), filePath);
                            Console.WriteLine("{0} 다운로드 완료...", name);

                            Logger.WriteLog("INFO", string.Format("신규 이미지 다운로드 완료: {0}", filePath), "");
                        }
                    }
                    else
                    {
                        // modifyTS is treated as milliseconds since the Unix epoch, the same unit
                        // as fileTimestamp.
                        long timestamp = (long)item.modifyTS;
                        // The file's local write time is turned into UTC and then into
                        // milliseconds since 1970-01-01, so the two values compare directly.
                        long fileTimestamp = (long)(new DateTimeOffset(File.GetLastWriteTime(filePath)).UtcDateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

                        // Example: a file written at 1,700,000,000,000 ms and an entry stamped
                        // 1,700,000,005,000 give -5,000, so the image is fetched again. An equal
                        // or newer file is kept, and a fresh download moves the write time
                        // forward, so the next run keeps it.
                        if (fileTimestamp - timestamp < 0)
                        {
                            Logger.WriteLog("INFO", string.Format("기존 이미지 다운로드 중: {0}", imageUrl), "");

                            using (var client2 = new WebClient())
                            {
                                client2.DownloadFile(new Uri(imageUrl), filePath);
                                Console.WriteLine("{0} 버전업 다운로드 완료...", name);

                                Logger.WriteLog("INFO", string.Format("기존 이미지 다운로드 완료: {0}", filePath), "");
                            }
                        }

                    }


                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("ERROR", string.Format("이미지 다운로드 중 오류: {0}", ex.Message + ex.StackTrace), "");
            }
        }

        /// <summary>
        /// Both paths are made absolute and the folder gets a trailing separator, so a sibling such
        /// as "images2" does not pass as a prefix of "images". The length test rejects the folder
        /// itself, and case is ignored in the comparison.
        /// </summary>
        private static bool IsPathInFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always returns the printer object. result holds the Connect code, with 0 meaning
        /// success, and it stays 0 when no device is found.
        /// </summary>
        private LabelPrinter ConnectLabelPrint(out int result)
        {
            LabelPrinter labelPrinter = new LabelPrinter();
            int nPortType = ProtType.PROT_TYPE_COM4;
            int nPortType2 = ProtType.PROT_TYPE_USB;
            string deviceName = "";
            result = 0;
            int searchResult = -1;
            CitizenPrinterInfo[] pi;

            // _printPortType is -1 until a connection succeeds, and after that only the remembered
            // port is searched.
            if (_printPortType == -1 || _printPortType == ProtType.PROT_TYPE_COM4)
            {
                pi = labelPrinter.SearchCitizenPrinter(nPortType, 10, out searchResult);

                if (searchResult == 0)
                {
                    // The loop keeps the first device listed, and the port check inside always
                    // holds because nPortType is still COM4 here.
                    for (int i = 0; i < pi.Length; i++)
                    {
                        if (string.IsNullOrEmpty(deviceName))
                        {
                            if (nPortType == ProtType.PROT_TYPE_COM4)
                            {
                                deviceName = pi[i].deviceName;
                                Logger.WriteLog("INFO", string.Format("바코드프린터 확인(COM): device-{0}", deviceName), "");
                            }
                                
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                if (deviceName != "")
                {
                    if(ProtType.PROT_TYPE_COM4 == nPortType)
                    {
                        // Serial settings are applied before Connect, and only for the COM port.
                        labelPrinter.SetCommProperties(9600,0,0);
                    }

                    result = labelPrinter.Connect(nPortType, deviceName);

                    if (result == 0)
                    {
                        _printPortType = ProtType.PROT_TYPE_COM4;
                    }

                    Logger.WriteLog("INFO", string.Format("바코드프린터 호출(COM): result-{0}", result), "");
                }



            }


            // The USB search runs only when COM found no device or failed to connect, or when USB
            // is the remembered port.
            if (_printPortType == -1 || _printPortType == ProtType.PROT_TYPE_USB)
            {
                if (result != 0 || deviceName == "")
                {
                    searchResult = -1;
                    // Clearing the name makes the USB search start fresh instead of reusing the
                    // COM device.
                    deviceName = "";

                    nPortType = nPortType2;

                    pi = labelPrinter.SearchCitizenPrinter(nPortType, 10, out searchResult);

                    if (searchResult == 0)
                    {
                        for (int i = 0; i < pi.Length; i++)
                        {
                            if (string.IsNullOrEmpty(deviceName))
                            {
                                if (nPortType == ProtType.PROT_TYPE_USB)
                                {
                                    deviceName = pi[i].deviceName;
                                    Logger.WriteLog("INFO", string.Format("바코드프린터 확인(USB): device-{0}", deviceName), "");
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    if (deviceName != "")
                    {
                        // result is overwritten, so after a COM failure it reports the USB
                        // attempt.
                        result = labelPrinter.Connect(nPortType, deviceName);

                        if (result == 0)
                        {
                            _printPortType = ProtType.PROT_TYPE_USB;
                        }

                        Logger.WriteLog("INFO", string.Format("바코드프린터 호출(USB): result-{0}", result), "");
                    }
                }
            }


            // The caller receives the object whether or not it connected.
            return labelPrinter;
        }
    }
}
