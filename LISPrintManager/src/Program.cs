/*
 * Startup reads settings from an INI file beside the executable into the shared CommonInfo fields,
 * then swaps in every "new_"-prefixed file in the startup folder. It then either opens the main
 * form or, when update files are reported, starts the separate updater program with that list and
 * exits. Logging goes through Logger, whose on/off switch is read first.
 */
using System;
using System.Windows.Forms;

namespace LISPrintManager
{
    static class Program
    {
        /// <summary>
	    /// 해당 응용 프로그램의 주 진입점입니다.
	    /// </summary>
	    [STAThread]
        static void Main(string[] args)
        {
            // Any failure while reading settings or swapping files is only logged, and startup
            // continues with whatever CommonInfo already holds.
            try
            {
                IniFile ift = new IniFile(String.Format("{0}\\LISPrintManager.ini", System.Windows.Forms.Application.StartupPath));
                CommonInfo.IsWriteLog = ift.IniReadValue("app", "isWriteLog", "N") == "Y";
                string strOffsetX = ift.IniReadValue("app", "labelOffsetX", "0");
                string strOffsetY = ift.IniReadValue("app", "labelOffsetY", "0");
                int nOffsetX = 0;
                int nOffsetY = 0;
                // A value that is not an integer leaves the offset untouched, so "abc" keeps the
                // prior LabelOffsetX while "-3" sets it to -3.
                if (int.TryParse(strOffsetX, out nOffsetX))
                    CommonInfo.LabelOffsetX = nOffsetX;
                if (int.TryParse(strOffsetY, out nOffsetY))
                    CommonInfo.LabelOffsetY = nOffsetY;
                // Passing the current value as the default keeps the built-in server address when
                // the key is absent.
                CommonInfo.ReportServer = ift.IniReadValue("app", "reportServer", CommonInfo.ReportServer);
                CommonInfo.ApiServer = ift.IniReadValue("app", "apiServer", CommonInfo.ApiServer);
                CommonInfo.DbHost = ift.IniReadValue("app", "dbHost", CommonInfo.DbHost);
                CommonInfo.DbUser = ift.IniReadValue("app", "dbUser");
                CommonInfo.DbPassword = ift.IniReadValue("app", "dbPassword");

                Logger.WriteLog("INFO", String.Format("메인 프로그램 로깅 여부: {0}", CommonInfo.IsWriteLog));

                System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(System.Windows.Forms.Application.StartupPath);
                System.IO.FileInfo[] arrFiles = dirInfo.GetFiles("new_*");
                if (arrFiles != null && arrFiles.Length > 0)
                {
                    for (int i = 0; i < arrFiles.Length; i++)
                    {
                        string strFileName = arrFiles[i].Name;
                        // Replace strips every "new_" in the name, so "new_App.exe" becomes the
                        // target "App.exe" in the same folder.
                        var file = new System.IO.FileInfo(String.Format("{0}\\{1}", System.Windows.Forms.Application.StartupPath, strFileName.Replace("new_", "")));
                        if(file.Exists)
                        {
                            // The old file is deleted first because File.Move throws when the
                            // destination already exists.
                            file.Delete();
                        }
                        System.IO.File.Move(arrFiles[i].FullName, file.FullName);

                        Logger.WriteLog("INFO", String.Format("관리대상 파일 업데이트: {0}->{1}", arrFiles[i].Name, file.Name));

                    }
                }
            }
            catch(Exception exc)
            {
                Logger.WriteLog("ERROR", exc.Message + exc.StackTrace);
            }

            string strUpdateFiles = "";

            // A first argument of exactly "Y" skips the update check; no arguments or any other
            // value runs it.
            if (args == null || args.Length == 0 || args[0] != "Y")
            {
                strUpdateFiles = CommonInfo.GetUpdateFiles();
            }
            
            // An empty or null list means nothing to update, so the form runs in this process.
            if (string.IsNullOrEmpty(strUpdateFiles))
            {
                Logger.WriteLog("INFO", "메인 프로그램 실행");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new frmMain(""));
            }
            else
            {
                Logger.WriteLog("INFO", String.Format("업데이트 프로그램 실행: {0}", strUpdateFiles));


                // The update list is passed as the updater's command-line arguments, and this
                // process then winds down without showing the form.
                System.Diagnostics.Process.Start(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "LISPrintManagerUpdate.exe"), strUpdateFiles);

                Logger.WriteLog("INFO", String.Format("메인 프로그램 종료: {0}", strUpdateFiles));

                Application.DoEvents();
                Application.Exit();
            }
        }
    }
}
