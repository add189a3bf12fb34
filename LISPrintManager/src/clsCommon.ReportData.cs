/*
 * Builds one DataSet from several database calls, and decides whether a file on a web server is
 * newer than its local copy. Both fCreateDataSet overloads create a clsDatabase and run each query
 * or procedure in input order. They copy the first table of each result into the returned DataSet
 * and name it "table" plus the input index. The dynamic overload builds one parameter array per
 * procedure for execProc or execProcEx. fdownloadCheck compares the server's Last-Modified header
 * with the local file's write time.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.Security.Cryptography;

using System.IO;




namespace LISPrintManager
{
    /// <summary>
    /// 공통으로 쓰이는 기능을 담은 클래스
    /// 1. Query 실행(  query, param, paramValue[], queryarray[])
    /// 2. Proc 실행 -> double으로 반환
    /// </summary>
    /// <remarks> Function, Query 실행함.
    ///             : 입력/ Out Parameter 절때 부터 입력할 것, isOut 넣을 것.
    ///             : Out Parameter는 ref로 해서 받을 것.
    /// </remarks>
    /// 
    partial class clsCommon
    {




        #region [+] Private fCreateDataSet()
        /// <summary>
        /// [+] fCreateDataSet()
        /// </summary>
        /// <param name="type"></param>
        /// <param name="arrQuery"></param>
        /// <returns></returns>
        private DataSet fCreateDataSet(string type, string[] arrQuery)
        {
            clsDatabase cdatabase = new clsDatabase();
            DataSet rDS = new DataSet();
            DataSet qDS = new DataSet();
            DataTable qDT;
            int queryCnt = arrQuery.Length;
            string strQuery = "";

            if (queryCnt > 0)
            {
                for (int i = 0; i < queryCnt; i++)
                {
                    strQuery = arrQuery[i];
                    qDS = cdatabase.execQuery(strQuery);
                    if (qDS != null)
                    {
                        // The table is copied because a DataTable can belong to only one DataSet,
                        // and the source set is disposed right after.
                        qDT = qDS.Tables[0].Copy();
                        // Names follow the input index, so a null result leaves a gap: results for
                        // queries 0 and 2 only give table0 and table2.
                        qDT.TableName = "table" + i;
                        rDS.Tables.Add(qDT);
                        qDT.Dispose();
                        qDT = null;
                        qDS.Dispose();
                        qDS = null;
                    }
                }
            }
            else
            {
                strQuery = arrQuery[0];
                rDS = cdatabase.execQuery(strQuery);
            }
            return rDS;
        }

        /// <summary>
        /// [+] fCreateDataSet()
        /// </summary>
        /// <param name="type"></param>     PROCEDURE
        /// <param name="arrQuery"></param> [0]PACK_UNIT.PROC_11_라벨ORDER리스트
        /// <returns></returns>
        private DataSet fCreateDataSet(string type, dynamic[] arrQuery)
        {
            clsDatabase cdatabase = new clsDatabase();
            DataSet rDS = new DataSet();
            DataSet qDS = new DataSet();

            int procCnt = arrQuery.Length;

            for (int i = 0; i < procCnt; i++)
            {
                // A null PARAM_NAMES selects the fixed NAME, SELECT_GUBN, DATA call, and any other
                // value selects the named-parameter call.
                string param = arrQuery[i].PARAM_NAMES;
                string[] arrParam = null;
                if (param == null)
                {       // 배열로 넘기지 않은 경우
                    arrParam = new string[3];
                    arrParam[0] = arrQuery[i].NAME;
                    arrParam[1] = arrQuery[i].SELECT_GUBN;
                    arrParam[2] = arrQuery[i].DATA;

                    qDS = cdatabase.execProc(arrParam);
                }
                else
                {
                    // Example: PARAM_NAMES "A||B" splits to A and B with the empty entry dropped.
                    // This gives arrParam {NAME, DATA["A"], DATA["B"]}, so DATA must be indexable
                    // by those names.
                    string[] arrTemp = param.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    arrParam = new string[arrTemp.Length + 1];
                    arrParam[0] = arrQuery[i].NAME;
                    for (int j = 1; j <= arrTemp.Length; j++)
                    {
                        arrParam[j] = arrQuery[i].DATA[arrTemp[j - 1]];
                    }
                    qDS = cdatabase.execProcEx(arrParam);
                }

                // Only results holding at least one table are added, and a skipped procedure
                // leaves its index unused in the table names.
                if (qDS != null && qDS.Tables.Count > 0)
                {
                    DataTable qDT = qDS.Tables[0].Copy();
                    qDT.TableName = "table" + i;
                    rDS.Tables.Add(qDT);
                    qDT.Dispose();
                    qDT = null;
                    qDS.Dispose();
                    qDS = null;
                }
            }
            return rDS;
        }
        #endregion

        #region [+] 파일 다운로드전 체크
        /// <summary>
        /// [+] 파일 다운로드전 체크
        /// </summary>
        /// <param name="pathUrl"></param>
        /// <param name="pathFile"></param>
        /// <returns></returns>
        private bool fdownloadCheck(string pathUrl, string pathFile)
        {
            try
            {
                bool bResult = false;
                System.Net.WebClient wc = new System.Net.WebClient();
                // The whole body is downloaded only so the response headers can be read.
                wc.DownloadData(new Uri(pathUrl));
                DateTime dt1 = DateTime.Parse(wc.ResponseHeaders["Last-Modified"]);
                long webSize = long.Parse(wc.ResponseHeaders["Content-Length"]);

                System.IO.FileInfo fi = new System.IO.FileInfo(pathFile);
                // Both times end up in local time, because DateTime.Parse converts a GMT header
                // value to local time.
                TimeSpan ts = fi.LastWriteTimeUtc.ToLocalTime() - dt1;


                // The components of a TimeSpan share its sign, so any negative part means the
                // local file is at least one second older than the server copy. Example: local
                // 10:00:00 and server 10:05:00 give Minutes of -5, which returns true. A gap under
                // one second returns false.
                if (ts.Days < 0 || ts.Hours < 0 || ts.Minutes < 0 || ts.Seconds < 0)
                    bResult = true;

                return bResult;
            }
            catch (Exception ex)
            {
                Console.WriteLine(pathFile + " 파일 없음");
                Logger.WriteLog("ERROR", String.Format("파일 비교 중 오류: {0} - {1} ", pathFile, ex.Message + ex.StackTrace), "", false);
                return false;
            }
        }
        #endregion


    }
}
