/*
 * Starts copies of LISPrintManager.exe under Mono and checks what startup does. It compares the
 * served update list with local files; if any are missing or older, it starts the updater with
 * their names and exits. Otherwise it renames staged new_ files over their targets and opens the
 * main window. Each start gets its own folder from InstallCopy. ServerList rewrites update/_list,
 * and every test resets it to empty in finally so that other tests see no updates. The remaining
 * tests read CommonInfo and call GetUpdateFiles in-process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LISPrintManager;
using Xunit;

/// <summary>Program.Main as users start it: mono LISPrintManager.exe in a folder of its own.</summary>
public class StartTests
{
    private static string InstallCopy()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lpm-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Only .exe, .dll and .config files are copied, so the copy has no ini or log until the
        // test writes them.
        foreach (string file in Directory.GetFiles(LisApp.Dir).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".config")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return folder;
    }

    private static void ServerList(string list)
    {
        File.WriteAllText(Path.Combine(LisApp.WebRoot, "update", "_list"), list);
    }

    [Fact]
    public void Start_WithFilesNewerOrMissingOnTheServer_StartsTheUpdaterWithTheList_AndExits()
    {
        string folder = InstallCopy();
        LisApp.WriteIni(folder, "Y", "0", "0");
        // Entries are path::timestamp, separated by ';'. The 2099 date is newer than the local
        // exe, and extra/missing.dll does not exist locally, so both are due.
        ServerList("LISPrintManager.exe::2099-01-01 00:00:00;\r\nextra/missing.dll::2000-01-01 00:00:00;");
        try
        {
            using (Process program = LisApp.StartMono(Path.Combine(folder, "LISPrintManager.exe"), "", folder))
                Assert.True(program.WaitForExit(60000), "the program should exit after starting the updater");

            string updaterLog = Path.Combine(folder, "LISPrintManagerUpdate.log");
            LisApp.Until(() => File.Exists(updaterLog), "the updater");
            // The updater log holds the list it was handed: each name followed by '|'.
            Assert.Equal("LISPrintManager.exe|extra/missing.dll|", File.ReadAllText(updaterLog).Trim());
            Assert.DoesNotContain("메인 프로그램 실행", LisApp.LogText(folder));
        }
        finally
        {
            ServerList("");
        }
    }

    [Fact]
    public void Start_WithNothingNewer_SwapsStagedFiles_LogsInfo_AndOpensTheWindow()
    {
        string folder = InstallCopy();
        LisApp.WriteIni(folder, "Y", "0", "0");
        File.WriteAllText(Path.Combine(folder, "form.dat"), "old");
        File.WriteAllText(Path.Combine(folder, "new_form.dat"), "new");
        // A 2000 date is older than the local exe, so no update is due and startup goes on to the
        // staged-file swap.
        ServerList("LISPrintManager.exe::2000-01-01 00:00:00;");
        using (Process program = LisApp.StartMono(Path.Combine(folder, "LISPrintManager.exe"), "", folder))
        {
            try
            {
                LisApp.Until(() => LisApp.LogText(folder).Contains("[INFO] 메인 프로그램 실행"), "the main window");
                Assert.False(program.HasExited);
            }
            finally
            {
                program.Kill();
                ServerList("");
            }
        }
        Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "form.dat")));
        Assert.False(File.Exists(Path.Combine(folder, "new_form.dat")));
        Assert.Contains("[INFO] 관리대상 파일 업데이트: new_form.dat->form.dat", LisApp.LogText(folder));
        Assert.False(File.Exists(Path.Combine(folder, "LISPrintManagerUpdate.log")));
    }

    [Fact]
    public void Start_WithLoggingOff_LogsErrorsOnly()
    {
        string folder = InstallCopy();
        // With isWriteLog=y rather than the Y that WriteIni writes, no INFO line may appear.
        // reportServer on port 9 makes the update check fail, which produces the ERROR line waited
        // for below.
        File.WriteAllText(Path.Combine(folder, "LISPrintManager.ini"), "[app]\nisWriteLog=y\nreportServer=http://127.0.0.1:9\n");
        using (Process program = LisApp.StartMono(Path.Combine(folder, "LISPrintManager.exe"), "", folder))
        {
            try
            {
                LisApp.Until(() => LisApp.LogText(folder).Contains("[ERROR] 서버에서 업데이트 관리 파일 정보 조회 중 오류 발생"), "the failed update check");
            }
            finally
            {
                program.Kill();
            }
        }
        Assert.DoesNotContain("[INFO]", LisApp.LogText(folder));
    }

    [Fact]
    public void TheSettingsFileReachesCommonInfo()
    {
        // LisApp started the program with labelOffsetX=3 and labelOffsetY=4.
        Assert.True(CommonInfo.IsWriteLog);
        Assert.Equal(3, CommonInfo.LabelOffsetX);
        Assert.Equal(4, CommonInfo.LabelOffsetY);
        Assert.Equal("http://127.0.0.1:" + LisApp.WebPort, CommonInfo.ReportServer);
        Assert.Equal("127.0.0.1", CommonInfo.DbHost);
        Assert.Equal("SLS", CommonInfo.DbUser);
        Assert.Equal("YOUR_DB_PASSWORD", CommonInfo.DbPassword);
    }

    [Fact]
    public void GetUpdateFiles_ListsMissingAndOlderFiles_AndSkipsBadEntries()
    {
        // Four entries are skipped and logged: one with no '::', one with an unparsable date, one
        // leaving the folder and one absolute path. Of the rest, only the newer exe and the absent
        // dll are listed. The config dated 2000 is older than the local copy.
        ServerList("no-separator;LISPrintManager.ini::not a date;../outside.txt::2099-01-01;/etc/passwd::2099-01-01;"
            + "LISPrintManager.exe::2099-01-01;absent.dll::2000-01-01;LISPrintManager.exe.config::2000-01-01;");
        try
        {
            Assert.Equal("LISPrintManager.exe|absent.dll|", CommonInfo.GetUpdateFiles());
        }
        finally
        {
            ServerList("");
        }
        string log = LisApp.LogText();
        Assert.Contains("업데이트 관리 파일 정보가 올바르지 않음: no-separator", log);
        Assert.Contains("날짜 정보가 올바르지 않음: not a date", log);
        Assert.Contains("파일 경로가 올바르지 않음: ../outside.txt", log);
    }
}
