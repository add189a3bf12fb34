/*
 * Holds process-wide settings as static properties and works out which local files are older than
 * the copies listed by the report server. GetUpdateFiles downloads a text list, strips a leading
 * UTF-8 byte order mark with RemoveBom, checks each entry's path with IsInsideStartupPath and
 * compares its timestamp with the local file. Logger reads IsWriteLog from here, and clsDatabase
 * reads the Db properties, so these must be set before either is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace LISPrintManager
{
    public class CommonInfo
    {
        public static int LabelOffsetX { get; set; }
        public static int LabelOffsetY { get; set; }
        public static bool IsWriteLog { get; set; }
        public static string ReportServer { get; set; } = "http://203.0.113.10";
        public static string ApiServer { get; set; } = "https://lab.hospital.example";
        public static string DbHost { get; set; } = "203.0.113.11";
        public static string DbUser { get; set; }
        public static string DbPassword { get; set; }

        /// <summary>
        /// Returns the relative paths that need updating, each followed by '|', so two hits give
        /// "a.dll|b.dll|". It returns an empty string when the download fails, the list is empty or
        /// nothing is outdated.
        /// </summary>
        public static string GetUpdateFiles()
        {
            string retVal = "";
            string result = "";
            try
            {
                using (WebClient wc = new WebClient())
                {
                    byte[] buf = wc.DownloadData(new Uri(ReportServer + "/lis/report/images/update/_list"));


                    retVal = System.Text.Encoding.UTF8.GetString(buf);

                    retVal = RemoveBom(retVal);
                }
            }
            catch (Exception exp)
            {
                Logger.WriteLog("ERROR"
                    , "서버에서 업데이트 관리 파일 정보 조회 중 오류 발생"
                    , exp.Message + exp.StackTrace);
            }
            
            // If the download threw, retVal is still empty because the catch above only logs, so
            // that case takes the else branch.
            if (!string.IsNullOrEmpty(retVal))
            {
                Logger.WriteLog("INFO"
                    , String.Format("서버에서 업데이트 관리 파일 정보를 찾음: {0}", retVal));


                // Entries take the form path::timestamp and are separated by ';'. Only CRLF pairs
                // are removed, so an entry may wrap across lines.
                retVal = retVal.Replace("\r\n", "");

                string[] updateFiles = retVal.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                FileInfo fi;
                bool isUpdate = false;

                DateTime dtServer = DateTime.Now;

                for (int i = 0; i < updateFiles.Length; i++)
                {
                    try
                    {
                        // Because of RemoveEmptyEntries, "x.dll::" yields one part and fails the
                        // length check, as does any path that itself contains "::".
                        string[] file = updateFiles[i].Split(new string[] {"::"}, StringSplitOptions.RemoveEmptyEntries);

                        if (file.Length != 2)
                        {
                            Logger.WriteLog("ERROR"
                                , String.Format("업데이트 관리 파일 정보가 올바르지 않음: {0}", updateFiles[i]));

                            continue;
                        }

                        // TryParse uses the current culture, so the timestamp text must match this
                        // machine's date format.
                        if (!DateTime.TryParse(file[1], out dtServer))
                        {
                            Logger.WriteLog("ERROR"
                                , String.Format("업데이트 관리 파일 정보 중 날짜 정보가 올바르지 않음: {0}", file[1]));

                            continue;
                        }

                        isUpdate = false;

                        // Rooted or escaping paths are rejected before any FileInfo is built, so
                        // only files under the application folder can be listed.
                        if (!IsInsideStartupPath(file[0]))
                        {
                            Logger.WriteLog("ERROR"
                                , String.Format("업데이트 관리 파일 정보 중 파일 경로가 올바르지 않음: {0}", file[0]));

                            continue;
                        }

                        fi = new FileInfo(String.Format("{0}\\{1}", Application.StartupPath, file[0]));

                        // A missing file is always listed. An existing one is listed only when its
                        // last-write time is strictly earlier than the server timestamp, so equal
                        // times are left alone.
                        if (!fi.Exists)
                        {
                            Logger.WriteLog("INFO"
                                , String.Format("업데이트 대상 파일 확인: {0} - 로컬에 해당 파일 없음", file[0]));

                            isUpdate = true;
                        }
                        else if (fi.LastWriteTime < dtServer)
                        {
                            Logger.WriteLog("INFO"
                                , String.Format("업데이트 대상 파일 확인: {0} - 최신 업데이트 파일 확인", file[0]));

                            isUpdate = true;
                        }

                        if (isUpdate) result += file[0] + "|";
                    }
                    catch (Exception exp)
                    {
                        // Any other failure, such as GetFullPath rejecting invalid path
                        // characters, skips just this entry.
                        Logger.WriteLog("ERROR"
                            , "업데이트 대상 파일 확인 중 오류 발생"
                            , exp.Message + exp.StackTrace);
                    }

                }
            }
            else
            {
                Logger.WriteLog("INFO"
                    , "서버에서 업데이트 관리 파일 정보를 찾지 못함");
            }

            return result;
        }

        /// <summary>
        /// With the application in C:\App, "..\x.dll" resolves to C:\x.dll and fails. The separator
        /// appended to baseDir stops a sibling such as C:\AppOld from matching.
        /// </summary>
        private static bool IsInsideStartupPath(string relativePath)
        {
            if (Path.IsPathRooted(relativePath)) return false;

            string baseDir = Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(String.Format("{0}\\{1}", Application.StartupPath, relativePath));

            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static string RemoveBom(string txt)
        {
            string byteOrderMarkUtf8 = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());

            if (txt.StartsWith(byteOrderMarkUtf8, StringComparison.Ordinal))
            {
                txt = txt.Remove(0, byteOrderMarkUtf8.Length);
            }

            return txt;
        }
    }
}
