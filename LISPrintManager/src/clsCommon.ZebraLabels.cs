/*
 * Builds one ZPL label per entry in the "printData" array returned by PrepareZebraBarcodePrintData
 * and writes it as EUC-KR bytes to a serial printer on COM1. Each label prints the same fields
 * twice, at x offsets of about 30 and 410 dots. The port opens once for all entries and closes in
 * finally, even after a failed write.
 */
using System;
using System.Linq;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using CrystalDecisions.CrystalReports.Engine;

using System.Diagnostics.Eventing.Reader;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Ports;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Remoting.Messaging;
using Oracle.ManagedDataAccess.Client;
using System.Text.RegularExpressions;
using CrystalDecisions.Shared;
using CrystalDecisions.Windows.Forms;
using iTextSharp.text;
using static iTextSharp.text.pdf.AcroFields;
using iTextSharp.text.pdf;

namespace LISPrintManager
{
internal partial class clsCommon
{
    /// <summary>
    /// Prints one two-column label per printData entry to the printer on COM1; errors are logged
    /// and rethrown to the caller.
    /// </summary>
    public void fbarcodePrintZebra(string pData)
    {
        var oPData = PrepareZebraBarcodePrintData(pData);
        JArray oPDataArray = (JArray)oPData["printData"];

        string zplStr = "";
        string barcode = "";
        string reqDate = "";
        string patName = "";
        string brcName = "";
        string custName = "";
        string reqNo = "";

        // A missing or empty array returns before the port is opened.
        if (oPDataArray == null || oPDataArray.Count == 0)
        {
            return; // 데이터가 없으면 종료
        }

        SerialPort port = new SerialPort("COM1", 9600, Parity.None, 8, StopBits.One);
        port.RtsEnable = true;

        try
        {
            port.Open();
            foreach (dynamic item in oPDataArray)
            {
                barcode = item.barcode; 
                reqDate = item.reqDate; 
                patName = item.patName; 
                brcName = item.brcName; 
                custName = item.custName;

                zplStr = "^XA";
                // Font 1 is mapped to a font file on printer drive E:, so every ^A1 field below
                // uses that font and the ^SE encoding table.
                zplStr += $"^SEE:UHANGUL.DAT^FS";
                zplStr += $"^CW1,E:KFONT3.FNT^CI26^FS";

                // Needs at least eight characters: characters 2–7 become year, month and day. A
                // shorter value throws, which is logged and rethrown.
                reqDate = reqDate.Substring(2, 2)+"년"+reqDate.Substring(4, 2) + "월" + reqDate.Substring(6, 2) + "일";
                // Drops any bracketed suffix, e.g. "Main (2F)" becomes "Main".
                brcName = brcName.Contains("(") ? brcName.Substring(0, brcName.IndexOf('(')).Trim() : brcName;

                zplStr += $"^FO030,13^A1N,21,21^FD{reqDate}   {brcName}^FS";
                zplStr += $"^FO410,13^A1N,21,21^FD{reqDate}   {brcName}^FS";
                // ^B2 is Interleaved 2 of 5, so the barcode must be digits.
                zplStr += $"^FO070,36^BY2^B2N,080,N,N,N^FD{barcode}^FS";
                zplStr += $"^FO455,36^BY2^B2N,080,N,N,N^FD{barcode}^FS";

                // Splits the first twelve-digit run, e.g. "123456789012" becomes "1234-567-89012".
                // Text with no such run is left unchanged.
                reqNo = System.Text.RegularExpressions.Regex.Replace(barcode, @"(\d{4})(\d{3})(\d{5})", "$1-$2-$3");
                zplStr += $"^FO105,116^A1N,20,20^FD{reqNo}^FS";
                zplStr += $"^FO490,116^A1N,20,20^FD{reqNo}^FS";
                zplStr += $"^FO30,138^A1N,21,21^FD{patName}   {custName}^FS";
                zplStr += $"^FO410,138^A1N,21,21^FD{patName}   {custName}^FS";
                zplStr += "^XZ";

                byte[] zplBytes = Encoding.GetEncoding("euc-kr").GetBytes(zplStr);
                port.Write(zplBytes, 0, zplBytes.Length);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLog("ERROR", string.Format("ZEBRA 라벨 출력 오류 발생(fbarcodePrintZebra): {0}", ex.Message + ex.StackTrace));
            throw;
        }
        finally
        {
            // The check is needed because Open itself may have thrown.
            if (port.IsOpen)
            {
                port.Close();
            }
        }
    }
}
}
