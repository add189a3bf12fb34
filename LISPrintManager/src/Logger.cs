/*
 * Appends timestamped lines to a log file named by year and month under the application's log
 * folder. ERROR entries are always written; other types are written only when
 * CommonInfo.IsWriteLog or isForceLog is set.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace LISPrintManager
{
    public class Logger
    {

        public static void WriteLog(string type, string log, string logDetail = "", bool isForceLog = false)
        {
            if (type == "ERROR") isForceLog = true;

            if(!CommonInfo.IsWriteLog && !isForceLog ) return;

            FileInfo fi = new FileInfo(String.Format("{0}\\log\\{1:yyyyMM}.log", Application.StartupPath, DateTime.Now));

            if (!fi.Directory.Exists) fi.Directory.Create();

            log = String.Format("[{0}][{1}] {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), type, log+logDetail);

            try
            {

                // Open and write failures are swallowed here. Creating the directory above sits
                // outside this try.
                using (StreamWriter sw = new StreamWriter(fi.FullName, true))
                {
                    sw.WriteLine(log);
                    sw.Close();

                }

            }
            catch 
            {
 
            }
        }
    }
}
