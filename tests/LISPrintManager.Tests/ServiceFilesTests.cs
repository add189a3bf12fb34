/*
 * Checks two behaviours of the running program. The amhlog endpoint writes each posted entry's
 * data under C:/AMH/patient_info, and the Logger writes INFO lines only while
 * CommonInfo.IsWriteLog is set but always writes ERROR lines. GUID names keep files and log lines
 * apart from earlier runs.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

public class AmhLogTests
{
    [Fact]
    public void AmhLog_WritesEachFileIntoThePatientInfoFolder_AndRefusesNamesLeavingIt()
    {
        string name = Guid.NewGuid().ToString("N");
        string json = new JArray(
            new JObject { ["fileName"] = name + ".txt", ["data"] = "환자 정보" },
            new JObject { ["fileName"] = "../" + name + ".txt", ["data"] = "outside" }).ToString();

        // The batch still answers statusCode 00 although its second entry is refused, so one bad
        // name does not fail the rest.
        string answer = LisApp.Post("amhlog", json).Content.ReadAsStringAsync().Result;

        Assert.Equal("00", (string)JObject.Parse(answer)["statusCode"]);
        Assert.Equal("환자 정보", File.ReadAllText("C:/AMH/patient_info/" + name + ".txt"));
        Assert.False(File.Exists("C:/AMH/" + name + ".txt"));
        Assert.Contains("AMH 파일 이름이 올바르지 않습니다: ../" + name, LisApp.LogText());
    }
}

public class LoggerTests
{
    [Fact]
    public void Info_IsWrittenOnlyWithIsWriteLog_ErrorAlways()
    {
        string probe = Guid.NewGuid().ToString("N");
        try
        {
            LISPrintManager.CommonInfo.IsWriteLog = false;
            LISPrintManager.Logger.WriteLog("INFO", "off " + probe);
            LISPrintManager.Logger.WriteLog("ERROR", "off " + probe);
            LISPrintManager.CommonInfo.IsWriteLog = true;
            LISPrintManager.Logger.WriteLog("INFO", "on " + probe);
        }
        finally
        {
            // Restored in finally so that a failing call cannot leave logging off for later tests
            // that share CommonInfo.
            LISPrintManager.CommonInfo.IsWriteLog = true;
        }

        string log = LisApp.LogText();
        Assert.DoesNotContain("[INFO] off " + probe, log);
        Assert.Contains("[ERROR] off " + probe, log);
        Assert.Contains("[INFO] on " + probe, log);
    }
}
